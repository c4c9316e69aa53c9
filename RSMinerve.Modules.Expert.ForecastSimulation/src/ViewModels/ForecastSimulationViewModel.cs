/*
 * A Prism view model, exported to MEF with a shared creation policy, that drives a three-stage
 * forecast workflow: a control simulation over measured data, a simulation of loaded forecasts,
 * and an analysis that compares the two. Each stage has one command, and what it does depends on a
 * Start, Stop or Clear state. The setters of ControlAction, ForecastSimulationAction and
 * ForecastAnalysisAction lock and unlock panels so that a stage opens only once the stages it
 * depends on have results. Heavy work runs on the thread pool through ForecastAnalysisModel, whose
 * events report starts, stops, selection changes and model resets back here. ForecastViewModels
 * mirror Model.Forecasts by index, and DisplayPlot rebuilds an OxyPlot model for whichever
 * comparison mode is on.
 */
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using RSMinerve.Base;
using RSMinerve.Controls;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.ForecastSimulation.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.MefExtensions;

namespace RSMinerve.Modules.Expert.ForecastSimulation.ViewModels
{
    /// <summary>
    /// With a shared creation policy, MEF gives every importer in a container the same instance, so
    /// panel locks, actions, validation messages and the plot persist across every view bound to
    /// it.
    /// </summary>
    [Export(typeof(ForecastSimulationViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ForecastSimulationViewModel : BindableBase
    {
        // Validation
        private const string validationSelectionIsNull = "The model configuration requires a selection";
        private const string validationSelectionNotValid = "The model selection should contain at least one element";
        /// <summary>
        /// The {0} and {1} placeholders in these messages are filled by
        /// CheckSelectedSeriesReferences with the stored selection name and, for a rename, the
        /// selection's current name.
        /// </summary>
        private const string validationSelectionDoesNotExist = "The selection '{0}' does not exist anymore in the model";
        private const string validationSelectionChanged = "The content of selection '{0}' has changed";
        private const string validationSelectionRenamed = "The selection '{0}' has renamed into '{1}'";
        private const string validationControlDatasetNotValid = "Measure dataset is not valid";
        private const string validationControlDateStartOrEndNotValid = "Measure dataset should cover the entire simulation period";
        private const string validationControlDateICNotValid = "The date of all IC files must be within the start and end date";
        private const string validationForecastNoForecastLoaded = "At least one forecast should be loaded";
        private const string validationForecastDatasetNotValid = "One or several datasets of forecast are not valid";
        /// <summary>
        /// CheckForecastTimeOffset fills {0} with the model offset formatted as hh:mm and {1} with
        /// the start dates of the forecasts that disagree, separated by commas.
        /// </summary>
        private const string validationForecastTimeOffsetNotValid = "Required TimeOffset UTC {0} is not valid for dataset(s) {1}";
        private const string validationForecastSimDatasetNotValid = "One or several datasets of forecast simulation are not valid";
        private const string validationMissingForecastIC = "Missing initial conditions for one or several forecasts";
        private const string validationFullControlSimNotValid = "IC files cannot be generated from this control simulation";
        private const string validationAnalysisPeriodNotValid = "Periods should be longer than the recording time step";
        private const string validationAnalysisResultsIncoherentOnModelChanged = "The results do not correspond the the current model any longer";
        private const string validationSimulationDeletedOnModelChanged = "The simulation has been deleted because the model has been modified";
        /// <summary>
        /// Message shown on the control panel. An empty string means there is nothing to report.
        /// ValidationForecastSimulation and ValidationForecastAnalysis do the same job for the
        /// other two panels.
        /// </summary>
        private string mValidationControl;
        public string ValidationControl
        {
            get { return mValidationControl; }
            set { SetProperty(ref mValidationControl, value); }
        }
        private string mValidationForecastSimulation;
        public string ValidationForecastSimulation
        {
            get { return mValidationForecastSimulation; }
            set { SetProperty(ref mValidationForecastSimulation, value); }
        }
        private string mValidationForecastAnalysis;
        public string ValidationForecastAnalysis
        {
            get { return mValidationForecastAnalysis; }
            set { SetProperty(ref mValidationForecastAnalysis, value); }
        }

        /// <summary>
        /// Used only to publish StatusNotificationEventArgs messages: starting and finished
        /// notices, and failures with the exception attached.
        /// </summary>
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// MEF supplies the shared RSModel and the event aggregator. The order of the body matters:
        /// collections first, then the model, then the commands, then the event hooks, and the
        /// read-only flag last, because its setter raises CanExecuteChanged on commands that must
        /// already exist.
        /// </summary>
        [ImportingConstructor]
        public ForecastSimulationViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            // These collections are created before anything else because the indicator loop,
            // ModelViewModels.Add and SetInputViewModels below all fill them.
            ForecastViewModels = new ObservableCollection<ForecastViewModel>();
            ModelViewModels = new List<TVModelViewModel>();
            InputGroupViewModels = new List<InputGroupViewModel>();
            // The unit for analysis periods starts as hours. PeriodsTimeType is a plain property
            // that raises no change notification, so only its initial value is certain to be
            // shown.
            PeriodsTimeType = DtTypeEnum.Hours;
            IndicatorViewModels = new List<IndicatorViewModel>();
            // A Comparator instance is created only to read the list of available indicators.
            var c = new Comparator();
            foreach (Indicator indicator in c.Indicators)
            {
                IndicatorViewModels.Add(new IndicatorViewModel(indicator.Name, indicator.ShortName));
            }


            // ActiveProject is read with a null-conditional, so with no project the tree view
            // model is built over a null model.
            Model = new ForecastAnalysisModel(rsmodel);
            ModelViewModel = new TVModelViewModel(Model.RSModel.ActiveProject?.Model, null);
            ModelViewModels.Add(ModelViewModel);

            // Each command pairs an action with its CanExecute test. These must exist before
            // IsControlReadOnly is first set below, because that setter calls
            // RaiseCanExecuteChanged on four of them.
            LoadConfigurationCommand = new DelegateCommand<object>(LoadConfiguration, CanLoadConfiguration);
            SaveAllConfigurationsCommand = new DelegateCommand(SaveAllConfigurations, CanSaveAllConfigurations);
            ImportConfigurationCommand = new DelegateCommand(ImportConfiguration, CanImportConfiguration);
            ExportConfigurationCommand = new DelegateCommand<object>(ExportConfiguration, CanExportConfiguration);
            ExportAllConfigurationsCommand = new DelegateCommand(ExportAllConfigurations, CanExportAllConfigurations);
            ClearConfigurationCommand = new DelegateCommand<object>(ClearConfiguration, CanClearConfiguration);
            LoadMeasureDatasetCommand = new DelegateCommand(LoadMeasureDataset, CanLoadMeasureDataset);
            LoadForecastDatasetsCommand = new DelegateCommand(LoadForecastDatasets, CanLoadForecastDatasets);
            LoadControlSimulationDatasetCommand = new DelegateCommand(LoadControlSimulationDataset, CanLoadControlSimulationDataset);
            LoadForecastSimulationDatasetsCommand = new DelegateCommand(LoadForecastSimulationDatasets, CanLoadForecastSimulationDatasets);
            ControlCommand = new DelegateCommand(Control, CanControl);
            ForecastSimulationCommand = new DelegateCommand(ForecastSimulation, CanForecastSimulation);
            ForecastAnalysisCommand = new DelegateCommand(ForecastAnalysis, CanForecastAnalysis);
            AddControlICFileCommand = new DelegateCommand(AddControlICFile, CanAddControlICFile);
            AddForecastICFilesCommand = new DelegateCommand(AddForecastICFiles, CanAddForecastICFiles);
            AddForecastICFilesFromFullControlSimDatasetCommand = new DelegateCommand(AddForecastICFilesFromFullControlSimDataset, CanAddForecastICFilesFromFullControlSimDataset);
            RefreshPlotCommand = new DelegateCommand(RefreshPlot, CanRefreshPlot);
            FocusPlotCommand = new DelegateCommand(FocusPlot, CanFocusPlot);
            ImportSimulationsCommand = new DelegateCommand(ImportSimulations, CanImportSimulations);
            ExportSimulationsCommand = new DelegateCommand(ExportSimulations, CanExportSimulations);

            // The database groups are read only here. No other method in this class calls
            // SetInputViewModels, so later database changes do not rebuild InputGroupViewModels.
            SetInputViewModels();

            // Fires when the user opens another project. OnActiveProjectChanged re-evaluates the
            // control lock and hooks the new project's selections.
            rsmodel.ActiveProjectChanged += OnActiveProjectChanged;
            // The project may be null at construction, so the selections are hooked up only when
            // one exists.
            if (rsmodel.ActiveProject != null) rsmodel.ActiveProject.SeriesSelections.CollectionChanged += OnSeriesSelectionsChanged;
            // The model reports resets, selection edits, simulation start and stop, and forecast
            // focus changes through these events. The handlers keep the panel locks, messages and
            // plot in step.
            Model.Reinitialized += OnModelReinitialized;
            Model.SelectionChanged += OnSelectionChanged;
            Model.ControlStarted += OnControlStarted;
            Model.ControlStopped += OnControlStopped;
            Model.ForecastStarted += OnForecastStarted;
            Model.ForecastStopped += OnForecastStopped;
            Model.CurrentForecastChanged += OnCurrentForecastChanged;
            Model.SelectedSeriesSelectionChanged += OnSelectedSeriesSelectionChanged;
            // Only Remove actions are acted on, so deleting a row in the view also drops the
            // forecast from the model.
            ForecastViewModels.CollectionChanged += OnForecastViewModelsCollectionChanged;

            // No project, or a project with no series selections, starts with the control panel locked.
            if (Model.RSModel.ActiveProject == null || !Model.RSModel.ActiveProject.SeriesSelections.Any())
            {
                // This setter refreshes the four control-panel commands, so they start disabled
                // together with the locked panel.
                IsControlReadOnly = true;
                ValidationControl = validationSelectionIsNull;
            }
        }


        #region Properties
        /// <summary>
        /// The unit used to show CustomTimeFrame. The stored value stays in seconds inside
        /// Model.TimeFrame, and this field only changes how it is expressed.
        /// </summary>
        private DtTypeEnum mCurrentTimeFrameType = DtTypeEnum.Hours;
        private ForecastAnalysisModel model;
        /// <summary>
        /// The setter is public but raises no PropertyChanged. Every other member reads Model
        /// without re-subscribing, so it is meant to be set once in the constructor.
        /// </summary>
        public ForecastAnalysisModel Model
        {
            get { return model; }
            set { model = value; }
        }

        private TVModelViewModel modelViewModel;
        /// <summary>
        /// The tree view model for the active project's model at construction time. The private
        /// setter is never called again, so opening another project does not replace it.
        /// </summary>
        public TVModelViewModel ModelViewModel
        {
            get { return modelViewModel; }
            private set { modelViewModel = value; }
        }

        private List<TVModelViewModel> modelViewModels;
        /// <summary>
        /// The constructor adds ModelViewModel as the only entry in this list.
        /// </summary>
        public List<TVModelViewModel> ModelViewModels
        {
            get { return modelViewModels; }
            private set { modelViewModels = value; }
        }

        private bool isControlReadOnly;
        /// <summary>
        /// SetProperty returns true only when the value actually changes, so the control-panel
        /// commands are re-queried only on a real change.
        /// </summary>
        public bool IsControlReadOnly
        {
            get { return isControlReadOnly; }
            set { if (SetProperty(ref isControlReadOnly, value)) UpdateControlCommandsCanExecute(); }
        }

        private bool isConfigReadOnly;
        /// <summary>
        /// Read-only flag for the configuration panel. It refreshes no commands, because none of
        /// the configuration commands depend on it. Only the three action setters change it.
        /// </summary>
        public bool IsConfigReadOnly
        {
            get { return isConfigReadOnly; }
            set { SetProperty(ref isConfigReadOnly, value); }
        }

        /// <summary>
        /// Starts locked. The forecast panel opens when ControlAction or ForecastSimulationAction
        /// reaches a state that sets it to false.
        /// </summary>
        private bool isForecastReadOnly = true;
        public bool IsForecastReadOnly
        {
            get { return isForecastReadOnly; }
            set { if (SetProperty(ref isForecastReadOnly, value)) UpdateForecastCommandsCanExecute(); }
        }

        /// <summary>
        /// Starts locked. Analysis opens once both simulations are in the Clear state, meaning
        /// results exist.
        /// </summary>
        private bool isAnalysisReadOnly = true;
        public bool IsAnalysisReadOnly
        {
            get { return isAnalysisReadOnly; }
            set { if (SetProperty(ref isAnalysisReadOnly, value)) UpdateAnalysisCommandsCanExecute(); }
        }

        /// <summary>
        /// One of three display modes. Nothing here clears the other two flags. When more than one
        /// is true, UpdateForecastViewModels and DisplayPlot check forecast vs control first.
        /// </summary>
        private bool displayForecastVsControl = true;
        public bool DisplayForecastVsControl
        {
            get { return displayForecastVsControl; }
            set
            {
                // The return value of SetProperty is ignored, so assigning true refreshes the rows
                // and redraws the plot even if the flag was already true. Assigning false only
                // stores the value.
                SetProperty(ref displayForecastVsControl, value);
                if (value)
                {
                    UpdateForecastViewModels();
                    DisplayPlot();
                }
            }
        }

        private bool displayControlVsMeasure;
        public bool DisplayControlVsMeasure
        {
            get { return displayControlVsMeasure; }
            set
            {
                SetProperty(ref displayControlVsMeasure, value);
                if (value)
                {
                    UpdateForecastViewModels();
                    DisplayPlot();
                }
            }
        }

        private bool displayForecastVsMeasure;
        public bool DisplayForecastVsMeasure
        {
            get { return displayForecastVsMeasure; }
            set
            {
                SetProperty(ref displayForecastVsMeasure, value);
                if (value)
                {
                    UpdateForecastViewModels();
                    DisplayPlot();
                }
            }
        }

        private ObservableCollection<ForecastViewModel> forecastViewModels;
        public ObservableCollection<ForecastViewModel> ForecastViewModels
        {
            get { return forecastViewModels; }
            private set { forecastViewModels = value; }
        }

        /// <summary>
        /// The series evaluation picked in the view. Its setter copies per-forecast evaluations
        /// into the rows but does not redraw the plot. Line colours follow on the next DisplayPlot
        /// call, unlike CurrentComparatorsModel, whose setter redraws at once.
        /// </summary>
        private ForecastSeriesEvaluation mCurrentSeriesEvaluation;
        public ForecastSeriesEvaluation CurrentSeriesEvaluation
        {
            get { return mCurrentSeriesEvaluation; }
            set
            {
                SetProperty(ref mCurrentSeriesEvaluation, value);
                UpdateForecastViewModels();
            }
        }

        /// <summary>
        /// Equality uses object.Equals, so a match depends on how ForecastSeriesEvaluation defines
        /// equality. No PropertyChanged is raised for this property here, so the view re-reads it
        /// only when it chooses to.
        /// </summary>
        public List<ForecastPeriodResult> CurrentAnalysisPeriods
        {
            get
            {
                if (mCurrentSeriesEvaluation == null) return null;
                else
                {
                    // Looks the current evaluation up again in the model, so this returns null
                    // once the model no longer holds it.
                    var evaluation = Model.SeriesEvaluations.FirstOrDefault(m => object.Equals(m, mCurrentSeriesEvaluation));
                    return evaluation != null ? evaluation.PeriodResults : null;
                }  
            }
        }

        private List<IndicatorViewModel> indicatorViewModels;
        public List<IndicatorViewModel> IndicatorViewModels
        {
            get { return indicatorViewModels; }
            private set { indicatorViewModels = value; }
        }

        /// <summary>
        /// Every value of MethodEnum, listed for selection. MobileFrame also needs a non-zero
        /// TimeFrame, as checked in CanForecastAnalysis.
        /// </summary>
        public IEnumerable<ForecastAnalysisModel.MethodEnum> EvaluationMethods
        {
            get { return Enum.GetValues(typeof(ForecastAnalysisModel.MethodEnum)).Cast<ForecastAnalysisModel.MethodEnum>(); }
        }

        public IEnumerable<DtTypeEnum> TimeTypesSecondsToHours
        {
            // Relies on DtTypeEnum values being ordered from the smallest unit to the largest.
            get { return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => (int)m <= (int)DtTypeEnum.Hours); }
        }

        public IEnumerable<DtTypeEnum> TimeTypesMinutesToDays
        {
            // Keeps units from Minutes to Days inclusive. The single & evaluates both comparisons,
            // but with booleans the result is the same as &&.
            get { return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => (int)m >= (int)DtTypeEnum.Minutes & (int)m <= (int)DtTypeEnum.Days); }
        }

        // Corrsponds to custom time frame
        public DtTypeEnum CurrentTimeFrameType
        {
            // Changing the unit leaves the stored seconds alone and only re-raises
            // CustomTimeFrame. Example: 7200 s shows as 2 in hours, and switching to minutes shows
            // 120.
            get { return mCurrentTimeFrameType; }
            set {
                SetProperty(ref mCurrentTimeFrameType, value);
                OnPropertyChanged(() => CustomTimeFrame);
            }
        }
        /// <summary>
        /// The time frame is stored in seconds and shown in CurrentTimeFrameType units. Example:
        /// 7200 s shown in hours is 2. Setting it rounds to whole seconds.
        /// </summary>
        public double CustomTimeFrame
        {
            get
            {
                // Converts the stored seconds into the current unit each time it is read, so the
                // value shown always matches mCurrentTimeFrameType.
                return Solver.ConvertTimes(Model.TimeFrame, DtTypeEnum.Seconds, mCurrentTimeFrameType);
            }
            set
            {
                if (Model != null) 
                {
                    // Convert.ToInt32 rounds to the nearest integer, with ties going to the even
                    // number. Example: 0.0001 hours is 0.36 s and is stored as 0, which disables
                    // analysis in MobileFrame mode.
                    Model.TimeFrame = Convert.ToInt32(Solver.ConvertTimes(value, mCurrentTimeFrameType, DtTypeEnum.Seconds));
                    // Raised again so the view shows the value after rounding, not the text the
                    // user typed.
                    OnPropertyChanged(() => CustomTimeFrame);
                }
            }
        }

        private List<InputGroupViewModel> inputGroupViewModels;
        public List<InputGroupViewModel> InputGroupViewModels
        {
            get { return inputGroupViewModels; }
            private set { inputGroupViewModels = value; }
        }

        public List<DateTime> ForecastsDate
        {
            // Built fresh on every read from the model's forecasts, in their order. No change
            // notification is raised for it here.
            get { return Model.Forecasts.Select(forecast=>forecast.DateStart).ToList(); }
        }

        /// <summary>
        /// Flattens the datasets of every database group into one new list. With no database the
        /// list is empty, never null.
        /// </summary>
        public List<Dataset> InputDatasets
        {
            get
            {
                var list = new List<Dataset>();
                var database = Model.RSModel.DatabaseService.Database;
                if (database != null) 
                {
                    list.AddRange(database.Groups.SelectMany(g => g.Datasets));
                }
                return list;
            }
        }

        private RSMinerve.RS.DtTypeEnum periodsTimeType;
        public RSMinerve.RS.DtTypeEnum PeriodsTimeType
        {
            get
            {
                return periodsTimeType;
            }
            set
            {
                periodsTimeType = value;
            }
        }

        /// <summary>
        /// Proxies the active project's solver. With no project it reads 0 and the setter drops the
        /// value, but the change notifications are still raised.
        /// </summary>
        public int CustomDt
        {
            get
            {
                if (Model.RSModel.ActiveProject != null) return Model.RSModel.ActiveProject.Solver.CustomDt;
                return 0;
            }
            set
            {
                if (Model.RSModel.ActiveProject != null) Model.RSModel.ActiveProject.Solver.CustomDt = value;
                // Changing the computation step also refreshes the recording step and its unit,
                // which the solver may adjust.
                OnPropertyChanged(() => CustomDt);
                OnPropertyChanged(() => CustomDtSave);
                OnPropertyChanged(() => CurrentDtSaveType);
            }
        }

        /// <summary>
        /// The recording step, proxied like CustomDt. Its unit is CurrentDtSaveType.
        /// ForecastAnalysis compares analysis periods against the solver's dtSave.
        /// </summary>
        public int CustomDtSave
        {
            get
            {
                if (Model.RSModel.ActiveProject != null) return Model.RSModel.ActiveProject.Solver.CustomDtSave;
                return 0;
            }
            set
            {
                if (Model.RSModel.ActiveProject != null) Model.RSModel.ActiveProject.Solver.CustomDtSave = value;
                OnPropertyChanged(() => CustomDtSave);
            }
        }

        public IEnumerable<DtTypeEnum> DtTypes
        {
            // Computation step units stop below Days, while DtSaveTypes includes Days. The
            // recording step can be expressed in days but the computation step cannot.
            get { return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => (int)m < (int)DtTypeEnum.Days); }
        }

