/*
 * Drives the stochastic simulation screen. It wraps the injected RSModel in a StochasticModel and
 * exposes commands that save, import and export configurations, parameters and results, and that
 * start or stop the simulation runs. When the selected configuration changes, its events are wired
 * once, the parameter and initial-condition view-models are rebuilt and the plot is redrawn. Each
 * new iteration and each stop also lead to a redraw. DisplayPlot builds a new OxyPlot model from
 * the visible series: six statistic lines per series when the statistics match the visible count,
 * plus the raw series while a run computes or before any result exists. The stopping flag and the
 * button caption are shared by the solve command, the shutdown handler and the stop handler, which
 * resets them and publishes the unlock through the event aggregator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.StochasticSimulation.Models;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.StochasticSimulation;

namespace RSMinerve.Modules.Expert.StochasticSimulation.ViewModels
{

    /// <summary>
    /// View-model of the StochasticSimulationView
    /// </summary>
    [Export(typeof(StochasticSimulationViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class StochasticSimulationViewModel : BindableBase
    {
        #region Commands

       
        /// <summary>
        /// The command backing fields stay null until their property getter first runs. The getter
        /// then creates a RelayCommand and caches it here, so every later binding reuses the same
        /// instance.
        /// </summary>
        private ICommand mSaveAllStochasticSimulationCommand;
        private ICommand mImportStochasticConfigCommand;
        private ICommand mExportStochasticConfigCommand;
        private ICommand mExportAllStochasticConfigCommand;
        private ICommand mImportParametersCommand;
        private ICommand mExportParametersCommand;
        private ICommand mExportResultsCommand;
        private ICommand mStochasticSolveCommand;
        
        private ICommand mRefreshSelectionPlotCommand;
        #endregion
        /// <summary>
        /// Injected aggregator used for status-bar notifications and for LockEvent, which is
        /// published as true when a run starts and as false when it ends. It is never null after
        /// construction, because the constructor throws otherwise.
        /// </summary>
        private readonly IEventAggregator aggregatorEvent;
        /// <summary>
        /// Set to true when the user confirms a stop, and cleared only by
        /// OnStochasticSimulationStopped. While it is set, CanStochasticSolve is false,
        /// StochasticSolve ignores clicks and OnShutdown no longer asks the user anything.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Plot currently bound to the view. DisplayPlot replaces it with a newly built model on
        /// each redraw, or sets it to null when there is nothing to draw.
        /// </summary>
        private OxyPlot.PlotModel selectionPlotModel;
        /// <summary>
        /// OxyPlot tracker format for line series: {0} is the series title, {1} and {2} the x-axis
        /// title and the date, shown as day.month.year hours:minutes:seconds, and {3} and {4} the
        /// y-axis title and the value, shown with at most three decimals.
        /// </summary>
        private const string trackerFormat = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}";
        /// <summary>
        /// Caption of the start/stop button. StochasticSolve and OnStochasticSimulationStopped
        /// cycle it through Start, Stop and a waiting message.
        /// </summary>
        private string textButton = "Start";

        /// <summary>
        ///     Initializes a new instance of the <see cref="StochasticSimulationViewModel" /> class.
        ///     Use the Import notation to automatically inject the right parameters
        /// </summary>
        [ImportingConstructor]
        public StochasticSimulationViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            // Checked first because the model is wrapped straight away on the next statement; the
            // aggregator is checked inline further down.
            if (rsmodel == null)
            {
                throw new ArgumentNullException("rsmodel");
            }

            // All command guards read the project back through StochasticModel.RSModel, so this
            // wrapper is the only path to the injected model after construction.
            StochasticModel = new StochasticModel(rsmodel);         

            aggregatorEvent = eventAggregator ?? throw new ArgumentNullException("eventAggregator");
            // Every LockEvent published by this class, true at start and false at stop, is also
            // delivered to OnLockChanged here.
            aggregatorEvent.GetEvent<LockEvent>().Subscribe(OnLockChanged);
            ShutdownCommand = new DelegateCommand<CancelEventArgs>(OnShutdown, OnCanShutDown);
            // Registering in the host's composite shutdown command lets OnShutdown veto
            // application exit while a run is active.
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);
            // A failed validation ends a run attempt in the same way as a stop. The same handler
            // therefore restores the button, clears stopping and publishes the unlock.
            StochasticModel.ValidationFailedEvent += OnStochasticSimulationStopped;

            // Initilization of commands for the current stochastic simulation computing.
            CreateHandlersConfiguration(this, EventArgs.Empty);
            // The handlers for the configuration that is already selected are attached just before
            // these subscriptions. After that, each selection change runs, in subscription order,
            // the one-time handler attachment, a redraw, and a rebuild of the parameter and
            // initial-condition lists.
            StochasticModel.SelectedConfigurationChanged += CreateHandlersConfiguration;
            StochasticModel.SelectedConfigurationChanged += UpdatePlots;
            StochasticModel.SelectedConfigurationChanged += StochasticParametersICsChanged;

            // The handler is called once right away, with a null old project and the current
            // active project. The model and the plot are thus synchronised with a project that was
            // already open before this view-model was built.
            rsmodel.ActiveProjectChanged += ActiveProjectChanged;
            ActiveProjectChanged(new object(), new ActiveProjectChangedEventArgs(null, rsmodel.ActiveProject));
        }       

       
        /// <summary>
        ///  Command for creation handlers for current configuration on the call of selection changed action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateHandlersConfiguration(object sender, System.EventArgs e)
        {
            // With no selection nothing is wired. IsHandler marks a configuration whose events are
            // already attached; without it, reselecting the same configuration would subscribe
            // again, and each iteration or stop would then redraw several times. This class does
            // not detach the handlers when another configuration is selected, and the redraw
            // always works on the currently selected one.
            if (StochasticModel.SelectedConfiguration != null)
            {
                if (!StochasticModel.SelectedConfiguration.IsHandler)
                {
                    StochasticModel.SelectedConfiguration.StochasticSimulationStopped += OnStochasticSimulationStopped;
                    // Each NewStochasticIteration redraws the plot, which is how the curves grow
                    // while a run is in progress.
                    StochasticModel.SelectedConfiguration.NewStochasticIteration += this.UpdatePlots;
                    StochasticModel.SelectedConfiguration.StochasticParametersICsChanged += StochasticParametersICsChanged;
                    StochasticModel.SelectedConfiguration.IsHandler = true;
                }
            }
        }


        #region Properties

        /// <summary>
        ///     Gets the StochasticModel.
        /// </summary>
        public StochasticModel StochasticModel { get; private set; }

        /// <summary>
        ///     Gets/sets the text of the start/stop button.
        /// </summary>
        public string TextCalibrator
        {
            get { return textButton; }
            // SetProperty raises a change notification only when the caption actually differs.
            set { SetProperty(ref textButton, value); }
        }    

        /// <summary>
        ///     Gets the selected plot.
        ///     Useful for drawing the different series in a single plot.
        /// </summary>
        public OxyPlot.PlotModel SelectionPlotModel
        {
            get => selectionPlotModel;
            set
            {
                // Bound by the view; assigning null empties the chart area.
                SetProperty(ref selectionPlotModel, value);
            }
        }


        /// <summary>
        /// Built as a whole new collection by LoadStochasticParametersAndICs rather than edited in
        /// place, so the view gets one property change per reload.
        /// </summary>
        private ObservableCollection<StochasticParameterViewModel> parameterViewModels;
        public ObservableCollection<StochasticParameterViewModel> ParameterViewModels
        {
            get
            {
                return parameterViewModels;
            }
            private set
            {
                SetProperty(ref parameterViewModels, value);
            }
        }

        /// <summary>
        /// Initial-condition entries. They reuse StochasticParameterViewModel because StochasticIC
        /// holds StochasticParameter items.
        /// </summary>
        private ObservableCollection<StochasticParameterViewModel> icViewModels;
        public ObservableCollection<StochasticParameterViewModel> ICViewModels
        {
            get
            {
                return icViewModels;
            }
            private set
            {
                SetProperty(ref icViewModels, value);
            }
        }

        #endregion
        #region Commands Implementation

        /// <summary>
        /// Method allows to save modification of the Stochastic Simulation.
        /// It corresponds to all it Stochastic Simulations in the solver.
        /// </summary>
        public ICommand SaveAllStochasticSimulationCommand
        {
            get
            {
                return mSaveAllStochasticSimulationCommand ?? (mSaveAllStochasticSimulationCommand = new RelayCommand(param => this.SaveAllStochasticSimulation(), param => this.CanSaveAllStochasticSimulation));
            }
        }
        /// <summary>
        /// Always true, so saving is offered even when no project is open.
        /// </summary>
        private bool CanSaveAllStochasticSimulation
        {
            get
            {
                return true;

            }
        }
        private void SaveAllStochasticSimulation()
        {
            StochasticModel.SaveAllStochastic();
        }

        /// <summary>
        /// Method allow to import a Stochastic Simulation configuration from an external file.
        /// </summary>
        public ICommand ImportStochasticConfigCommand
        {
            get
            {
                return mImportStochasticConfigCommand ?? (mImportStochasticConfigCommand = new RelayCommand(param => this.ImportStochasticConfig(), param => this.CanImportStochasticConfig));
            }
        }
        private bool CanImportStochasticConfig
        {
            get
            {
                return true;

            }
        }
        private void ImportStochasticConfig()
        {
            // After the import, the selected configuration recomputes its RS model time steps
            // through UpdateRSModelDTs. With no selection, the import stands without that step.
            StochasticModel.ImportStochasticSimulation();
            if (StochasticModel.SelectedConfiguration != null)
                StochasticModel.SelectedConfiguration.UpdateRSModelDTs();

        }

        /// <summary>
        /// Method allows to export the current stochastic configuration (selected in the WPF tab).
        /// </summary>
        public ICommand ExportStochasticConfigCommand
        {
            get
            {
                return mExportStochasticConfigCommand ?? (mExportStochasticConfigCommand = new RelayCommand(param => this.ExportStochasticConfig(), param => this.CanExportStochasticConfig));
            }
        }
        private bool CanExportStochasticConfig
        {
            get
            {
                // Always true, so the command stays enabled even when nothing is selected; what
                // happens in that case is left to StochasticModel.
                return true;
               
            }
        }
        private void ExportStochasticConfig()
        {
            StochasticModel.ExportStochasticSimulation();
        }

        /// <summary>
        /// Method allow to export all stochastic simulations associated to the solver.
        /// </summary>
        public ICommand ExportAllStochasticConfigCommand
        {
            get
            {
                return mExportAllStochasticConfigCommand ?? (mExportAllStochasticConfigCommand = new RelayCommand(param => this.ExportAllStochasticConfig(), param => this.CanExportAllStochasticConfig));
            }
        }
        private bool CanExportAllStochasticConfig
        {
            get
            {
                // Export-all and both parameter commands are enabled only while a project is open,
                // since their actions read ActiveProject and its Model directly.
                return StochasticModel.RSModel.ActiveProject != null;

            }
        }
        private void ExportAllStochasticConfig()
        {
            StochasticModel.ExportAllStochasticSimulation();
        }

        /// <summary>
        /// Method allows to export the parameters in text or Excel format. The user could chose the name of the output.
        /// </summary>
        public ICommand ExportParametersCommand
        {
            get
            {
                return mExportParametersCommand ?? (mExportParametersCommand = new RelayCommand(param => this.ExportParameters(), param => this.CanExportParameters));
            }
        }
        private bool CanExportParameters
        {
            get
            {
                return StochasticModel.RSModel.ActiveProject != null;

            }
        }
        private void ExportParameters()
        {
            // The proposed name is the model description passed through RSApplication.CleanUpPath
            // with _PAR appended. For example, a description Basin that the cleanup leaves
            // unchanged gives Basin_PAR. The format follows the chosen filter, text or Excel.
            var saveFileDialog1 = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "xlsx",
                Filter = "Text file (*.txt)|*.txt|Excel file (*.xlsx)|*.xlsx",
                FilterIndex = 0,
                Title = "RS MINERVE - Export parameters",
                FileName = RSApplication.CleanUpPath(StochasticModel.RSModel.ActiveProject.Model.Description) + "_PAR"
            };
            var result = saveFileDialog1.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true, meaning the user
            // confirmed a file, proceeds; cancelling or closing skips the export.
            if (result == true)
            {
                try
                {
                    StochasticModel.RSModel.ExportParameters(StochasticModel.RSModel.ActiveProject.Model, saveFileDialog1.FileName);
                }
                catch (Exception ex)
                {
                    // The error text goes to the status bar and the exception is then rethrown
                    // unchanged, so callers further up still see the failure.
                    aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format(ex.Message), false));
                    throw;
                }
            }
        }

        /// <summary>
        /// Method allows to import the parameters in simulations from a text or Excel file.
        /// </summary>
        public ICommand ImportParametersCommand
        {
            get
            {
                return mImportParametersCommand ?? (mImportParametersCommand = new RelayCommand(param => this.ImportParameters(), param => this.CanImportParameters));
            }
        }
        private bool CanImportParameters
        {
            get
            {
                return StochasticModel.RSModel.ActiveProject != null;

            }
        }
        private void ImportParameters()
        {
            // Offers the same text and Excel filters as the export, so a file written by
            // ExportParameters can be chosen here.
            var saveFileDialog1 = new OpenFileDialog
            {
                AddExtension = true,
                DefaultExt = "dbx",
                Filter = "Text file (*.txt)|*.txt|Excel file (*.xlsx)|*.xlsx",
                FilterIndex = 0,
                Title = "RS MINERVE - Import parameters"
            };
            var result = saveFileDialog1.ShowDialog();
            if (result == true)
            {
                try
                {
                    // The import goes through the static RSModel.ImportParameters, with the active
                    // project's model as the target.
                    RSModel.ImportParameters(StochasticModel.RSModel.ActiveProject.Model, saveFileDialog1.FileName);
                }
                catch (Exception ex)
                {
                    aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format(ex.Message), false));

                    throw;
                }
            }
        }

        /// <summary>
        /// Method allows to export the result of a stochastic simulation in CSV format.
        /// </summary>
        public ICommand ExportResultsCommand
        {
            get
            {
                return mExportResultsCommand ?? (mExportResultsCommand = new RelayCommand(param => this.ExportResults(), param => this.CanExportResults));
            }
        }
        private bool CanExportResults
        {
            get
            {
                // Results can be exported only when a configuration is selected, it is not
                // computing, and its StringProcess is non-empty. DisplayPlot uses the same
                // empty-StringProcess test to decide that no result exists yet.
                return StochasticModel.SelectedConfiguration != null && !StochasticModel.SelectedConfiguration.IsComputing && !string.IsNullOrEmpty(StochasticModel.SelectedConfiguration.StringProcess);

            }
        }
        private void ExportResults()
        {
            // The dialog opens in the folder that holds the active project file.
            var outputFile = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".txt",
                Filter = "RS Stochastic Results (*.csv)|*.csv|All Files (*.*)|*.*",
                FilterIndex = 0,
                InitialDirectory = Path.GetDirectoryName(StochasticModel.RSModel.ActiveProject.FileName),
                Title = "Export Stochastic Results"
            };
            // A cancelled dialog maps to an empty name, which the next test turns into no export.
            var fileName = outputFile.ShowDialog() == true ? outputFile.FileName : "";
            if (!fileName.Equals(string.Empty))
                StochasticModel.SelectedConfiguration.ExportResults(fileName);
        }

        /// <summary>
        ///     Launch or stop stochastic simulations.
        /// </summary>
        public ICommand StochasticSolveCommand
        {
            get
            {
                return mStochasticSolveCommand ?? (mStochasticSolveCommand = new RelayCommand(param => this.StochasticSolve(), param => this.CanStochasticSolve));
            }
        }
        private bool CanStochasticSolve
        {
            get
            {
                // Disabled while a stop is pending, with no project open, or with no configuration
                // selected. The same command both starts and stops a run, so it stays enabled
                // during a run.
                return !stopping && StochasticModel.RSModel.ActiveProject != null && StochasticModel.SelectedConfiguration != null;
            }
        }
        /// <summary>
        /// Acts as a toggle. If the selected configuration is computing, the user is asked to
        /// confirm a stop; otherwise a run starts. The caption, the lock and the stopping flag set
        /// here are reset by OnStochasticSimulationStopped, not after the await.
        /// </summary>
        private async void StochasticSolve()
        {
            if (!stopping)
            {
                if (StochasticModel.SelectedConfiguration.IsComputing)
                {
                    // The default answer is No, so pressing Enter leaves the run going.
                    if (MessageBox.Show("Do you want to stop the Stochastic Simulations?", "Expert: Stochastic Simulation", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        // The waiting caption stays until the stop event arrives and
                        // OnStochasticSimulationStopped restores Start.
                        TextCalibrator = "Wait a moment, please...";                        
                        aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Stopping simulation/s. Please, wait a moment."), false));
                        // Setting stopping first blocks further clicks. StopSimulations then
                        // requests the model to end the runs.
                        stopping = true;
                        StochasticModel.StopSimulations = true;
                    }
                }
                else
                {
                    // The caption switches to Stop before the run begins, so the same button can
                    // interrupt it.
                    TextCalibrator = "Stop";                    
                    // The true lock is published before the run; the false lock is published only
                    // by OnStochasticSimulationStopped.
                    aggregatorEvent.GetEvent<LockEvent>().Publish(true);
                    StochasticModel.StopSimulations = false;
                    // Progress<T> captures the current synchronization context when it is created,
                    // so ReportProgress runs on the UI thread even if the run reports from a
                    // worker thread.
                    var progressIndicator = new Progress<string>(ReportProgress);
                    // Nothing follows the await, so ConfigureAwait(false) changes no UI code. The
                    // end of a run is handled through the stop event.
                    await StochasticModel.StochasticAsync(progressIndicator).ConfigureAwait(false);
                }
            }
        }

      

        /// <summary>
        ///     Refresh the displayed selection plot (selected series).
        /// </summary>
        public ICommand RefreshSelectionPlotCommand
        {
            get
            {

                return mRefreshSelectionPlotCommand ?? (mRefreshSelectionPlotCommand = new RelayCommand(param => this.RefreshSelectionPlot(), param => this.CanRefreshSelectionPlot));
            }
        }

        private bool CanRefreshSelectionPlot
        {
            get
            {
                return true;
            }
        }

        private void RefreshSelectionPlot()
        {
            // Without a selected configuration the command does nothing and leaves the current
            // plot in place.
            if (StochasticModel.SelectedConfiguration != null)
            {
                DisplayPlot();
            }
        }

       

        #endregion

        #region Handled events

        /// <summary>
        ///     quit action from ribbon button
        /// </summary>
        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }

        private bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        /// <summary>
        /// Shutdown goes ahead untouched when a stop is already pending or nothing is computing.
        /// During a run, Yes requests a stop and lets shutdown continue. No, Cancel (the default)
        /// or closing the box sets args.Cancel and keeps the application open.
        /// </summary>
        private void OnShutdown(CancelEventArgs args)
        {
            // Cancel out of any active simulations.
            if (!stopping)
            {
                if (StochasticModel.SelectedConfiguration != null && StochasticModel.SelectedConfiguration.IsComputing)
                {
                    MessageBoxResult result = MessageBox.Show("Do you want to stop Stochastic Simulations?", "Stochastic Simulation", MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.Cancel);
                    if (result == MessageBoxResult.Yes)
                    {
                        stopping = true;
                        // The stop is only requested here; shutdown does not wait for the runs to
                        // end.
                        StochasticModel.StopSimulations = true;
                    }
                    else
                        args.Cancel = true;
                }
            }
        }

        #endregion

        /// <summary>
        ///     Refresh the notifications with new message from the stochastic simulation.
        /// </summary>
        /// <param name="calibrationMessage"> Message from the stochastic simulation</param>
        private void ReportProgress(string calibrationMessage)
        {
            // Each message from the simulation or from a parameter view-model is published
            // unchanged as a status notification.
            aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(calibrationMessage, false));
        }       


        
        /// <summary>
        /// Replaces both lists with view-models for the selected configuration. With no selection
        /// it returns early, and the previous lists stay bound. Every view-model receives the same
        /// progress reporter, so its messages reach the status bar through ReportProgress.
        /// </summary>
        private void LoadStochasticParametersAndICs()
        {
            if (StochasticModel.SelectedConfiguration == null)
                return;
            var progressIndicator = new Progress<string>(ReportProgress);           
            ObservableCollection<StochasticParameterViewModel> parameters = new ObservableCollection<StochasticParameterViewModel>();
            foreach (StochasticParameter Pr in StochasticModel.SelectedConfiguration.StochasticParameters)
            {
                parameters.Add(new StochasticParameterViewModel(Pr, progressIndicator));
            }
            ObservableCollection<StochasticParameterViewModel> ics = new ObservableCollection<StochasticParameterViewModel>();
            foreach (StochasticParameter IC in StochasticModel.SelectedConfiguration.StochasticIC)
                {                  
                    ics.Add(new StochasticParameterViewModel(IC,progressIndicator));
                 }
            // Assigned only after both collections are complete, so the view never sees a
            // half-filled list.
            ParameterViewModels = parameters;
            ICViewModels = ics;
        }

        /// <summary>
        /// Serves both selection changes and the configuration's own StochasticParametersICsChanged
        /// event.
        /// </summary>
        private void StochasticParametersICsChanged(object obj, EventArgs e)
        {
            LoadStochasticParametersAndICs();
        }

        /// <summary>
        /// Shared by selection changes and by every NewStochasticIteration of any configuration
        /// wired in CreateHandlersConfiguration. It always redraws the currently selected
        /// configuration.
        /// </summary>
        private void UpdatePlots(object sender, EventArgs e)
        {
            if (StochasticModel.SelectedConfiguration != null)
            {
                DisplayPlot();
            }
        }
        
        /// <summary>
        /// Refreshes the displayed series.
        /// The statistics (max, quartiles, median, average, min) of the visible series are drawn when available;
        /// while computing or before any result, the visible series themselves are drawn.
        /// </summary>
        private void DisplayPlot()
        {
            // A missing configuration or series selection clears the plot and stops here.
            if (StochasticModel.SelectedConfiguration == null || StochasticModel.SelectedConfiguration.CurrentSeriesSelection == null)
            {
                SelectionPlotModel = null;
                return;
            }
            // When the first series of the selection has no values yet, every series is filled
            // from its hydro object's results, taking the first result whose parameter LongName
            // matches; a series without a match keeps what it had. Only the first entry is tested,
            // so a selection whose first series already has values is left as it is.
            if (StochasticModel.SelectedConfiguration.CurrentSeriesSelection.Count > 0 && StochasticModel.SelectedConfiguration.CurrentSeriesSelection[0].Values.Length == 0)
            {
                foreach (SeriesReference seriesRef in StochasticModel.SelectedConfiguration.CurrentSeriesSelection)
                {
                    var list = seriesRef.HydroObject.Results.Where(item => item.Parameter.LongName == seriesRef.Parameter.LongName).ToList();
                    if (list.Any())
                        seriesRef.Values = list.First().GetValues();
                }
            }

            SeriesSelection LatestSeriesSelection = StochasticModel.SelectedConfiguration.CurrentSeriesSelection;
            // Hidden series are dropped here. With none visible, the else branch at the end clears
            // the plot.
            List<SeriesReference> visibleselection = LatestSeriesSelection.Where(item => item.IsVisible).ToList();
            if (visibleselection.Count > 0)
            {
                // The first visible parameter fixes the left axis. Its type gives the title and
                // its CustomUnit gives both the axis unit and displayedunit, against which every
                // other series is compared.
                Parameter CurParam = visibleselection.First().Parameter;
                OxyPlot.PlotModel plot1 = new OxyPlot.PlotModel();
                DateTimeAxis xaxis = new DateTimeAxis
                {
                    Title = "Date",
                    Position = AxisPosition.Bottom,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                plot1.Axes.Add(xaxis);
                UnitEnum displayedunit = CurParam.CustomUnit;
                LinearAxis yaxis1 = new LinearAxis
                {
                    Title = EnumDescriptionConverter.GetEnumDescription(CurParam.Type),
                    Position = AxisPosition.Left,
                    Unit = EnumDescriptionConverter.GetEnumDescription(displayedunit),
                    Key = "Y1",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                plot1.Axes.Add(yaxis1);
                // Legend in the top-left corner of the plot area.
                plot1.LegendPosition = LegendPosition.TopLeft;
                // currentunit stays None until a series with a unit other than displayedunit
                // appears; that unit then gets the right axis Y2. Example: visible units m3/s, m,
                // m3/s, mm. The first and third series go on Y1, the second creates Y2, and the
                // fourth is not drawn, because no third axis is ever added.
                UnitEnum currentunit = UnitEnum.None;
                // Keeps legend titles only on the six statistic lines of the first visible series.
                // Later series add untitled lines, so the legend lists Max to Min once.
                bool first = true;
                // Statistics are drawn only when AverageList exists and has exactly one entry per
                // visible series. Otherwise this block is skipped and only the raw branch below
                // may draw.
                if (StochasticModel.SelectedConfiguration.AverageList != null && StochasticModel.SelectedConfiguration.AverageList.Count == visibleselection.Count)
                {
                    if (StochasticModel.SelectedConfiguration.AverageList.Count > 0)
                    {
                        for (int j = 0; j <= visibleselection.Count - 1; j++)
                        {
                            // seriesnum is the position of the visible series inside the whole
                            // selection, matched on object name and custom long name; the
                            // statistic lists are indexed by that position, not by j. Example: a
                            // selection of A hidden and B visible gives j = 0 and seriesnum = 1.
                            // It stays -1 when nothing matches.
                            int seriesnum = -1;
                            for (int i = 0; i <= LatestSeriesSelection.Count - 1; i++)
                            {
                                if (LatestSeriesSelection[i].ObjectName == visibleselection[j].ObjectName & LatestSeriesSelection[i].Parameter.CustomLongName == visibleselection[j].Parameter.CustomLongName)
                                {
                                    seriesnum = i;
                                    break;
                                }

                            }

                            // A visible series with no match draws nothing, but it still clears
                            // first below.
                            if (seriesnum > -1)
                            {
                                Parameter curparameter = LatestSeriesSelection[seriesnum].Parameter;
                                // Series in the same unit as the first visible series go on the
                                // left axis Y1.
                                if (curparameter.CustomUnit.Equals(displayedunit))
                                {
                                    // Each series gets six lines in fixed colours: grey Max and
                                    // Min, orange quartiles, dark red median and magenta average.
                                    var year1line = new LineSeries()
                                    {
                                        Title = first ? "Max" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.Gray,
                                        TrackerFormatString = trackerFormat
                                    };
                                    // Each statistic array holds one value per time in the
                                    // configuration's SavedTimes, so value i is plotted at
                                    // SavedTimes[i]. Every value is converted from the parameter's
                                    // Unit to its CustomUnit, so it matches the axis label.
                                    double[] tmp = StochasticModel.SelectedConfiguration.MaxList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);

                                    year1line = new LineSeries()
                                    {
                                        Title = first ? "Third Quartile" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.Orange,
                                        TrackerFormatString = trackerFormat
                                    };
                                    tmp = StochasticModel.SelectedConfiguration.ThirdQList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);

                                    year1line = new LineSeries()
                                    {
                                        Title = first ? "Median" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.DarkRed,
                                        TrackerFormatString = trackerFormat
                                    };
                                    tmp = StochasticModel.SelectedConfiguration.SecondQList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);

                                    year1line = new LineSeries()
                                    {
                                        Title = first ? "Average" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.Magenta,
                                        TrackerFormatString = trackerFormat
                                    };
                                    tmp = StochasticModel.SelectedConfiguration.AverageList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);

                                    year1line = new LineSeries()
                                    {
                                        Title = first ? "First Quartile" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.Orange,
                                        TrackerFormatString = trackerFormat
                                    };
                                    tmp = StochasticModel.SelectedConfiguration.FirstQList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);

                                    year1line = new LineSeries()
                                    {
                                        Title = first ? "Min" : null,
                                        YAxisKey = "Y1",
                                        Color = OxyColors.Gray,
                                        TrackerFormatString = trackerFormat
                                    };
                                    tmp = StochasticModel.SelectedConfiguration.MinList[seriesnum];
                                    for (int i = 0; i <= tmp.Length - 1; i++)
                                        year1line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp[i], curparameter.Unit, curparameter.CustomUnit)));
                                    plot1.Series.Add(year1line);
                                }
                                else
                                {
                                    // The first series in another unit creates Y2, titled with
                                    // that parameter's type and unit, and draws its six lines on
                                    // it. A series with the same second unit later falls into the
                                    // branch below.
                                    if (currentunit.Equals(UnitEnum.None))
                                    {
                                        currentunit = curparameter.CustomUnit;
                                        LinearAxis yaxis2 = new LinearAxis
                                        {
                                            Title = EnumDescriptionConverter.GetEnumDescription(curparameter.Type),
                                            Position = AxisPosition.Right,
                                            Unit = EnumDescriptionConverter.GetEnumDescription(curparameter.CustomUnit),
                                            Key = "Y2"
                                        };
                                        plot1.Axes.Add(yaxis2);

                                        // Same six lines as on Y1, bound to Y2 through YAxisKey.
                                        var year3line = new LineSeries()
                                        {
                                            Title = first ? "Max" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Gray,
                                            TrackerFormatString = trackerFormat
                                        };
                                        // Conversion and time indexing match the Y1 case; only the
                                        // axis key differs.
                                        double[] tmp3 = StochasticModel.SelectedConfiguration.MaxList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Third Quartile" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Orange,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.ThirdQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Median" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.DarkRed,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.SecondQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Average" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Magenta,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.AverageList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "First Quartile" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Orange,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.FirstQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Min" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Gray,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.MinList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                    }
                                    else if (curparameter.CustomUnit.Equals(currentunit))
                                    {
                                        // Add to the right axis
                                        var year3line = new LineSeries()
                                        {
                                            Title = first ? "Max" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Gray,
                                            TrackerFormatString = trackerFormat
                                        };
                                        // A later series in the unit already given to Y2 reuses
                                        // that axis; a series in any third unit matches neither
                                        // branch and is skipped.
                                        double[] tmp3 = StochasticModel.SelectedConfiguration.MaxList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries
                                        {
                                            Title = first ? "Third Quartile" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Orange,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.ThirdQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Median" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.DarkRed,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.SecondQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Average" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Magenta,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.AverageList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "First Quartile" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Orange,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.FirstQList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);

                                        year3line = new LineSeries()
                                        {
                                            Title = first ? "Min" : null,
                                            YAxisKey = "Y2",
                                            Color = OxyColors.Gray,
                                            TrackerFormatString = trackerFormat
                                        };
                                        tmp3 = StochasticModel.SelectedConfiguration.MinList[seriesnum];
                                        for (int i = 0; i <= tmp3.Length - 1; i++)
                                            year3line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.SelectedConfiguration.SavedTimes[i]), Units.Instance.Convert(tmp3[i], curparameter.Unit, curparameter.CustomUnit)));
                                        plot1.Series.Add(year3line);
                                    }
                                }
                            }

                            // Cleared after every visible series, matched or not, so only the
                            // first visible one titles the legend.
                            first = false;
                        }
                    }
                }
                // The raw series are drawn on top of any statistics while a run is in progress or
                // while StringProcess is still empty. After a finished run, only the statistics
                // remain.
                if (StochasticModel.SelectedConfiguration.IsComputing | StochasticModel.SelectedConfiguration.StringProcess.Equals(""))
                {
                    // The title, values and axis unit come from the first visible series.
                    var year2line = new LineSeries()
                    {
                        Title = visibleselection.First().ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(visibleselection.First().HydroObject.Type) + ") - " + CurParam.CustomLongName,
                        YAxisKey = "Y1",
                        Color = OxyColors.Blue,
                        TrackerFormatString = trackerFormat
                    };
                    // Only the first visible series is tested for null values. If they are null,
                    // the plot keeps its axes and any statistic lines, and gets a message title
                    // instead of raw data.
                    if (visibleselection.First().Values == null)
                    {
                        // The early return still publishes the partly built model, so the message
                        // is shown rather than an empty chart.
                        plot1.Title = "No available data to visualize.";
                        SelectionPlotModel = plot1;
                        return;  // no results available for this hydroobject
                    }
                    // Raw values are placed on the solver's saved times, not on the
                    // configuration's SavedTimes used for the statistics.
                    DateTime[] times = StochasticModel.RSModel.ActiveProject.Solver.SavedTimes.GetDateTimes();                    

                    // warning: assumes result list has date times corresponding to custom start/end of entire simulation!!!
                    float[] values = visibleselection.First().Values;
                    // values[i] is plotted at times[i], after conversion from the parameter's Unit
                    // to its CustomUnit.
                    for (int i = 0; i <= values.Length - 1; i++)
                    {
                        year2line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(times[i]), Units.Instance.Convert(values[i], CurParam.Unit, CurParam.CustomUnit)));
                    }

                    plot1.Series.Add(year2line);

                    // The other visible series follow the same unit rule as the statistics. The
                    // same unit as the first series goes on Y1, the first other unit opens Y2, and
                    // further units are left out.
                    for (int i = 1; i <= visibleselection.Count - 1; i++)
                    {
                        // CurParam now follows the series being drawn; displayedunit still holds
                        // the first series' unit for the comparison.
                        CurParam = visibleselection.ElementAt(i).Parameter;

                        if (CurParam.CustomUnit.Equals(displayedunit))
                        {
                            // These lines set no colour, so OxyPlot assigns one from its default
                            // palette. Only the first raw series is fixed to blue.
                            year2line = new LineSeries()
                            {
                                Title = visibleselection.ElementAt(i).ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(visibleselection.ElementAt(i).HydroObject.Type) + ") - " + CurParam.CustomLongName,
                                YAxisKey = "Y1"
                            };
                            values = visibleselection.ElementAt(i).Values;
                            for (int j = 0; j <= values.Length - 1; j++)
                            {
                                // The times come from the same solver source as times above,
                                // fetched again for each point.
                                year2line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(StochasticModel.RSModel.ActiveProject.Solver.SavedTimes.GetDateTimes()[j]), Units.Instance.Convert(values[j], CurParam.Unit, CurParam.CustomUnit)));
                            }

                            plot1.Series.Add(year2line);
                        }
                        else
                        {
                            // Y2 may already exist from the statistics block; in that case
                            // currentunit is set and this branch is skipped.
                            if (currentunit.Equals(UnitEnum.None))
                            {
                                currentunit = CurParam.CustomUnit;
                                // The right axis takes its title and unit from the first series
                                // whose unit differs from the left axis.
                                LinearAxis yaxis2 = new LinearAxis
                                {
                                    Title = EnumDescriptionConverter.GetEnumDescription(CurParam.Type),
                                    Position = AxisPosition.Right,
                                    Unit = EnumDescriptionConverter.GetEnumDescription(CurParam.CustomUnit),
                                    Key = "Y2"
                                };
                                plot1.Axes.Add(yaxis2);

                                year2line = new LineSeries()
                                {
                                    Title = visibleselection.ElementAt(i).ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(visibleselection.ElementAt(i).HydroObject.Type) + ") - " + CurParam.CustomLongName,
                                    YAxisKey = "Y2"
                                };
                                values = visibleselection.ElementAt(i).Values;
                                for (int j = 0; j <= values.Length - 1; j++)
                                {
                                    year2line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(times[j]), Units.Instance.Convert(values[j], CurParam.Unit, CurParam.CustomUnit)));
                                }

                                plot1.Series.Add(year2line);
                            }
                            else if (CurParam.CustomUnit.Equals(currentunit))
                            {
                                // Further series in the Y2 unit share that axis.
                                year2line = new LineSeries()
                                {
                                    Title = visibleselection.ElementAt(i).ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(visibleselection.ElementAt(i).HydroObject.Type) + ") - " + CurParam.CustomLongName,
                                    YAxisKey = "Y2"
                                };
                                values = visibleselection.ElementAt(i).Values;
                                for (int j = 0; j <= values.Length - 1; j++)
                                {
                                    year2line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(times[j]), Units.Instance.Convert(values[j], CurParam.Unit, CurParam.CustomUnit)));
                                }

                                plot1.Series.Add(year2line);
                            }
                        }

                    }
                   
                }

                // The model is assigned only when complete, so the view receives one change
                // notification per redraw.
                SelectionPlotModel = plot1;

            }
            else
            {
               // No visible series means nothing to draw, so the plot is cleared.
               SelectionPlotModel = null;
            }
        }

       

        private void OnLockChanged(bool obj)
        {
        }


        /// <summary>
        ///     Refresh the different buttons and observe the different events in the module
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStochasticSimulationStopped(object sender, EventArgs e)
        {
            // The reset happens only when a configuration is selected and
            // StochasticModel.IsComputing is false. A stop event that arrives while the model
            // still reports computing leaves the caption, the lock and stopping as they are.
            if (StochasticModel.SelectedConfiguration != null && !StochasticModel.IsComputing)
            {
                // The caption goes back to Start, the unlock is published and stopping is cleared,
                // so the solve command can start a new run.
                TextCalibrator = "Start";                
                aggregatorEvent.GetEvent<LockEvent>().Publish(false);
                stopping = false;
                // Raises a change notification under the name CanStochasticSolve once stopping is
                // cleared.
                OnPropertyChanged("CanStochasticSolve");
                // Redraws, so the final statistics replace the raw series now that computing has
                // ended.
                DisplayPlot();
            }
        }

        /// <summary>
        /// The model's own ActiveProjectChanged runs through the WPF dispatcher and is awaited, so
        /// the notification and redraw below happen after the model has switched project. With a
        /// null new project, the model is still updated but nothing is redrawn.
        /// </summary>
        private async void ActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            await Application.Current.Dispatcher.BeginInvoke((Action)(() => StochasticModel.ActiveProjectChanged(e)));
            if (e.NewProject != null)
            {
                // Raising a change for StochasticModel makes bindings reread its members for the
                // new project, although the instance itself is unchanged.
                OnPropertyChanged("StochasticModel");
                DisplayPlot();
            }

        }
       
    }
}
