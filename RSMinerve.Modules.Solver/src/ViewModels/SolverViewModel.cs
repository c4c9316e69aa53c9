/*
 * Exposes the active project's solver settings to WPF bindings and runs model validation and
 * simulation. Most properties read and write rsModel.ActiveProject.Solver, fall back to defaults
 * when no project is active, and raise change notifications for the properties that depend on
 * them. Solver progress, status and update events are subscribed for the current project and moved
 * to the new project by OnActiveProjectChanged. Command availability depends on isComputing,
 * hotStart, the time steps and the computation date range, and UpdateCommandsCanExecute refreshes
 * all four commands together. A simulation runs on a background task while a LockEvent holds the
 * UI locked, and a finally block releases the lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.RS;
using RSMinerve.Infrastructure;
using RSMinerve.DB;
using RSMinerve.Base;
using System.Windows;

namespace RSMinerve.Modules.Solver.ViewModels
{
    /// <summary>
    /// With the Shared policy, MEF hands the same instance to every importer, so SolverView and
    /// ReportView bind to one shared Report and one shared state.
    /// </summary>
    [Export(typeof(SolverViewModel)), PartCreationPolicy(CreationPolicy.Shared)]
    public class SolverViewModel : BindableBase
    {

        #region Dependency injection

        private readonly RSModel rsModel = null;

        private readonly IEventAggregator eventAggregator = null;

        #endregion

        #region Constructor

        [ImportingConstructor]
        public SolverViewModel(RSModel rsmodel, IEventAggregator eventaggregator)
        {
            // Only the model is null-checked; the event aggregator is stored as given.
            rsModel = rsmodel ?? throw new ArgumentNullException("rsmodel");
            rsmodel.ActiveProjectChanged += OnActiveProjectChanged;
            rsmodel.DataSourcesUpdated += OnDataSourcesUpdated;
            eventAggregator = eventaggregator;

            // The Source stays unset here and is assigned in UpdateInputsView; the sort orders
            // inputs by Name, descending.
            InputsView = new CollectionViewSource();
            InputsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));

            // These lines dereference ActiveProject directly, so the constructor requires an
            // active project to exist when MEF builds the view model.
            rsmodel.ActiveProject.Solver.SolverProgressChanged += OnSolverProgressChanged;
            rsmodel.ActiveProject.Solver.SolverStatusChanged += OnSolverStatusChanged;
            rsmodel.ActiveProject.Solver.SolverUpdated += OnSolverUpdated;

            ValidationCommand = new DelegateCommand(OnValidation, CanValidation);
            StartSimulationCommand = new DelegateCommand(OnStartSimulation, CanStartSimulation);
            StopSimulationCommand = StopSimulationCommand = new DelegateCommand(OnStopSimulation, CanStopSimulation);
            ApplyConditionsOnCommand = new DelegateCommand(OnConditionsOn, CanConditionsOn);
            // Registering with the host's composite shutdown command lets OnShutdown cancel
            // application shutdown while a simulation is running.
            ShutdownCommand = new DelegateCommand<CancelEventArgs>((args) => OnShutdown(args), (args) => OnCanShutDown(args));
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);

            UpdateInputsView();
        }

        #endregion     

        #region Solver properties
        string solverStatus = null;
        public string SolverStatus
        {
            get => solverStatus;
            set => SetProperty(ref solverStatus, value);
        }

        double percentDone;
        public double PercentDone
        {
            get => percentDone;
            set => SetProperty(ref percentDone, value);
        }

        /// <summary>
        /// Setting the step also notifies CustomDtSave and its unit, so bound controls reread those
        /// values from the solver.
        /// </summary>
        public int CustomDt
        {
            get => rsModel.ActiveProject?.Solver.CustomDt ?? 0;
            set {
                if (rsModel.ActiveProject != null)
                    rsModel.ActiveProject.Solver.CustomDt = value;

                OnPropertyChanged("CustomDt");
                OnPropertyChanged("CustomDtSave");
                OnPropertyChanged("CustomDtSaveUnit");
            }
        }
        public int CustomDtSave
        {
            get => rsModel.ActiveProject?.Solver.CustomDtSave ?? 0;
            set
            {
                if (rsModel.ActiveProject != null)
                    rsModel.ActiveProject.Solver.CustomDtSave = value;

                OnPropertyChanged("CustomDtSave");
            }
        }

        /// <summary>
        /// Filtering depends on the enum's declaration order: the time step offers units up to
        /// Hours, and the save step (DtSaveUnits) goes up to Days.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtUnits
        {
            get => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Hours);
        }
        public IEnumerable<DtUnitEnum> DtSaveUnits
        {
            get => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Days);
        }

        public DtUnitEnum CustomDtUnit
        {
            get => rsModel.ActiveProject?.Solver.CustomDtUnit ?? DtUnitEnum.Seconds;
            set
            {
                if (rsModel.ActiveProject != null)
                    rsModel.ActiveProject.Solver.CustomDtUnit = value;

                OnPropertyChanged("CustomDtUnit");
                OnPropertyChanged("CustomDt");
            }
        }
        public DtUnitEnum CustomDtSaveUnit
        {
            get => rsModel.ActiveProject?.Solver.CustomDtSaveUnit ?? DtUnitEnum.Seconds;
            set
            {
                if (rsModel.ActiveProject != null)
                    rsModel.ActiveProject.Solver.CustomDtSaveUnit = value;

                OnPropertyChanged("CustomDtSaveUnit");
                OnPropertyChanged("CustomDtSave");
            }
        }

        /// <summary>
        /// With no active project, the getter returns the current time and the setter only raises
        /// notifications; CurrentTime is notified as well because it is read from the same solver.
        /// </summary>
        public DateTime DateStart
        {
            get => rsModel.ActiveProject?.Solver.DateStart ?? DateTime.Now;
            set
            {
                if (rsModel.ActiveProject != null) rsModel.ActiveProject.Solver.DateStart = value;
                OnPropertyChanged("DateStart");
                OnPropertyChanged("CurrentTime");
                UpdateCommandsCanExecute();
            }
        }
        public DateTime DateEnd
        {
            // With no active project, the default end is twelve hours after the current time.
            get => rsModel.ActiveProject?.Solver.DateEnd ?? DateTime.Now.AddHours(12);
            set
            {
                if (rsModel.ActiveProject != null) rsModel.ActiveProject.Solver.DateEnd = value;
                OnPropertyChanged("DateEnd");
                UpdateCommandsCanExecute();
            }
        }

        DateTime hotStartDate = DateTime.Now;
        /// <summary>
        /// Values are ignored without an active project. Setting a date switches hotStart on
        /// through the field rather than the HotStart setter, so initial conditions are not applied
        /// here; ApplyConditionsOnCommand applies them.
        /// </summary>
        public DateTime HotStartDate
        {
            get => hotStartDate;
            set
            {
                if (rsModel.ActiveProject == null) return;
                SetProperty(ref hotStartDate, value);

                if (hotStart == false)
                {
                    hotStart = true;
                    OnPropertyChanged("HotStart");
                }
                UpdateCommandsCanExecute();
            }
        }

        public DateTime ComputationDateStart => rsModel.ActiveProject?.Solver.ComputationDateStart ?? DateTime.Now;
        public DateTime ComputationDateEnd => rsModel.ActiveProject?.Solver.ComputationDateEnd ?? DateTime.Now.AddHours(12);

        bool hotStart;
        /// <summary>
        /// Only an actual change applies initial conditions: at hotStartDate when turned on, or at
        /// ComputationDateStart when turned off. A failure is published and rethrown, which skips
        /// the command refresh.
        /// </summary>
        public bool HotStart
        {
            get => hotStart;
            set
            {
                if (SetProperty(ref hotStart, value))
                {
                    try
                    {
                        var date = value ? hotStartDate : ComputationDateStart;
                        rsModel.SetInitialConditions(date);
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Model initialized successfully on {0}", RSApplication.ToInvariantString(date)), false));
                    }
                    catch (Exception exception)
                    {
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(exception.Message, false, exception));
                        throw;
                    }
                    UpdateCommandsCanExecute();
                }
            }
        }

        public bool StopCompute
        {
            get => rsModel.ActiveProject != null ? rsModel.ActiveProject.Solver.StopCompute : false;
            set {
                if (rsModel.ActiveProject != null)
                    rsModel.ActiveProject.Solver.StopCompute = value;

                OnPropertyChanged("StopCompute");
            }
        }

        bool isComputing;
        /// <summary>
        /// This is the view model's own flag, set around OnStartSimulation; it gates validation,
        /// start and stop.
        /// </summary>
        public bool IsComputing
        {
            get => isComputing;
            set => SetProperty(ref isComputing, value);
        }

        public bool HasBeenSolved => (rsModel.ActiveProject != null ? rsModel.ActiveProject.Solver.HasBeenSolved : false);
        public double CurrentTime => rsModel.ActiveProject?.Solver.CurrentTime ?? 0;
        public RS.HydroObjects.Base.DateTimes SavedTimes => rsModel.ActiveProject?.Solver.SavedTimes;

        string report;
        public string Report
        {
            get => report;
            set => SetProperty(ref report, value);
        }

        /// <summary>
        /// The inputs panel collapses when there is no database, the view has not been created yet,
        /// or the view holds no items.
        /// </summary>
        public Visibility InputsViewVisibility => (rsModel.DatabaseService.Database == null || InputsView.View == null || InputsView.View.IsEmpty) ? Visibility.Collapsed : Visibility.Visible;

        public CollectionViewSource InputsView { get; set; }

        public GroupCollection InputGroups => rsModel.DatabaseService.Database?.Groups;

        public DelegateCommand ValidationCommand { get; private set; }
        bool CanValidation()
        {
            if (rsModel.ActiveProject == null) return false; else return !isComputing;
        }
        /// <summary>
        /// The validity check runs synchronously on the calling thread between the lock and unlock
        /// events. Report is then filled and the IsFatal flag published, so listeners can choose
        /// between model and result validity.
        /// </summary>
        void OnValidation()
        {
            if (rsModel.ActiveProject == null) return; 

            eventAggregator.GetEvent<LockEvent>().Publish(true);
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Validation...", false));
            rsModel.CheckModelValidity();
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification((rsModel.ActiveProject.Model.ModelValidity.IsFatal ? "Model is not valid" : "Model is valid"), false));
            eventAggregator.GetEvent<LockEvent>().Publish(false);
            Report = rsModel.GetModelValidity();
            eventAggregator.GetEvent<SolverValidationEvent>().Publish(rsModel.ActiveProject.Model.ModelValidity.IsFatal);
        }

        public DelegateCommand StartSimulationCommand { get; private set; }
        /// <summary>
        /// Both steps must be positive and the save step must not be smaller than the computation
        /// step. For example, Dt 60 with DtSave 30 returns false. With hot start, hotStartDate must
        /// also lie within the computation range, bounds included.
        /// </summary>
        bool CanStartSimulation()
        {
            if (rsModel.ActiveProject == null) return false;

            if (!(rsModel.ActiveProject.Solver.Dt > 0 && rsModel.ActiveProject.Solver.DtSave > 0 && rsModel.ActiveProject.Solver.DtSave >= rsModel.ActiveProject.Solver.Dt)) return false;

            if (hotStart == false) return true;
            else return hotStartDate >= rsModel.ActiveProject.Solver.ComputationDateStart && hotStartDate <= rsModel.ActiveProject.Solver.ComputationDateEnd; ;
        }
        /// <summary>
        /// Because this is an async void handler, an exception rethrown by the general catch goes
        /// to the WPF dispatcher rather than to any caller.
        /// </summary>
        async void OnStartSimulation()
        {
            if (rsModel.ActiveProject == null) return;

            //Update StartSimulationCommand can execute
            DateTime simulationStart = DateTime.Now;
            IsComputing = true;
            UpdateCommandsCanExecute();
            eventAggregator.GetEvent<LockEvent>().Publish(true);
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Computing...", false));
            try
            {
                //start solver doing work on background thread
                await StartSimulationAsync();
                // The cast truncates the elapsed time; for example, 12.9 seconds is reported as
                // 12.
                int simulationTime = (int)((DateTime.Now - simulationStart).TotalSeconds);
                Report = rsModel.GetResultValidity();
                eventAggregator.GetEvent<SolverValidationEvent>().Publish(rsModel.ActiveProject.Model.ResultValidity.IsFatal);
                // After a successful run, the next hot start date defaults to the end of the
                // computed range. hotStart is cleared through the field, so no initial conditions
                // are reapplied; the finally block notifies both properties.
                hotStartDate = rsModel.ActiveProject.Solver.ComputationDateEnd;
                hotStart = false;
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Simulation completed in {0} seconds", simulationTime), false));
            }
            catch (OutOfMemoryException ex)
            {
                System.Windows.MessageBox.Show("Failed to complete simulation due to an out-of-memory exception.", "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                Report = rsModel.GetModelValidity();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                Report = rsModel.GetModelValidity();
                throw;
            }
            finally
            {
                // This block runs on success and on both catch paths, so IsComputing is reset and
                // the UI unlocked even after a failure.
                OnPropertyChanged("HotStart");
                OnPropertyChanged("HotStartDate");
                IsComputing = false;
                eventAggregator.GetEvent<LockEvent>().Publish(false);
                UpdateCommandsCanExecute();
            }
        }
        private Task StartSimulationAsync()
        {
            // Task.Run moves the solver onto the thread pool, keeping the UI thread responsive.
            // The await in OnStartSimulation resumes on the captured WPF context, so the code
            // after it touches bound properties on the UI thread.
            return Task.Run(() => rsModel.StartSimulation());
        }

        public DelegateCommand StopSimulationCommand { get; private set; }
        bool CanStopSimulation()
        {
            if (rsModel.ActiveProject == null) return false; else return isComputing;
        }
        /// <summary>
        /// This only forwards the request to the model and does not wait for the background run to
        /// end.
        /// </summary>
        void OnStopSimulation()
        {
            rsModel.StopSimulation();
        }

        public DelegateCommand ApplyConditionsOnCommand { get; private set; }
        /// <summary>
        /// The command is enabled only while hot start is on and hotStartDate lies within the
        /// computation range, bounds included.
        /// </summary>
        bool CanConditionsOn()
        {
            if (hotStartDate < ComputationDateStart || hotStartDate > ComputationDateEnd) return false;
            else return HotStart;
        }
        /// <summary>
        /// Publishing false first makes the views show model validity instead of result validity. A
        /// date outside the range is clamped to the nearer bound through the HotStartDate setter,
        /// which also raises notifications and sets hotStart. The conditions are then applied at
        /// that date.
        /// </summary>
        void OnConditionsOn()
        {
            if (rsModel.ActiveProject == null) return;

            //if apply conditions are modified, then prefer to show modelvalitidy than resultvalidity
            eventAggregator.GetEvent<SolverValidationEvent>().Publish(false);

            if (hotStartDate > ComputationDateEnd)
            {
                HotStartDate = ComputationDateEnd;
            }
            else if (hotStartDate < ComputationDateStart)
            {
                HotStartDate = ComputationDateStart;
            }

            try
            {
                rsModel.SetInitialConditions(hotStartDate);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Model initialized successfully on {0}", RSApplication.ToInvariantString(hotStartDate)), false));
            }
            catch (Exception exception)
            {
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(exception.Message, false, exception));
                throw;
            }
            finally
            {
                // Only this command is refreshed here, on both success and failure.
                ApplyConditionsOnCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }
        /// <summary>
        /// Runs only while computing. Answering Yes requests a stop and lets shutdown proceed
        /// without waiting for the run to end; answering No cancels the shutdown.
        /// </summary>
        void OnShutdown(CancelEventArgs args)
        {
            if (isComputing == true)
            {
                MessageBoxResult result = MessageBox.Show("Do you want to stop simulation", "RS MINERVE", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    OnStopSimulation();
                }
                else
                {
                    args.Cancel = true;
                }
            }
        }
        /// <summary>
        /// Shutdown is always allowed to reach OnShutdown, which alone decides whether to cancel.
        /// </summary>
        bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        void OnDataSourcesUpdated(object sender, EventArgs e)
        {
            UpdateInputsView();
        }
        /// <summary>
        /// Nothing happens without an active project. Dispatcher.Invoke blocks until the UI thread
        /// runs the delegate, so the method can be called from any thread and returns only after
        /// the view is rebuilt.
        /// </summary>
        void UpdateInputsView()
        {
            if (rsModel.ActiveProject != null)
            {
                //force UI to directly execute the handler and not wait while UI is busy for this particular event
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    InputsView.Source = rsModel.ActiveProject.Solver.Inputs;
                    if (InputsView.View != null)
                    {
                        InputsView.View.Refresh();
                    }

                    //Force visibility update
                    OnPropertyChanged("InputGroups");
                    OnPropertyChanged("InputsViewVisibility");
                }));
            }
        }
        /// <summary>
        /// Raises change notifications for every solver-backed property, so bindings reread them
        /// after the solver updates or the project changes.
        /// </summary>
        void OnSolverUpdated()
        {
            OnPropertyChanged("ComputationDateStart");
            OnPropertyChanged("ComputationDateEnd");
            OnPropertyChanged("DateStart");
            OnPropertyChanged("DateEnd");
            OnPropertyChanged("HotStartDate");
            OnPropertyChanged("HasBeenSolved");
            OnPropertyChanged("CustomDt");
            OnPropertyChanged("CustomDtSave");
            OnPropertyChanged("CustomDtUnit");
            OnPropertyChanged("CustomDtSaveUnit");
            OnPropertyChanged("InputGroups");
            OnPropertyChanged("InputsViewVisibility");
        }
        void UpdateCommandsCanExecute()
        {
            ValidationCommand.RaiseCanExecuteChanged();
            StartSimulationCommand.RaiseCanExecuteChanged();
            StopSimulationCommand.RaiseCanExecuteChanged();
            ApplyConditionsOnCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Moves the three solver handlers from the old project to the new one, so only the active
        /// project's solver drives this view model. It then clears the report and the hot start
        /// flag (through the field, so no conditions are applied) and refreshes all bindings and
        /// commands.
        /// </summary>
        void OnActiveProjectChanged(object sender, RS.Events.ActiveProjectChangedEventArgs e)
        {
            if (e.OldProject != null)
            {
                e.OldProject.Solver.SolverProgressChanged -= OnSolverProgressChanged;
                e.OldProject.Solver.SolverStatusChanged -= OnSolverStatusChanged;
                e.OldProject.Solver.SolverUpdated -= OnSolverUpdated;
            }
            if (e.NewProject != null)
            {
                e.NewProject.Solver.SolverProgressChanged += OnSolverProgressChanged;
                e.NewProject.Solver.SolverStatusChanged += OnSolverStatusChanged;
                e.NewProject.Solver.SolverUpdated += OnSolverUpdated;
            }

            Report = null;
            hotStart = false;
            OnPropertyChanged("HotStart");
            OnSolverUpdated();
            UpdateCommandsCanExecute();
        }
        /// <summary>
        /// Adapts the solver's event signature to the parameterless refresh.
        /// </summary>
        void OnSolverUpdated(object sender, EventArgs e)
        {
            OnSolverUpdated();
        }

        void OnSolverProgressChanged(object sender, RS.Events.SolverProgressEventArgs e)
        {
            PercentDone = e.PercentDone;
        }
        void OnSolverStatusChanged(object sender, RS.Events.SolverStatusEventArgs e)
        {
            SolverStatus = e.Status;
            // The status is compared as an exact string; only on this status is Report refreshed
            // with the model validity.
            if (e.Status.Equals("Load database inputs...")) Report = rsModel.GetModelValidity();
        }
        #endregion
    }
}
