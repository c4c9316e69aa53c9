/*
 * Wraps one Forecast for display, pairing it with an OxyPlot line series, a selection flag and the
 * outcome assigned to it. Selection and outcome raise PropertyChanged through SetProperty;
 * Forecast and OxyPlotSeries are plain properties that do not notify.
 */
using Microsoft.Practices.Prism.Mvvm;
using OxyPlot.Series;
using RSMinerve.Modules.Plugin.ForecastSimulation.Models;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.ViewModels
{
    public class ForecastViewModel : BindableBase
    {
        private bool isSelected;

        /// <summary>
        /// Starts as NotEvaluated so a forecast shows no outcome until one is assigned.
        /// </summary>
        private ForecastEvaluationEnum evaluation = ForecastEvaluationEnum.NotEvaluated;

        public ForecastViewModel()
        {
        }

        public ForecastViewModel(Forecast forecast)
        {
            Forecast = forecast;
        }

        #region Properties

        public Forecast Forecast { get; set; }

        public LineSeries OxyPlotSeries { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                SetProperty(ref isSelected, value);
            }
        }

        public ForecastEvaluationEnum Evaluation
        {
            get => evaluation;

            set => SetProperty(ref evaluation, value);
        }

        #endregion Properties
    }
}
