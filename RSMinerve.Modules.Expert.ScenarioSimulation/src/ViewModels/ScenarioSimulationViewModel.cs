/*
 * Drives the scenario-simulation screen. It wraps the RS model in a ScenarioSimulationModel,
 * mirrors that model's scenarios, input groups, IC files and parameter files into bindable
 * collections, and turns results into two OxyPlot charts. Data flows both ways through event
 * handlers. File lists edited here are copied into the model, which rebuilds its scenarios, and
 * model events (scenario list, current scenario, input datasets, database groups, active project)
 * rebuild the view models and plots. Scenario matching is by position: the i-th ScenarioViewModel
 * is drawn at x = i + 1 in the indicator chart and paired with the i-th comparator result.
 * Simulations run on a thread-pool task while IsComputing gates the start command and the shutdown
 * prompt.
 */
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Windows;
using System;
using OxyPlot;
using RSMinerve.Modules.Expert.ScenarioSimulation.Models;
using RSMinerve.Infrastructure;
using RSMinerve.RS.Tools.Calibration;
using RSMinerve.RS;
using Microsoft.Practices.Prism.Commands;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using RSMinerve.DB;
using Microsoft.Win32;
using System.IO;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.HydroObjects;
using System.Collections.Specialized;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using System.Windows.Input;
using System.Windows.Data;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.ViewModels
{
    /// <summary>
    /// Exported to MEF as a shared part, so every importer from the same container receives this
    /// one instance and its event subscriptions.
    /// </summary>
    [Export(typeof(ScenarioSimulationViewModel)), PartCreationPolicy(CreationPolicy.Shared)]
    public class ScenarioSimulationViewModel : BindableBase
    {
        #region Private fields

        /// <summary>
        /// Used to publish StatusNotificationEvent messages for export and simulation progress and
        /// errors.
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Backing field for IsComputing. OnShutdown reads the field directly, so it sees the same
        /// value without going through the property.
        /// </summary>
        private bool isComputing;
        private SeriesReference selectedSeriesReference;
        private ComparatorProxy currentComparatorProxy;
        private PlotModel selectionPlotModel;
        private PlotModel comparatorPlotModel;
        /// <summary>
        /// Passed by ref into the model's add/remove methods, so the model can replace it without
        /// going through the SelectedInputDatasets setter and its SetCheckedSeries refresh.
        /// </summary>
        private SeriesCollection selectedInputDatasets;
        /// <summary>
        /// Each of these four locks is registered with WPF for one collection, so bindings can take
        /// that lock when the collection is changed off the UI thread.
        /// </summary>
        private readonly object inputGroupLock = new object();
        private readonly object scenariosLock = new object();
        private readonly object icFilesLock = new object();
        private readonly object parameterFilesLock = new object();

        #endregion

        #region Contructors

        [ImportingConstructor]
        public ScenarioSimulationViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            // Both dependencies are mandatory. Nothing further is built if either is missing.
            if (rsmodel == null)
                throw new ArgumentNullException("rsmodel");
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException("eventAggregator");

            Model = new ScenarioSimulationModel(rsmodel);
            // The solver-backed properties and most CanExecute checks read ActiveProject, so a
            // project switch has to refresh them through OnActiveProjectChanged.
            rsmodel.ActiveProjectChanged += OnActiveProjectChanged;

            IndicatorViewModels = new List<IndicatorViewModel>();
            ModelViewModels = new List<TVModelViewModel>();

            InputGroupViewModels = new ObservableCollection<InputGroupViewModel>();
            // EnableCollectionSynchronization lets the bound views accept changes made from other
            // threads, provided the changer holds the matching lock.
            BindingOperations.EnableCollectionSynchronization(InputGroupViewModels, inputGroupLock);
            ScenarioViewModels = new ObservableCollection<ScenarioViewModel>();
            BindingOperations.EnableCollectionSynchronization(ScenarioViewModels, scenariosLock);

            ICFiles = new ObservableCollection<ScenarioFile>();
            BindingOperations.EnableCollectionSynchronization(ICFiles, icFilesLock);
            // The file collections are hooked before any file can be added, so every later Add or
            // Remove is copied into Model and triggers Model.CreateScenarios.
            ICFiles.CollectionChanged += OnICFilesCollectionChanged;
            ParameterFiles = new ObservableCollection<ScenarioFile>();
            BindingOperations.EnableCollectionSynchronization(ParameterFiles, parameterFilesLock);
            ParameterFiles.CollectionChanged += OnParameterFilesCollectionChanged;

            // ActiveProject may be null at startup, in which case the tree root is built with a
            // null model.
            ModelViewModel = new TVModelViewModel(Model.RSModel.ActiveProject?.Model, null);
            ModelViewModels.Add(ModelViewModel);

            SetSelectionFromTreeViewCommand = new DelegateCommand<object>(SetSelectionFromTreeView, CanSetSelectionFromTreeView);

            ExportPlotToExcelCommand = new DelegateCommand(ExportPlotToExcel, CanExportPlotToExcel);
            RefreshSelectionPlotCommand = new DelegateCommand(RefreshSelectionPlot, CanRefreshSelectionPlot);
            RefreshComparatorPlotCommand = new DelegateCommand(RefreshComparatorPlot, CanRefreshComparatorPlot);
            StartSimulationCommand = new DelegateCommand(StartSimulation, CanStartSimulation);
            StopSimulationCommand = new DelegateCommand(StopSimulation, CanStopSimulation);
            AddICFilesCommand = new DelegateCommand(AddICFiles, CanAddICFiles);
            AddParameterFilesCommand = new DelegateCommand(AddParameterFiles, CanAddParameterFiles);

            ShutdownCommand = new DelegateCommand<CancelEventArgs>(OnShutdown, OnCanShutDown);
            // Joining the host's composite shutdown command lets OnShutdown veto application exit
            // while a simulation runs.
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);

            // IndicatorViewModels is built in the order of a fresh Comparator's indicators.
            // DisplayComparatorPlot indexes it by each comparator's indicator position, so both
            // lists must keep the same order and length.
            Comparator comp = new Comparator();
            foreach (Indicator ind in comp.Indicators)
            {
                IndicatorViewModels.Add(new IndicatorViewModel(ind.Name, ind.ShortName));
            }

            // Each scenario view model is hooked so that any property change re-runs
            // FocusOnSelectedScenarios.
            foreach (Scenario scenario in Model.Scenarios)
            {
                ScenarioViewModel svm = new ScenarioViewModel(scenario);
                svm.PropertyChanged += OnScenarioSelectionChanged;
                ScenarioViewModels.Add(svm);
            }

            Model.CurrentScenarioChanged += OnCurrentScenarioChanged;
            Model.ScenariosUpdated += OnScenariosChanged;
            Model.InputDatasetsChanged += OnInputDatasetsChanged;

            Model.RSModel.DatabaseService.DatabaseChanged += OnDatabaseChanged;
            // Only the database present now is hooked here. A database that arrives later is
            // hooked in OnDatabaseChanged.
            if (Model.RSModel.DatabaseService.Database != null)
                Model.RSModel.DatabaseService.Database.Groups.CollectionChanged += GroupsCollectionChanged;
            // Subscribed after the initial fill, so the adds above do not reach
            // OnScenarioViewModelsChanged. That handler reacts only to removals anyway.
            ScenarioViewModels.CollectionChanged += OnScenarioViewModelsChanged;

            // Builds the initial plots and input tree from whatever state the model already holds.
            // Both plots fall back to an empty PlotModel when there is nothing to show.
            DisplaySelectionPlot();
            DisplayComparatorPlot();
            SetInputViewModels();
        }

        #endregion

        #region Public properties

        public ScenarioSimulationModel Model { get; set; }

        public TVModelViewModel ModelViewModel { get; }
        public List<TVModelViewModel> ModelViewModels { get; }

        public List<IndicatorViewModel> IndicatorViewModels { get; }
        public ObservableCollection<ScenarioViewModel> ScenarioViewModels { get; }

        public ObservableCollection<InputGroupViewModel> InputGroupViewModels { get; }

        public ObservableCollection<ScenarioFile> ICFiles { get; }
        public ObservableCollection<ScenarioFile> ParameterFiles { get; }

        public bool IsComputing { get => isComputing; set => SetProperty(ref isComputing, value); }

        public SeriesReference SelectedSeriesReference
        {
            get => selectedSeriesReference;
            set
            {
                // Every assignment rebuilds the selection plot, even when SetProperty found the
                // value unchanged.
                SetProperty(ref selectedSeriesReference, value);
                DisplaySelectionPlot();
            }
        }

        public SeriesCollection SelectedInputDatasets
        {
            get => selectedInputDatasets;
            set
            {
                // The setter also re-syncs the input tree's expansion and check marks. Assignments
                // made through the field by ref skip this.
                SetProperty(ref selectedInputDatasets, value);
                SetCheckedSeries();
            }
        }

        public ComparatorProxy CurrentComparatorProxy
        {
            get => currentComparatorProxy;
            set
            {
                // Replacing the proxy rebuilds the indicator chart. FocusPlotOnSelectedScenarios
                // needs a non-null proxy before it draws any annotation.
                SetProperty(ref currentComparatorProxy, value);
                DisplayComparatorPlot();
            }
        }
        public PlotModel SelectionPlotModel { get => selectionPlotModel; set => SetProperty(ref selectionPlotModel, value); }
        public PlotModel ComparatorPlotModel { get => comparatorPlotModel; set => SetProperty(ref comparatorPlotModel, value); }

        public int CustomDt
        {
            // The four solver properties read and write through the active project's Solver and
            // hold no state here. Without a project they report 0 or Seconds, and writes are
            // dropped.
            get => Model.RSModel.ActiveProject != null ? Model.RSModel.ActiveProject.Solver.CustomDt : 0;
            set
            {
                if (Model.RSModel.ActiveProject != null)
                    Model.RSModel.ActiveProject.Solver.CustomDt = value;
                // A change to CustomDt also raises notifications for the save interval and its
                // unit, so bindings re-read those from the solver.
                OnPropertyChanged("CustomDt");
                OnPropertyChanged("CustomDtSave");
                OnPropertyChanged("CustomDtSaveUnit");
            }
        }
        public int CustomDtSave
        {
            get => Model.RSModel.ActiveProject != null ? Model.RSModel.ActiveProject.Solver.CustomDtSave : 0;
            set
            {
                if (Model.RSModel.ActiveProject != null)
                    Model.RSModel.ActiveProject.Solver.CustomDtSave = value;
                OnPropertyChanged("CustomDtSave");
            }
        }

        /// <summary>
        /// The time-step unit lists keep only enum members whose integer value is at most 3. The
        /// save list allows up to 4, so it offers one value more than DtTypes.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => (int)m <= 3);
        public IEnumerable<DtUnitEnum> DtSaveTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => (int)m <= 4);
        public DtUnitEnum CustomDtUnit
        {
            get => Model.RSModel.ActiveProject != null ? Model.RSModel.ActiveProject.Solver.CustomDtUnit : DtUnitEnum.Seconds;
            set
            {
                if (Model.RSModel.ActiveProject != null)
                    Model.RSModel.ActiveProject.Solver.CustomDtUnit = value;
                // Changing the unit also re-notifies the numeric step, so the bound value is
                // re-read from the solver.
                OnPropertyChanged("CustomDtUnit");
                OnPropertyChanged("CustomDt");
            }
        }
        public DtUnitEnum CustomDtSaveUnit
        {
            get => Model.RSModel.ActiveProject != null ? Model.RSModel.ActiveProject.Solver.CustomDtSaveUnit : DtUnitEnum.Seconds;
            set
            {
                if (Model.RSModel.ActiveProject != null)
                    Model.RSModel.ActiveProject.Solver.CustomDtSaveUnit = value;
                OnPropertyChanged("CustomDtSaveUnit");
                OnPropertyChanged("CustomDtSave");
            }
        }
        #endregion

        #region Commands

        public DelegateCommand<object> SetSelectionFromTreeViewCommand { get; private set; }
        private bool CanSetSelectionFromTreeView(object param)
        {
            return true;
        }
        private void SetSelectionFromTreeView(object param)
        {
            // Only dataset nodes are handled. Group nodes and any other parameter are ignored.
            if (!(param is InputDatasetViewModel))
                return;
            InputDatasetViewModel vm = (InputDatasetViewModel)param;
            //Add or remove dataset to/from series datasets based on IsSelected property 
            if (vm.IsSelected)
            {
                // When the model refuses the dataset, the checkbox is cleared again so the tree
                // does not show a dataset that is not in the selection.
                if (!Model.AddToSeriesDatasets(vm.Dataset, ref selectedInputDatasets))
                    vm.IsSelected = false;
            }
            else
                Model.RemoveFromSeriesDatasets(vm.Dataset, ref selectedInputDatasets);
        }

        public DelegateCommand ExportPlotToExcelCommand { get; private set; }
        private bool CanExportPlotToExcel()
        {
            // Export needs an active project with a non-empty series selection. ExportPlotToExcel
            // dereferences ActiveProject.Model without checking it again.
            return
                Model.RSModel.ActiveProject != null &&
                Model.RSModel.ActiveProject.CurrentSeriesSelection != null &&
                Model.RSModel.ActiveProject.CurrentSeriesSelection.Count > 0;
        }
        private void ExportPlotToExcel()
        {
            // The suggested name is the last path segment of the cleaned project description plus
            // "_Results"; a description of "Valley" gives "Valley_Results".
            SaveFileDialog sfd = new SaveFileDialog()
            {
                AddExtension = true,
                DefaultExt = "xlsx",
                Filter = "Excel file (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv|Aquatool input file (*.apo)|*.apo",
                FilterIndex = 0,
                Title = "RS MINERVE - Export Results to...",
                FileName = new FileInfo(RSApplication.CleanUpPath(Model.RSModel.ActiveProject.Model.Description)).Name + "_Results"
            };

            if (sfd.ShowDialog() == true && sfd.FileName != string.Empty)
            {
                try
                {
                    // The branches treat FilterIndex as 1-based, in the order of the Filter
                    // string: 1 is xlsx, 2 is csv and 3 is apo. Any other index exports nothing
                    // but still reports success.
                    if (sfd.FilterIndex == 1)
                        Model.RSModel.ExportResultsToExcel(sfd.FileName);
                    else if (sfd.FilterIndex == 2)
                        Model.RSModel.ExportResultsToCsv(sfd.FileName);
                    else if (sfd.FilterIndex == 3)
                        Model.RSModel.ExportResultsToApo(sfd.FileName);
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Results exported to {0}", sfd.FileName), false, null));
                }
                catch (Exception ex)
                {
                    // The failure is shown, published as a status notification with the exception,
                    // and then rethrown to the caller.
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }

            }
        }

        public DelegateCommand RefreshSelectionPlotCommand { get; private set; }
        private bool CanRefreshSelectionPlot()
        {
            return
                Model.RSModel.ActiveProject != null &&
                Model.RSModel.ActiveProject.CurrentSeriesSelection != null &&
                Model.RSModel.ActiveProject.CurrentSeriesSelection.Count > 0;
        }
        private void RefreshSelectionPlot()
        {
            DisplaySelectionPlot();
        }

        public DelegateCommand RefreshComparatorPlotCommand { get; private set; }
        private bool CanRefreshComparatorPlot()
        {
            return
                Model.RSModel.ActiveProject != null &&
                Model.ComparatorOverview.Count > 0;
        }
        private void RefreshComparatorPlot()
        {
            DisplayComparatorPlot();
            FocusPlotOnSelectedScenarios();
        }

        public DelegateCommand StartSimulationCommand { get; private set; }
        private bool CanStartSimulation()
        {
            // All operands are always evaluated here, so Model.Scenarios is read even when no
            // project is active. A running simulation must finish or stop before another starts.
            return Model.RSModel.ActiveProject != null & Model.Scenarios.Any() & !IsComputing;
        }
        /// <summary>
        /// async void so it can be bound directly as a command. IsComputing is raised before the
        /// work starts, so CanStartSimulation turns false at once.
        /// </summary>
        private async void StartSimulation()
        {
            if (Model.RSModel.ActiveProject == null)
                return;
            var simulationStart = DateTime.Now;
            IsComputing = true;
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Computing...", false, null));
            UpdateStartStopCommandsCanExecute();
            try
            {
                // With ConfigureAwait(false) the remainder of this method, including the finally
                // block, can run on a thread-pool thread rather than the UI thread.
                await StartSimulationAsync().ConfigureAwait(false);
                // The elapsed time is truncated to whole seconds: 12.8 s is reported as 12.
                int simulationTime = (int)(DateTime.Now - simulationStart).TotalSeconds;
                eventAggregator.GetEvent<StatusNotificationEvent>().
                    Publish(new StatusNotification(string.Format("Simulation completed in {0} seconds", simulationTime), false, null));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                // After the message box and notification the exception is rethrown. The finally
                // block below still resets IsComputing and the command states.
                throw;
            }
            finally
            {
                IsComputing = false;
                UpdateStartStopCommandsCanExecute();
            }
        }
        private Task StartSimulationAsync()
        {
            // Model.StartSimulation runs synchronously inside a thread-pool task, so the UI thread
            // stays free while it works.
            return Task.Run(() => Model.StartSimulation());
        }

        public DelegateCommand StopSimulationCommand { get; private set; }
        private bool CanStopSimulation()
        {
            // Stopping is offered whenever a project is active and the model's StopSim flag is not
            // already set. It does not check IsComputing.
            return Model.RSModel.ActiveProject != null && !Model.StopSim;
        }
        private void StopSimulation()
        {
            Model.StopSimulation();
        }

        public DelegateCommand AddICFilesCommand { get; private set; }
        private bool CanAddICFiles()
        {
            return Model.RSModel.ActiveProject != null;
        }
        private void AddICFiles()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                CheckFileExists = true,
                Multiselect = true
            };

            // Each chosen path is added on its own, so OnICFilesCollectionChanged and
            // Model.CreateScenarios run once per file.
            if (openFileDialog.ShowDialog() == true)
            {
                foreach (string fileName in openFileDialog.FileNames)
                {
                    ICFiles.Add(new ScenarioFile(fileName));
                }
            }
        }

        public DelegateCommand AddParameterFilesCommand { get; private set; }
        private bool CanAddParameterFiles()
        {
            return Model.RSModel.ActiveProject != null;
        }
        private void AddParameterFiles()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                CheckFileExists = true,
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                foreach (string fileName in openFileDialog.FileNames)
                {
                    // As with IC files, every added file is copied into Model.ParameterFiles and
                    // scenarios are rebuilt once per file.
                    ParameterFiles.Add(new ScenarioFile(fileName));
                }
            }
        }

        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }
        private void OnShutdown(CancelEventArgs args)
        {
            // Shutdown goes ahead silently when no simulation is running.
            if (!isComputing)
                return;
            MessageBoxResult dr = MessageBox.Show("Do you want to stop the Scenario Simulation", "Expert: Scenario Simulation", MessageBoxButton.YesNo);
            // Yes asks the model to stop and lets shutdown continue. No sets Cancel so the host
            // aborts the shutdown.
            if (dr == MessageBoxResult.Yes)
                StopSimulation();
            else
                args.Cancel = true;
        }
        private bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        public void Close()
        {
            // Teardown is left entirely to the model. The event subscriptions made in the
            // constructor are not removed here.
            Model.Close();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Build Input groups models.
        /// </summary>
        private void SetInputViewModels()
        {
            Database database = Model.RSModel.DatabaseService.Database;
            // The group list is rebuilt from scratch. Each database group gets one view model,
            // collapsed and pre-selected.
            InputGroupViewModels.Clear();
            if (database != null && database.Groups.Count > 0)
            {
                foreach (Group group in database.Groups)
                {
                    InputGroupViewModels.Add(new InputGroupViewModel(group) { IsExpanded = false, IsSelected = true });
                }
            }
            // Whenever datasets exist, the first one becomes the selection, replacing any earlier
            // choice. The setter then re-syncs the tree's check marks.
            if (Model.InputDatasets.Any())
                SelectedInputDatasets = Model.InputDatasets.First();
            if (Model.InputDatasets.Any() && (selectedInputDatasets == null || !Model.InputDatasets.Contains(selectedInputDatasets)))
                SelectedInputDatasets = Model.InputDatasets.First();

        }

        /// <summary>
        /// Update the checked input series in SeriesInputTreeView
        /// </summary>
        private void SetCheckedSeries()
        {
            // With no selection the tree is left as it is, neither collapsed nor unchecked.
            if (selectedInputDatasets == null)
                return;
            // First pass: groups still flagged HasDummyChild are collapsed so that only groups
            // holding a selected dataset end up expanded.
            foreach (InputGroupViewModel gvm in InputGroupViewModels)
            {
                if (gvm.HasDummyChild)
                    gvm.IsExpanded = false;
            }
            foreach (InputGroupViewModel gvm in InputGroupViewModels)
            {
                if (gvm.HasDummyChild)
                {
                    foreach (Dataset dataset in gvm.Group.Datasets)
                    {
                        // Matching uses ==, so a group is expanded only when the selection holds a
                        // Dataset that compares equal to one of the group's own.
                        var tmpSearch = from item in selectedInputDatasets where item == dataset select item;
                        if (tmpSearch.Any())
                        {
                            gvm.IsExpanded = true;
                            break;
                        }
                    }
                }
                // Tested again instead of using else, so a group whose flag changed when it was
                // expanded above has its children synced in the same pass.
                if (!gvm.HasDummyChild)
                {
                    gvm.IsExpanded = false;
                    // A loaded group is collapsed first and expanded again only if one of its
                    // dataset nodes is selected. Each node's check mark is set to whether its
                    // dataset is in the selection.
                    foreach (InputDatasetViewModel dvm in gvm.Children.OfType<InputDatasetViewModel>())
                    {
                        Dataset dataset = dvm.Dataset;
                        // Nodes without a dataset are skipped and their check state is left
                        // unchanged.
                        if (dataset == null)
                            continue;

                        var tmpSearch = from item in selectedInputDatasets where item == dataset select item;
                        if (tmpSearch.Any())
                        {
                            gvm.IsExpanded = true;
                            dvm.IsSelected = true;
                            gvm.IsExpanded = true;
                        }
                        else dvm.IsSelected = false;
                    }
                }
            }
        }

        private void FocusOnSelectedScenarios()
        {
            // Both plots are rebuilt before the annotations are drawn. Annotations added earlier
            // would go onto a PlotModel that DisplayComparatorPlot then replaces.
            DisplaySelectionPlot();
            DisplayComparatorPlot();
            FocusPlotOnSelectedScenarios();
            FocusGridOnSelectedScenarios();
        }
        private void FocusPlotOnSelectedScenarios()
        {
            // Old markers are removed first, so only the currently selected scenarios are marked.
            comparatorPlotModel.Annotations.Clear();

            if (comparatorPlotModel != null && currentComparatorProxy != null)
            {
                for (int i = 0; i <= ScenarioViewModels.Count - 1; i++)
                {
                    if (ScenarioViewModels[i].IsSelected)
                    {
                        var annot = new LineAnnotation()
                        {
                            Type = LineAnnotationType.Vertical,
                            X = i + 1,
                            Color = OxyColors.GreenYellow,
                            Layer = AnnotationLayer.BelowSeries,
                            StrokeThickness = 2.0,
                            Text = ScenarioViewModels[i].Scenario.Name,
                            TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                            TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                            TextOrientation = AnnotationTextOrientation.AlongLine
                        };
                        comparatorPlotModel.Annotations.Add((Annotation)annot);
                        // The plot is invalidated after each added marker, so it redraws once per
                        // selected scenario.
                        comparatorPlotModel.InvalidatePlot(true);
                    }
                }
            }
        }
        private void FocusGridOnSelectedScenarios()
        {
            if (currentComparatorProxy == null)
                return;
            int nResults = currentComparatorProxy.Results.Count;
            if (nResults == 0)
                return;
            // Results are paired with scenarios by index. With 5 results and 4 scenario view
            // models the method returns without copying anything.
            if (ScenarioViewModels.Count < nResults)
                return;
            for (int i = 0; i <= currentComparatorProxy.Results.Count - 1; i++)
            {
                // Copies each scenario's selection onto the comparator result at the same
                // position, so the results grid highlights the same scenarios.
                currentComparatorProxy.Results[i].IsSelected = ScenarioViewModels[i].IsSelected;
            }
        }

        private void DisplaySelectionPlot()
        {
            // An empty PlotModel is shown when there is no active project or its series selection
            // is missing or empty.
            if ((Model.RSModel.ActiveProject?.CurrentSeriesSelection == null) || (Model.RSModel.ActiveProject.CurrentSeriesSelection.Count == 0))
                SelectionPlotModel = new PlotModel();
            else
            {
                // A new selection container with the same name holds only the visible references.
                // LoadValuesFromDataset then fills this container instead of the project's own
                // selection object.
                SeriesSelection currentSerieSelection = new SeriesSelection(Model.RSModel.ActiveProject.CurrentSeriesSelection.Name);
                currentSerieSelection.AddRange(Model.RSModel.ActiveProject.CurrentSeriesSelection.Where(item => item.IsVisible).ToList());
                if (!currentSerieSelection.Any(x => x.IsVisible))
                    SelectionPlotModel = new PlotModel();
                else
                {
                    //Build plot using scenario results
                    PlotModel model = null;
                    // Placeholder until a second unit is found. It is compared only once a third
                    // axis exists, so its default value is never used for matching.
                    Parameter secondType = new Parameter();

                    for (int i = 0; i <= ScenarioViewModels.Count - 1; i++)
                    {
                        Scenario scenario = ScenarioViewModels[i].Scenario;
                        // A scenario's full dataset is preferred over its selection dataset.
                        // Failed, unselected or dataset-less scenarios add no lines.
                        var dataset = scenario.FullDataset ?? scenario.SelectionDataset;
                        if (dataset == null || scenario.Failed || !ScenarioViewModels[i].IsSelected)
                            continue;
                        //Replace series values with values from current scenario dataset
                        RSModel.LoadValuesFromDataset(ref currentSerieSelection, dataset);
                        // The loader takes the selection by ref and may replace it. A null result
                        // skips only this scenario, and later scenarios use whatever the variable
                        // now holds.
                        if (currentSerieSelection == null)
                            continue;
                        var refSerie = currentSerieSelection.FirstOrDefault(x => x.IsVisible);
                        if (refSerie == null)
                        {
                            SelectionPlotModel = new PlotModel();
                            return;
                        }
                        // The first visible series fixes the left axis unit. Each later scenario
                        // recomputes it from the same first visible series.
                        Parameter parameter1 = refSerie.Parameter;
                        if (model == null)
                        {
                            // The model and both base axes are created only for the first scenario
                            // that produces data. If no scenario qualifies, model stays null and
                            // SelectionPlotModel is set to null.
                            model = new PlotModel { Title = Model.RSModel.ActiveProject.Model.Description };
                            var xAxis = new DateTimeAxis()
                            {
                                Title = "Date",
                                Position = AxisPosition.Bottom,
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Dot
                            };
                            model.Axes.Add(xAxis);
                            var yAxis = new LinearAxis()
                            {
                                Position = AxisPosition.Left,
                                Title = EnumDescriptionConverter.GetEnumDescription(parameter1.Type),
                                Unit = EnumDescriptionConverter.GetEnumDescription(parameter1.CustomUnit),
                                Key = "Y1",
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Dot
                            };
                            model.Axes.Add(yAxis);
                        }

                        //for each series, create plotmodel lineserie
                        int nValues = currentSerieSelection.SavedTimes.Length;
                        for (int j = 0; j <= currentSerieSelection.Count - 1; j++)
                        {
                            refSerie = currentSerieSelection[j];
                            if (!refSerie.IsVisible)
                                continue;
                            // Series in the first unit go on Y1. The first series in any other
                            // unit creates the right-hand Y2 axis, and later series in that same
                            // unit join Y2. A third unit is dropped: for units A, A, B, C the two
                            // A series use Y1, B creates Y2, and C is not plotted.
                            if (refSerie.Parameter.Unit == parameter1.Unit)
                            {
                                var lineSerie = CreateLineSeries(refSerie, scenario, "Y1");
                                AddPointsToLineSeries(ref lineSerie, refSerie, currentSerieSelection.SavedTimes, nValues);
                                model.Series.Add(lineSerie);
                            }
                            else if (model.Axes.Count == 2)
                            {
                                secondType = refSerie.Parameter;
                                var yAxis = new LinearAxis()
                                {
                                    Title = EnumDescriptionConverter.GetEnumDescription(secondType.Type),
                                    Position = AxisPosition.Right,
                                    Unit = EnumDescriptionConverter.GetEnumDescription(secondType.CustomUnit),
                                    Key = "Y2"
                                };
                                model.Axes.Add(yAxis);
                                var lineSerie = CreateLineSeries(refSerie, scenario, "Y2");
                                AddPointsToLineSeries(ref lineSerie, refSerie, currentSerieSelection.SavedTimes, nValues);
                                model.Series.Add(lineSerie);
                            }
                            else if (model.Axes.Count > 2 && refSerie.Parameter.Unit == secondType.Unit)
                            {
                                var lineSerie = CreateLineSeries(refSerie, scenario, "Y2");
                                AddPointsToLineSeries(ref lineSerie, refSerie, currentSerieSelection.SavedTimes, nValues);
                                model.Series.Add(lineSerie);
                            }
                        }
                    }

                    SelectionPlotModel = model;
                }
            }
        }
        private LineSeries CreateLineSeries(SeriesReference seriesReference, Scenario scenario, string axisKey)
        {
            // Series references without a hydro object throw here, and the exception leaves
            // DisplaySelectionPlot with the plot left unchanged.
            if (seriesReference.HydroObject == null)
                throw new NotImplementedException();

            return new LineSeries
            {
                Title = seriesReference.ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(seriesReference.HydroObject.Type) + ") - " + seriesReference.Parameter.CustomLongName + " - " + scenario.Name,
                YAxisKey = axisKey,
                TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}",
            };
        }
        private void AddPointsToLineSeries(ref LineSeries lineSeries, SeriesReference seriesReference, DateTime[] times, int valuesCount)
        {
            // Points are added only when the series has exactly one value per saved time.
            // Otherwise the series is left empty rather than misaligned.
            if (seriesReference.Count == valuesCount)
            {
                for (int k = 0; k <= valuesCount - 1; k++)
                {
                    lineSeries.Points.Add(new DataPoint(
                        DateTimeAxis.ToDouble(times[k]),
                        Units.Instance.Convert(seriesReference.Values[k], seriesReference.Parameter.Unit, seriesReference.Parameter.CustomUnit)));
                }
            }
        }

        private void DisplayComparatorPlot()
        {
            // A chart is built only when the first comparator proxy already has results. Otherwise
            // an empty PlotModel replaces any previous chart.
            if (Model.ComparatorOverview.Count > 0 && Model.ComparatorOverview.First().Results.Any())
            {
                PlotModel model = new PlotModel() { Title = "Indicators", LegendPosition = LegendPosition.BottomRight };
                LinearAxis xAxis = new LinearAxis()
                {
                    Title = "Scenario",
                    Position = AxisPosition.Bottom,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                };
                model.Axes.Add(xAxis);

                LinearAxis yAxis = new LinearAxis()
                {
                    Title = "Indicator value",
                    Position = AxisPosition.Left,
                    Unit = EnumDescriptionConverter.GetEnumDescription(UnitEnum.Undefined),
                    Key = "Y1",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                model.Axes.Add(yAxis);

                foreach (ComparatorProxy comp in Model.ComparatorOverview)
                {
                    if (comp.IsSelected)
                    {
                        for (int j = 0; j <= comp.Comparator.Indicators.Count - 1; j++)
                        {
                            // The indicator index j is used both for the display flags built in
                            // the constructor and for the columns of IndicatorResults, so all must
                            // list indicators in the same order.
                            if (IndicatorViewModels[j].IsDisplayed)
                            {
                                LineSeries line = new LineSeries
                                {
                                    Title = comp.Comparator.Indicators[j].Name + " - " + comp.Comparator.Description,
                                    YAxisKey = "Y1",
                                    MarkerType = MarkerType.Diamond
                                };

                                for (int i = 0; i <= comp.Results.Count - 1; i++)
                                {
                                    // Result i is plotted at x = i + 1. Three results give points
                                    // at x = 1, 2 and 3, in line with the scenario markers.
                                    line.Points.Add(new DataPoint(i + 1, comp.Results[i].IndicatorResults[j]));
                                }
                                model.Series.Add(line);
                            }
                        }
                    }
                }
                ComparatorPlotModel = model;
            }
            else
            {
                ComparatorPlotModel = new PlotModel();
            }
        }

        private void UpdateStartStopCommandsCanExecute()
        {
            // Only the two simulation commands depend on IsComputing and StopSim, so only they are
            // refreshed around a run.
            StartSimulationCommand.RaiseCanExecuteChanged();
            StopSimulationCommand.RaiseCanExecuteChanged();
        }

        private void UpdateCommandsCanExecute()
        {
            // Refreshes every command whose CanExecute tests the active project, used when that
            // project changes.
            ExportPlotToExcelCommand.RaiseCanExecuteChanged();
            RefreshComparatorPlotCommand.RaiseCanExecuteChanged();
            RefreshSelectionPlotCommand.RaiseCanExecuteChanged();
            StartSimulationCommand.RaiseCanExecuteChanged();
            StopSimulationCommand.RaiseCanExecuteChanged();
            AddICFilesCommand.RaiseCanExecuteChanged();
            AddParameterFilesCommand.RaiseCanExecuteChanged();
        }

        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // The solver properties read through ActiveProject, so bindings must re-read all four
            // after a project switch.
            OnPropertyChanged("CustomDt");
            OnPropertyChanged("CustomDtSave");
            OnPropertyChanged("CustomDtUnit");
            OnPropertyChanged("CustomDtSaveUnit");
            UpdateCommandsCanExecute();
        }
        private void OnCurrentScenarioChanged(object sender, EventArgs e)
        {
            foreach (ScenarioViewModel svm in ScenarioViewModels)
            {
                // Exactly the scenario equal to Model.CurrentScenario ends up selected. Each
                // change that raises PropertyChanged also triggers a refresh through
                // OnScenarioSelectionChanged, and one more full refresh follows below.
                svm.IsSelected = svm.Scenario == Model.CurrentScenario;
            }
            FocusOnSelectedScenarios();
        }
        private void OnScenariosChanged(object sender, EventArgs e)
        {
            foreach (ScenarioViewModel svm in ScenarioViewModels)
            {
                // Handlers are detached before the old view models are dropped, so they stop
                // triggering plot refreshes.
                svm.PropertyChanged -= OnScenarioSelectionChanged;
            }
            // Clear raises a Reset event, not Remove, so OnScenarioViewModelsChanged does not
            // delete these scenarios from the model.
            ScenarioViewModels.Clear();
            // Rebuilt in Model.Scenarios order, which is the order the plot indexes and the
            // comparator results rely on.
            foreach (Scenario scenario in Model.Scenarios)
            {
                ScenarioViewModel svm = new ScenarioViewModel(scenario);
                svm.PropertyChanged += OnScenarioSelectionChanged;
                ScenarioViewModels.Add(svm);
            }
            StartSimulationCommand.RaiseCanExecuteChanged();
            OnPropertyChanged("ScenarioViewModels");
        }
        private void OnInputDatasetsChanged(object sender, EventArgs e)
        {
            // The default view over the model's dataset list is refreshed before the tree is
            // rebuilt and the first dataset is selected again.
            CollectionViewSource.GetDefaultView(Model.InputDatasets).Refresh();
            SetInputViewModels();
        }
        private void OnDatabaseChanged(object sender, EventArgs e)
        {
            // Hooks the groups of the newly loaded database so later group adds and removes reach
            // the input tree.
            if (Model.RSModel.DatabaseService.Database != null)
                Model.RSModel.DatabaseService.Database.Groups.CollectionChanged += GroupsCollectionChanged;
        }
        private void GroupsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Group group in e.NewItems.OfType<Group>())
                    {
                        // Groups added later get a view model with default expansion and
                        // selection, unlike the collapsed, pre-selected ones that
                        // SetInputViewModels builds.
                        InputGroupViewModels.Add(new InputGroupViewModel(group));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Matches view models by their Group, collecting them first so the collection
                    // is not changed while it is being enumerated. Reset, Replace and Move are
                    // ignored.
                    var toRemove = InputGroupViewModels.Where(x => e.OldItems.OfType<Group>().Contains(x.Group)).ToList();
                    foreach (InputGroupViewModel item in toRemove)
                    {
                        if (InputGroupViewModels.Contains(item))
                            InputGroupViewModels.Remove(item);
                    }
                    break;
            }
        }
        private void OnScenarioViewModelsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only removals, for instance deleting a row in a bound grid, are pushed back to the
            // model. Adds and resets are not.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (ScenarioViewModel svm in e.OldItems.OfType<ScenarioViewModel>())
                {
                    Model.RemoveScenario(svm.Scenario);
                }
            }
        }
        private void OnScenarioSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts to any property change of a scenario view model, not only IsSelected, by
            // rebuilding both plots and the markers.
            FocusOnSelectedScenarios();
        }
        private void OnICFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Adds and removes are copied one by one, and Contains keeps the model list free
                // of files it already holds by ScenarioFile equality.
                case NotifyCollectionChangedAction.Add:
                    foreach (ScenarioFile file in e.NewItems.OfType<ScenarioFile>())
                    {
                        if (!Model.ICFiles.Contains(file))
                            Model.ICFiles.Add(file);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (ScenarioFile file in e.OldItems.OfType<ScenarioFile>())
                    {
                        if (Model.ICFiles.Contains(file))
                            Model.ICFiles.Remove(file);
                    }
                    break;
                // Any other action (Reset, Replace, Move) copies the whole visible list into the
                // model again.
                default:
                    Model.ICFiles.Clear();
                    Model.ICFiles.AddRange(ICFiles);
                    break;
            }
            // Scenarios are regenerated after every change, so each file added from the dialog
            // causes its own rebuild.
            Model.CreateScenarios();
        }
        private void OnParameterFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ScenarioFile file in e.NewItems.OfType<ScenarioFile>())
                    {
                        if (!Model.ParameterFiles.Contains(file))
                            Model.ParameterFiles.Add(file);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (ScenarioFile file in e.OldItems.OfType<ScenarioFile>())
                    {
                        if (Model.ParameterFiles.Contains(file))
                            Model.ParameterFiles.Remove(file);
                    }
                    break;
                // Same full resync as for IC files, so the model's parameter list again equals
                // ParameterFiles.
                default:
                    Model.ParameterFiles.Clear();
                    Model.ParameterFiles.AddRange(ParameterFiles);
                    break;
            }
            // Each change to the parameter files regenerates the scenario set.
            // Model.ScenariosUpdated, if raised, then rebuilds ScenarioViewModels through
            // OnScenariosChanged.
            Model.CreateScenarios();
        }
        #endregion
    }
}
