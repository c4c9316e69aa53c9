/*
 * Exposes the expert planner optimizer to the view through commands, a start/stop button label and
 * an OxyPlot chart of how the objective function (OF) evolves. An OptimizatorModel built from the
 * RSModel does the work; this class opens the file dialogs, asks the user to confirm, publishes
 * LockEvent and StatusNotificationEvent, and redraws the chart when the selected configuration or
 * its algorithms raise OF events. Starting and stopping share one command: the private stopping
 * flag and the configuration's Optimizating flag decide which branch runs. The constructor wires
 * model events first, then handles the current configuration and project once by direct calls.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Mvvm;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using RSMinerve.Controls;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.Optimizator.Models;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.Tools;
using RSMinerve.RS.Tools.Algorithms;
using RSMinerve.RS.Tools.Optimization;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using static System.String;
// ReSharper disable EventNeverSubscribedTo.Global
// ReSharper disable MemberCanBeMadeStatic.Global
// ReSharper disable UnusedMember.Global

namespace RSMinerve.Modules.Expert.Optimizator.ViewModels
{
    /// <summary>
    /// CreationPolicy.Shared makes the MEF container hand out one instance, so the stopping flag,
    /// the button label and the chart are shared by every importer.
    /// </summary>
    [Export(typeof(OptimizatorViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OptimizatorViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Backing field of TextOptimizate; it holds "Start", "Stop" or "Wait a moment, please..."
        /// depending on where the optimization cycle stands.
        /// </summary>
        private string textButton = "Start";
        public OptimizatorModel OptimizatorModel { get; }

        public string TextOptimizate
        {
            get => textButton;
            set => SetProperty(ref textButton, value);
        }

        private ICommand importOptimizationCommand;
        private ICommand exportOptimizationCommand;
        private ICommand exportAllOptimizationCommand;
        private ICommand exportResultsCommand;
        private ICommand optimizeCommand;
        private ICommand refreshPlannerParametersCommand;

        /// <summary>
        /// Set to true once the user confirms a stop, here or at shutdown, and cleared only in
        /// OnOptimizationStopped; while it is true, CanOptimize and CanRefreshPlannerParameters are
        /// false, so the button cannot restart or stop twice.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// DisplayOfPlot replaces this model, and UpdateOfPlot edits it in place by index: series 0
        /// is the initial value, 1 the intermediate values and 2 the current value; axis 0 is
        /// iterations and axis 1 is the OF.
        /// </summary>
        private PlotModel ofPlotModel;
        public PlotModel OfPlotModel
        {
            get => ofPlotModel;
            set => SetProperty(ref ofPlotModel, value);
        }

        /// <summary>
        /// The command is built on the first read and cached in the field, so bindings always get
        /// the same instance.
        /// </summary>
        public ICommand ImportOptimizationCommand => importOptimizationCommand ??
                                                     (importOptimizationCommand = new RelayCommand(param => ImportOptimization(), param => CanImportOptimization));

        private static bool CanImportOptimization => true;
        private void ImportOptimization()
        {
            OptimizatorModel.ImportOptimization();
            // Runs after the import so the DT update applies to whichever configuration is
            // selected once the import has finished.
            OptimizatorModel.SelectedConfiguration.UpdateRsModelDTs();
        }

        public ICommand ExportOptimizationCommand => exportOptimizationCommand ??
                                                     (exportOptimizationCommand = new RelayCommand(param => ExportOptimization(), param => CanExportOptimization));

        private static bool CanExportOptimization => true;

        private void ExportOptimization()
        {
            OptimizatorModel.ExportOptimization();
        }

        public ICommand ExportAllOptimizationCommand => exportAllOptimizationCommand ??
                                                        (exportAllOptimizationCommand = new RelayCommand(param => ExportAllOptimization(), param => CanExportAllOptimization));

        /// <summary>
        /// Exporting every configuration needs an open project.
        /// </summary>
        private bool CanExportAllOptimization => OptimizatorModel.RsModel.ActiveProject != null;
        private void ExportAllOptimization()
        {
            OptimizatorModel.ExportAllOptimization();
        }

        public ICommand ExportResultsCommand => exportResultsCommand ??
                                                (exportResultsCommand = new RelayCommand(param => ExportResults(), param => CanExportResults));

        private bool CanExportResults
        {
            get
            {
                // Results can be exported only for a selected configuration that is not running
                // and whose algorithm has produced a non-empty StringProcess text.
                if (OptimizatorModel.SelectedConfiguration == null) return false;
                return !OptimizatorModel.SelectedConfiguration.Optimizating &&
                       !IsNullOrEmpty(OptimizatorModel.SelectedConfiguration.Algorithm.StringProcess);
            }
        }

        private void ExportResults()
        {
            // The suggested file name is the configuration name plus ".txt", for example
            // "Config1.txt".
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".txt",
                Filter = "Optimization Results (*.txt)|*.txt|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "Export Summary Results",
                FileName = OptimizatorModel.SelectedConfiguration.ConfigName + ".txt"
            };
            var result = sfd.ShowDialog();
            // ShowDialog returns a bool?, so a cancelled or closed dialog (false or null) writes
            // nothing and reports nothing.
            if (result == true)
            {
                OptimizatorModel.SelectedConfiguration.Algorithm.WriteExportResults(sfd.FileName);
                ReportProgress("Results exported correctly");
            }
        }

        public ICommand OptimizeCommand => optimizeCommand ??
                                           (optimizeCommand = new RelayCommand(param => Optimize(), param => CanOptimize));

        private bool CanOptimize => !stopping && OptimizatorModel.RsModel.ActiveProject != null && OptimizatorModel.SelectedConfiguration != null;

        /// <summary>
        /// Asynchronous toggle: if the selected configuration is already optimizing, this asks
        /// whether to stop it; if not, it starts a calibration. While a stop is pending it does
        /// nothing.
        /// </summary>
        private async void Optimize()
        {
            if (!stopping)
            {
                if (OptimizatorModel.SelectedConfiguration.Optimizating)
                {
                    if (MessageBox.Show("Do you want to stop the Optimization?", "Expert: Planner Optimization",
                            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        TextOptimizate = "Wait a moment, please...";
                        eventAggregator.GetEvent<StatusNotificationEvent>()
                            .Publish(new StatusNotification("Stopping simulation/s. Please, wait a moment.", false, null));
                        // The stopping flag disables the command, and StopSimulations asks the
                        // model to halt; both stay in place until OnOptimizationStopped resets the
                        // UI.
                        stopping = true;
                        OptimizatorModel.StopSimulations = true;

                    }
                    // Returns whether the answer was yes or no, so a running configuration never
                    // gets a second calibration started on it.
                    return;
                }
                // Planner parameters are refreshed first so the calibration uses their current
                // values.
                RefreshPlannerParameters();

                TextOptimizate = "Stop";
                // Locks the rest of the application; OnOptimizationStopped publishes false to
                // release it.
                eventAggregator.GetEvent<LockEvent>().Publish(true);
                // Clears any stop request left over from an earlier run before the new calibration
                // reads it.
                OptimizatorModel.StopSimulations = false;
                // Progress<string> captures the synchronization context current when it is
                // created, here the UI thread's, so ReportProgress is posted back there while the
                // calibration runs elsewhere.
                IProgress<string> progressIndicator = new Progress<string>(ReportProgress);
                // No code follows the await. The label goes back to "Start" through
                // OnOptimizationStopped, not here.
                await OptimizatorModel.CalibrateAsync(progressIndicator).ConfigureAwait(false);
            }
        }

        private void ReportProgress(string optimizationMessage)
        {
            eventAggregator.GetEvent<StatusNotificationEvent>()
                .Publish(new StatusNotification(optimizationMessage, false, null));
        }

        public ICommand RefreshPlannerParametersCommand => refreshPlannerParametersCommand ??
                                                           (refreshPlannerParametersCommand = new RelayCommand(param => RefreshPlannerParameters(), param => CanRefreshPlannerParameters));

        private bool CanRefreshPlannerParameters => !stopping && OptimizatorModel.RsModel.ActiveProject != null && OptimizatorModel.SelectedConfiguration != null;

        private void RefreshPlannerParameters()
        {
            OptimizatorModel.SelectedConfiguration.RefreshPlannerParameters();
        }

        /// <summary>
        /// Registered with HostCommands.ShutdownCommand in the constructor, so a host shutdown
        /// request reaches OnShutdown.
        /// </summary>
        public DelegateCommand<System.ComponentModel.CancelEventArgs> ShutdownCommand { get; set; }

        private static bool OnCanShutDown(System.ComponentModel.CancelEventArgs args)
        {
            return true;
        }

        private void OnShutdown(System.ComponentModel.CancelEventArgs args)
        {
            // Shutdown goes ahead without a question unless the selected configuration is
            // optimizing.
            if (OptimizatorModel.SelectedConfiguration == null || !OptimizatorModel.SelectedConfiguration.Optimizating) return;
            var result = MessageBox.Show("Do you want to stop Optimization?",
                                         "Optimizator", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No);
            // Yes requests a stop and lets shutdown continue. No is the default button, and
            // choosing it sets Cancel to veto the shutdown.
            if (result == MessageBoxResult.Yes)
            {
                stopping = true;
                OptimizatorModel.StopSimulations = true;
            }
            else
            {
                args.Cancel = true;
            }
        }

        [ImportingConstructor]
        // ReSharper disable once TooManyDependencies
        public OptimizatorViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            if (rsmodel == null) throw new ArgumentNullException(nameof(rsmodel));
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // Subscribes to the same LockEvent that Optimize and OnOptimizationStopped publish.
            this.eventAggregator.GetEvent<LockEvent>().Subscribe(OnLockChanged);
            OptimizatorModel = new OptimizatorModel(rsmodel);
            // Called directly because the SelectedConfigurationChanged subscription below does not
            // exist yet, so the configuration selected at construction would otherwise get no
            // handlers and no chart.
            CreateHandlersConfiguration(this, EventArgs.Empty);
            OptimizatorModel.ValidationFailedEvent += OnOptimizationStopped;
            OptimizatorModel.SelectedConfigurationChanged += CreateHandlersConfiguration;
            // On a selection change the handlers run in this order: hook the configuration's
            // events, build an empty chart, then fill it from the OF history.
            OptimizatorModel.SelectedConfigurationChanged += DisplayOfPlot;
            OptimizatorModel.SelectedConfigurationChanged += UpdatePlots;
            ShutdownCommand = new DelegateCommand<System.ComponentModel.CancelEventArgs>(OnShutdown, OnCanShutDown);
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);
            rsmodel.ActiveProjectChanged += ActiveProjectChanged;
            // Runs the project handler once with a null old project and the current one, so the
            // model starts in step with any project that is already open.
            ActiveProjectChanged(new object(), new ActiveProjectChangedEventArgs(null, rsmodel.ActiveProject));
        }

        private void CreateHandlersConfiguration(object sender, EventArgs e)
        {
            if (OptimizatorModel.SelectedConfiguration == null) return;
            // IsHandler is stored on the configuration itself, so selecting it again does not
            // subscribe the same handlers twice and does not duplicate redraws.
            if (!OptimizatorModel.SelectedConfiguration.IsHandler)
            {
                OptimizatorModel.SelectedConfiguration.OptimizationStoppedEvent += OnOptimizationStopped;
                OptimizatorModel.SelectedConfiguration.CurrentOfChanged += UpdatePlots;
                // Every algorithm of the configuration is hooked, so an OF change from any of them
                // redraws the chart.
                for (var i = 0; i <= OptimizatorModel.SelectedConfiguration.OptimizatorAlgorithms.Count - 1; i++)
                    OptimizatorModel.SelectedConfiguration.OptimizatorAlgorithms[i].CurrentOFchanged += UpdatePlots;
                OptimizatorModel.SelectedConfiguration.IsHandler = true;
            }
            // The chart is rebuilt empty even for a configuration that was already hooked.
            DisplayOfPlot();
        }

        private void UpdatePlots(object sender, EventArgs e)
        {
            if (OptimizatorModel.SelectedConfiguration != null)
            {
                UpdateOfPlot();
            }
        }

        private void DisplayOfPlot(object sender, EventArgs e)
        {
            DisplayOfPlot();
        }
        /// <summary>
        /// Builds a new chart with a bottom iteration axis and a left OF axis keyed "Y1" with a
        /// minimum of 0, plus three series that show markers only. UpdateOfPlot relies on the order
        /// in which these are added.
        /// </summary>
        private void DisplayOfPlot()
        {
            var ofPlot = new PlotModel
            {
                Title = "Evolution of the OF"
            };

            var linearAxis1 = new LinearAxis
            {
                Title = "Iteration",
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            };

            ofPlot.Axes.Add(linearAxis1);

            var linearAxis2 = new LinearAxis
            {
                Title = "Objective Function",
                Position = AxisPosition.Left,
                Unit = EnumDescriptionConverter.GetEnumDescription(UnitEnum.None),
                Key = "Y1",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                Minimum = 0
            };

            ofPlot.Axes.Add(linearAxis2);

            var seriesOfPd = new LineSeries
            {
                Title = "Initial value",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle,
            };
            ofPlot.Series.Add(seriesOfPd);

            seriesOfPd = new LineSeries
            {
                Title = "Values",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle,
            };
            ofPlot.Series.Add(seriesOfPd);

            seriesOfPd = new LineSeries
            {
                Title = "Current value",
                YAxisKey = "Y1",
                LineStyle = LineStyle.None,
                MarkerType = MarkerType.Circle,
            };
            ofPlot.Series.Add(seriesOfPd);
            ofPlot.LegendPosition = LegendPosition.BottomRight;

            // Setting the value through the property raises PropertyChanged, so the view binds to
            // the new chart.
            OfPlotModel = ofPlot;
        }

        /// <summary>
        /// Splits the OF history by position: index 0 is the initial point, 1 to Length-2 are the
        /// values and the last index is the current point. For [5,4,3,2] this gives initial (0,5),
        /// values (1,4) and (2,3), and current (3,2).
        /// </summary>
        private void UpdateOfPlot()
        {
            if (ofPlotModel != null && ofPlotModel.Series.Any())
            {
                double[] valuesOfEvo = OptimizatorModel.SelectedConfiguration.Algorithm.OFEvolution.ToArray();
                // The lower bound starts from the axis's displayed minimum before any reset, and
                // changes below can only lower it.
                var minPlot = ofPlotModel.Axes[1].ActualMinimum;
                var nIter = valuesOfEvo.Length;
                // An empty history swaps in a fresh empty chart instead of plotting.
                if (!valuesOfEvo.Any())
                {
                    DisplayOfPlot();
                    return;
                }
                ((LineSeries)ofPlotModel.Series[0]).Points.Clear();
                ((LineSeries)ofPlotModel.Series[0]).Points.Add(new DataPoint(0, valuesOfEvo[0]));
                ofPlotModel.Axes[1].Reset();
                ofPlotModel.Axes[1].Minimum = valuesOfEvo.Min() - 0.01;
                // With a single value the lower bound becomes that value minus 0.01, for example 5
                // gives 4.99.
                if (valuesOfEvo.Length == 1)
                {
                    minPlot = valuesOfEvo.Min() - 0.01;
                }
                ofPlotModel.Axes[1].Maximum = valuesOfEvo.Max() + 0.01;
                if (valuesOfEvo.Length > 2)
                {
                    ((LineSeries)ofPlotModel.Series[1]).Points.Clear();
                    // Fills the intermediate points, which exist only when there are at least
                    // three values.
                    for (var i = 1; i <= valuesOfEvo.Length - 2; i++)
                    {
                        ((LineSeries)ofPlotModel.Series[1]).Points.Add(new DataPoint(i, valuesOfEvo[i]));
                    }
                }

                // With one value only the initial point is drawn; from two values on, the last
                // index is the current point.
                if (valuesOfEvo.Length > 1)
                {
                    ((LineSeries)ofPlotModel.Series[2]).Points.Clear();
                    ((LineSeries)ofPlotModel.Series[2]).Points.Add(new DataPoint(valuesOfEvo.Length - 1, valuesOfEvo[valuesOfEvo.Length - 1]));

                    // The lower bound moves down to the current value if that is lower, for
                    // example from 2.5 to 2 when the last value is 2.
                    if (valuesOfEvo.Last() < minPlot) minPlot = valuesOfEvo.Last();
                }

                ofPlotModel.Axes[0].Reset();
                ofPlotModel.Axes[0].Minimum = 0;
                // The x range runs to the count rather than the last index, so four values span 0
                // to 4.
                ofPlotModel.Axes[0].Maximum = nIter;
                ofPlotModel.Axes[1].Reset();
                // Keeps the lower bound between -1e10 and 1e6.
                if (minPlot < -1e+10)
                {
                    minPlot = -1e+10;
                }
                else
                {
                    if (minPlot > 1e+06)
                    {
                        minPlot = 1e+06;
                    }
                }
                ofPlotModel.Axes[1].Minimum = minPlot;
                // The upper bound is the largest value plus 0.01, for example 5 gives 5.01, kept
                // between -1e10 and 1e6, so 2e6 shows as 1e6.
                if (valuesOfEvo.Max() < -1e+10)
                {
                    ofPlotModel.Axes[1].Maximum = -1e+10;
                }
                else
                {
                    if (valuesOfEvo.Max() > 1e+06)
                    {
                        ofPlotModel.Axes[1].Maximum = 1e+06;
                    }
                    else
                    {
                        ofPlotModel.Axes[1].Maximum = valuesOfEvo.Max() + 0.01;
                    }
                }
                // Passing true tells OxyPlot to read the series data again before it redraws.
                ofPlotModel.InvalidatePlot(true);
            }
        }

        private static void OnLockChanged(bool obj)
        {
        }

        /// <summary>
        /// Handles ValidationFailedEvent and each configuration's OptimizationStoppedEvent. It
        /// returns early while the model is still computing, so the lock and the "Stop" label stay
        /// until the work has finished.
        /// </summary>
        private void OnOptimizationStopped(object sender, EventArgs e)
        {
            var selectedConfiguration = OptimizatorModel.SelectedConfiguration;
            if (selectedConfiguration == null || OptimizatorModel.IsComputing) return;
            TextOptimizate = "Start";
            eventAggregator.GetEvent<LockEvent>().Publish(false);
            stopping = false;
            // Raises PropertyChanged for "CanOptimize", the name of the private command condition.
            OnPropertyChanged("CanOptimize");
        }

        private async void ActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // Passes the project change to the model on the UI dispatcher and awaits that
            // operation, so the notifications below see the updated model.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => OptimizatorModel.ActiveProjectChanged(e)));

            if (e.NewProject != null)
            {
                // Raising PropertyChanged for OptimizatorModel makes bindings read the model
                // again, and the chart is then rebuilt empty for the new project.
                OnPropertyChanged("OptimizatorModel");
                DisplayOfPlot();
            }
        }
    }
}
