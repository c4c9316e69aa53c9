using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// Optimization bounds for the threshold of one condition of a planner rule, in the internal
    /// unit of the compared parameter.
    /// </summary>
    public class ConditionOpt : BindableBase
    {

        public ConditionOpt(string plannerName, Guid plannerGuid, string ruleName, Guid ruleGuid, RuleCondition condition)
        {
            Condition = condition;

            PlannerName = plannerName;

            PlannerGuid = plannerGuid;

            RuleName = ruleName;

            RuleGuid = ruleGuid;

            // Starting bounds as for OutputOpt; the minimum keeps the double default of 0.
            MaxSpecValue = 100;
        }

        #region Properties

        public string PlannerName { get; private set; }

        public Guid PlannerGuid { get; private set; }

        public string RuleName { get; private set; }

        public Guid RuleGuid { get; private set; }

        public RuleCondition Condition { get; private set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetProperty(ref _isChecked, value); }
        }

        public bool IsSpecValueChecked { get; set; }

        public double MinSpecValue { get; set; }

        public double MaxSpecValue { get; set; }
        #endregion

    }
}
