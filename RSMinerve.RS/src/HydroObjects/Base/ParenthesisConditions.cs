using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// A node of a rule's condition expression: either one condition, or a group in parentheses
    /// whose members are joined by OperatorAnd or OperatorOr. An empty group always holds.
    /// </summary>
    public class ParenthesisConditions : BindableBase
    {
        private bool isSelected;

        public ParenthesisConditions()
        {
            Children = new List<ParenthesisConditions>();
            Operator = BooleanOperatorEnum.OperatorAnd;
        }

        public ParenthesisConditions(RuleCondition condition) : this()
        {
            Condition = condition;
        }

        /// <summary>
        /// Set for a single condition, null for a group.
        /// </summary>
        public RuleCondition Condition { get; private set; }

        public List<ParenthesisConditions> Children { get; }

        /// <summary>
        /// OperatorOr joins the members with "or"; any other value with "and".
        /// </summary>
        public BooleanOperatorEnum Operator { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }

        public string Description
        {
            get
            {
                if (Condition != null)
                    return Condition.Name;
                string op = Operator == BooleanOperatorEnum.OperatorOr ? " or " : " and ";
                return "(" + string.Join(op, Children.Select(c => c.Description)) + ")";
            }
        }

        public bool IsConditionSatisfied(Dictionary<Guid, Result> ruleStates)
        {
            if (Condition != null)
                return Condition.IsSatisfied(ruleStates);
            return Operator == BooleanOperatorEnum.OperatorOr
                ? Children.Any(c => c.IsConditionSatisfied(ruleStates))
                : Children.All(c => c.IsConditionSatisfied(ruleStates));
        }

        /// <summary>
        /// This node and every node below it, parents before their members.
        /// </summary>
        internal IEnumerable<ParenthesisConditions> Flatten()
        {
            yield return this;
            foreach (var node in Children.SelectMany(c => c.Flatten()))
                yield return node;
        }

        internal ParenthesisConditions FindParent(ParenthesisConditions node)
        {
            return Flatten().FirstOrDefault(p => p.Children.Contains(node));
        }

        /// <summary>
        /// A copy of this node whose conditions are replaced through the map.
        /// </summary>
        internal ParenthesisConditions Copy(Dictionary<RuleCondition, RuleCondition> conditions)
        {
            var copy = new ParenthesisConditions { Operator = Operator };
            if (Condition != null)
                copy.Condition = conditions[Condition];
            copy.Children.AddRange(Children.Select(c => c.Copy(conditions)));
            return copy;
        }

        /// <summary>
        /// Conditions are written by id, groups as nested "Group" elements.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("Operator", Operator.ToString());
            foreach (var child in Children)
            {
                if (child.Condition != null)
                    xmlWriter.WriteElementString("Condition", child.Condition.GuiD.ToString());
                else
                    child.Write("Group", xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads the group element the reader is on. Condition ids not found in the list are
        /// skipped.
        /// </summary>
        internal void Read(XmlReader xmlReader, List<RuleCondition> conditions)
        {
            if (xmlReader.IsEmptyElement)
                return;

            var subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement)
                    continue;
                switch (subTree.Name)
                {
                    case "Operator":
                        if (subTree.Read())
                            Operator = (BooleanOperatorEnum)Enum.Parse(typeof(BooleanOperatorEnum), subTree.Value);
                        break;
                    case "Condition":
                        if (subTree.Read())
                        {
                            var guid = new Guid(subTree.Value);
                            var condition = conditions.FirstOrDefault(c => c.GuiD == guid);
                            if (condition != null)
                                Children.Add(new ParenthesisConditions(condition));
                        }
                        break;
                    case "Group":
                        var group = new ParenthesisConditions();
                        group.Read(subTree, conditions);
                        Children.Add(group);
                        break;
                }
            }
            subTree.Close();
        }
    }
}
