using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// Optimization bounds for the time window of one planner rule. Hours are invariant text
    /// ("hh:mm:ss"); the algorithm moves each value from its minimum towards its maximum.
    /// </summary>
    public class TimeOpt : BindableBase
    {

        public TimeOpt(string plannerName, Guid plannerGuid, Rule rul)
        {
            Rule = rul;

            PlannerName = plannerName;

            PlannerGuid = plannerGuid;

            // Both bounds start at the rule's current values.
            MinStartHour = MaxStartHour = rul.StartHour;

            MinEndHour = MaxEndHour = rul.EndHour;

            MinStartDate = MaxStartDate = rul.DateStart;

            MinEndDate = MaxEndDate = rul.DateEnd;

            UpdateEnableDates();
        }

        #region Properties

        public string PlannerName { get; private set; }

        public Guid PlannerGuid { get; private set; }

        public Rule Rule { get; private set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetProperty(ref _isChecked, value); }
        }

        public bool IsStartHourChecked { get; set; }

        public string MinStartHour { get; set; }

        public string MaxStartHour { get; set; }

        public bool IsEndHourChecked { get; set; }

        public string MinEndHour { get; set; }

        public string MaxEndHour { get; set; }

        private bool _isStartDateChecked;
        public bool IsStartDateChecked
        {
            get { return _isStartDateChecked; }
            set { SetProperty(ref _isStartDateChecked, value); }
        }

        public DateTime MinStartDate { get; set; }

        public DateTime MaxStartDate { get; set; }

        private bool _isEndDateChecked;
        public bool IsEndDateChecked
        {
            get { return _isEndDateChecked; }
            set { SetProperty(ref _isEndDateChecked, value); }
        }

        public DateTime MinEndDate { get; set; }

        public DateTime MaxEndDate { get; set; }
        #endregion

        /// <summary>
        /// The dates of a rule count only for a specific period, so otherwise they are not
        /// optimized.
        /// </summary>
        public void UpdateEnableDates()
        {
            if (!Rule.IsSpecificPeriod)
            {
                IsStartDateChecked = false;
                IsEndDateChecked = false;
            }
        }

    }
}