        public IEnumerable<DtTypeEnum> DtSaveTypes
        {
            get { return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => (int)m <= (int)DtTypeEnum.Days); }
        }

        /// <summary>
        /// The computation step's unit on the solver. CustomDt is re-raised so the view reads the
        /// step back from the solver in the new unit.
        /// </summary>
        public DtTypeEnum CurrentDtType
        {
            get
            {
                if (Model.RSModel.ActiveProject != null) return Model.RSModel.ActiveProject.Solver.CurrentDtType;
                return DtTypeEnum.Seconds;
            }
            set
            {
                if (Model.RSModel.ActiveProject != null) Model.RSModel.ActiveProject.Solver.CurrentDtType = value;
                OnPropertyChanged(() => CurrentDtType);
                OnPropertyChanged(() => CustomDt);
            }
        }

        /// <summary>
        /// Same proxy pattern as CurrentDtType, for the recording step's unit.
        /// </summary>
        public DtTypeEnum CurrentDtSaveType
        {
            get
            {
                if (Model.RSModel.ActiveProject != null) return Model.RSModel.ActiveProject.Solver.CurrentDtSaveType;
                return DtTypeEnum.Seconds;
            }
            set
            {
                if (Model.RSModel.ActiveProject != null) Model.RSModel.ActiveProject.Solver.CurrentDtSaveType = value;
                OnPropertyChanged(() => CurrentDtSaveType);
                OnPropertyChanged(() => CustomDtSave);
            }
        }
        #endregion Properties
        // Externals --- View change External commands

        #region External_commands_and_events
        #region Model_change
        private void OnActiveProjectChanged(object sender, EventArgs e)
        {
            // A project switch always sets the "needs a selection" message. The control stays
            // editable only if the new project has selections.
            ValidationControl = validationSelectionIsNull;
            IsControlReadOnly = Model.RSModel.ActiveProject == null || !Model.RSModel.ActiveProject.SeriesSelections.Any();
            // A handler is attached to each new project's selections. The previous project's
            // handler is never detached.
            if (Model.RSModel.ActiveProject != null) Model.RSModel.ActiveProject.SeriesSelections.CollectionChanged += OnSeriesSelectionsChanged;
        }

        private void OnSeriesSelectionsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // This looks only at whether selections exist, not at ControlAction, so any add,
            // remove or reset of the selections sets the control lock directly.
            IsControlReadOnly = Model.RSModel.ActiveProject == null || !Model.RSModel.ActiveProject.SeriesSelections.Any();
        }

        /// <summary>
        /// After the model changes, existing results no longer apply. Every non-idle stage is reset
        /// to Start, and a message explains why.
        /// </summary>
        private void OnModelReinitialized(object sender, EventArgs e)
        {
            if (ControlAction != SimulationAction.Start) { ValidationControl = validationSimulationDeletedOnModelChanged; ControlAction = SimulationAction.Start; }
            if (ForecastSimulationAction != SimulationAction.Start) { ValidationForecastSimulation = validationSimulationDeletedOnModelChanged; ForecastSimulationAction = SimulationAction.Start; }
            if (ForecastAnalysisAction != AnalysisAction.Start) { ValidationForecastAnalysis = validationAnalysisResultsIncoherentOnModelChanged; ForecastAnalysisAction = AnalysisAction.Start; }
            // After a reset the control panel is open and the later panels are locked, whatever
            // the previous stage states were.
            IsControlReadOnly = false;
            IsForecastReadOnly = true;
            IsAnalysisReadOnly = true;
        }

        /// <summary>
        /// Fires when the model's selection content or name may have changed. The comparison result
        /// ends up in the forecast and analysis messages.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            CheckSelectedSeriesReferences();
        }
        #endregion Model_change

        #region Control_actions
        private void OnControlStarted(object sender, EventArgs e)
        {
            // Re-queries the three stage commands, so forecast and analysis see the model's
            // computing flag for the control run.
            UpdateActionCommandsCanExecute();
        }

        /// <summary>
        /// Once the control finishes, forecast IC availability is checked again and the plot is
        /// rebuilt. Setting Clear then unlocks the next stage.
        /// </summary>
        private void OnControlStopped(object sender, EventArgs e)
        {
            // Forecast ICs may now be available from the finished control run, so the forecast
            // message is recomputed before the plot is redrawn.
            CheckForecastIC();
            UpdateForecastViewModels();
            DisplayPlot();
            // Asks WPF to re-query commands that depend on CommandManager, since computing flags
            // changed off the UI thread.
            CommandManager.InvalidateRequerySuggested();
            // Set last, so the Clear branch of the setter runs its panel locking after the plot
            // and commands are up to date.
            ControlAction = SimulationAction.Clear;
        }
        #endregion Control_actions

        #region Forecast_actions
        private void OnForecastStarted(object sender, EventArgs e)
        {
            // Re-queries the stage commands so control and analysis pick up the model's forecast
            // computing flag.
            UpdateActionCommandsCanExecute();
        }

        private void OnForecastStopped(object sender, EventArgs e)
        {
            UpdateForecastViewModels();
            DisplayPlot();
            CommandManager.InvalidateRequerySuggested();
            // Setting Clear runs the setter's Clear branch, which unlocks analysis only if the
            // control is also Clear.
            ForecastSimulationAction = SimulationAction.Clear;
        }
        #endregion Forecast_actions

        #region View_change
        private void OnCurrentForecastChanged(object sender, EventArgs e)
        {
            // Refocuses the plot whenever the model reports a different current forecast. Only
            // axes and visibility change; the data is not rebuilt.
            FocusPlotOnSelectedForecast();
        }

        private void OnSelectedSeriesSelectionChanged(object sender, EventArgs e)
        {
            // Choosing a selection clears any control message, including the "requires a
            // selection" text set on project change.
            ValidationControl = string.Empty;
        }

        /// <summary>
        /// Removing a forecast row in the view also removes that forecast from the model.
        /// </summary>
        private void OnForecastViewModelsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                ForecastViewModel fvm;
                // OldItems holds the removed rows. Replace, Move and Reset actions are ignored
                // here, so they never remove forecasts from the model.
                foreach (var oitem in e.OldItems)
                {
                    fvm = oitem as ForecastViewModel;
                    if (fvm != null) Model.RemoveForecast(fvm.Forecast);
                }
            }
        }
        #endregion View_change

        #region Set_InputDatasets_Comparator_input
        /// <summary>
        /// One group view model per database group, all selected and collapsed. The list is emptied
        /// when there is no database or no groups.
        /// </summary>
        private void SetInputViewModels()
        {
            var database = Model.RSModel.DatabaseService.Database;
            // Both a missing database and an empty group list lead to the else branch, which
            // leaves InputGroupViewModels empty.
            if (database != null && database.Groups.Count > 0)
            {
                InputGroupViewModels.Clear();
                InputGroupViewModel igvmParent;
                foreach (Group igParent in database.Groups)
                {
                    // Only top-level groups get view models here. Any nesting below them is left
                    // to InputGroupViewModel.
                    igvmParent = new InputGroupViewModel(igParent) { IsExpanded = false, IsSelected = true };
                    InputGroupViewModels.Add(igvmParent);
                }
            }
            else
            {
                InputGroupViewModels.Clear();
            }
        }

        #endregion
        #endregion External_commands_and_events

        #region Additional_methods
        // Actions on views
        private void UpdateForecastViewModels()
        {
            // Evaluations are copied by index. This assumes the result lists are in the same order
            // as ForecastViewModels. When the counts differ, nothing is copied and the previous
            // evaluations remain.
            if (displayForecastVsControl && mCurrentSeriesEvaluation != null && mCurrentSeriesEvaluation.ForecastResults.Count == ForecastViewModels.Count)
            {
                // Index i in ForecastViewModels is paired with index i in the result list. Only
                // the count is checked, so the rows must follow the order of Model.Forecasts, as
                // ResetForecastViewModels builds them.
                for (int i = 0; i <= ForecastViewModels.Count - 1; i++)
                {
                    ForecastViewModels[i].Evaluation = mCurrentSeriesEvaluation.ForecastResults[i].Evaluation;
                }
            }
            else if (displayForecastVsMeasure && mCurrentComparatorsModel != null && mCurrentComparatorsModel.ForecastResultsFvsM.Count == ForecastViewModels.Count)
            {
                for (int i = 0; i <= ForecastViewModels.Count - 1; i++)
                {
                    ForecastViewModels[i].Evaluation = mCurrentComparatorsModel.ForecastResultsFvsM[i].Evaluation;
                }
            }
            else if (displayControlVsMeasure && mCurrentComparatorsModel != null && mCurrentComparatorsModel.ForecastResultsCvsM.Count == ForecastViewModels.Count)
            {
                for (int i = 0; i <= ForecastViewModels.Count - 1; i++)
                {
                    ForecastViewModels[i].Evaluation = mCurrentComparatorsModel.ForecastResultsCvsM[i].Evaluation;
                }
            }
        }

        /// <summary>
        /// Builds a new PlotModel on every call and replaces PlotModel with it. Rows keep the
        /// series created here so FocusPlotOnSelectedForecast can hide them later without a
        /// rebuild.
        /// </summary>
        private void DisplayPlot()
        {
            // An empty plot is shown until the data the current mode needs exists. Forecast vs
            // control needs a series evaluation. The two measure modes need a comparator model.
            // All modes need a control simulation summary.
            if (Model.ControlSimSummary == null || (displayForecastVsControl && mCurrentSeriesEvaluation == null) || ((displayForecastVsMeasure || displayControlVsMeasure) && mCurrentComparatorsModel == null))
            {
                // An empty PlotModel has no axes, which makes FocusPlotOnSelectedForecast return
                // early.
                PlotModel = new PlotModel();
                return;
            }

            SeriesReference reference;
            if (displayForecastVsMeasure || displayControlVsMeasure)
            {
                // The measure modes plot the comparator's reference. Forecast vs control plots the
                // reference of the chosen series evaluation.
                reference = mCurrentComparatorsModel.Reference;
            }
            else
            {
                reference = mCurrentSeriesEvaluation.SeriesReference;
            }

            // The plot title is the name of the plotted object.
            var plotModel = new PlotModel { Title = reference.ObjectName, LegendPosition = LegendPosition.RightTop };

            var dateTimeAxis = new DateTimeAxis { Title = "Date", Position = AxisPosition.Bottom, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, Key = "X" };
            plotModel.Axes.Add(dateTimeAxis);

            // The span covers only the selected forecasts. With none selected, xa stays MaxValue
            // and xb stays MinValue. The hours axis maximum then comes from that span plus 2.
            DateTime xa = DateTime.MaxValue, xb = DateTime.MinValue;
            foreach (ForecastViewModel fvm in ForecastViewModels.Where(fvm => fvm.IsSelected))
            {
                if (xa > fvm.Forecast.DateStart) xa = fvm.Forecast.DateStart;
                if (xb < fvm.Forecast.DateEnd) xb = fvm.Forecast.DateEnd;
            }
            // Relative hour axis, with a major tick every 24 hours. Example: forecasts from 1 Jan
            // 00:00 to 3 Jan 00:00 give a maximum of 48 + 2 = 50 hours. The extra 2 hours leave a
            // margin on the right.
            var x = new LinearAxis {
                Title = "Time", Minimum = 0, Maximum = (xb - xa).TotalHours + 2, MajorStep = 24.0, Position = AxisPosition.Top, Unit = "Hours", Key = "X", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot 
            };
            plotModel.Axes.Add(x);

            // par supplies the axis title from its Type, the display unit from CustomUnit, and the
            // base unit (Unit) from which every value and the threshold are converted.
            var par = reference.Parameter;
            var y = new LinearAxis
            {
                Title = par.Type.GetEnumDescription(),
                Position = AxisPosition.Left,
                Unit = par.CustomUnit.GetEnumDescription(),
                Key = "Y1",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            };
            plotModel.Axes.Add(y);

            // The threshold is stored in the parameter's base unit. It is converted to the display
            // unit so it lines up with the plotted values.
            var threshold = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = Units.Instance.Convert(reference.Threshold, par.Unit, par.CustomUnit),
                Color = OxyColors.Red,
                Layer = AnnotationLayer.AboveSeries,
                StrokeThickness = 2,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                TextOrientation = AnnotationTextOrientation.Horizontal,
                Text = "threshold",
                ClipByYAxis = true
            };
            plotModel.Annotations.Add(threshold);

            if (displayForecastVsControl) 
            {
                // The legend is hidden in this mode. Forecasts are told apart by evaluation colour
                // and by the start date in the tracker title.
                plotModel.IsLegendVisible = false;
                var lineSeries1 = new OxyPlot.Series.LineSeries 
                {
                    Title = reference.ObjectName + " (" + reference.HydroObject.Type.GetEnumDescription() + ") - " + par.CustomLongName,
                    YAxisKey = "Y1",
                    Color = OxyColors.Blue,
                    TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                };
                // The control line comes from the control simulation summary. When no points are
                // found, an empty line is still added, so the series order stays the same.
                Points points = Model.GetPointsFromDataset(reference, Model.ControlSimSummary);
                if (points != null) 
                {
                    foreach (KeyValuePair<DateTime, double> p in points)
                    {
                        // X is the date converted to OxyPlot's double form. Y is converted from
                        // the parameter's base unit to its display unit, the same as the
                        // threshold.
                        lineSeries1.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Key), Units.Instance.Convert(p.Value, par.Unit, par.CustomUnit)));
                    }
                }
                plotModel.Series.Add(lineSeries1);

                // This mode iterates the view models, so a line's colour comes from the row's
                // Evaluation, set earlier by UpdateForecastViewModels.
                foreach (ForecastViewModel fvm in ForecastViewModels)
                {
                    // Forecasts that have not been simulated get no line and keep their previous
                    // OxyPlotSeries.
                    if (fvm.Forecast.ForecastSimulationDataset == null) continue;
                    // The title is the forecast start date as an invariant string. It is what the
                    // tracker shows as {0}.
                    var lineSeries = new OxyPlot.Series.LineSeries() {
                        Title = fvm.Forecast.DateStart.ToInvariantString(),
                        YAxisKey = "Y1",
                        StrokeThickness = 1,
                        TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                    };
                    // Colour follows the evaluation: gray is true negative, green is hit, orange
                    // is false alarm, red is miss, brown is lag. Anything else is light gray.
                    switch (fvm.Evaluation)
                    {
                        case ForecastEvaluationEnum.TrueNegative:
                            lineSeries.Color = OxyColors.Gray;
                            break;
                        case ForecastEvaluationEnum.TruePositive:
                            lineSeries.Color = OxyColors.Green;
                            break;
                        case ForecastEvaluationEnum.FalsePositive:
                            lineSeries.Color = OxyColors.Orange;
                            break;
                        case ForecastEvaluationEnum.FalseNegative:
                            lineSeries.Color = OxyColors.Red;
                            break;
                        case ForecastEvaluationEnum.Lag:
                            lineSeries.Color = OxyColors.Brown;
                            break;
                        default:
                            lineSeries.Color = OxyColors.LightGray;
                            break;
                    }
                    // Reuses the points variable from the control line. Each forecast's own
                    // simulation dataset is read for the same reference.
                    points = Model.GetPointsFromDataset(reference, fvm.Forecast.ForecastSimulationDataset);
                    if (points != null) 
                    {
                        foreach (KeyValuePair<DateTime, double> p in points)
                        {
                            lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Key), Units.Instance.Convert(p.Value, par.Unit, par.CustomUnit)));
                        }
                    }
                    // Storing the series on the row lets FocusPlotOnSelectedForecast show or hide
                    // it by selection without rebuilding the plot.
                    fvm.OxyPlotSeries = lineSeries;
                    plotModel.Series.Add(lineSeries);
                }
            }
            else if (displayControlVsMeasure || displayForecastVsMeasure)
            {
                // In the measure modes there are only a few named lines, so the legend is shown.
                plotModel.IsLegendVisible = true;

                // The measured series is black and the control series is blue. Both titles carry
                // the comparator description and the display unit.
                var lineMeasure = new OxyPlot.Series.LineSeries 
                { 
                    Title = mCurrentComparatorsModel.Comparator.Description + " - Measure (" + par.CustomUnit.GetEnumDescription() + ")", 
                    YAxisKey = "Y1", 
                    Color = OxyColors.Black,
                    TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                };
                // A missing measure series leaves an empty line, which is still added to the plot.
                if (mCurrentComparatorsModel.QMeasure != null)
                {
                    foreach (KeyValuePair<DateTime, double> p in mCurrentComparatorsModel.QMeasure)
                    {
                        lineMeasure.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Key), Units.Instance.Convert(p.Value, par.Unit, par.CustomUnit)));
                    }
                }
                plotModel.Series.Add(lineMeasure);

                var lineControl = new OxyPlot.Series.LineSeries 
                { 
                    Title = mCurrentComparatorsModel.Comparator.Description + " - Control (" + par.CustomUnit.GetEnumDescription() + ")", 
                    YAxisKey = "Y1", 
                    Color = OxyColors.Blue,
                    TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                };
                // The control line is filled only when the measure series exists.
                if (mCurrentComparatorsModel.QMeasure != null)
                {
                    // The points come from QControl, while the test above is on QMeasure.
                    foreach (KeyValuePair<DateTime, double> p in mCurrentComparatorsModel.QControl)
                    {
                        lineControl.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Key), Units.Instance.Convert(p.Value, par.Unit, par.CustomUnit)));
                    }
                }
                plotModel.Series.Add(lineControl);

                if (displayForecastVsMeasure)
                {
                    // i is declared before the loop, but only the loop uses it.
                    int i = 0;
                    // Forecasts and FvsM results are matched by index. The loop stops at the
                    // shorter list. The same index is also used for ForecastViewModels, so that
                    // list must be at least as long.
                    for (i = 0; i <= Model.Forecasts.Count - 1; i++)
                    {
                        if (i >= mCurrentComparatorsModel.ForecastResultsFvsM.Count) break;
                        var forecast = Model.Forecasts[i];
                        // Points are looked up for the comparator's reference rather than the
                        // series evaluation's, so this matches the measure and control lines.
                        Points points = Model.GetPointsFromDataset(mCurrentComparatorsModel.Reference, forecast.ForecastSimulationDataset);
                        // Forecasts without simulation points get no line. Their view model keeps
                        // its previous series.
                        if (points == null) continue;
                        var lineSeries = new OxyPlot.Series.LineSeries() 
                        { 
                            StrokeThickness = 1,
                            YAxisKey = "Y1",
                            LineLegendPosition = LineLegendPosition.None
                        };
                        // Colours here come straight from the comparator's FvsM result at the same
                        // index, not from the row's Evaluation as in the forecast vs control
                        // branch. Both use the same colour map.
                        switch (mCurrentComparatorsModel.ForecastResultsFvsM[i].Evaluation)
                        {
                            case ForecastEvaluationEnum.TrueNegative:
                                lineSeries.Color = OxyColors.Gray;
                                break;
                            case ForecastEvaluationEnum.TruePositive:
                                lineSeries.Color = OxyColors.Green;
                                break;
                            case ForecastEvaluationEnum.FalsePositive:
                                lineSeries.Color = OxyColors.Orange;
                                break;
                            case ForecastEvaluationEnum.FalseNegative:
                                lineSeries.Color = OxyColors.Red;
                                break;
                            case ForecastEvaluationEnum.Lag:
                                lineSeries.Color = OxyColors.Brown;
                                break;
                            default:
                                lineSeries.Color = OxyColors.LightGray;
                                break;
                        }
                        foreach (KeyValuePair<DateTime, double> p in points)
                        {
                            lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Key), Units.Instance.Convert(p.Value, par.Unit, par.CustomUnit)));
                        }
                        // Assumes ForecastViewModels[i] is the row for Model.Forecasts[i], as
                        // ResetForecastViewModels guarantees.
                        ForecastViewModels[i].OxyPlotSeries = lineSeries;
                        plotModel.Series.Add(lineSeries);
                    }
                }
            }

            // A new instance always differs from the old one, so SetProperty raises
            // PropertyChanged and the view swaps plots.
            PlotModel = plotModel;
        }

        /// <summary>
        /// Zooms to the span of the selected forecasts and hides the lines of unselected ones. It
        /// expects the first axis to be the date axis and the second to be the relative hours axis.
        /// </summary>
        private void FocusPlotOnSelectedForecast()
        {
            // Needs both the date axis and the relative hours axis. An empty plot from DisplayPlot
            // has no axes and stops here.
            if (mPlotModel == null || mPlotModel.Axes.Count < 2) return;
            // This is a direct cast. If the first axis is not a DateTimeAxis, it throws rather
            // than returning null.
            var xAxis = (DateTimeAxis)mPlotModel.Axes.First();
            if (xAxis == null) return;
            DateTime xa = DateTime.MaxValue, xb = DateTime.MinValue;
            foreach (ForecastViewModel fvm in ForecastViewModels)
            {
                if (fvm.IsSelected)
                {
                    if (xa > fvm.Forecast.DateStart) xa = fvm.Forecast.DateStart;
                    if (xb < fvm.Forecast.DateEnd) xb = fvm.Forecast.DateEnd;
                }
                // Every row with a series gets its visibility set, not just the selected ones, so
                // deselecting a forecast hides its line.
                if (fvm.OxyPlotSeries != null) fvm.OxyPlotSeries.IsVisible = fvm.IsSelected;
            }
            // When nothing is selected, the axis limits stay unchanged and only visibility is
            // updated.
            if (xa != DateTime.MaxValue)
            {
                xAxis.Minimum = DateTimeAxis.ToDouble(xa);
                xAxis.Maximum = DateTimeAxis.ToDouble(xb);
                // Same rule as DisplayPlot: span in hours plus 2. The minimum of the hours axis
                // stays 0.
                PlotModel.Axes[1].Maximum = (xb - xa).TotalHours + 2;
            }
            // Only axes and visibility change here, so the plot is redrawn without rebuilding its
            // data.
            mPlotModel.InvalidatePlot(updateData: false);
        }

        // Checks
        private bool CheckForecastIC()
        {
            // This passes when at least one forecast has initial conditions, not when every
            // forecast has them.
            if (Model.Forecasts.Any(f => f.HasForecastIC))
            {
                // Success clears the forecast message, which may also remove an earlier
                // time-offset or dataset message.
                ValidationForecastSimulation = string.Empty;
                return true;
            }

            ValidationForecastSimulation = validationMissingForecastIC;
            return false;
        }

        /// <summary>
        /// On success this leaves ValidationForecastSimulation as it was. Only a mismatch writes a
        /// message.
        /// </summary>
        private bool CheckForecastTimeOffset()
        {
            // Every forecast must share the model's UTC offset. The message lists the start dates
            // of the forecasts that differ.
            var fi = Model.Forecasts.Where(f => f.TimeOffset != Model.TimeOffset).ToList();
            if (!fi.Any()) return true;
            // hh\:mm formats the TimeSpan offset as hours and minutes. Example: an offset of 1.5
            // hours shows as 01:30.
            ValidationForecastSimulation = string.Format(validationForecastTimeOffsetNotValid, Model.TimeOffset.ToString(@"hh\:mm"), string.Join(", ",fi.Select(f=>f.DateStart.ToString(@"dd.MM.yyyy HH:mm")))); 
            return false;
        }

        /// <summary>
        /// The view models are rebuilt from Model.Forecasts in the same order. Other code relies on
        /// that index match. Clear raises a Reset, not a Remove, so
        /// OnForecastViewModelsCollectionChanged does not remove forecasts from the model here.
        /// </summary>
        private void ResetForecastViewModels()
        {
            ForecastViewModels.Clear();
            foreach (Forecast f in Model.Forecasts)
            {
                ForecastViewModels.Add(new ForecastViewModel(f));
            }
            // The collection instance is the same, but the property is re-raised anyway, so
            // bindings on ForecastViewModels refresh.
            OnPropertyChanged(() => ForecastViewModels);
        }
        #endregion Additional_methods

        /////////////////////////
        // Actions' behaviours //
        /////////////////////////

        #region Actions
        public DelegateCommand<object> LoadConfigurationCommand { get; private set; }
        /// <summary>
        /// Always true. The command does nothing unless its parameter is a ForecastConfiguration.
        /// </summary>
        private bool CanLoadConfiguration(object param)
        {
            return true;
        }
        /// <summary>
        /// The parameter comes from the view. Anything that is not a ForecastConfiguration is
        /// ignored with no message, and the rows are not rebuilt.
        /// </summary>
        private void LoadConfiguration(object param)
        {
            var c = param as ForecastConfiguration;
            if (c == null) return;
            try
            {
                // The starting notice is published with isStartingAction true, and the notice
                // after success with false.
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: true, message: string.Format("Loading configuration {0}...", c.Name)));
                Model.LoadConfiguration(c);                
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: string.Format("Configuration {0} loaded", c.Name), error:null));
            }
            catch (Exception e)
            {
                // A failure is shown in a warning box and also published with the exception, so
                // the status area reflects it.
                MessageBox.Show(e.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
            }
            // Rebuilt even after a failed load, so the view matches whatever the model now holds.
            ResetForecastViewModels();
        }
        public DelegateCommand<object> ClearConfigurationCommand { get; private set; }
        private bool CanClearConfiguration(object param)
        {
            return true;
        }
        /// <summary>
        /// The parameter decides the scope: a stored configuration to delete, or null for the
        /// working configuration.
        /// </summary>
        private void ClearConfiguration(object param)
        {
            var config = param as ForecastConfiguration;
            // With a configuration argument, only that stored configuration is deleted. With null,
            // the current working configuration is cleared and the forecast list is rebuilt.
            if (config != null)
            {
                // Checking membership first means a second delete of the same configuration is
                // reported as already deleted instead of calling Remove.
                if (Model.Configurations.Contains(config))
                {
                    Model.Configurations.Remove(config);
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: string.Format("Configuration {0} deleted", config.Name)));
                }
                else
                {
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: string.Format("Configuration {0} already deleted", config.Name)));
                }
            }
            else
            {
                Model.ClearConfiguration();
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: string.Format("Current configuration cleared")));
                ResetForecastViewModels();
            }
        }

        public DelegateCommand SaveAllConfigurationsCommand { get; private set; }
        private bool CanSaveAllConfigurations()
        {
            return true;
        }
        /// <summary>
        /// Model.SaveAllConfigurations does the work. Failures are shown and published the same way
        /// as in LoadConfiguration.
        /// </summary>
        private void SaveAllConfigurations()
        {
            try
            {
                Model.SaveAllConfigurations();
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Configuration saved"));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
            }
        }
        public DelegateCommand ImportConfigurationCommand { get; private set; }
        private bool CanImportConfiguration()
        {
            return true;
        }
        private void ImportConfiguration()
        {
            var dlg = new OpenFileDialog
            {
                AddExtension = true,
                DefaultExt = "xml",
                Filter = "Configuration file (*.xml)|*.xml|All files (*.*)|*.*",
                FilterIndex = 0,
                Title = "RS MINERVE - Import configuration"
            };

            // ShowDialog returns a nullable bool. The ?? false treats a null result like a cancel.
            if (dlg.ShowDialog() ?? false)
            {
                try
                {
                    Model.ImportConfiguration(dlg.FileName);
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Configuration imported"));
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
                }
            }
        }

        public DelegateCommand<object> ExportConfigurationCommand { get; private set; }
        private bool CanExportConfiguration(object param)
        {
            return true;
        }
        private void ExportConfiguration(object param)
        {
            // With no configuration argument, the dialog suggests the working configuration's
            // name, and null is passed on to Model.ExportConfiguration.
            var config = param as ForecastConfiguration;
            var dlg = new SaveFileDialog
            {
                AddExtension = true,
                FileName = config == null ? Model.ConfigurationName : config.Name,
                DefaultExt = "xml",
                Filter = "Configuration file (*.xml)|*.xml|All files (*.*)|*.*",
                FilterIndex = 0,
                Title = "RS MINERVE - Export configuration"
            };
            if (dlg.ShowDialog() ?? false)
            {
                try
                {
                    Model.ExportConfiguration(dlg.FileName, config);
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Configuration exported"));
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
                }
            }
        }
        public DelegateCommand ExportAllConfigurationsCommand { get; private set; }
        private bool CanExportAllConfigurations()
        {
            return true;
        }
        /// <summary>
        /// No file dialog is opened here. Where the files go is decided inside
        /// Model.ExportAllConfigurations.
        /// </summary>
        private void ExportAllConfigurations()
        {
            try
            {
                Model.ExportAllConfigurations();
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Configurations exported"));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
            }
        }

        public DelegateCommand LoadMeasureDatasetCommand { get; private set; }
        /// <summary>
        /// Enabled only while the control panel is unlocked. UpdateControlCommandsCanExecute
        /// re-queries it whenever IsControlReadOnly changes.
        /// </summary>
        private bool CanLoadMeasureDataset()
        {
            return !isControlReadOnly;
        }
        private void LoadMeasureDataset()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                Multiselect = false,
                FilterIndex = 0,
                Title = "RS - Select dataset"
            };
            // Only one file can be chosen. A cancelled dialog changes nothing.
            if (!(dlg.ShowDialog() ?? false)) return;
            // "Loaded" is published even when the dataset fails validation. The outcome shows only
            // in ValidationControl.
            ValidationControl = Model.LoadMeasureDataset(dlg.FileName) ? string.Empty : validationControlDatasetNotValid;
            eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Measure dataset loaded"));
        }

        public DelegateCommand LoadForecastDatasetsCommand { get; private set; }
        /// <summary>
        /// Always enabled, even though UpdateControlCommandsCanExecute also re-queries it.
        /// </summary>
        private bool CanLoadForecastDatasets()
        {
            return true;
        }
        private void LoadForecastDatasets()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                Multiselect = true,
                FilterIndex = 0,
                Title = "RS - Select dataset"
            };
            if (!(dlg.ShowDialog() ?? false)) return;

            eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: true, message: "Loading forecast datasets..."));
            try
            {
                // Every chosen file goes to the model in one call. An exception from any of them
                // takes the catch branch and leaves the rows as they were.
                Model.LoadForecastDatasets(dlg.FileNames);
                // The validation message is cleared only after a successful load. The view models
                // are rebuilt so they match the new forecasts.
                ValidationForecastSimulation = string.Empty;
                ResetForecastViewModels();
            }
            catch (Exception)
            {
                // The exception detail is not kept. Only the generic invalid-dataset message is
                // shown.
                ValidationForecastSimulation = validationForecastDatasetNotValid;
            }
            // This status is published on both success and failure.
            eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Forecast datasets loaded"));
        }

        public DelegateCommand LoadControlSimulationDatasetCommand { get; private set; }
        private bool CanLoadControlSimulationDataset()
        {
            return !isControlReadOnly;
        }
        private void LoadControlSimulationDataset()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                Multiselect = false,
                FilterIndex = 0,
                Title = "RS - Select dataset"
            };
            if (!(dlg.ShowDialog() ?? false)) return;
            
            try
            {
                // On success the control message is cleared even if the loaded file produced no
                // summary.
                Model.LoadControlSimulationDataset(dlg.FileName);
                ValidationControl = string.Empty;
                // A control result that was loaded counts as a finished control run. It is locked,
                // just as after a computed run.
                if (Model.ControlSimSummary != null) 
                {
                    // The action is set before the flag. If ControlAction was already Clear, its
                    // setter does nothing, and the explicit lock on the next line still applies.
                    ControlAction = SimulationAction.Clear;
                    IsControlReadOnly = true;
                }
            }
            catch (Exception e)
            {
                // The exception message itself becomes the control message, and the panel is
                // unlocked so another file can be tried.
                ValidationControl = e.Message;
                IsControlReadOnly = false;
            }
        }

        public DelegateCommand LoadForecastSimulationDatasetsCommand { get; private set; }
        private bool CanLoadForecastSimulationDatasets()
        {
            return true;
        }
        private void LoadForecastSimulationDatasets()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                Multiselect = true,
                FilterIndex = 0,
                Title = "RS - Select datasets"
            };
            if (!(dlg.ShowDialog() ?? false)) return;
            try
            {
                Model.LoadForecastSimulationDatasets(dlg.FileNames);
            }
            catch (Exception e)
            {
                // A failed load unlocks the forecast panel and leaves ForecastSimulationAction and
                // the rows untouched.
                ValidationForecastSimulation = e.Message;
                IsForecastReadOnly = false;
                return;
            }

            // If loading produced no forecasts, the load is reported invalid and the forecast
            // panel is left editable.
            if (Model.Forecasts.Any())
            {
                ValidationForecastSimulation = string.Empty;
                // An offset mismatch only sets a validation message here. The load is still
                // accepted.
                CheckForecastTimeOffset();
                // Clear marks forecast results as present. If the control is also Clear, the
                // setter unlocks analysis.
                ForecastSimulationAction = SimulationAction.Clear;
                // Set after the action, so this lock wins over the Clear branch, which unlocks
                // forecasts when the control is still Start.
                IsForecastReadOnly = true;
                ResetForecastViewModels();
            }
            else
            {
                ValidationForecastSimulation = validationForecastSimDatasetNotValid;
                IsForecastReadOnly = false;
            }
        }

        public DelegateCommand ControlCommand { get; private set; }
        private bool CanControl()
        {
            // IsComputingControl is not tested here, so the command stays enabled during its own
            // run and the same button can send Stop.
            if (Model.IsComputingForecastSimulation || Model.IsComputingForecastAnalysis) return false;
            // The control simulation needs a measure dataset path or a loaded control result. An
            // empty path with no result disables it.
            if (Model.MeasureDatasetFilePath == string.Empty && Model.ControlSimSummary == null) return false;
            return true;
        }
        private Task StartControlSimulationAsync()
        {
            // Task.Run moves the simulation off the UI thread. Any exception it throws is rethrown
            // at the await in Control.
            return Task.Run(() => Model.StartControlSimulation());
        }
        /// <summary>
        /// Start, Stop and Clear share one command. Which one runs depends on ControlAction. Stop
        /// only signals the model. The running Start call resumes after its await, then reports
        /// success and redraws.
        /// </summary>
        private async void Control()
        {
            // The message is cleared on every press, including Stop and Clear.
            ValidationControl = string.Empty;
            switch (mControlAction)
            {
                case SimulationAction.Start:
                    // A null selection and an empty one are both rejected with the same message.
                    if (Model.SelectedSeriesSelection == null || !Model.SelectedSeriesSelection.Any())
                    {
                        ValidationControl = validationSelectionNotValid;
                        return;
                    }
                    // The requested period must lie inside the measure data range, and that range
                    // must not be empty.
                    if (Model.ControlDateStart < Model.ControlMinDateStart || Model.ControlDateEnd > Model.ControlMaxDateEnd || Model.ControlMaxDateEnd <= Model.ControlMinDateStart)
                    {
                        ValidationControl = validationControlDateStartOrEndNotValid;
                        return;
                    }
                    // Every control IC file must be dated inside the simulation period, inclusive.
                    if (Model.ControlICFiles.Any(icFile => icFile.DateStart < Model.ControlDateStart || icFile.DateStart > Model.ControlDateEnd))
                    {
                        ValidationControl = validationControlDateICNotValid;
                        return;
                    }
                    // Switching to Stop before the await turns the same button into a stop request
                    // while the simulation runs.
                    ControlAction = SimulationAction.Stop;
                    UpdateActionCommandsCanExecute();
                    try
                    {
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Control simulation starts..."));
                        // The await resumes on the UI thread's synchronization context, so the
                        // status publish and the redraw after it run on the UI thread.
                        await StartControlSimulationAsync(); 
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Control simulation succeeded..."));
                        DisplayPlot();
                    }
                    catch (Exception e)
                    {
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Control simulation failed: " + e.Message, error: e));
                        // A failed run goes back to Start, which unlocks the control panel and
                        // locks forecasts through the setter.
                        ControlAction = SimulationAction.Start;
                    }
                    break;
                case SimulationAction.Stop:
                    // Stop returns at once. ControlAction stays Stop until the awaiting Start
                    // branch or OnControlStopped changes it.
                    Model.StopControlSimulation();
                    break;
                // Clearing the control also drops analysis results, because they were computed
                // from it.
                case SimulationAction.Clear:
                    Model.ClearControlSimulation();
                    ControlAction = SimulationAction.Start;
                    Model.ClearForecastAnalysis();
                    ForecastAnalysisAction = AnalysisAction.Start;
                    break;
            }
            // Runs after every branch that does not return early, so the enabled state of all
            // three stage commands matches the new action.
            UpdateActionCommandsCanExecute();
        }

        public DelegateCommand ForecastSimulationCommand { get; private set; }
        private bool CanForecastSimulation()
        {
            // As with CanControl, IsComputingForecastSimulation is not tested, so the button stays
            // usable as Stop during a forecast run.
            if (Model.IsComputingControl || Model.IsComputingForecastAnalysis) return false;
            if (Model.RSModel.ActiveProject == null) return false;
            return true;
        }
        private Task StartForecastSimulationAsync()
        {
            return Task.Run(() => Model.StartForecastSimulation());
        }
        /// <summary>
        /// The forecast simulation follows the same Start/Stop/Clear pattern as Control. It checks
        /// the selection, the forecast count, the ICs and the UTC offset before running.
        /// </summary>
        private async void ForecastSimulation()
        {
            switch (mForecastSimulationAction)
            {
                case SimulationAction.Start:
                    // This checks the model's stored references, while Control checks the live
                    // SelectedSeriesSelection.
                    if (!Model.SelectedSeriesReferences.Any())
                    {
                        ValidationForecastSimulation = validationSelectionNotValid;
                        return;
                    }
                    if (!(Model.Forecasts.Count > 0))
                    {
                        ValidationForecastSimulation = validationForecastNoForecastLoaded;
                        return;
                    }
                    // Checked in order: ICs first, then the UTC offset. Each failure writes its
                    // own message to ValidationForecastSimulation and stops the start.
                    if (!CheckForecastIC()) return;
                    if (!CheckForecastTimeOffset()) return;
                    // Stop locks both the configuration and the forecast panels while the run is
                    // in progress.
                    ForecastSimulationAction = SimulationAction.Stop;
                    UpdateActionCommandsCanExecute();
                    try
                    {
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Forecast simulation starts..."));
                        await StartForecastSimulationAsync();
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Forecast simulation succeeded"));
                    }
                    catch (Exception e)
                    {
                        eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: e.Message, error: e));
                        // The exception message goes only to the status notification.
                        // ValidationForecastSimulation is not changed.
                        ForecastSimulationAction = SimulationAction.Start;
                    }
                    break;
                case SimulationAction.Stop:
                    Model.StopForecastSimulation();
                    break;
                // Clearing forecasts also clears analysis and switches the display to forecast vs
                // measure.
                case SimulationAction.Clear:
                    Model.ClearForecastSimulation();
                    // The rows are rebuilt after clearing, so they drop any evaluation or series
                    // from the cleared run.
                    ResetForecastViewModels();
                    ForecastSimulationAction = SimulationAction.Start;
                    Model.ClearForecastAnalysis();
                    ForecastAnalysisAction = AnalysisAction.Start;
                    // The redraw triggered by this setter runs while displayForecastVsControl is
                    // still true, because that flag is cleared only on the next line.
                    DisplayForecastVsMeasure = true;
                    // This sets the field directly, so no PropertyChanged is raised for the
                    // forecast vs control option.
                    displayForecastVsControl = false;
                    // Assigning false stores the value and triggers no refresh.
                    DisplayControlVsMeasure = false;
                    break;
            }
            UpdateActionCommandsCanExecute();
        }

        public DelegateCommand ForecastAnalysisCommand { get; private set; }
        private bool CanForecastAnalysis()
        {
            // Analysis needs both the control and the forecast simulation to have results, which
            // is the Clear state for each. It also needs at least one analysis period.
            if (mForecastSimulationAction != SimulationAction.Clear || mControlAction != SimulationAction.Clear) return false;
            // A running analysis disables a second start.
            if (Model.IsComputingForecastAnalysis) return false;
            // In MobileFrame mode a zero time frame leaves no window to evaluate, so analysis
            // stays disabled until CustomTimeFrame is set.
            if (Model.EvaluationMethod == ForecastAnalysisModel.MethodEnum.MobileFrame && Model.TimeFrame == 0) return false;
            // An empty AnalysisPeriods list also disables the command. The period lengths are
            // checked only when the analysis starts.
            if (!Model.AnalysisPeriods.Any()) return false;
            return true;
        }
        private Task StartForecastAnalysisAsync()
        {
            // Runs on the thread pool. Exceptions come back at the await in ForecastAnalysis.
            return Task.Run(() => Model.StartForecastAnalysis());
        }
        /// <summary>
        /// Runs or clears the analysis depending on ForecastAnalysisAction. If the analysis task
        /// throws, the exception escapes this async void method. In that case the action stays
        /// Start and the plot is not refreshed. Both validation failures also return before the
        /// plot refresh and the final command refresh.
        /// </summary>
        private async void ForecastAnalysis()
        {
            // Re-queried before the work starts, so the computing flags are reflected as early as
            // possible.
            UpdateActionCommandsCanExecute();
            switch (mForecastAnalysisAction)
            {
                case AnalysisAction.Start:
                    // Each analysis period must be at least one recording step long. Example: with
                    // dtSave of 3600 seconds, a 30-minute period is rejected, and a 60-minute
                    // period passes.
                    if (Model.AnalysisPeriods.Any(period => period.EndTime - period.StartTime < Model.RSModel.ActiveProject.Solver.dtSave))
                    {
                        ValidationForecastAnalysis = validationAnalysisPeriodNotValid;
                        return;
                    }
                    if (!Model.SelectedSeriesReferences.Any())
                    {
                        ValidationForecastAnalysis = validationSelectionNotValid;
                        return;
                    }
                    // The analysis message is cleared only after both checks pass.
                    ValidationForecastAnalysis = string.Empty;
                    await StartForecastAnalysisAsync();
                    eventAggregator.GetEvent<StatusNotificationEventArgs>().Publish(new StatusNotification(isStartingAction: false, message: "Forecast analysis succeeded"));
                    // Clear locks the analysis panel through the setter, so periods cannot be
                    // edited while results are shown.
                    ForecastAnalysisAction = AnalysisAction.Clear;
                    break;
                case AnalysisAction.Clear:
                    // Every row is reset to NotEvaluated. That value has no case in DisplayPlot's
                    // colour switch, so those lines draw light gray.
                    Model.ClearForecastAnalysis();
                    foreach (ForecastViewModel fvm in ForecastViewModels)
                    {
                        fvm.Evaluation = ForecastEvaluationEnum.NotEvaluated;
                    }
                    ForecastAnalysisAction = AnalysisAction.Start;
                    break;
            }
            // After either branch the rows take the current evaluation and the plot is rebuilt, so
            // colours match the new results.
            UpdateForecastViewModels();
            DisplayPlot();
            UpdateActionCommandsCanExecute();
        }

        public DelegateCommand AddForecastICFilesCommand { get; private set; }
        private bool CanAddForecastICFiles()
        {
            // Enabled only while the forecast panel is unlocked. UpdateForecastCommandsCanExecute
            // re-queries it.
            return !isForecastReadOnly;
        }
        private void AddForecastICFiles()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "txt",
                Filter = "IC file (*.txt)|*.txt|All Files (*.*)|*.*",
                Multiselect = true,
                FilterIndex = 0,
                Title = "RS - Select txt file"
            };
            if (!(dlg.ShowDialog() ?? false)) return;
            // Recomputes the forecast message so it reflects whether any forecast now has ICs.
            Model.AddForecastICFiles(dlg.FileNames);
            CheckForecastIC();
        }

        public DelegateCommand AddForecastICFilesFromFullControlSimDatasetCommand { get; private set; }
        private bool CanAddForecastICFilesFromFullControlSimDataset()
        {
            return !isForecastReadOnly;
        }
        private void AddForecastICFilesFromFullControlSimDataset()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                Multiselect = false,
                FilterIndex = 0,
                Title = "RS - Select dataset"
            };
            if (!(dlg.ShowDialog() ?? false)) return;
            // The model reports by its return value whether ICs could be produced from the chosen
            // control simulation dataset.
            if (Model.AddForecastICFilesFromFullControlSimDataset(dlg.FileName))
            {
                CheckForecastIC();
            }
            else
            {
                ValidationForecastSimulation = validationFullControlSimNotValid;
            }
        }

        public DelegateCommand AddControlICFileCommand { get; private set; }
        private bool CanAddControlICFile()
        {
            // Tied to the control lock, like the other control-panel commands.
            return !isControlReadOnly;
        }
        private void AddControlICFile()
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = "txt",
                Filter = "IC file (*.txt)|*.txt|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "RS - Select txt file",
                Multiselect = true
            };
            if (!(dlg.ShowDialog() ?? false)) return;
            // The IC file dates are not checked here. Control checks them against the simulation
            // period when it starts.
            Model.AddControlICFiles(dlg.FileNames);
        }

        public DelegateCommand RefreshPlotCommand { get; private set; }
        private bool CanRefreshPlot()
        {
            return true;
        }
        private void RefreshPlot()
        {
            // Rebuilds the whole plot from the current mode and results.
            DisplayPlot();
        }

        public DelegateCommand FocusPlotCommand { get; private set; }
        private bool CanFocusPlot()
        {
            return true;
        }
        private void FocusPlot()
        {
            // Only axes and visibility change. The plot data is not rebuilt.
            FocusPlotOnSelectedForecast();
        }

        public DelegateCommand ImportSimulationsCommand { get; private set; }
        private bool CanImportSimulations()
        {
            // Importing is allowed only while neither simulation has results. Exporting needs at
            // least one of them.
            return ControlAction != SimulationAction.Clear && ForecastSimulationAction != SimulationAction.Clear;
        }
        private void ImportSimulations()
        {
            Model.ImportSimulations();
        }
        public DelegateCommand ExportSimulationsCommand { get; private set; }
        private bool CanExportSimulations()
        {
            // Enabled as soon as either simulation has results, meaning its action is Clear.
            return ControlAction == SimulationAction.Clear || ForecastSimulationAction == SimulationAction.Clear;
        }
        private void ExportSimulations()
        {
            Model.ExportSimulations();
        }
        #endregion Actions

        #region UpdateCommands
        /// <summary>
        /// Re-queries every command whose CanExecute reads isControlReadOnly, plus
        /// LoadForecastDatasetsCommand.
        /// </summary>
        private void UpdateControlCommandsCanExecute()
        {
            LoadMeasureDatasetCommand.RaiseCanExecuteChanged();
            LoadForecastDatasetsCommand.RaiseCanExecuteChanged();
            LoadControlSimulationDatasetCommand.RaiseCanExecuteChanged();
            AddControlICFileCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Re-queries the two commands that read isForecastReadOnly.
        /// </summary>
        private void UpdateForecastCommandsCanExecute()
        {
            AddForecastICFilesFromFullControlSimDatasetCommand.RaiseCanExecuteChanged();
            AddForecastICFilesCommand.RaiseCanExecuteChanged();
        }
        private void UpdateAnalysisCommandsCanExecute()
        {
        }
        /// <summary>
        /// The three stage commands, whose CanExecute depends on the model's computing flags and on
        /// the action states.
        /// </summary>
        private void UpdateActionCommandsCanExecute()
        {
            ControlCommand.RaiseCanExecuteChanged();
            ForecastSimulationCommand.RaiseCanExecuteChanged();
            ForecastAnalysisCommand.RaiseCanExecuteChanged();
        }
        #endregion UpdateCommands
        // Others
        private void CheckSelectedSeriesReferences()
        {
            // Compares the model's stored references with the selection's current content. This
            // detects a deleted, changed or renamed selection.
            SeriesSelection selection = Model.SelectedSeriesSelection;
            // A non-empty stored list with a missing selection means the selection was deleted.
            if (Model.SelectedSeriesReferences.Any() && selection == null)
            {
                // The stored name is used because the selection itself no longer exists.
                ValidationForecastSimulation = string.Format(validationSelectionDoesNotExist, Model.SelectedSeriesName);
                ValidationForecastAnalysis = string.Format(validationSelectionDoesNotExist, Model.SelectedSeriesName);
            }
            else
            {
                // With no selection and no stored references there is nothing to compare.
                if (selection == null) return;
                // This branch dereferences selection. It runs only when a selection exists.
                List<SeriesReference> addedSeriesReferences = selection.Where(seriesReference => !Model.SelectedSeriesReferences.Contains(seriesReference)).ToList();
                // The references are compared in both directions. One that was added or removed
                // counts as a content change, and this takes priority over a rename.
                List<SeriesReference> removedSeriesReferences = Model.SelectedSeriesReferences.Where(seriesReference => !selection.Contains(seriesReference)).ToList();
                // The non-short-circuit OR evaluates both lists. The result is the same as with
                // ||.
                if (addedSeriesReferences.Any() | removedSeriesReferences.Any()) 
                {
                    ValidationForecastSimulation = string.Format(validationSelectionChanged, Model.SelectedSeriesName);
                    ValidationForecastAnalysis = string.Format(validationSelectionChanged, Model.SelectedSeriesName);
                }
                else if (selection.Name != Model.SelectedSeriesName)
                {
                    // The old stored name fills {0} and the selection's current name fills {1}.
                    ValidationForecastSimulation = string.Format(validationSelectionRenamed, Model.SelectedSeriesName, selection.Name);
                    ValidationForecastAnalysis = string.Format(validationSelectionRenamed, Model.SelectedSeriesName, selection.Name);
                }
                else
                {
                    // Same content and same name: both messages are cleared.
                    ValidationForecastSimulation = string.Empty;
                    ValidationForecastAnalysis = string.Empty;
                }
            }
        }

        /// <summary>
        /// Start means idle with no results, Stop means a run is in progress, and Clear means
        /// results exist. The single stage button acts on this value.
        /// </summary>
        [TypeConverter(typeof(EnumDescriptionConverter))]
        public enum SimulationAction
        {
            [Description("Start simulation")]
            Start,
            [Description("Stop simulation")]
            Stop,
            [Description("Clear simulation results")]
            Clear
        }
        /// <summary>
        /// There is no Stop state, so a running analysis cannot be stopped through this command.
        /// </summary>
        public enum AnalysisAction 
        {
            [Description("Start analysis")]
            Start,
            [Description("Clear analysis results")]
            Clear
        }
        /// <summary>
        /// Backing fields for the three stage states. All begin at Start, meaning nothing has run
        /// yet.
        /// </summary>
        private SimulationAction mControlAction = SimulationAction.Start;
        private SimulationAction mForecastSimulationAction = SimulationAction.Start;
        private AnalysisAction mForecastAnalysisAction = AnalysisAction.Start;

        /// <summary>
        /// Setting ControlAction changes which panels are editable. Clear locks the control panel.
        /// It also unlocks forecasts if they have not started, or unlocks analysis if forecasts are
        /// done. Start unlocks control and locks forecasts. Stop locks control and config while
        /// running.
        /// </summary>
        public SimulationAction ControlAction
        {
            get { return mControlAction; }
            set
            {
                // Panel locks change only on a real transition. Assigning the current value does
                // nothing.
                if (SetProperty(ref mControlAction, value))
                {
                    switch (mControlAction)
                    {
                        case SimulationAction.Clear:
                            // Unlocking depends on the other action's current value, so the order
                            // in which the two actions are set matters.
                            if (mForecastSimulationAction == SimulationAction.Start) IsForecastReadOnly = false;
                            if (mForecastSimulationAction == SimulationAction.Clear) IsAnalysisReadOnly = false;
                            IsControlReadOnly = true;
                            break;
                        case SimulationAction.Start:
                            IsControlReadOnly = false;
                            IsForecastReadOnly = true;
                            // The configuration panel unlocks only when both simulations are idle.
                            if (mForecastSimulationAction == SimulationAction.Start) IsConfigReadOnly = false;
                            break;
                        case SimulationAction.Stop:
                            IsControlReadOnly = true;
                            IsConfigReadOnly = true;
                            break;
                    }
                    OnPropertyChanged(() => ControlAction);
                    // Import and export depend on both simulation actions, so both are re-queried
                    // on every change.
                    ImportSimulationsCommand.RaiseCanExecuteChanged();
                    ExportSimulationsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The forecast state works like ControlAction. Clear unlocks analysis only if the control
        /// is also Clear. Start unlocks forecasts, and unlocks config if the control is idle too.
        /// </summary>
        public SimulationAction ForecastSimulationAction
        {
            get { return mForecastSimulationAction; }
            set
            {
                if (SetProperty(ref mForecastSimulationAction, value))
                {
                    switch (mForecastSimulationAction)
                    {
                        case SimulationAction.Clear:
                            // While the control is still Start, forecast results keep the forecast
                            // panel open. ICs can then come from a later control run.
                            if (mControlAction == SimulationAction.Start) IsForecastReadOnly = false;
                            if (mControlAction == SimulationAction.Clear) IsAnalysisReadOnly = false;
                            break;
                        case SimulationAction.Start:
                            IsForecastReadOnly = false;
                            if (mControlAction == SimulationAction.Start) IsConfigReadOnly = false;
                            break;
                        case SimulationAction.Stop:
                            // Stop locks the configuration and forecast panels during the run.
                            // Control panel access is left unchanged.
                            IsConfigReadOnly = true;
                            IsForecastReadOnly = true;
                            break;
                    }
                    OnPropertyChanged(() => ForecastSimulationAction);
                    ImportSimulationsCommand.RaiseCanExecuteChanged();
                    ExportSimulationsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public AnalysisAction ForecastAnalysisAction
        {
            get { return mForecastAnalysisAction; }
            set
            {
                // Unlike the two simulation setters, this one refreshes no commands.
                if (SetProperty(ref mForecastAnalysisAction, value))
                {
                    switch (mForecastAnalysisAction)
                    {
                        case AnalysisAction.Clear:
                            IsAnalysisReadOnly = true;
                            break;
                        case AnalysisAction.Start:
                            // Analysis becomes editable again only if both simulations have
                            // results.
                            IsAnalysisReadOnly = mControlAction != SimulationAction.Clear || mForecastSimulationAction != SimulationAction.Clear;
                            // The configuration opens only when the control and the forecasts are
                            // both idle.
                            if (mControlAction == SimulationAction.Start && mForecastSimulationAction == SimulationAction.Start) IsConfigReadOnly = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The comparator evaluation used by the two measure modes. Its setter always refreshes the
        /// rows and redraws the plot, even if the same value is assigned.
        /// </summary>
        private ForecastComparatorEvaluation mCurrentComparatorsModel;
        public ForecastComparatorEvaluation CurrentComparatorsModel
        {
            get { return mCurrentComparatorsModel; }
            set
            {
                SetProperty(ref mCurrentComparatorsModel, value);
                UpdateForecastViewModels();
                DisplayPlot();
            }
        }

        /// <summary>
        /// DisplayPlot replaces this object, while FocusPlotOnSelectedForecast changes its axes and
        /// series in place and invalidates it.
        /// </summary>
        private PlotModel mPlotModel;
        public PlotModel PlotModel
        {
            get { return mPlotModel; }
            set { SetProperty(ref mPlotModel, value); }
        }
    }
}
