/*
 * Records one forecast's time span, its outcome and the indicator values computed for it.
 */
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastResult
    {
        public List<double> IndicatorResults { get; } = new List<double>();

        public ForecastResult(DateTime dStart, DateTime dEnd)
        {
            DateStart = dStart;
            DateEnd = dEnd;
        }

        public DateTime DateStart { get; set; }

        public DateTime DateEnd { get; set; }

        /// <summary>
        /// Holds default(ForecastEvaluationEnum) until assigned, since the constructor sets only
        /// the dates.
        /// </summary>
        public ForecastEvaluationEnum Evaluation { get; set; }
    }
}
