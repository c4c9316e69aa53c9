/*
 * Runs a rule-based controller inside a hydrological model: at each time step every rule whose
 * combined condition and date window hold sets its output to coefficient A times a source value
 * plus coefficient B. The source can be an input, a parameter of another object, a database
 * sensor, a series interpolation or a fixed value. A 0/1 state result per rule, kept in
 * StateResults under the rule's GuiD, records whether it applied, and conditions can read these
 * states. A run needs CheckInputValidity first to set the start and end dates and resolve sensors,
 * then LoadDatabaseInput to sample sensors, then PrepareComputation, then ComputeOutput and
 * AdvanceTime each step; CheckResultValidity then reports outputs zeroed or assigned by several
 * rules. The same class also edits rules, outputs and series, reads and writes them as XML, and
 * deep-copies itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Microsoft.VisualBasic;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.DB;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// The first three entries of Results are the input results added by the constructor;
    /// RemoveRange(3, ...) in ReadElement and Copy relies on that and drops every later entry, rule
    /// state results included.
    /// </summary>
    public class Planner : HydroObject, IHydroObjectWithDatabase, IHydroObjectWithVariable
    {
        /// <summary>
        /// Rules are evaluated in list order each step, so when two satisfied rules write the same
        /// output the later one's value is the one kept.
        /// </summary>
        public List<Rule> RuleList { get; } = new List<Rule>();
        /// <summary>
        /// Replaced on each CheckInputValidity call; its messages are put at the front of
        /// ModelValidity by CheckModelValidity.
        /// </summary>
        public Validity InputValidity { get; private set; }
        /// <summary>
        /// Each value is 1 when its rule applied in the current step and 0 otherwise; the whole
        /// dictionary is handed to condition evaluation so a condition can depend on another rule's
        /// state.
        /// </summary>
        public Dictionary<Guid, Result> StateResults { get; }
        /// <summary>
        /// ToList builds a new list on every read, so adding to or removing from it leaves RuleList
        /// unchanged.
        /// </summary>
        public List<Rule> StateRuleList => RuleList.ToList();
        /// <summary>
        /// Inputs are named by appending their 1-based position, giving "Input1" to "Input3" in the
        /// constructor and in ResetVariable.
        /// </summary>
        private const string DefaultName = "Input";
        private const CategoryEnum DefaultType = CategoryEnum.Undefined;
        private const UnitEnum DefaultUnit = UnitEnum.Undefined;

        /// <summary>
        /// Seconds elapsed since PrepareComputation; this is the abscissa used for series whose X
        /// parameter is time.
        /// </summary>
        private double currentTime;
        /// <summary>
        /// Set to the run start by CheckInputValidity and moved forward by Dt in AdvanceTime; rule
        /// date windows and LoadDatabaseInput both read it.
        /// </summary>
        private DateTime currentDateTime;
        private DateTime endDate;
        /// <summary>
        /// Step index into the arrays of sensorsValues; PrepareComputation sets it to 0 and
        /// AdvanceTime adds one per step.
        /// </summary>
        private int counter;
        /// <summary>
        /// One precomputed value per time step for each database rule whose sensor has at least two
        /// points.
        /// </summary>
        private Dictionary<Rule, double[]> sensorsValues;
        /// <summary>
        /// Highest rule number handed out or read so far; AddRule appends the next number to a new
        /// rule's name.
        /// </summary>
        private int ruleCount;
        /// <summary>
        /// Names of outputs that were forced to zero in at least one step because no rule for them
        /// applied; each name is listed once.
        /// </summary>
        private List<string> outputsNotApplied;
        /// <summary>
        /// Names of outputs for which more than one rule applied in the same step; reported as
        /// warnings after the run.
        /// </summary>
        private List<string> outputsMoreApplied;

        /// <summary>
        /// Builds the default layout: three undefined data inputs, one flow output "QDown1" in
        /// cubic metres per second, and one rule "Rule1" with its state result.
        /// </summary>
        public Planner() : base(ObjectsType.Planner)
        {
            InputValidity = new Validity();
            //Input parameters
            Inputs.MustBeSaved = true;
            // i runs from 1 to 3, so exactly three inputs are created, keyed "1" to "3".
            for (int i = 1; i < 4; i++)
            {
                var inputParam = new Parameter
                {
                    Name = DefaultName + i,
                    Type = DefaultType,
                    Unit = DefaultUnit,
                    Key = i.ToString(),
                    Position = ParameterPosition.EveryWhere,
                    Flow = FlowEnum.Data
                };
                Inputs.Add(inputParam);
                // Adding the input results first is what places them at Results[0] to Results[2].
                Results.Add(new Result(inputParam));
            }

            Outputs.MustBeSaved = true;
            //Output parameter
            var ouputParam = new Parameter
            {
                Name = "QDown1",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.EveryWhere,
                Flow = FlowEnum.Data
            };
            Outputs.Add(ouputParam);
            Outputs.MustBeCreated = true;
            Results.Add(new Result(ouputParam));

            //Rules
            var rule = new Rule
            {
                Name = "Rule1"
            };

            // Starts at 1 to match "Rule1", so the first rule added later gets the number 2.
            ruleCount = 1;
            RuleList.Add(rule);
            // InitialStates, StateResults and Results change together with RuleList in every add,
            // delete, read and copy path below.
            InitialStates.Add(rule.InitialRuleState);

            StateResults = new Dictionary<Guid, Result>
            {{
                    rule.GuiD,
                    new Result(new Parameter
                    {
                        Name = rule.Name,
                        Unit = UnitEnum.None,
                        Type = CategoryEnum.State
                    })
                    {
                        // The state series only ever holds the 0 or 1 written by ComputeOutput;
                        // CheckResultValidity compares its first stored value with the rule's
                        // initial state.
                        CannotAverage = true,
                        InitializationParameter = rule.InitialRuleState
                    }
            }
            };
            Results.Add(StateResults[rule.GuiD]);
        }

        /// <summary>
        /// Raises change notifications for both validity properties so anything bound to them
        /// refreshes.
        /// </summary>
        private void OnModelValidityChanged()
        {
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        #region Methods

        /// <summary>
        /// Resets the step clock and counter, zeroes every output, prepares each condition with
        /// this planner and starts new warning lists, so no values or warnings carry over from an
        /// earlier run. currentDateTime is not reset here; CheckInputValidity must have set it to
        /// the run start.
        /// </summary>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            currentTime = 0;
            counter = 0;
            //initialization of outputs.
            foreach (Parameter outp in Outputs)
            {
                outp.Value = 0.0;
            }

            foreach (var rule in RuleList)
            {
                foreach (var cond in rule.ConditionList)
                {
                    cond.PrepareComputation(this);
                }

                // A rule can be renamed after its state result was made, so the result's name is
                // brought back in line before each run.
                StateResults[rule.GuiD].Parameter.Name = rule.Name;
            }

            outputsNotApplied = new List<string>();
            outputsMoreApplied = new List<string>();
        }

        /// <summary>
        /// Moves both clocks and the counter together so the sensor array index, the elapsed
        /// seconds and the calendar date describe the same step; for example with Dt of 600 s,
        /// after three steps currentTime is 1800 and counter is 3.
        /// </summary>
        internal override void AdvanceTime()
        {
            base.AdvanceTime();
            currentTime += Dt;
            counter++;
            currentDateTime = currentDateTime.AddSeconds(Dt);
        }

        /// <summary>
        /// Works in two passes: the first evaluates each rule, writes outputs and state results and
        /// records one flag per rule under its output name; the second zeroes outputs that no rule
        /// served and records outputs served more than once.
        /// </summary>
        internal override void ComputeOutput()
        {
            // Maps each output name to the applied/not-applied flags of the rules writing it, in
            // rule order.
            Dictionary<string, List<bool>> dictrule = new Dictionary<string, List<bool>>();

            foreach (var rule in RuleList)
            {
                if (!dictrule.ContainsKey(rule.Output.Name))
                {
                    dictrule.Add(rule.Output.Name, new List<bool>());
                }

                // State results are updated inside this loop, so a condition reading the state of
                // an earlier rule sees this step's value while one reading a later rule sees the
                // previous step's value.
                if (rule.CombinedCondition.IsConditionSatisfied(StateResults) &&
                    rule.IsTimeSatisfied(currentDateTime))
                {
                    dictrule[rule.Output.Name].Add(true);
                    // Coefficient A is kept as an invariant-culture string and parsed to a float
                    // each step. For example a source value of 12 with A "0.5" and B 2 gives an
                    // output of 8.
                    float coefA = RSApplication.SingleFromInvariantString(rule.RatioCoeffA);
                    double coefB = rule.RatioCoeffB;
                    switch (rule.OutputSource)
                    {
                        case RuleOutputSource.Input:
                            rule.Output.Value = rule.Input.Value * coefA + coefB;
                            break;
                        case RuleOutputSource.HydroObject:
                            rule.Output.Value = rule.Parameter.Parameter.Value * coefA + coefB;
                            break;
                        case RuleOutputSource.Database:
                            // Indexed by the step counter, so LoadDatabaseInput must have filled
                            // the array for this rule before the run, starting from the same date
                            // the run starts at. A rule whose sensor has fewer than two points has
                            // no array and keeps its output.
                            if (sensorsValues.ContainsKey(rule))
                                rule.Output.Value = sensorsValues[rule][counter] * coefA + coefB;
                            break;
                        case RuleOutputSource.Series:
                            // A time-abscissa series is read at the seconds elapsed since the run
                            // began; any other series is read at the value of the chosen
                            // SeriesInput, or of the first input when none is chosen.
                            if (rule.Series.ParameterX.Type == CategoryEnum.Time)
                                rule.Output.Value = rule.Series.Interpolate(currentTime) * coefA + coefB; //variable time
                            else
                                rule.Output.Value = rule.Series.Interpolate((rule.SeriesInput ?? Inputs[0]).Value) * coefA + coefB; //variable 
                            break;
                        case RuleOutputSource.Value:
                            rule.Output.Value = rule.ValueFromValue * coefA + coefB;
                            break;
                    }

                    // The state is written after the output so rules later in the list can react
                    // to this rule having applied in the same step.
                    StateResults[rule.GuiD].Parameter.Value = 1;
                }
                else
                {
                    dictrule[rule.Output.Name].Add(false);
                    StateResults[rule.GuiD].Parameter.Value = 0;
                }
            }

            // Runs once per distinct output name, after every rule has been evaluated.
            foreach (KeyValuePair<string, List<bool>> kvp in dictrule)
            {
                //applying zero values in some stage if no rules are computed
                if (!kvp.Value.Contains(true))
                {
                    if (!outputsNotApplied.Contains(kvp.Key))
                    {
                        outputsNotApplied.Add(kvp.Key);
                    }

                    // Matched by name; a rule output name that is not among Outputs leaves nothing
                    // to zero.
                    var outputToZero = Outputs.FirstOrDefault(o => o.Name == kvp.Key);
                    if (outputToZero != null)
                    {
                        outputToZero.Value = 0.0;
                    }
                }

                //registering outputs satisfied by more than one rule
                if (kvp.Value.Count(c => c) > 1 && !outputsMoreApplied.Contains(kvp.Key))
                {
                    outputsMoreApplied.Add(kvp.Key);
                }
            }

            // Called only after every output has its value for this step.
            base.ComputeOutput();
        }

        /// <summary>
        /// Builds the model messages from scratch: an unlinked planner gets only an isolation
        /// warning, otherwise every rule is checked for name clashes, conditions, output source and
        /// date window, with input messages placed first.
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // Empties the message list after the base check, so only the messages added below and
            // the input messages remain.
            ModelValidity.Messages.RemoveRange(0, ModelValidity.Messages.Count);

            // Without downstream links the planner is only warned about and its rules are not
            // checked at all.
            if (DownLinks.Any() == false)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = $"{TypeDescription} '{Description}' is isolated and not computed"
                };
                ModelValidity.Messages.Add(message);
                ModelValidity.Messages.InsertRange(0, InputValidity.Messages);
                OnModelValidityChanged();
                return;
            }

            if (RuleList.Any() == false)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = $"{TypeDescription} '{Description}' has no rules defined"
                };
                ModelValidity.Messages.Add(message);
            }

            // HashSet.Add returns false for a name already seen, so three rules all named "Rule1"
            // produce two messages.
            HashSet<string> ruleNames = new HashSet<string>();
            foreach (var rule in RuleList)
            {
                bool newrulename = ruleNames.Add(rule.Name);
                if (!newrulename)
                {
                    var message = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Fatal,
                        Message = $"{TypeDescription} '{Description}' - Rule name '{rule.Name}' cannot be repeated"
                    };
                    ModelValidity.Messages.Add(message);
                }
            }

            foreach (var rule in RuleList)
            {
                if (rule.CombinedCondition == null)
                {
                    var message = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Fatal,
                        Message = $"{TypeDescription} '{Description}' - {rule.Name} has no combined condition"
                    };
                    ModelValidity.Messages.Add(message);
                }
                else
                {
                    // ConditInParenthesis receives a one-element list holding the combined
                    // condition and returns the individual conditions checked below.
                    var combinedCondition = new List<ParenthesisConditions> { rule.CombinedCondition };

                    var ruleConditions = rule.ConditInParenthesis(combinedCondition);

                    foreach (var cond in ruleConditions)
                    {
                        // The source flags are tested one after another, so a condition with
                        // several flags set is checked for each of them.
                        if (cond.FromHO)
                        {
                            if (cond.HO == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {cond.Name} has no Object defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }

                            if (cond.Parameter == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {cond.Name} has no Parameter defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                        }

                        if (cond.FromInput)
                        {
                            if (cond.Input == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {cond.Name} has no Input defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }

                            else if (cond.Input.Type == CategoryEnum.Undefined)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {cond.Name} has no valid Input selected"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                        }

                        if (cond.FromRuleState)
                        {
                            if (cond.SelectedRuleState == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {cond.Name} has no Rule defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                        }
                    }
                }

                if (rule.Output == null)
                {
                    var message = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Fatal,
                        Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Output defined"
                    };
                    ModelValidity.Messages.Add(message);
                }
                else
                {
                    // Each output source has its own check; with the else-if chains only the first
                    // failing check of a source is reported.
                    switch (rule.OutputSource)
                    {
                        case RuleOutputSource.Input:
                            if (rule.Input == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Input defined to Ouput generation"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            else if (rule.Input.Unit == default(UnitEnum))
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - In {rule.Name}, Values are computed by Inputs and it has no valid Inputs defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            else if (rule.Input.Type != rule.Output.Type)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - In {rule.Name}, Output and Input types are not the same"
                                };
                                ModelValidity.Messages.Add(message);
                            }

                            break;
                        case RuleOutputSource.HydroObject:
                            if (rule.Parameter.Parameter.Name == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Parameter info defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }

                            if (rule.HO == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} - {rule.Parameter.Parameter.Name} has no Object defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            break;
                        case RuleOutputSource.Database:
                            if (rule.StationSensor == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Database info defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            break;
                        case RuleOutputSource.Series:
                            if (rule.Series == null)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - {rule.Name} has no Series defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            else if (rule.Series.ParameterX.Type != CategoryEnum.Time && rule.SeriesInput != null && rule.Series.ParameterX.Type != rule.SeriesInput.Type)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - Series {rule.Series.Description} cannot be computed from Input {rule.SeriesInput.Name} (different types)"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            else if (rule.Output.Type != rule.Series.ParameterY.Type)
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - In {rule.Name}, Output and Series types are not the same"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            else if (!rule.Series.Points.Any())
                            {
                                var message = new ValidMessage
                                {
                                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                                    Message = $"{TypeDescription} '{Description}' - Series {rule.Series.Description} has no points defined"
                                };
                                ModelValidity.Messages.Add(message);
                            }
                            break;
                        // A fixed value needs nothing further.
                        case RuleOutputSource.Value:
                            break;
                    }

                }
                // Rules not marked as anytime must select at least one day and one month; start
                // and end dates that are equal also count as invalid.
                if (!rule.IsAnytime)
                {
                    if (rule.Days.Count(d => d.IsSelected) == 0)
                    {
                        var message = new ValidMessage
                        {
                            Category = ValidMessage.MessageCategoryEnum.Warning,
                            Message = $"{TypeDescription} '{Description}': In {rule.Name}, no day is applied"
                        };
                        ModelValidity.Messages.Add(message);
                    }

                    if (rule.Months.Count(d => d.IsSelected) == 0)
                    {
                        var message = new ValidMessage
                        {
                            Category = ValidMessage.MessageCategoryEnum.Warning,
                            Message = $"{TypeDescription} '{Description}': In {rule.Name}, no month is applied"
                        };
                        ModelValidity.Messages.Add(message);
                    }

                    if (rule.DateStart.CompareTo(rule.DateEnd) >= 0)
                    {
                        var message = new ValidMessage
                        {
                            Category = ValidMessage.MessageCategoryEnum.Fatal,
                            Message = $"{TypeDescription} '{Description}': In {rule.Name}, specified dates are not valid"
                        };
                        ModelValidity.Messages.Add(message);
                    }
                }
            }
            // Input messages from CheckInputValidity go before the model messages in the final
            // list.
            ModelValidity.Messages.InsertRange(0, InputValidity.Messages);
            OnModelValidityChanged();
        }

        /// <summary>
        /// Overrides the base step without calling it, so nothing runs at the end of a computation.
        /// </summary>
        internal override void EndComputation()
        {
        }

        /// <summary>
        /// Adds result warnings after a run: rules whose first stored state differs from their
        /// initial state, outputs zeroed in some step, and outputs served by several rules in one
        /// step.
        /// </summary>
        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();

            foreach (Rule rule in RuleList)
            {
                // The boolean initial state converts to 0 or 1; for example a rule that should
                // start on (1) but did not apply in the first step (0) gets the warning.
                if (Convert.ToInt32(StateResults[rule.GuiD].GetValues()[0]) != Convert.ToInt32(rule.IsInitialRuleState))
                {
                    var message = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Warning,
                        Message = $"'{Description}': The Initial Operating State of rule '{rule.Name}' cannot be accomplished with the current data and has not been considered."
                    };
                    ResultValidity.Messages.Add(message);
                }
            }

            // One warning per zeroed output; if that output has since been removed, the message
            // carries no unit.
            foreach (string outp in outputsNotApplied)
            {
                var outputParam = Outputs.FirstOrDefault(oo => oo.Name == outp);
                string unit = string.Empty;
                if (outputParam != null)
                {
                    unit = EnumDescriptionConverter.GetEnumDescription(outputParam.CustomUnit);
                }

                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = $"'{Description}': Output '" + outp + "' was assigned as 0 " + unit + " in some time step because no rule was satisfied."
                };
                ResultValidity.Messages.Add(message);
            }

            foreach (string outp in outputsMoreApplied)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = $"'{Description}': Output '" + outp + "' could have been assigned in some time step in different rules."
                };
                ResultValidity.Messages.Add(message);
            }

            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        /// <summary>
        /// Must run before LoadDatabaseInput and the computation, since it stores the start and end
        /// dates they use and resolves a sensor for each database rule that has none.
        /// </summary>
        public void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            InputValidity = new Validity();
            currentDateTime = dateStart;
            endDate = dateEnd;

            var message = new ValidMessage();
            // With no dataset the method returns at once, warning only when some rule takes its
            // values from the database.
            if (dataset == null)
            { 
                if (RuleList.Count(rr=> rr.FromDB) > 0)
                {
                    message.Category = ValidMessage.MessageCategoryEnum.Warning;
                    message.Message = $"No source of data for {Information.TypeName(this)} {Description}";
                    InputValidity.Messages.Add(message);
                }
                return; 
            }

            var plannerRules = RuleList.Where(r => r.FromDB).ToList();
            foreach (Rule r in plannerRules)
            {
                // A sensor found earlier is kept; only rules without one are looked up by name.
                if (r.StationSensor == null)
                {
                    r.StationSensor = GetSensor(dataset, r.StationSensorName);
                }

                if (r.StationSensor != null)
                {
                    message = new ValidMessage();
                    // Warns when the sensor starts after the run start or ends before the run end;
                    // otherwise a note records which sensor the planner reads.
                    if (r.StationSensor.Sensor.FirstDate > dateStart ||
                        r.StationSensor.Sensor.LastDate < dateEnd)
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Warning;
                        message.Message = $"Sensor {r.StationSensor.Name} does not cover the simulation period for {Information.TypeName(this)} {Description}";
                    }
                    else
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Note;
                        message.Message = $"{Information.TypeName(this)} {Description} takes data from database sensor {r.StationSensor.Name}";
                    }

                    // A rule whose sensor could not be found adds no message here.
                    InputValidity.Messages.Add(message);
                }
            }
        }

        /// <summary>
        /// Splits the stored name on " * ": the last part is the sensor name and everything before
        /// the last " * sensor" is the station name. For example "A * B * C" gives sensor "C" on
        /// station "A * B"; a name with fewer than two non-empty parts returns null.
        /// </summary>
        private StationSensor GetSensor(Dataset dataset, string sensorname)
        {
            if (sensorname == null)
                return null;

            string[] substrings = sensorname.Split(new string[] { " * " }, StringSplitOptions.RemoveEmptyEntries);
            if (substrings.Length < 2)
            {
                return null;
            }

            string name = substrings.Last();

            string stationName;
            int indexUnit = sensorname.LastIndexOf(" * " + name, StringComparison.Ordinal);
            if (indexUnit > 0)
            {
                stationName = sensorname.Remove(indexUnit);
            }
            else
            {
                stationName = sensorname;
            }

            // Returns the first station and sensor that match by exact name, or null when none do.
            foreach (var dbStationSel in dataset.Stations.Where(s => s.Name == stationName))
            {
                foreach (var dbSensorSel in dbStationSel.Sensors.Where(sensor => sensor.Name == name))
                {
                    return new StationSensor(dbStationSel, dbSensorSel);
                }
            }

            return null;
        }

        /// <summary>
        /// Samples each database rule's sensor once per step from the run start, giving an array
        /// that ComputeOutput indexes with counter. For example a span of 86 500 s with dt 3600
        /// gives Ceiling(24.03) = 25 steps and 26 values for steps 0 to 25.
        /// </summary>
        public void LoadDatabaseInput(double dt)
        {
            sensorsValues = new Dictionary<Rule, double[]>();
            int maxtimestep = (int)Math.Ceiling((endDate - currentDateTime).TotalSeconds / dt);
            var plannerRules = RuleList.Where(r => r.FromDB);
            foreach (var rule in plannerRules)
            {
                // A sensor with no points or a single point gets no array.
                if (rule.StationSensor.Sensor == null || 
                    rule.StationSensor.Sensor.Points.Count <= 1)
                    continue;

                DateTime currdate = currentDateTime;
                var sensVal = new double[maxtimestep + 1];
                for (int j = 0; j <= maxtimestep; j++)
                {
                    sensVal[j] = rule.StationSensor.Sensor.Interpolate(currdate);
                    // Each value is taken dt seconds after the previous one, so index j holds the
                    // sensor value at start plus j times dt.
                    currdate = currdate.AddSeconds(dt);
                }

                sensorsValues.Add(rule, sensVal);
            }

        }

        #endregion Methods

        #region Input/output

        /// <summary>
        /// Writes the base object and then a "Rules" element holding every rule in list order.
        /// </summary>
        internal override void Write(XmlWriter xmlWriter)
        {
            base.Write(xmlWriter);

            xmlWriter.WriteStartElement("Rules");

            foreach (var rule in RuleList)
            {
                rule.Write(xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Handles "Series", "Outputs" and "Rules" elements itself and hands every other element to
        /// the base; a non-start or empty element is skipped without reaching the base.
        /// </summary>
        internal override void ReadElement(XmlReader xmlReader)
        {
            if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement)
            {
                return;
            }

            switch (xmlReader.Name)
            {
                // Each child element name has the form "X-Y" with two CategoryEnum names, such as
                // "Time-Flow" for a time abscissa and flow ordinate; Enum.Parse throws for a part
                // that is not a CategoryEnum name, and names without a dash are skipped.
                case "Series":
                    if (!xmlReader.IsEmptyElement)
                    {
                        var seriesReader = xmlReader.ReadSubtree();
                        // The first Read positions the subtree reader on the "Series" element
                        // itself, so the loop only visits its children.
                        seriesReader.Read();
                        while (seriesReader.Read())
                        {
                            if (!seriesReader.IsStartElement() || seriesReader.IsEmptyElement)
                            {
                                continue;
                            }
                            if (string.IsNullOrEmpty(seriesReader.Name)) continue;
                            string[] stringunits = seriesReader.Name.Split('-');
                            if (stringunits.Length < 2) continue;
                            Parameter absParam= new Parameter {Name = stringunits[0], Type = (CategoryEnum) Enum.Parse(typeof (CategoryEnum), stringunits[0])};
                            absParam.Unit = absParam.CustomUnit;
                            Parameter ordParam = new Parameter { Name = stringunits[1], Type = (CategoryEnum)Enum.Parse(typeof(CategoryEnum), stringunits[1]) };
                            ordParam.Unit = ordParam.CustomUnit;
                            DataPoints xy = new DataPoints();
                            xy.ParameterX.Initialize(absParam.Name, absParam.Type, absParam.Unit);
                            xy.ParameterY.Initialize(ordParam.Name, ordParam.Type, ordParam.Unit);
                            xy.XDataFormat = DataPoints.AbscissaType.Number;
                            xy.Description = seriesReader.Name;
                            Series.Add(xy);
                            xy.Read(seriesReader);
                        }
                    }

                    return;
                case "Outputs":
                    Outputs.Clear();
                    // Keeps the three input results and removes all the rest, rule state results
                    // included, before output results are rebuilt; an "Outputs" element read after
                    // "Rules" would therefore leave the rule state results out of Results.
                    Results.RemoveRange(3,Results.Count-3);
                    base.ReadElement(xmlReader);
                    foreach (var output in Outputs)
                    {
                        Results.Add(new Result(output));
                    }
                    return;
                case "Rules":
                {
                    if (!xmlReader.IsEmptyElement)
                    {
                        // Every rule and its state are dropped before reading, and ruleCount
                        // restarts at 0 so GetMaxRuleNumber can raise it to the highest number
                        // found in the file.
                        RuleList.Clear();
                        ruleCount = 0;
                        StateResults.Clear();
                        InitialStates.Clear();
                        var ruleReader = xmlReader.ReadSubtree();
                        ruleReader.Read();
                        while (ruleReader.Read())
                        {
                            if (!ruleReader.IsStartElement() || ruleReader.IsEmptyElement)
                            {
                                continue;
                            }

                            var rule = new Rule();
                            RuleList.Add(rule);
                            // Rule.Read is given the Series, Outputs and Inputs lists as they
                            // stand at this point in the read.
                            rule.Read(ruleReader.ReadSubtree(), Series, Outputs, Inputs);
                            ruleCount++;
                            StateResults.Add(RuleList.Last().GuiD, new Result(new Parameter()
                            {
                                Name = RuleList.Last().Name,
                                Unit = UnitEnum.None,
                                Type = CategoryEnum.State
                            })
                            {
                                CannotAverage = true,
                                InitializationParameter = RuleList.Last().InitialRuleState
                            });
                            Results.Add(StateResults[RuleList.Last().GuiD]);
                            InitialStates.Add(RuleList.Last().InitialRuleState);
                            GetMaxRuleNumber(RuleList.Last());
                        }
                    }

                    return;
                }
            }
            base.ReadElement(xmlReader);
        }

        /// <summary>
        /// Reads the digits after the first four characters of a name containing "Rule" and raises
        /// ruleCount to them; for example "Rule7" raises 3 to 7, while "Rule7b" does not parse and
        /// changes nothing.
        /// </summary>
        public void GetMaxRuleNumber(Rule rule)
        {
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));

            if (!rule.Name.Contains("Rule"))
                return;

            if (int.TryParse(rule.Name.Substring(4, rule.Name.Length - 4), out int num) &&
                num > ruleCount)
                ruleCount = num;
        }

        #endregion Input/output

        /// <summary>
        /// Ignores null; otherwise appends the rule, numbers its name, and adds its state result
        /// and initial state.
        /// </summary>
        public void AddRule(Rule rule)
        {
            if (rule == null)
                return;

            RuleList.Add(rule);
            // The suffix is one above the highest rule number given so far, so a deleted rule's
            // number is not reused. For example a rule named "Rule" added after "Rule1" and
            // "Rule3" becomes "Rule4".
            rule.Name += ++ruleCount;
            StateResults.Add(rule.GuiD,
                new Result(new Parameter
                {
                    Name = rule.Name,
                    Unit = UnitEnum.None,
                    Type = CategoryEnum.State
                })
                {
                    CannotAverage = true,
                    InitializationParameter = rule.InitialRuleState
                });
            Results.Add(StateResults[rule.GuiD]);
            InitialStates.Add(rule.InitialRuleState);
        }

        /// <summary>
        /// First clears every condition that points at this rule's state so no condition keeps a
        /// reference to it, then removes the rule's result, initial state, dictionary entry and
        /// list entry; a rule not held by this planner makes the StateResults lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public void DeleteRule(Rule rule)
        {
            if (rule == null)
                return;

            foreach (var r in RuleList)
            {
                foreach (var cond in r.ConditionList)
                {
                    if (cond.SelectedRuleState == rule)
                    {
                        cond.SelectedRuleState = null;
                    }
                }
            }

            Results.Remove(StateResults[rule.GuiD]);
            InitialStates.Remove(rule.InitialRuleState);
            StateResults.Remove(rule.GuiD);
            RuleList.Remove(rule);
        }

        /// <summary>
        /// Makes a deep copy through the factory: placement, inputs, outputs with new results,
        /// series with their points, and rules with new GUIDs, ending with rule-state references in
        /// conditions re-pointed at the copied rules.
        /// </summary>
        internal override HydroObject Copy()
        {
            var planner = (Planner)HydroObjectFactory.Create(Type);
            planner.Description = Description;
            planner.Zone = Zone;
            planner.ZCoordinate = ZCoordinate;
            planner.YCoordinate = YCoordinate;
            planner.XCoordinate = XCoordinate;
            planner.Y = Y;
            planner.X = X;

            // Inputs are copied position by position into the factory planner's own inputs.
            if (Inputs.MustBeSaved && !Inputs.MustBeCreated)
            {
                for (int i = 0; i < Inputs.Count; i++)
                {
                    planner.Inputs[i].CopyFrom(Inputs[i]);
                }
            }

            planner.Outputs.Clear();
            // Drops the output and rule state results the factory set up, keeping the three input
            // results, before the outputs are copied in.
            planner.Results.RemoveRange(3, planner.Results.Count - 3);
            foreach (var output in Outputs)
            {
                var newoutput = new Parameter();
                newoutput.CopyFrom(output);
                planner.Outputs.Add(newoutput);
                planner.Results.Add(new Result(newoutput));
            }

            // Series structure is copied first and the points after, matched by index because both
            // lists were filled in the same order.
            foreach (var s in Series)
            {
                DataPoints xy = new DataPoints();
                xy.ParameterX.Initialize(s.ParameterX.Name, s.ParameterX.Type, s.ParameterX.Unit);
                xy.ParameterY.Initialize(s.ParameterY.Name, s.ParameterY.Type, s.ParameterY.Unit);
                xy.XDataFormat = s.XDataFormat;
                xy.Description = s.Description;
                planner.Series.Add(xy);
            }

            for (int i = 0; i < Series.Count; i++)
            {
                for (int j = 0; j < Series[i].Points.Count; j++)
                {
                    planner.Series[i].Points.Add(new Point(Series[i].Points[j].X,Series[i].Points[j].Y));
                }
            }

            // Maps each original rule GUID to the GUID of its copy, used to re-point rule-state
            // conditions after all rules exist.
            Dictionary<Guid, Guid> ruleGuids = new Dictionary<Guid, Guid>();
            planner.RuleList.Clear();
            planner.StateResults.Clear();
            planner.InitialStates.Clear();
            foreach (var rule in RuleList)
            {
                var newrule = new Rule();
                planner.RuleList.Add(newrule);
                ruleGuids.Add(rule.GuiD, newrule.GuiD);
                // Passing the copy's lists means the copied rule refers to the copy's inputs,
                // series and outputs.
                newrule.CopyFrom(rule, planner.Inputs, planner.Series, planner.Outputs);

                planner.StateResults.Add(planner.RuleList.Last().GuiD, new Result(new Parameter()
                {
                    Name = planner.RuleList.Last().Name,
                    Unit = UnitEnum.None,
                    Type = CategoryEnum.State
                })
                {
                    CannotAverage = true,
                    InitializationParameter = planner.RuleList.Last().InitialRuleState
                });
                planner.Results.Add(planner.StateResults[planner.RuleList.Last().GuiD]);
                planner.InitialStates.Add(planner.RuleList.Last().InitialRuleState);
                planner.GetMaxRuleNumber(planner.RuleList.Last());
            }

            foreach (var rule in planner.RuleList)
            {
                // Conditions are re-pointed only after the loop above, because a condition can
                // refer to a rule that comes later in the list.
                foreach (var cond in rule.ConditionList.Where(cond => cond.SelectedRuleStateGuid != Guid.Empty))
                {
                    cond.SelectedRuleState =
                        planner.RuleList.FirstOrDefault(r => r.GuiD == ruleGuids[cond.SelectedRuleStateGuid]);
                }
            }

            return planner;
        }

        /// <summary>
        /// Numbers the new output one above the digits that follow the first five characters of the
        /// last output's name, or 1 when there are none. For example after "QDown3" a flow output
        /// becomes "QDown4" and a "Volume" output becomes "VDown4"; the unit is the first one
        /// listed for the category.
        /// </summary>
        public void AddOutput(Parameter typeOutput)
        {
            if (typeOutput == null)
                return;

            int maxnum = Outputs.Any() ? Convert.ToInt32(Outputs.Last().Name.Substring(5, (Outputs.Last().Name.Length - 5))): 0;
            Parameter output;
            if (typeOutput.Type != CategoryEnum.Flow)
            {
                output = new Parameter
                {
                    Name = $"{typeOutput.Name[0]}Down{maxnum+1}",
                    Type = typeOutput.Type,
                    Position = ParameterPosition.EveryWhere,
                    Unit = CategoryUnits.Units(typeOutput.Type).FirstOrDefault()
                };
            }
            else
            {
                output = new Parameter
                {
                    Name = $"QDown{maxnum+1}",
                    Type = typeOutput.Type,
                    Position = ParameterPosition.EveryWhere,
                    Unit = CategoryUnits.Units(typeOutput.Type).FirstOrDefault()
                };
            }

            Outputs.Add(output);
            Results.Add(new Result(output));
            OnPropertyChanged(() => Outputs);
        }

        /// <summary>
        /// Detaches the output from any rule, removes data links whose source name is this output
        /// from upstream and downstream links, drops links left with no data links from both this
        /// object and the parent model, then removes the output and its result.
        /// </summary>
        public void DeleteOutput(Parameter output)
        {
            if (output == null)
                return;

            //Remove Output for planners
            foreach (var rule in RuleList)
            {
                if (rule.Output != null && rule.Output == output)
                {
                    rule.Output = null;
                }
            }

            //when deleting a output parameter
            List<DataLink> datalinksToRemove = new List<DataLink>();
            List<Link> linksToRemove = new List<Link>();
            //Upstream links
            foreach (Link link in UpLinks)
            {
                foreach (DataLink datalink in link.DownUpDataLinks)
                {
                    if (datalink.SourceName == output.Name)
                    {
                        datalinksToRemove.Add(datalink);
                    }
                }

                foreach (DataLink d in datalinksToRemove)
                {
                    link.DownUpDataLinks.Remove(d);
                }

                if (!link.UpDownDataLinks.Any() && !link.DownUpDataLinks.Any())
                {
                    linksToRemove.Add(link);
                }
            }

            foreach (Link l in linksToRemove)
            {
                UpLinks.Remove(l);
                ParentModel.Links.Remove(l);
            }

            linksToRemove.Clear();

            //Downstream links
            foreach (Link link in DownLinks)
            {
                // Cleared for each downstream link so only that link's matching data links are
                // removed from it.
                datalinksToRemove.Clear();
                foreach (DataLink datalink in link.UpDownDataLinks)
                {
                    if (datalink.SourceName == output.Name)
                    {
                        datalinksToRemove.Add(datalink);
                    }
                }

                foreach (DataLink d in datalinksToRemove)
                {
                    link.UpDownDataLinks.Remove(d);
                }

                if (!link.UpDownDataLinks.Any() && !link.DownUpDataLinks.Any())
                {
                    linksToRemove.Add(link);
                }
            }

            foreach (Link l in linksToRemove)
            {
                DownLinks.Remove(l);
                ParentModel.Links.Remove(l);
            }

            // The output's result is found by reference to its parameter.
            Results.Remove(Results.FirstOrDefault(r => r.Parameter == output));
            Outputs.Remove(output);
            OnPropertyChanged(() => Outputs);
            OnPropertyChanged(() => Results);
        }

        /// <summary>
        /// Builds an X-Y series described as "X-Y" and adds a numeric suffix until the description
        /// is free. For example with "Time-Flow" and "Time-Flow-2" already present, the new series
        /// becomes "Time-Flow-3".
        /// </summary>
        public void AddSeries(Parameter abscissa, Parameter ordinate)
        {
            if (abscissa == null)
                throw new ArgumentNullException(nameof(abscissa));

            if (ordinate == null)
                throw new ArgumentNullException(nameof(ordinate));

            DataPoints xy = new DataPoints();
            xy.ParameterX.Initialize(abscissa.Name, abscissa.Type, abscissa.Unit);
            xy.ParameterY.Initialize(ordinate.Name, ordinate.Type, ordinate.Unit);
            xy.XDataFormat = DataPoints.AbscissaType.Number;
            xy.Description = abscissa.Name + "-" + ordinate.Name;

            //Validation: cannot add series with the same info 
            bool description_in_use;
            int i = 1;
            do
            {
                // Descriptions are compared with Equals, so the match is exact and case-sensitive.
                DataPoints s = Series.Any() ? Series.FirstOrDefault(ss => ss.Description.Equals(xy.Description)) : (DataPoints)null;
                if (s != null)
                {
                    i++;
                    xy.Description = abscissa.Name + "-" + ordinate.Name + "-" + i;
                    description_in_use = true;
                }
                else
                    description_in_use = false;
            } while (description_in_use);

            Series.Add(xy);
        }

        /// <summary>
        /// Rules using the series lose their reference before the series is removed.
        /// </summary>
        public void DeleteSeries(DataPoints series)
        {
            if (series == null)
                return;

            //Remove series for planners
            foreach (Rule r in RuleList)
            {
                if (r.Series != null && r.Series == series)
                {
                    r.Series = null;
                }
            }
            Series.Remove(series);
        }

        /// <summary>
        /// An input stays as it is when any upstream link carries a data link of the same type;
        /// every other input goes back to "InputN" with undefined type and unit, N being its
        /// 1-based position, so an unfed second input becomes "Input2".
        /// </summary>
        public void ResetVariable()
        {
            foreach (Parameter inp in Inputs)
            {
                bool isDefault = true;
                foreach (Link l in UpLinks)
                {
                    if (l.UpDownDataLinks.Any(ud => ud.Type == inp.Type))
                    {
                        isDefault = false;
                        break;
                    }
                }

                if (isDefault)
                {
                    inp.Initialize(DefaultName + (Inputs.IndexOf(inp) + 1), DefaultType, DefaultUnit);
                }
            }

            //to update view of inputs
            OnPropertyChanged(() => Inputs);
        }
    }
}
