/*
 * Drives the calibration tool screen. It wraps the project model in a CalibrationModel and hooks
 * the selected configuration, its algorithms and its comparators so that changes in the objective
 * function (OF) or in comparator selection redraw three OxyPlot charts: the OF per iteration, the
 * selected comparator's current results, and the best solution found. Commands save, import and
 * export calibrations, parameters and results, and one command both starts a calibration and asks
 * to stop it. The stopping flag is shared by Calibrate, OnShutdown, CanCalibrate and
 * OnCalibrationStopped. The constructor wires every handler and then replays the active-project
 * change, so the first state is built the same way as a later project switch.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Win32;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.Calibrator.Models;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Algorithms;
using RSMinerve.RS.Tools.Calibration;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RSMinerve.Modules.Expert.Calibrator.ViewModels
{
    /// <summary>
    /// View model for the Calibration Tool
    /// </summary>
    [Export(typeof(CalibratorViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CalibratorViewModel : BindableBase
    {
        #region attributes
        /// <summary>
        /// Backing fields for the command properties below. Each stays null until its property is
        /// first read, and that read creates and caches the command.
        /// </summary>
        private ICommand _saveAllCalibrationCommand;

        private ICommand _importCalibrationCommand;

        private ICommand _exportCalibrationCommand;

        private ICommand _exportAllCalibrationCommand;

        private ICommand _importParametersCommand;

        private ICommand _exportParametersCommand;

        private ICommand _exportResultsCommand;

        private ICommand _calibrateCommand;

        /// <summary>
        /// Chart of the selected comparator's current results. It is replaced as a whole on each
        /// rebuild and is null when there is no project, comparator or configuration.
        /// </summary>
        private PlotModel comparatorPlotModel;

        /// <summary>
        /// Chart of the observed and simulated series stored by the algorithm for the best
        /// iteration. It is null when the algorithm holds no dates for the selected comparator.
        /// </summary>
        private PlotModel bestSolutionPlotModel;

        /// <summary>
        /// Read directly by UpdateOFPlot, which expects the layout DisplayOfPlot builds: axis 0 is
        /// the iteration axis, axis 1 is the OF axis, and series 0, 1 and 2 hold the initial,
        /// intermediate and current values.
        /// </summary>
        private PlotModel _ofPlotModel;

        /// <summary>
        /// Read directly by both comparator plot builders. Assign it through SelectedComparator so
        /// that the plots are rebuilt.
        /// </summary>
        private ComparatorProxy selectedComparator;

        /// <summary>
        /// Label of the start/stop button: "Start" when idle, "Stop" while calibrating, and a wait
        /// message after a stop has been confirmed.
        /// </summary>
        private string textButton = "Start";

        /// <summary>
        /// True only while at least one comparator of the selected configuration is marked
        /// selected.
        /// </summary>
        private bool comboVisibility = false;

        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Set when the user confirms a stop, either in Calibrate or in OnShutdown, and cleared by
        /// OnCalibrationStopped. While it is true, Calibrate ignores clicks and CanCalibrate is
        /// false.
        /// </summary>
        private bool stopping = false;

        #endregion

        #region Constructor
        /// <summary>
        /// 
        /// </summary>
        /// <param name="rsmodel"></param>
        /// <param name="eventAggregator"></param>
        [ImportingConstructor]
        public CalibratorViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            // Checked first because rsmodel builds the CalibrationModel and receives the
            // ActiveProjectChanged subscription.
            if (rsmodel is null)
            {
                throw new ArgumentNullException(nameof(rsmodel));
            }

            // Stored before subscribing, since Calibrate, ReportProgress and OnCalibrationStopped
            // publish through this aggregator.
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.eventAggregator.GetEvent<LockEvent>().Subscribe(OnLockChanged);

            // Data model to display in the view
            CalibrationModel = new CalibrationModel(rsmodel);

            // Create the list of selected comparators
            SelectedComparators = new List<ComparatorProxy>();

            // Create the calibration configuration and all handlers
            CreateHandlersConfiguration(this, EventArgs.Empty);

            // Callbacks
            CalibrationModel.ValidationFailedEvent += OnCalibrationStopped;
            // Order on a configuration change: first wire the handlers (which also refresh the
            // combo and the OF plot), then replace the OF plot with an empty one, then refill
            // every plot through UpdatePlots.
            CalibrationModel.SelectedConfigurationChanged += CreateHandlersConfiguration;
            CalibrationModel.SelectedConfigurationChanged += DisplayOfPlot;
            CalibrationModel.SelectedConfigurationChanged += UpdatePlots;

            //Shutdown command
            ShutdownCommand = new DelegateCommand<CancelEventArgs>(OnShutdown, OnCanShutDown);
            // Registering with the host's composite shutdown command makes OnShutdown run when the
            // application closes, where it can veto the close through args.Cancel.
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);

            // Subscribe first, then call the handler once with a null old project and the current
            // project, so that a project already open at construction is loaded the same way as a
            // later switch.
            rsmodel.ActiveProjectChanged += ActiveProjectChanged;
            ActiveProjectChanged(new object(), new ActiveProjectChangedEventArgs(null, rsmodel.ActiveProject));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateHandlersConfiguration(object sender, EventArgs e)
        {
            // Without a selected configuration nothing is wired and the plots keep their previous
            // state.
            if (CalibrationModel.SelectedConfiguration is not null)
            {
                // IsHandler marks a configuration object as already wired, so returning to it
                // later does not add a second set of handlers.
                if (!CalibrationModel.SelectedConfiguration.IsHandler)
                {
                    // Selected configuration changed
                    CalibrationModel.SelectedConfiguration.CalibrationStoppedEvent += OnCalibrationStopped;
                    // A change of the configuration's current OF redraws all three plots.
                    CalibrationModel.SelectedConfiguration.CurrentOFChanged += UpdatePlots;

                    // Select call backs algorithms
                    for (int i = 0; i <= CalibrationModel.SelectedConfiguration.CalibratorAlgorithms.Count - 1; i++)
                    {
                        // Each algorithm's own OF change is also routed to UpdatePlots.
                        CalibrationModel.SelectedConfiguration.CalibratorAlgorithms[i].CurrentOFchanged += UpdatePlots;
                    }

                    // Comparator list
                    for (int i = 0; i <= CalibrationModel.SelectedConfiguration.ComparatorOverview.Count - 1; i++)
                    {
                        // Toggling a comparator's selection rebuilds the combo list and the
                        // selected comparator.
                        CalibrationModel.SelectedConfiguration.ComparatorOverview[i].IsSelectedChanged += UpdateComparatorComboBox;
                    }

                    // Comparators added to the list later are hooked through this handler.
                    CalibrationModel.SelectedConfiguration.ComparatorOverview.CollectionChanged += ComparatorsCollegtionChanged;

                    // Set only after all subscriptions succeed, so a configuration is marked as
                    // wired only once its handlers are in place.
                    CalibrationModel.SelectedConfiguration.IsHandler = true;
                }

                // Init
                UpdateComparatorComboBox(new object(), new EventArgs());
                // Builds an empty OF chart and then fills it from the algorithm's OF history.
                DisplayOfPlot();
                UpdateOFPlot();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComparatorsCollegtionChanged(object sender, EventArgs e)
        {
            // Comparator list
            for (int i = 0; i <= CalibrationModel.SelectedConfiguration.ComparatorOverview.Count - 1; i++)
            {
                // Hooks each item currently in the list, so items added after the first wiring
                // also refresh the combo when toggled.
                CalibrationModel.SelectedConfiguration.ComparatorOverview[i].IsSelectedChanged += UpdateComparatorComboBox;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Data model to display
        /// </summary>
        public CalibrationModel CalibrationModel { get; }

        /// <summary>
        /// 
        /// </summary>
        public string TextCalibrator
        {
            get
            {
                return textButton;
            }
            set
            {
                // BindableBase.SetProperty stores the value and raises PropertyChanged only when
                // the new value differs from the old one.
                SetProperty(ref textButton, value);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public PlotModel ComparatorPlotModel
        {
            get
            {
                return comparatorPlotModel;
            }
            set
            {
                SetProperty(ref comparatorPlotModel, value);
            }
        }


        /// <summary>
        /// 
        /// </summary>
        public PlotModel BestSolutionPlotModel
        {
            get
            {
                return bestSolutionPlotModel;
            }
            set
            {
                SetProperty(ref bestSolutionPlotModel, value);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public PlotModel OFPlotModel
        {
            get
            {
                return _ofPlotModel;
            }
            set
            {
                SetProperty(ref _ofPlotModel, value);
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public List<ComparatorProxy> SelectedComparators { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public ComparatorProxy SelectedComparator
        {
            get
            {
                return selectedComparator;
            }
            set
            {
                SetProperty(ref selectedComparator, value);
                // The builders read the backing field, so both charts are rebuilt after it is
                // stored. The rebuild also runs when the same comparator is assigned again.
                DisplayComparatorPlot();
                DisplayBestSolutionPlot();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool ComboVisibility
        {
            get
            {
                return comboVisibility;
            }
            set
            {
                // Bound to the comparator combo's visibility in the view.
                SetProperty(ref comboVisibility, value);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// 
        /// </summary>
        public ICommand SaveAllCalibrationCommand
        {
            get
            {
                // Created on first access and reused afterwards. The can-execute check always
                // returns true.
                return _saveAllCalibrationCommand ?? (_saveAllCalibrationCommand = new RelayCommand(param => SaveAllCalibration(), param => CanSaveAllCalibration));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanSaveAllCalibration
        {
            // Saving is always offered, even with no active project.
            get { return true; }
        }

        /// <summary>
        /// 
        /// </summary>
        private void SaveAllCalibration()
        {
            // Save all calibrations
            CalibrationModel.SaveAllCalibration();
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand ImportCalibrationCommand
        {
            get
            {
                // Importing replaces calibration data and then pushes the selected configuration's
                // time settings back to the RSModel.
                return _importCalibrationCommand ?? (_importCalibrationCommand = new RelayCommand(param => ImportCalibration(), param => CanImportCalibration));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanImportCalibration
        {
            // Import is always enabled. The follow-up update is skipped when no configuration is
            // selected.
            get { return true; }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ImportCalibration()
        {
            // Import calibration
            CalibrationModel.ImportCalibration();

            // Update RSModel
            CalibrationModel.SelectedConfiguration?.UpdateRSModelDTs();
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand ExportCalibrationCommand
        {
            get
            {
                // Exports only the currently selected configuration.
                return _exportCalibrationCommand ?? (_exportCalibrationCommand = new RelayCommand(param => ExportCalibration(), param => CanExportCalibration));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanExportCalibration
        {
            // Always enabled. Whether a selection exists is left to
            // CalibrationModel.ExportCalibration.
            get { return true; }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ExportCalibration()
        {
            // Export calibration for the selected configuration
            CalibrationModel.ExportCalibration();
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand ExportAllCalibrationCommand
        {
            get
            {
                // Exports every configuration of the project.
                return _exportAllCalibrationCommand ?? (_exportAllCalibrationCommand = new RelayCommand(param => ExportAllCalibration(), param => CanExportAllCalibration));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanExportAllCalibration
        {
            // Exporting all configurations needs an open project.
            get => !(CalibrationModel.RSModel.ActiveProject is null);
        }

        /// <summary>
        /// 
        /// </summary>
        private void ExportAllCalibration()
        {
            // Export calibration for all configurations
            CalibrationModel.ExportAllCalibration();
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand ExportParametersCommand
        {
            get
            {
                // Writes the parameters of the active project's model to a txt or xlsx file.
                return _exportParametersCommand ?? (_exportParametersCommand = new RelayCommand(param => ExportParameters(), param => CanExportParameters));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanExportParameters
        {
            // Needed because ExportParameters reads ActiveProject.Model without a null check.
            get { return !(CalibrationModel.RSModel.ActiveProject is null); }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ExportParameters()
        {
            // Create the dialog for model text file
            SaveFileDialog saveFileDialog = new()
            {
                AddExtension = true,
                DefaultExt = "xlsx",
                Filter = "Text file (*.txt)|*.txt|Excel file (*.xlsx)|*.xlsx",
                FilterIndex = 0,
                Title = "RS MINERVE - Export parameters",
                FileName = RSApplication.CleanUpPath(CalibrationModel.RSModel.ActiveProject.Model.Description) + "_PAR"
            };

            // ShowDialog returns a nullable bool that is true only on confirmation, so cancelling
            // or closing the dialog writes nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The suggested file name is the model description passed through CleanUpPath,
                    // followed by "_PAR".
                    CalibrationModel.RSModel.ExportParameters(CalibrationModel.RSModel.ActiveProject.Model, saveFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    // The message box shows the error, and the rethrow then passes the same
                    // exception on to whoever invoked the command.
                    _ = MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    throw;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand ImportParametersCommand
        {
            get
            {
                // Loads parameter values from a txt or xlsx file into the active project's model.
                return _importParametersCommand ?? (_importParametersCommand = new RelayCommand(param => ImportParameters(), param => CanImportParameters));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanImportParameters
        {
            // Needed because ImportParameters reads ActiveProject.Model without a null check.
            get { return !(CalibrationModel.RSModel.ActiveProject is null); }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ImportParameters()
        {
            // Create the dialog for model text file
            OpenFileDialog openFileDialog = new()
            {
                AddExtension = true,
                DefaultExt = "dbx",
                Filter = "Text file (*.txt)|*.txt|Excel file (*.xlsx)|*.xlsx",
                FilterIndex = 0,
                Title = "RS MINERVE - Import parameters"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Called on the RSModel type with the active model as target, not on the
                    // CalibrationModel's instance.
                    RSModel.ImportParameters(CalibrationModel.RSModel.ActiveProject.Model, openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    // Same pattern as the export: warn the user, then rethrow.
                    _ = MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    throw;
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public ICommand ExportResultsCommand
        {
            get
            {
                // Saves the algorithm's text summary of the selected configuration.
                return _exportResultsCommand ?? (_exportResultsCommand = new RelayCommand(param => ExportResults(), param => CanExportResults));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanExportResults
        {
            get
            {
                // Results can be exported only when a configuration exists, it is not running, and
                // its algorithm has produced non-empty StringProcess text.
                if (CalibrationModel.SelectedConfiguration is not null
                    && !CalibrationModel.SelectedConfiguration.Calibrating
                    && !string.IsNullOrEmpty(CalibrationModel.SelectedConfiguration.Algorithm.StringProcess))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ExportResults()
        {
            // The default file name is the configuration name with a .txt extension.
            SaveFileDialog saveFileDialog = new()
            {
                AddExtension = true,
                DefaultExt = ".txt",
                Filter = "Calibration Results (*.txt)|*.txt|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "Export Summary Results",
                FileName = CalibrationModel.SelectedConfiguration.ConfigName + ".txt"
            };

            if (saveFileDialog.ShowDialog() is true)
            {
                // The algorithm writes its own results file to the chosen path.
                CalibrationModel.SelectedConfiguration.Algorithm.WriteExportResults(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ICommand CalibrateCommand
        {
            get
            {
                // One command serves both to start a calibration and to request a stop.
                return _calibrateCommand ?? (_calibrateCommand = new RelayCommand(param => Calibrate(), param => CanCalibrate));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private bool CanCalibrate
        {
            // Disabled while a stop is pending, or when there is no project or no selected
            // configuration.
            get => !stopping && !(CalibrationModel.RSModel.ActiveProject is null) && !(CalibrationModel.SelectedConfiguration is null);
        }

        /// <summary>
        /// 
        /// </summary>
        private async void Calibrate()
        {
            // Clicks during a pending stop do nothing, even if the command's enabled state has not
            // yet been re-queried.
            if (!stopping)
            {
                // Calibrating already means this click is a stop request, so it needs the user's
                // confirmation.
                if (CalibrationModel.SelectedConfiguration.Calibrating)
                {
                    // Answering No leaves the calibration running and the flags untouched.
                    if (MessageBox.Show("Do you want to stop the Calibration?", "Expert: Hydrologic Calibration", MessageBoxButton.YesNo) is MessageBoxResult.Yes)
                    {
                        // The model sees StopSimulations and ends its work asynchronously.
                        // OnCalibrationStopped later restores "Start", releases the lock and
                        // clears stopping.
                        TextCalibrator = "Wait a moment, please...";
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Stopping simulation/s. Please, wait a moment."), false));
                        stopping = true;
                        CalibrationModel.StopSimulations = true;
                    }
                }
                else
                {
                    // The label switches before the run starts, so the next click on the same
                    // button is taken as a stop request.
                    TextCalibrator = "Stop";

                    // Publish a message to start a new process
                    eventAggregator.GetEvent<LockEvent>().Publish(true);

                    // Start calibration
                    CalibrationModel.StopSimulations = false;

                    // Progress<T> captures the SynchronizationContext it is created on, so when it
                    // is built on the UI thread, ReportProgress runs there for each report.
                    Progress<string> progressIndicator = new(ReportProgress);
                    // Execution returns to the UI as soon as the model yields. End-of-run cleanup
                    // comes through OnCalibrationStopped, not through code after this await.
                    await CalibrationModel.CalibrateAsync(progressIndicator).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="calibrationMessage"></param>
        private void ReportProgress(string calibrationMessage)
        {
            // Each progress text becomes a status notification, published with false as its flag.
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(calibrationMessage, false));
        }

        /// <summary>
        /// 
        /// </summary>
        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool OnCanShutDown(CancelEventArgs args)
        {
            // The shutdown command is always executable, and any veto happens inside OnShutdown.
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        private void OnShutdown(CancelEventArgs args)
        {
            // Closing is questioned only while the selected configuration is calibrating.
            // Otherwise the close goes ahead.
            if (CalibrationModel.SelectedConfiguration is not null && CalibrationModel.SelectedConfiguration.Calibrating)
            {
                // The default button is No, so an accidental Enter keeps the application open.
                MessageBoxResult result = MessageBox.Show("Do you want to stop calibration?", "Calibrator",
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No);
                if (result is MessageBoxResult.Yes)
                {
                    // Sets the same stop flags as the button does and lets the close proceed.
                    stopping = true;
                    CalibrationModel.StopSimulations = true;
                }
                else
                {
                    // Cancelling the event args vetoes the application close, and the calibration
                    // keeps running.
                    args.Cancel = true;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private string ExportFile()
        {
            // Create the dialog for model png file
            SaveFileDialog saveFileDialog = new()
            {
                AddExtension = true,
                DefaultExt = ".png",
                Filter = "Portable Network Graphics (*.png)|*.png|Scalable Vector Graphics (*.svg)|*.svg",
                FilterIndex = 0,
                Title = "Save Plot as Image"
            };

            // Returns the chosen path, or an empty string when the dialog is cancelled, so callers
            // must check for an empty result.
            if (saveFileDialog.ShowDialog() == true) { return saveFileDialog.FileName; }

            return "";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateComparatorComboBox(object sender, EventArgs e)
        {
            // Comparator list
            SelectedComparators.Clear();

            // The list was cleared above, so without a configuration it stays empty and the combo
            // is hidden.
            if (CalibrationModel.SelectedConfiguration is not null)
            {
                foreach (ComparatorProxy comparatorProxy in CalibrationModel.SelectedConfiguration.ComparatorOverview)
                {
                    if (comparatorProxy.IsSelected)
                    {
                        // Keeps the order of ComparatorOverview, so the first selected comparator
                        // comes first.
                        SelectedComparators.Add(comparatorProxy);
                    }
                }
            }

            // Update views
            OnPropertyChanged("SelectedComparators");

            // Assigning SelectedComparator rebuilds both comparator charts. Null makes them null,
            // since both builders check the field.
            if (SelectedComparators.Count > 0)
            {
                SelectedComparator = SelectedComparators[0];
                ComboVisibility = true;
            }
            else
            {
                SelectedComparator = null;
                ComboVisibility = false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void UpdatePlots(object sender, EventArgs e)
        {
            // Ignores events arriving while no configuration is selected.
            if (CalibrationModel.SelectedConfiguration is not null)
            {
                DisplayComparatorPlot();
                DisplayBestSolutionPlot();
                UpdateOFPlot();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void DisplayOfPlot()
        {
            // Parameterless overload for direct calls, so they do not need event arguments.
            DisplayOfPlot(this, EventArgs.Empty);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayOfPlot(object sender, EventArgs e)
        {
            // Builds an empty chart whose axis and series order UpdateOFPlot relies on. The OF
            // axis starts with a minimum of 0 until data arrive.
            PlotModel plot = new()
            {
                Title = "Evolution of the OF"
            };

            // X axis
            LinearAxis linearAxisX = new()
            {
                Title = "Iteration",
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            };
            plot.Axes.Add(linearAxisX);

            // Y axis
            LinearAxis linearAxisY = new()
            {
                Title = "Objective Function",
                Position = AxisPosition.Left,
                Unit = EnumDescriptionConverter.GetEnumDescription(UnitEnum.None),
                Key = "Y1",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Minimum = 0
            };
            plot.Axes.Add(linearAxisY);

            // Serie initial value
            LineSeries lineSeriesIniValue = new()
            {
                Title = "Initial value",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle
            };
            // Series 0 holds the first OF value, at iteration 0.
            plot.Series.Add(lineSeriesIniValue);

            // Serie values
            LineSeries lineSeriesValues = new()
            {
                Title = "Values",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle
            };
            // Series 1 holds every value between the first and the last.
            plot.Series.Add(lineSeriesValues);

            // Serie current value
            LineSeries lineSeriesCurrentValue = new()
            {
                Title = "Current value",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle
            };
            // Series 2 holds the latest value only.
            plot.Series.Add(lineSeriesCurrentValue);

            plot.LegendPosition = LegendPosition.BottomRight;

            // Assigning through the property raises PropertyChanged, and the view then swaps to
            // the new model.
            OFPlotModel = plot;
        }

        /// <summary>
        /// 
        /// </summary>
        private void UpdateOFPlot()
        {
            // Skips the update until DisplayOfPlot has built a chart with its series.
            if (_ofPlotModel is not null && _ofPlotModel.Series.Any())
            {
                // Get the OFList
                double[] T = CalibrationModel.SelectedConfiguration.Algorithm.OFEvolution.ToArray();
                // Starts the lower limit from the minimum the OF axis last showed, so the limit
                // can only be lowered below it by the last value or by a single-value history.
                double minLimitDefault = _ofPlotModel.Axes[1].ActualMinimum;
                double xlimit = T.Length;

                // No values yet, reset the plot
                if (!T.Any())
                {
                    // An empty history rebuilds a blank chart instead of indexing T[0].
                    DisplayOfPlot();
                }
                else
                {
                    ((LineSeries)_ofPlotModel.Series[0]).Points.Clear();

                    ((LineSeries)_ofPlotModel.Series[0]).Points.Add(new DataPoint(0, T[0]));

                    // Limits for display otherwise infinity... and overlap axes
                    _ofPlotModel.Axes[1].Reset();
                    // Pads the range by 0.01 so that a flat history does not give an axis with
                    // zero span.
                    _ofPlotModel.Axes[1].Minimum = T.Min() - 0.01;
                    if (T.Length == 1)
                    {
                        // With a single value the lower limit becomes T[0] - 0.01; for T = [0.5]
                        // it is 0.49.
                        minLimitDefault = T.Min() - 0.01;
                    }

                    _ofPlotModel.Axes[1].Maximum = T.Max() + 0.01;

                    // For T = [0.8, 0.6, 0.7, 0.65, 0.62], indices 1 to 3 go to "Values", index 0
                    // goes to "Initial value" and index 4 goes to "Current value".
                    if (T.Length > 2)
                    {
                        ((LineSeries)_ofPlotModel.Series[1]).Points.Clear();
                        for (int i = 1; i <= T.Length - 2; i++)
                        {
                            ((LineSeries)_ofPlotModel.Series[1]).Points.Add(new DataPoint(i, T[i]));
                        }
                    }

                    if (T.Length > 1)
                    {
                        ((LineSeries)_ofPlotModel.Series[2]).Points.Clear();
                        ((LineSeries)_ofPlotModel.Series[2]).Points.Add(new DataPoint(T.Length - 1, T[T.Length - 1]));

                        // Lowers the limit when the latest value falls below what the axis showed,
                        // so the current point stays visible.
                        if (T.Last() < minLimitDefault) { minLimitDefault = T.Last(); }
                    }

                    _ofPlotModel.Axes[0].Reset();
                    _ofPlotModel.Axes[0].Minimum = 0;
                    // The iteration axis runs from 0 to the number of values; five values give 0
                    // to 5, one step past the last index.
                    _ofPlotModel.Axes[0].Maximum = xlimit;

                    _ofPlotModel.Axes[1].Reset();
                    // Clamps the lower limit into [-1e10, 1e6], so that extreme or infinite OF
                    // values do not push the axis out of range.
                    if (minLimitDefault < -1E+10)
                    {
                        minLimitDefault = -1E+10;
                    }
                    else if (minLimitDefault > 1E+06)
                    {
                        minLimitDefault = 1E+6;
                    }

                    _ofPlotModel.Axes[1].Minimum = minLimitDefault;

                    // Clamps the upper limit the same way. In range it is the largest value plus
                    // 0.01; for a maximum of 0.8 it is 0.81.
                    if (T.Max() < -1E+10)
                    {
                        _ofPlotModel.Axes[1].Maximum = -1E+10;
                    }
                    else if (T.Max() > 1E+06)
                    {
                        _ofPlotModel.Axes[1].Maximum = 1E+06;
                    }
                    else
                    {
                        _ofPlotModel.Axes[1].Maximum = T.Max() + 0.01;
                    }
                    // Passing true makes OxyPlot re-read the series data and not only redraw.
                    _ofPlotModel.InvalidatePlot(true);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void DisplayComparatorPlot()
        {
            // Without a project there are no saved solver times, so the chart is cleared.
            if (CalibrationModel.RSModel.ActiveProject is not null)
            {
                if (selectedComparator is not null && CalibrationModel.SelectedConfiguration is not null)
                {
                    // The OF history is used only for the title: its last index is the current
                    // iteration.
                    double[] T = CalibrationModel.SelectedConfiguration.Algorithm.OFEvolution.ToArray();

                    RSMinerve.RS.HydroObjects.Comparator comparator = selectedComparator.Comparator;

                    int index = T.Length - 1;
                    
                    PlotModel plotWindow = new PlotModel();
                    
                    // During a run with four recorded values, the title reads "<description> -
                    // Iteration 3 (OF=x)", with x rounded to three decimals.
                    if (CalibrationModel.SelectedConfiguration.Calibrating && index >= 0)
                    {
                        plotWindow.Title = comparator.Description + " - Iteration " + index + " (OF=" + Math.Round(T[index], 3) + ")";
                    }
                    else
                    {
                        plotWindow.Title = comparator.Description;
                    }
                    
                    // Axes
                    DateTimeAxis axis1 = new()
                    {
                        Title = "Date",
                        Position = AxisPosition.Bottom,
                        MajorGridlineStyle = LineStyle.Solid,
                        MinorGridlineStyle = LineStyle.Dot
                    };
                    plotWindow.Axes.Add(axis1);

                    // The axis title and unit come from the comparator's first result, so the
                    // comparator needs at least one result.
                    LinearAxis axis2 = new()
                    {
                        Title = EnumDescriptionConverter.GetEnumDescription(comparator.Results[0].Parameter.Type),
                        Position = AxisPosition.Left,
                        Unit = EnumDescriptionConverter.GetEnumDescription(comparator.Results[0].Parameter.CustomUnit),
                        Key = "Y1",
                        MajorGridlineStyle = LineStyle.Solid,
                        MinorGridlineStyle = LineStyle.Dot
                    };
                    plotWindow.Axes.Add(axis2);

                    // Every result is expected to hold one value per saved solver time.
                    int len = CalibrationModel.RSModel.ActiveProject.Solver.SavedTimes.Count;

                    foreach (Result result in comparator.Results)
                    {
                        UnitEnum unitA = result.Parameter.Unit;
                        UnitEnum unitB = result.Parameter.CustomUnit;

                        // Serie simulated value
                        LineSeries lineSeries = new()
                        {
                            Title = result.Parameter.CustomLongName,
                            YAxisKey = "Y1",
                            TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                        };

                        // Results whose length differs from the saved times, for example before a
                        // full simulation, are left out of the chart and raise no error.
                        if (result.Count == len)
                        {
                            DateTime[] x = CalibrationModel.RSModel.ActiveProject.Solver.SavedTimes.GetDateTimes();
                            float[] y = result.GetValues();

                            for (int k = 0; k <= len - 1; k++)
                            {
                                // Each value is converted from the parameter's internal unit to
                                // its display unit, and each date to OxyPlot's numeric axis form.
                                lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(x[k]), Units.Instance.Convert(y[k], unitA, unitB)));
                            }

                            plotWindow.Series.Add(lineSeries);
                        }
                    }

                    // A chart with axes but no series is still published when no result matched
                    // the length.
                    ComparatorPlotModel = plotWindow;
                }
                else
                {
                    ComparatorPlotModel = null;
                }
            }
            else
            {
                ComparatorPlotModel = null;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void DisplayBestSolutionPlot()
        {
            if (CalibrationModel.RSModel.ActiveProject is not null)
            {
                if (selectedComparator is not null && CalibrationModel.SelectedConfiguration is not null)
                {
                    // The algorithm keeps best-solution data per comparator Guid, and a comparator
                    // with no entry gets no chart.
                    if (CalibrationModel.SelectedConfiguration.Algorithm.CalibrationDates.ContainsKey(selectedComparator.Comparator.Guid))
                    {
                        RSMinerve.RS.HydroObjects.Comparator comparator = selectedComparator.Comparator;

                        // Iteration 0 is labelled as before optimization; for example, "(Iteration
                        // 0 - before optimization - OF = 0.457)".
                        PlotModel plotWindow = new()
                        {
                            Title = comparator.Description + " (Iteration " + CalibrationModel.SelectedConfiguration.Algorithm.BestOFIteration + (CalibrationModel.SelectedConfiguration.Algorithm.BestOFIteration == 0 ? " - before optimization" : "") + " - OF = " + Math.Round(CalibrationModel.SelectedConfiguration.Algorithm.BestOF, 3) + ")"
                        };

                        // Axes
                        DateTimeAxis axis1 = new()
                        {
                            Title = "Date",
                            Position = AxisPosition.Bottom,
                            MajorGridlineStyle = LineStyle.Solid,
                            MinorGridlineStyle = LineStyle.Dot
                        };
                        plotWindow.Axes.Add(axis1);

                        LinearAxis axis2 = new()
                        {
                            Title = EnumDescriptionConverter.GetEnumDescription(comparator.Results[0].Parameter.Type),
                            Position = AxisPosition.Left,
                            Unit = EnumDescriptionConverter.GetEnumDescription(comparator.Results[0].Parameter.CustomUnit),
                            Key = "Y1",
                            MajorGridlineStyle = LineStyle.Solid,
                            MinorGridlineStyle = LineStyle.Dot
                        };
                        plotWindow.Axes.Add(axis2);

                        // Both series use the stored calibration dates, not the solver's saved
                        // times.
                        int len = CalibrationModel.SelectedConfiguration.Algorithm.CalibrationDates[comparator.Guid].Count;

                        // Both series are converted with the units of the first result.
                        UnitEnum unitA = comparator.Results[0].Parameter.Unit;
                        UnitEnum unitB = comparator.Results[0].Parameter.CustomUnit;

                        // Serie simulated values
                        LineSeries lineSeries = new()
                        {
                            YAxisKey = "Y1",
                            TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}",
                            Title = comparator.Results[0].Parameter.CustomLongName
                        };

                        // The check only tests whether the dictionary holds any entry, and the
                        // indexing below then expects this comparator's Guid to be one of its
                        // keys.
                        if (CalibrationModel.SelectedConfiguration.Algorithm.CalibrationObserved.Any())
                        {
                            for (int k = 0; k <= len - 1; k++)
                            {
                                lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(CalibrationModel.SelectedConfiguration.Algorithm.CalibrationDates[comparator.Guid][k]), Units.Instance.Convert(CalibrationModel.SelectedConfiguration.Algorithm.CalibrationObserved[comparator.Guid][k], unitA, unitB)));
                            }

                            plotWindow.Series.Add(lineSeries);
                        }

                        // The simulated series takes its title from the second result, so the
                        // comparator needs at least two results here.
                        lineSeries = new LineSeries()
                        {
                            TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}",
                            Title = comparator.Results[1].Parameter.CustomLongName
                        };

                        if (CalibrationModel.SelectedConfiguration.Algorithm.CalibrationSimulated.Any())
                        {
                            for (int k = 0; k <= len - 1; k++)
                            {
                                lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(CalibrationModel.SelectedConfiguration.Algorithm.CalibrationDates[comparator.Guid][k]), Units.Instance.Convert(CalibrationModel.SelectedConfiguration.Algorithm.CalibrationSimulated[comparator.Guid][k], unitA, unitB)));
                            }

                            plotWindow.Series.Add(lineSeries);
                        }

                        // Publishing through the property lets the view show the new chart.
                        BestSolutionPlotModel = plotWindow;
                    }
                    else
                    {
                        BestSolutionPlotModel = null;
                    }
                }
                else
                {
                    BestSolutionPlotModel = null;
                }
            }
            else
            {
                BestSolutionPlotModel = null;
            }
        }
        private void OnLockChanged(bool obj)
        {
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCalibrationStopped(object sender, EventArgs e)
        {
            // Raised both by the model's validation failure and by the configuration's stop event.
            if (CalibrationModel.SelectedConfiguration is not null)
            {
                // Resets only once the model reports it is no longer computing, so an event raised
                // while work is still running leaves the button in "Stop".
                if (!CalibrationModel.IsComputing)
                {
                    // Undoes the start state set in Calibrate: the label goes back to "Start", the
                    // lock published there is released, and the stopping flag is cleared.
                    TextCalibrator = "Start";

                    // Publish a message to the start of new process
                    eventAggregator.GetEvent<LockEvent>().Publish(false);

                    stopping = false;
                    OnPropertyChanged("CanCalibrate");
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // The model update is queued on the UI dispatcher and awaited, so the refresh below
            // runs only after it. From the constructor on the UI thread, both happen after the
            // constructor returns.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => CalibrationModel.ActiveProjectChanged(e)));

            // When the project is closed (NewProject is null), the charts are not refreshed here.
            if (e.NewProject is not null)
            {
                OnPropertyChanged("CalibrationModel");

                // Replaces the list instance. The combo update below fills it and raises the
                // change notification.
                SelectedComparators = new List<ComparatorProxy>();

                // Rebuilds the OF chart empty and recomputes both comparator charts for the new
                // project.
                DisplayOfPlot();
                DisplayComparatorPlot();
                DisplayBestSolutionPlot();

                // Refilling the combo selects the first selected comparator, which rebuilds the
                // comparator charts again with that selection.
                UpdateComparatorComboBox(new object(), new EventArgs());
            }
        }

        #endregion
    }
}
