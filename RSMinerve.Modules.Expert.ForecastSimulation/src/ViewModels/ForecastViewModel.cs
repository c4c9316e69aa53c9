/*
 * Wraps one Forecast together with its plotted line series and the selection and evaluation state
 * that the UI binds to.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.ViewModels
{
    using Microsoft.Practices.Prism.Mvvm;
    using Models;
    using OxyPlot.Series;

    public class ForecastViewModel:BindableBase
    {
        public ForecastViewModel()
        { }

        public ForecastViewModel(Forecast forecast)
        {
            Forecast = forecast;
        }


        /// <summary>
        /// Forecast and OxyPlotSeries assign their fields directly and raise no change
        /// notification, unlike IsSelected and Evaluation, which go through SetProperty.
        /// </summary>
        public Forecast Forecast
        {
            get { return forecast; }
            set { forecast = value; }
        }

        public LineSeries OxyPlotSeries
        {
            get { return oxyPlotSeries; }
            set { oxyPlotSeries = value; }
        }
        private bool isSelected;
        public bool IsSelected 
        {
            get 
            { 
                return isSelected;
                } 
            set 
            { 
                SetProperty(ref isSelected, value); 
                }
            
        }

        /// <summary>
        /// Starts as NotEvaluated until a result is assigned; SetProperty compares first, so
        /// assigning the current value again raises no notification.
        /// </summary>
        private ForecastEvaluationEnum evaluation = ForecastEvaluationEnum.NotEvaluated;
        public ForecastEvaluationEnum Evaluation
        {
            get 
            {
                return evaluation;
            }
            set
            {
                SetProperty(ref evaluation, value);
            }
        }
        private Forecast forecast;
        private LineSeries oxyPlotSeries;
    }
}
