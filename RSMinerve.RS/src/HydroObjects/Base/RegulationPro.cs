/*
 * Regulates a hydrological object's outputs by rules. On each simulation step the rules are
 * evaluated in list order: each rule whose condition and calendar window hold sets its output from
 * a series, a database sensor, an input or a fixed value, scaled as value*A+B, and marks its 0/1
 * state. Each rule owns a state Result kept in StateResults under its Guid and also placed in
 * Results, and its initial state sits in InitialStates; the constructor, the SelectedRule setter,
 * ReadElement, DeleteRule and Copy keep these three together. CheckInputValidity must come before
 * LoadDatabaseInput, because it fixes the start and end dates that sensor sampling uses.
 * PrepareComputation resets the step counter, which AdvanceTime then moves and ComputeOutput
 * reads. CheckResultValidity later reports outputs left without a satisfied rule or set by several
 * rules, while CheckModelValidity reports configuration errors per rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Xml;

using Microsoft.VisualBasic;

using RSMinerve.Base.Converters;
using RSMinerve.DB;

namespace RSMinerve.RS.HydroObjects.Base {
	using Base = RSMinerve.Base;

	public class RegulationPro : HydroObject, IHydroObjectWithDatabase
	{
		#region DEFAULTS

		/// <summary>
		/// Base name for the three default inputs: the constructor creates Input1 to Input3, and
		/// ResetVariable restores unused inputs to this name plus their 1-based position.
		/// </summary>
		const string defaultName                  = "Input";
		const Base.CategoryEnum defaultType       = Base.CategoryEnum.None;
        const Base.UnitEnum defaultUnit   = Base.UnitEnum.None;

        #endregion
        #region DECLARATIONS

        /// <summary>
        /// Elapsed simulation seconds since PrepareComputation; time-based series are interpolated
        /// at this value.
        /// </summary>
        double currentTime;
        /// <summary>
        /// Simulation clock: CheckInputValidity sets it to the start date, AdvanceTime moves it by
        /// Dt, and it drives the calendar checks and the sampling in LoadDatabaseInput.
        /// </summary>
        DateTime currentDateTime;
        DateTime endDate;
        /// <summary>
        /// Step index into each sensorsValues array; PrepareComputation resets it to 0 and
        /// AdvanceTime increments it.
        /// </summary>
        int counter;
		List < Rule > ruleList;
		Rule selectedRule;
		/// <summary>
		/// Per-rule sensor samples built by LoadDatabaseInput, one value per step from the
		/// simulation start; only rules whose sensor has at least two points get an entry.
		/// </summary>
		Dictionary < Rule , double[] > sensorsValues;
		/// <summary>
		/// Date of every step that ComputeOutput evaluated in the current run.
		/// </summary>
		List<DateTime> timeSetpDates;
		/// <summary>
		/// Names of outputs that, in at least one step, had no satisfied rule and were forced to 0;
		/// each name is stored once.
		/// </summary>
		List<string> outputsNotApplied;
		/// <summary>
		/// Names of outputs that, in at least one step, were set by more than one satisfied rule;
		/// each name is stored once.
		/// </summary>
		List<string> outputsMoreApplied;

        #endregion

        public RegulationPro () : base( ObjectsType.RegulationPro )
		{
		    // Starts empty; CheckInputValidity replaces it and CheckModelValidity copies its
		    // messages to the front of ModelValidity.
		    InputValidity = new Validity();
            List<Parameter> _params = new List<Parameter>();
            // Builds one candidate parameter for every category other than None, using the
            // category's first listed unit, for choosing series axes and output types.
            foreach (Base.CategoryEnum pp in Enum.GetValues(typeof(Base.CategoryEnum)).Cast<Base.CategoryEnum>())
            {
                Base.CategoryEnum cat;
                Enum.TryParse(pp.ToString(), out cat);
                if (cat != Base.CategoryEnum.None && cat != Base.CategoryEnum.None)
                {
                    Parameter p = new Parameter { Name = pp.ToString(), Type = pp, Unit = Base.CategoryUnits.Units(pp).FirstOrDefault() };
                    _params.Add(p);
                }
            }
            // Sorted by name. Ordinate is a second list holding the same Parameter objects, so a
            // change made to an element through one list shows in the other.
            Abscissa = (_params.OrderBy(pp => pp.Name)).ToList();
            Ordinate = Abscissa.ToList();

            Inputs.MustBeSaved = true;
			// Creates Input1, Input2 and Input3 with no category or unit. Their results are the
			// first three entries of Results, and ReadElement and Copy keep exactly those three
			// when they rebuild the output results.
			for ( int i = 1 ; i < 4 ; i++ )
			{
				Parameter p = new Parameter { Name = defaultName + i , Type = defaultType , Unit = defaultUnit , Position = ParameterPosition.EveryWhere };
				Inputs.Add ( p );
                Results.Add(new Result(p));
            }

			Outputs.MustBeSaved   = true;

			// Default single output QDown1, a flow in cubic metres per second; its result follows
			// the three input results.
			var o = new Parameter { Name = "QDown1" , Type = Base.CategoryEnum.Flow , Unit = Base.UnitEnum.CubicMetersPerSecond , Position = ParameterPosition.EveryWhere };
                Outputs.Add(o);
                Outputs.MustBeCreated = true;
                Results.Add(new Result(o));

			// Starts with one rule named Rule1; IsNew is cleared so the SelectedRule setter does
			// not append a number to its name.
			ruleList = new List < Rule >();
			var firstrule = new Rule { Name = "Rule1" };
			firstrule.IsNew = false;
			ruleList.Add( firstrule );
            selectedRule = ruleList.FirstOrDefault();
			// Every rule needs three linked entries: its initial state in InitialStates, a state
			// Result keyed by the rule's Guid in StateResults, and that same Result in Results.
			// The state result carries the rule's name, which PrepareComputation refreshes before
			// each run.
			InitialStates.Add(firstrule.InitialRuleState);
            StateResults = new Dictionary<Guid, Result>();
            var firstResult = new Result(new Parameter() { Name = firstrule.Name, Unit = Base.UnitEnum.None, Type = Base.CategoryEnum.State });
            firstResult.CannotAverage = true;
            firstResult.InitializationParameter = firstrule.InitialRuleState;
            StateResults.Add(firstrule.GuiD, firstResult);
            Results.Add(StateResults[firstrule.GuiD]);
		}


		#region PROPERTIES
        
        /// <summary>
        /// Candidate x-axis parameters for AddSeries, one per category other than None.
        /// </summary>
        public List<Parameter> Abscissa
        {
            get;
            private set;
        }

        public List<Parameter> Ordinate
        {
            get;
            private set;
        }

        Parameter selectedAbscissa;
        public Parameter SelectedAbscissa
        {
            get { return selectedAbscissa; }
            set { selectedAbscissa = value; }
        }

        Parameter selectedOrdinate;
        public Parameter SelectedOrdinate
        {
            get { return selectedOrdinate; }
            set { selectedOrdinate = value; }
        }

        Parameter selectedTypeOutput;
        public Parameter SelectedTypeOutput
        {
            get { return selectedTypeOutput; }
            set { selectedTypeOutput = value; }
        }

        /// <summary>
        /// Returns a fresh copy of Outputs on every get, so raising a change for OutputsOC hands
        /// listeners a new list instance.
        /// </summary>
        public List<Parameter> OutputsOC
        {
            get
            {
                return Outputs.ToList();
            }
        }

        Parameter selectedOutput;
        public Parameter SelectedOutput
        {
            get { return selectedOutput; }
            set { selectedOutput = value; }
        }

        /// <summary>
        /// Snapshot of Series, rebuilt on every get in the same way as OutputsOC.
        /// </summary>
        public List<DataPoints> SeriesOC
        {
            get
            {
                return Series.ToList();
            }
        }

        DataPoints selectedSeries;
        public DataPoints SelectedSeries
        {
            get { return selectedSeries; }
            set { selectedSeries = value; }
        }

        /// <summary>
        /// The setter also notifies StateRuleList, which is a copy of this list; DeleteRule and
        /// UpDown assign a new list here to raise both notifications.
        /// </summary>
        public List < Rule > RuleList
		{
			get { return ruleList; }
			set
			{
				this.SetProperty ( ref ruleList , value , "RuleList" );
				base.OnPropertyChanged (() => StateRuleList );
			}
		}

        /// <summary>
        /// Rule state results keyed by rule Guid. ComputeOutput writes 1 for a satisfied rule and 0
        /// otherwise, and rule conditions receive this dictionary in IsConditionSatisfied.
        /// </summary>
        public Dictionary<Guid, Result> StateResults { get; set; }

		public List < Rule > StateRuleList
		{
			get { return ruleList.ToList(); }
		}

		/// <summary>
		/// Selecting a rule whose IsNew flag is set completes its creation. Its 1-based position is
		/// appended to its name, so a rule named Rule placed third becomes Rule3, and its state
		/// result and initial state are registered as in the constructor. Selecting any rule raises
		/// SelectedRuleChanged and refreshes StateRuleList.
		/// </summary>
		public Rule SelectedRule
		{
			get { return selectedRule; }
			set
			{
				this.SetProperty ( ref selectedRule , value , "SelectedRule" );
                if (selectedRule != null && selectedRule.IsNew)
                {
                    selectedRule.Name = selectedRule.Name + (ruleList.IndexOf(selectedRule) + 1);
                    selectedRule.IsNew = false;

                    var stateResult = new Result(new Parameter() { Name = selectedRule.Name, Unit = Base.UnitEnum.None, Type = Base.CategoryEnum.State });
                    stateResult.CannotAverage = true;
                    stateResult.InitializationParameter = selectedRule.InitialRuleState;
                    StateResults.Add(selectedRule.GuiD, stateResult);
                    Results.Add(StateResults[selectedRule.GuiD]);
                    InitialStates.Add(selectedRule.InitialRuleState);
                }
				if ( SelectedRuleChanged != null ) SelectedRuleChanged ( this , EventArgs.Empty );
				base.OnPropertyChanged (() => StateRuleList );
			}
		}

        bool isHandler;
        public bool IsHandler
        {
            get { return isHandler; }
            set { isHandler = value; }
        }

        public Validity InputValidity { get; private set; }
        #endregion


        #region EVENTS

        void OnModelValidityChanged()
        {
            base.OnPropertyChanged(() => this.ModelValidity);
            base.OnPropertyChanged(() => this.ModelValidityCategory);
        }

        public event EventHandler SelectedRuleChanged;

		#endregion


		#region METHODS

		/// <summary>
		/// Resets a run: elapsed time and step counter go to zero, every output goes to 0, and each
		/// rule condition is prepared against this object.
		/// </summary>
		internal override void PrepareComputation ( double dt , double dtSave )
		{
			base.PrepareComputation ( dt , dtSave );

            currentTime = 0;
			counter     = 0;
            foreach ( Parameter o in Outputs ) o.Value = 0;
            foreach (Rule r in ruleList) {
                foreach (RuleCondition rc in r.ConditionList)
                    rc.PrepareComputation(this);
                // Copies the current rule name to its state result, so a rule renamed after it was
                // created shows its present name.
                StateResults[r.GuiD].Parameter.Name = r.Name;
            }

            // Recreated empty for each run, because CheckResultValidity reports on what the latest
            // run collected.
            timeSetpDates = new List<DateTime>();
            outputsNotApplied = new List<string>();
            outputsMoreApplied = new List<string>();
		}

        /// <summary>
        /// Advances the clocks together. The counter must stay in step with currentDateTime,
        /// because ComputeOutput reads sensorsValues at index counter as the sample for the current
        /// date.
        /// </summary>
        internal override void AdvanceTime()
        {
            base.AdvanceTime();
            currentTime += Dt;
            counter++;
            currentDateTime = currentDateTime.AddSeconds(Dt);
        }

        /// <summary>
        /// Evaluates the rules in list order for one step. A satisfied rule writes its output and
        /// sets its state to 1, and an unsatisfied rule sets its state to 0. When several rules
        /// share an output, each satisfied one overwrites it, so the last satisfied rule in the
        /// list decides the value.
        /// </summary>
        internal override void ComputeOutput()
        {
            timeSetpDates.Add(currentDateTime);

            // Holds one flag per rule, grouped by output name, so that outputs with no satisfied
            // rule or with several can be found after the loop.
            Dictionary < string , List < bool > > outputsApplied = new Dictionary<string, List<bool>>();

            foreach ( Rule r in RuleList )
            {
                if ( !outputsApplied.ContainsKey( r.Output.Name ) )
                    outputsApplied.Add( r.Output.Name , new List < bool > () );
                // StateResults is passed as it stands at this point in the loop: rules earlier in
                // the list already hold this step's states, while later ones still hold the
                // previous step's.
                bool isAct = r.CombinedCondition.IsConditionSatisfied( StateResults );
                if ( isAct )
                    isAct = r.IsTimeSatisfied( currentDateTime );
                if ( isAct )
                {
                    outputsApplied[ r.Output.Name ].Add( true );
                    // Coefficients are stored as invariant-culture strings and parsed on each
                    // step; for example A = 2, B = 1 and a source value of 3 give an output of 7.
                    double a = Base.RSApplication.SingleFromInvariantString( r.RatioCoeffA );
                    double b = Base.RSApplication.SingleFromInvariantString( r.RatioCoeffB );
                    // The four source flags are checked in turn: series, database, input, fixed
                    // value. If more than one is set, the last one checked gives the final value.
                    if ( r.FromSeries )
                    {
                        // A time-based series is read at the elapsed simulation seconds. Any other
                        // series is read at the value of the rule's series input, or of the first
                        // input when none is chosen.
                        if ( r.Series.ParameterX.Type == Base.CategoryEnum.Time )
                            r.Output.Value = r.Series.Interpolate( currentTime ) * a + b;
                        else
                            r.Output.Value = r.Series.Interpolate( ( r.SeriesInput ?? Inputs[ 0 ] ).Value ) * a + b;
                    }

                    // Reads the pre-sampled sensor value for the current step; a rule without an
                    // entry in sensorsValues leaves its output as it was.
                    if ( r.FromDB && sensorsValues.ContainsKey( r ) )
                        r.Output.Value = sensorsValues[ r ][ counter ] * a + b;

                    if ( r.FromInputs )
                        r.Output.Value = r.Input.Value * a + b;

                    if ( r.FromValue )
                        r.Output.Value = r.ValueFromValue * a + b;

                    StateResults[ r.GuiD ].Parameter.Value = 1;
                }
                else
                {
                    outputsApplied[ r.Output.Name ].Add( false );
                    StateResults[ r.GuiD ].Parameter.Value = 0;
                }

            }

            // An output whose rules were all unsatisfied is set to 0 and its name recorded, and an
            // output with two or more satisfied rules is recorded for a warning. Outputs that no
            // rule uses are absent here and keep their value.
            foreach ( var kvp in outputsApplied )
            {
                if (!kvp.Value.Contains(true))
                {
                    if (!outputsNotApplied.Contains(kvp.Key))
                        outputsNotApplied.Add(kvp.Key);
                    Parameter out1 = Outputs.FirstOrDefault(o => o.Name == kvp.Key);
                    if (out1 != null)
                        out1.Value = 0;
                }

                if (kvp.Value.Count(c => c) > 1)
                {
                    if (!outputsMoreApplied.Contains(kvp.Key))
                        outputsMoreApplied.Add(kvp.Key);
                }

            }

            // Called only after every output and rule state has been written for this step.
            base.ComputeOutput();
        }


		/// <summary>
		/// Rebuilds the model messages: without a downstream link the object gets a single warning,
		/// otherwise every rule is checked for names, conditions, sources, output types and
		/// calendar selection.
		/// </summary>
		internal override void CheckModelValidity()
		{
			base.CheckModelValidity();

            // Clears every message, including any the base call just added, so the list holds only
            // this pass's findings plus the input messages inserted at the end.
            ModelValidity.Messages.RemoveRange(0, ModelValidity.Messages.Count);

            // Without a downstream link only the isolation warning is issued, and the rule checks
            // are skipped.
            if (!DownLinks.Any())
            {
                var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"{TypeDescription} '{Description}' is isolated and not computed"};
                ModelValidity.Messages.Add(message);
            }
            else
            {
                if (!RuleList.Any())
                {
                    var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' has no rules defined"};
                    ModelValidity.Messages.Add(message);
                }

                // HashSet.Add returns false for a name already seen, so each repeat gives one
                // fatal message; three rules named R give two messages.
                var nameList = new HashSet<string>();
                foreach (var r in ruleList)
                {
                    var rule = r;
                    if (!nameList.Add(rule.Name))

                    {
                        var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - Rule name '{rule.Name}' cannot be repeated"};
                        ModelValidity.Messages.Add(message);
                    }
                }

                foreach (var r in ruleList)
                {
                    var rule = r;
                    if (rule.CombinedCondition == null)
                    {
                        var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - {rule.Name} has no combined condition"};
                        ModelValidity.Messages.Add(message);
                    }

                    else
                    {
                        // The combined condition is passed as a one-element list to
                        // ConditInParenthesis. Each condition it returns is checked for the
                        // object, parameter, input or rule that its flags require.
                        var tempList = new List < ParenthesisConditions >();
                        tempList.Add( rule.CombinedCondition );
                        var ruleConditions = rule.ConditInParenthesis( tempList );

                        foreach ( var cc in ruleConditions )
                        {
                            if ( cc.FromHO )
                            {
                                if ( cc.HO == null )
                                {
                                    var message = new ValidMessage();
                                    message.Category = ValidMessage.MessageCategoryEnum.Fatal;
                                    message.Message = string.Format( @"{0} '{1}' - {2} - {3} has no Object defined" , TypeDescription , Description , rule.Name , cc.Name );
                                    var m = message;
                                    ModelValidity.Messages.Add( m );
                                }

                                if ( cc.Parameter == null )
                                {
                                    var message = new ValidMessage();
                                    message.Category = ValidMessage.MessageCategoryEnum.Fatal;
                                    message.Message = string.Format( @"{0} '{1}' - {2} - {3} has no Parameter defined" , TypeDescription , Description , rule.Name , cc.Name );
                                    var m = message;
                                    ModelValidity.Messages.Add( m );
                                }

                            }

                            if ( cc.FromInput )
                            {
                                if ( cc.Input == null )
                                {
                                    var message = new ValidMessage();
                                    message.Category = ValidMessage.MessageCategoryEnum.Fatal;
                                    message.Message = string.Format( @"{0} '{1}' - {2} - {3} has no Input defined" , TypeDescription , Description , rule.Name , cc.Name );
                                    var m = message;
                                    ModelValidity.Messages.Add( m );
                                }
                            }

                            if ( cc.FromRuleState )
                            {
                                if ( cc.SelectedRuleState == null )
                                {
                                    var message = new ValidMessage();
                                    message.Category = ValidMessage.MessageCategoryEnum.Fatal;
                                    message.Message = string.Format( @"{0} '{1}' - {2} - {3} has no Rule defined" , TypeDescription , Description , rule.Name , cc.Name );
                                    var m = message;
                                    ModelValidity.Messages.Add( m );
                                }
                            }
                        }
                    }

                    // The series must exist. If its x-axis is not time and a series input is
                    // chosen, both must share a category; otherwise the series must have points.
                    // Only the first failing check in this chain is reported.
                    if (rule.FromSeries)
                    {
                        if (rule.Series == null)
                        {
                            var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Series defined"};
                            ModelValidity.Messages.Add(message);
                        }
                        else if (rule.Series.ParameterX.Type != Base.CategoryEnum.Time  && rule.SeriesInput != null && rule.Series.ParameterX.Type != rule.SeriesInput.Type)
                        {
                            var message = new ValidMessage();
                            message.Category = ValidMessage.MessageCategoryEnum.Fatal;
                            message.Message = $"{TypeDescription} '{Description}' - Series {rule.Series.Description} cannot be computed from Input {rule.SeriesInput.Name} (different types)";
                            var m = message;
                            ModelValidity.Messages.Add(m);
                        }
                        else
                        {
                            if (!rule.Series.Points.Any())
                            {
                                var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - Series {rule.Series.Description} has no points defined" };
                                ModelValidity.Messages.Add(message);
                            }
                        }
                    }
                    // A database rule needs a resolved sensor; CheckInputValidity looks the sensor
                    // up by its name.
                    if (rule.FromDB)
                    {
                        if (rule.StationSensor == null)
                        {
                            var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Database info defined"};
                            ModelValidity.Messages.Add(message);
                        }
                    }
                    // An input whose unit is None counts as not configured, like the constructor's
                    // default inputs.
                    if (rule.FromInputs)
                    {
                        if (rule.Input == null)
                        {
                            var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - In {rule.Name} has no Input defined to Ouput generation"};
                            ModelValidity.Messages.Add(message);
                        }
                        else if (rule.Input.Unit == Base.UnitEnum.None)
                        {
                            var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - In {rule.Name} Values are computed by Inputs and it has no Inputs defined"};
                            ModelValidity.Messages.Add(message);
                        }
                    }

                    // The output type must match the series y-axis or the input type; at most one
                    // of these problems is reported per rule.
                    if (rule.Output == null)
                    {
                        var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Output defined"};
                        ModelValidity.Messages.Add(message);
                    }
                    else if (rule.FromSeries && rule.Series != null && rule.Output.Type != rule.Series.ParameterY.Type)
                    {
                        var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - In {rule.Name} Output and Series types are not the same"};
                        ModelValidity.Messages.Add(message);
                    }
                    else if (rule.FromInputs && rule.Input != null && rule.Input.Type != rule.Output.Type)
                    {
                        var message = new ValidMessage {Category = ValidMessage.MessageCategoryEnum.Fatal, Message = $"{TypeDescription} '{Description}' - In {rule.Name} Output and Input types are not the same"};
                        ModelValidity.Messages.Add(message);
                    }

                    // With calendar limits enabled, an empty selection of days or of months is
                    // only a warning.
                    if (rule.IsTimeEnabled)
                    {
                        if (rule.Days.Count(d => d.IsSelected) == 0)
                        {
                            var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"{TypeDescription} '{Description}': In {rule.Name} no day is applied" };
                            ModelValidity.Messages.Add(message);
                        }

                        if (rule.Months.Count(d => d.IsSelected) == 0)
                        {
                            var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"{TypeDescription} '{Description}': In {rule.Name} no month is applied" };
                            ModelValidity.Messages.Add(message);
                        }
                    }
                }

            }

            // Input messages go in front of the model messages.
            ModelValidity.Messages.InsertRange(0, InputValidity.Messages);
            
            OnModelValidityChanged();
        }

		internal override void EndComputation ()
		{
			
		}


		/// <summary>
		/// After a run, turns the recorded rule states and the per-run output lists into result
		/// warnings.
		/// </summary>
		internal override void CheckResultValidity()
		{
			base.CheckResultValidity();

            foreach (var r in RuleList)
            {
                // Compares the first stored state value with the rule's initial state as 0 or 1; a
                // difference is reported as the initial state having been changed.
                if (StateResults[r.GuiD].Values[0] != Convert.ToInt32(r.IsInitialRuleState))
                {
                    var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"'{Description}': The Initial Operating State of '{r.Name}' rule cannot be accomplished with the current data and has been changed." };
                    ResultValidity.Messages.Add(message);
                }
            }
            foreach (var outp in outputsNotApplied)
            {
                var outputType = Outputs.FirstOrDefault(o => o.Name == outp);
                var unit = string.Empty;
                if (outputType != null)
                    unit = EnumDescriptionConverter.GetEnumDescription(outputType.CustomUnit);
                var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"'{Description}': Output '{outp}' was assigned as 0 {unit} in some time step because no rule was satisfied."};
                ResultValidity.Messages.Add(message);
            }

            foreach (var outp in outputsMoreApplied)
            {
                var message = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Warning, Message = $"'{Description}': Output '{outp}' could have been assigned in some time step in different rules." };
                ResultValidity.Messages.Add(message);
            }

            base.OnPropertyChanged(() => this.ResultValidity);
            base.OnPropertyChanged(() => this.ResultValidityCategory);
		}

        /// <summary>
        /// Sets the simulation start and end that LoadDatabaseInput later samples over, and
        /// resolves each database rule's sensor by name when it is not yet set. A resolved sensor
        /// yields a warning when its data starts after the start date or ends before the end date,
        /// and a note otherwise; a sensor that cannot be found yields no message here.
        /// </summary>
        public void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            InputValidity = new Validity();
            currentDateTime = dateStart;
            endDate = dateEnd;
            // This single message is used only for the no-dataset warning; the loop below creates
            // a new message for each sensor.
            var message = new ValidMessage();

            if (dataset == null)
            {
                if (RuleList.Count(rr => rr.FromDB) > 0)
                {
                    message.Category = ValidMessage.MessageCategoryEnum.Warning;
                    message.Message = $"No source of data for {Information.TypeName(this)} {Description}";
                    InputValidity.Messages.Add(message);
                }
            }
            else
            {
                var ruleList = RuleList.Where(r => r.FromDB).ToList();

                foreach (var r in ruleList)
                {
                    if (r.StationSensor == null)
                        r.StationSensor = GetSensor(dataset, r.StationSensorName);
                    if (r.StationSensor != null)
                    {
                        message = new ValidMessage();
                        if (r.StationSensor.Sensor.FirstDate > dateStart || r.StationSensor.Sensor.LastDate < dateEnd)
                        {
                            message.Category = ValidMessage.MessageCategoryEnum.Warning;
                            message.Message = $"Sensor {r.StationSensor.Name} does not cover the simulation period for {Information.TypeName(this)} {Description}";
                        }
                        else
                        {
                            message.Category = ValidMessage.MessageCategoryEnum.Note;
                            message.Message = $"{Information.TypeName(this)} {Description} takes data from database sensor {r.StationSensor.Name}";
                        }
                        InputValidity.Messages.Add(message);
                    }
                }
            }
        }

        /// <summary>
        /// Sensor names have the form station * sensor. The last piece after " * " is the sensor
        /// name and everything before its last occurrence is the station name, so "North * Gauge *
        /// Flow" gives station "North * Gauge" and sensor "Flow". Returns the first sensor of that
        /// name found in any station of that name, or null when the text has fewer than two pieces
        /// or nothing matches.
        /// </summary>
        private StationSensor GetSensor(Dataset dataset, string sensorname)
        {
            if ( sensorname == null )
                return null;

            var sp = sensorname.Split( new string[] { " * " } , StringSplitOptions.RemoveEmptyEntries );
            if ( sp.Length < 2 )
                return null;

            var name = sp.Last();
            var index = sensorname.LastIndexOf(" * " + name, StringComparison.Ordinal);
            var stationName = index > 0 ? sensorname.Remove(index) : sensorname;
            foreach (var s in dataset.Stations.Where(s => s.Name == stationName))
            {
                foreach (var sensor in s.Sensors.Where(sensor => (sensor.Name == name)))
                {
                    return new StationSensor(s, sensor);
                }
            }
            return null;
        }

        /// <summary>
        /// Samples each database rule's sensor at every step between the start and end dates set by
        /// CheckInputValidity. count is the number of steps rounded up, and the array holds count +
        /// 1 values so both ends are included: one day with dt = 600 s gives count 144 and 145
        /// samples, which ComputeOutput reads at index counter.
        /// </summary>
        public void LoadDatabaseInput(double dt)
        {
            sensorsValues = new Dictionary<Rule, double[]>();
            int count = (int)Math.Ceiling((endDate - currentDateTime).TotalSeconds / dt);

            foreach (var rule in RuleList.Where(r => r.FromDB))
            {
                // A sensor with fewer than two points gets no entry, so its rule leaves the output
                // unchanged during the run.
                if (rule.StationSensor.Sensor != null && rule.StationSensor.Sensor.Points.Count > 1)
                {
                    DateTime t = currentDateTime;
                    double[] vals = new double[count + 1];
                    for(int i = 0; i <= count; i++)
                    {
                        vals[i] = rule.StationSensor.Sensor.Interpolate(t);
                        t = t.AddSeconds(dt);
                    }
                    sensorsValues.Add(rule, vals);
                }
            }
        }

        #region Read/Write

        /// <summary>
        /// Writes the base data, then all rules in list order inside one Rules element; ReadElement
        /// rebuilds them in that order.
        /// </summary>
        internal override void Write ( XmlWriter xmlWriter )
		{
            base.Write(xmlWriter);

            xmlWriter.WriteStartElement ( @"Rules" );
			foreach ( Rule r in RuleList )
			{
				r.Write ( xmlWriter );
			}
			xmlWriter.WriteEndElement ();
        }

		/// <summary>
		/// Series, Outputs and Rules elements get their own handling and every other element goes
		/// to the base reader; empty elements are skipped.
		/// </summary>
		internal override void ReadElement ( XmlReader xmlReader )
		{
			if ( !xmlReader.IsStartElement () || xmlReader.IsEmptyElement ) return;
			string elementName = xmlReader.Name;
			if ( elementName != null )
				switch ( elementName )
				{
					// Each child element name encodes the axis categories as X-Y, the same form
					// AddSeries uses for descriptions. A name like Flow-Level-2 gives the
					// categories Flow and Level. A name without a dash is skipped, and a piece
					// that is not a category name leaves the enum's default value. Units come from
					// each parameter's CustomUnit.
					case @"Series":
						if ( xmlReader.IsEmptyElement ) return;
						XmlReader subtree = xmlReader.ReadSubtree ();
						// Moves onto the Series element itself, so the loop visits only its
						// children.
						subtree.Read ();
						while ( subtree.Read () )
						{
							if ( !subtree.IsStartElement () || subtree.IsEmptyElement ) continue;
							if ( string.IsNullOrEmpty ( subtree.Name ) ) continue;
							string[ ] parNames = subtree.Name.Split ( new char[ ] { '-' } );
							if ( parNames.Length < 2 ) continue;
							Base.CategoryEnum cat;
							Enum.TryParse ( parNames[ 0 ] , out cat );
							Parameter px = new Parameter {Name = parNames[ 0 ] , Type = cat};
						    px.Unit = px.CustomUnit;
                            Enum.TryParse(parNames[1], out cat);
                            Parameter py = new Parameter { Name = parNames[ 1 ], Type = cat };
						    py.Unit = py.CustomUnit;
                            var dataP = new DataPoints();
                            dataP.ParameterX.Initialize(px.Name, px.Type, px.Unit);
                            dataP.ParameterY.Initialize(py.Name, py.Type, py.Unit);
                            dataP.XDataFormat = DataPoints.XTypeOfData.Number;
                            dataP.Description = subtree.Name;
                            Series.Add ( dataP );

							// Points are read after the series is registered and its axes are
							// initialised.
							dataP.Read ( subtree );
						}
						break;

					// Rebuilds outputs from the file. Results is cut back to its first three
					// entries, the input results, dropping everything after them, including any
					// rule state results present; then one result is appended per loaded output.
					case @"Outputs":
						Outputs.Clear();
                        Results.RemoveRange(3, Results.Count - 3);
						base.ReadElement ( xmlReader );
                        foreach (var o in Outputs)
                            Results.Add(new Result(o));
                        break;

					// Replaces every rule. SelectedRule is cleared first and set to the first
					// loaded rule at the end. Loaded rules have IsNew cleared so the setter does
					// not rename them, and each gets its state result and initial state as in the
					// constructor.
					case @"Rules":
						if ( xmlReader.IsEmptyElement ) return;
						RuleList.Clear();
						StateResults = new Dictionary<Guid, Result>();
						InitialStates.Clear();
						SelectedRule = null;

						XmlReader subtree1 = xmlReader.ReadSubtree();
						subtree1.Read();
						while ( subtree1.Read () )
						{
							if ( !subtree1.IsStartElement () || subtree1.IsEmptyElement ) continue;
							RuleList.Add( new Rule() );
							RuleList.Last().Read( subtree1.ReadSubtree() , Series , Outputs , Inputs );
                            RuleList.Last().IsNew = false;
							var stateResult = new Result( new Parameter { Name = RuleList.Last().Name , Unit = Base.UnitEnum.None , Type = Base.CategoryEnum.State } );
							stateResult.CannotAverage = true;
							stateResult.InitializationParameter = RuleList.Last().InitialRuleState;
							StateResults.Add( RuleList.Last().GuiD , stateResult );
                            Results.Add(StateResults[RuleList.Last().GuiD]);
                            InitialStates.Add(RuleList.Last().InitialRuleState);
						}
						SelectedRule = RuleList.FirstOrDefault();
						break;

					default:
						base.ReadElement ( xmlReader );
						break;
				}
		}

		/// <summary>
		/// Removes the selected rule. Conditions in any rule that pointed at it as a rule state are
		/// cleared first, and its state result, initial state and map entry are dropped so the
		/// collections stay aligned. Assigning a copy of the list raises the RuleList and
		/// StateRuleList notifications, and the first remaining rule is then selected.
		/// </summary>
		public void DeleteRule()
		{
			if ( SelectedRule != null )
			{
				foreach ( Rule r in RuleList )
				{
					foreach ( RuleCondition rc in r.ConditionList )
						if ( rc.SelectedRuleState == SelectedRule ) rc.SelectedRuleState = null;
				}
                Results.Remove(StateResults[selectedRule.GuiD]);
                InitialStates.Remove(selectedRule.InitialRuleState);
                StateResults.Remove(selectedRule.GuiD);
                RuleList.Remove(selectedRule);
				RuleList = RuleList.ToList();
				OnPropertyChanged ( () => RuleList );
				SelectedRule = RuleList.FirstOrDefault();
			}
        }
		#endregion


		#region Can Do

		/// <summary>
		/// Builds a copy through the factory. Inputs are copied only when they are saved and not
		/// created; outputs, series with their points, and rules are rebuilt on the new object.
		/// </summary>
		internal override HydroObject Copy ()
		{
            RegulationPro regPro = (RegulationPro)HydroObjectFactory.Create ( this.Type );
            regPro.Description = this.Description;

            regPro.Zone = this.Zone;
            regPro.ZCoordinate = this.ZCoordinate;
            regPro.YCoordinate = this.YCoordinate;
            regPro.XCoordinate = this.XCoordinate;

            regPro.Y = this.Y;
            regPro.X = this.X;

            if (this.Inputs.MustBeSaved && !this.Inputs.MustBeCreated)
            {
                for (int i = 0; i < this.Inputs.Count; i++)
                    regPro.Inputs[i].CopyFrom(this.Inputs[i]);
            }

            regPro.Outputs.Clear ();
            // When the factory returns a newly constructed object, Results holds three inputs,
            // QDown1 and Rule1's state. Keeping the first three leaves only the inputs, and the
            // StateResults and InitialStates clears below discard Rule1.
            regPro.Results.RemoveRange(3, regPro.Results.Count - 3);
            foreach ( Parameter o in this.Outputs )
            {
                Parameter o1 = new Parameter ();
                o1.CopyFrom ( o );
                regPro.Outputs.Add ( o1 );
                regPro.Results.Add(new Result(o1));
            }

            foreach (DataPoints dp in this.Series)
            {
                DataPoints dp1 = new DataPoints();
                dp1.ParameterX.Initialize(dp.ParameterX.Name, dp.ParameterX.Type, dp.ParameterX.Unit);
                dp1.ParameterY.Initialize(dp.ParameterY.Name, dp.ParameterY.Type, dp.ParameterY.Unit);
                dp1.XDataFormat = dp.XDataFormat;
                dp1.Description = dp.Description;
                regPro.Series.Add(dp1);
            }
            // Points are copied in a second pass by index, which lines up because the series were
            // appended in the same order.
            for (int i = 0; i < this.Series.Count; i++)
            {
                for (int j = 0; j < this.Series[i].Points.Count; j++)
                {
                    regPro.Series[i].Points.Add(new Point(this.Series[i].Points[j].X, this.Series[i].Points[j].Y));
                }
            }
            // Maps each source rule's Guid to its copy's Guid, because the copied rules get new
            // Guids.
            var ruleGuids = new Dictionary<Guid, Guid>();
            regPro.RuleList.Clear();
            regPro.StateResults.Clear();
            regPro.InitialStates.Clear();
            foreach ( Rule r in this.RuleList )
            {
                Rule r1 = r;
                regPro.RuleList.Add ( new Rule () );
                ruleGuids.Add(r1.GuiD, regPro.RuleList.Last().GuiD);
                regPro.RuleList.Last().Copy ( r1 , regPro.Inputs , regPro.Series , regPro.Outputs );
                var stateResult = new Result(new Parameter() { Name = regPro.RuleList.Last().Name, Unit = Base.UnitEnum.None, Type = Base.CategoryEnum.State });
                stateResult.CannotAverage = true;
                stateResult.InitializationParameter = regPro.RuleList.Last().InitialRuleState;
                regPro.StateResults.Add(regPro.RuleList.Last().GuiD, stateResult);
                regPro.Results.Add(regPro.StateResults[regPro.RuleList.Last().GuiD]);
                regPro.InitialStates.Add(regPro.RuleList.Last().InitialRuleState);
            }

            // Runs once every rule is copied: each condition that names a rule state is pointed,
            // through the Guid map, at the copy of that rule, so it refers to a rule of the new
            // object.
            foreach (var ru in regPro.RuleList)
            {
                Rule r1 = ru;
                foreach (RuleCondition rc in r1.ConditionList)
                {
                    if (rc.SelectedRuleStateGuid != Guid.Empty)
                        rc.SelectedRuleState = regPro.RuleList.FirstOrDefault(r => r.GuiD == ruleGuids[rc.SelectedRuleStateGuid]);
                }
            }

            regPro.SelectedRule = regPro.ruleList.FirstOrDefault();

            return regPro;
        }

        #endregion

        #region ListBox

        /// <summary>
        /// Adds an output of the chosen type, numbered one above the last output, or 1 when there
        /// is none. The number is read from the last output's name after its first five characters,
        /// so a last output QDown3 gives QDown4. Flow outputs are named QDown; other types use the
        /// first character of the selected parameter's name, followed by Down.
        /// </summary>
        public void AddOutput()
        {
            if (SelectedTypeOutput == null)
                return;
            int index = Outputs.Any() ? Convert.ToInt32(Outputs.Last().Name.Substring(5, Outputs.Last().Name.Length - 5)) : 0;
            Parameter outp;
            if (SelectedTypeOutput.Type == Base.CategoryEnum.Flow)
                outp = new Parameter { Name = "QDown" + (index + 1), Type = SelectedTypeOutput.Type, Position = ParameterPosition.EveryWhere, Unit = Base.CategoryUnits.Units(SelectedTypeOutput.Type).FirstOrDefault() };
            else
                outp = new Parameter { Name = SelectedTypeOutput.Name[0] + "Down" + (index + 1), Type = SelectedTypeOutput.Type, Position = ParameterPosition.EveryWhere, Unit = Base.CategoryUnits.Units(SelectedTypeOutput.Type).FirstOrDefault() };
            Outputs.Add(outp);
            Results.Add(new Result(outp));
            OnPropertyChanged(() => OutputsOC);
        }

        /// <summary>
        /// Deletes the selected output. Rules that used it lose their output, and data links
        /// carrying it are removed from upstream and downstream links. Any link left with no data
        /// links in either direction is removed from this object and from the parent model. Finally
        /// the output's result and the output itself are removed.
        /// </summary>
        public void DeleteOutput()
        {
            if (SelectedOutput != null)
            {
                foreach (Rule r in RuleList)
                    if (r.Output != null && r.Output == SelectedOutput)
                        r.Output = null;

                List<DataLink> delDLink = new List<DataLink>();
                List<Link> delLinks = new List<Link>();

                foreach (Link l in UpLinks)
                {
                    foreach (DataLink dl in l.DownUpDataLinks)
                    {
                        // Upstream links are matched on their down-up data links, and downstream
                        // links on their up-down data links, by source name.
                        if (dl.SourceName == SelectedOutput.Name)
                            delDLink.Add(dl);
                    }
                    foreach (DataLink dl in delDLink)
                        l.DownUpDataLinks.Remove(dl);

                    if (!l.UpDownDataLinks.Any() && !l.DownUpDataLinks.Any())
                        delLinks.Add(l);
                }
                foreach (Link l in delLinks)
                {
                    var link = l;
                    UpLinks.Remove(link);
                    ParentModel.Links.Remove(link);
                }

                delLinks.Clear();
                foreach (Link l in DownLinks)
                {
                    delDLink.Clear();
                    foreach (DataLink dl in l.UpDownDataLinks)
                    {
                        if (dl.SourceName == SelectedOutput.Name)
                            delDLink.Add(dl);
                    }
                    foreach (DataLink dl in delDLink)
                        l.UpDownDataLinks.Remove(dl);

                    if (!l.UpDownDataLinks.Any() && !l.DownUpDataLinks.Any())
                        delLinks.Add(l);
                }
                foreach (Link l in delLinks)
                {
                    var link = l;
                    DownLinks.Remove(link);
                    ParentModel.Links.Remove(link);
                }

                Results.Remove(Results.FirstOrDefault(r => r.Parameter == SelectedOutput));
                Outputs.Remove(SelectedOutput);

                OnPropertyChanged(() => OutputsOC);
                OnPropertyChanged(() => Results);
            }
        }


        /// <summary>
        /// Adds an empty series for the chosen axes, named X-Y. When that name is taken, the loop
        /// tries X-Y-2, then X-Y-3 and so on, until a free name is found.
        /// </summary>
        public void AddSeries()
        {
            if (SelectedAbscissa == null || SelectedOrdinate == null)
                return;
            DataPoints mXY = new DataPoints();
            mXY.ParameterX.Initialize(SelectedAbscissa.Name, SelectedAbscissa.Type, SelectedAbscissa.Unit);
            mXY.ParameterY.Initialize(SelectedOrdinate.Name, SelectedOrdinate.Type, SelectedOrdinate.Unit);
            mXY.XDataFormat = DataPoints.XTypeOfData.Number;
            mXY.Description = SelectedAbscissa.Name + "-" + SelectedOrdinate.Name;
            int index = 1;
            bool hasOther;
            do
            {
                DataPoints repeated = null;
                if (Series.Any())
                    repeated = Series.FirstOrDefault(ss => ss.Description.Equals(mXY.Description));
                if (repeated != null)
                {
                    index++;
                    mXY.Description = SelectedAbscissa.Name + "-" + SelectedOrdinate.Name + "-" + index;
                    hasOther = true;
                }
                else
                {
                    hasOther = false;
                }
            } while (hasOther);

            Series.Add(mXY);

            OnPropertyChanged(() => SeriesOC);
        }

        /// <summary>
        /// Rules that used the deleted series lose it, and CheckModelValidity then reports them as
        /// having no series.
        /// </summary>
        public void DeleteSeries()
        {
            if (SelectedSeries != null)
            {
                foreach (Rule r in RuleList)
                    if (r.Series != null && r.Series == SelectedSeries)
                        r.Series = null;
                Series.Remove(SelectedSeries);
                OnPropertyChanged(() => SeriesOC);
            }
        }

        /// <summary>
        /// Any input whose category no upstream data link carries is reset to its default name, no
        /// category and no unit. The name uses the input's 1-based position, so the second input
        /// becomes Input2.
        /// </summary>
        public void ResetVariable()
        {
            foreach (var inp in Inputs)
            {
                var unused = true;
                foreach (Link ll in UpLinks)
                {
                    if (ll.UpDownDataLinks.Any(ud => ud.Type == inp.Type))
                    {
                        unused = false;
                        break;
                    }
                }
                if (unused)
                {
                    inp.Initialize($"{defaultName}{Inputs.IndexOf(inp) + 1}" , defaultType , defaultUnit);
                }
            }
            OnPropertyChanged(() => Inputs);
        }

        #endregion

        #region RuleRamification
        
        /// <summary>
        /// Passes param to JoinConditions of the current rule; nothing happens unless at least one
        /// of its parenthesis groups is selected.
        /// </summary>
        public void ANDOR(string param)
        {
            int countpl = SelectedRule.ParenthesisList.Count(pl => pl.IsSelected);
            if (countpl < 1) return;

            SelectedRule.JoinConditions(param);

        }

        /// <summary>
        /// Removes the selected parenthesis groups of the current rule; nothing happens unless at
        /// least one group is selected.
        /// </summary>
        public void UnGroup()
        {
            int countpl = SelectedRule.ParenthesisList.Count(pl => pl.IsSelected);
            if (countpl < 1) return;

            SelectedRule.DeleteParenthesisConditions();
        }

        

        /// <summary>
        /// Moves the selected rule one place: param "1" moves it toward the end, any other value
        /// toward the start, and a rule already at that end stays put. Because later satisfied
        /// rules overwrite earlier ones in ComputeOutput, this changes which rule decides a shared
        /// output. Assigning a copy back to RuleList raises the change notifications.
        /// </summary>
        public void UpDown(string param)
        {
            if (SelectedRule != null)
            {
                int index = ruleList.IndexOf(selectedRule);
                if (param.Equals(@"1"))
                {
                    if (index != ruleList.Count - 1)
                    {
                        ruleList.Remove(selectedRule);
                        ruleList.Insert(index + 1, selectedRule);
                    }
                }
                else
                {
                    if (index != 0)
                    {
                        Rule item = selectedRule;
                        ruleList.Remove(selectedRule);
                        ruleList.Insert(index - 1, item);
                    }
                }
                RuleList = ruleList.ToList();
            }
        }

        #endregion

        #endregion
    }
}
