/*
 * Runs a state machine over a set of states linked by transitions. The initial state is kept as an
 * index in a Parameter listed among the initial states, with a cached State object beside it.
 * CheckModelValidity copies it into ActiveState; AdvanceTime then moves ActiveState along the
 * first transition of the active state whose criteria hold, with an optional delay timer, and
 * SaveStep records the active state's index each step. After loading, Restore rebuilds the states,
 * restores transitions and resolves the initial state from the saved Guid, then the legacy integer
 * ID, then the first state. Changes to States are watched so the stored index keeps following the
 * same state.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Xml;
    using RSMinerve.Base;

    /// <summary>
    /// Element who realizes a regulation
    /// </summary>
    public class Regulation : Model
    {
        /// <summary>
        /// Integer ID from older files, consulted by Restore only when the saved Guid does not name
        /// a state.
        /// </summary>
        [Obsolete("Replaced by initialStateGuid")]
        private int initialStateId = -1;

        /// <summary>
        /// Position of the initial state in States, stored as a double Parameter value and cast to
        /// int; -1 or any out-of-range value means no initial state.
        /// </summary>
        private readonly Parameter initialStateIndex;
        /// <summary>
        /// Cached initial state, kept so that after states are removed the index can be moved to
        /// where this state now sits.
        /// </summary>
        private State initialState;

        /// <summary>
        /// Initial state Guid read from XML, applied in Restore once the states exist.
        /// </summary>
        private Guid savedInitialStateGuid;

        private readonly Result activeStateResult;

        // Timer
        private bool timerIsOn;
        /// <summary>
        /// Delay of the pending transition in seconds; duration counts seconds since that timer
        /// started.
        /// </summary>
        private double delay;
        private double duration;

        public Regulation() : base(ObjectsType.Regulation)
        {
            this.States = new States(this);
            // Subscribed before any state is added, so every later add or remove keeps the initial
            // state index in step.
            this.States.CollectionChanged += OnStatesCollectionChanged;
            this.Transitions = new Transitions(this);

            this.initialStateIndex = new Parameter { Name = "Initial State Index", Type = CategoryEnum.State, Unit = UnitEnum.None, Value = -1 };
            InitialStates.Add(this.initialStateIndex);

            this.activeStateResult = new Result(new Parameter { Name = "State", Type = CategoryEnum.State, Unit = UnitEnum.None })
            {
                InitializationParameter = initialStateIndex
            };
            Results.Add(this.activeStateResult);
        }

        public State ActiveState { get; set; }

        public States States { get; private set; }

        public Transitions Transitions { get; private set; }

        public State InitialState
        {
            get
            {
                var index = (int)this.initialStateIndex.Value;
                // An out-of-range index gives null instead of throwing, so callers must check for
                // null.
                return index < 0 || index >= this.States.Count() ? null : this.States.ElementAt(index);
            }

            set
            {
                // A value not in States, null included, leaves the index unchanged, but the change
                // notification is still raised.
                if (this.States.Contains(value))
                {
                    this.initialStateIndex.Value = this.States.IndexOf(value);
                    this.initialState = value;
                }

                OnPropertyChanged(() => InitialState);
            }
        }

        public Guid InitialStateGuid
        {
            get { return (int)this.initialStateIndex.Value < 0 || (int)this.initialStateIndex.Value >= this.States.Count() ? Guid.Empty : this.States.ElementAt((int)this.initialStateIndex.Value).Guid; }

            set
            {
                // A Guid that no state carries, Guid.Empty included, is ignored and raises no
                // notification.
                if (this.States.Any(s => s.Guid == value))
                {
                    this.initialStateIndex.Value = this.States.IndexOf(this.States.First(s => s.Guid == value));
                    this.initialState = this.States.First(s => s.Guid == value);
                }
            }
        }

        /// <summary>
        /// Also sets ActiveState to InitialState, which is the state AdvanceTime starts from, and
        /// stops the delay timer. No states, or no initial state, is fatal.
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();

            // There's no state defined
            if (!States.Any())
            {
                var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Fatal, Message = string.Format("Regulation '{0} > {1}' has no states.", this.ParentModel.Description, Description) };
                ModelValidity.Messages.Add(message);
            }
            else
            {
                // Every validity check resets the run: ActiveState restarts from the initial state
                // and the timer is cleared.
                ActiveState = InitialState;
                this.timerIsOn = false;
                if (ActiveState == null)
                {
                    var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Fatal, Message = string.Format("Regulation '{0} > {1}' has no initial state.", this.ParentModel.Description, Description) };
                    ModelValidity.Messages.Add(message);
                }
            }

            // There's no transition defined between two defined states
            if (States.Any(state => Transitions.All(t => t.UpObject != state) || Transitions.All(t => t.DownObject != state)))
            {
                var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = string.Format("Regulation '{0} > {1}' does not have all the necessary transitions.", this.ParentModel.Description, Description) };
                ModelValidity.Messages.Add(message);
            }


            // Transitions not properly defined
            var nbTransitionMissingState = 0;
            var nbTransitionMissingCriteria = 0;
            var listInvalidTransitions = new List<Transition>();
            // One pass tallies transitions without a DownObject (fatal) and without criteria
            // (warning), and collects those with a criterion missing its threshold or sensor, each
            // of which gets its own warning.
            foreach (var transition in Transitions)
            {
                if (transition.DownObject == null)
                {
                    nbTransitionMissingState++;
                }

                if (!transition.Criteria.Any())
                {
                    nbTransitionMissingCriteria++;
                }

                if (transition.Criteria.Any(c => c.Threshold == null || c.Sensor == null))
                {
                    listInvalidTransitions.Add(transition);
                }
            }
            if (nbTransitionMissingState > 0)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("Regulation '{0} > {1}' has {2} transitions with unknown state", this.ParentModel.Description, Description, nbTransitionMissingState)
                };
                ModelValidity.Messages.Add(message);
            }
            if (nbTransitionMissingCriteria > 0)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = string.Format("Regulation '{0} > {1}' has {2} transitions without criteria", this.ParentModel.Description, Description, nbTransitionMissingCriteria)
                };
                ModelValidity.Messages.Add(message);
            }
            foreach (var invalidTransition in listInvalidTransitions)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = string.Format("Regulation '{0} > {1}' has an invalid transition between {2} and {3}", this.ParentModel.Description, Description, invalidTransition.UpObject, invalidTransition.DownObject)
                };
                ModelValidity.Messages.Add(message);
            }

            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        /// <summary>
        /// Computes states for the next time step.
        /// </summary>
        internal override void AdvanceTime()
        {
            // The first transition of ActiveState whose criteria hold wins, and later ones are not
            // checked. If none holds, or a delay timer is on, the state is unchanged.
            State newState = null;

            // Duration grows by Dt each step. With a delay of 1 h (3600 s) and Dt 600 s, the timer
            // goes off at the sixth step, so the state reached holds for the delay.
            this.duration += this.Dt;
            if (this.timerIsOn && (this.duration >= this.delay))
            {
                this.timerIsOn = false;
            }

            // Needs a non-null ActiveState, which CheckModelValidity sets before a run.
            foreach (var transition in ActiveState.Transitions)
            {
                // While the timer is on, no transition is evaluated at all, so the state stays put
                // until the delay runs out.
                if (!this.timerIsOn && transition.Criteria.State)
                {
                    // Transition activation
                    if (transition.Delay > 0)
                    {
                        this.timerIsOn = true;
                        this.duration = 0;
                        // The new state is taken at once; the timer then holds it for the delay
                        // before any further transition is checked.
                        newState = (State)transition.DownObject;
                        // Transition delay is in hours; times 3600 gives seconds, matching
                        // duration, which grows by Dt each step.
                        this.delay = transition.Delay * 3600;
                    }
                    else
                    {
                        newState = (State)transition.DownObject;
                        this.timerIsOn = false;
                    }

                    break;
                }
            }

            // Update state is it has changed
            if (newState != null)
            {
                ActiveState = newState;
            }

            base.AdvanceTime();
        }

        /// <summary>
        /// Saving of results for each time-step
        /// </summary>
        internal override void SaveStep()
        {
            // Writes the active state's position in States, -1 if it is not listed, to the first
            // result.
            Results[0].Add(States.IndexOf(ActiveState));

            base.SaveStep();
        }

        /// <summary>
        /// Gets the wanted output on all elements inside
        /// </summary>
        internal override double GiveOutput(string name, UnitEnum unit)
        {
            // GetInputs runs first so interface inputs hold current values; the first interface
            // with an input called name answers for the active state, and 0 is returned when none
            // has it.
            GetInputs();
            var interf = Interfaces.FirstOrDefault(i => i.Inputs.Exists(name));
            return interf != null ? interf.GiveOutput(name, unit, ActiveState) : 0;
        }

        internal override void SetInitialConditionsFromResults(double index)
        {
            // Takes the state index stored at the given result position and makes it the initial
            // state; a value outside States leaves InitialState null.
            var newState = (int)ConstantAfterInterpolatationFromResult(activeStateResult, index);
            initialStateIndex.Value = newState;
            // Refreshes the cache from the new index so later removals keep following this state.
            this.initialState = InitialState;
            OnPropertyChanged(() => InitialState);
        }

        /// <summary>
        /// Reads this regulation
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(System.IO.StreamReader sr)
        {
            // Legacy text order: version, initial state ID, transitions, a separator line, then
            // the base model data.
            sr.ReadLine(); // Version
            initialStateId = Convert.ToInt32(sr.ReadLine());
            Transitions.Read(sr);
            sr.ReadLine(); // ----------
            base.Read(sr);
        }

        /// <summary>
        /// Writes this regulation
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(System.IO.StreamWriter sw)
        {
            sw.WriteLine("Regulation"); // Element value
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(States.IndexOf(InitialState));
            Transitions.Write(sw);
            base.Write(sw);
        }

        internal override void ReadElement(XmlReader xmlReader)
        {
            if (!xmlReader.IsStartElement() | xmlReader.IsEmptyElement)
            {
                return;
            }

            switch (xmlReader.Name)
            {
                case "InitialStateId":
                    // Legacy element; the ID is only consulted in Restore.
                    if (xmlReader.Read()) initialStateId = Convert.ToInt32(xmlReader.Value);
                    break;

                case "InitialStateGuid":
                    if (xmlReader.Read())
                    {
                        // The Guid is kept because States may still be empty at this point; the
                        // immediate assignment only works when the states already exist, and
                        // Restore retries with the saved value.
                        this.savedInitialStateGuid = new Guid(xmlReader.Value);
                        InitialStateGuid = this.savedInitialStateGuid;
                    }
                    break;

                case "Transitions":
                    Transitions.Read(xmlReader);
                    break;

                default:
                    base.ReadElement(xmlReader);
                    break;
            }
        }

        public override void Restore()
        {
            base.Restore();

            // Restore states from ObjectList
            var states = Objects.OfType<State>().ToList();
            // Without any State objects nothing else is restored, transitions included.
            if (!states.Any())
            {
                return;
            }

            // The single list add raises one Add event, whose handler caches the initial state if
            // the index now names one.
            States.Add(states);

            // Then restore transitions and proper state
            this.Transitions.Restore();

            // Select proper initial state
            if (InitialState == null) InitialStateGuid = this.savedInitialStateGuid;
            if (InitialState == null)
            {
                var state = Objects.Find(initialStateId) as State;
                InitialState = state ?? States.FirstOrDefault();
            }
        }

        /// <summary>
        /// Writes the Regulation into an Xml file
        /// </summary>
        /// <param name="xmlWriter">The xml writer</param>
        internal override void Write(XmlWriter xmlWriter)
        {
            base.Write(xmlWriter);

            // Initial state guid
            xmlWriter.WriteElementString("InitialStateGuid", InitialStateGuid.ToString());

            // Transitions
            Transitions.Write("Transitions", xmlWriter);
        }

        private void OnStatesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && this.initialState == null)
            {
                // An index read or copied before the states existed now names its state.
                this.initialState = InitialState;
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Re-setting moves the index to the cached state's new position: with states A, B,
                // C and C initial (index 2), removing A rewrites the index to 1. If the cached
                // state itself was removed, the first remaining state becomes initial.
                InitialState = this.States.Contains(this.initialState) ? this.initialState : this.States.FirstOrDefault();
            }
        }
    }
}
