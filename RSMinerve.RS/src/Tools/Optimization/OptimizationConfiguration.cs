/*
 * Holds one optimization setup for an RSModel's active project and converts it to and from XML.
 * The setup covers the chosen planner zones and planners, which of their rules, conditions and
 * rule times are tuned, which result series feed the objective function and how, the algorithm,
 * the period and the solver time steps. Selections cascade: zones come from the model's planners,
 * planners from the selected zones, and OutputOptList, ConditionOptList and TimeOptList from the
 * selected planners, and each rebuild reselects earlier choices by zone name or GUID.
 * InitializeConfiguration must run with a model before most members are used, and ReadXmlInfo
 * needs this cascade built before it matches saved GUIDs. CalibrateAsync runs CalibrateTask on a
 * thread-pool thread, where ValidateConfiguration decides whether the algorithm runs and the stop
 * and objective events can be raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Algorithms;
using Point = RSMinerve.RS.HydroObjects.Base.Point;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// Derives from Prism's BindableBase, so SetProperty raises PropertyChanged only when the
    /// stored value actually changes, and OnPropertyChanged with a lambda raises it by the
    /// property's name for bindings.
    /// </summary>
    public class OptimizationConfiguration : BindableBase
    {
        /// <summary>
        /// Null until InitializeConfiguration receives a model, and Initialized reports exactly
        /// this. The step properties, ModelSelectionList and the planner handlers dereference it
        /// without a check, so they need a model first.
        /// </summary>
        private RSModel _rsModel;
        private Algorithm _algorithm;
        private DateTime _dateStart;
        private DateTime _dateEnd;
        /// <summary>
        /// Copies of the Solver's step settings. They are filled by InitializeConfiguration and
        /// UpdateDTs, written by Save, and pushed back into the Solver by UpdateRsModelDTs.
        /// </summary>
        private int _customDt;
        private int _customDtSave;
        private DtUnitEnum _customDtUnit;
        private DtUnitEnum _customDtSaveUnit;
        private string _configName;
        private int _order;
        private bool _activated;
        private readonly BitmapImage _image;
        private bool _optimizing;
        private bool _stopping;
        private string _validationMessage;
        /// <summary>
        /// The series selection this object is subscribed to through CollectionChanged; the
        /// CurrentModelSelection setter moves the subscription whenever the selection is replaced.
        /// </summary>
        private SeriesSelection _currentModelSelection;
        /// <summary>
        /// Rebuilt by UpdatePlanners with one entry per zone that holds planners.
        /// </summary>
        private readonly ObservableCollection<PlannerZones> _plannerZones = new ObservableCollection<PlannerZones>();
        /// <summary>
        /// Rebuilt by SelectedZonesUpdated from the planners whose zone is currently selected.
        /// </summary>
        private readonly ObservableCollection<PlannerObject> _plannerObjects = new ObservableCollection<PlannerObject>();

        public OptimizationConfiguration()
        {
            SelectedObjects = new ObservableCollection<HydroObject>();    
            OutputOptList = new ObservableCollection<OutputOpt>();
            ConditionOptList = new ObservableCollection<ConditionOpt>();
            TimeOptList = new ObservableCollection<TimeOpt>();
            OptimizatorAlgorithms = new List<Algorithm>();
            // OnLoad caching reads the whole image during EndInit, so the bitmap does not keep the
            // resource stream open afterwards.
            _image = new BitmapImage();
            _image.BeginInit();
            _image.UriSource = new Uri("pack://application:,,,/RSMinerve.Infrastructure;component/Resources/Images/check.png");
            _image.CacheOption = BitmapCacheOption.OnLoad;
            _image.EndInit();
            // Same fallback text that the ConfigName setter uses for a null or empty name.
            _configName = "New Optimization";
        }

        /// <summary>
        /// Wires the model first so that zones, planners, algorithms and series entries exist
        /// before ReadXmlInfo matches saved names and GUIDs against them. A null or empty xml
        /// leaves the values taken from the project's Solver.
        /// </summary>
        public OptimizationConfiguration(RSModel rsModel, string xml) : this()
        {
            InitializeConfiguration(rsModel);
            if (!string.IsNullOrEmpty(xml))
            {
                // The caller's text is wrapped in one root element so that it parses as a single
                // document and the absolute paths in ReadXmlInfo, which all begin at
                // /RSOptimizator, can reach its children.
                xml = "<RSOptimizator>" + xml + "</RSOptimizator>";
                ReadXmlInfo(xml);
            }
        }

        public bool Initialized => _rsModel != null;

        public ObservableCollection<PlannerObject> PlannerObjects => _plannerObjects;

        public ObservableCollection<PlannerZones> PlannerZones => _plannerZones;

        public ObservableCollection<OutputOpt> OutputOptList { get; set; }

        public ObservableCollection<ConditionOpt> ConditionOptList { get; set; }

        public ObservableCollection<TimeOpt> TimeOptList { get; set; }

        public Algorithm Algorithm
        {
            get => _algorithm;
            set => SetProperty(ref _algorithm, value);
        }

        /// <summary>
        /// A DateTime.MinValue assignment is dropped and the earlier start date is kept; any other
        /// value goes through SetProperty.
        /// </summary>
        public DateTime DateStart
        {
            get
            {
                return _dateStart;
            }
            set
            {
                if (value != DateTime.MinValue)
                    SetProperty(ref _dateStart, value);
            }
        }
        /// <summary>
        /// Same rule as DateStart: DateTime.MinValue is ignored, so the end date cannot be cleared
        /// to that value through this property.
        /// </summary>
        public DateTime DateEnd
        {
            get
            {
                return _dateEnd;
            }
            set
            {
                if (value != DateTime.MinValue)
                    SetProperty(ref _dateEnd, value);
            }
        }

        /// <summary>
        /// Reads and writes go straight to the active project's Solver. Without a project the
        /// getter yields 0 and the setter only refreshes. UpdateDTs then copies the Solver's value
        /// back into _customDt, so Save writes the new step.
        /// </summary>
        public int CustomDt
        {
            get => _rsModel.ActiveProject?.Solver.CustomDt ?? 0;
            set 
            {
                if (_rsModel.ActiveProject != null)
                    _rsModel.ActiveProject.Solver.CustomDt = value;
                UpdateDTs();
            }
        }

        /// <summary>
        /// Recording step, proxied to the Solver the same way as CustomDt and likewise copied back
        /// into _customDtSave by UpdateDTs.
        /// </summary>
        public int CustomDtSave
        {
            get => _rsModel.ActiveProject?.Solver.CustomDtSave ?? 0;
            set
            {
                if (_rsModel.ActiveProject != null)
                    _rsModel.ActiveProject.Solver.CustomDtSave = value;
                UpdateDTs();
            }
        }

        /// <summary>
        /// Depends on the declared order of DtUnitEnum: every unit declared up to and including
        /// Days is offered for the simulation step.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Days);

        /// <summary>
        /// The recording step allows a wider range, every unit declared up to and including Months.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtSaveTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Months);

        public DtUnitEnum CustomDtUnit
        {
            // Falls back to the enum's default value when there is no active project.
            get => _rsModel.ActiveProject?.Solver.CustomDtUnit ?? default(DtUnitEnum);
            set
            {
                if (_rsModel.ActiveProject != null)
                    _rsModel.ActiveProject.Solver.CustomDtUnit = value;
                UpdateDTs();
            }
        }

        public DtUnitEnum CustomDtSaveUnit
        {
            get => _rsModel.ActiveProject?.Solver.CustomDtSaveUnit ?? default(DtUnitEnum);
            set
            {
                if (_rsModel.ActiveProject != null)
                    _rsModel.ActiveProject.Solver.CustomDtSaveUnit = value;
                UpdateDTs();
            }
        }
        
        /// <summary>
        /// Null when there is no active project, so callers must allow for a null list, as
        /// ReadXmlInfo does with the null-conditional call.
        /// </summary>
        public ObservableCollection<SeriesSelection> ModelSelectionList => _rsModel.ActiveProject?.SeriesSelections;

        public SeriesSelection CurrentModelSelection
        {
            get => _currentModelSelection;
            // Replacing the selection always discards the per-series objective settings.
            // SelectionCollectionChanged is the path that carries them over.
            set
            {
                // Detaching from the old selection first stops a replaced selection from still
                // triggering rebuilds of SeriesToObjFunct.
                if (_currentModelSelection != null)
                    _currentModelSelection.CollectionChanged -= SelectionCollectionChanged;                
                SetProperty(ref _currentModelSelection, value);
                // A new list is built even when the same selection is assigned again. Each entry
                // starts from its SeriesReference and the current DateEnd, and a null selection
                // leaves the list empty rather than null.
                SeriesToObjFunct = new List<SerieToObjFunct>();
                if (_currentModelSelection != null)
                { 
                    _currentModelSelection.CollectionChanged += SelectionCollectionChanged;
                    foreach (SeriesReference serie in _currentModelSelection)
                        SeriesToObjFunct.Add(new SerieToObjFunct(serie, DateEnd));
                }
                // Raised by hand because SeriesToObjFunct has a plain auto-property setter that
                // sends no notification.
                OnPropertyChanged(() => SeriesToObjFunct);
            }
        }

        /// <summary>
        /// Keeps the objective settings of series that survive a change to the selection's
        /// contents, while the list itself is rebuilt to match the new contents.
        /// </summary>
        private void SelectionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Snapshot taken before the rebuild, because assigning CurrentModelSelection replaces
            // SeriesToObjFunct with fresh entries.
            var prevList = SeriesToObjFunct.ToList();
            // Reassigning the same selection rebuilds the list. The setter unsubscribes this
            // handler and subscribes it again, so it stays attached only once.
            CurrentModelSelection = _currentModelSelection;
            foreach (var so in prevList)
            {
                // Entries are matched by ResultName. For example, if series A and B had settings
                // and B is removed while C is added, A gets its settings back, B's are dropped and
                // C keeps the values it was created with.
                var sof = SeriesToObjFunct.FirstOrDefault(ss => ss.ResultName.Equals(so.ResultName));
                if (sof != null)
                {
                    sof.Checked = so.Checked;
                    sof.Weight = so.Weight; 
                    sof.SelectedMode = so.SelectedMode;
                    sof.SelectedValue = so.SelectedValue; 
                    sof.KthDate = so.KthDate;
                    // Each point is added to the fresh entry's converter one by one; the rebuild
                    // created that converter without the previous points.
                    for (int j = 0; j < so.ConverterPoints.Points.Count; j++)
                        sof.ConverterPoints.Points.Add(so.ConverterPoints.Points[j].X, so.ConverterPoints.Points[j].Y);
                    sof.Convert = so.Convert;
                }
            }
            OnPropertyChanged(() => SeriesToObjFunct);
        }

        /// <summary>
        /// Raised after a calibration run and on every validation failure, but only from background
        /// threads (see RaiseOptimizationStoppedEvent).
        /// </summary>
        public event EventHandler OptimizationStoppedEvent;

        /// <summary>
        /// Null until the CurrentModelSelection setter has run once, which InitializeConfiguration
        /// does only when a project is active. Save, ValidateConfiguration and ReadXmlInfo
        /// enumerate it.
        /// </summary>
        public List<SerieToObjFunct> SeriesToObjFunct { get; private set; }

        public string ConfigName
        {
            get => _configName;
            // A null or empty name is replaced by the default, so ConfigName never returns an
            // empty string through this setter.
            set => SetProperty(ref _configName, string.IsNullOrEmpty(value) ? "New Optimization" : value);
        }

        /// <summary>
        /// Exposes the integer _order as text for editing. Zero shows as an empty string, and any
        /// other value shows as its digits.
        /// </summary>
        public string Order
        {
            get
            {
                return _order == 0 ? "" : _order.ToString();
            }
            set
            {
                try
                {
                    // Convert.ToInt32 throws on text such as "abc" or an empty string, and the
                    // catch turns that into 0. For example, "3" stores 3, "-2" is first stored and
                    // then reset to 0, and "x" stores 0.
                    SetProperty(ref _order, Convert.ToInt32(value));
                    if (_order < 0)
                        SetProperty(ref _order, 0);
                }
                catch
                {
                    SetProperty(ref _order, 0);
                }
            }
        }
        
        public bool Activated
        {
            get => _activated;
            set => SetProperty(ref _activated, value);
        }

        public BitmapImage ImageCheck => _image;
        
        /// <summary>
        /// True only while CalibrateTask is inside the algorithm run.
        /// </summary>
        public bool Optimizating
        {
            get => _optimizing;
            set => SetProperty(ref _optimizing, value);
        }

        public bool Stopping
        {
            get => _stopping;
            set => SetProperty(ref _stopping, value);
        }

        /// <summary>
        /// Holds the message of the first check that failed in ValidateConfiguration; it is cleared
        /// at the start of each validation.
        /// </summary>
        public string ValidationMessage
        {
            get => _validationMessage;
            set => SetProperty(ref _validationMessage, value);
        }

        /// <summary>
        /// Filled by InitializeConfiguration. SelectedCalibratorAlgorithm chooses from this list by
        /// name.
        /// </summary>
        public List<Algorithm> OptimizatorAlgorithms { get; private set; }

        /// <summary>
        /// Raised before and after each run in CalibrateTask, only from background threads.
        /// </summary>
        public event EventHandler CurrentOfChanged;

        /// <summary>
        /// Raised by InitializeConfiguration after the algorithms are added, but only when that
        /// happens on a foreground thread.
        /// </summary>
        public event EventHandler NewAlgorithmChanged;

        public bool IsHandler { get; set; }

        public ObservableCollection<HydroObject> SelectedObjects { get; private set; }

        /// <summary>
        /// Write-only selector used by ReadXmlInfo. It picks the algorithm whose AlgorithmName
        /// equals the given text.
        /// </summary>
        public string SelectedCalibratorAlgorithm
        {
            set
            {
                // The loop variable shadows the field, hence this._algorithm below. If no name
                // matches, the current algorithm stays; if several match, the last one wins.
                foreach (Algorithm _algorithm in OptimizatorAlgorithms)
                {
                    if (_algorithm.AlgorithmName == value)
                    {
                        this._algorithm = _algorithm;
                    }
                }
                // The field is set directly, which bypasses SetProperty, so the change is
                // announced explicitly, even when nothing changed.
                OnPropertyChanged(() => Algorithm);
            }
        }
        
        /// <summary>
        /// Connects the configuration to a model. It adds the three algorithms, copies the
        /// project's period and steps, selects the first series selection, and subscribes to model
        /// and zone changes so that the planner zones follow the model. A null model returns before
        /// anything is set.
        /// </summary>
        public void InitializeConfiguration(RSModel rsmodel)
        {
            if (rsmodel == null)
                return;
            _rsModel = rsmodel;
            // The order of this list fixes the default algorithm: SceUa becomes _algorithm below
            // through FirstOrDefault.
            OptimizatorAlgorithms.Add(new SceUa(_rsModel));
            OptimizatorAlgorithms.Add(new MCA(_rsModel));            
            OptimizatorAlgorithms.Add(new CLHR(_rsModel));
            // Skipped on background threads, so a configuration built off the UI thread raises no
            // NewAlgorithmChanged.
            if (NewAlgorithmChanged != null && !Thread.CurrentThread.IsBackground)
                NewAlgorithmChanged(this, EventArgs.Empty);
            _algorithm = OptimizatorAlgorithms.FirstOrDefault();
            if (_rsModel.ActiveProject != null)
            {
                // The configuration starts from the project's solver period and steps. These field
                // values are what Save writes if nothing is changed.
                _dateStart = _rsModel.ActiveProject.Solver.DateStart;
                _dateEnd = _rsModel.ActiveProject.Solver.DateEnd;
                _customDt = _rsModel.ActiveProject.Solver.CustomDt;
                _customDtSave = _rsModel.ActiveProject.Solver.CustomDtSave;
                _customDtUnit = _rsModel.ActiveProject.Solver.CustomDtUnit;
                _customDtSaveUnit = _rsModel.ActiveProject.Solver.CustomDtSaveUnit;
                // Assigning through the property builds SeriesToObjFunct for the first selection
                // and subscribes to that selection's changes. With no selections it assigns null
                // and leaves the list empty.
                CurrentModelSelection = ModelSelectionList.FirstOrDefault();
                // Adding or removing model objects rebuilds the planner zones.
                _rsModel.ActiveProject.Model.Objects.CollectionChanged += UpdatePlanners;
            }            
            // Zone changes on the model also rebuild the zone list, whether or not a project is
            // active.
            _rsModel.ZoneChanged += UpdatePlanners;
            // Initial build of the zone list. UpdatePlanners ignores both arguments, so
            // placeholder objects are enough.
            UpdatePlanners(new object(), new EventArgs());
        }

        /// <summary>
        /// Copies the Solver's step values into the fields that Save writes and that
        /// UpdateRsModelDTs pushes back; without an active project the fields are kept. It then
        /// notifies all four properties, because a change to one may have been applied to the Solver.
        /// </summary>
        private void UpdateDTs()
        {
            if (_rsModel.ActiveProject != null)
            {
                _customDt = _rsModel.ActiveProject.Solver.CustomDt;
                _customDtSave = _rsModel.ActiveProject.Solver.CustomDtSave;
                _customDtUnit = _rsModel.ActiveProject.Solver.CustomDtUnit;
                _customDtSaveUnit = _rsModel.ActiveProject.Solver.CustomDtSaveUnit;
            }
            OnPropertyChanged(() => CustomDt);
            OnPropertyChanged(() => CustomDtSave);
            OnPropertyChanged(() => CustomDtUnit);
            OnPropertyChanged(() => CustomDtSaveUnit);
        }

        /// <summary>
        /// Writes the stored step fields back into the active project's Solver, restoring what
        /// InitializeConfiguration captured or what later property writes synced. Without an active
        /// project it does nothing.
        /// </summary>
        public void UpdateRsModelDTs()
        {
            if (_rsModel.ActiveProject == null)
                return;            
            _rsModel.ActiveProject.Solver.CustomDtUnit = _customDtUnit;
            _rsModel.ActiveProject.Solver.CustomDt = _customDt;
            _rsModel.ActiveProject.Solver.CustomDtSaveUnit = _customDtSaveUnit;
            _rsModel.ActiveProject.Solver.CustomDtSave = _customDtSave;
        }

        /// <summary>
        /// Rebuilds _plannerZones from the distinct zones of the model's planner objects and keeps
        /// the earlier zone selection where those zones still exist.
        /// </summary>
        private void UpdatePlanners(object obj, EventArgs evArg)
        {           
            // Invoke runs the rebuild on the application dispatcher thread, whichever thread
            // raised the event, and blocks the caller until it is done.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Snapshot of the selected zones, taken before Clear discards the old zone
                // objects.
                var prevZoneList = _plannerZones.Where(co => co.IsSelected).ToList();
                _plannerZones.Clear();

                if (_rsModel.ActiveProject != null)
                {
                    // Distinct leaves one entry per zone even when several planners share it; for
                    // example, planners in zones A, B and A give the entries A and B.
                    var zones = _rsModel.FindObjectsByType(ObjectsType.Planner).Select(pn => pn.Zone).ToList().Distinct();
                    foreach (var zone in zones)
                    {
                        _plannerZones.Add(new PlannerZones(zone));
                        // Each zone's selection change rebuilds the planner list through
                        // SelectedZonesUpdated.
                        _plannerZones.Last().IsSelectedChanged += SelectedZonesUpdated;
                    }
                }
                // SELECTING THE PREVIOUS
                var allSelected =  from it in prevZoneList
                                    from compp in _plannerZones 
                                    where it.Zone == compp.Zone
                                    select compp;
                // Zones are matched by name. With A and C selected before and planners now only in
                // A and B, A is selected again and C is gone from both the list and the selection.
                foreach(var selZone in allSelected)
                {
                    selZone.IsSelected = true;
                }
                OnPropertyChanged(() => PlannerZones);
            }));

        }       

        /// <summary>
        /// Applies a saved configuration in a fixed order. Zones come first and planners next,
        /// which builds the rule lists; then the algorithm, the times and the series selection,
        /// whose setter creates the objective entries. After that the objectives, rules, conditions
        /// and rule times are matched against those entries, so each later section depends on an
        /// earlier one.
        /// </summary>
        private void ReadXmlInfo(string xml)
        {
            var doc = new XmlDocument();
            // Without a resolver, loading does not fetch external resources such as DTDs or
            // external entities.
            doc.XmlResolver = null;
            try
            {
                // Load treats the string as a file path or URI and throws for XML text, and
                // LoadXml then parses the string itself. If both fail, the method returns and the
                // values set by InitializeConfiguration remain.
                doc.Load(xml);
            }
            catch
            {
                try
                {
                    doc.LoadXml(xml);
                }
                catch
                {
                    return;
                }
            }
            var nodePath = "/RSOptimizator/NAME";
            var elemList = doc.SelectNodes(nodePath);
            if (elemList != null && elemList.Count != 0)
                _configName = elemList[0].InnerText;
            nodePath = "/RSOptimizator/ORDER";
            elemList = doc.SelectNodes(nodePath);
            if (elemList != null && elemList.Count != 0)
                _order = Convert.ToInt32(elemList[0].InnerText);            
            // SELECTED ZONES
            nodePath = "/RSOptimizator/SELECTEDZONES/ZONE";
            elemList = doc.SelectNodes(nodePath);
            if (elemList != null && elemList.Count != 0)
            {
                // Each saved ZONE selects the current zone with the same name; saved zones that no
                // longer exist are ignored.
                for (var i = 0; i < elemList.Count; i++)
                {
                    foreach (var pz in _plannerZones)
                        if (pz.Zone.Equals(elemList[i].InnerText))
                            pz.IsSelected = true;
                }
            }
            // Rebuilds _plannerObjects from the zones just selected; the saved planners below can
            // only be matched once that list exists.
            SelectedZonesUpdated(new object(), new EventArgs());
            // SELECTED PLANNERS
            nodePath = "/RSOptimizator/PLANNEROBJECTS/PLANNER";
            elemList = doc.SelectNodes(nodePath);
            if (elemList != null && elemList.Count != 0)
            {
                for (var i = 0; i < elemList.Count; i++)
                {
                    foreach (var po in _plannerObjects)
                        if (po.Planner.Guid == new Guid(elemList[i].InnerText))
                            po.IsSelected = true;
                }
            }
            // Builds OutputOptList, ConditionOptList and TimeOptList from the selected planners.
            // The RULES, CONDITIONS and RULETIMES sections later match against these lists, so
            // this call must come before them.
            SelectedPlannerUpdated(new object(), new EventArgs());            
            // PARAMETERS FOR ALGORITHMS
            nodePath = "OPTIMIZATORALGORITHM";
            // GetElementsByTagName searches the whole document, not only the root's children.
            elemList = doc.GetElementsByTagName(nodePath);
            if (elemList.Count != 0)
            {
                nodePath = "/RSOptimizator/OPTIMIZATORALGORITHM/NAME";
                elemList = doc.SelectNodes(nodePath);

                if (elemList != null && elemList.Count != 0)
                    SelectedCalibratorAlgorithm = elemList[0].InnerXml;
                // The chosen algorithm reads its own parameters from the whole document.
                _algorithm.ReadXmlParameters(doc);
            }
            // TIMES FOR SIMULATION
            nodePath = "TIMES";
            elemList = doc.GetElementsByTagName(nodePath);
            if (elemList.Count != 0)
            {
                nodePath = "START";
                // The first START and END anywhere in the document are used. The dates go straight
                // to the fields, without the MinValue check of DateStart and DateEnd, and without
                // notification.
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    _dateStart = RSApplication.DateFromInvariantString(elemList[0].InnerXml);
                nodePath = "END";
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    _dateEnd = RSApplication.DateFromInvariantString(elemList[0].InnerXml);
                nodePath = "SIMTIMETYPE";
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    CustomDtUnit = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), elemList[0].InnerXml);
                nodePath = "SIMULATIONTS";
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    CustomDt = Convert.ToInt32(elemList[0].InnerXml);
                nodePath = "RECTIMETYPE";
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    CustomDtSaveUnit = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), elemList[0].InnerXml);
                nodePath = "RECORDINGTS";
                elemList = doc.GetElementsByTagName(nodePath);
                if (elemList.Count != 0)
                    CustomDtSave = Convert.ToInt32(elemList[0].InnerXml);
            }
            // OBJECTIVE FUNCTION INFO
            nodePath = "/RSOptimizator/SELECTEDSERIES";
            elemList = doc.SelectNodes(nodePath);
            if (elemList != null && elemList.Count != 0)
                CurrentModelSelection = ModelSelectionList?.FirstOrDefault(ms => ms.Name.Equals(elemList[0].InnerText));
            // GETTING OBJECTIVES FROM SERIES
            nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE";
            elemList = doc.SelectNodes(nodePath);
            // Without saved objectives the method ends here, so the RULES, CONDITIONS and
            // RULETIMES sections are read only when at least one OBJECTIVE exists.
            if (elemList == null || elemList.Count == 0)
                return;
            // Each field is read from a document-wide list indexed by the objective's position i,
            // so the i-th OBJNAME, CHECKED, WEIGHT and so on are taken to belong together. This
            // pairing holds when every OBJECTIVE has every child, as Save writes them.
            var nT = elemList.Count;
            for (var i = 0; i < nT; i++)
            {
                nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/OBJNAME";
                elemList = doc.SelectNodes(nodePath);                                
                if (elemList == null || elemList.Count == 0)
                    continue;
                // Objectives whose name is not among the current selection's series are skipped.
                var so = SeriesToObjFunct.FirstOrDefault(so_ => so_.ResultName.Equals(elemList[i].InnerXml));
                if (so != null)
                {
                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/CHECKED";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        so.Checked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/WEIGHT";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        so.Weight = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/MODE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        so.SelectedMode = (ObjFuncModeEnum)Enum.Parse(typeof(ObjFuncModeEnum), elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/VALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        so.SelectedValue = (ValuesFunctionTypeEnum)Enum.Parse(typeof(ValuesFunctionTypeEnum), elemList[i].InnerXml);
                    // DATE is read only for the Date value type, although Save writes it for every
                    // objective.
                    if (so.SelectedValue == ValuesFunctionTypeEnum.Date)
                    {
                        nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/DATE";
                        elemList = doc.SelectNodes(nodePath);
                        if (elemList != null && elemList.Count != 0)
                            so.KthDate = RSApplication.DateFromInvariantString(elemList[i].InnerXml);
                    }
                    // POINTS TO CONVERT
                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/POINTS";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList == null || elemList.Count == 0)
                        continue;
                    XmlDocument docP = new XmlDocument();
                    // The i-th POINTS content is wrapped in its own root and parsed separately, so
                    // the /POINTS/POINT paths count only this objective's points.
                    docP.LoadXml("<POINTS>" + elemList[i].InnerXml + "</POINTS>");
                    nodePath = "/POINTS/POINT";
                    elemList = docP.SelectNodes(nodePath);
                    if (elemList == null || elemList.Count == 0)
                        continue;
                    // The bound is re-evaluated against elemList, which inside the body holds the
                    // X and then the Y list. With exactly one X and one Y per POINT, as Save
                    // writes them, that count equals the POINT count.
                    for (var j = 0; j < elemList?.Count; j++)
                    {
                        nodePath = "/POINTS/POINT/X";
                        elemList = docP.SelectNodes(nodePath);
                        double x = 0;
                        if (elemList != null && elemList.Count != 0)
                            x = RSApplication.DoubleFromInvariantString(elemList[j].InnerXml);
                        nodePath = "/POINTS/POINT/Y";
                        elemList = docP.SelectNodes(nodePath);
                        double y = 0;
                        if (elemList != null && elemList.Count != 0)
                            y = RSApplication.DoubleFromInvariantString(elemList[j].InnerXml);
                        // Points are appended, so they add to any points already on the converter.
                        so.ConverterPoints.Points.Add(x, y);
                    }

                    nodePath = "/RSOptimizator/SERIESOBJECTIVES/OBJECTIVE/CONVERT";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        so.Convert = Convert.ToBoolean(elemList[i].InnerXml);
                }
            }
            // GETTING OBJECTIVES FROM RULES
            nodePath = "/RSOptimizator/RULES/RULE";
            elemList = doc.SelectNodes(nodePath);
            // An empty RULES section likewise ends reading before the conditions and rule times.
            if (elemList == null || elemList.Count == 0)
                return;
            nT = elemList.Count;
            for (var i = 0; i < nT; i++)
            {
                nodePath = "/RSOptimizator/RULES/RULE/RGUID";
                elemList = doc.SelectNodes(nodePath);
                if (elemList == null || elemList.Count == 0)
                    continue;
                // Rules are matched by GUID to entries created by SelectedPlannerUpdated, and the
                // i-th child of each kind is paired with the i-th RULE as above. new Guid throws
                // on text that is not a GUID.
                var ro = OutputOptList.FirstOrDefault(so_ => so_.Rule.GuiD == new Guid(elemList[i].InnerXml));
                if (ro != null)
                {
                    nodePath = "/RSOptimizator/RULES/RULE/CHECKEDRULE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.IsChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/CHECKEDSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.IsSpecValueChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MINSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MinSpecValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MAXSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MaxSpecValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/CHECKEDAVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.IsAChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MINAVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MinAValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MAXAVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MaxAValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/CHECKEDBVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.IsBChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MINBVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MinBValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULES/RULE/MAXBVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        ro.MaxBValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                }
            }
            // GETTING OBJECTIVES FROM CONDITIONS
            nodePath = "/RSOptimizator/CONDITIONS/CONDITION";
            elemList = doc.SelectNodes(nodePath);
            // An empty CONDITIONS section ends reading before the rule times.
            if (elemList == null || elemList.Count == 0)
                return;
            nT = elemList.Count;
            for (var i = 0; i < nT; i++)
            {
                nodePath = "/RSOptimizator/CONDITIONS/CONDITION/CGUID";
                elemList = doc.SelectNodes(nodePath);
                if (elemList == null || elemList.Count == 0)
                    continue;
                // Conditions are matched by their own GUID, not by the GUID of the rule they
                // belong to.
                var co = ConditionOptList.FirstOrDefault(so_ => so_.Condition.GuiD == new Guid(elemList[i].InnerXml));
                if (co != null)
                {
                    nodePath = "/RSOptimizator/CONDITIONS/CONDITION/CHECKEDCONDITION";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        co.IsChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/CONDITIONS/CONDITION/CHECKEDSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        co.IsSpecValueChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/CONDITIONS/CONDITION/MINSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        co.MinSpecValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/CONDITIONS/CONDITION/MAXSVALUE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        co.MaxSpecValue = RSApplication.DoubleFromInvariantString(elemList[i].InnerXml);
                }
            }
            // GETTING OBJECTIVES FROM TIMES
            nodePath = "/RSOptimizator/RULETIMES/RULETIME";
            elemList = doc.SelectNodes(nodePath);
            if (elemList == null || elemList.Count == 0)
                return;
            nT = elemList.Count;
            for (var i = 0; i < nT; i++)
            {
                nodePath = "/RSOptimizator/RULETIMES/RULETIME/TGUID";
                elemList = doc.SelectNodes(nodePath);
                if (elemList == null || elemList.Count == 0)
                    continue;
                // Only rules that have a TimeOpt, meaning those not flagged IsAnytime, can be
                // matched here.
                var to = TimeOptList.FirstOrDefault(so_ => so_.Rule.GuiD == new Guid(elemList[i].InnerXml));
                if (to != null)
                {
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/CHECKEDTIME";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.IsChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/CHECKEDSTARTHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.IsStartHourChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MINSTARTHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    // Hours are stored as the saved text; ValidateConfiguration parses them later
                    // when it compares minimum and maximum.
                    if (elemList != null && elemList.Count != 0)
                        to.MinStartHour = elemList[i].InnerXml;
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MAXSTARTHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MaxStartHour = elemList[i].InnerXml;
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/CHECKEDENDHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.IsEndHourChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MINENDHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MinEndHour = elemList[i].InnerXml;
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MAXENDHOUR";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MaxEndHour = elemList[i].InnerXml;
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/CHECKEDSTARTDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.IsStartDateChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MINSTARTDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MinStartDate = RSApplication.DateFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MAXSTARTDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MaxStartDate = RSApplication.DateFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/CHECKEDENDDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.IsEndDateChecked = Convert.ToBoolean(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MINENDDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MinEndDate = RSApplication.DateFromInvariantString(elemList[i].InnerXml);
                    nodePath = "/RSOptimizator/RULETIMES/RULETIME/MAXENDDATE";
                    elemList = doc.SelectNodes(nodePath);
                    if (elemList != null && elemList.Count != 0)
                        to.MaxEndDate = RSApplication.DateFromInvariantString(elemList[i].InnerXml);
                }
            }
        }        

        /// <summary>
        /// Serializes the whole configuration as an indented XML fragment without a declaration.
        /// Element names must match the names ReadXmlInfo looks up.
        /// </summary>
        public string Save()
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true,
                    IndentChars = "    "
                };
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    xmlWriter.WriteStartElement("CONFIGURATIONOPTIMIZATION");
                    xmlWriter.WriteElementString("NAME", _configName);
                    // The integer is written, so an Order that shows as empty is saved as 0.
                    xmlWriter.WriteElementString("ORDER", _order.ToString());

                    xmlWriter.WriteStartElement("SELECTEDZONES");
                    foreach (var pz in _plannerZones.Where(o=>o.IsSelected))
                        xmlWriter.WriteElementString("ZONE", pz.Zone);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("PLANNEROBJECTS");
                    foreach (var p in PlannerObjects.Where(o => o.IsSelected))
                        xmlWriter.WriteElementString("PLANNER", p.Planner.Guid.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("OPTIMIZATORALGORITHM");
                    xmlWriter.WriteElementString("NAME", _algorithm.AlgorithmName);
                    // Uses _algorithm, which InitializeConfiguration sets when it adds the
                    // algorithms.
                    _algorithm.WriteXmlParameters(xmlWriter);
                    xmlWriter.WriteEndElement();

                    // TIMES FOR SIMULATION
                    xmlWriter.WriteStartElement("TIMES");
                    // Dates and doubles go through ToInvariantString, which pairs with the
                    // FromInvariantString parsers that ReadXmlInfo uses.
                    xmlWriter.WriteElementString("START", _dateStart.ToInvariantString());
                    xmlWriter.WriteElementString("END", _dateEnd.ToInvariantString());
                    // The fields are written rather than the properties, so the values are those
                    // last synced from the Solver by InitializeConfiguration or UpdateDTs.
                    xmlWriter.WriteElementString("SIMULATIONTS", _customDt.ToString());
                    xmlWriter.WriteElementString("SIMTIMETYPE", _customDtUnit.ToString());
                    xmlWriter.WriteElementString("RECORDINGTS", _customDtSave.ToString());
                    xmlWriter.WriteElementString("RECTIMETYPE", _customDtSaveUnit.ToString());
                    xmlWriter.WriteEndElement();

                    // OBJECTIVE FUNCTION INFO
                    xmlWriter.WriteElementString("SELECTEDSERIES", CurrentModelSelection?.Name ?? "");
                    xmlWriter.WriteStartElement("SERIESOBJECTIVES");
                    foreach (var so in SeriesToObjFunct)
                    {
                        xmlWriter.WriteStartElement("OBJECTIVE");
                        xmlWriter.WriteElementString("OBJNAME", so.ResultName);
                        // bool.ToString yields True or False, which Convert.ToBoolean reads back
                        // in ReadXmlInfo.
                        xmlWriter.WriteElementString("CHECKED", so.Checked.ToString());
                        xmlWriter.WriteElementString("WEIGHT", so.Weight.ToInvariantString());
                        // Enums are written by name so that Enum.Parse in ReadXmlInfo can read
                        // them back.
                        xmlWriter.WriteElementString("MODE", so.SelectedMode.ToString());
                        xmlWriter.WriteElementString("VALUE", so.SelectedValue.ToString());
                        // Written for every objective; the reader uses it only when the value type
                        // is Date.
                        xmlWriter.WriteElementString("DATE", so.KthDate.ToInvariantString());
                        xmlWriter.WriteElementString("CONVERT", so.Convert.ToString());

                        xmlWriter.WriteStartElement("POINTS");
                        // Each point becomes its own POINT element. ReadXmlInfo depends on every
                        // POINT having one X and one Y.
                        foreach (Point po in so.ConverterPoints.Points)
                        {
                            xmlWriter.WriteStartElement("POINT");
                            xmlWriter.WriteElementString("X", po.X.ToInvariantString());
                            xmlWriter.WriteElementString("Y", po.Y.ToInvariantString());
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    // OBJECTIVE FUNCTIONS INFO

                    // RULES OF THE OUTPUTS TO CONSIDER
                    xmlWriter.WriteStartElement("RULES");
                    // Every rule entry is written with its flags and ranges, checked or not, so
                    // unchecked settings survive a reload.
                    foreach (OutputOpt ro in this.OutputOptList)
                    {
                        xmlWriter.WriteStartElement("RULE");
                        xmlWriter.WriteElementString("RGUID", ro.Rule.GuiD.ToString());
                        xmlWriter.WriteElementString("CHECKEDRULE", ro.IsChecked.ToString());
                        xmlWriter.WriteElementString("CHECKEDSVALUE", ro.IsSpecValueChecked.ToString());
                        xmlWriter.WriteElementString("MINSVALUE", ro.MinSpecValue.ToInvariantString());
                        xmlWriter.WriteElementString("MAXSVALUE", ro.MaxSpecValue.ToInvariantString());
                        xmlWriter.WriteElementString("CHECKEDAVALUE", ro.IsAChecked.ToString());
                        xmlWriter.WriteElementString("MINAVALUE", ro.MinAValue.ToInvariantString());
                        xmlWriter.WriteElementString("MAXAVALUE", ro.MaxAValue.ToInvariantString());
                        xmlWriter.WriteElementString("CHECKEDBVALUE", ro.IsBChecked.ToString());
                        xmlWriter.WriteElementString("MINBVALUE", ro.MinBValue.ToInvariantString());
                        xmlWriter.WriteElementString("MAXBVALUE", ro.MaxBValue.ToInvariantString());
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();                    

                    // CONDITIONS OF THE OUTPUT RULES OF THE OUTPUTS TO CONSIDER
                    xmlWriter.WriteStartElement("CONDITIONS");
                    foreach (ConditionOpt co in this.ConditionOptList)
                    {
                        xmlWriter.WriteStartElement("CONDITION");
                        xmlWriter.WriteElementString("CGUID", co.Condition.GuiD.ToString());
                        xmlWriter.WriteElementString("CHECKEDCONDITION", co.IsChecked.ToString());
                        xmlWriter.WriteElementString("CHECKEDSVALUE", co.IsSpecValueChecked.ToString());
                        xmlWriter.WriteElementString("MINSVALUE", co.MinSpecValue.ToInvariantString());
                        xmlWriter.WriteElementString("MAXSVALUE", co.MaxSpecValue.ToInvariantString());
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    // THE END - CONDITIONS OF THE OUTPUT RULES OF THE OUTPUTS TO CONSIDER

                    // TIMES OF THE OUTPUT RULES OF THE OUTPUTS TO CONSIDER
                    
                    xmlWriter.WriteStartElement("RULETIMES");
                    // Hour limits are written as the stored text, and date limits go through
                    // ToInvariantString.
                    foreach (TimeOpt to in this.TimeOptList)
                    {
                        xmlWriter.WriteStartElement("RULETIME");
                        xmlWriter.WriteElementString("TGUID", to.Rule.GuiD.ToString());
                        xmlWriter.WriteElementString("CHECKEDTIME", to.IsChecked.ToString());
                        xmlWriter.WriteElementString("CHECKEDSTARTHOUR", to.IsStartHourChecked.ToString());
                        xmlWriter.WriteElementString("MINSTARTHOUR", to.MinStartHour);
                        xmlWriter.WriteElementString("MAXSTARTHOUR", to.MaxStartHour);
                        xmlWriter.WriteElementString("CHECKEDENDHOUR", to.IsEndHourChecked.ToString());
                        xmlWriter.WriteElementString("MINENDHOUR", to.MinEndHour);
                        xmlWriter.WriteElementString("MAXENDHOUR", to.MaxEndHour);
                        xmlWriter.WriteElementString("CHECKEDSTARTDATE", to.IsStartDateChecked.ToString());
                        xmlWriter.WriteElementString("MINSTARTDATE", to.MinStartDate.ToInvariantString());
                        xmlWriter.WriteElementString("MAXSTARTDATE", to.MaxStartDate.ToInvariantString());
                        xmlWriter.WriteElementString("CHECKEDENDDATE", to.IsEndDateChecked.ToString());
                        xmlWriter.WriteElementString("MINENDDATE", to.MinEndDate.ToInvariantString());
                        xmlWriter.WriteElementString("MAXENDDATE", to.MaxEndDate.ToInvariantString());
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    // THE END - TIMES OF THE OUTPUT RULES OF THE OUTPUTS TO CONSIDER
                    
                    xmlWriter.WriteEndElement();
                }
                // Read after the inner using has disposed the XmlWriter. Disposal flushes the
                // writer, so the string includes the closing root element.
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Rebuilds _plannerObjects from the model's planners whose zone is selected, and reselects
        /// planners that were selected before by GUID.
        /// </summary>
        private void SelectedZonesUpdated(object obj, EventArgs e)
        {
            // Snapshot of the selected planners, taken before Clear discards the old entries.
            var prevPlanList = _plannerObjects.Where(co => co.IsSelected).ToList();
            _plannerObjects.Clear();

            if (_rsModel.ActiveProject != null)
            {
                var planners = _rsModel.FindObjectsByType(ObjectsType.Planner).ToList();
                foreach (var planner in planners)
                {
                    // For example, with zone A selected, planners P1 in A and P2 in B give only
                    // P1; selecting B as well would add P2 on the next rebuild.
                    if(_plannerZones.Where(zp => zp.IsSelected).Select(zz => zz.Zone).Contains(planner.Zone))
                    {
                        // The cast assumes every object found as ObjectsType.Planner is a Planner.
                        _plannerObjects.Add(new PlannerObject((Planner)planner));
                        // Each planner's selection change rebuilds the rule, condition and time
                        // lists through SelectedPlannerUpdated.
                        _plannerObjects.Last().IsSelectedChanged += SelectedPlannerUpdated;
                    }
                }
            }
            // SELECTING THE PREVIOUS
            foreach (var pPO in prevPlanList)
                foreach (var po in _plannerObjects)
                    if (po.Planner.Guid == pPO.Planner.Guid)
                        po.IsSelected = true;
            // Raised once after the whole rebuild rather than for each planner.
            OnPropertyChanged(() => PlannerObjects);
        }
        
        /// <summary>
        /// Brings OutputOptList, ConditionOptList and TimeOptList in line with the selected
        /// planners. It adds entries for new rules and conditions, keeps existing entries with
        /// their settings, and removes entries that no selected planner owns. It does nothing
        /// without an active project and model.
        /// </summary>
        private void SelectedPlannerUpdated(object obj, EventArgs e)
        {
            if (_rsModel.ActiveProject == null || _rsModel.ActiveProject.Model == null)
                return;
            // UPDATING OUTPUT RULES
            var ruleGuids = new List<Guid>();
            foreach (var op1 in _plannerObjects.Where(co => co.IsSelected))
            {
                foreach (var r1 in op1.Planner.RuleList)
                {
                    ruleGuids.Add(r1.GuiD);
                    // Existing entries are kept, so their checks and ranges survive a rebuild;
                    // only rules not yet listed get a new OutputOpt.
                    if (!OutputOptList.Select(rol => rol.Rule.GuiD).Contains(r1.GuiD))
                        OutputOptList.Add(new OutputOpt(op1.Planner.Description, op1.Planner.Guid, r1));
                }
            }
            // Entries whose rule no longer belongs to a selected planner are removed. For example,
            // deselecting planner P drops every rule of P, and selecting P again later creates new
            // entries.
            var prevOutputOptList = OutputOptList.Where(ro => !ruleGuids.Contains(ro.Rule.GuiD)).ToList();
            foreach (var ro in prevOutputOptList)
                OutputOptList.Remove(ro);

            // UPDATING CONDITIONS FROM OUTPUT RULES
            var conditionGuids = new List<Guid>();
            foreach (var op2 in _plannerObjects.Where(co => co.IsSelected))
            {
                foreach (var r2 in op2.Planner.RuleList)
                {
                    foreach (var c in r2.ConditionList)
                    {
                        conditionGuids.Add(c.GuiD);
                        // Conditions are keyed by their own GUID and also record the owning
                        // planner and rule name and GUID.
                        if (!ConditionOptList.Select(cl => cl.Condition.GuiD).Contains(c.GuiD))                            
                           ConditionOptList.Add(new ConditionOpt(op2.Planner.Description, op2.Planner.Guid, r2.Name, r2.GuiD, c));                            
                    }
                }
            }
            var prevConditionOptList = ConditionOptList.Where(ro => !conditionGuids.Contains(ro.Condition.GuiD)).ToList();
            foreach (var ro in prevConditionOptList)
                ConditionOptList.Remove(ro);

            // UPDATING TIMES FROM OUTPUT RULES
            var timeGuids = new List<Guid>();
            foreach (var op3 in _plannerObjects.Where(co => co.IsSelected))
            {
                foreach (var r3 in op3.Planner.RuleList)
                {
                    // Rules flagged IsAnytime get no time entry, and an existing entry for one is
                    // removed below because its GUID is never collected.
                    if (!r3.IsAnytime)
                        timeGuids.Add(r3.GuiD);
                    if (!TimeOptList.Select(rol => rol.Rule.GuiD).Contains(r3.GuiD) && (!r3.IsAnytime))
                        TimeOptList.Add(new TimeOpt(op3.Planner.Description, op3.Planner.Guid, r3));
                    // UPDATING THE SELECTION STATUS FOR START AND END DAT
                    var to1 = TimeOptList.FirstOrDefault(o1 => o1.Rule.GuiD == r3.GuiD);
                    if (to1 != null)
                        to1.UpdateEnableDates();
                }
            }
            var prevTimeOptList = TimeOptList.Where(ro => !timeGuids.Contains(ro.Rule.GuiD)).ToList();
            foreach (var ro in prevTimeOptList)
                TimeOptList.Remove(ro);
          
        }

        /// <summary>
        /// Runs CalibrateTask on a thread-pool thread, which is a background thread, so its events
        /// can be raised. ConfigureAwait(false) means the code after the await does not return to
        /// the caller's context.
        /// </summary>
        public async Task CalibrateAsync()
        {
            await Task.Run(() => CalibrateTask()).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates and then runs one blocking optimization with the checked objectives, keeping
        /// Optimizating and the events in step with the run.
        /// </summary>
        public void CalibrateTask()
        {
            // A failed check returns before the Solver or the algorithm state is touched.
            if (!ValidateConfiguration())
                return;
            // The configured period replaces the project Solver's period for this run and stays
            // there afterwards.
            _rsModel.ActiveProject.Solver.DateEnd = DateEnd;
            _rsModel.ActiveProject.Solver.DateStart = DateStart;
            // The objective history is cleared before the first CurrentOfChanged, so listeners
            // start from an empty series.
            _algorithm.OFEvolution.Clear();
            RaiseCurrentOfChanged();
            Optimizating = true;
            // Clears any stop request left from an earlier Stop call, so a new run is not ended at
            // once.
            _algorithm.Stop = false;
            // Only checked series, rules, conditions and times go to the algorithm. The call
            // blocks until the run ends or Stop sets the algorithm's flag.
            _algorithm.RunOptimizator(SeriesToObjFunct.Where(sof => sof.Checked).ToList(),
                                        OutputOptList.Where(ro => ro.IsChecked).ToList(),
                                        ConditionOptList.Where(co => co.IsChecked).ToList(),
                                        TimeOptList.Where(co => co.IsChecked).ToList(),
                                        _configName, _order.ToString());
            // Reached after the algorithm returns, whether it finished or was stopped.
            Optimizating = false;
            RaiseCurrentOfChanged();
            RaiseOptimizationStoppedEvent();
        }
        
        /// <summary>
        /// Checks the algorithm, series, objectives and period in a fixed order. It returns false
        /// at the first failure, after setting ValidationMessage and raising
        /// OptimizationStoppedEvent, and returns true only if every check passes.
        /// </summary>
        public bool ValidateConfiguration()
        {
            ValidationMessage = string.Empty;
            //VALIDATE ALGORITHMS
            var algorithmValidation = _algorithm.ParameterValidation();
            if(algorithmValidation != string.Empty)
            {
                ValidationMessage = algorithmValidation;
                RaiseOptimizationStoppedEvent();
                return false;
            }

            // VALIDATING SERIES
            if (!SeriesToObjFunct.Any(sof => sof.Checked))
            {
                ValidationMessage = "There are no Series selected to evaluate the Objective Function.";
                RaiseOptimizationStoppedEvent();
                return false;
            }
            foreach (var sof in SeriesToObjFunct.Where(sof => sof.Checked))
            {
                // Zero counts as invalid; for example, a checked series with weight 0 fails and
                // one with 0.5 passes.
                if (sof.Weight <= 0)
                {
                    ValidationMessage = $"The weight of {sof.ResultName} should be possitive.";
                    RaiseOptimizationStoppedEvent();
                    return false;
                }
                if (sof.IsThDate)
                {
                    // The Kᵗʰ date must fall inside the period, both ends included; the single |
                    // evaluates both comparisons and acts as an or.
                    if (sof.KthDate > DateEnd | sof.KthDate< DateStart)
                    {
                        ValidationMessage = $"The Kᵗʰ date is not valid in {sof.ResultName}";
                        RaiseOptimizationStoppedEvent();
                        return false;
                    }
                }
                if (sof.Convert && !sof.ConverterPoints.Points.Any())
                {
                    ValidationMessage = $"There are not points to convert serie {sof.ResultName} to objective function";
                    RaiseOptimizationStoppedEvent();
                    return false;
                }
                    
            }
            // VALIDATING OTHER OBJECTIVES
            var parameters = 0;
            foreach (OutputOpt ro in OutputOptList.Where(ropt => ropt.IsChecked))
            {
                if (ro.IsSpecValueChecked)
                    parameters++;
                if (ro.IsAChecked)
                    parameters++;
                if (ro.IsBChecked)
                    parameters++;
            }
            foreach (ConditionOpt co in ConditionOptList.Where(copt => copt.IsChecked))
            {
                if (co.IsSpecValueChecked)
                    parameters++;
            }
            foreach (TimeOpt to in TimeOptList.Where(topt => topt.IsChecked))
            {
                if (to.IsStartHourChecked)
                {
                    parameters++;
                    // Minimum must be strictly earlier than maximum; for example, 08:00 to 08:00
                    // fails, and 08:00 to 09:00 passes.
                    if (RSApplication.TimeSpanFromInvariantString(to.MinStartHour).CompareTo(RSApplication.TimeSpanFromInvariantString(to.MaxStartHour)) >= 0)
                    {
                        ValidationMessage = $"Min and Max hours for the Start Hour are not correctly defined in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                        RaiseOptimizationStoppedEvent();
                        return false;
                    }
                }
                if (to.IsEndHourChecked)
                {
                    parameters++;
                    if (RSApplication.TimeSpanFromInvariantString(to.MinEndHour).CompareTo(RSApplication.TimeSpanFromInvariantString(to.MaxEndHour)) >= 0)
                    {
                        ValidationMessage = $"Min and Max hours for the End Hour are not correctly defined in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                        RaiseOptimizationStoppedEvent();
                        return false;
                    }
                }
                if (to.IsStartDateChecked)
                {
                    parameters++;
                    if (to.MinStartDate.CompareTo(to.MaxStartDate) >= 0)
                    {
                        ValidationMessage = $"Min and Max dates for the Start Date are not correctly defined in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                        RaiseOptimizationStoppedEvent();
                        return false;
                    }
                    // With both date ranges tuned, the latest start must come before the earliest
                    // end, so no trial can end before it starts.
                    if (to.IsEndDateChecked)
                    {
                        if (to.MaxStartDate.CompareTo(to.MinEndDate) >= 0)
                        {
                            ValidationMessage = $"Max Start Date and Min End Date are not correctly defined in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                            RaiseOptimizationStoppedEvent();
                            return false;
                        }
                    }
                    else
                    {
                        // With only the start tuned, the latest start must come before the rule's
                        // own end date.
                        if (to.MaxStartDate.CompareTo(to.Rule.DateEnd) >= 0)
                        {
                            ValidationMessage = $"Max Start Date could not be later date than End Date  in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                            RaiseOptimizationStoppedEvent();
                            return false;
                        }
                    }
                }
                if (to.IsEndDateChecked)
                {
                    parameters++;
                    if (to.MinEndDate.CompareTo(to.MaxEndDate) >= 0)
                    {
                        ValidationMessage = $"Min and Max dates for the End Date are not correctly defined in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                        RaiseOptimizationStoppedEvent();
                        return false;
                    }
                    if (!to.IsStartDateChecked)
                    {
                        // With only the end tuned, the rule's own start date must come before the
                        // earliest end.
                        if (to.Rule.DateStart.CompareTo(to.MinEndDate) >= 0)
                        {
                            ValidationMessage = $"Min End Date could not be before date than Start Date  in '{to.Rule.Name}' of the '{to.PlannerName}'.";
                            RaiseOptimizationStoppedEvent();
                            return false;
                        }
                    }
                }

            }
            // Reached only when every checked time entry passed its checks. A run needs at least
            // one parameter, however many series are checked.
            if (parameters == 0)
            {
                ValidationMessage = $"There are not parameters (in rules and conditions) to optimize";
                RaiseOptimizationStoppedEvent();
                return false;
            }

            // Passes only when DateStart is strictly before DateEnd; equal dates or a reversed
            // period fail.
            if (!(DateStart == DateEnd | DateEnd < DateStart))
                return true;
            else
            {
                ValidationMessage = "The defined dates for the optimization period are not correct";
                RaiseOptimizationStoppedEvent();
                return false;
            }
        }

        /// <summary>
        /// Sets the flag that CalibrateTask clears before each run; it has no other effect here.
        /// </summary>
        public void Stop()
        {
            _algorithm.Stop = true;
        }

        /// <summary>
        /// Fires only on a background thread. CalibrateTask runs on one through CalibrateAsync, so
        /// a ValidateConfiguration call made on the main thread sets ValidationMessage without
        /// raising the event.
        /// </summary>
        private void RaiseOptimizationStoppedEvent()
        {
            if (OptimizationStoppedEvent != null && Thread.CurrentThread.IsBackground)
                OptimizationStoppedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same background-thread rule as RaiseOptimizationStoppedEvent; CalibrateTask raises it
        /// before and after a run.
        /// </summary>
        private void RaiseCurrentOfChanged()
        {
            if (CurrentOfChanged != null && Thread.CurrentThread.IsBackground)
                CurrentOfChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the rule, condition and time lists from the current planner selection and keeps
        /// the settings of entries that still apply.
        /// </summary>
        public void RefreshPlannerParameters()
        {
            SelectedPlannerUpdated(new object(), new EventArgs());
        }

        /// <summary>
        /// This nested delegate hides System.EventHandler inside the class, so the three events
        /// above use this type, which has the same signature.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

    }
}
