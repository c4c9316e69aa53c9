using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// One test of a planner rule. It compares a value, taken from a planner input or from a result
    /// of another object, with a threshold; or it tests whether a rule of the same planner is on or
    /// off; or it always holds. Value is in the internal unit of the compared parameter and
    /// CustomValue is the same threshold in that parameter's custom unit.
    /// </summary>
    public class RuleCondition : ObjectResultSource
    {
        public const string On = "On";
        public const string Off = "Off";

        private enum SourceEnum
        {
            Input,
            HydroObject,
            RuleState,
            Always
        }

        private SourceEnum source = SourceEnum.Input;
        private Rule selectedRuleState;
        private Guid selectedRuleStateGuid;

        public RuleCondition()
        {
            GuiD = Guid.NewGuid();
            Name = "Condition";
            Operator = OperatorEnum.LargerThan;
            RuleStateOnOff = On;
        }

        public Guid GuiD { get; private set; }

        public string Name { get; set; }

        public bool FromInput
        {
            get { return source == SourceEnum.Input; }
            set { if (value) source = SourceEnum.Input; }
        }

        public bool FromHO
        {
            get { return source == SourceEnum.HydroObject; }
            set { if (value) source = SourceEnum.HydroObject; }
        }

        public bool FromRuleState
        {
            get { return source == SourceEnum.RuleState; }
            set { if (value) source = SourceEnum.RuleState; }
        }

        public bool FromAlways
        {
            get { return source == SourceEnum.Always; }
            set { if (value) source = SourceEnum.Always; }
        }

        public Rule SelectedRuleState
        {
            get { return selectedRuleState; }
            set
            {
                selectedRuleState = value;
                selectedRuleStateGuid = value?.GuiD ?? Guid.Empty;
            }
        }

        /// <summary>
        /// Empty when no rule state is tested.
        /// </summary>
        public Guid SelectedRuleStateGuid => selectedRuleStateGuid;

        /// <summary>
        /// "On" or "Off": the state the selected rule must have for the condition to hold.
        /// </summary>
        public string RuleStateOnOff { get; set; }

        public OperatorEnum Operator { get; set; }

        /// <summary>
        /// Threshold in the internal unit of the compared parameter.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Threshold as invariant text in the custom unit of the compared parameter. Text that is
        /// not a number is ignored.
        /// </summary>
        public string CustomValue
        {
            get
            {
                var p = ComparedParameter;
                return RSApplication.ToInvariantString(p == null ? Value : Units.Instance.Convert(Value, p.Unit, p.CustomUnit));
            }
            set
            {
                if (!double.TryParse(value, NumberStyles.Float, RSApplication.InvariantCulture, out double v))
                    return;
                var p = ComparedParameter;
                Value = p == null ? v : Units.Instance.Convert(v, p.CustomUnit, p.Unit);
            }
        }

        public string Description
        {
            get
            {
                if (FromAlways)
                    return $"{Name}: always";
                if (FromRuleState)
                    return $"{Name}: {SelectedRuleState?.Name ?? "?"} is {RuleStateOnOff}";
                string name = FromInput ? Input?.Name : (HO == null ? null : $"{HO.Description} {Parameter?.Parameter.Name}");
                var p = ComparedParameter;
                string unit = p == null ? string.Empty : " " + EnumDescriptionConverter.GetEnumDescription(p.CustomUnit);
                return $"{Name}: {name ?? "?"} {EnumDescriptionConverter.GetEnumDescription(Operator)} {CustomValue}{unit}";
            }
        }

        private Parameter ComparedParameter => FromInput ? Input : (FromHO ? Parameter?.Parameter : null);

        /// <summary>
        /// Before a run, the state of a tested rule starts from that rule's initial state, so the
        /// first step can test rules placed later in the list.
        /// </summary>
        internal void PrepareComputation(Planner planner)
        {
            if (FromRuleState && SelectedRuleState != null && planner.StateResults.TryGetValue(SelectedRuleState.GuiD, out Result state))
                state.Parameter.Value = SelectedRuleState.InitialRuleState.Value;
        }

        /// <summary>
        /// Tests the condition with the current values. ruleStates holds each rule's state (0 or 1)
        /// by rule id.
        /// </summary>
        public bool IsSatisfied(Dictionary<Guid, Result> ruleStates)
        {
            switch (source)
            {
                case SourceEnum.Always:
                    return true;
                case SourceEnum.RuleState:
                    bool isOn = ruleStates[SelectedRuleState.GuiD].Parameter.Value > 0.5;
                    return RuleStateOnOff == Off ? !isOn : isOn;
                default:
                    double x = ComparedParameter.Value;
                    switch (Operator)
                    {
                        case OperatorEnum.LargerThan:
                            return x > Value;
                        case OperatorEnum.LargerEqualThan:
                            return x >= Value;
                        case OperatorEnum.Equal:
                            return x == Value;
                        case OperatorEnum.LessEqualThan:
                            return x <= Value;
                        default:
                            return x < Value;
                    }
            }
        }

        /// <summary>
        /// Copies everything but the id. The input is matched by name among the given inputs, and
        /// the tested rule is kept only by its id, to be mapped by the caller.
        /// </summary>
        internal void CopyFrom(RuleCondition condition, Parameters inputs)
        {
            Name = condition.Name;
            source = condition.source;
            Input = condition.Input == null ? null : inputs.FirstOrDefault(i => i.Name == condition.Input.Name);
            ho = condition.ho;
            hoGuid = condition.hoGuid;
            parameter = condition.parameter;
            parameterName = condition.parameterName;
            selectedRuleState = null;
            selectedRuleStateGuid = condition.selectedRuleStateGuid;
            RuleStateOnOff = condition.RuleStateOnOff;
            Operator = condition.Operator;
            Value = condition.Value;
        }

        internal void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Condition");
            xmlWriter.WriteElementString("Name", Name);
            xmlWriter.WriteElementString("Guid", GuiD.ToString());
            xmlWriter.WriteElementString("Source", source.ToString());
            xmlWriter.WriteElementString("Input", Input?.Name);
            xmlWriter.WriteElementString("HOGuid", HOGuid.ToString());
            xmlWriter.WriteElementString("ParameterName", ParameterName);
            xmlWriter.WriteElementString("RuleStateGuid", SelectedRuleStateGuid.ToString());
            xmlWriter.WriteElementString("RuleStateOnOff", RuleStateOnOff);
            xmlWriter.WriteElementString("Operator", Operator.ToString());
            xmlWriter.WriteElementString("Value", RSApplication.ToInvariantString(Value));
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads the element the reader is on. The object and the tested rule are kept by id until
        /// the model is loaded (Project.RestoreDataInPlanners).
        /// </summary>
        internal void Read(XmlReader xmlReader, Parameters inputs)
        {
            if (xmlReader.IsEmptyElement)
                return;

            var subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement)
                    continue;
                string name = subTree.Name;
                if (!subTree.Read())
                    break;
                string text = subTree.Value;
                switch (name)
                {
                    case "Name":
                        Name = text;
                        break;
                    case "Guid":
                        GuiD = new Guid(text);
                        break;
                    case "Source":
                        source = (SourceEnum)Enum.Parse(typeof(SourceEnum), text);
                        break;
                    case "Input":
                        Input = inputs.FirstOrDefault(i => i.Name == text);
                        break;
                    case "HOGuid":
                        hoGuid = new Guid(text);
                        break;
                    case "ParameterName":
                        parameterName = text;
                        break;
                    case "RuleStateGuid":
                        selectedRuleStateGuid = new Guid(text);
                        break;
                    case "RuleStateOnOff":
                        RuleStateOnOff = text;
                        break;
                    case "Operator":
                        Operator = (OperatorEnum)Enum.Parse(typeof(OperatorEnum), text);
                        break;
                    case "Value":
                        Value = RSApplication.DoubleFromInvariantString(text);
                        break;
                }
            }
            subTree.Close();
        }
    }
}
