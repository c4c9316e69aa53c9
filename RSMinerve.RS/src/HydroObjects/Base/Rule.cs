using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// One rule of a planner. When its combined condition holds and the date is inside its time
    /// window, its output gets source * A + B, where the source is a planner input, a result of
    /// another object, a database sensor, a series or a fixed value. Conditions are joined by
    /// "and" at the top level unless grouped otherwise with AndOr.
    /// </summary>
    public class Rule : ObjectResultSource
    {
        private const string Anytime = "Anytime";
        private const string FullPeriod = "FullPeriod";
        private const string SpecificPeriod = "SpecificPeriod";

        private string name;
        private Parameter output;
        private string period = Anytime;
        private StationSensor stationSensor;

        public Rule()
        {
            GuiD = Guid.NewGuid();
            InitialRuleState = new Parameter { Type = CategoryEnum.State, Unit = UnitEnum.None };
            Name = "Rule";
            ConditionList = new List<RuleCondition>();
            CombinedCondition = new ParenthesisConditions();
            OutputSource = RuleOutputSource.Value;
            RatioCoeffA = "1";
            StartHour = RSApplication.ToInvariantString(TimeSpan.Zero);
            EndHour = StartHour;
            DateStart = new DateTime(DateTime.Today.Year, 1, 1);
            DateEnd = DateStart.AddYears(1);
            // Monday first, as in RSApplication.InvariantCulture.
            Days = Enumerable.Range(1, 7).Select(d => new SelectableItem(((DayOfWeek)(d % 7)).ToString(), true)).ToList();
            Months = Enumerable.Range(0, 12).Select(m => new SelectableItem(RSApplication.InvariantCulture.DateTimeFormat.MonthNames[m], true)).ToList();
        }

        public event EventHandler OutputChanged;

        public Guid GuiD { get; private set; }

        /// <summary>
        /// The initial state parameter carries the same name.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                InitialRuleState.Name = value;
            }
        }

        /// <summary>
        /// 1 when the rule starts on, 0 when it starts off.
        /// </summary>
        public Parameter InitialRuleState { get; }

        public bool IsInitialRuleState => InitialRuleState.Value != 0;

        /// <summary>
        /// The initial state as "On" or "Off".
        /// </summary>
        public string IsOnOff
        {
            get { return IsInitialRuleState ? RuleCondition.On : RuleCondition.Off; }
            set { InitialRuleState.Value = value == RuleCondition.On ? 1 : 0; }
        }

        #region Conditions

        public List<RuleCondition> ConditionList { get; }

        /// <summary>
        /// The root of the condition expression. With no condition it is empty and always holds.
        /// </summary>
        public ParenthesisConditions CombinedCondition { get; private set; }

        /// <summary>
        /// Every node of the expression, the root first. A new list on each read.
        /// </summary>
        public List<ParenthesisConditions> ParenthesisList => CombinedCondition.Flatten().ToList();

        public string DescriptionCondition
        {
            get
            {
                if (!CombinedCondition.Children.Any())
                    return "Always";
                string op = CombinedCondition.Operator == BooleanOperatorEnum.OperatorOr ? " or " : " and ";
                return string.Join(op, CombinedCondition.Children.Select(c => c.Description));
            }
        }

        /// <summary>
        /// The conditions found in the given nodes and below them.
        /// </summary>
        public List<RuleCondition> ConditInParenthesis(List<ParenthesisConditions> parenthesisConditions)
        {
            return parenthesisConditions.SelectMany(p => p.Flatten()).Where(p => p.Condition != null).Select(p => p.Condition).Distinct().ToList();
        }

        /// <summary>
        /// Adds a condition named "ConditionN" with an unused N, joined to the others at the top
        /// level.
        /// </summary>
        public RuleCondition GetNewRuleCondition()
        {
            int i = ConditionList.Count + 1;
            while (ConditionList.Any(c => c.Name == "Condition" + i))
                i++;
            var condition = new RuleCondition { Name = "Condition" + i };
            ConditionList.Add(condition);
            CombinedCondition.Children.Add(new ParenthesisConditions(condition));
            return condition;
        }

        /// <summary>
        /// Removes the condition. A group left with one member is replaced by that member, and an
        /// empty group is removed.
        /// </summary>
        public void DeleteCondition(RuleCondition condition)
        {
            ConditionList.Remove(condition);
            var node = ParenthesisList.FirstOrDefault(p => p.Condition == condition);
            if (node == null)
                return;
            var parent = CombinedCondition.FindParent(node);
            parent.Children.Remove(node);
            while (parent != CombinedCondition && parent.Children.Count < 2)
            {
                var grandParent = CombinedCondition.FindParent(parent);
                int index = grandParent.Children.IndexOf(parent);
                grandParent.Children.Remove(parent);
                if (parent.Children.Count == 1)
                    grandParent.Children.Insert(index, parent.Children[0]);
                parent = grandParent;
            }
        }

        /// <summary>
        /// param "Or" joins with "or", anything else with "and". A single selected group takes the
        /// operator. Several selected nodes that share the parent of the first one are put in a
        /// new group at the place of the first one.
        /// </summary>
        public void AndOr(string param)
        {
            var op = string.Equals(param, "Or", StringComparison.OrdinalIgnoreCase) ? BooleanOperatorEnum.OperatorOr : BooleanOperatorEnum.OperatorAnd;
            var selected = ParenthesisList.Where(p => p.IsSelected).ToList();
            if (selected.Count == 1 && selected[0].Condition == null)
            {
                selected[0].Operator = op;
            }
            else
            {
                selected.Remove(CombinedCondition);
                if (selected.Count < 2)
                    return;
                var parent = CombinedCondition.FindParent(selected[0]);
                var members = selected.Where(s => parent.Children.Contains(s)).ToList();
                if (members.Count < 2)
                    return;
                var group = new ParenthesisConditions { Operator = op };
                int index = parent.Children.IndexOf(members[0]);
                foreach (var member in members)
                {
                    parent.Children.Remove(member);
                    group.Children.Add(member);
                }
                parent.Children.Insert(index, group);
            }

            foreach (var p in ParenthesisList)
                p.IsSelected = false;
        }

        /// <summary>
        /// Each selected group but the root is replaced by its members.
        /// </summary>
        public void UnGroup()
        {
            foreach (var group in ParenthesisList.Where(p => p.IsSelected && p.Condition == null && p != CombinedCondition))
            {
                var parent = CombinedCondition.FindParent(group);
                int index = parent.Children.IndexOf(group);
                parent.Children.Remove(group);
                parent.Children.InsertRange(index, group.Children);
            }

            foreach (var p in ParenthesisList)
                p.IsSelected = false;
        }

        #endregion Conditions

        #region Time

        public bool IsAnytime
        {
            get { return period == Anytime; }
            set { if (value) period = Anytime; }
        }

        /// <summary>
        /// Days, months and hours apply over the whole simulation.
        /// </summary>
        public bool IsFullPeriod
        {
            get { return period == FullPeriod; }
            set { if (value) period = FullPeriod; }
        }

        /// <summary>
        /// Days, months and hours apply between DateStart and DateEnd only.
        /// </summary>
        public bool IsSpecificPeriod
        {
            get { return period == SpecificPeriod; }
            set { if (value) period = SpecificPeriod; }
        }

        /// <summary>
        /// Monday to Sunday.
        /// </summary>
        public List<SelectableItem> Days { get; }

        /// <summary>
        /// January to December.
        /// </summary>
        public List<SelectableItem> Months { get; }

        public DateTime DateStart { get; set; }

        public DateTime DateEnd { get; set; }

        /// <summary>
        /// Invariant time of day ("hh:mm:ss"). Equal start and end hours mean the whole day; a
        /// start after the end spans midnight.
        /// </summary>
        public string StartHour { get; set; }

        public string EndHour { get; set; }

        public bool IsTimeSatisfied(DateTime date)
        {
            if (IsAnytime)
                return true;
            if (IsSpecificPeriod && (date < DateStart || date > DateEnd))
                return false;
            if (!Days[((int)date.DayOfWeek + 6) % 7].IsSelected || !Months[date.Month - 1].IsSelected)
                return false;
            var start = RSApplication.TimeSpanFromInvariantString(StartHour);
            var end = RSApplication.TimeSpanFromInvariantString(EndHour);
            var time = date.TimeOfDay;
            if (start == end)
                return true;
            return start < end ? time >= start && time < end : time >= start || time < end;
        }

        public string DescriptionTime
        {
            get
            {
                if (IsAnytime)
                    return "Any time";
                string dates = IsSpecificPeriod ? $"From {RSApplication.ToInvariantString(DateStart)} to {RSApplication.ToInvariantString(DateEnd)}" : "Full period";
                string days = string.Join(", ", Days.Where(d => d.IsSelected).Select(d => d.Name));
                string months = string.Join(", ", Months.Where(m => m.IsSelected).Select(m => m.Name));
                return $"{dates}; days: {days}; months: {months}; hours: {StartHour} - {EndHour}";
            }
        }

        public string DescriptionInitialState => "Initial state: " + IsOnOff;

        #endregion Time

        #region Output

        public Parameter Output
        {
            get { return output; }
            set
            {
                output = value;
                OutputChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public RuleOutputSource OutputSource { get; private set; }

        public bool FromInputs
        {
            get { return OutputSource == RuleOutputSource.Input; }
            set { if (value) OutputSource = RuleOutputSource.Input; }
        }

        public bool FromObj
        {
            get { return OutputSource == RuleOutputSource.HydroObject; }
            set { if (value) OutputSource = RuleOutputSource.HydroObject; }
        }

        public bool FromDB
        {
            get { return OutputSource == RuleOutputSource.Database; }
            set { if (value) OutputSource = RuleOutputSource.Database; }
        }

        public bool FromSeries
        {
            get { return OutputSource == RuleOutputSource.Series; }
            set { if (value) OutputSource = RuleOutputSource.Series; }
        }

        public bool FromValue
        {
            get { return OutputSource == RuleOutputSource.Value; }
            set { if (value) OutputSource = RuleOutputSource.Value; }
        }

        /// <summary>
        /// Setting a sensor also keeps its name, which stays when the sensor is cleared so it can be
        /// found again in a dataset.
        /// </summary>
        public StationSensor StationSensor
        {
            get { return stationSensor; }
            set
            {
                stationSensor = value;
                if (value != null)
                    StationSensorName = value.Name;
            }
        }

        public string StationSensorName { get; set; }

        public DataPoints Series { get; set; }

        /// <summary>
        /// The input named for a series whose abscissa is not time.
        /// </summary>
        public Parameter SeriesInput { get; set; }

        public bool WithSeriesInput => Series != null && Series.ParameterX.Type != CategoryEnum.Time;

        /// <summary>
        /// The fixed value, in the output's internal unit.
        /// </summary>
        public double ValueFromValue { get; set; }

        public string CustomValueFromValue
        {
            get { return ToCustom(ValueFromValue); }
            set { ValueFromValue = FromCustom(value, ValueFromValue); }
        }

        /// <summary>
        /// Coefficient A as invariant text.
        /// </summary>
        public string RatioCoeffA { get; set; }

        /// <summary>
        /// Coefficient B in the output's internal unit.
        /// </summary>
        public double RatioCoeffB { get; set; }

        public string CustomRatioCoeffB
        {
            get { return ToCustom(RatioCoeffB); }
            set { RatioCoeffB = FromCustom(value, RatioCoeffB); }
        }

        public string DescriptionOutput
        {
            get
            {
                if (Output == null)
                    return "No output";
                string source;
                switch (OutputSource)
                {
                    case RuleOutputSource.Input:
                        source = Input?.Name;
                        break;
                    case RuleOutputSource.HydroObject:
                        source = HO == null ? null : $"{HO.Description} {Parameter?.Parameter.Name}";
                        break;
                    case RuleOutputSource.Database:
                        source = StationSensorName;
                        break;
                    case RuleOutputSource.Series:
                        source = Series?.Description;
                        break;
                    default:
                        source = CustomValueFromValue;
                        break;
                }
                return $"{Output.Name} = {RatioCoeffA} * {source ?? "?"} + {CustomRatioCoeffB}";
            }
        }

        private string ToCustom(double value)
        {
            return RSApplication.ToInvariantString(Output == null ? value : Units.Instance.Convert(value, Output.Unit, Output.CustomUnit));
        }

        /// <summary>
        /// Text that is not a number gives the current value back.
        /// </summary>
        private double FromCustom(string text, double current)
        {
            if (!double.TryParse(text, NumberStyles.Float, RSApplication.InvariantCulture, out double value))
                return current;
            return Output == null ? value : Units.Instance.Convert(value, Output.CustomUnit, Output.Unit);
        }

        #endregion Output

        #region Copy, read and write

        /// <summary>
        /// Copies everything but the id from a rule of another planner. Inputs, outputs and series
        /// are matched by name in the given lists. The conditions get new ids; a condition testing
        /// a rule state keeps the source rule's id, for the caller to map.
        /// </summary>
        internal void CopyFrom(Rule rule, Parameters inputs, List<DataPoints> series, Parameters outputs)
        {
            Name = rule.Name;
            InitialRuleState.Value = rule.InitialRuleState.Value;
            OutputSource = rule.OutputSource;
            output = rule.Output == null ? null : outputs.FirstOrDefault(o => o.Name == rule.Output.Name);
            Input = rule.Input == null ? null : inputs.FirstOrDefault(i => i.Name == rule.Input.Name);
            SeriesInput = rule.SeriesInput == null ? null : inputs.FirstOrDefault(i => i.Name == rule.SeriesInput.Name);
            Series = rule.Series == null ? null : series.FirstOrDefault(s => s.Description == rule.Series.Description);
            ho = rule.ho;
            hoGuid = rule.hoGuid;
            parameter = rule.parameter;
            parameterName = rule.parameterName;
            stationSensor = rule.stationSensor;
            StationSensorName = rule.StationSensorName;
            ValueFromValue = rule.ValueFromValue;
            RatioCoeffA = rule.RatioCoeffA;
            RatioCoeffB = rule.RatioCoeffB;
            period = rule.period;
            StartHour = rule.StartHour;
            EndHour = rule.EndHour;
            DateStart = rule.DateStart;
            DateEnd = rule.DateEnd;
            for (int i = 0; i < Days.Count; i++)
                Days[i].IsSelected = rule.Days[i].IsSelected;
            for (int i = 0; i < Months.Count; i++)
                Months[i].IsSelected = rule.Months[i].IsSelected;

            var conditions = new Dictionary<RuleCondition, RuleCondition>();
            ConditionList.Clear();
            foreach (var condition in rule.ConditionList)
            {
                var copy = new RuleCondition();
                copy.CopyFrom(condition, inputs);
                ConditionList.Add(copy);
                conditions.Add(condition, copy);
            }
            CombinedCondition = rule.CombinedCondition.Copy(conditions);
        }

        internal void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Rule");
            xmlWriter.WriteElementString("Name", Name);
            xmlWriter.WriteElementString("Guid", GuiD.ToString());
            xmlWriter.WriteElementString("InitialState", RSApplication.ToInvariantString(InitialRuleState.Value));
            xmlWriter.WriteElementString("Source", OutputSource.ToString());
            xmlWriter.WriteElementString("Output", Output?.Name);
            xmlWriter.WriteElementString("Input", Input?.Name);
            xmlWriter.WriteElementString("Series", Series?.Description);
            xmlWriter.WriteElementString("SeriesInput", SeriesInput?.Name);
            xmlWriter.WriteElementString("HOGuid", HOGuid.ToString());
            xmlWriter.WriteElementString("ParameterName", ParameterName);
            xmlWriter.WriteElementString("StationSensorName", StationSensorName);
            xmlWriter.WriteElementString("Value", RSApplication.ToInvariantString(ValueFromValue));
            xmlWriter.WriteElementString("CoeffA", RatioCoeffA);
            xmlWriter.WriteElementString("CoeffB", RSApplication.ToInvariantString(RatioCoeffB));
            xmlWriter.WriteElementString("Period", period);
            xmlWriter.WriteElementString("StartHour", StartHour);
            xmlWriter.WriteElementString("EndHour", EndHour);
            xmlWriter.WriteElementString("DateStart", RSApplication.ToInvariantString(DateStart));
            xmlWriter.WriteElementString("DateEnd", RSApplication.ToInvariantString(DateEnd));
            xmlWriter.WriteElementString("Days", string.Concat(Days.Select(d => d.IsSelected ? '1' : '0')));
            xmlWriter.WriteElementString("Months", string.Concat(Months.Select(m => m.IsSelected ? '1' : '0')));
            xmlWriter.WriteStartElement("Conditions");
            foreach (var condition in ConditionList)
                condition.Write(xmlWriter);
            xmlWriter.WriteEndElement();
            CombinedCondition.Write("CombinedCondition", xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads one rule element. Outputs, inputs and series are matched by name in the planner's
        /// lists; the object and its result are kept by id and name until the model is loaded
        /// (Project.RestoreDataInPlanners). A condition missing from the combined condition is
        /// joined at the top level.
        /// </summary>
        internal void Read(XmlReader xmlReader, List<DataPoints> series, Parameters outputs, Parameters inputs)
        {
            if (xmlReader.ReadState == ReadState.Initial)
                xmlReader.Read();
            if (xmlReader.IsEmptyElement)
                return;

            var subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement)
                    continue;
                string element = subTree.Name;
                if (element == "Conditions")
                {
                    var conditionReader = subTree.ReadSubtree();
                    conditionReader.Read();
                    while (conditionReader.Read())
                    {
                        if (!conditionReader.IsStartElement() || conditionReader.IsEmptyElement)
                            continue;
                        var condition = new RuleCondition();
                        condition.Read(conditionReader, inputs);
                        ConditionList.Add(condition);
                    }
                    conditionReader.Close();
                    continue;
                }
                if (element == "CombinedCondition")
                {
                    CombinedCondition = new ParenthesisConditions();
                    CombinedCondition.Read(subTree, ConditionList);
                    continue;
                }
                if (!subTree.Read())
                    break;
                string text = subTree.Value;
                switch (element)
                {
                    case "Name":
                        Name = text;
                        break;
                    case "Guid":
                        GuiD = new Guid(text);
                        break;
                    case "InitialState":
                        InitialRuleState.Value = RSApplication.DoubleFromInvariantString(text);
                        break;
                    case "Source":
                        OutputSource = (RuleOutputSource)Enum.Parse(typeof(RuleOutputSource), text);
                        break;
                    case "Output":
                        output = outputs.FirstOrDefault(o => o.Name == text);
                        break;
                    case "Input":
                        Input = inputs.FirstOrDefault(i => i.Name == text);
                        break;
                    case "Series":
                        Series = series.FirstOrDefault(s => s.Description == text);
                        break;
                    case "SeriesInput":
                        SeriesInput = inputs.FirstOrDefault(i => i.Name == text);
                        break;
                    case "HOGuid":
                        hoGuid = new Guid(text);
                        break;
                    case "ParameterName":
                        parameterName = text;
                        break;
                    case "StationSensorName":
                        StationSensorName = text;
                        break;
                    case "Value":
                        ValueFromValue = RSApplication.DoubleFromInvariantString(text);
                        break;
                    case "CoeffA":
                        RatioCoeffA = text;
                        break;
                    case "CoeffB":
                        RatioCoeffB = RSApplication.DoubleFromInvariantString(text);
                        break;
                    case "Period":
                        period = text;
                        break;
                    case "StartHour":
                        StartHour = text;
                        break;
                    case "EndHour":
                        EndHour = text;
                        break;
                    case "DateStart":
                        DateStart = RSApplication.DateFromInvariantString(text);
                        break;
                    case "DateEnd":
                        DateEnd = RSApplication.DateFromInvariantString(text);
                        break;
                    case "Days":
                        for (int i = 0; i < Days.Count && i < text.Length; i++)
                            Days[i].IsSelected = text[i] == '1';
                        break;
                    case "Months":
                        for (int i = 0; i < Months.Count && i < text.Length; i++)
                            Months[i].IsSelected = text[i] == '1';
                        break;
                }
            }
            subTree.Close();

            var joined = ConditInParenthesis(new List<ParenthesisConditions> { CombinedCondition });
            foreach (var condition in ConditionList.Where(c => !joined.Contains(c)))
                CombinedCondition.Children.Add(new ParenthesisConditions(condition));
        }

        #endregion Copy, read and write
    }
}
