/*
 * Drives a time-slice simulation screen on top of a TimeSliceSimulationModel built from the shared
 * RSModel. The model raises events when its time slices, current slice or input datasets change,
 * and the handlers here rebuild the bound collections: a tree of input groups and datasets, and a
 * list of time slice view models. Any property change on a time slice view model redraws two
 * OxyPlot charts and then focuses them on the selected slices. The selection chart shows the
 * active project's visible series, and the comparator chart shows indicator values per slice. A
 * run goes through StartSimulation, which executes the model's simulation on a thread-pool task
 * while IsComputing keeps the start command disabled.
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
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Base;
using RSMinerve.Infrastructure;
using RSMinerve.RS.Tools.Calibration;
using RSMinerve.Modules.Expert.TimeSliceSimulation.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System.Windows.Data;
using RSMinerve.RS.Events;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using System.Windows.Input;
using Microsoft.Win32;
using OxyPlot.Annotations;
using RSMinerve.Base.Converters;
using RSMinerve.DB;

namespace RSMinerve.Modules.Expert.TimeSliceSimulation.ViewModels
{
    /// <summary>
    /// MEF shares a single instance per container, so every import receives the same object and the
    /// same event subscriptions.
    /// </summary>
    [Export(typeof(TimeSliceSimulationViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TimeSliceSimulationViewModel : BindableBase
    {
        /// <summary>
        /// Used only to publish StatusNotificationEvent messages for progress, completion, exports
        /// and errors.
        /// </summary>
        private readonly IEventAggregator eventAggregator;

        #region Attributes
        /// <summary>
        /// Indicates whether a computation is running
        /// </summary>
        private bool isComputing;

        /// <summary>
        /// Object used to synchronize a collection binding
        /// </summary>
        private readonly object inputGroupLock = new object();

        /// <summary>
        /// Object used to synchronize a collection binding
        /// </summary>
        private readonly object timeSlicesLock = new object();

        /// <summary>
        /// Series reference currently selected in tree view
        /// </summary>
        private SeriesReference selectedSeriesReference;

        /// <summary>
        /// Current comparator proxy
        /// </summary>
        private ComparatorProxy currentComparatorProxy;

        /// <summary>
        /// Plot displayed in the plotview above the grid
        /// </summary>
        private PlotModel selectionPlotModel;

        /// <summary>
        /// Plot displayed in the plotview bleow the grid
        /// </summary>
        private PlotModel comparatorPlotModel;

        /// <summary>
        /// List of selected datasets
        /// </summary>
        private SeriesCollection selectedInputDatasets;
        #endregion
        #region Constructor
        /// <summary>
        /// Time-slice simulation view model constructor
        /// </summary>
        /// <param name="rsmodel">RS model</param>
        /// <param name="eventAggregator">Service for composite events</param>
        [ImportingConstructor]
        public TimeSliceSimulationViewModel(RSModel rsmodel, IEventAggregator eventAggregator)
        {
            // rsmodel is dereferenced throughout the constructor and wrapped by the model, so a
            // null would fail later in less obvious places.
            if (rsmodel == null)
            {
                throw new ArgumentNullException("rsmodel");
            }

            this.eventAggregator = eventAggregator;

            IndicatorViewModels = new List<IndicatorViewModel>();
            ModelViewModels = new List<TVModelViewModel>();

            InputGroupViewModels = new ObservableCollection<InputGroupViewModel>();
            // WPF takes this lock whenever it reads the collection for binding, which lets changes
            // made under the same lock come from a thread other than the UI thread.
            BindingOperations.EnableCollectionSynchronization(InputGroupViewModels, inputGroupLock);

            TimeSliceViewModels = new ObservableCollection<TimeSliceViewModel>();
            BindingOperations.EnableCollectionSynchronization(TimeSliceViewModels, timeSlicesLock);

            // With no active project the view model is built around a null model.
            ModelViewModel = new TVModelViewModel(rsmodel.ActiveProject?.Model, null);
            ModelViewModels.Add(ModelViewModel);


            this.SetSelectionFromTreeViewCommand = new DelegateCommand<object>(this.SetSelectionFromTreeView, this.CanSetSelectionFromTreeView);

            this.ExportPlotToExcelCommand = new DelegateCommand(this.ExportPlotToExcel, this.CanExportPlotToExcel);
            this.RefreshSelectionPlotCommand = new DelegateCommand(this.RefreshSelectionPlot, this.CanRefreshSelectionPlot);
            this.RefreshComparatorPlotCommand = new DelegateCommand(this.RefreshComparatorPlot, this.CanRefreshComparatorPlot);

            this.StartSimulationCommand = new DelegateCommand(this.StartSimulation, this.CanStartSimulation);
            this.StopSimulationCommand = new DelegateCommand(this.StopSimulation, this.CanStopSimulation);

            this.ShutdownCommand = new DelegateCommand<CancelEventArgs>(this.OnShutdown, this.OnCanShutDown);
            // Joins the host's composite shutdown command, so closing the application runs
            // OnShutdown, and OnShutdown can veto the close through CancelEventArgs.Cancel.
            HostCommands.ShutdownCommand.RegisterCommand(this.ShutdownCommand);

            // The CustomDt properties and every command's CanExecute depend on the active project,
            // so each project switch must re-notify them.
            rsmodel.ActiveProjectChanged += OnActiveProjectChanged;

            // Initialization of the model
            this.Model = new TimeSliceSimulationModel(rsmodel);
            this.Model.CurrentTimeSliceChanged += OnCurrentTimeSliceChanged;
            this.Model.TimeSlicesChanged += OnTimeSlicesChanged;
            this.Model.InputDatasetsChanged += OnInputDatasetsChanged;
            // When the database is replaced, OnDatabaseChanged attaches the group listener to the
            // new database.
            this.Model.RSModel.DatabaseService.DatabaseChanged += OnDatabaseChanged;
            // No database may be loaded yet, in which case the group listener is attached later by
            // OnDatabaseChanged.
            if (this.Model.RSModel.DatabaseService.Database != null)
            {
                this.Model.RSModel.DatabaseService.Database.Groups.CollectionChanged += GroupsCollectionChanged;
            }
            // Only removals are acted on: deleting a row from the bound list also deletes the
            // slice from the model.
            this.TimeSliceViewModels.CollectionChanged += OnTimeSliceViewModelsChanged;

            // Runs before any time slice view model exists, so at most empty lines or empty plot
            // models are shown at this point.
            DisplaySelectionPlot();
            DisplayComparatorPlot();
            
            // A throwaway comparator supplies the indicator list. IndicatorViewModels[i] must stay
            // aligned with Comparator.Indicators[i], because DisplayComparatorPlot matches them by
            // index.
            Comparator temp = new Comparator();

            foreach (Indicator item in temp.Indicators)
            {
                this.IndicatorViewModels.Add(new IndicatorViewModel(item.Name, item.ShortName));
            }

            // Builds the group tree and picks the initial dataset selection before the slices are
            // mirrored.
            SetInputViewModels();

            // Each slice view model is wired to OnTimeSliceSelectionChanged, and
            // OnTimeSlicesChanged repeats this wiring whenever the slices are rebuilt.
            foreach (TimeSlice timeSlice in Model.TimeSlices)
            {
                var tsvm = new TimeSliceViewModel(timeSlice);
                tsvm.PropertyChanged += OnTimeSliceSelectionChanged;
                TimeSliceViewModels.Add(tsvm);
            }

            // The start condition depends on the slices just loaded, so the button state is
            // re-queried now.
            StartSimulationCommand.RaiseCanExecuteChanged();
        }

        #endregion
        #region Properties

        /// <summary>
        /// Simulation Model
        /// </summary>
        public TimeSliceSimulationModel Model
        {
            get;
            // Event handlers are attached only to the instance created in the constructor, so
            // assigning another model here does not move them.
            set;
        }

        /// <summary>
        /// Model view model
        /// </summary>
        public TVModelViewModel ModelViewModel
        {
            get;
            private set;
        }

        /// <summary>
        /// Model view model list
        /// </summary>
        public List<TVModelViewModel> ModelViewModels
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicator view model
        /// </summary>
        public List<IndicatorViewModel> IndicatorViewModels
        {
            // Filled once in the constructor, and kept in the same order as the comparator's
            // indicators, so that IsDisplayed can be read by position.
            get;
            private set;
        }

        /// <summary>
        /// List of TimeSlice ViewModel
        /// </summary>
        public ObservableCollection<TimeSliceViewModel> TimeSliceViewModels
        {
            get;
            private set;
        }

        /// <summary>
        /// Rebuilt by SetInputViewModels and patched item by item by GroupsCollectionChanged when
        /// database groups are added or removed.
        /// </summary>
        public ObservableCollection<InputGroupViewModel> InputGroupViewModels
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether a computation is running
        /// </summary>
        public bool IsComputing
        {
            get
            {
                return isComputing;
            }
            set
            {
                // Raises PropertyChanged only when the value changes, but does not re-query
                // commands; callers follow it with UpdateStartStopCommandsCanExecute.
                this.SetProperty(ref this.isComputing, value);
            }
        }

        public SeriesReference SelectedSeriesReference
        {
            get { return selectedSeriesReference; }
            set
            {
                this.SetProperty(ref selectedSeriesReference, value);

                // The selection plot is built from the active project's CurrentSeriesSelection,
                // not from this value, so setting it only triggers a redraw.
                DisplaySelectionPlot();
            }
        }

        public SeriesCollection SelectedInputDatasets
        {
            get
            {
                return selectedInputDatasets;
            }
            set
            {
                this.SetProperty(ref selectedInputDatasets, value);
                // Brings the checkboxes and expansion state of the dataset tree in line with the
                // new selection.
                SetCheckedSeries();
            }
        }

        /// <summary>
        /// Getter and setter on the object selected in alternative view control
        /// </summary>
        public ComparatorProxy CurrentComparatorProxy
        {
            get
            {
                return currentComparatorProxy;
            }
            set
            {
                this.SetProperty(ref currentComparatorProxy, value);
                // DisplayComparatorPlot filters on each proxy's IsSelected, so this value only
                // triggers the rebuild.
                DisplayComparatorPlot();
            }
        }

        public PlotModel SelectionPlotModel
        {
            get
            {
                return selectionPlotModel;
            }
            set
            {
                this.SetProperty(ref selectionPlotModel, value);
            }
        }

        public PlotModel ComparatorPlotModel
        {
            get
            {
                return comparatorPlotModel;
            }
            set
            {
                this.SetProperty(ref comparatorPlotModel, value);
            }
        }

        public GroupCollection OutputGroups
        {
            get
            {
                // Null while no database is loaded.
                return Model.RSModel.DatabaseService.Database?.Groups;
            }
        }

        public int CustomDt
        {
            get
            {
                // Reads the step from the active project's solver, and reads 0 when there is none.
                return this.Model.RSModel.ActiveProject != null ? this.Model.RSModel.ActiveProject.Solver.CustomDt : 0;
            }
            set
            {
                if (this.Model.RSModel.ActiveProject != null)
                {
                    this.Model.RSModel.ActiveProject.Solver.CustomDt = value;
                }
                // The save step and its unit are notified as well, so controls bound to them
                // re-read the solver. With no project the assignment is dropped and the
                // notifications make the control fall back to 0.
                this.OnPropertyChanged("CustomDt");
                this.OnPropertyChanged("CustomDtSave");
                this.OnPropertyChanged("CustomDtSaveUnit");
            }
        }

        public int CustomDtSave
        {
            get
            {
                return this.Model.RSModel.ActiveProject != null ? this.Model.RSModel.ActiveProject.Solver.CustomDtSave : 0;
            }
            set
            {
                if (this.Model.RSModel.ActiveProject != null)
                {
                    this.Model.RSModel.ActiveProject.Solver.CustomDtSave = value;
                }
                this.OnPropertyChanged("CustomDtSave");
            }
        }

        /// <summary>
        /// Filtering relies on the enum's declared order: the computation step offers units up to
        /// Hours, and the save step offers units up to Days.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Hours);
        public IEnumerable<DtUnitEnum> DtSaveTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Days);

        public DtUnitEnum CustomDtUnit
        {
            get
            {
                // Minutes is shown as the unit when no project is active.
                return this.Model.RSModel.ActiveProject != null ? this.Model.RSModel.ActiveProject.Solver.CustomDtUnit : DtUnitEnum.Minutes;
            }
            set
            {
                if (this.Model.RSModel.ActiveProject != null)
                {
                    this.Model.RSModel.ActiveProject.Solver.CustomDtUnit = value;
                }
                this.OnPropertyChanged("CustomDtUnit");
                this.OnPropertyChanged("CustomDt");
            }
        }

        public DtUnitEnum CustomDtSaveUnit
        {
            get
            {
                return this.Model.RSModel.ActiveProject != null ? this.Model.RSModel.ActiveProject.Solver.CustomDtSaveUnit : DtUnitEnum.Minutes;
            }
            set
            {
                if (this.Model.RSModel.ActiveProject != null)
                {
                    this.Model.RSModel.ActiveProject.Solver.CustomDtSaveUnit = value;
                }
                this.OnPropertyChanged("CustomDtSaveUnit");
                this.OnPropertyChanged("CustomDtSave");
            }
        }

        #region SetSelectionFromTreeViewCommand

        /// <summary>
        /// Get the SetSelectionFromTreeViewCommand bound to a <see cref="System.Windows.Control.Button"/> to set the selection in the treeview
        /// </summary>
        public DelegateCommand<object> SetSelectionFromTreeViewCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Determines if the command can be executed
        /// </summary>
        /// <returns>True if it can be executed, False, otherwise</returns>
        private bool CanSetSelectionFromTreeView(object param)
        {
            // Always enabled; a parameter that is not an InputDatasetViewModel is simply ignored
            // in the handler.
            return true;
        }

        /// <summary>
        /// Applies selection in the treeview to the selected input datasets
        /// </summary>
        private void SetSelectionFromTreeView(object param)
        {
            {
                // The tree has already toggled IsSelected when the command fires, so the handler
                // reads the new state and mirrors it into the dataset selection.
                if (param is InputDatasetViewModel dsvm)
                {
                    if (dsvm.IsSelected)
                    {
                        try
                        {
                            // Passing the field by ref changes the selection without going through
                            // the property setter, so SetCheckedSeries is not called and no
                            // PropertyChanged is raised for SelectedInputDatasets.
                            TimeSliceSimulationModel.AddToSeriesDatasets(dsvm.Dataset, ref selectedInputDatasets);
                        }
                        catch (Exception)
                        {
                            // If the dataset cannot be added, the checkbox is unticked so the tree
                            // does not show a dataset that is not part of the selection.
                            dsvm.IsSelected = false;
                        }
                    }
                    else
                    {
                        TimeSliceSimulationModel.RemoveFromSeriesDatasets(dsvm.Dataset, ref selectedInputDatasets);
                    }
                    // Time slices are rebuilt from the current dataset selection after every
                    // toggle, including one where the add failed.
                    Model.CreateTimeSlicesFromDatasets();
                }
            }
        }

        #endregion

        #region ExportPlotToExcelCommand

        public DelegateCommand ExportPlotToExcelCommand
        {
            get;
            private set;
        }

        private bool CanExportPlotToExcel()
        {
            // Requires a non-empty series selection, although the export writes RSModel's results
            // rather than the plot.
            return this.Model.RSModel.ActiveProject != null && this.Model.RSModel.ActiveProject.CurrentSeriesSelection != null && this.Model.RSModel.ActiveProject.CurrentSeriesSelection.Count > 0;
        }

        private void ExportPlotToExcel()
        {
            // The suggested file name is the last path segment of the cleaned model description
            // with "_Results" appended. A FilterIndex of 0 selects the first filter, which is
            // xlsx.
            SaveFileDialog exportWindow = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "xlsx",
                Filter = "Excel file (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv|Aquatool input file (*.apo)|*.apo",
                FilterIndex = 0,
                Title = "RS MINERVE - Export Results to...",
                FileName = new FileInfo(RSApplication.CleanUpPath(this.Model.RSModel.ActiveProject.Model.Description)).Name + "_Results"
            };

            // A cancelled dialog or an empty name exports nothing and publishes nothing.
            if (exportWindow.ShowDialog() == true && exportWindow.FileName != string.Empty)
            {
                try
                {
                    // After the dialog closes, FilterIndex is 1-based in the order of the filter
                    // string: 1 is xlsx, 2 is csv and 3 is apo.
                    if (exportWindow.FilterIndex == 1)
                    {
                        this.Model.RSModel.ExportResultsToExcel(exportWindow.FileName);
                    }
                    else if (exportWindow.FilterIndex == 2)
                    {
                        this.Model.RSModel.ExportResultsToCsv(exportWindow.FileName);
                    }
                    else if (exportWindow.FilterIndex == 3)
                    {
                        this.Model.RSModel.ExportResultsToApo(exportWindow.FileName);
                    }


                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Results exported to {0}", exportWindow.FileName), false, null));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    // After the user is warned and the status bar is notified, the exception still
                    // propagates out of the command.
                    throw;
                }
            }
        }

        #endregion

        #region RefreshSelectionPlotCommand
        /// <summary>
        /// Init RefreshSelectionPlotCommand with CanRefreshSelectionPlot and RefreshSelectionPlot
        /// </summary>
        public DelegateCommand RefreshSelectionPlotCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Define the constrains to activate the Execute method related to <See cref="RefreshSelectionPlot"/>
        /// </summary>
        /// <returns>True if the selection can be plotted, False otherwise</returns>
        private bool CanRefreshSelectionPlot()
        {
            return this.Model.RSModel.ActiveProject != null && this.Model.RSModel.ActiveProject.CurrentSeriesSelection != null && this.Model.RSModel.ActiveProject.CurrentSeriesSelection.Count > 0;
        }

        /// <summary>
        /// Update the plotModel to display results
        /// </summary>
        private void RefreshSelectionPlot()
        {
            this.DisplaySelectionPlot();
        }
        #endregion

        #region RefreshComparatorPlotCommand
        /// <summary>
        /// Init RefreshComparatorPlotCommand with CanRefreshComparatorPlot and RefreshComparatorPlot
        /// </summary>
        public DelegateCommand RefreshComparatorPlotCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Define the constrains to activate the Execute method related to <See cref="RefreshComparatorPlot"/>
        /// </summary>
        /// <returns>True if the comparator results can be plotted, False otherwise</returns>
        private bool CanRefreshComparatorPlot()
        {
            // Only checks whether comparator entries exist; DisplayComparatorPlot also needs the
            // first entry to have results.
            return this.Model.RSModel.ActiveProject != null && this.Model.ComparatorOverview.Count > 0;
        }

        private void RefreshComparatorPlot()
        {
            // A rebuilt plot model starts without annotations, so the slice highlight has to be
            // reapplied afterwards.
            DisplayComparatorPlot();
            FocusPlotOnSelectedTimeSlices();
        }
        #endregion

        #region StartSimulationCommand
        public DelegateCommand StartSimulationCommand
        {
            get;
            private set;
        }

        private bool CanStartSimulation()
        {
            // The run can start only when the slices cover the whole model period: the first slice
            // starts no later than DateStart and the last ends no earlier than DateEnd. This
            // assumes the slices are in date order. A running simulation must end first.
            return (this.Model.RSModel.ActiveProject != null && this.Model.TimeSlices.Count > 0
                && this.Model.TimeSlices.First().DateStart <= this.Model.DateStart && this.Model.DateEnd <= this.Model.TimeSlices.Last().DateEnd && !this.IsComputing);
        }

        /// <summary>
        /// An async void command handler: the UI thread returns at the await while the simulation
        /// runs on a task.
        /// </summary>
        private async void StartSimulation()
        {
            if (this.Model.RSModel.ActiveProject == null)
                return;

            DateTime simulationStart = DateTime.Now;
            // Setting IsComputing before re-querying the commands makes CanStartSimulation return
            // false, so a second run cannot be started while this one is active.
            this.IsComputing = true;
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Computing...", false, null));
            this.UpdateStartStopCommandsCanExecute();

            try
            {
                // With ConfigureAwait(false), the code after the await, including the finally
                // block, can run on a thread-pool thread rather than the UI thread.
                await StartSimulationAsync().ConfigureAwait(false);

                // The cast truncates, so a run of 95.7 seconds is reported as 95.
                var simulationTime = (int)(DateTime.Now - simulationStart).TotalSeconds;
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Simulation completed in {0} seconds", simulationTime), false, null));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                // A rethrow from an async void method goes to the synchronization context captured
                // when the method started; the finally block runs first, so IsComputing is still
                // reset.
                throw;
            }
            finally
            {
                this.IsComputing = false;
                this.UpdateStartStopCommandsCanExecute();
            }
        }

        private Task StartSimulationAsync()
        {
            // Task.Run moves the model's blocking simulation off the UI thread.
            return Task.Run(() => this.Model.StartSimulation());
        }

        #endregion

        #region StopSimulationCommand
        public DelegateCommand StopSimulationCommand
        {
            get;
            private set;
        }

        private bool CanStopSimulation()
        {
            // Enabled as long as the model's StopSim flag is false, whether or not a run is in
            // progress.
            return (this.Model.RSModel.ActiveProject != null && !this.Model.StopSim);
        }

        private void StopSimulation()
        {
            this.Model.StopSimulation();
        }
        #endregion

        #region Close/Quit
        public DelegateCommand<CancelEventArgs> ShutdownCommand
        {
            get;
            set;
        }

        private void OnShutdown(CancelEventArgs args)
        {
            // A shutdown while no run is in progress goes through without a prompt.
            if (this.isComputing)
            {
                MessageBoxResult result = MessageBox.Show("Do you want to stop the Time-slice Simulation?", "Expert: Time-slice Simulation", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    this.StopSimulation();
                }
                else
                {
                    // Answering No cancels the application shutdown and lets the simulation keep
                    // running.
                    args.Cancel = true;
                }
            }
        }

        private bool OnCanShutDown(CancelEventArgs args)
        {
            // Always allows the command; the actual veto happens in OnShutdown through
            // args.Cancel.
            return true;
        }

        public void Close()
        {
            this.Model.Close();
        }
        #endregion

        #endregion

        /// <summary>
        /// Rebuilds the group tree from the current database and then restores or resets the
        /// dataset selection.
        /// </summary>
        private void SetInputViewModels()
        {
            var db = Model.RSModel.DatabaseService.Database;
            InputGroupViewModels.Clear();
            if (db != null && db.Groups.Count > 0)
            {
                foreach (var grp in db.Groups)
                {
                    // Every group starts collapsed and selected. SetCheckedSeries then expands
                    // only the groups that hold selected datasets.
                    var inputGroupVM = new InputGroupViewModel(grp)
                    {
                        IsExpanded = false,
                        IsSelected = true
                    };
                    InputGroupViewModels.Add(inputGroupVM);
                }
            }
            // A selection that no longer belongs to Model.InputDatasets is replaced by the first
            // entry, or by null if the list is empty. The property setter then runs
            // SetCheckedSeries, so SetCheckedSeries is called directly only in the else branch.
            if(selectedInputDatasets == null || ! Model.InputDatasets.Contains(selectedInputDatasets))
                SelectedInputDatasets = Model.InputDatasets.FirstOrDefault();
            else
            {
                SetCheckedSeries();
            }
        }

        /// <summary>
        /// Expands each group that holds a selected dataset and ticks exactly the child nodes whose
        /// dataset is in the selection.
        /// </summary>
        private void SetCheckedSeries()
        {
            if (selectedInputDatasets == null)
                return;

            // First collapses every group that still reports HasDummyChild, so only the groups
            // found to hold a selection are expanded again below.
            foreach (InputGroupViewModel item in InputGroupViewModels)
            {
                if (item.HasDummyChild)
                {
                    item.IsExpanded = false;
                }
            }

            foreach (InputGroupViewModel grp in InputGroupViewModels)
            {
                if (grp.HasDummyChild)
                {
                    foreach (Dataset ds in grp.Group.Datasets)
                    {
                        // Equals here is the static object.Equals, so Dataset's own Equals
                        // override, if it has one, decides the match.
                        var dses = selectedInputDatasets.Where(item => Equals(item, ds));
                        if (dses.Any())
                        {
                            grp.IsExpanded = true;
                            break;
                        }
                    }
                }

                // HasDummyChild is read again after the expansion above. If expanding changed it,
                // the group also goes through the child-by-child pass in the same iteration.
                if (! grp.HasDummyChild)
                {
                    grp.IsExpanded = false;
                    foreach (InputDatasetViewModel dsvm in grp.Children)
                    {
                        var dses = selectedInputDatasets.Where(item => Equals(item, dsvm.Dataset));
                        if (dses.Any())
                        {
                            grp.IsExpanded = true;
                            dsvm.IsSelected = true;
                        }
                        else
                        {
                            dsvm.IsSelected = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new selection plot, with axes from the visible series, and loads point values
        /// from the output of the selected time slices.
        /// </summary>
        private void DisplaySelectionPlot()
        {
            if (this.Model.RSModel.ActiveProject?.CurrentSeriesSelection == null || this.Model.RSModel.ActiveProject.CurrentSeriesSelection.Count == 0)
            {
                this.SelectionPlotModel = new PlotModel();
            }
            else
            {
                // The visible references are copied into a new SeriesSelection, so value loading
                // below works on the copy and not on the project's selection.
                SeriesSelection series = new SeriesSelection(this.Model.RSModel.ActiveProject.CurrentSeriesSelection.Name);
                series.AddRange(this.Model.RSModel.ActiveProject.CurrentSeriesSelection.Where(item => item.IsVisible).ToList());
                if (!series.Any(x => x.IsVisible))
                {
                    this.SelectionPlotModel = new PlotModel();
                }
                else
                {
                    var item1 = series.Where(x => x.IsVisible).ToList();

                    PlotModel plotModel = null;
                    Parameter item2 = null;
                    Parameter parameter = null;

                    foreach (SeriesReference item in item1)
                    {
                        // The first reference's parameter fixes the left axis title and unit for
                        // the whole plot.
                        parameter ??= item.Parameter;
                        if (plotModel == null)
                        {
                            plotModel = new PlotModel
                            {
                                Title = this.Model.RSModel.ActiveProject.Model.Description,
                            };

                            DateTimeAxis xAxis1 = new DateTimeAxis
                            {
                                Title = "Date",
                                Position = AxisPosition.Bottom,
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Dot
                            };
                            plotModel.Axes.Add(xAxis1);

                            LinearAxis yAxis1 = new LinearAxis
                            {
                                Position = AxisPosition.Left,
                                Title = EnumDescriptionConverter.GetEnumDescription(parameter.Type),
                                Unit = EnumDescriptionConverter.GetEnumDescription(parameter.CustomUnit),
                                Key = "Y1",
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Dot
                            };
                            plotModel.Axes.Add(yAxis1);

                            // Only the first line gets an explicit blue colour; the lines from
                            // CreateLineSeries use OxyPlot's default palette.
                            LineSeries serie1 = new LineSeries
                            {
                                Title =
                                    item.ObjectName + " (" +
                                    EnumDescriptionConverter.GetEnumDescription(item.HydroObject.Type) + ") - " +
                                    parameter.CustomLongName,
                                YAxisKey = "Y1",
                                Color = OxyColors.Blue,
                                TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                            };
                            plotModel.Series.Add(serie1);
                        }
                        else
                        {
                            // Series are routed to an axis by Parameter.Unit. For units A, A, B, C
                            // in order: the first two go on Y1, B creates Y2, and C matches
                            // neither axis so it gets no line.
                            if (item.Parameter.Unit == parameter.Unit)
                            {
                                LineSeries serie = CreateLineSeries(item, "Y1");
                                plotModel.Series.Add(serie);
                            }
                            else
                            {
                                // Two axes mean Y2 does not exist yet, so the first reference with
                                // a different unit creates Y2 and defines its unit.
                                if (plotModel.Axes.Count == 2)
                                {
                                    item2 = item.Parameter;

                                    {
                                        LinearAxis yAxis2 = new LinearAxis()
                                        {
                                            Title = EnumDescriptionConverter.GetEnumDescription(item2.Type),
                                            Position = AxisPosition.Right,
                                            Unit = EnumDescriptionConverter.GetEnumDescription(item2.CustomUnit),
                                            Key = "Y2"
                                        };
                                        plotModel.Axes.Add(yAxis2);
                                    }

                                    LineSeries serie = CreateLineSeries(item, "Y2");
                                    plotModel.Series.Add(serie);
                                }
                                else
                                {
                                    // References whose unit matches neither Y1 nor Y2 are skipped
                                    // and add no line series.
                                    if (plotModel.Axes.Count > 2 && item2 != null && item.Parameter.Unit == item2.Unit)
                                    {
                                        LineSeries serie = CreateLineSeries(item, "Y2");
                                        plotModel.Series.Add(serie);
                                    }
                                }
                            }
                        }
                    }

                    var selectedSeriesReferences = series.ToList();

                    // Values are loaded once per selected slice. With no slice selected, the lines
                    // keep no points and only the axes are drawn.
                    foreach (var timeSlice in TimeSliceViewModels.Where(x => x.IsSelected).Select(tSlicevM => tSlicevM.TimeSlice))
                    {
                        Dataset dataset;
                        // The full output takes precedence. The selection output is used only when
                        // the full output records nothing. Combined outputs use one shared
                        // dataset, while per-simulation outputs use each slice's own dataset.
                        switch (Model.FullOutput.Record)
                        {
                            case TimeSliceOutputRecord.CombinedSimulations:
                                dataset = Model.FullOutput.Dataset;
                                break;
                            case TimeSliceOutputRecord.EachSimulation:
                                dataset = timeSlice.FullDataset;
                                break;
                            case TimeSliceOutputRecord.Nothing:
                                switch (Model.SelectionOutput.Record)
                                {
                                    case TimeSliceOutputRecord.CombinedSimulations:
                                        dataset = Model.SelectionOutput.Dataset;
                                        break;
                                    case TimeSliceOutputRecord.EachSimulation:
                                        dataset = timeSlice.SelectionDataset;
                                        break;
                                    default:
                                        // This return leaves the whole method, so
                                        // SelectionPlotModel keeps its previous value instead of
                                        // the plot built above.
                                        return;
                                }
                                break;
                            default:
                                return;
                        }

                        // A slice without results (before the first run) loads nothing.
                        if (dataset == null)
                            continue;

                        // ref allows the loader to replace the SeriesSelection instance.
                        RSModel.LoadValuesFromDataset(ref series, dataset);

                        if (plotModel != null && series.SavedTimes != null)
                        {
                            var cnt = series.SavedTimes.Length;
                            // Points are matched to line series by position, so the i-th reference
                            // feeds the i-th series in plotModel.Series.
                            for (int i = 0; i < selectedSeriesReferences.Count; i++)
                            {
                                if (!(plotModel.Series[i] is LineSeries line))
                                    continue;
                                AddPointsToLineSeries(ref line, selectedSeriesReferences[i], series.SavedTimes, cnt);
                            }
                        }
                    }

                    // AddPointsToLineSeries clears a line before refilling it, so each line ends
                    // up showing the values loaded from the last selected slice that reached it.
                    SelectionPlotModel = plotModel;
                }
            }
        }

        /// <summary>
        /// Builds an empty line titled as object name, object type and parameter long name, bound
        /// to the given axis key.
        /// </summary>
        private LineSeries CreateLineSeries(SeriesReference seriesReference, string axisKey)
        {
            // A reference without a hydro object has no type for the title, so it is rejected with
            // an exception.
            if (seriesReference.HydroObject == null)
            {
                throw new NotImplementedException("The series is not connected to any model element");
            }

            LineSeries lineSeries = new LineSeries
            {
                Title = seriesReference.ObjectName + " (" + EnumDescriptionConverter.GetEnumDescription(seriesReference.HydroObject.Type) + ") - " + seriesReference.Parameter.CustomLongName,
                YAxisKey = axisKey,
                TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}",
            };

            return lineSeries;
        }

        /// <summary>
        /// Replaces a line's points with the reference's values converted to the parameter's custom
        /// unit. X is the saved time as an OxyPlot double.
        /// </summary>
        private void AddPointsToLineSeries(ref LineSeries lineSeries, SeriesReference seriesReference, DateTime[] times, int valuesCount)
        {
            lineSeries.Points.Clear();

            // If the number of values differs from the number of saved times, the line is left
            // empty rather than being paired with misaligned timestamps.
            if (seriesReference.Count == valuesCount)
            {
                for (int i = 0; i <= valuesCount - 1; i++)
                {
                    lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(times[i]), Units.Instance.Convert(seriesReference.Values[i], seriesReference.Parameter.Unit, seriesReference.Parameter.CustomUnit)));
                }
            }
        }

        /// <summary>
        /// The order matters: both plots are rebuilt first, because each rebuild creates new plot
        /// models, and the zoom and highlights must be applied to those new models.
        /// </summary>
        private void FocusOnSelectedTimeSlices()
        {
            DisplaySelectionPlot();
            DisplayComparatorPlot();
            FocusPlotOnSelectedTimeSlices();
            FocusGridOnSelectedTimeSlices();
        }

        private void FocusPlotOnSelectedTimeSlices()
        {
            // The selected slices are taken in collection order, and the first and last of them
            // define the focus range.
            List<TimeSliceViewModel> selectedVms = TimeSliceViewModels.Where(x => x.IsSelected).ToList();
            if (!selectedVms.Any()) return;

            if (selectionPlotModel != null)
            {
                if (selectionPlotModel.Axes.Count > 0)
                {
                    if (selectionPlotModel.Axes.First() is DateTimeAxis timeAxis)
                    {
                        timeAxis.Reset();
                        // The range runs from the first selected slice's start to the last one's
                        // end, so selecting slices 1 and 3 also shows slice 2. Reset clears any
                        // zoom or pan first.
                        timeAxis.Minimum = DateTimeAxis.ToDouble(selectedVms.First().TimeSlice.DateStart);
                        timeAxis.Maximum = DateTimeAxis.ToDouble(selectedVms.Last().TimeSlice.DateEnd);
                        selectionPlotModel.InvalidatePlot(true);
                    }
                }
            }

            if (comparatorPlotModel != null && currentComparatorProxy != null)
            {
                // Highlights are drawn only when a comparator proxy is current; otherwise the
                // comparator plot stays without bands.
                comparatorPlotModel.Annotations.Clear();
                for (int i = 0; i <= TimeSliceViewModels.Count - 1; i++)
                {
                    if (TimeSliceViewModels[i].IsSelected)
                    {
                        // No Y limits are set, so each band spans the full plot height between the
                        // slice's start and end dates.
                        var annotation = new RectangleAnnotation()
                        {
                            MinimumX = DateTimeAxis.ToDouble(TimeSliceViewModels[i].TimeSlice.DateStart),
                            MaximumX = DateTimeAxis.ToDouble(TimeSliceViewModels[i].TimeSlice.DateEnd),
                            Stroke = OxyColors.GreenYellow,
                            StrokeThickness = 2,
                            Fill = OxyColors.Transparent
                        };

                        // This replaces the transparent fill set above with GreenYellow at alpha
                        // 50 out of 255, drawn below the series so the lines stay visible.
                        annotation.Fill = OxyColor.FromAColor(50, OxyColors.GreenYellow);
                        annotation.Layer = AnnotationLayer.BelowSeries;

                        comparatorPlotModel.Annotations.Add(annotation);
                        comparatorPlotModel.InvalidatePlot(true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the slices' selection flags onto the current proxy's result rows, matching them
        /// by position.
        /// </summary>
        private void FocusGridOnSelectedTimeSlices()
        {
            if (currentComparatorProxy == null)
                return;

            var resCount = currentComparatorProxy.Results.Count;
            if (resCount == 0)
                return;

            // The copy indexes TimeSliceViewModels by result index, so it is skipped when there
            // are fewer slices than results; for example, 4 results and 3 slices copy nothing.
            if (TimeSliceViewModels.Count < resCount)
                return;

            for (int i = 0; i <= currentComparatorProxy.Results.Count - 1; i++)
            {
                currentComparatorProxy.Results[i].IsSelected = TimeSliceViewModels[i].IsSelected;
            }
        }

        /// <summary>
        /// Builds the indicator chart: one line per selected comparator and displayed indicator, on
        /// a single unitless axis.
        /// </summary>
        private void DisplayComparatorPlot()
        {
            // Only the first overview entry is checked for results. Without results, an empty plot
            // model replaces the old one.
            if (Model.ComparatorOverview.Count > 0 && Model.ComparatorOverview.First().Results.Any())
            {
                PlotModel plotModel = new PlotModel
                {
                    Title = "Indicators",
                    LegendPosition = LegendPosition.RightMiddle
                };

                DateTimeAxis xAxis1 = new DateTimeAxis
                {
                    Title = "Date",
                    Position = AxisPosition.Bottom,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                plotModel.Axes.Add(xAxis1);

                LinearAxis yAxis1 = new LinearAxis()
                {
                    Title = "Indicator value",
                    Position = AxisPosition.Left,
                    Unit = EnumDescriptionConverter.GetEnumDescription(UnitEnum.None),
                    Key = "Y1",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                plotModel.Axes.Add(yAxis1);

                foreach (ComparatorProxy item in this.Model.ComparatorOverview)
                {
                    if (item.IsSelected)
                    {
                        // Indicator i is shown only when IndicatorViewModels[i].IsDisplayed is
                        // true, which relies on the two lists keeping the same order.
                        for (int i = 0; i <= item.Comparator.Indicators.Count - 1; i++)
                        {
                            if (IndicatorViewModels[i].IsDisplayed)
                            {
                                LineSeries lineSeries = new LineSeries()
                                {
                                    Title = item.Comparator.Indicators[i].Name + " - " + item.Comparator.Description,
                                    YAxisKey = "Y1",
                                    TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                                };

                                // Each result adds two points at the same value, one at its start
                                // and one at its end. A slice spanning days 1 to 10 with value 0.8
                                // becomes a flat segment at 0.8, and a line then joins it to the
                                // next slice's start.
                                foreach (ComparatorResults comparatorResults in item.Results)
                                {
                                    lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(comparatorResults.DateStart), comparatorResults.IndicatorResults[i]));
                                    lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(comparatorResults.DateEnd), comparatorResults.IndicatorResults[i]));
                                }

                                plotModel.Series.Add(lineSeries);
                            }
                        }
                    }
                }

                ComparatorPlotModel = plotModel;
            }
            else
            {
                ComparatorPlotModel = new PlotModel();
            }
        }

        private void UpdateStartStopCommandsCanExecute()
        {
            this.StartSimulationCommand.RaiseCanExecuteChanged();
            this.StopSimulationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Re-queries all five commands, for changes such as a new active project that affect every
        /// CanExecute.
        /// </summary>
        private void UpdateCommandsCanExecute()
        {
            this.ExportPlotToExcelCommand.RaiseCanExecuteChanged();
            this.RefreshComparatorPlotCommand.RaiseCanExecuteChanged();
            this.RefreshSelectionPlotCommand.RaiseCanExecuteChanged();
            this.StartSimulationCommand.RaiseCanExecuteChanged();
            this.StopSimulationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Management of select project change
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">ActiveProjectChangedEventArgs</param>
        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // These properties read the solver of the newly active project, so bindings must fetch
            // them again.
            this.OnPropertyChanged("CustomDt");
            this.OnPropertyChanged("CustomDtSave");
            this.OnPropertyChanged("CustomDtUnit");
            this.OnPropertyChanged("CustomDtSaveUnit");

            this.UpdateCommandsCanExecute();
        }

        private void OnCurrentTimeSliceChanged(object sender, EventArgs e)
        {
            foreach (var tsvm in TimeSliceViewModels)
            {
                // Selects only the model's current slice. If IsSelected raises PropertyChanged,
                // each assignment also triggers a full refresh through OnTimeSliceSelectionChanged
                // before the final refresh below.
                tsvm.IsSelected = tsvm.TimeSlice == Model.CurrentTimeSlice;
            }
            FocusOnSelectedTimeSlices();
        }

        private void OnTimeSlicesChanged(object sender, EventArgs e)
        {
            foreach (var tsVm in TimeSliceViewModels)
            {
                // Unhooking the old view models stops them from triggering plot refreshes once
                // they are discarded.
                tsVm.PropertyChanged -= OnTimeSliceSelectionChanged;
            }

            // Clear raises a Reset, not a Remove, so OnTimeSliceViewModelsChanged does not delete
            // these slices from the model.
            TimeSliceViewModels.Clear();
            foreach (var timeSlice in Model.TimeSlices)
            {
                var tsvm = new TimeSliceViewModel(timeSlice);
                tsvm.PropertyChanged += OnTimeSliceSelectionChanged;
                TimeSliceViewModels.Add(tsvm);

            }
            StartSimulationCommand.RaiseCanExecuteChanged();
            // Notifies the collection property even though the instance is unchanged, so bindings
            // re-read the rebuilt list.
            OnPropertyChanged("TimeSliceViewModels");
        }

        private void OnInputDatasetsChanged(object sender, EventArgs e)
        {
            // Refreshes the default collection view so controls bound to InputDatasets re-apply
            // sorting and filtering, then rebuilds the tree and restores the selection.
            CollectionViewSource.GetDefaultView(Model.InputDatasets).Refresh();
            SetInputViewModels();
        }

        private void OnDatabaseChanged(object sender, EventArgs e)
        {
            if (Model.RSModel.DatabaseService.Database != null)
            {
                // Attaches to the groups of the new database, so later additions and removals
                // reach the input tree.
                Model.RSModel.DatabaseService.Database.Groups.CollectionChanged += GroupsCollectionChanged;
            }
        }

        private void GroupsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // New groups are appended with InputGroupViewModel's default expansion and
                    // selection, unlike SetInputViewModels, which sets them collapsed and
                    // selected.
                    foreach (var group in e.NewItems.OfType<Group>())
                    {
                        InputGroupViewModels.Add(new InputGroupViewModel(group));
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    // View models are matched to the removed groups through their Group. Replace,
                    // Move and Reset actions are not handled.
                    var groupsToRemove = InputGroupViewModels.Where(x => e.OldItems.OfType<Group>().Contains(x.Group)).ToList();
                    foreach (var group in groupsToRemove)
                    {
                        if (InputGroupViewModels.Contains(group))
                        {
                            InputGroupViewModels.Remove(group);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Only Remove actions reach the model, so a row deleted from the bound list also removes
        /// its slice from the simulation.
        /// </summary>
        private void OnTimeSliceViewModelsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (TimeSliceViewModel tsVm in e.OldItems)
                {
                    Model.RemoveTimeSlice(tsVm.TimeSlice);
                }
            }
        }

        /// <summary>
        /// Any property change on a slice view model triggers a full redraw and refocus, not only a
        /// change to IsSelected.
        /// </summary>
        private void OnTimeSliceSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            FocusOnSelectedTimeSlices();
        }

    }
}
