/*
 * Drives a forecast evaluation workflow on an RS model. It loads a measured dataset and forecast
 * input datasets, then runs a control simulation over the measured period that also writes an
 * initial-condition file at each forecast start. Next it runs one simulation per forecast from
 * those files. Finally it scores forecasts against the control, and comparator control and
 * forecast series against measurements, with threshold-based true/false positive and negative
 * counts per forecast, per calendar day and per analysis period. The forecasts list is kept sorted
 * by start date, and the per-forecast result lists of every series and comparator are indexed in
 * step with it. The tracked series come from the selected series selection, and named
 * configurations are kept as XML in the project's module data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.Expert.ForecastSimulation.Models
{
    /// <summary>
    /// A class that contains all the required information and method to comput an analysis of forecasts
    /// </summary>
    public class ForecastAnalysisModel : BindableBase
    {
        #region Events

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.Reinitialized event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void ReinitializedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.SelectionChanged event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void SelectionChangedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the model is reinitialized.
        /// This event is raised by <see cref="ForecastAnalysisModel"/>.Reinitialize method.
        /// </summary>
        public event ReinitializedEventHandler Reinitialized;

        /// <summary>
        /// Occurs when the selection changed.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.ControlStarted event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void ControlStartedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the control simulation was started.
        /// </summary>
        public event ControlStartedEventHandler ControlStarted;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.ControlStopped event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void ControlStoppedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the control simulation was stopped.
        /// </summary>
        public event ControlStoppedEventHandler ControlStopped;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.ForecastStarted event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void ForecastStartedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the forecast simulation was started.
        /// </summary>
        public event ForecastStartedEventHandler ForecastStarted;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.ForecastStopped event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void ForecastStoppedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the forecast simulation was stopped.
        /// </summary>
        public event ForecastStoppedEventHandler ForecastStopped;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.CurrentForecastChanged event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void CurrentForecastChangedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Occurs when the current forecast has changed.
        /// </summary>
        public event CurrentForecastChangedEventHandler CurrentForecastChanged;

        /// <summary>
        /// Delegate for the <see cref="ForecastAnalysisModel"/>.SelectedSeriesSelectionChanged event handler.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        public delegate void SelectedSeriesSelectionChangedEventHandler(object sender,
                                                                        EventArgs e);

        /// <summary>
        /// Occurs when the selected series selection changes.
        /// </summary>
        public event SelectedSeriesSelectionChangedEventHandler SelectedSeriesSelectionChanged;

        #endregion

        #region Constants

        // Temp files extension
        private const string tmpExtension = ".tmp";

        // Names for control and measure data
        private const string measureName = "Measure";
        /// <summary>
        /// Sensor names used inside each comparator station. MakeStationsFromComparators writes the
        /// control and measured series under these names, and LoadControlSimulationDataset finds
        /// them again by the same names, so a stored control summary can only be read back if both
        /// sides agree on these values.
        /// </summary>
        private const string controlName = "Control";

        // Identifier for module data and configurations
        private const string moduleKey = "ForecastSimulation";
        /// <summary>
        /// Element names of the XML kept under moduleKey in the project. SaveAllConfigurations
        /// wraps all stored configurations in one rootKey element. Each configuration is a
        /// configKey element written by WriteConfiguration. LoadConfigurations picks the configKey
        /// children of the document's first node.
        /// </summary>
        private const string rootKey = "Configurations";
        private const string configKey = "Configuration";

        #endregion

        #region Fields

        // Minerve model
        private RSModel rsmodel;

        // Observable collection containing all the configuration which can be loaded
        private ObservableCollection<ForecastConfiguration> configurations;

        // Name of the configuration
        private string configurationName = "config";

        // Selected series selection
        private SeriesSelection selectedSeriesSelection;

        // Name of the selected series selection
        private string selectedSeriesName;

        // Lock used to synchronize access to the selected series references
        private readonly object selectedSeriesReferencesLock = new object();

        // Value representing the selected objects with their results
        private ObservableCollection<SeriesReference> selectedSeriesReferences;

        // Time offset
        private TimeSpan timeOffset;

        // Path for control measured data
        private string measureDatasetFilePath;

        // Earliest date
        private DateTime minDateStart = DateTime.MinValue;

        // Latest date
        private DateTime maxDateEnd = DateTime.MaxValue;

        // Earliest time for control
        private DateTime controlMinimumDateStart;

        // Latest time for control
        private DateTime controlMaximumDateEnd;

        // Start time for Control
        private DateTime controlDateStart;

        // End time for Control
        private DateTime controlDateEnd;

        // The percentage of progress acomplished in the control simulation
        private double controlPercentDone;

        // Initial condition files for the control simulation
        private ObservableCollection<InitialConditionsFile> controlIcFiles;

        // A dataset which contains the simulations of the window analyzed
        private Dataset controlSimSummary;

        // Forecasts to analyse
        private List<Forecast> forecasts = new List<Forecast>();

        // Analysis periods
        private List<ForecastPeriodResult> evaluationPeriods;

        // The results of the analysis for each series defined in the SeriesSelection + there residuals
        private List<ForecastSeriesEvaluation> seriesEvaluations;

        // Contains all the comparator results
        private List<ForecastComparatorEvaluation> comparatorOverview;

        // Flag to indicate if any comparator is present in selected series
        private bool hasComparators;

        // Flag to indicate if the control simulation is computing
        private bool isComputingControl;

        // Flag to stop the control simulation
        private bool stopControl;

        // Current forecast during simulation
        private Forecast currentForecast;

        // Flag to indicate if the forecast simulation is computing
        private bool isComputingForecastSimulation;

        // Flag to stop the forecast simulation computation
        private bool stopForecast;

        // Flag to indicate if the forecast analysis is computing
        private bool isComputingForecastAnalysis;

        // Chosen method for forecast evaluation
        private MethodEnum evaluationMethod = MethodEnum.WholePeriodComparison;

        // Global Time Frame during which to compare two series
        private int timeFrame;

        // Number of counted indicators
        private readonly int indicatorsCount;

        // Long name of the parameter identifying the comparator series
        private readonly string comparatorId;

        // Total number of days over the forecasts
        private int totalNDays;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ForecastAnalysisModel"/> class.
        /// </summary>
        /// <param name="rsmodel">Rivers simulation model</param>
        public ForecastAnalysisModel(RSModel rsmodel)
        {
            // Construction order matters. Every collection is created before the current series
            // selection is applied, because the SelectedSeriesSelection setter clears and refills
            // SelectedSeriesReferences and rebuilds SeriesEvaluations and ComparatorOverview. Both
            // stop flags start cleared, so the first run is not seen as already stopped.
            RSModel = rsmodel;

            StopForecast = false;
            StopControl = false;

            ComparatorOverview = new List<ForecastComparatorEvaluation>();
            SeriesEvaluations = new List<ForecastSeriesEvaluation>();

            AnalysisPeriods = new List<ForecastPeriodResult>();
            ControlICFiles = new ObservableCollection<InitialConditionsFile>();
            Configurations = new ObservableCollection<ForecastConfiguration>();

            SelectedSeriesReferences = new ObservableCollection<SeriesReference>();

            // Registers the lock with WPF so views bound to SelectedSeriesReferences can follow
            // its Clear and AddRange calls even when they run off the UI thread. The collection is
            // emptied and refilled from the selection at the start of every control run.
            BindingOperations.EnableCollectionSynchronization(SelectedSeriesReferences,
                                                              selectedSeriesReferencesLock);

            // Set default analysis periods
            AnalysisPeriods.Add(new ForecastPeriodResult(0, 24));
            AnalysisPeriods.Add(new ForecastPeriodResult(24, 48));
            AnalysisPeriods.Add(new ForecastPeriodResult(48, 72));

            // Retrieve the indicators counts
            Comparator comp = new Comparator();
            // indicatorsCount is one more than the comparator's indicator count, and the extra
            // slot holds residuals. comparatorId is the long name of a comparator's simulation
            // parameter. ResetComparatorsFromSelection keeps only the comparator series whose
            // parameter carries this long name, so each comparator in the selection yields one
            // ForecastComparatorEvaluation.
            indicatorsCount = comp.Indicators.Count() + 1; // + residuals
            comparatorId = comp.Simulation.Parameter.LongName;

            // Any exception while reading the current selection is swallowed so the model still
            // constructs, for example when RSModel has no active project yet. The event
            // subscriptions below run either way, and the active project is tested for null
            // separately before its events are used.
            try
            {
                if (RSModel.ActiveProject.CurrentSeriesSelection != null)
                {
                    SelectedSeriesSelection = RSModel.ActiveProject.CurrentSeriesSelection;
                    ResetSeriesEvaluation();
                    ResetComparatorsFromSelection();
                }
            }
            catch
            {
            }

            // Subscribed only after the initial setup. From here on every add, remove, replace or
            // reset of control IC files recomputes the control window through
            // SetControlDateStartAndEnd, while Move actions are handled by ControlICDateChanged.
            ControlICFiles.CollectionChanged += ControlICFilesCollectionChanged;

            RSModel.ActiveProjectChanged += OnActiveProjectChanged;

            if (RSModel.ActiveProject != null)
            {
                // Solver progress updates either the whole control run or the forecast being
                // simulated, and solver status is copied onto the current forecast. Edits to the
                // project's list of series selections only raise SelectionChanged. Any change to
                // the model's objects calls Reinitialize and discards all control, forecast and
                // analysis results.
                RSModel.ActiveProject.Solver.SolverProgressChanged += UpdateForecastProgress;
                RSModel.ActiveProject.Solver.SolverStatusChanged += UpdateForecastStatus;

                RSModel.ActiveProject.SeriesSelections.CollectionChanged +=
                    OnSeriesSelectionCollectionChanged;
                RSModel.ActiveProject.Model.Objects.CollectionChanged += OnModelCollectionChanged;

                // Stored configurations are read from the project's module data under moduleKey.
                // OnActiveProjectChanged repeats these subscriptions and this load for each newly
                // activated project.
                LoadConfigurations(RSModel.GetModuleData(moduleKey));
            }
        }

        /// <summary>
        /// Gets the rsmodel.
        /// </summary>
        /// <value>The rsmodel.</value>
        public RSModel RSModel
        {
            get { return rsmodel; }
            set { rsmodel = value; }
        }

        /// <summary>
        /// Gets the configurations.
        /// </summary>
        /// <value>The configurations.</value>
        public ObservableCollection<ForecastConfiguration> Configurations
        {
            get { return configurations; }
            private set { configurations = value; }
        }

        /// <summary>
        /// Gets or sets the selected series name.
        /// </summary>
        /// <value>The selected series name.</value>
        public string SelectedSeriesName
        {
            get { return selectedSeriesName; }
            set { selectedSeriesName = value; }
        }

        /// <summary>
        /// Gets the selected series references.
        /// </summary>
        /// <value>The selected series references.</value>
        public ObservableCollection<SeriesReference> SelectedSeriesReferences
        {
            get { return selectedSeriesReferences; }
            private set { selectedSeriesReferences = value; }
        }

        /// <summary>
        /// Gets or sets the time offset.
        /// </summary>
        /// <value>The time offset.</value>
        public TimeSpan TimeOffset
        {
            get { return timeOffset; }
            set { timeOffset = value; }
        }

        /// <summary>
        ///     Path for control measured data.
        /// </summary>
        /// <value>The measure dataset file path.</value>
        public string MeasureDatasetFilePath
        {
            get { return measureDatasetFilePath; }
            set
            {
                // MeasureDatasetName is derived from this path, so its change notification is
                // raised here too, keeping both bindings in step.
                SetProperty(ref measureDatasetFilePath, value);
                OnPropertyChanged(() => MeasureDatasetName);
            }
        }

        /// <summary>
        /// Name of the configuration.
        /// </summary>
        /// <value>The name of the configuration.</value>
        public string ConfigurationName
        {
            get { return configurationName; }
            set { SetProperty(ref configurationName, value); }
        }

        /// <summary>
        ///     Guess filename from measured path.
        /// </summary>
        /// <value>The name of the measure dataset.</value>
        public string MeasureDatasetName
        {
            // Only the file part of the path is shown. An empty path gives an empty name, which is
            // the state after LoadControlSimulationDataset or ClearConfiguration clear it.
            get { return Path.GetFileName(measureDatasetFilePath); }
        }

        /// <summary>
        ///     Start data for control simulation.
        /// </summary>
        /// <value>The control minimum date start.</value>
        public DateTime ControlMinDateStart
        {
            // Earliest date of the loaded measured dataset. SetControlDateStartAndEnd uses it as
            // the default window start, and as the lower limit when the start is pulled back to an
            // earlier control IC file.
            get { return controlMinimumDateStart; }
            set { controlMinimumDateStart = value; }
        }

        /// <summary>
        ///     End data for control simulation.
        /// </summary>
        /// <value>The control maximum date end.</value>
        public DateTime ControlMaxDateEnd
        {
            // Latest date of the loaded measured dataset. It is the default control window end
            // and, when forecasts exist, caps the latest forecast end chosen as window end.
            get { return controlMaximumDateEnd; }
            set { controlMaximumDateEnd = value; }
        }

        /// <summary>
        ///     Start date for control and forecast simulation.
        /// </summary>
        /// <value>The control date start.</value>
        public DateTime ControlDateStart
        {
            get { return controlDateStart; }
            // Besides SetControlDateStartAndEnd, this is set directly from a loaded control
            // summary and from saved configurations. It can therefore differ from the computed
            // window until the next recompute.
            set { SetProperty(ref controlDateStart, value); }
        }

        /// <summary>
        ///     End date for control and forcast simulation.
        /// </summary>
        /// <value>The control date end.</value>
        public DateTime ControlDateEnd
        {
            get { return controlDateEnd; }
            set { SetProperty(ref controlDateEnd, value); }
        }

        /// <summary>
        ///     Progress of the control simulation.
        /// </summary>
        /// <value>The control percent done.</value>
        public double ControlPercentDone
        {
            get { return controlPercentDone; }
            // Fraction from 0 to 1 of the control window the solver has passed.
            // UpdateForecastProgress computes it from the solver's current date and caps it at 1.
            set { SetProperty(ref controlPercentDone, value); }
        }

        /// <summary>
        ///     Initial values for control.
        /// </summary>
        /// <value>The control IC files.</value>
        public ObservableCollection<InitialConditionsFile> ControlICFiles
        {
            get { return controlIcFiles; }
            set { controlIcFiles = value; }
        }

        /// <summary>
        ///     Is control simulation file has been loaded.
        /// </summary>
        /// <value>The control sim summary.</value>
        public Dataset ControlSimSummary
        {
            get { return controlSimSummary; }
            // Null means no control results are available. UpdateControlForecasts and AddForecast
            // decide each forecast's control status on whether this is set. StartControlSimulation
            // fills the field directly rather than through this setter.
            set { SetProperty(ref controlSimSummary, value); }
        }

        /// <summary>
        ///     Evaluation time period.
        /// </summary>
        /// <value>The analysis periods.</value>
        public List<ForecastPeriodResult> AnalysisPeriods
        {
            get { return evaluationPeriods; }
            set { evaluationPeriods = value; }
        }

        /// <summary>
        ///     Contains series on which analysis are performed.
        /// </summary>
        /// <value>The series evaluations.</value>
        public List<ForecastSeriesEvaluation> SeriesEvaluations
        {
            get { return seriesEvaluations; }
            set { seriesEvaluations = value; }
        }

        /// <summary>
        /// Gets the comparator overview.
        /// </summary>
        /// <value>The comparator overview.</value>
        public List<ForecastComparatorEvaluation> ComparatorOverview
        {
            get { return comparatorOverview; }
            private set { comparatorOverview = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance has comparators.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has comparators; otherwise, <c>false</c>.
        /// </value>
        public bool HasComparators
        {
            get { return hasComparators; }
            // Set by ResetComparatorsFromSelection to whether at least one comparator simulation
            // series was found among the selected references.
            set { SetProperty(ref hasComparators, value); }
        }

        /// <summary>
        /// Gets or sets the selected series selection.
        /// </summary>
        /// <value>The selected series selection.</value>
        public SeriesSelection SelectedSeriesSelection
        {
            get { return selectedSeriesSelection; }
            set
            {
                // The collection handler moves from the old selection to the new one first, so
                // edits to a selection no longer in use stop raising SelectionChanged. A null
                // value leaves SelectedSeriesName to ResetSelectedSeriesReferences, which sets it
                // to empty.
                if (selectedSeriesSelection != null)
                    selectedSeriesSelection.CollectionChanged -=
                        OnSeriesSelectionCollectionChanged;
                SetProperty(ref selectedSeriesSelection, value);
                if (selectedSeriesSelection != null)
                {
                    selectedSeriesSelection.CollectionChanged +=
                        OnSeriesSelectionCollectionChanged;
                    SelectedSeriesName = selectedSeriesSelection.Name;
                }

                // Order matters. The references are refilled from the new selection first, because
                // SeriesEvaluations and ComparatorOverview are both rebuilt from them. Results
                // held by the previous evaluations and comparators are dropped with the old lists.
                ResetSelectedSeriesReferences();
                ResetSeriesEvaluation();
                ResetComparatorsFromSelection();
                if (SelectedSeriesSelectionChanged != null)
                    SelectedSeriesSelectionChanged(this, EventArgs.Empty);
            }
        }

        private void OnSeriesSelectionCollectionChanged(object sender,
                                                        NotifyCollectionChangedEventArgs
                                                            notifyCollectionChangedEventArgs)
        {
            // Serves both the project's collection of series selections and the selected
            // selection's own items. It only forwards the change as SelectionChanged.
            // SelectedSeriesReferences stays as it is until the selection is reassigned or a
            // control run refills it.
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets or sets whether the mobile frame method is used for forecast evaluation.
        /// </summary>
        /// <value><c>true</c> for the mobile frame method; otherwise, <c>false</c>.</value>
        public bool MethodIsMobileFrame
        {
            // Boolean view of EvaluationMethod: true maps to MobileFrame and false to
            // WholePeriodComparison. ReadConfiguration and WriteConfiguration store the method
            // through this property.
            get { return evaluationMethod == MethodEnum.MobileFrame; }
            set
            {
                evaluationMethod = value
                                       ? MethodEnum.MobileFrame
                                       : MethodEnum.WholePeriodComparison;

                OnPropertyChanged(() => MethodIsMobileFrame);
            }
        }

        /// <summary>
        /// Gets or sets the forecasts.
        /// </summary>
        /// <value>The forecasts.</value>
        public List<Forecast> Forecasts
        {
            get { return forecasts; }
            set { SetProperty(ref forecasts, value); }
        }

        /// <summary>
        ///     Forecast currently being simulated.
        /// </summary>
        /// <value>The current forecast.</value>
        public Forecast CurrentForecast
        {
            get { return currentForecast; }
            set
            {
                // The event fires on every assignment, even when the value is unchanged.
                // StartForecastSimulation writes the backing field directly and raises the event
                // itself once a forecast's results are attached.
                currentForecast = value;
                if (CurrentForecastChanged != null)
                    CurrentForecastChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is computing control.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is computing control; otherwise, <c>false</c>.
        /// </value>
        public bool IsComputingControl
        {
            get { return isComputingControl; }
            // UpdateForecastProgress tests this flag first. While it is set, solver progress is
            // spread over all forecasts and the control window instead of being applied to one
            // forecast.
            set { SetProperty(ref isComputingControl, value); }
        }

        /// <summary>
        /// Indicates whether the control simulation must be stopped.
        /// </summary>
        /// <value><c>true</c> if [stop control]; otherwise, <c>false</c>.</value>
        public bool StopControl
        {
            get { return stopControl; }
            // StartControlSimulation checks this only after each chunk between IC files, so a stop
            // takes effect once the running chunk's results and IC files are stored.
            // StartControlSimulation clears it when a run begins.
            set { stopControl = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is computing forecast.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is computing forecast; otherwise, <c>false</c>.
        /// </value>
        public bool IsComputingForecastSimulation
        {
            get { return isComputingForecastSimulation; }
            set { SetProperty(ref isComputingForecastSimulation, value); }
        }

        /// <summary>
        /// Indicates whether the forecast simulation must be stopped.
        /// </summary>
        /// <value><c>true</c> if [stop forecast]; otherwise, <c>false</c>.</value>
        public bool StopForecast
        {
            get { return stopForecast; }
            // StartForecastSimulation tests this at the top of each forecast and right after that
            // forecast's dataset loads. The second test clears the flag again before it leaves the
            // loop.
            set { stopForecast = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is computing forecast analysis.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is computing forecast analysis; otherwise, <c>false</c>.
        /// </value>
        public bool IsComputingForecastAnalysis
        {
            get { return isComputingForecastAnalysis; }
            // Set for the duration of StartForecastAnalysis, which does all its scoring on the
            // calling thread before clearing it.
            set { SetProperty(ref isComputingForecastAnalysis, value); }
        }

        /// <summary>
        /// Gets or sets the chosen method for forecast evaluation.
        /// </summary>
        /// <value>The evaluation method.</value>
        public MethodEnum EvaluationMethod
        {
            get { return evaluationMethod; }
            set { SetProperty(ref evaluationMethod, value); }
        }

        /// <summary>
        ///     Gets or Sets the time padding for mobile frames evaluation method.
        /// </summary>
        /// <value>The time frame.</value>
        public int TimeFrame
        {
            get { return timeFrame; }
            // Half-width in seconds of the search around each time step in the MobileFrame method.
            // It is also the padding added on each side when the control series is cut for that
            // method.
            set { timeFrame = value; }
        }

        /// <summary>
        ///     Load the measured dataset and extracts the necessary data.
        /// </summary>
        /// <param name="filename">File to load.</param>
        /// <returns>if file was loaded correctly</returns>
        public bool LoadMeasureDataset(string filename)
        {
            // A load failure returns false and leaves path and bounds unchanged. On success the
            // measured period becomes the control bounds, and the control window is recomputed
            // against the forecasts and IC files already loaded.
            var dataset = RSModel.DatabaseService.LoadDataset(filename);
            if (dataset == null) return false;
            MeasureDatasetFilePath = filename;
            ControlMinDateStart = dataset.FirstDate;
            ControlMaxDateEnd = dataset.LastDate;

            SetControlDateStartAndEnd();

            return true;
        }

        /// <summary>
        ///     Sets the control date start and end.
        /// </summary>
        public void SetControlDateStartAndEnd()
        {
            // Starts from the measured bounds. With forecasts, which are sorted by start, the
            // start moves to the first forecast starting at or after the measured start. The end
            // becomes the latest forecast end, clipped to the measured end. The earliest IC file
            // then pulls the start back if it lies between the measured start and that forecast
            // start. Example: measured day 1 to day 90, forecasts day 10 to 15 and day 20 to 25,
            // IC file at day 5: start 10 and end 25, then start 5.
            var fromDate = ControlMinDateStart;
            var toDate = ControlMaxDateEnd;
            if (forecasts.Any())
            {
                foreach (var forecast in forecasts)
                    if (fromDate <= forecast.DateStart)
                    {
                        fromDate = forecast.DateStart;
                        break;
                    }
                var ctrlToDate = fromDate;
                foreach (var forecast in forecasts)
                    if (ctrlToDate < forecast.DateEnd) ctrlToDate = forecast.DateEnd;

                toDate = (ctrlToDate < toDate) ? ctrlToDate : toDate;
            }

            // AddControlICFile and MoveControlICFile keep ControlICFiles in ascending date order,
            // so its first item is the earliest IC file.
            if (ControlICFiles.Any())
                if (ControlICFiles.First().DateStart < fromDate &&
                    ControlICFiles.First().DateStart >= ControlMinDateStart)
                    fromDate = ControlICFiles.First().DateStart;
            ControlDateStart = fromDate;
            ControlDateEnd = toDate;
        }

        /// <summary>
        ///     Load forecast one by one, checking for the beginning of the first.
        /// </summary>
        /// <param name="filenames">The filenames.</param>
        public void LoadForecastDatasets(string[] filenames)
        {
            // Files that fail to load are skipped, since AddForecast then returns null. The window
            // is recomputed and Forecasts notified once for the whole batch rather than once per
            // file.
            foreach (var filename in filenames)
            {
                AddForecast(filename);
            }
            SetControlDateStartAndEnd();

            OnPropertyChanged(() => Forecasts);
        }

        /// <summary>
        ///     Loads the control simulation dataset.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public void LoadControlSimulationDataset(string filename)
        {
            // The references are refilled from the selection so the match check below uses the
            // current selection. The previous control summary is dropped first, so after either
            // failure below no control results remain.
            ResetSelectedSeriesReferences();
            if (controlSimSummary != null) ControlSimSummary = null;

            var controlSimulationDataset = RSModel.DatabaseService.LoadDataset(filename);
            if (controlSimulationDataset == null)
                throw new InvalidOperationException(string.Format("Failed to load dataset '{0}'",
                                                                  filename));
            // From here on the control comes from this file, so a configuration written afterwards
            // stores an empty measure path. A dataset lacking a station for any selected series is
            // rejected before anything else changes.
            MeasureDatasetFilePath = string.Empty;

            if (!DatasetMatchesSelectedHydroObjects(controlSimulationDataset))
                throw new InvalidOperationException(
                    string.Format("Dataset '{0}' does not contain all required data",
                                  filename));

            // Forecast simulation datasets loaded later must carry this same TimeOffset. The
            // window is bounded by the dataset's LastFirstDate and FirstLastDate, and each
            // forecast is then marked failed or complete against it.
            TimeOffset = controlSimulationDataset.TimeOffset;
            ControlSimSummary = controlSimulationDataset;
            ControlDateStart = controlSimulationDataset.LastFirstDate;
            ControlDateEnd = controlSimulationDataset.FirstLastDate;

            UpdateControlForecasts();

            // Each comparator's station is looked up by its 'Description|Type' name, as
            // MakeStationsFromComparators writes it. First throws InvalidOperationException when
            // that station is missing. The Control and Measure sensor Points are assigned to
            // QControl and QMeasure, replacing any series kept from an earlier run.
            foreach (var comparatorOverview in ComparatorOverview)
            {
                foreach (var sensor in controlSimulationDataset.Stations.Where(
                    st =>
                    st.Name ==
                    comparatorOverview.Comparator.Description + "|" +
                    comparatorOverview.Comparator.Type).Select(st => st.Sensors).First())
                {
                    if (sensor.Name == controlName) comparatorOverview.QControl = sensor.Points;
                    if (sensor.Name == measureName) comparatorOverview.QMeasure = sensor.Points;
                }
            }
        }

        /// <summary>
        ///     Loads the forecast simulation datasets.
        /// </summary>
        /// <param name="filenames">The filenames.</param>
        public void LoadForecastSimulationDatasets(string[] filenames)
        {
            // Validation is all or nothing. Every file is loaded and checked against the selected
            // series before any forecast is added. A file that fails to load also fails the check,
            // so one bad file aborts the whole batch with an exception.
            var datasets = new List<Dataset>();

            // Ensure all forecast datasets match our selection before doing anything
            foreach (var filename in filenames)
            {
                var ds = RSModel.DatabaseService.LoadDataset(filename);

                if (DatasetMatchesSelectedHydroObjects(ds))
                {
                    datasets.Add(ds);
                }
                else
                {
                    datasets.Clear();
                    throw new InvalidOperationException("Datasets content does not match the selection");
                }
            }
            // Every dataset must share the TimeOffset taken from the control run. The error lists
            // each offending dataset by its capture time and shows the required offset as hours
            // and minutes.
            var unmatchedOffsets = datasets.Where(ds => ds.TimeOffset != TimeOffset).ToList();
            if (unmatchedOffsets.Any())
                throw new
                    InvalidOperationException(
                    string.Format(
                        "Required TimeOffset UTC {0} is not valid for dataset(s) {1}",
                        TimeOffset.ToString(@"hh\:mm"),
                        string.Join(", ",
                                    unmatchedOffsets.Select(ds => ds.DateCapture.ToString(
                                        "dd.MM.yyyy HH:mm")))));

            foreach (var ds in datasets)
            {
                // Each dataset becomes a forecast that already holds simulation results, inserted
                // in start-date order. Afterwards the control status of every forecast and the
                // control window are recomputed.
                AddForecastResult(ds);
            }

            UpdateControlForecasts();
            SetControlDateStartAndEnd();
        }


        /// <summary>
        ///     Add IC file for control simulation.
        /// </summary>
        /// <param name="filenames">Filename.</param>
        public void AddControlICFiles(string[] filenames)
        {
            // Each file is inserted in date order. Each insertion raises CollectionChanged, so the
            // control window is recomputed once per file.
            foreach (var filename in filenames)
            {
                AddControlICFile(filename);
            }
        }

        /// <summary>
        ///     Extracts a date from a filepath.
        /// </summary>
        /// <param name="filePath">Path to the file to analyse</param>
        /// <returns>Date of the file</returns>
        public DateTime? GetDateFromFilePath(string filePath)
        {
            // The path is split on underscore, backslash and space, and the first piece of exactly
            // ten digits is read as yyyyMMddHH: digits 0-3 are the year, 4-5 the month, 6-7 the
            // day and 8-9 the hour, with minutes and seconds zero. A ten-digit piece still joined
            // to an extension, such as digits followed by '.txt', does not match, so a separator
            // must follow the date. This is the layout ExportSimulations writes. Out-of-range
            // parts make the DateTime constructor throw.
            var dateText = string.Empty;

            char[] seps = {'_', '\\', ' '};

            var splitted = filePath.Split(seps);

            foreach (var chaine in splitted)
            {
                if (Regex.IsMatch(chaine, "^[0-9 ]+$") & (chaine.Length == 10))
                {
                    dateText = chaine;
                    break;
                }
            }

            if (dateText != string.Empty)
            {
                DateTime date;
                date = new DateTime(Convert.ToInt32(dateText.Substring(0, 4)),
                                    Convert.ToInt32(dateText.Substring(4, 2)),
                                    Convert.ToInt32(dateText.Substring(6, 2)),
                                    Convert.ToInt32(dateText.Substring(8, 2)), 0, 0);
                return date;
            }
            return null;
        }

        /// <summary>
        ///     Add IC file for forecast simulation.
        /// </summary>
        /// <param name="filenames">filename.</param>
        public void AddForecastICFiles(string[] filenames)
        {
            // Each file is matched to every forecast whose start equals its parsed date exactly,
            // down to the hour. Files without a date or without a matching forecast are ignored. A
            // later file with the same date overwrites the path set by an earlier one.
            foreach (var filename in filenames)
            {
                var date = GetDateFromFilePath(filename);
                if (!date.HasValue) continue;
                foreach (var forecast in forecasts)
                {
                    if (forecast.DateStart != date.Value) continue;
                    forecast.ForecastICFilePath = filename;
                }
            }
        }

        /// <summary>
        ///     Adds the forecast IC files from full control sim dataset.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>
        ///     if all IC files are generated successfully
        /// </returns>
        public bool AddForecastICFilesFromFullControlSimDataset(string filename)
        {
            // The dataset's results are loaded into the model so CreateICFiles can set and export
            // the model state at each forecast start inside the dataset's window. A load failure,
            // or any exception from LoadResultsFromDataset, returns false without touching any
            // forecast.
            var dataset = RSModel.DatabaseService.LoadDataset(filename);
            if (dataset == null) return false;

            try
            {
                RSModel.LoadResultsFromDataset(dataset);
            }
            catch (Exception)
            {
                return false;
            }

            CreateICFiles(dataset.LastFirstDate, dataset.FirstLastDate);
            return true;
        }

        /// <summary>
        /// Loads the configurations.
        /// </summary>
        /// <param name="moduleData">The module data.</param>
        private void LoadConfigurations(string moduleData)
        {
            // An empty module string leaves the list as it is; otherwise the list is rebuilt. The
            // XmlResolver is cleared so no external resources are resolved. FirstChild is taken as
            // the root element, which matches SaveAllConfigurations because it writes no XML
            // declaration. Configurations without a Name element are skipped. Each kept one stores
            // its whole element, so LoadConfiguration can replay it later.
            if (string.IsNullOrEmpty(moduleData)) return;

            Configurations.Clear();
            var xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(moduleData);
            if (xml.DocumentElement == null) return;
            var node = xml.FirstChild;
            if (node == null) return;
            var configs = node.SelectNodes(configKey);
            if (configs == null) return;
            foreach (XmlNode config in configs)
            {
                var name = config.SelectSingleNode("Name");
                if (name != null)
                {
                    Configurations.Add(new ForecastConfiguration{Name = name.InnerText, XmlContent = config.OuterXml});
                }
            }
        }

        /// <summary>
        ///     Adds the control IC file.
        /// </summary>
        /// <param name="filepath">Path of IC file</param>
        private void AddControlICFile(string filepath)
        {
            // A path without a readable date gives an IC file built from the path alone. The
            // DateChanged handler keeps the collection sorted when the date is edited later. A
            // file dated on or before the first goes to the front; otherwise it goes right after
            // the last file dated on or before it. Example: with dates 3, 7 and 9, a new 7 lands
            // between the existing 7 and 9.
            var date = GetDateFromFilePath(filepath);
            var ic = (!date.HasValue)
                         ? new InitialConditionsFile(filepath)
                         : new InitialConditionsFile(filepath, date.Value);
            ic.DateChanged += ControlICDateChanged;
            var count = ControlICFiles.Count;
            if (count == 0)
            {
                ControlICFiles.Add(ic);
            }
            else if (ic.DateStart <= ControlICFiles.First().DateStart)
            {
                ControlICFiles.Insert(0, ic);
            }
            else
            {
                for (var i = count - 1; i >= 0; i += -1)
                {
                    if (ControlICFiles[i].DateStart <= ic.DateStart)
                    {
                        ControlICFiles.Insert(i + 1, ic);
                        break;
                    }
                }
            }
        }

        /// <summary>
        ///     Writes the new IC files.
        /// </summary>
        /// <param name="fromDate">From date.</param>
        /// <param name="toDate">To date.</param>
        private void CreateICFiles(DateTime fromDate, DateTime toDate)
        {
            // For each forecast starting in [fromDate, toDate), a fresh file from
            // Path.GetTempFileName, with extension .tmp, receives the model state set at that
            // start. The model must therefore already hold results covering those dates.
            // UpdateControlForecasts and RemoveForecast test for the .tmp extension before
            // deleting these files, and WriteConfiguration tests for it to leave them out.
            foreach (var forecast in forecasts)
            {
                if (forecast.DateStart >= fromDate && forecast.DateStart < toDate)
                {
                    forecast.ForecastICFilePath = Path.GetTempFileName();
                    RSModel.SetInitialConditions(forecast.DateStart);
                    RSModel.ExportInitialConditions(RSModel.ActiveProject.Model,
                                                    forecast.ForecastICFilePath);
                }
            }
        }

        /// <summary>
        ///     Adapt forecasts information instead of control summary, loading a new one.
        /// </summary>
        private void UpdateControlForecasts()
        {
            // With no control summary, every forecast's control state is reset and its IC path
            // cleared, and the file is deleted only when it is a .tmp file. Otherwise forecasts
            // reaching outside the summary's window are marked ControlFailed, and all forecasts
            // show full control progress. An empty or reversed window, or one ending at
            // DateTime.MaxValue, leaves forecasts unchanged. Example: a summary from day 1 to day
            // 30 fails a forecast from day 28 to day 32.
            if (controlSimSummary == null)
            {
                foreach (var forecast in forecasts)
                {
                    forecast.ControlFailed = false;
                    forecast.ControlPercentDone = 0.0;
                    if (Path.GetExtension(forecast.ForecastICFilePath) == tmpExtension &&
                        File.Exists(forecast.ForecastICFilePath))
                        File.Delete(forecast.ForecastICFilePath);
                    forecast.ForecastICFilePath = string.Empty;
                }
            }
            else
            {
                var start = controlSimSummary.LastFirstDate;
                var end = controlSimSummary.FirstLastDate;
                if (!(start < end) || end == DateTime.MaxValue) return;
                foreach (var forecast in forecasts)
                {
                    forecast.ControlFailed = forecast.DateStart < start | forecast.DateEnd > end;
                    forecast.ControlPercentDone = 1d;
                }
            }
        }

        /// <summary>
        ///     Exports the forecast control simulation and its ensembles.
        /// </summary>
        public void ExportSimulations()
        {
            // Nothing happens if the folder dialog is cancelled. Each forecast's IC file is
            // copied, overwriting, to a name made of its start as yyyyMMddHH plus
            // '_RSM_ForecastAnalysis_IC.txt'. GetDateFromFilePath can read that name back. The
            // forecast is then pointed at the new name, so later saved configurations reference a
            // path without the .tmp extension.
            var folderBrowserDialog1 = new FolderBrowserDialog {ShowNewFolderButton = true};
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                var directory = new DirectoryInfo(folderBrowserDialog1.SelectedPath);
                SaveDataset(controlSimSummary, directory, string.Empty);

                string newIC;
                foreach (var forecast in forecasts)
                {
                    newIC = directory.FullName + "\\" +
                            (forecast.DateStart.ToString("yyyyMMddHH") +
                             "_RSM_ForecastAnalysis_IC.txt");
                    if (forecast.ForecastICFilePath != newIC & File.Exists(forecast.ForecastICFilePath))
                        File.Copy(forecast.ForecastICFilePath, newIC, true);
                    forecast.ForecastICFilePath = newIC;
                    SaveDataset(forecast.ForecastSimulationDataset, directory, string.Empty);
                }
            }
        }

        /// <summary>
        ///     Creates a new <see cref="Forecast" />. Invokes <see cref="RSModel.DatabaseService" /> to deduct
        ///     start and end dates from the db file. Calls AddForecast with <see cref="Forecast" />.
        /// </summary>
        /// <param name="filepath">Path where to save the file</param>
        public Forecast AddForecast(string filepath)
        {
            // Returns null when the dataset fails to load. The forecast's window comes from the
            // dataset's LastFirstDate and FirstLastDate. When a usable control summary exists, the
            // forecast is marked failed or complete against it at once, using the same test as
            // UpdateControlForecasts. Insertion keeps ascending start order: a start equal to the
            // first forecast's goes in front, and other equal starts go after the existing ones.
            var forecastData = RSModel.DatabaseService.LoadDataset(filepath);
            if (forecastData == null) return null;

            var forecast = new Forecast
                               {
                                   ForecastDatasetFilePath = filepath,
                                   DateStart = forecastData.LastFirstDate,
                                   DateEnd = forecastData.FirstLastDate,
                                   TimeOffset = forecastData.TimeOffset
                               };
            if (minDateStart < forecast.DateStart) minDateStart = forecast.DateStart;
            if (maxDateEnd > forecast.DateEnd) maxDateEnd = forecast.DateEnd;
            if (controlSimSummary != null)
            {
                var start = controlSimSummary.LastFirstDate;
                var end = controlSimSummary.FirstLastDate;
                if (start < end & !(end == DateTime.MaxValue))
                {
                    forecast.ControlFailed = forecast.DateStart < start | forecast.DateEnd > end;
                    forecast.ControlPercentDone = 1d;
                }
            }
            var count = forecasts.Count;
            if (count == 0)
            {
                forecasts.Add(forecast);
            }
            else if (forecast.DateStart <= forecasts.First().DateStart)
            {
                forecasts.Insert(0, forecast);
            }
            else
            {
                for (var i = count - 1; i >= 0; i += -1)
                {
                    if (forecasts[i].DateStart <= forecast.DateStart)
                    {
                        forecasts.Insert(i + 1, forecast);
                        break;
                    }
                }
            }
            return forecast;
        }

        /// <summary>
        /// Adds the forecast result.
        /// </summary>
        /// <param name="ds">The ds.</param>
        private void AddForecastResult(Dataset ds)
        {
            // Unlike AddForecast, the forecast is built from a simulation result dataset, has no
            // input dataset path set, and is marked as fully simulated. Its control status is not
            // set here; LoadForecastSimulationDatasets sets it afterwards through
            // UpdateControlForecasts. Insertion follows the same start order as AddForecast.
            if (ds == null) return;

            var forecast = new Forecast
            {
                DateStart = ds.LastFirstDate,
                DateEnd = ds.FirstLastDate,
                TimeOffset = ds.TimeOffset,
                ForecastSimulationDataset = ds,
                ForecastPercentDone = 1d
            };

            if (minDateStart < forecast.DateStart) minDateStart = forecast.DateStart;
            if (maxDateEnd > forecast.DateEnd) maxDateEnd = forecast.DateEnd;
            var count = forecasts.Count;
            if (count == 0)
            {
                forecasts.Add(forecast);
            }
            else if (forecast.DateStart <= forecasts.First().DateStart)
            {
                forecasts.Insert(0, forecast);
            }
            else
            {
                for (var i = count - 1; i >= 0; i += -1)
                {
                    if (forecasts[i].DateStart <= forecast.DateStart)
                    {
                        forecasts.Insert(i + 1, forecast);
                        break;
                    }
                }
            }
        }

        /// <summary>
        ///     Removes the forecast.
        /// </summary>
        /// <param name="forecast">Forecast value to remove</param>
        /// <returns>Return wether forecast has be removed successfully or not</returns>
        public bool RemoveForecast(Forecast forecast)
        {
            // The per-forecast result lists of every series and comparator are indexed like
            // forecasts, so the same index is removed from each. The bounds checks cover lists
            // that are shorter or empty because no analysis has run. A .tmp IC file is deleted,
            // and the control window is recomputed without this forecast.
            if (!forecasts.Contains(forecast)) return false;
            var n = forecasts.IndexOf(forecast);
            forecasts.RemoveAt(n);
            foreach (var result in SeriesEvaluations)
            {
                if (n < result.ForecastResults.Count)
                {
                    result.ForecastResults.RemoveAt(n);
                }
            }
            foreach (var comparatorOverview in ComparatorOverview)
            {
                if (n < comparatorOverview.ForecastResultsCvsM.Count)
                {
                    comparatorOverview.ForecastResultsCvsM.RemoveAt(n);
                }
                if (n < comparatorOverview.ForecastResultsFvsM.Count)
                {
                    comparatorOverview.ForecastResultsFvsM.RemoveAt(n);
                }
            }

            if (Path.GetExtension(forecast.ForecastICFilePath) == tmpExtension &&
                File.Exists(forecast.ForecastICFilePath))
                File.Delete(forecast.ForecastICFilePath);

            SetControlDateStartAndEnd();

            return true;
        }

        /// <summary>
        ///     Launches the control simulation
        /// </summary>
        public void StartControlSimulation()
        {
            // Nothing runs when the selection is empty or the measured dataset fails to load. The
            // TimeOffset taken here is the one LoadForecastSimulationDatasets later requires of
            // every forecast dataset.
            ResetSelectedSeriesReferences();
            if (!SelectedSeriesReferences.Any()) return;

            var controlSimulationDataset = RSModel.DatabaseService.LoadDataset(measureDatasetFilePath);
            if (controlSimulationDataset == null) return;

            TimeOffset = controlSimulationDataset.TimeOffset;

            // Clearing the current forecast keeps solver status events off every forecast during
            // the control run. IsComputingControl switches UpdateForecastProgress to its control
            // branch.
            currentForecast = null;
            IsComputingControl = true;
            if (ControlStarted != null) ControlStarted(this, EventArgs.Empty);
            StopControl = false;
            foreach (var forecast in forecasts)
            {
                // A forecast reaching before the window start or past its end is marked failed and
                // complete at once, and StartForecastSimulation later skips every forecast flagged
                // here. The others restart at zero and advance through UpdateForecastProgress
                // while the solver runs.
                if (forecast.DateStart < ControlDateStart || forecast.DateEnd > ControlDateEnd)
                {
                    forecast.ControlFailed = true;
                    forecast.ControlPercentDone = 1d;
                }
                else
                {
                    forecast.ControlPercentDone = 0;
                    forecast.ControlFailed = false;
                }
            }

            // ApplyDataSources configures the inputs from the measured dataset. Each input is then
            // detached from its group and pointed at that dataset explicitly. All inputs are
            // released again after the run.
            RSModel.ApplyDataSources(controlSimulationDataset);
            foreach (var dataSource in RSModel.ActiveProject.Solver.Inputs)
            {
                dataSource.Group = null;
                dataSource.Dataset = controlSimulationDataset;
            }

            // Create a dataset to host the results of the number of windows to test
            controlSimSummary = new Dataset("ControlSimulationSummary",
                                            controlSimulationDataset.TimeOffset, DateTime.Now,
                                            DateTime.Now);

            // Retrieve only covered ICs
            var covNICFiles =
                ControlICFiles.Where(
                    y => y.DateStart >= controlDateStart & y.DateStart < controlDateEnd).OrderBy(
                        x => x.DateStart).ToList();
            // IC files inside [start, end) split the window into chunks. One dated exactly at the
            // start is imported before the first chunk and removed from the list, so it does not
            // open a second chunk. Example: a window from day 0 to 30 with IC files at day 0, 10
            // and 20 leaves days 10 and 20, giving chunks 0-10, 10-20 and 20-30.
            if (covNICFiles.Any())
                if (covNICFiles.First().DateStart == controlDateStart)
                {
                    var futIC = covNICFiles.First();
                    RSModel.ImportInitialConditions(RSModel.ActiveProject.Model, futIC.FilePath);
                    covNICFiles.Remove(futIC);
                }
            var dateStart = controlDateStart;
            RSModel.ActiveProject.Solver.DateStart = dateStart;
            // The loop runs one more time than there are remaining IC files. Chunk i ends at IC
            // file i, and the last chunk ends at the window end. Every chunk after the first
            // begins by importing the IC file that opened it, which replaces the state carried
            // over from the previous chunk.
            for (var i = 0; i <= covNICFiles.Count; i++)
            {
                if (i > 0) RSModel.ImportInitialConditions(
                    RSModel.ActiveProject.Model,
                    covNICFiles[i - 1].FilePath);
                RSModel.ActiveProject.Solver.DateEnd = i < covNICFiles.Count
                                                           ? covNICFiles[i].DateStart
                                                           : controlDateEnd;

                RSModel.StartSimulation();

                // After each chunk, the selected series' results at the solver's saved times and
                // the comparators' measured and control values are appended to the summary from
                // the chunk's start. IC files are then written for forecasts starting between the
                // chunk start and the summary's FirstLastDate.
                UpdateDataset(controlSimSummary, SelectedSeriesReferences.ToList(),
                              RSModel.ActiveProject.Solver.SavedTimes.Values, dateStart);
                UpdateComparatorResultsFromControl();
                UpdateDataset(controlSimSummary, ComparatorOverview, dateStart);

                CreateICFiles(dateStart, ControlSimSummary.FirstLastDate);

                // A stop request is honoured only here, after the chunk's results and IC files are
                // stored. StopControlSimulation is what interrupts the solver itself.
                if (StopControl)
                {
                    break;
                }
                // The next chunk starts where this one was set to end. The model state at that
                // date is set as initial conditions, so the run continues from it unless the next
                // iteration imports an IC file over it.
                dateStart = RSModel.ActiveProject.Solver.DateEnd;
                RSModel.SetInitialConditions(dateStart);
                RSModel.ActiveProject.Solver.DateStart = dateStart;
            }

            foreach (var dataSource in RSModel.ActiveProject.Solver.Inputs)
            {
                dataSource.Dataset = null;
            }
            IsComputingControl = false;
            if (ControlStopped != null) ControlStopped(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Launch the forecast simulation
        /// </summary>
        public void StartForecastSimulation()
        {
            // Requires tracked series and at least one forecast. Unlike StartControlSimulation,
            // this does not refill SelectedSeriesReferences from the selection. Forecasts without
            // an IC file are marked failed and complete up front; the others restart from zero.
            if (!SelectedSeriesReferences.Any()) return;
            if (!forecasts.Any()) return;

            currentForecast = null;
            StopForecast = false;

            foreach (var forecast in forecasts)
            {
                if (forecast.HasForecastIC)
                {
                    forecast.ForecastPercentDone = 0;
                    forecast.ForecastFailed = false;
                }
                else
                {
                    forecast.ForecastFailed = true;
                    forecast.ForecastPercentDone = 1d;
                }
            }

            IsComputingForecastSimulation = true;
            if (ForecastStarted != null) ForecastStarted(this, EventArgs.Empty);

            for (var i = 0; i <= forecasts.Count() - 1; i++)
            {
                // Forecasts whose control failed are recorded as failed. Once a stop is requested
                // while a forecast runs, every later forecast reaching the next branch is marked
                // failed and complete. A stop noticed right after a dataset loads instead clears
                // the flag and leaves the loop, keeping the states StopForecastSimulation already
                // set.
                if (forecasts[i].ControlFailed)
                {
                    forecasts[i].ForecastFailed = true;
                }
                else if (StopForecast)
                {
                    forecasts[i].ForecastPercentDone = 1d;
                    forecasts[i].ForecastFailed = true;
                }
                else
                {
                    try
                    {
                        // Each forecast's own input dataset is loaded and bound to every solver
                        // input. The solver window is set to the forecast's span, and its IC file
                        // is imported before the run. Setting currentForecast routes solver
                        // progress and status events to this forecast.
                        var forecastDataset =
                            RSModel.DatabaseService.LoadDataset(forecasts[i].ForecastDatasetFilePath);
                        if (StopForecast)
                        {
                            StopForecast = false;
                            break;
                        }
                        foreach (var dataSource in RSModel.ActiveProject.Solver.Inputs)
                        {
                            dataSource.Group = null;
                            dataSource.Dataset = forecastDataset;
                        }

                        RSModel.ActiveProject.Solver.DateEnd = forecasts[i].DateEnd;
                        RSModel.ActiveProject.Solver.DateStart = forecasts[i].DateStart;

                        RSModel.ImportInitialConditions(
                            RSModel.ActiveProject.Model,
                            forecasts[i].ForecastICFilePath);

                        currentForecast = forecasts[i];

                        RSModel.StartSimulation();

                        // The selected series' results are collected into a new summary dataset
                        // named after the forecast start and attached to the forecast.
                        // StartForecastAnalysis compares this dataset with the control. Any
                        // exception marks only this forecast as failed, and the loop moves on.
                        var summary = new Dataset("ForecastSummary_" + forecasts[i].DateStart,
                                                  TimeOffset, forecasts[i].DateStart, DateTime.Now);
                        UpdateDataset(summary, SelectedSeriesReferences.ToList(),
                                      RSModel.ActiveProject.Solver.SavedTimes.Values,
                                      forecasts[i].DateStart);
                        forecasts[i].ForecastSimulationDataset = summary;
                        if (CurrentForecastChanged != null) CurrentForecastChanged(this, EventArgs.Empty);
                    }
                    catch (Exception)
                    {
                        forecasts[i].ForecastFailed = true;
                        forecasts[i].ForecastPercentDone = 1d;
                        forecasts[i].IsComputing = false;
                    }
                }
            }
            IsComputingForecastSimulation = false;
            if (ForecastStopped != null) ForecastStopped(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Launches the forecast analysis or evaluation.
        /// </summary>
        public void StartForecastAnalysis()
        {
            // Expects at least one forecast and a control summary. totalNDays counts calendar days
            // from the first forecast's start date to the last forecast's end date, both included.
            // Example: a first start on day 1 at 06:00 and a last end on day 3 at 18:00 give 2 + 1
            // = 3 day slots.
            IsComputingForecastAnalysis = true;

            totalNDays =
                Convert.ToInt32(
                    (forecasts.Last().DateEnd.Date - forecasts.First().DateStart.Date).TotalDays) +
                1;
            // All result containers are rebuilt before scoring. Each series gets one period result
            // per analysis period, one forecast result per forecast in forecast order, and one day
            // result per calendar day from the first forecast's start date. This layout lets index
            // i and index firstDay + day below address the right entries.
            foreach (var evaluation in SeriesEvaluations)
            {
                evaluation.PeriodResults.Clear();
                foreach (var p in AnalysisPeriods)
                {
                    evaluation.PeriodResults.Add(new ForecastPeriodResult(p.StartHours,
                                                                          p.EndHours));
                }
                evaluation.ForecastResults.Clear();
                foreach (var forecast in Forecasts)
                {
                    evaluation.ForecastResults.Add(new ForecastResult(forecast.DateStart,
                                                                      forecast.DateEnd));
                }
                evaluation.DayResults.Clear();
                var day = forecasts.First().DateStart.Date;
                for (var i = 0; i <= totalNDays - 1; i++)
                {
                    evaluation.DayResults.Add(new ForecastDayResult(day));
                    day = day.AddDays(1d);
                }
            }

            // Comparators get the same layout, split into control-versus-measure (CvsM) and
            // forecast-versus-measure (FvsM) lists. Period results exist only for forecast versus
            // measure.
            foreach (var comparatorOverview in ComparatorOverview)
            {
                comparatorOverview.PeriodResultsFvsM.Clear();
                foreach (var p in AnalysisPeriods)
                {
                    comparatorOverview.PeriodResultsFvsM.Add(
                        new ForecastPeriodResult(p.StartHours, p.EndHours));
                }
                comparatorOverview.ForecastResultsCvsM.Clear();
                comparatorOverview.ForecastResultsFvsM.Clear();
                foreach (var forecast in Forecasts)
                {
                    comparatorOverview.ForecastResultsCvsM.Add(
                        new ForecastResult(forecast.DateStart, forecast.DateEnd));
                    comparatorOverview.ForecastResultsFvsM.Add(
                        new ForecastResult(forecast.DateStart, forecast.DateEnd));
                }
                comparatorOverview.DayResultsCvsM.Clear();
                comparatorOverview.DayResultsFvsM.Clear();
                var day = forecasts.First().DateStart.Date;
                for (var i = 0; i <= totalNDays - 1; i++)
                {
                    comparatorOverview.DayResultsCvsM.Add(new ForecastDayResult(day));
                    comparatorOverview.DayResultsFvsM.Add(new ForecastDayResult(day));
                    day = day.AddDays(1d);
                }
            }

            Dataset selectedSim = null;
            for (var i = 0; i <= forecasts.Count() - 1; i++)
            {
                var forecast = forecasts[i];
                // Only forecasts whose simulation and control both succeeded are scored. The
                // others are marked AnalysisFailed and keep empty results at their index.
                if (!forecast.ForecastFailed & !forecast.ControlFailed)
                {
                    List<ForecastEvaluationEnum> evalList;
                    // nDays counts the calendar days the forecast touches. Example: a forecast
                    // from day 5 at 12:00 to day 7 at 00:00 gives 2 + 1 = 3 days; with the first
                    // forecast starting on day 2, firstDay is 3.
                    var nDays =
                        Convert.ToInt32(
                            (forecast.DateEnd.Date - forecast.DateStart.Date).TotalDays) + 1;
                    // This is the index of the forecast's first day in the DayResults list. It
                    // counts calendar days between the two start dates.
                    var firstDay = (forecast.DateStart.Date - forecasts.First().DateStart.Date).Days;

                    // The reference is the control summary cut to the forecast window. For
                    // MobileFrame it is widened by timeFrame seconds on each side, so
                    // PonctualEvaluation's search around steps near the window edges still finds
                    // control data.
                    switch (evaluationMethod)
                    {
                        case MethodEnum.WholePeriodComparison:
                            selectedSim = ControlSimSummary.Clone(forecast.DateStart,
                                                                  forecast.DateEnd);
                            break;
                        case MethodEnum.MobileFrame:
                            selectedSim = ControlSimSummary.Clone(
                                forecast.DateStart.AddSeconds(-timeFrame),
                                forecast.DateEnd.AddSeconds(timeFrame));
                            break;
                    }

                    // Scores every tracked series of this forecast. Index s in SeriesEvaluations
                    // follows the order of SelectedSeriesReferences, from which that list was
                    // built.
                    for (var s = 0; s <= SeriesEvaluations.Count() - 1; s++)
                    {
                        var qpred = GetPointsFromDataset(SeriesEvaluations[s].SeriesReference,
                                                         forecast.ForecastSimulationDataset);
                        var qref = GetPointsFromDataset(SeriesEvaluations[s].SeriesReference,
                                                        selectedSim);

                        // Both series need at least two points. Otherwise the forecast is marked
                        // AnalysisFailed and its remaining series are skipped, though its
                        // comparators are still scored. The shorter series is then resampled at
                        // the longer one's dates, so the indicator arrays have equal length and
                        // pair values by time. Example: 10 forecast points against 25 control
                        // points give 25 interpolated forecast values.
                        if (qref != null && qpred != null && qref.Count() > 1 && qpred.Count() > 1)
                        {
                            if (qpred.Count() < qref.Count)
                                qpred = InterpolateDataFromReferenceDates(qpred, qref);
                            if (qref.Count() < qpred.Count)
                                qref = InterpolateDataFromReferenceDates(qref, qpred);

                            // The forecast-level verdict goes into ForecastResults at this
                            // forecast's index i. The period methods add to the counters held by
                            // each period result of the series.
                            switch (evaluationMethod)
                            {
                                case MethodEnum.WholePeriodComparison:
                                    WholeTimeSpanByPeriod(SeriesEvaluations[s], qpred, qref,
                                                          forecast.DateStart, forecast.DateEnd);
                                    evalList = WholeTimeSpanStartToStop(
                                        SeriesEvaluations[s].SeriesReference.Threshold,
                                        qpred, qref, forecast.DateStart, forecast.DateEnd);
                                    if (evalList != null)
                                        SeriesEvaluations[s].ForecastResults[i].Evaluation =
                                            evalList.First();
                                    break;
                                case MethodEnum.MobileFrame:
                                    MobileFramesByPeriods(SeriesEvaluations[s], qpred, qref,
                                                          forecast.DateStart, forecast.DateEnd);
                                    SeriesEvaluations[s].ForecastResults[i].Evaluation =
                                        MobileFramesStartToStop(
                                            SeriesEvaluations[s].SeriesReference.Threshold,
                                            qpred, qref, forecast.DateStart, forecast.DateEnd);
                                    break;
                            }

                            // Indicators are computed with the reference first and the forecast
                            // second. Their values are stored in the order the comparator returns
                            // them.
                            var comp = new Comparator();
                            var indicators = comp.CalculateIndicators(qref.Values.ToArray(), qpred.Values.ToArray());
                            SeriesEvaluations[s].ForecastResults[i].IndicatorResults = new double[indicators.Count];
                            for (var k = 0; k <= indicators.Count() - 1; k++)
                            {
                                SeriesEvaluations[s].ForecastResults[i].IndicatorResults[k] = indicators[k].Value;
                            }

                            // Each calendar day the forecast touches is scored on its own
                            // midnight-to-midnight window and added to the shared day slot
                            // firstDay + day, so overlapping forecasts add several verdicts to the
                            // same day. WholeTimeSpanStartToStop clamps the partial first and last
                            // days to the forecast's data range.
                            var startOfDay = forecast.DateStart.Date;
                            var endOfDay = startOfDay.AddDays(1d);
                            var forecastResult = ForecastEvaluationEnum.TrueNegative;
                            switch (evaluationMethod)
                            {
                                case MethodEnum.WholePeriodComparison:
                                    for (var day = 0; day <= nDays - 1; day++)
                                    {
                                        evalList = WholeTimeSpanStartToStop(
                                            SeriesEvaluations[s].SeriesReference.Threshold,
                                            qpred, qref, startOfDay, endOfDay);
                                        if (evalList != null)
                                            forecastResult = evalList.First();
                                        SeriesEvaluations[s].DayResults[firstDay + day].
                                            AddEvaluation(forecastResult);
                                        startOfDay = startOfDay.AddDays(1);
                                        endOfDay = endOfDay.AddDays(1);
                                    }
                                    break;
                                case MethodEnum.MobileFrame:
                                    for (var day = 0; day <= nDays - 1; day++)
                                    {
                                        forecastResult = MobileFramesStartToStop(
                                            SeriesEvaluations[s].SeriesReference.Threshold, qpred,
                                            qref, startOfDay, endOfDay);

                                        SeriesEvaluations[s].DayResults[firstDay + day].
                                            AddEvaluation(forecastResult);

                                        startOfDay = startOfDay.AddDays(1);
                                        endOfDay = endOfDay.AddDays(1);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            forecast.AnalysisFailed = true;
                            break;
                        }
                    }

                    // Comparators use the threshold of the series evaluation holding the very same
                    // SeriesReference object. First throws when no evaluation holds it. If the
                    // forecast dataset lacks the comparator series, the forecast is marked
                    // AnalysisFailed and its remaining comparators are skipped.
                    for (var c = 0; c <= ComparatorOverview.Count() - 1; c++)
                    {
                        // Retrieve Reference
                        var compEvalReference = ComparatorOverview[c].Reference;

                        // Get threshold for that serie
                        var th = SeriesEvaluations.Where(
                            seriesEval => ReferenceEquals(seriesEval.SeriesReference, compEvalReference)).
                            Select(
                                seriesEval => seriesEval.SeriesReference.Threshold).First();

                        // Forecast data
                        var qpred = GetPointsFromDataset(compEvalReference,
                                                         forecast.ForecastSimulationDataset);
                        if (qpred == null)
                        {
                            forecast.AnalysisFailed = true;
                            break;
                        }

                        // Control
                        var qcontrol = ExtractPoints(ComparatorOverview[c].QControl,
                                                     forecast.DateStart, forecast.DateEnd);

                        // measure
                        var qmeasure = ExtractPoints(ComparatorOverview[c].QMeasure,
                                                     forecast.DateStart, forecast.DateEnd);

                        // Control and measured values are first cut to the forecast window and
                        // aligned: the shorter of the two is resampled from its full series at the
                        // other's dates. If the forecast then has more points than the measured
                        // series, both are resampled at the forecast dates; a shorter forecast is
                        // resampled at the measured dates instead. Example: 24 forecast, 12
                        // measured and 12 control points give 24 of each.
                        if (qcontrol.Count() < qmeasure.Count())
                            qcontrol = InterpolateDataFromReferenceDates(ComparatorOverview[c].QControl,
                                                                         qmeasure);
                        else if (qmeasure.Count() < qcontrol.Count())
                            qmeasure = InterpolateDataFromReferenceDates(ComparatorOverview[c].QMeasure,
                                                                         qcontrol);

                        if (qpred.Count() > qmeasure.Count())
                        {
                            qcontrol = InterpolateDataFromReferenceDates(ComparatorOverview[c].QControl,
                                                                         qpred);
                            qmeasure = InterpolateDataFromReferenceDates(ComparatorOverview[c].QMeasure,
                                                                         qpred);
                        }
                        else if (qpred.Count() < qmeasure.Count())
                            qpred = InterpolateDataFromReferenceDates(qpred, qmeasure);

                        // Calculate indicators for control vs measured data
                        var indicators = ComparatorOverview[c].Comparator.CalculateIndicators(qmeasure.Values.ToArray(), qcontrol.Values.ToArray());
                        // Measured data is the reference and control the prediction, the same
                        // argument order as the series indicators. The values are stored at this
                        // forecast's index i.
                        ComparatorOverview[c].ForecastResultsCvsM[i].IndicatorResults = new double[indicators.Count];
                        for (var k = 0; k <= indicators.Count() - 1; k++)
                        {
                            ComparatorOverview[c].ForecastResultsCvsM[i].IndicatorResults[k] = indicators[k].Value;
                        }

                        // Sets evaluation
                        switch (evaluationMethod)
                        {
                            case MethodEnum.WholePeriodComparison:
                                // Control is scored against measurement over the forecast window
                                // with the same method and threshold. This control-versus-measure
                                // verdict sits beside the forecast-versus-measure verdict computed
                                // next.
                                evalList = WholeTimeSpanStartToStop(th, qcontrol, qmeasure, forecast.DateStart, forecast.DateEnd);
                                if (evalList != null) ComparatorOverview[c].ForecastResultsCvsM[i].Evaluation =
                                    evalList.First();
                                break;

                            case MethodEnum.MobileFrame:
                                ComparatorOverview[c].ForecastResultsCvsM[i].Evaluation =
                                    MobileFramesStartToStop(th, qcontrol, qmeasure, forecast.DateStart,
                                                            forecast.DateEnd);
                                break;
                        }

                        // Calculate indicators for forecast vs measured data
                        indicators = ComparatorOverview[c].Comparator.CalculateIndicators(qmeasure.Values.ToArray(), qpred.Values.ToArray());
                        ComparatorOverview[c].ForecastResultsFvsM[i].IndicatorResults = new double[indicators.Count];
                        for (var k = 0; k <= indicators.Count() - 1; k++)
                        {
                            ComparatorOverview[c].ForecastResultsFvsM[i].IndicatorResults[k] = indicators[k].Value;
                        }

                        // Sets evaluation
                        switch (evaluationMethod)
                        {
                            case MethodEnum.WholePeriodComparison:
                                evalList = WholeTimeSpanStartToStop(th, qpred, qmeasure, forecast.DateStart, forecast.DateEnd);
                                if (evalList != null) ComparatorOverview[c].ForecastResultsFvsM[i].Evaluation =
                                    evalList.First();
                                break;

                            case MethodEnum.MobileFrame:
                                ComparatorOverview[c].ForecastResultsFvsM[i].Evaluation =
                                    MobileFramesStartToStop(th, qpred, qmeasure, forecast.DateStart,
                                                            forecast.DateEnd);
                                break;
                        }

                        // Day verdicts are kept here only for forecast versus measure.
                        // Control-versus-measure day results are filled after this loop for every
                        // day of the span, whatever the forecast's status. When
                        // WholeTimeSpanStartToStop returns null, the previous day's verdict is
                        // reused.
                        var startOfDay = forecast.DateStart.Date;
                        var endOfDay = startOfDay.AddDays(1d);
                        var forecastResult = ForecastEvaluationEnum.TrueNegative;
                        for (var day = 0; day <= nDays - 1; day++)
                        {
                            switch (evaluationMethod)
                            {
                                case MethodEnum.WholePeriodComparison:
                                    evalList = WholeTimeSpanStartToStop(th, qpred, qmeasure, startOfDay,
                                                                        endOfDay);
                                    if (evalList != null) forecastResult = evalList.First();
                                    break;
                                case MethodEnum.MobileFrame:
                                    forecastResult = MobileFramesStartToStop(th, qpred, qmeasure,
                                                                             startOfDay, endOfDay);
                                    break;
                            }
                            ComparatorOverview[c].DayResultsFvsM[firstDay + day].AddEvaluation(
                                forecastResult);

                            startOfDay = startOfDay.AddDays(1);
                            endOfDay = endOfDay.AddDays(1);
                        }

                        foreach (var p in ComparatorOverview[c].PeriodResultsFvsM)
                        {
                            // Period bounds are the forecast start plus StartTime and EndTime
                            // seconds, clipped to the forecast end; a StartTime of 86400, for
                            // example, begins one day after the forecast start. The verdict is
                            // added through AddEvaluation. It carries over from the last day when
                            // WholeTimeSpanStartToStop returns null.
                            var periodStart = forecast.DateStart.AddSeconds(p.StartTime);
                            var periodEnd = forecast.DateStart.AddSeconds(p.EndTime);
                            if (periodEnd > forecast.DateEnd) periodEnd = forecast.DateEnd;

                            switch (evaluationMethod)
                            {
                                case MethodEnum.WholePeriodComparison:
                                    evalList = WholeTimeSpanStartToStop(th, qpred, qmeasure,
                                                                        periodStart, periodEnd);
                                    if (evalList != null) forecastResult = evalList.First();
                                    break;
                                case MethodEnum.MobileFrame:
                                    forecastResult = MobileFramesStartToStop(th, qpred, qmeasure,
                                                                             periodStart, periodEnd);
                                    break;
                            }
                            p.AddEvaluation(forecastResult);
                        }
                    }
                }
                else
                {
                    forecast.AnalysisFailed = true;
                }
            }

            // Control versus measure per day covers every day of the span, whether or not any
            // forecast on that day succeeded. Each day's indicator values are appended to that
            // day's list, and one verdict is added.
            for (var c = 0; c <= ComparatorOverview.Count() - 1; c++)
            {
                // Retrieve Reference
                var compEvalReference = ComparatorOverview[c].Reference;

                // Get threshold for that serie
                var th = SeriesEvaluations.Where(
                    seriesEval => ReferenceEquals(seriesEval.SeriesReference, compEvalReference)).
                    Select(
                        seriesEval => seriesEval.SeriesReference.Threshold).First();

                var startOfDay = forecasts.First().DateStart.Date;
                var endOfDay = startOfDay.AddDays(1d);
                for (var day = 0; day <= totalNDays - 1; day++)
                {
                    // Control
                    var qcontrol = ExtractPoints(ComparatorOverview[c].QControl,
                                                 startOfDay, endOfDay);
                    
                    // measure
                    var qmeasure = ExtractPoints(ComparatorOverview[c].QMeasure,
                                                 startOfDay, endOfDay);

                    // As in the forecast windows, the shorter of the two cut series is resampled
                    // from its full series at the other's dates before indicators are computed.
                    if (qcontrol.Count() < qmeasure.Count())
                        qcontrol = InterpolateDataFromReferenceDates(ComparatorOverview[c].QControl,
                                                                     qmeasure);
                    if (qmeasure.Count() < qcontrol.Count())
                        qmeasure = InterpolateDataFromReferenceDates(ComparatorOverview[c].QMeasure,
                                                                     qcontrol);

                    // Calculate indicators for control vs measured data
                    var indicators = ComparatorOverview[c].Comparator.CalculateIndicators(qmeasure.Values.ToArray(), qcontrol.Values.ToArray());
                    foreach (var indicator in indicators)
                    {
                        ComparatorOverview[c].DayResultsCvsM[day].IndicatorResults.Add(indicator.Value);
                    }

                    // Sets evaluation
                    ForecastEvaluationEnum forecastResult;
                    switch (evaluationMethod)
                    {
                        case MethodEnum.WholePeriodComparison:
                            var evalList = WholeTimeSpanStartToStop(th, qcontrol, qmeasure,
                                                                    startOfDay, endOfDay);
                            if (evalList != null)
                                forecastResult = evalList.First();
                            else forecastResult = ForecastEvaluationEnum.TrueNegative;
                            break;
                        case MethodEnum.MobileFrame:
                            forecastResult = MobileFramesStartToStop(th, qcontrol, qmeasure,
                                                                     startOfDay, endOfDay);
                            break;
                        default:
                            forecastResult = ForecastEvaluationEnum.TrueNegative;
                            break;
                    }
                    ComparatorOverview[c].DayResultsCvsM[day].AddEvaluation(forecastResult);

                    startOfDay = startOfDay.AddDays(1);
                    endOfDay = endOfDay.AddDays(1);
                }
            }

            IsComputingForecastAnalysis = false;
        }

        /// <summary>
        ///     Stops the control simulation.
        /// </summary>
        public void StopControlSimulation()
        {
            // The solver is asked to stop, and the flag makes StartControlSimulation leave after
            // the current chunk. Forecasts not yet at full control progress are marked failed,
            // with progress reset to zero.
            RSModel.StopSimulation();
            StopControl = true;
            foreach (var forecast in forecasts)
            {
                if (forecast.ControlPercentDone >= 1d) continue;
                forecast.ControlFailed = true;
                forecast.ControlPercentDone = 0d;
            }
        }

        /// <summary>
        ///     Removes all results nested in the control simulation.
        /// </summary>
        public void ClearControlSimulation()
        {
            // Drops the control summary and empties each comparator's control and measured series.
            // UpdateControlForecasts then resets every forecast's control state and deletes .tmp
            // IC files.
            if (controlSimSummary != null)
            {
                ControlSimSummary = null;
            }
            if (ComparatorOverview != null)
            {
                foreach (var comparatorOverview in ComparatorOverview)
                {
                    comparatorOverview.QControl.Clear();
                    comparatorOverview.QMeasure.Clear();
                }
            }
            UpdateControlForecasts();
        }

        /// <summary>
        ///     Stop the forecast simulation.
        /// </summary>
        public void StopForecastSimulation()
        {
            // Forecasts not yet fully simulated are marked failed with progress zero.
            // StartForecastSimulation sees the flag and runs no further forecasts.
            RSModel.StopSimulation();
            StopForecast = true;
            foreach (var forecast in forecasts)
            {
                if (forecast.ForecastPercentDone >= 1d) continue;
                forecast.ForecastFailed = true;
                forecast.ForecastPercentDone = 0;
            }
        }

        /// <summary>
        ///     Removes all results nested in the forecast simulation.
        /// </summary>
        public void ClearForecastSimulation()
        {
            // Forecasts whose input dataset path is empty exist only as loaded simulation results
            // and are removed; the rest keep their inputs and lose their outputs. Removal happens
            // after the loop, so the list is not changed while it is indexed. The analysis is
            // cleared too, because its lists are indexed by forecast.
            var toRemove = new List<Forecast>();
            for (var i = 0; i <= forecasts.Count() - 1; i++)
            {
                forecasts[i].ForecastFailed = false;
                forecasts[i].ForecastPercentDone = 0d;
                forecasts[i].ForecastSimulationDataset = null;
                forecasts[i].ForecastSimulationFilePath = string.Empty;
                if (forecasts[i].ForecastDatasetFilePath == string.Empty) toRemove.Add(forecasts[i]);
            }
            foreach (var f in toRemove)
            {
                forecasts.Remove(f);
            }
            ClearForecastAnalysis();
        }

        /// <summary>
        ///     Removes all results nested in the forecast analysis.
        /// </summary>
        public void ClearForecastAnalysis()
        {
            // Only the result contents are cleared. The evaluation and comparator objects stay,
            // keeping their series references and comparator series; the next analysis rebuilds
            // the lists anyway.
            if (SeriesEvaluations != null)
            {
                foreach (var seriesEvaluation in SeriesEvaluations)
                {
                    seriesEvaluation.DayResults.Clear();
                    seriesEvaluation.ForecastResults.Clear();
                    seriesEvaluation.PeriodResults.Clear();
                }
            }
            if (ComparatorOverview != null)
            {
                foreach (var compEval in ComparatorOverview)
                {
                    compEval.ForecastResultsCvsM.Clear();
                    compEval.ForecastResultsFvsM.Clear();
                    compEval.PeriodResultsFvsM.Clear();
                    compEval.DayResultsCvsM.Clear();
                    compEval.DayResultsFvsM.Clear();
                }
            }
            if (forecasts != null)
            {
                foreach (var forecast in forecasts) forecast.AnalysisFailed = false;
            }
        }

        /// <summary>
        ///     Check if a dataset matches the series referenced on the selection
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns>Returns <c>true</c> if all stations are available</returns>
        private bool DatasetMatchesSelectedHydroObjects(Dataset dataset)
        {
            // Each selected series maps to a station named 'Description|Type' after its hydro
            // object, the same naming MakeStationsFromComparators uses. A null dataset fails. An
            // empty selection matches any dataset, because All is true on an empty sequence.
            return dataset != null && // there is a dataset
                   SelectedSeriesReferences
                       .Select(s => s.HydroObject)
                       .Select(ho => ho.Description + "|" + ho.Type)
                       .All(stationName => dataset.Stations.Any(s => s.Name == stationName));
        }

        private void ControlICFilesCollectionChanged(object sender,
                                                     NotifyCollectionChangedEventArgs e)
        {
            // Move actions come only from MoveControlICFile, and ControlICDateChanged recomputes
            // the window itself after it, so they are skipped here.
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                SetControlDateStartAndEnd();
            }
        }

        /// <summary>
        ///     Takes the references from selection and fill the dataset.
        /// </summary>
        /// <param name="dataset">Dataset in which to fill</param>
        /// <param name="references">References of series to save</param>
        /// <param name="times">List of times at which recording appends</param>
        /// <param name="fromDate">Start date of time where results are available</param>
        private void UpdateDataset(Dataset dataset, List<SeriesReference> references, double[] times,
                                   DateTime fromDate)
        {
            try
            {
                var stations = dataset.Stations;
                RSModel.MakeStations(ref stations, references, times, fromDate);
            }
            catch (Exception)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        ///     Takes the comparator results from selection and fill the dataset.
        /// </summary>
        /// <param name="dataset">Dataset in which to fill</param>
        /// <param name="comparatorEval">Comparators</param>
        /// <param name="fromDate">Start date of time where results are available</param>
        private void UpdateDataset(Dataset dataset, List<ForecastComparatorEvaluation> comparatorEval,
                                   DateTime fromDate)
        {
            try
            {
                MakeStationsFromComparators(dataset, comparatorEval, fromDate);
            }
            catch (Exception)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        ///     Saves the dataset at a given directory.
        /// </summary>
        /// <param name="dataset">Dataset to save</param>
        /// <param name="directory">Directory at which to put the dataset</param>
        /// <param name="description">Suffix appended to the file name</param>
        private void SaveDataset(Dataset dataset, DirectoryInfo directory, string description)
        {
            try
            {
                // The file name is the dataset name cleaned by RSApplication.CleanUpPath, with
                // spaces turned into underscores, plus the description suffix and a .dsx
                // extension, placed in the given directory.
                var newFileDataset = new FileInfo(directory.FullName + "\\" +
                                                  RSApplication.CleanUpPath(dataset.Name).Replace(
                                                      " ", "_") + description + ".dsx");
                RSModel.DatabaseService.ExportDatasetAs(dataset, newFileDataset.FullName, true);
            }
            catch (Exception)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        ///     Cast control and measures into a dataset.
        /// </summary>
        private void MakeStationsFromComparators(Dataset dataset, List<ForecastComparatorEvaluation>
                                                                      comparatorEvals,
                                                 DateTime fromDate)
        {
            foreach (var comparator in comparatorEvals)
            {
                // Each comparator gets a station named 'Description|Type' and keyed by its Guid,
                // holding Control and Measure sensors. Both sensors take their type and unit from
                // the comparator's second result, the one UpdateComparatorResultsFromControl reads
                // control values from. Only points at or after fromDate are appended, so each
                // control chunk adds its own part of the growing series instead of repeating
                // earlier chunks.
                var st = dataset.Stations.FindOrCreate(comparator.Comparator.Description + "|" +
                                                       comparator.Comparator.Type);
                st.Key = comparator.Comparator.Guid.ToString();

                var control = st.Sensors.FindOrCreate(controlName,
                                                      comparator.Comparator.Results[1].Parameter.
                                                          Type,
                                                      comparator.Comparator.Results[1].Parameter.
                                                          Unit);
                foreach (var deb in comparator.QControl.Where(pt => pt.Key >= fromDate))
                {
                    control.Points.Add(deb);
                }

                var measure = st.Sensors.FindOrCreate(measureName,
                                                      comparator.Comparator.Results[1].Parameter.
                                                          Type,
                                                      comparator.Comparator.Results[1].Parameter.
                                                          Unit);
                foreach (var debm in comparator.QMeasure.Where(pt => pt.Key >= fromDate))
                {
                    measure.Points.Add(debm);
                }
            }
        }

        /// <summary>
        ///     Open dataset to fill in the future series reference objects.
        /// </summary>
        /// <param name="activeseries">List of series reference to search and fill</param>
        /// <param name="dataset">Dataset in which to searcg</param>
        /// <returns>A List sof complete SeriesReferences</returns>
        public List<SeriesReference> LoadActiveSeriesFromDatabase(List<SeriesReference> activeseries,
                                                                  Dataset dataset)
        {
            // Each station name is split on '|' into an object name and an ObjectsType name. A
            // type that fails to parse, or a name without '|', sets recognized, and the station is
            // skipped. On a match, the values of every sensor named after the reference's
            // parameter are copied into a new array, and the last match wins. With no match
            // anywhere, the reference's Values are set to null. The same list is returned after
            // being filled in place.
            foreach (var reference in activeseries)
            {
                var foundSerie = false;

                foreach (var station in dataset.Stations)
                {
                    var name = station.Name.Split('|');

                    var type = ObjectsType.Profiles;
                    var recognized = false;
                    try
                    {
                        type = (ObjectsType) Enum.Parse(typeof (ObjectsType), name[1]);
                    } catch (Exception)
                    {
                        recognized = true;
                    }
                    var seriesName = reference.Parameter.Name;

                    if (!recognized && name.Count() == 2 &&
                        name[0] == reference.ObjectName && type == reference.HydroObject.Type)
                    {
                        foreach (var sensor in station.Sensors.Where(sensor => sensor.Name == seriesName))
                        {
                            foundSerie = true;
                            var valueCollection = new double[sensor.Points.Dates.Count];
                            for (var i = 0;
                                 i <= sensor.Points.Dates.Count() - 1;
                                 i++)
                            {
                                valueCollection[i] = sensor.Points.Values[i];
                            }
                            reference.Values = valueCollection;
                        }
                    }
                }

                // no output found, null it
                if (!foundSerie) reference.Values = null;
            }
            return activeseries;
        }

        /// <summary>
        ///     Gives a collection of value at specified dates.
        /// </summary>
        /// <param name="seriesRef">The series reference fro which to read the data.</param>
        /// <param name="dataset">The dataset from which to extract points.</param>
        internal Points GetPointsFromDataset(SeriesReference seriesRef, Dataset dataset)
        {
            // Uses the same 'object|type' station naming as LoadActiveSeriesFromDatabase and
            // returns the first sensor named after the series parameter. The sensor's own Points
            // object is returned, so callers read the dataset's series. Null comes back when
            // nothing matches or either argument is null.
            if (dataset == null || seriesRef == null) return null;
            foreach (var station in dataset.Stations)
            {
                var name = station.Name.Split('|');

                var type = ObjectsType.Profiles;
                var recognized = false;

                try
                {
                    type = (ObjectsType)Enum.Parse(typeof(ObjectsType), name[1]);
                }
                catch (Exception)
                {
                    recognized = true;
                }

                // Skips stations whose type failed to parse (recognized is set true on that
                // failure), whose name does not split into exactly two parts, or whose object name
                // or type differ from the series.
                if (recognized || name.Count() != 2 || !(name[0] == seriesRef.ObjectName && seriesRef.HydroObject.Type == type))
                    continue;
                foreach (var sensor in station.Sensors)
                {
                    if ((sensor.Name == seriesRef.Parameter.Name))
                    {
                        return sensor.Points;
                    }
                }
            }
            return null;
        }

        /// <summary>
        ///     Gives a collection of value at specified dates.
        /// </summary>
        /// <param name="pts">The points to extract.</param>
        /// <param name="fromDate">Date of initial time.</param>
        /// <param name="toDate">Date of final time.</param>
        private Points ExtractPoints(Points pts, DateTime fromDate, DateTime toDate)
        {
            // Both bounds are inclusive, and the result keeps the input's order. A null input
            // gives an empty collection, which the callers' Count comparisons treat as zero
            // points.
            var extractedPts = new Points();
            if (pts != null)
            {
                foreach (var pt in pts)
                {
                    if (pt.Key >= fromDate && pt.Key <= toDate)
                    {
                        extractedPts.Add(pt);
                    }
                }
            }
            return extractedPts;
        }

        /// <summary>
        ///     Stop computing if window is closed
        /// </summary>
        public void Close()
        {
            // Called when the window closes. Each stop asks the solver to halt and marks
            // unfinished forecasts failed, and the running loops exit at their next check.
            if (isComputingControl)
            {
                StopControlSimulation();
            }
            if (isComputingForecastSimulation)
            {
                StopForecastSimulation();
            }
        }

        /// <summary>
        ///     Put comparator results into forecast overview.
        /// </summary>
        private void UpdateComparatorResultsFromControl()
        {
            // After each control chunk, every saved solver time is converted from an OLE
            // Automation date with FromOADate. It is paired with the comparator's first result as
            // measured and its second result as control, appended to QMeasure and QControl. The
            // count comes from the first result. Any exception is swallowed, keeping whatever was
            // appended so far.
            try
            {
                foreach (var comparatorOverview in ComparatorOverview)
                {
                    for (var i = 0; i <= comparatorOverview.Comparator.Results.First().Count - 1; i++)
                    {
                        comparatorOverview.QMeasure.Add(
                            DateTime.FromOADate(RSModel.ActiveProject.Solver.SavedTimes.Values[i]),
                            comparatorOverview.Comparator.Results[0].Values[i]);
                        comparatorOverview.QControl.Add(
                            DateTime.FromOADate(RSModel.ActiveProject.Solver.SavedTimes.Values[i]),
                            comparatorOverview.Comparator.Results[1].Values[i]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Moves an IC file in the collection according to its date.
        /// </summary>
        /// <param name="iCFile">File to move.</param>
        private void MoveControlICFile(InitialConditionsFile iCFile)
        {
            // Finds the first other file dated after the moved one and targets the position just
            // before it. The target is one lower when that position lies past the source, because
            // Move takes the item out first. With no later file, the item goes to the end.
            // Example: dates 1, 5, 8 and 12 with index 1 changed to 10 give target 2 and order 1,
            // 8, 10, 12.
            var source = ControlICFiles.IndexOf(iCFile);
            var target = ControlICFiles.Count() - 1;
            for (var i = 0; i <= ControlICFiles.Count() - 1; i++)
            {
                if (ControlICFiles[i].DateStart <= iCFile.DateStart || i == source) continue;
                target = (i > source) ? i - 1 : i;
                break;
            }
            ControlICFiles.Move(source, target);
        }

        /// <summary>
        ///     Overall evaluation of the forecast compared to measured data. Reversed evaluation criteria
        ///     (droughts). Returns a list of evaluation enum to calibrate ConfusionMatrix
        /// </summary>
        /// <returns></returns>
        private List<ForecastEvaluationEnum> WholeTimeSpanStartToStop(double threshold,
                                                                      Points forecastValues,
                                                                      Points referenceValues,
                                                                      DateTime startDate,
                                                                      DateTime stopDate)
        {
            // Returns null when either series is empty. The window is clamped to the forecast
            // series' range, and the maximum of each series inside it, bounds included, is
            // compared with the threshold: both below gives TrueNegative, both at or above
            // TruePositive, forecast above only FalsePositive, otherwise FalseNegative. Example:
            // threshold 100, forecast peak 120 and reference peak 80 give FalsePositive. With no
            // points in the window both maxima stay at double.MinValue, giving TrueNegative.
            if (!forecastValues.Any() || !referenceValues.Any()) return null;

            if (stopDate > forecastValues.Last().Key) stopDate = forecastValues.Last().Key;
            if (startDate < forecastValues.First().Key) startDate = forecastValues.First().Key;

            var maxPred = double.MinValue;
            var maxCtrl = double.MinValue;
            foreach (var pt in forecastValues)
            {
                if (pt.Key >= startDate && pt.Key <= stopDate && pt.Value > maxPred)
                    maxPred = pt.Value;
            }
            foreach (var pt in referenceValues)
            {
                if (pt.Key >= startDate && pt.Key <= stopDate && pt.Value > maxCtrl)
                    maxCtrl = pt.Value;
            }

            var evaluation = new List<ForecastEvaluationEnum>();
            if (maxPred < threshold & maxCtrl < threshold) evaluation.Add(ForecastEvaluationEnum.TrueNegative);
            else if (maxPred >= threshold & maxCtrl >= threshold) evaluation.Add(ForecastEvaluationEnum.TruePositive);
            else if (maxPred > threshold) evaluation.Add(ForecastEvaluationEnum.FalsePositive);
            else evaluation.Add(ForecastEvaluationEnum.FalseNegative);

            return evaluation;
        }

        /// <summary>
        ///     Global evaluation of indicators for each period of time.
        /// </summary>
        /// <param name="seriesEval"></param>
        /// <param name="forecastValues"></param>
        /// <param name="referenceValues"></param>
        /// <param name="forecastStartDate"></param>
        /// <param name="forecastStopDate"></param>
        private void WholeTimeSpanByPeriod(ForecastSeriesEvaluation seriesEval, Points forecastValues,
                                           Points referenceValues, DateTime forecastStartDate,
                                           DateTime forecastStopDate)
        {
            // For each period the window is the forecast start plus StartTime and EndTime seconds,
            // clipped to the forecast end. Each maximum starts from the value interpolated at the
            // period start, then takes points strictly after it up to the end inclusive, so a
            // period with no samples still has a value. Both maxima are compared with the series
            // threshold, and the matching counter of the period is incremented.
            var threshold = seriesEval.SeriesReference.Threshold;
            foreach (var p in seriesEval.PeriodResults)
            {
                var periodStart = forecastStartDate.AddSeconds(p.StartTime);
                var periodEnd = forecastStartDate.AddSeconds(p.EndTime);
                if (periodEnd > forecastStopDate) periodEnd = forecastStopDate;
                var maxPred = forecastValues.InterpolateLinear(periodStart);
                var maxCtrl = referenceValues.InterpolateLinear(periodStart);
                foreach (var pt in forecastValues)
                {
                    if (pt.Key > periodStart && pt.Key <= periodEnd && pt.Value > maxPred)
                        maxPred = pt.Value;
                }
                foreach (var pt in referenceValues)
                {
                    if (pt.Key > periodStart && pt.Key <= periodEnd && pt.Value > maxCtrl)
                        maxCtrl = pt.Value;
                }

                if (maxPred < threshold & maxCtrl < threshold) p.TrueNegative += 1;
                else if (maxPred >= threshold & maxCtrl >= threshold) p.TruePositive += 1;
                else if (maxPred >= threshold) p.FalsePositive += 1;
                else p.FalseNegative += 1;
            }
        }

        /// <summary>
        ///     Sum of moving frames evaluations for each period of time.
        ///     Reversed evaluation criteria (droughts).
        /// </summary>
        /// <param name="seriesEval"></param>
        /// <param name="forecastValues"></param>
        /// <param name="referenceValues"></param>
        /// <param name="forecastDateStart"></param>
        /// <param name="forecastDateEnd"></param>
        private void MobileFramesByPeriods(ForecastSeriesEvaluation seriesEval,
                                           Points forecastValues,
                                           Points referenceValues, DateTime forecastDateStart,
                                           DateTime forecastDateEnd)
        {
            // Walks the forecast span in steps of the solver's save interval dtSave, in seconds.
            // When both interpolated values are below the threshold, the step counts nothing. When
            // both are at or above, it counts TruePositive. When only the forecast is above, the
            // reference is searched within timeFrame seconds; when only the reference is above,
            // the forecast is searched. The date is advanced before the period test below.
            var date = forecastDateStart;
            var threshold = seriesEval.SeriesReference.Threshold;
            while (date < forecastDateEnd)
            {
                var valPred = forecastValues.InterpolateLinear(date);
                var valCtrl = referenceValues.InterpolateLinear(date);

                var ponctualEvaluation = ForecastEvaluationEnum.TrueNegative;
                if (valPred >= threshold)
                {
                    ponctualEvaluation = (valCtrl < threshold)
                                             ? PonctualEvaluation(referenceValues, date, threshold, false)
                                             : ForecastEvaluationEnum.TruePositive;
                }
                else if (valCtrl >= threshold)
                {
                    ponctualEvaluation = PonctualEvaluation(forecastValues, date, threshold, true);
                }
                date = date.AddSeconds(RSModel.ActiveProject.Solver.dtSave);

                if (ponctualEvaluation == ForecastEvaluationEnum.TrueNegative) continue;
                foreach (var p in seriesEval.PeriodResults)
                {
                    if (forecastDateStart.AddSeconds(p.StartTime) <= date &
                        forecastDateStart.AddSeconds(p.EndTime) >= date)
                    {
                        // Period windows include both bounds, so a step falling exactly on a
                        // shared boundary, such as the end of one period and the start of the
                        // next, counts in both periods.
                        p.PonctualEvaluationsCounter[(int)ponctualEvaluation] += 1;
                    }
                }
            }
            // The counter is indexed by each verdict's integer value. Per period, any count in
            // slot 1 gives TruePositive, slot 2 alone FalsePositive, slot 3 alone FalseNegative,
            // and neither 2 nor 3 TrueNegative. Both 2 and 3 give TruePositive with Lag
            // incremented. The counters are then cleared, so the next forecast starts from zero.
            foreach (var p in seriesEval.PeriodResults)
            {
                if (p.PonctualEvaluationsCounter[1] > 0)
                {
                    p.TruePositive += 1;
                }
                else if (p.PonctualEvaluationsCounter[2] > 0 & p.PonctualEvaluationsCounter[3] == 0)
                {
                    p.FalsePositive += 1;
                }
                else if (p.PonctualEvaluationsCounter[3] > 0 & p.PonctualEvaluationsCounter[2] == 0)
                {
                    p.FalseNegative += 1;
                }
                else if (p.PonctualEvaluationsCounter[2] == 0 & p.PonctualEvaluationsCounter[3] == 0)
                {
                    p.TrueNegative += 1;
                }
                else if (p.PonctualEvaluationsCounter[3] > 0 & p.PonctualEvaluationsCounter[2] > 0)
                {
                    p.TruePositive += 1;
                    p.Lag += 1;
                }
                Array.Clear(p.PonctualEvaluationsCounter, 0, p.PonctualEvaluationsCounter.Length);
            }
        }

        /// <summary>
        ///     Evaluation between forecast values and simulated values from start to stop time. Reversed
        ///     evaluation criteria (droughts).
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="forecastValues"></param>
        /// <param name="referenceValues"></param>
        /// <param name="startDate"></param>
        /// <param name="stopDate"></param>
        private ForecastEvaluationEnum MobileFramesStartToStop(double threshold, Points forecastValues,
                                                               Points referenceValues,
                                                               DateTime startDate, DateTime stopDate)
        {
            // Same stepping and per-step verdicts as MobileFramesByPeriods, over startDate to
            // stopDate, but it returns one verdict. Slot 1 gives TruePositive, slot 2 alone
            // FalsePositive, slot 3 alone FalseNegative, none of them TrueNegative, and both 2 and
            // 3 Lag. The five-slot counter is indexed by the verdict's integer value. An empty or
            // reversed window takes no step and yields TrueNegative.
            var date = startDate;
            var ponctualEvaluationsCounter = new int[5];
            while (date < stopDate)
            {
                var valPred = forecastValues.InterpolateLinear(date);
                var valCtrl = referenceValues.InterpolateLinear(date);

                var ponctualEvaluation = ForecastEvaluationEnum.TrueNegative;
                if (valPred >= threshold)
                {
                    ponctualEvaluation = (valCtrl < threshold)
                                             ? PonctualEvaluation(referenceValues, date, threshold,
                                                                  false)
                                             : ForecastEvaluationEnum.TruePositive;
                }
                else if (valCtrl >= threshold)
                {
                    ponctualEvaluation = PonctualEvaluation(forecastValues, date, threshold, true);
                }

                date = date.AddSeconds(RSModel.ActiveProject.Solver.dtSave);
                if (ponctualEvaluation != ForecastEvaluationEnum.TrueNegative)
                    ponctualEvaluationsCounter[(int)ponctualEvaluation] += 1;
            }

            if (ponctualEvaluationsCounter[1] > 0)
            {
                return ForecastEvaluationEnum.TruePositive;
            }
            if (ponctualEvaluationsCounter[2] > 0 & ponctualEvaluationsCounter[3] == 0)
            {
                return ForecastEvaluationEnum.FalsePositive;
            }
            if (ponctualEvaluationsCounter[3] > 0 & ponctualEvaluationsCounter[2] == 0)
            {
                return ForecastEvaluationEnum.FalseNegative;
            }
            return (ponctualEvaluationsCounter[2] == 0 & ponctualEvaluationsCounter[3] == 0)
                       ? ForecastEvaluationEnum.TrueNegative
                       : ForecastEvaluationEnum.Lag;
        }

        /// <summary>
        ///     Moving frame evaluation. Reversed evaluation criteria (droughts).
        /// </summary>
        /// <param name="searchedQ"></param>
        /// <param name="searchedDate"></param>
        /// <param name="threshold"></param>
        /// <param name="searchInQpred"></param>
        private ForecastEvaluationEnum PonctualEvaluation(Points searchedQ, DateTime searchedDate,
                                                          double threshold, bool searchInQpred)
        {
            // Scans searchedQ in dtSave steps from timeFrame seconds before the date to timeFrame
            // seconds after it. It returns TruePositive at the first interpolated value strictly
            // above the threshold. A forecast search starts no earlier than the forecast's first
            // point. Without a hit, a forecast search gives FalseNegative and a reference search
            // FalsePositive. Example: timeFrame 3600 and dtSave 600 sample 13 instants; the
            // do-while always samples at least once.
            DateTime start;
            if (searchInQpred && searchedDate.AddSeconds(timeFrame * (-1)) <
                searchedQ.First().Key)
            {
                start = searchedQ.First().Key;
            }
            else
            {
                start = searchedDate.AddSeconds(-timeFrame);
            }
            var stop = searchedDate.AddSeconds(timeFrame);
            do
            {
                if (searchedQ.InterpolateLinear(start) > threshold)
                {
                    return ForecastEvaluationEnum.TruePositive;
                }
                start = start.AddSeconds(RSModel.ActiveProject.Solver.dtSave);
            } while (start <= stop);

            return searchInQpred ? ForecastEvaluationEnum.FalseNegative : ForecastEvaluationEnum.FalsePositive;
        }

        /// <summary>
        ///     Resets the selected series references.
        /// </summary>
        private void ResetSelectedSeriesReferences()
        {
            // The items enumerated from the selection are added, and SeriesEvaluations and
            // ComparatorOverview are built from this same list. That is what lets
            // StartForecastAnalysis pair a comparator with its series evaluation through
            // ReferenceEquals.
            SelectedSeriesReferences.Clear();
            if (selectedSeriesSelection != null)
            {
                SelectedSeriesName = selectedSeriesSelection.Name;
                SelectedSeriesReferences.AddRange(selectedSeriesSelection);
            }
            else
            {
                SelectedSeriesName = string.Empty;
            }
            OnPropertyChanged(() => SelectedSeriesName);
        }

        /// <summary>
        ///     Resets the comparators from selection.
        /// </summary>
        private void ResetComparatorsFromSelection()
        {
            // Keeps only selected series whose hydro object is a comparator and whose parameter
            // long name equals comparatorId, giving one evaluation per comparator simulation
            // series. The list is replaced rather than cleared, so earlier comparator results are
            // dropped.
            ComparatorOverview = new List<ForecastComparatorEvaluation>();
            foreach (var reference in SelectedSeriesReferences)
            {
                if (reference.HydroObject.Type != ObjectsType.Comparators) continue;
                if (reference.Parameter.LongName != comparatorId) continue;

                var comparatorEvaluation = new ForecastComparatorEvaluation(reference) {Reference = reference};
                ComparatorOverview.Add(comparatorEvaluation);
            }

            HasComparators = ComparatorOverview.Any();

            OnPropertyChanged(() => ComparatorOverview);
        }

        /// <summary>
        ///     Resets the series evaluation from selection.
        /// </summary>
        private void ResetSeriesEvaluation()
        {
            // Builds one evaluation per selected reference, in selection order. The new list
            // replaces the old one, dropping earlier analysis results.
            SeriesEvaluations = new List<ForecastSeriesEvaluation>();
            for (var i = 0; i < SelectedSeriesReferences.Count(); i++)
            {
                SeriesEvaluations.Add(
                    new ForecastSeriesEvaluation(
                        SelectedSeriesReferences[i]));
            }
            OnPropertyChanged(() => SeriesEvaluations);
        }

        /// <summary>
        ///     Create a Points collection of the interpolated data at the reference dates.
        /// </summary>
        /// <param name="data">Data to interpolate</param>
        /// <param name="ref">References dates and values from other series</param>
        /// <returns>A List of Interpolated points</returns>
        private Points InterpolateDataFromReferenceDates(Points data, Points @ref)
        {
            // The result has exactly the dates of @ref, in its order, with values linearly
            // interpolated from data; the values of @ref are not used. Comparator callers pass the
            // full uncut series as data.
            var interpolated = new Points();
            foreach (var date in @ref.Dates)
            {
                interpolated.Add(date, data.InterpolateLinear(date));
            }
            return interpolated;
        }

        #region events

        /// <summary>
        /// Called when the start or end date for a control IC file is changed.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        private void ControlICDateChanged(object sender, EventArgs e)
        {
            // The edited file is first moved to its new sorted place, then the window is
            // recomputed. ControlICFilesCollectionChanged ignores the Move action itself.
            MoveControlICFile((InitialConditionsFile) sender);
            SetControlDateStartAndEnd();
        }

        /// <summary>
        /// Called when the active project changes.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        private void OnActiveProjectChanged(object sender, EventArgs e)
        {
            // The configuration list is emptied and refilled from the new project's module data.
            // The same handlers as in the constructor are attached to the new project's solver,
            // series selections and model objects.
            Configurations.Clear();
            if (RSModel.ActiveProject != null)
            {
                RSModel.ActiveProject.Solver.SolverProgressChanged += UpdateForecastProgress;
                RSModel.ActiveProject.Solver.SolverStatusChanged += UpdateForecastStatus;

                RSModel.ActiveProject.SeriesSelections.CollectionChanged +=
                    OnSeriesSelectionCollectionChanged;
                RSModel.ActiveProject.Model.Objects.CollectionChanged += OnModelCollectionChanged;

                LoadConfigurations(RSModel.GetModuleData(moduleKey));
            }
        }

        /// <summary>
        /// Update the wrapper of the running solver as its progress is updated.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        private void UpdateForecastProgress(object sender, SolverProgressEventArgs e)
        {
            // During control, each forecast's progress is the fraction of its span the solver's
            // current date has passed, capped at 1. Example: a forecast from day 10 to day 12 with
            // the solver at day 11 shows 0.5, and a forecast not yet reached gets a negative
            // value. During forecasts only the current forecast moves, and only upward, so a lower
            // percent reported by the solver never lowers it.
            if (IsComputingControl)
            {
                foreach (var forecast in forecasts)
                {
                    if (!forecast.ControlFailed)
                    {
                        forecast.ControlPercentDone = Math.Min(
                            (double) (RSModel.ActiveProject.Solver.GetCurrentDate() - forecast.DateStart).Ticks/
                            (forecast.DateEnd - forecast.DateStart).Ticks, 1d);
                    }
                }
                // The whole control window uses the same ratio. Because the solver's date keeps
                // rising from chunk to chunk, the overall progress does not restart with each
                // chunk.
                ControlPercentDone = Math.Min(
                    (double) (RSModel.ActiveProject.Solver.GetCurrentDate() - ControlDateStart).Ticks/
                    (controlDateEnd - ControlDateStart).Ticks, 1d);
            }
            else if (IsComputingForecastSimulation)
            {
                if (currentForecast != null && currentForecast.ForecastPercentDone < e.PercentDone)
                {
                    currentForecast.ForecastPercentDone = e.PercentDone;
                }
            }
        }

        /// <summary>
        /// Update the wrapper of the running solver as its status is updated.
        /// </summary>
        /// <param name="sender">Object of origin</param>
        /// <param name="e">Event data</param>
        private void UpdateForecastStatus(object sender, SolverStatusEventArgs e)
        {
            // Status goes to the forecast being simulated. During a control run currentForecast is
            // null, and the status is dropped.
            if (currentForecast != null)
            {
                currentForecast.SolverStatus = e.Status;
            }
        }

        /// <summary>
        ///     Resets this instance. Call <see cref="ClearControlSimulation" />, <see cref="ClearForecastSimulation" />,
        ///     <see cref="ResetSeriesEvaluation" />, and <see cref="ResetComparatorsFromSelection" />
        /// </summary>
        private void Reinitialize()
        {
            // Triggered by any change to the model's objects. Forecast results, and with them the
            // analysis, are cleared before control results. The project's current selection is
            // then reapplied through the setter, which refills references and rebuilds evaluations
            // and comparators before Reinitialized is raised.
            ClearForecastSimulation();
            ClearControlSimulation();

            SelectedSeriesSelection = RSModel.ActiveProject.CurrentSeriesSelection;
            ResetSeriesEvaluation();
            ResetComparatorsFromSelection();
            if (Reinitialized != null) Reinitialized(this, EventArgs.Empty);
        }

        private void OnModelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Reinitialize();
            OnPropertyChanged(() => ComparatorOverview);
        }

        #endregion

        /// <summary>
        /// Loads a configuration
        /// </summary>
        /// <param name="config"></param>
        public void LoadConfiguration(ForecastConfiguration config)
        {
            // A null configuration is ignored. The stored XML is replayed element by element, and
            // the configuration's own name is applied last, overriding any Name element read from
            // the XML.
            if (config == null) return;
            using(var xmlReader = XmlReader.Create(new StringReader(config.XmlContent)))
            {
                ReadConfiguration(xmlReader);
            }
            ConfigurationName = config.Name;
        }

        /// <summary>
        /// Saves the module configurations in the project file and reloads the configuration
        /// </summary>
        public void SaveAllConfigurations()
        {
            // Updating the configuration list
            var config = Configurations.FirstOrDefault(c => c.Name == configurationName);
            // The current settings are stored under ConfigurationName, replacing the XML of an
            // existing configuration with that name or adding a new one. Every configuration's XML
            // is then written inside a single rootKey element and saved as the project's module
            // data, which LoadConfigurations reads back.
            if (config == null)
            {
                config = new ForecastConfiguration { Name = configurationName };
                Configurations.Add(config);
            }
            
            // Setting the configuration XML
            var strWrite = new StringBuilder();
            // Indenting without an XML declaration gives a fragment that can be embedded in the
            // combined module XML and replayed later by LoadConfiguration.
            var xmlWriterSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
            using (var xmlWriter = XmlWriter.Create(strWrite, xmlWriterSettings))
            {
                WriteConfiguration(configurationName, xmlWriter);
            }

            config.XmlContent = strWrite.ToString();

            // Writing all configurations to the project
            var sb = new StringBuilder();
            using (var xmlWriter = XmlWriter.Create(sb, xmlWriterSettings))
            {
                xmlWriter.WriteStartElement(rootKey);
                foreach (var c in Configurations)
                {
                    var readerSettings = new XmlReaderSettings {IgnoreWhitespace = true};
                    var reader = XmlReader.Create(new StringReader(c.XmlContent), readerSettings);
                    {
                        xmlWriter.WriteNode(reader, true);
                    }
                }
                xmlWriter.WriteEndElement();
            }
            RSModel.SaveModuleData(moduleKey, sb.ToString());
        }

        /// <summary>
        /// Imports a configuration
        /// </summary>
        /// <param name="filename">Configuration filename</param>
        public void ImportConfiguration(string filename)
        {
            // Settings are applied straight from the file, including its Name element. The
            // imported configuration joins Configurations only when SaveAllConfigurations stores
            // it under the current name.
            using (var xmlReader = XmlReader.Create(filename))
            {
                ReadConfiguration(xmlReader);
            }
        }

        /// <summary>
        /// Exports a configuration to a file, or the current settings when no configuration is given.
        /// </summary>
        /// <param name="filename">Target filename</param>
        /// <param name="config">Configuration to export</param>
        public void ExportConfiguration(string filename, ForecastConfiguration config)
        {
            // A given configuration's stored XML is copied under a UTF-8 declaration. Without one,
            // the current settings are written and named after the file; exporting to 'flood.xml'
            // names the configuration 'flood'.
            var xmlWriterSettings = new XmlWriterSettings {Indent = true, Encoding = Encoding.UTF8};
            using (var xmlWriter = XmlWriter.Create(filename, xmlWriterSettings))
            {
                xmlWriter.WriteStartDocument();
                if (config != null)
                {
                    var readerSettings = new XmlReaderSettings {IgnoreWhitespace = true};
                    var reader =
                        XmlReader.Create(new StringReader(config.XmlContent), readerSettings);
                    {
                        xmlWriter.WriteNode(reader, true);
                    }
                }
                else
                {
                    WriteConfiguration(Path.GetFileNameWithoutExtension(filename), xmlWriter);
                }
                xmlWriter.WriteEndDocument();
            }
        }

        /// <summary>
        /// Exports all configurations.
        /// </summary>
        public void ExportAllConfigurations()
        {
            throw new NotImplementedException("This function is not yet available");
        }

        /// <summary>
        /// Resets the whole simulation
        /// </summary>
        public void ClearConfiguration()
        {
            // Results are cleared from the analysis outward before the inputs are reset. Setting
            // the selection to null rebuilds empty evaluations, clearing the IC files recomputes
            // the control window, and an empty forecast list replaces the old one.
            ClearForecastAnalysis();
            ClearForecastSimulation();
            ClearControlSimulation();

            ConfigurationName = "New configuration";
            SelectedSeriesSelection = null;
            ControlSimSummary = null;
            MeasureDatasetFilePath = string.Empty;

            ControlICFiles.Clear();
            forecasts = new List<Forecast>();
            OnPropertyChanged(() => Forecasts);
        }

        /// <summary>
        /// Reads the configuration from an XML file
        /// </summary> 
        /// <param name="xmlReader">The used XmlReader</param>
        private void ReadConfiguration(XmlReader xmlReader)
        {
            
            // Reads start elements in document order and ignores unknown ones, so the order
            // WriteConfiguration uses matters. The series selection is applied before a control
            // dataset or forecast datasets are checked against it. ControlDateStart and
            // ControlDateEnd then override the window LoadMeasureDataset computed. Each text value
            // is reached by one Read from its start element, and empty elements are skipped.
            while (xmlReader.Read())
            {
                
                // Check that we have the proper element
                if (!xmlReader.IsStartElement())
                {
                    continue;
                }
                
                switch(xmlReader.Name)
                {
                    // Found that strange node linking all configurations
                    case configKey:
                        // The configuration element and the Version element carry nothing to
                        // apply; Read just steps into their content.
                        xmlReader.Read();
                        break;
                    case "Name":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            ConfigurationName = xmlReader.Value;
                        break;
                    case "Version":
                        xmlReader.Read();
                        break;
                    case "SeriesSelection":
                        // The selection is looked up by name in the active project. An unknown
                        // name gives null, which clears the selection and its evaluations.
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            SelectedSeriesSelection =
                                RSModel.ActiveProject.SeriesSelections.FirstOrDefault(s => s.Name == xmlReader.Value);
                        break;
                    case "MeasureDatasetFilePath":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            LoadMeasureDataset(xmlReader.Value);
                        break;
                    case "ControlDateStart":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            ControlDateStart = RSApplication.DateFromInvariantString(xmlReader.Value);
                        break;
                    case "ControlDateEnd":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            ControlDateEnd = RSApplication.DateFromInvariantString(xmlReader.Value);
                        break;
                    case "ControlSimulationDatasetFilePath":
                        // Control sim may be absent
                        var path = string.Empty;
                        // An absent or empty path leaves the control results as they are.
                        // Otherwise the path goes to LoadControlSimulationDataset, which throws
                        // when the dataset does not match the selection and so ends the read.
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            path = xmlReader.Value;
                        if (!string.IsNullOrEmpty(path)) LoadControlSimulationDataset(path);
                        break;
                    case "ControlICFiles":
                        // The list is cleared, which recomputes the window, and each
                        // ControlICFilePath in the element is added in date order. ReadSubtree
                        // keeps the inner loop inside this element, and closing it leaves the
                        // outer reader at the element's end.
                        ControlICFiles.Clear();

                        if (xmlReader.IsEmptyElement) break;
                        var controlICReader = xmlReader.ReadSubtree();
                        while (controlICReader.Read())
                        {
                            if (!controlICReader.IsStartElement() ||
                                controlICReader.Name != "ControlICFilePath") continue;
                            string filePath = null;
                            if (!controlICReader.IsEmptyElement && controlICReader.Read())
                                filePath = controlICReader.Value;
                            if (!string.IsNullOrEmpty(filePath)) AddControlICFile(filePath);
                        }
                        controlICReader.Close();
                        break;
                    case "Forecasts":
                        // The forecast list is replaced. Each Forecast element adds its input
                        // dataset through AddForecast, which keeps start order and skips files
                        // that fail to load.
                        forecasts = new List<Forecast>();
                        if (xmlReader.IsEmptyElement)
                        {
                            OnPropertyChanged(() => Forecasts);
                            break;
                        }
                        var paths = new List<string>();
                        var forecastReader = xmlReader.ReadSubtree();
                        while (forecastReader.Read())
                        {
                            if (!forecastReader.IsStartElement() ||
                                forecastReader.Name != "Forecast") continue;

                            // Each Forecast element is read through its own subtree, so its
                            // DatasetFilePath and ICFilePath are paired before the forecast is
                            // created. The IC path is attached only when AddForecast actually
                            // returned a forecast.
                            var forecastNodeReader = forecastReader.ReadSubtree();
                            string datasetFilePath = null;
                            string forecastICFilePath = null;
                            while (forecastNodeReader.Read())
                            {
                                if (!forecastNodeReader.IsStartElement()) continue;
                                switch (forecastNodeReader.Name)
                                {
                                    case "DatasetFilePath":
                                        if (!forecastNodeReader.IsEmptyElement &&
                                            forecastNodeReader.Read()) datasetFilePath = forecastNodeReader.Value;
                                        break;
                                    case "ICFilePath":
                                        if (!forecastNodeReader.IsEmptyElement &&
                                            forecastNodeReader.Read()) forecastICFilePath = forecastNodeReader.Value;
                                        break;
                                    case "SimulationDatasetFilePath":
                                        if (!forecastNodeReader.IsEmptyElement && forecastNodeReader.Read() &&
                                            !string.IsNullOrEmpty(forecastNodeReader.Value))
                                            paths.Add(xmlReader.Value);
                                        break;
                                }
                            }
                            Forecast tmpForecast = null;
                            if (!string.IsNullOrEmpty(datasetFilePath)) tmpForecast = AddForecast(datasetFilePath);
                            if (!string.IsNullOrEmpty(forecastICFilePath) && tmpForecast != null)
                                tmpForecast.ForecastICFilePath = forecastICFilePath;
                            forecastNodeReader.Close();
                        }
                        forecastReader.Close();
                        if (paths.Any())
                        {
                            forecasts = new List<Forecast>();
                            LoadForecastSimulationDatasets(paths.ToArray());
                        }
                        OnPropertyChanged(() => Forecasts);
                        break;
                    case "AnalysisPeriods":
                        var periodsReader = xmlReader.ReadSubtree();
                        // Periods are replaced by the ones read. A Period missing Start or End is
                        // dropped, and an empty element leaves no periods at all.
                        AnalysisPeriods = new List<ForecastPeriodResult>();
                        while (periodsReader.Read())
                        {
                            if (!periodsReader.IsStartElement() || periodsReader.Name != "Period") continue;
                            var periodReader = periodsReader.ReadSubtree();
                            double? start = null, end = null;
                            while (periodReader.Read())
                            {
                                if (!periodReader.IsStartElement()) continue;
                                switch (periodReader.Name)
                                {
                                    case "Start":
                                        if (!periodReader.IsEmptyElement && periodReader.Read())
                                            start = Convert.ToDouble(periodReader.Value);
                                        break;
                                    case "End":
                                        if (!periodReader.IsEmptyElement && periodReader.Read())
                                            end = Convert.ToDouble(periodReader.Value);
                                        break;
                                }
                            }
                            if (start.HasValue && end.HasValue)
                                AnalysisPeriods.Add(new ForecastPeriodResult(start.Value, end.Value));
                            periodReader.Close();
                        }
                        periodsReader.Close();
                        OnPropertyChanged(() => AnalysisPeriods);
                        break;
                    case "MethodIsMobileFrame":
                        // Convert.ToBoolean accepts the 'True' or 'False' text that bool.ToString
                        // produces in WriteConfiguration.
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            MethodIsMobileFrame = Convert.ToBoolean(xmlReader.Value);
                        break;
                    case "TimeFrame":
                        // Read as whole seconds, the unit PonctualEvaluation and the MobileFrame
                        // control cut both use.
                        if (!xmlReader.IsEmptyElement && xmlReader.Read()) TimeFrame = Convert.ToInt32(xmlReader.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the configurations into an xml document
        /// </summary>
        /// <param name="name">Configuration name, meaningful only in export single module mode</param>
        /// <param name="xmlWriter">The used XmlWriter</param>
        private void WriteConfiguration(string name, XmlWriter xmlWriter)
        {
            // Writes elements in the order ReadConfiguration depends on, with the series selection
            // before anything checked against it. Version is the calling assembly's version and is
            // ignored on reading. Paths with the .tmp extension, the kind CreateICFiles creates,
            // are left out, so only files kept under their own names are referenced.
            xmlWriter.WriteStartElement(configKey);
            xmlWriter.WriteElementString("Name", name);
            xmlWriter.WriteElementString("Version", Assembly.GetCallingAssembly().GetName().Version.ToString());
            // The selection element is written only when a selection is set. Without it, reloading
            // keeps whatever selection is current.
            if (selectedSeriesSelection != null) xmlWriter.WriteElementString("SeriesSelection", selectedSeriesSelection.Name);
            xmlWriter.WriteElementString("MeasureDatasetFilePath", measureDatasetFilePath);
            xmlWriter.WriteElementString("ControlDateStart",
                                         RSApplication.ToInvariantString(controlDateStart));
            xmlWriter.WriteElementString("ControlDateEnd",
                                         RSApplication.ToInvariantString(controlDateEnd));
            if (ControlSimSummary != null &&
                !string.IsNullOrEmpty(ControlSimSummary.FileName) &&
                Path.GetExtension(ControlSimSummary.FileName) !=
                tmpExtension)
                xmlWriter.WriteElementString("ControlSimulationDatasetFilePath",
                                             ControlSimSummary.FileName);
            // All control IC paths are stored in their sorted order. They are reloaded one by one
            // through AddControlICFile, which reads each date from its path again.
            xmlWriter.WriteStartElement("ControlICFiles");
            // Write all IC files
            foreach (var file in ControlICFiles)
            {
                xmlWriter.WriteElementString("ControlICFilePath", file.FilePath);
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("Forecasts");
            foreach (var forecast in forecasts)
            {
                xmlWriter.WriteStartElement("Forecast");
                if (!string.IsNullOrEmpty(forecast.ForecastDatasetFilePath))
                    xmlWriter.WriteElementString("DatasetFilePath", forecast.ForecastDatasetFilePath);
                if (!string.IsNullOrEmpty(forecast.ForecastICFilePath) &&
                    Path.GetExtension(forecast.ForecastICFilePath) !=
                    tmpExtension)
                    xmlWriter.WriteElementString("ICFilePath", forecast.ForecastICFilePath);
                if (forecast.ForecastSimulationDataset != null &&
                    !string.IsNullOrEmpty(forecast.ForecastSimulationDataset.FileName) &&
                    Path.GetExtension(forecast.ForecastSimulationDataset.FileName) !=
                    tmpExtension)
                    xmlWriter.WriteElementString("SimulationDatasetFilePath",
                                                 forecast.ForecastSimulationDataset.FileName);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("AnalysisPeriods");
            foreach (var period in AnalysisPeriods)
            {
                xmlWriter.WriteStartElement("Period");
                // Periods are stored by StartHours and EndHours in invariant form, the values the
                // ForecastPeriodResult constructor receives when they are read back.
                xmlWriter.WriteElementString("Start", RSApplication.ToInvariantString(period.StartHours));
                xmlWriter.WriteElementString("End", RSApplication.ToInvariantString(period.EndHours));
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteElementString("MethodIsMobileFrame", MethodIsMobileFrame.ToString());
            xmlWriter.WriteElementString("TimeFrame", TimeFrame.ToString());
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        ///     Evaluation method.
        /// </summary>
        public enum MethodEnum
        {
            /// <summary>
            /// Compares the series over the whole period.
            /// </summary>
            WholePeriodComparison = 0,
            /// <summary>
            /// Compares the series within a moving time frame.
            /// </summary>
            MobileFrame = 1
        }
    }
}
