/*
 * Gathers, for one comparator element, the series and the per-forecast, per-period and per-day
 * results of the FvsM and CvsM comparisons, and notifies listeners through an event when its
 * selection is set.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastComparatorEvaluation : BindableBase
    {
        public event EventHandler IsSelectedChanged;

        public SeriesReference Reference { get; set; }

        /// <summary>
        /// Casts the hydro object behind Reference, so Reference must be set (the parameterless
        /// constructor leaves it null) and must point at a Comparator, or the getter throws.
        /// </summary>
        public Comparator Comparator
        {
            get { return (Comparator)Reference.HydroObject; }
        }

        /// <summary>
        /// The series and result lists are created once and exposed without setters, so callers
        /// fill or clear them in place.
        /// </summary>
        public TimeSeriesData QControl { get; } = new TimeSeriesData();

        public TimeSeriesData QMeasure { get; } = new TimeSeriesData();

        public List<ForecastResult> ForecastResultsFvsM { get; } = new List<ForecastResult>();

        public List<ForecastPeriodResult> PeriodResultsFvsM { get; } = new List<ForecastPeriodResult>();

        public List<ForecastDayResult> DayResultsFvsM { get; } = new List<ForecastDayResult>();

        public List<ForecastResult> ForecastResultsCvsM { get; } = new List<ForecastResult>();

        public List<ForecastDayResult> DayResultsCvsM { get; } = new List<ForecastDayResult>();

        #region Selected

        private bool mIsSelected;

        public bool IsSelected
        {
            get
            {
                return mIsSelected;
            }
            set
            {
                // IsSelectedChanged fires on every assignment, even an unchanged value, and no
                // PropertyChanged is raised here.
                mIsSelected = value;
                IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion Selected

        public ForecastComparatorEvaluation()
        {
        }

        public ForecastComparatorEvaluation(SeriesReference comparatorReference)
        {
            Reference = comparatorReference;
        }
    }
}
