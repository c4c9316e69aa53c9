/*
 * Describes one evaluation window given as start and end offsets in hours, and counts the forecast
 * outcomes that fall in it. The hour properties are the editable side: they clamp input, keep the
 * start before the end and store whole seconds in StartTime and EndTime, which the getters divide
 * back into hours.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.Plugin.ForecastSimulation.Interfaces;
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastPeriodResult : BindableBase, IForecastEvaluation
    {
        #region Fields

        /// <summary>
        /// Seconds per hour, used in both directions between the hour properties and the stored
        /// second counts.
        /// </summary>
        private const int secondsPerHour = 3600; // 60 * 60

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Leaves both times at zero and does not create EvaluationsCounter, so it stays null with
        /// this constructor.
        /// </summary>
        public ForecastPeriodResult()
        {
            EndTime = 0;
            StartTime = 0;
        }

        public ForecastPeriodResult(double startHours, double endHours)
        {
            // Every outcome, NotEvaluated included, starts at zero; AddEvaluation updates the
            // integer properties, not this dictionary.
            EvaluationsCounter = new Dictionary<ForecastEvaluationEnum, int>()
            {
                {ForecastEvaluationEnum.TrueNegative, 0},
                {ForecastEvaluationEnum.TruePositive, 0},
                {ForecastEvaluationEnum.FalsePositive, 0},
                {ForecastEvaluationEnum.FalseNegative, 0},
                {ForecastEvaluationEnum.Lag, 0},
                {ForecastEvaluationEnum.NotEvaluated, 0}
            };

            // End is set before start, so EndHours is checked against a start of zero and
            // StartHours then pushes the end forward only if needed. For (6, 12) EndTime becomes
            // 43200 and StartTime 21600; for (10, 4) the end is first 4 h, then setting the start
            // to 10 moves it to 11 h.
            EndHours = endHours;
            StartHours = startHours;
        }

        #endregion Constructors

        #region Properties

        public int TrueNegative { get; set; }

        public int TruePositive { get; set; }

        public int FalseNegative { get; set; }

        public int FalsePositive { get; set; }

        public int Lag { get; set; }

        public double StartHours
        {
            get
            {
                return StartTime / (double)secondsPerHour;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }

                // The cap is 24 * 31 * 3 = 2232 hours, i.e. 93 days; 2232 * 3600 = 8035200
                // seconds, well inside int.
                if (value > 24 * 31 * 3)
                {
                    value = 24 * 31 * 3;
                }

                // Moving the start past the end drags the end to one hour later, and that
                // assignment runs through the EndHours setter and its own clamping.
                if (value > EndHours)
                {
                    EndHours = value + 1;
                }

                // Convert.ToInt32 rounds to the nearest second, ties to even, instead of
                // truncating; e.g. 0.0001 h is 0.36 s and becomes 0.
                StartTime = Convert.ToInt32(secondsPerHour * value);
                OnPropertyChanged(nameof(StartHours));
            }
        }

        public double EndHours
        {
            get
            {
                return EndTime / (double)secondsPerHour;
            }

            set
            {
                // An end at or before zero becomes one hour.
                if (value <= 0)
                {
                    value = 1;
                }

                if (value > 24 * 31 * 3)
                {
                    value = 24 * 31 * 3;
                }

                // An end earlier than the start is replaced by start plus one hour; an end equal
                // to the start is kept.
                if (value < StartHours)
                {
                    value = StartHours + 1;
                }

                EndTime = Convert.ToInt32(secondsPerHour * value);
                OnPropertyChanged(nameof(EndHours));
            }
        }

        public int StartTime { get; set; }

        public int EndTime { get; set; }

        public Dictionary<ForecastEvaluationEnum, int> EvaluationsCounter { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Same tally as ForecastDayResult: one increment per call on the matching property, with
        /// NotEvaluated ignored.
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

        #endregion Methods
    }
}
