/*
 * Tallies how the forecasts of one day were evaluated, one counter per outcome, next to a list of
 * indicator values for that day.
 */
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastDayResult
    {
        /// <summary>
        /// Created empty with no setter; callers append indicator values in place.
        /// </summary>
        public List<double> IndicatorResults { get; } = new List<double>();

        public DateTime DayDate { get; set; }

        public int TrueNegative { get; set; }

        public int TruePositive { get; set; }

        public int FalseNegative { get; set; }

        public int FalsePositive { get; set; }

        public int Lag { get; set; }

        public ForecastDayResult(DateTime d)
        {
            DayDate = d;
        }

        /// <summary>
        /// Each call adds one to the counter of the matching outcome; NotEvaluated has no case and
        /// is ignored. For example two TruePositive calls and one Lag call leave TruePositive at 2
        /// and Lag at 1.
        /// </summary>
        public void AddEvaluation(ForecastEvaluationEnum evaluation)
        {
            switch (evaluation)
            {
                case ForecastEvaluationEnum.FalseNegative:
                    FalseNegative += 1;
                    break;

                case ForecastEvaluationEnum.FalsePositive:
                    FalsePositive += 1;
                    break;

                case ForecastEvaluationEnum.TrueNegative:
                    TrueNegative += 1;
                    break;

                case ForecastEvaluationEnum.TruePositive:
                    TruePositive += 1;
                    break;

                case ForecastEvaluationEnum.Lag:
                    Lag += 1;
                    break;
            }
        }
    }
}
