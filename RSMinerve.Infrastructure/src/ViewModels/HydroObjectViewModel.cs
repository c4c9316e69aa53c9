/*
 * Wraps one HydroObject of the active project for data binding, exposing it through typed
 * properties that return null or false when the object is not of that kind. The constructor checks
 * its arguments and subscribes to the lock event, the model's object collection, the data source
 * and sensor property changes, and data-source updates. For a Planner it also resolves each rule's
 * station sensor by name, builds one RuleViewModel per rule and a sorted list of parameter types.
 * Selection setters and handlers re-evaluate the commands whose can-execute reads that state.
 * Removing the object from the model's collection detaches these handlers and clears HydroObject.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Infrastructure.ViewModels
{
    public class HydroObjectViewModel : BindableBase  {

        private readonly RSModel rsModel;
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Each argument is stored inside its own null check, in the order eventAggregator,
        /// rsmodel, hydroObject. rsmodel.ActiveProject must already be set, because its object
        /// collection is subscribed below without a null check.
        /// </summary>
        public HydroObjectViewModel(RSModel rsmodel, HydroObject hydroObject, IEventAggregator eventAggregator) {
            if ((this.eventAggregator = eventAggregator) == null) {
                throw new ArgumentNullException("eventAggregator");
            }
            if ((rsModel = rsmodel) == null) {
                throw new ArgumentNullException("rsmodel");
            }
            if ((HydroObject = hydroObject) == null) { 
                throw new ArgumentNullException("hydroObject"); 
            }

            // register for change events
            eventAggregator.GetEvent<LockEvent>().Subscribe(OnLockChanged, ThreadOption.UIThread);

            // common operation
            ResetVariableCommand = new DelegateCommand(ResetVariable, CanResetVariable);
            // ResetVariable and ClearDatabaseIdentifier apply to objects of any kind. The output
            // and series commands are created for every object, but their actions return at once
            // unless HydroObject is a Planner.
            ClearDatabaseIdentifierCommand = new DelegateCommand(ClearDatabaseIdentifier, CanClearDatabaseIdentifier);
            AddOutputCommand = new DelegateCommand(AddOutput, CanAddOutput);
            DeleteOutputCommand = new DelegateCommand(DeleteOutput, CanDeleteOutput);
            AddSeriesCommand = new DelegateCommand(AddSeries, CanAddSeries);
            DeleteSeriesCommand = new DelegateCommand(DeleteSeries, CanDeleteSeries);
            UpDownCommand = new DelegateCommand<string>(UpDown, CanUpDown);

            // model collections changed
            rsmodel.ActiveProject.Model.Objects.CollectionChanged += OnModelCollectionChanged;

            // only specific operations
            var hydroObjectWithSensor = hydroObject as HydroObjectWithSensor;
            // Sensor-equipped objects listen to their data source and to their own property
            // changes, so the Sensors view and the clear command stay current.
            if (hydroObjectWithSensor != null) {
                var dataSource = rsModel.GetDataSource(hydroObjectWithSensor);
                if (dataSource != null) {
                    dataSource.PropertyChanged += OnObjectDataSourceChanged;
                }
                hydroObjectWithSensor.PropertyChanged += OnObjectSensorChanged;
            }

            if (hydroObject is Planner planner) {

                // Resolves a rule's StationSensor only when it has a sensor name but no sensor, a
                // database is loaded and the rule has an output. The first sensor from the planner
                // type and output type whose Name is equal wins; if none matches, the sensor stays
                // null.
                foreach (Rule rule in planner.RuleList) {
                    if (!string.IsNullOrEmpty(rule.StationSensorName) && rule.StationSensor is null && rsModel.DatabaseService.Database != null && rule.Output != null) {
                        var sensors = rsModel.GetSensorsFromDataSource(planner.Type.ToString(), rule.Output.Type).ToList();
                        rule.StationSensor = sensors.FirstOrDefault(s=>s.Name == rule.StationSensorName);
                    }
                }
                // View models follow planner.RuleList order. The handler is attached only after
                // the collection is filled, so the initial rules never reach
                // Rules_CollectionChanged, which would call planner.AddRule for each of them
                // again.
                RuleViewModels = new ObservableCollection<RuleViewModel>(planner.RuleList.Select(r => new RuleViewModel(rsmodel, planner, r)).ToList());
                RuleViewModels.CollectionChanged += Rules_CollectionChanged;
                // Null when the planner has no rules, which also keeps UpDownCommand disabled.
                SelectedRule = RuleViewModels.FirstOrDefault();

                var dataSource = rsModel.GetDataSource(planner);
                if (dataSource != null) {
                    dataSource.PropertyChanged += OnObjectDataSourceChanged;
                }
                planner.PropertyChanged += OnObjectSensorChanged;

                List<Parameter> parameterTypesList = new List<Parameter>();
                // One parameter per category except None, named after the
                // enum value and given its first unit, or null when the category has no unit.
                foreach (CategoryEnum type in Enum.GetValues(typeof(CategoryEnum)).Cast<CategoryEnum>()) {
                    CategoryEnum myCat;
                    // The name of each defined value parses back to a value, so in effect this
                    // test only drops None.
                    if(Enum.TryParse(type.ToString(), out myCat) && myCat != CategoryEnum.None) {
                        Parameter p = new Parameter() { 
                            Name = type.ToString(), 
                            Type = type,  
                            Unit = CategoryUnits.Units(type).FirstOrDefault() 
                        };
                        parameterTypesList.Add(p);
                    }
                }
                // The list is sorted by Name with the default string comparer.
                ParameterTypes = parameterTypesList.OrderBy(pp => pp.Name).ToList();
            }
            // Subscribed for every kind of object; it is removed only in OnModelCollectionChanged.
            rsmodel.DataSourcesUpdated += OnDataSourcesUpdated;
        }

    #region shared Properties        
       
        // IsLocked
        private bool isLocked;
        /// <summary>
        /// Set from LockEvent in OnLockChanged. CanResetVariable and CanClearDatabaseIdentifier
        /// read the backing field.
        /// </summary>
        public bool IsLocked { 
            get => isLocked;
            set => SetProperty(ref isLocked, value);
        }

        // HydroObject
        public HydroObject HydroObject { get; private set; }

        // Time
        public DateTimes Time {
            get {
                if (rsModel.ActiveProject == null || rsModel.ActiveProject.Solver.SavedTimes == null)
                    return null;
                return rsModel.ActiveProject.Solver.SavedTimes;
            }
        }
        public bool HasResults {
            get {
                // False when there is no active project, no saved times, or zero saved times.
                return (rsModel.ActiveProject == null) ? false : (rsModel.ActiveProject.Solver.SavedTimes == null) ? false : rsModel.ActiveProject.Solver.SavedTimes.Count > 0;
            }
        }

        // Series
        public bool HasSeries {
            get {
                // Also false once HydroObject has been cleared after its removal from the model.
                return HydroObject == null ? false : HydroObject.Series.Any();
            }
        }
        /// <summary>
        /// Null for any other kind of object. Regulation, Sensor and Comparator below use the same
        /// cast pattern.
        /// </summary>
        public Planner Planner {
            get {
                return HydroObject as Planner;
            }
        }
        /// <summary>
        /// Null unless the object is a Planner.
        /// </summary>
        public ObservableCollection<RuleViewModel> RuleViewModels { get; }

        public List<DataPoints> SeriesCollection {
            get { 
                // Each read returns a new list copy, so bindings see added or removed series only
                // after a SeriesCollection change notification; AddSeries and DeleteSeries raise
                // it.
                return Planner?.Series.ToList(); 
            }
        }

        // Zones
        public List<string> ZoneList { get; }
        #endregion shared Properties

    #region Planner

        // SelectedType, Rules, Series and Parameters
        ObjectsType selectedType;
        public ObjectsType SelectedType {
            get => selectedType;
            set {
                SetProperty(ref selectedType, value);
            }
        }        
        // Outputs
        Parameter selectedOutput;
        /// <summary>
        /// Each selection setter below raises CanExecuteChanged on the command whose can-execute
        /// tests that selection, even when the value is unchanged.
        /// </summary>
        public Parameter SelectedOutput {
            get => selectedOutput;
            set {
                SetProperty(ref selectedOutput, value);
                DeleteOutputCommand.RaiseCanExecuteChanged();
            }
        }
        Parameter selectedTypeOutput;
        public Parameter SelectedTypeOutput {
            get => selectedTypeOutput;
            set {
                SetProperty(ref selectedTypeOutput, value);
                AddOutputCommand.RaiseCanExecuteChanged();
            }
        }
        public List<Parameter> ParameterTypes { get; private set; }

        // Series
        Parameter selectedAbscissa;
        public Parameter SelectedAbscissa {
            get => selectedAbscissa;
            set {
                SetProperty(ref selectedAbscissa, value);
                AddSeriesCommand.RaiseCanExecuteChanged();
            }
        }
        Parameter selectedOrdinate;
        public Parameter SelectedOrdinate {
            get => selectedOrdinate;
            set {
                SetProperty(ref selectedOrdinate, value);
                AddSeriesCommand.RaiseCanExecuteChanged();
            }
        }
        DataPoints selectedSeries;
        public DataPoints SelectedSeries {
            get => selectedSeries;
            set {
                SetProperty(ref selectedSeries, value);
                DeleteSeriesCommand.RaiseCanExecuteChanged();
            }           
        }
        RuleViewModel selectedRule;
        /// <summary>
        /// UpDownCommand is enabled only while a rule is selected.
        /// </summary>
        public RuleViewModel SelectedRule {
            get => selectedRule;
            set {
                SetProperty(ref selectedRule, value);
                UpDownCommand.RaiseCanExecuteChanged();
            }         
        }

        // Handles the changes in the list of rules
        private void Rules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Keeps planner.RuleList in step with RuleViewModels. It is attached only for
            // planners, so planner is not null here.
            var planner = HydroObject as Planner;
            switch (e.Action) {
                // A rule added in the UI is appended to the planner and its view model is
                // initialised against the planner.
                case NotifyCollectionChangedAction.Add:
                    foreach (RuleViewModel r in e.NewItems) {
                        // update rule list in planner
                        planner.AddRule(r.Rule);
                        // initialize rule view model
                        r.Initialize(rsModel, planner);
                    }
                    break;
                // Assumes both lists share the same order and applies the same indexes. For
                // example, with rules [A,B,C], a move from 2 to 1 removes C to give [A,B], then
                // inserts it at 1 to give [A,C,B], matching ObservableCollection.Move.
                case NotifyCollectionChangedAction.Move:
                    // update rule list in planner
                    Rule oldRule = planner.RuleList[e.OldStartingIndex];
                    planner.RuleList.Remove(oldRule);
                    planner.RuleList.Insert(e.NewStartingIndex, oldRule);
                    break;
                // After the removed rules leave the planner, the selection falls back to the first
                // remaining rule, or to null.
                case NotifyCollectionChangedAction.Remove:
                    foreach (RuleViewModel r in e.OldItems) {
                        // update rule list in planner
                        planner.DeleteRule(r.Rule);
                    }
                    SelectedRule = RuleViewModels.FirstOrDefault();
                    break;
                // Replace and Reset leave the planner's rule list untouched.
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }        
        /// <summary>
        /// Detaches the selected rule view model's handlers before removing its rule from the
        /// planner. It does nothing for non-planners or when no rule is selected.
        /// </summary>
        public void DeleteSelectedRule() {
            if (HydroObject is Planner planner && SelectedRule != null) {
                SelectedRule.DeleteHandlers();
                planner.DeleteRule(SelectedRule.Rule);
            }
        }

        // Commands
        public DelegateCommand AddOutputCommand { get; private set; }
        private bool CanAddOutput() {
            return (SelectedTypeOutput != null);
        }
        /// <summary>
        /// Only the selected rule refreshes its outputs, so its choices include the new output.
        /// </summary>
        private void AddOutput() {
            if (!(HydroObject is Planner planner) || SelectedTypeOutput == null)
                return;

            planner.AddOutput(SelectedTypeOutput);
            SelectedRule?.RefreshOutputs();
        }

        // Commands
        public DelegateCommand DeleteOutputCommand { get; private set; }
        private bool CanDeleteOutput() {
            return (SelectedOutput != null);
        }
        /// <summary>
        /// Clearing SelectedOutput after deletion disables DeleteOutputCommand through the setter.
        /// </summary>
        private void DeleteOutput() {
            if (!(HydroObject is Planner planner) || SelectedOutput == null)
                return;
            planner.DeleteOutput(SelectedOutput);
            SelectedOutput = null;
            SelectedRule?.RefreshOutputs();
        }

        // Commands
        public DelegateCommand AddSeriesCommand { get; private set; }
        private bool CanAddSeries() {
            return (SelectedAbscissa != null && SelectedOrdinate != null);
        }
        /// <summary>
        /// Axis selections are checked for null only by CanAddSeries.
        /// </summary>
        private void AddSeries() {
            if (!(HydroObject is Planner planner))
                return;
            planner.AddSeries(SelectedAbscissa, SelectedOrdinate);
            OnPropertyChanged("SeriesCollection");
            SelectedRule?.RefreshSeries();
        }

        // Commands
        public DelegateCommand DeleteSeriesCommand { get; private set; }
        private bool CanDeleteSeries() {
            return (selectedSeries != null);
        }
        /// <summary>
        /// Every rule whose Series equals (==) the deleted series loses it and has FromSeries
        /// switched off.
        /// </summary>
        private void DeleteSeries() {
            if (!(HydroObject is Planner planner) || selectedSeries == null)
                return;
            planner.DeleteSeries(selectedSeries);
            foreach (var r in RuleViewModels) {
                if (r.Series == selectedSeries) {
                    r.Series = null;
                    if (r.FromSeries) {
                        r.FromSeries = false;
                    }
                }
            }
            OnPropertyChanged("SeriesCollection");
            SelectedRule?.RefreshSeries();
        }

        // Commands
        public DelegateCommand<string> UpDownCommand { get; private set; }
        private bool CanUpDown(string param) {
            return selectedRule != null;
        }
        /// <summary>
        /// "1" moves the selected rule one place toward the end and any other value moves it toward
        /// the start. At either end nothing moves: with 3 rules and index 2, "1" meets index ==
        /// Count - 1. The Move is raised into Rules_CollectionChanged, which reorders the planner.
        /// </summary>
        private void UpDown(string param) {
            bool condition = selectedRule == null || !RuleViewModels.Contains(selectedRule);
            if (condition)
                return;

            int index = RuleViewModels.IndexOf(selectedRule);
            if (param.Equals("1") & index != RuleViewModels.Count - 1) {
                RuleViewModels.Move(index, index + 1);
            } else if (!param.Equals("1") & index != 0) {
                RuleViewModels.Move(index, index - 1);
            }
        }
        #endregion Planner

    #region Regulation:Sensor

        // Regulation
        public Regulation Regulation {
            get {
                return HydroObject as Regulation;
            }
        }

        // Sensor
        public Sensor Sensor {
            get {
                return HydroObject as Sensor;
            }
        }

    #endregion Regulation

    #region Comparator

        //  Comparator 
        public Comparator Comparator {
            get {
                return HydroObject as Comparator;
            }
        }

        public bool HasIndicators {
            get {
                return HydroObject is IHydroObjectWithIndicators;
            }
        }
        public List<Indicator> Indicators {
            get {
                return (HydroObject as IHydroObjectWithIndicators)?.Indicators;
            }
        }
        #endregion

    #region Variable:Sensor
        public bool HasVariable {
            get {
                return HydroObject is IHydroObjectWithVariable;
            }
        }
        public DelegateCommand ResetVariableCommand { get; private set; }
        /// <summary>
        /// False with no project or while locked. Otherwise the object must have a variable, its
        /// Outputs or Inputs must be marked MustBeSaved, and it must have no up or down links. The
        /// non-short-circuit | and &amp; give the same results as || and &amp;&amp; here.
        /// </summary>
        private bool CanResetVariable() {
            if (rsModel.ActiveProject == null)
                return false;
            if (isLocked)
                return false;
            return 
                (HydroObject is IHydroObjectWithVariable) &&
                (HydroObject.Outputs.MustBeSaved | HydroObject.Inputs.MustBeSaved) &&
                (HydroObject.DownLinks.Count == 0 & HydroObject.UpLinks.Count == 0);
        }
        /// <summary>
        /// After the static reset, Sensors is re-raised and the command's enablement is
        /// re-evaluated.
        /// </summary>
        private void ResetVariable() {
            RSModel.ResetVariable(HydroObject as IHydroObjectWithVariable);
            OnPropertyChanged("Sensors");
            ResetVariableCommand.RaiseCanExecuteChanged();
        }
    #endregion Variable

    #region Sensor
        public bool HasStation { 
            get => HydroObject is HydroObjectWithStation;
        }
        /// <summary>
        /// Null when the object has no stations.
        /// </summary>
        public List<SuperStationCollection> Stations {
            get {
                return (HydroObject as HydroObjectWithStation)?.Stations;
            }
        }
        public bool HasSensor { 
            get => HydroObject is HydroObjectWithSensor;
        }
        public StationSensor StationSensor {
            get {
                return (HydroObject as HydroObjectWithSensor)?.StationSensor;
            }
            // Both notifications are raised even when the object carries no sensor. SensorName is
            // re-raised so bindings read it again after the sensor changes.
            set {
                if (HydroObject is HydroObjectWithSensor hydroObjectWithSensor)
                    hydroObjectWithSensor.StationSensor = value;
                OnPropertyChanged("StationSensor");
                OnPropertyChanged("SensorName");
            }
        }
        public string SensorName { 
            get {
                return (HydroObject as HydroObjectWithSensor)?.SensorName;
            } 
        }
        /// <summary>
        /// Builds the default view of the sensors returned for the object's type and sensor
        /// category, then replaces any sorting with ascending Name. It is null when the object has
        /// no sensor or no database is loaded.
        /// </summary>
        public ICollectionView Sensors {
            get {
                if (HydroObject is HydroObjectWithSensor h && rsModel.DatabaseService.Database != null) {
                    ICollectionView sensoRscollection = CollectionViewSource.GetDefaultView(rsModel.GetSensorsFromDataSource(h.Type.ToString(), h.SensorCategory));
                    if (sensoRscollection != null) {
                        sensoRscollection.SortDescriptions.Clear();
                        sensoRscollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                    }
                    return sensoRscollection;
                } else
                    return null;
            }
        }
        public DelegateCommand ClearDatabaseIdentifierCommand { get; private set; }
        /// <summary>
        /// Needs an active project, no lock, and a sensor object whose SensorName is not null or
        /// empty.
        /// </summary>
        private bool CanClearDatabaseIdentifier() {
            if (rsModel.ActiveProject == null)
                return false;
            if (isLocked)
                return false;
            return ((HydroObject as HydroObjectWithSensor) is HydroObjectWithSensor hydroObjectWithSensor && !string.IsNullOrEmpty(hydroObjectWithSensor.SensorName));
        }
        /// <summary>
        /// The notifications are raised whether or not the object carries a sensor.
        /// </summary>
        private void ClearDatabaseIdentifier() {
            if (HydroObject is HydroObjectWithSensor hydroObjectWithSensor) {
                RSModel.ClearDatabaseIdentifier(hydroObjectWithSensor);
                ClearDatabaseIdentifierCommand.RaiseCanExecuteChanged();
            }
            OnPropertyChanged("SensorName");
            OnPropertyChanged("StationSensor");
        }
        #endregion Sensor

    #region Handlers
        /// <summary>
        /// Re-raises Sensors, then, for a planner whose selected rule has an output, points that
        /// rule's StationSensor at the sensor in the new view with the same name. With several
        /// matches the last one wins; with none, the sensor is left unchanged.
        /// </summary>
        private void OnDataSourcesUpdated(object sender, EventArgs e) {
            OnPropertyChanged("Sensors");
            if (Sensors is null)
                return;

            if (rsModel.DatabaseService.Database != null && HydroObject is Planner planner && SelectedRule != null && SelectedRule.Output != null) {
                foreach (StationSensor sensor in Sensors) {
                    if (sensor.Name == SelectedRule.StationSensorName) {
                        SelectedRule.StationSensor = sensor;
                    }
                }
            }
        }
        /// <summary>
        /// Same steps as OnDataSourcesUpdated, run when a property of the object's own data source
        /// changes.
        /// </summary>
        private void OnObjectDataSourceChanged(object sender, PropertyChangedEventArgs e) {
            OnPropertyChanged("Sensors");
            if (Sensors is null)
                return;
            if (rsModel.DatabaseService.Database != null && HydroObject is Planner planner && SelectedRule != null && SelectedRule.Output != null) {
                foreach (StationSensor sensor in Sensors) {
                    if (sensor.Name == SelectedRule.StationSensorName) {
                        SelectedRule.StationSensor = sensor;
                    }
                }
            }
        }
        /// <summary>
        /// Any property change on the object re-evaluates whether its database identifier can be
        /// cleared.
        /// </summary>
        private void OnObjectSensorChanged(object sender, PropertyChangedEventArgs e) {
            ClearDatabaseIdentifierCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Acts only when this object is among the removed items. It unsubscribes the data-source,
        /// collection and property handlers added by the constructor, looking the data source up
        /// again through GetDataSource, then clears HydroObject so the typed properties return null
        /// or false.
        /// </summary>
        private void OnModelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null && e.OldItems.Contains(HydroObject)) {
                rsModel.DataSourcesUpdated -= OnDataSourcesUpdated;
                if (rsModel.ActiveProject != null) {
                    rsModel.ActiveProject.Model.Objects.CollectionChanged -= OnModelCollectionChanged;
                }
                if (HydroObject is HydroObjectWithSensor hydroObjectWithSensor) {
                    hydroObjectWithSensor.PropertyChanged -= OnObjectSensorChanged;
                    var dataSource = rsModel.GetDataSource(hydroObjectWithSensor);
                    if (dataSource != null) {
                        dataSource.PropertyChanged -= OnObjectDataSourceChanged;
                    }
                }
                if (HydroObject is Planner planner) {
                    planner.PropertyChanged -= OnObjectSensorChanged;
                    var dataSource = rsModel.GetDataSource(planner);
                    if (dataSource != null) {
                        dataSource.PropertyChanged -= OnObjectDataSourceChanged;
                    }
                }
                HydroObject = null;
            }
        }
        /// <summary>
        /// Stores the lock state and re-evaluates both commands whose can-execute tests it.
        /// </summary>
        private void OnLockChanged(bool obj) {
            IsLocked = obj;
            ResetVariableCommand.RaiseCanExecuteChanged();
            ClearDatabaseIdentifierCommand.RaiseCanExecuteChanged();
        }

    #endregion Handlers

    }
}
