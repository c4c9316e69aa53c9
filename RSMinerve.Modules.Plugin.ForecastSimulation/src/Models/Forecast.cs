/*
 * Holds the settings and live state of one forecast run as a Prism bindable object, so bound views
 * hear of changes to its notifying properties. Dates, file paths and solver status go through
 * SetProperty, and separate progress and failure flags let the caller report the control, forecast
 * and analysis stages on their own. Two properties are linked: changing the initial-condition path
 * also announces HasForecastIC, and assigning a dataset copies its file name into the simulation
 * file path.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using System;
using System.IO;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class Forecast : BindableBase
    {
        private DateTime dateStart;
        private DateTime dateEnd;

        private string forecastDatasetFilePath;
        private string forecastICFilePath;
        private string forecastSimulationFilePath;
        private Dataset forecastSimulationDataset;

        private bool isComputing;
        private string solverStatus;

        private double controlPercentDone;
        private bool controlFailed;
        private double forecastPercentDone;
        private bool forecastFailed;
        private bool analysisFailed;

        /// <summary>
        /// TimeOffset is a plain auto-property, so changing it raises no PropertyChanged and bound
        /// views do not refresh from it.
        /// </summary>
        public TimeSpan TimeOffset { get; set; }

        public string SolverStatus
        {
            get
            {
                return solverStatus;
            }

            set
            {
                SetProperty(ref solverStatus, value);
            }
        }

        public DateTime DateStart
        {
            get
            {
                return dateStart;
            }

            set
            {
                SetProperty(ref dateStart, value);
            }
        }

        public DateTime DateEnd
        {
            get
            {
                return dateEnd;
            }

            set
            {
                SetProperty(ref dateEnd, value);
            }
        }

        public bool IsComputing
        {
            get { return isComputing; }
            set { SetProperty(ref isComputing, value); }
        }

        public double ControlPercentDone
        {
            get { return controlPercentDone; }
            set { SetProperty(ref controlPercentDone, value); }
        }

        public bool ControlFailed
        {
            get { return controlFailed; }
            set { SetProperty(ref controlFailed, value); }
        }

        public double ForecastPercentDone
        {
            get { return forecastPercentDone; }
            set { SetProperty(ref forecastPercentDone, value); }
        }

        public bool ForecastFailed
        {
            get { return forecastFailed; }
            set { SetProperty(ref forecastFailed, value); }
        }

        public bool AnalysisFailed
        {
            get { return analysisFailed; }
            set { SetProperty(ref analysisFailed, value); }
        }

        public string ForecastDatasetFilePath
        {
            get
            {
                return forecastDatasetFilePath;
            }

            set
            {
                SetProperty(ref forecastDatasetFilePath, value);
            }
        }

        public string ForecastICFilePath
        {
            get
            {
                return forecastICFilePath;
            }

            set
            {
                // SetProperty returns true only when the value really changed, so HasForecastIC is
                // re-announced just then; without this a view bound to HasForecastIC would keep
                // the answer for the old path.
                if (SetProperty(ref forecastICFilePath, value))
                {
                    OnPropertyChanged(nameof(HasForecastIC));
                }
            }
        }

        public string ForecastSimulationFilePath
        {
            get
            {
                return forecastSimulationFilePath;
            }

            set
            {
                SetProperty(ref forecastSimulationFilePath, value);
            }
        }

        public Dataset ForecastSimulationDataset
        {
            get
            {
                return forecastSimulationDataset;
            }

            set
            {
                // The field is assigned directly and this property raises no change notification
                // of its own; only the path set below notifies.
                forecastSimulationDataset = value;
                // A null dataset leaves ForecastSimulationFilePath at its previous value rather
                // than clearing it.
                if (forecastSimulationDataset != null)
                {
                    ForecastSimulationFilePath = forecastSimulationDataset.FileName;
                }
            }
        }

        public bool HasForecastIC
        {
            get
            {
                // Read from the file system on every get, so the answer can change with no
                // notification if the file appears or disappears later; File.Exists gives false
                // for the empty path set in the constructor.
                return File.Exists(forecastICFilePath);
            }
        }

        public Forecast()
        {
            // Both dates start at today's local midnight with the end one hour later, e.g. 00:00
            // to 01:00 of the current day.
            dateStart = DateTime.Now.Date;
            dateEnd = DateTime.Now.Date.AddHours(1);

            forecastDatasetFilePath = string.Empty;
            forecastICFilePath = string.Empty;
            solverStatus = string.Empty;
        }
    }
}
