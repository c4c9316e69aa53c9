/*
 * Groups one series reference with the per-forecast, per-period and per-day results computed for
 * it; the lists start empty and are filled in place, and the reference can only be set through the
 * constructor.
 */
using RSMinerve.RS;
using System.Collections.Generic;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastSeriesEvaluation
    {
        public SeriesReference SeriesReference { get; private set; }

        public List<ForecastResult> ForecastResults { get; } = new List<ForecastResult>();

        public List<ForecastPeriodResult> PeriodResults { get; } = new List<ForecastPeriodResult>();

        public List<ForecastDayResult> DayResults { get; } = new List<ForecastDayResult>();

        public ForecastSeriesEvaluation(SeriesReference seriesRef)
        {
            SeriesReference = seriesRef;
        }
    }
}
