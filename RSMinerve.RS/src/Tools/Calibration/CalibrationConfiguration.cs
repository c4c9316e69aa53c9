/*
 * Holds one calibration setup for an RSModel: which object types, zones and comparators take part,
 * how each parameter is bounded and initialised, the indicator weights, the algorithm and the time
 * window and steps, and it runs the calibration. InitializeConfiguration attaches to the model and
 * builds the zone, object-type and comparator lists, and it must run before any XML is read,
 * because ReadXmlInfo only marks entries already in those lists. Any selection change goes through
 * UpdateSelectedObjects, then SetCalibrationParameters, then the two Check methods, which keep
 * SelectedObjects and the parameter list consistent. Save writes the same element names that
 * ReadXmlInfo reads. CalibrateTask validates, expands per-zone parameters and hands everything to
 * the chosen Algorithm.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Algorithms;
using System.Threading;
using System.Windows.Threading;

#endregion

namespace RSMinerve.RS.Tools.Calibration
{
    /// <summary>
    /// BindableBase supplies SetProperty and OnPropertyChanged, so bound views refresh when a
    /// property changes; several setters below write fields directly and raise the notifications by
    /// hand.
    /// </summary>
    public class CalibrationConfiguration : BindableBase
    {
        private RSModel mRSModel;
        private Algorithm mAlgorithm;

        private DateTime mDateStart;
        private DateTime mDateEnd;

        /// <summary>
        /// mCustomDt and the three fields after it cache the active project's solver steps; the
        /// public CustomDt properties read the solver itself, while Save and UpdateRSModelDTs use
        /// these cached copies.
        /// </summary>
        private Int32 mCustomDt;
        private Int32 mCustomDtSave;
        private DtUnitEnum mCustomDtUnit;
        private DtUnitEnum mCustomDtSaveUnit;

        private String mConfigName;
        /// <summary>
        /// Zero means no order; the Order property shows it as an empty string.
        /// </summary>
        private Int32 mOrder;

        private Boolean mActivated;

        private ObservableCollection<CalibrationParameter> mCalibrationParameters = new ObservableCollection<CalibrationParameter>();
        private List<CalibrationIndicator> mIndicators = new List<CalibrationIndicator>();

        /// <summary>
        /// Stays null when no WPF Application exists, because it is only built in the constructor
        /// under that condition.
        /// </summary>
        private readonly BitmapImage mImage;
        private Boolean mCalibrating;
        private Boolean mStopping;
        /// <summary>
        /// Cached sum of all indicator weights, recomputed by UpdateTotalWeight whenever an
        /// indicator reports a weight change.
        /// </summary>
        private Double mTotalWeight;
        private String mValidationMessage;

        /// <summary>
        /// These three lists are cleared and refilled in place by UpdateObjectsAndComparators, so
        /// bindings keep the same collection instances.
        /// </summary>
        private readonly ObservableCollection<CalibrationZones> mCalibrationZones = new ObservableCollection<CalibrationZones>();
        private readonly ObservableCollection<CalibrationObject> mCalibrationObjects = new ObservableCollection<CalibrationObject>();
        private readonly ObservableCollection<ComparatorProxy> mComparatorOverview = new ObservableCollection<ComparatorProxy>();

        /// <summary>
        /// Builds an empty configuration that has no model attached; Initialized stays false until
        /// InitializeConfiguration gets a non-null model.
        /// </summary>
        public CalibrationConfiguration()
        {
            SelectedObjects = new ObservableCollection<HydroObject>();
            CalibratorAlgorithms = new List<Algorithm>();
            // Application.Current is null outside a running WPF app, and then the check image is
            // skipped, so ImageCheck returns null.
            if (Application.Current != null)
            {
                mImage = new BitmapImage();
                mImage.BeginInit();
                mImage.UriSource = new Uri("pack://application:,,,/RSMinerve.Infrastructure;component/Resources/Images/check.png");
                // OnLoad reads the whole image at EndInit, so the image no longer needs its source
                // afterwards.
                mImage.CacheOption = BitmapCacheOption.OnLoad;
                mImage.EndInit();
            }
            mConfigName = "New Calibration";
        }

        /// <summary>
        /// Attaches the model first so the object, zone and comparator lists exist; ReadXmlInfo
        /// then marks saved selections inside those lists.
        /// </summary>
        public CalibrationConfiguration(RSModel rsModel, string xml)
            : this()
        {
            InitializeConfiguration(rsModel);
            if (!String.IsNullOrEmpty(xml))
            {
                // The stored fragment has no root of its own, so it is wrapped in RSCalibrator to
                // match the absolute paths such as /RSCalibrator/NAME used in ReadXmlInfo.
                xml = "<RSCalibrator>" + xml + "</RSCalibrator>";
                ReadXmlInfo(xml);
            }
        }

        /// <summary>
        /// True once InitializeConfiguration has received a non-null model.
        /// </summary>
        public Boolean Initialized => mRSModel != null;

        public ObservableCollection<CalibrationParameter> CalibrationParameters
        {
            get
            {
                return mCalibrationParameters;
            }
            set
            {
                SetProperty(ref mCalibrationParameters, value);
            }
        }

        public ObservableCollection<CalibrationObject> CalibrationObjects => mCalibrationObjects;

        public ObservableCollection<CalibrationZones> CalibrationZones => mCalibrationZones;

        public ObservableCollection<ComparatorProxy> ComparatorOverview => mComparatorOverview;

        public List<CalibrationIndicator> Indicators
        {
            get
            {
                return mIndicators;
            }
            set
            {
                SetProperty(ref mIndicators, value);
            }
        }

        public Algorithm Algorithm
        {
            get
            {
                return mAlgorithm;
            }
            set
            {
                SetProperty(ref mAlgorithm, value);
            }
        }

        /// <summary>
        /// DateStart and DateEnd ignore default(DateTime), so clearing a bound date control leaves
        /// the previous date in place.
        /// </summary>
        public DateTime DateStart
        {
            get
            {
                return mDateStart;
            }
            set
            {
                if (value != default(DateTime))
                {
                    SetProperty(ref mDateStart, value);
                }
            }
        }

        public DateTime DateEnd
        {
            get
            {
                return mDateEnd;
            }
            set
            {
                if (value != default(DateTime))
                {
                    SetProperty(ref mDateEnd, value);
                }
            }
        }

        /// <summary>
        /// CustomDt and the next three properties forward to the active project's solver; each
        /// setter then calls UpdateDTs, which copies all four solver values into the cached fields
        /// and raises change notifications for all four.
        /// </summary>
        public int CustomDt
        {
            get
            {
                if (mRSModel.ActiveProject != null)
                    return mRSModel.ActiveProject.Solver.CustomDt;
                else
                    return 0;
            }
            set
            {
                if (mRSModel.ActiveProject != null)
                    mRSModel.ActiveProject.Solver.CustomDt = value;
                UpdateDTs();
            }
        }
        public int CustomDtSave
        {
            get
            {
                if (mRSModel.ActiveProject != null)
                    return mRSModel.ActiveProject.Solver.CustomDtSave;
                else
                    return 0;
            }
            set
            {
                if (mRSModel.ActiveProject != null)
                    mRSModel.ActiveProject.Solver.CustomDtSave = value;
                UpdateDTs();
            }
        }
        /// <summary>
        /// Offers the DtUnitEnum values up to Hours in enum order for the simulation step;
        /// DtSaveTypes offers values up to Days for the recording step.
        /// </summary>
        public IEnumerable<DtUnitEnum> DtTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Hours);
        public IEnumerable<DtUnitEnum> DtSaveTypes => Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => m <= DtUnitEnum.Days);
        public DtUnitEnum CustomDtUnit
        {
            get
            {
                if (mRSModel.ActiveProject != null)
                    return mRSModel.ActiveProject.Solver.CustomDtUnit;
                else
                    return DtUnitEnum.Seconds;
            }
            set
            {
                if (mRSModel.ActiveProject != null)
                    mRSModel.ActiveProject.Solver.CustomDtUnit = value;
                UpdateDTs();
            }
        }
        public DtUnitEnum CustomDtSaveUnit
        {
            get
            {
                if (mRSModel.ActiveProject != null)
                    return mRSModel.ActiveProject.Solver.CustomDtSaveUnit;
                else
                    return DtUnitEnum.Seconds;
            }
            set
            {
                if (mRSModel.ActiveProject != null)
                    mRSModel.ActiveProject.Solver.CustomDtSaveUnit = value;
                UpdateDTs();
            }
        }

        /// <summary>
        /// A null or empty name is replaced by "New Calibration", so the name never ends up empty.
        /// </summary>
        public String ConfigName
        {
            get
            {
                return mConfigName;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    SetProperty(ref mConfigName, "New Calibration");
                }
                else
                {
                    SetProperty(ref mConfigName, value);
                }
            }
        }

        /// <summary>
        /// Exposed as text for data binding. Zero reads as "". On write, a null value converts to
        /// 0, text that does not parse throws and is caught, leaving 0, and a negative number is
        /// stored first and then reset to 0. For example, "-3" gives -3 and then 0, with a
        /// notification for each step.
        /// </summary>
        public String Order
        {
            get
            {
                if (mOrder == 0)
                {
                    return "";
                }
                else
                {
                    return mOrder.ToString();
                }
            }
            set
            {
                try
                {
                    SetProperty(ref mOrder, Convert.ToInt32(value));
                    if (mOrder < 0)
                    {
                        SetProperty(ref mOrder, 0);
                    }
                }
                catch
                {
                    SetProperty(ref mOrder, 0);
                }
            }
        }


        public Boolean Activated
        {
            get
            {
                return mActivated;
            }
            set
            {
                SetProperty(ref mActivated, value);
            }
        }

        /// <summary>
        /// Holds the model objects whose type and zone are both selected; it is refilled by
        /// UpdateSelectedObjects and is what the algorithm receives.
        /// </summary>
        public ObservableCollection<HydroObject> SelectedObjects { get; private set; }

        public BitmapImage ImageCheck => mImage;

        /// <summary>
        /// Set to true by CalibrateTask just before RunCalibration and back to false after it
        /// returns.
        /// </summary>
        public Boolean Calibrating {
            get{
                return mCalibrating;
            }
            set {
                SetProperty(ref mCalibrating, value);
            }
        }

        public Boolean Stopping {
            get {
                return mStopping;
            }
            set {
                SetProperty(ref mStopping, value);
            }
        }

        public Double TotalWeight => mTotalWeight;

        /// <summary>
        /// Filled with three algorithm instances by InitializeConfiguration; the first one becomes
        /// the default Algorithm.
        /// </summary>
        public List<Algorithm> CalibratorAlgorithms { get; private set; }
        /// <summary>
        /// Write-only selector by algorithm name. If several names match, the last match wins; if
        /// none matches, the current Algorithm stays. The Algorithm notification is raised in
        /// either case.
        /// </summary>
        public String SelectedCalibratorAlgorithm
        {
            set
            {
              foreach (var algo in CalibratorAlgorithms)
              {
                if (algo.AlgorithmName == value)
                {
                    mAlgorithm = algo;
                }
              }
              OnPropertyChanged(() => Algorithm);
            }
        }

        public String ValidationMessage
        {
            get
            {
                return mValidationMessage;
            }
            set
            {
                SetProperty(ref mValidationMessage, value);
            }
        }

        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        public Boolean IsHandler { get; set; }

        /// <summary>
        /// mSelAllRandom and the next three fields back the "select all" header checkboxes of the
        /// parameter grid; UpdateSelectedObjects resets all four to false whenever the parameter
        /// list is rebuilt.
        /// </summary>
        private Boolean mSelAllRandom;
        private Boolean mSelAllCalibrate;
        private Boolean mSelAllFromModel;
        private Boolean mSelAllInitial;
        private Boolean mColumnPerZones;


        /// <summary>
        /// True marks every parameter in the list as selected. False deselects them all and also
        /// clears the Random header flag; the IsRandom flags on the parameters themselves are left
        /// as they are.
        /// </summary>
        public Boolean SelectedAllCalibrate
        {
            get
            {
                return mSelAllCalibrate;
            }
            set
            {
                mSelAllCalibrate = value;
                 if (value)
                {
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        mCalibrationParameters[i].IsSelected = true;
                    }
                }
                else
                {
                    mSelAllRandom = false;
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        mCalibrationParameters[i].IsSelected = false;
                    }
                }
                OnPropertyChanged(() => SelectedAllRandom);
                OnPropertyChanged(() => SelectedAllCalibrate);
            }
        }

        /// <summary>
        /// The Random, FromModel and Initial headers exclude one another: setting one to true
        /// clears the other two header flags. Only the matching flag on parameters that are already
        /// selected is changed; unselected parameters keep their state.
        /// </summary>
        public Boolean SelectedAllRandom
        {
            get
            {
                return mSelAllRandom;
            }
            set
            {
                mSelAllRandom = value;
                if (value)
                {
                    // Only the header fields are cleared here, and the other two notifications
                    // below let the view uncheck those headers.
                    mSelAllFromModel = false;
                    mSelAllInitial = false;
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsRandom = true;
                        }
                    }
                }
                else
                {
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsRandom = false;
                        }
                    }
                }
                OnPropertyChanged(()=>SelectedAllInitial);
                OnPropertyChanged(()=>SelectedAllFromModel);
                OnPropertyChanged(() => SelectedAllRandom);
            }
        }

        /// <summary>
        /// Same pattern as SelectedAllRandom, but for the FromModel flag of the selected
        /// parameters.
        /// </summary>
        public Boolean SelectedAllFromModel
        {
            get
            {
                return mSelAllFromModel;
            }
            set
            { 
                mSelAllFromModel = value;
                if (value)
                {
                    mSelAllRandom = false;
                    mSelAllInitial = false;
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].FromModel = true;
                        }
                    }
                }
                else
                {
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].FromModel = false;
                        }
                    }
                }
                OnPropertyChanged(() => SelectedAllInitial);
                OnPropertyChanged(() => SelectedAllRandom);
                OnPropertyChanged(() => SelectedAllFromModel);
            }
        }

        /// <summary>
        /// Same pattern as SelectedAllRandom, but for the IsInitial flag of the selected
        /// parameters.
        /// </summary>
        public Boolean SelectedAllInitial
        {
            get
            {
                return mSelAllInitial;
            }
            set
            {
                mSelAllInitial = value;
                if (value)
                {
                    mSelAllRandom = false;
                    mSelAllFromModel = false;
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsInitial = true;
                        }
                    }
                }
                else
                {
                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsInitial = false;
                        }
                    }
                }
                OnPropertyChanged(() => SelectedAllRandom);
                OnPropertyChanged(() => SelectedAllFromModel);
                OnPropertyChanged(() => SelectedAllInitial);
            }
        }

        /// <summary>
        /// Set by UpdateSelectedObjects to true when more than one zone is selected.
        /// </summary>
        public Boolean ColumnPerZones
        {
            get
            {
                return mColumnPerZones;
            }
            set
            {
                SetProperty(ref mColumnPerZones, value);
            }
        }

        /// <summary>
        /// A null model is ignored and the instance stays uninitialised. Each call appends new
        /// indicators and algorithms instead of replacing the existing ones, and it subscribes to
        /// model events.
        /// </summary>
        public void InitializeConfiguration(RSModel rsmodel)
        {
            if (rsmodel == null)
                return;
            mRSModel = rsmodel;

            // A fresh Comparator is created only to read the list of available indicators; each
            // one is wrapped so it can carry its own calibration weight.
            Comparator temp = new Comparator();
            foreach (Indicator aInd in temp.Indicators)
                mIndicators.Add(new CalibrationIndicator(aInd));

            // Keeps TotalWeight current whenever any indicator weight changes.
            foreach (CalibrationIndicator CalInd in mIndicators)
                CalInd.IsWeightChanged += UpdateTotalWeight;

            CalibratorAlgorithms.Add(new SceUa(mRSModel));
            CalibratorAlgorithms.Add(new MCA(mRSModel));
            CalibratorAlgorithms.Add(new CLHR(mRSModel));
            // Raised only on a non-background thread, so the UI thread is told about the new
            // algorithms while pool threads are not. It fires before mAlgorithm is set.
            if (NewAlgorithmChanged != null && !Thread.CurrentThread.IsBackground)
                NewAlgorithmChanged(this, EventArgs.Empty);
            mAlgorithm = CalibratorAlgorithms.FirstOrDefault();
            // Without an active project, the dates and steps keep their defaults and no
            // object-collection subscription is made; the zone subscription below is still
            // attached.
            if (mRSModel.ActiveProject != null)
            {
                mDateStart = mRSModel.ActiveProject.Solver.DateStart;
                mDateEnd = mRSModel.ActiveProject.Solver.DateEnd;
                mCustomDt = mRSModel.ActiveProject.Solver.CustomDt;
                mCustomDtSave = mRSModel.ActiveProject.Solver.CustomDtSave;
                mCustomDtUnit = mRSModel.ActiveProject.Solver.CustomDtUnit;
                mCustomDtSaveUnit = mRSModel.ActiveProject.Solver.CustomDtSaveUnit;
                // Adding or removing model objects rebuilds the type, zone and comparator lists
                // through the EventArgs overload, which moves the work onto the UI dispatcher.
                mRSModel.ActiveProject.Model.Objects.CollectionChanged += UpdateObjectsAndComparators;
            }
            mColumnPerZones = false;
            mRSModel.ZoneChanged += UpdateObjectsAndComparators;
            //Update the Object and comparators lists
            UpdateObjectsAndComparators(new Object(), new EventArgs());
        }

        /// <summary>
        /// Pulls the solver's current step values into the cache after one of them is set through a
        /// property, then notifies the view for all four so it shows the solver's values.
        /// </summary>
        private void UpdateDTs()
        {
            if (mRSModel.ActiveProject != null)
            {
                mCustomDt = mRSModel.ActiveProject.Solver.CustomDt;
                mCustomDtSave = mRSModel.ActiveProject.Solver.CustomDtSave;
                mCustomDtUnit = mRSModel.ActiveProject.Solver.CustomDtUnit;
                mCustomDtSaveUnit = mRSModel.ActiveProject.Solver.CustomDtSaveUnit;
            }
            OnPropertyChanged(() => CustomDt);
            OnPropertyChanged(() => CustomDtSave);
            OnPropertyChanged(() => CustomDtUnit);
            OnPropertyChanged(() => CustomDtSaveUnit);
        }
        /// <summary>
        /// Writes the cached steps back into the solver, undoing any change made there since this
        /// configuration last read or set them.
        /// </summary>
        public void UpdateRSModelDTs()
        {
            if (mRSModel.ActiveProject != null)
            {
                mRSModel.ActiveProject.Solver.CustomDtUnit = mCustomDtUnit;
                mRSModel.ActiveProject.Solver.CustomDt = mCustomDt;
                mRSModel.ActiveProject.Solver.CustomDtSaveUnit = mCustomDtSaveUnit;
                mRSModel.ActiveProject.Solver.CustomDtSave = mCustomDtSave;
            }            
        }
        /// <summary>
        /// Sums every indicator weight as is, negative ones included; ValidateConfiguration is
        /// where negative weights are rejected.
        /// </summary>
        private void UpdateTotalWeight(Object obj, EventArgs evArg)
        {
            mTotalWeight = mIndicators.AsEnumerable().Sum(o => o.Weight);
            OnPropertyChanged(() => TotalWeight);
        }

        /// <summary>
        /// Entry point for model events. With no WPF Application it rebuilds directly; otherwise
        /// Dispatcher.Invoke runs the rebuild synchronously on the UI thread, because the
        /// ObservableCollections it refills are bound to the view.
        /// </summary>
        private void UpdateObjectsAndComparators(Object obj, EventArgs evArg)
        {
            if (Application.Current == null)
                UpdateObjectsAndComparators();
            else
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action(UpdateObjectsAndComparators));
            }
        }

        /// <summary>
        /// Rebuilds the zone, object-type and comparator lists from the model while keeping the
        /// user's choices. Before each list is cleared, its selected entries are remembered, and
        /// afterwards they are re-selected by zone name, by object Type or by Comparator reference.
        /// Entries that no longer exist in the model simply drop out.
        /// </summary>
        private void UpdateObjectsAndComparators()
        {
            // Zones
            List<CalibrationZones> mySelectedZones = mCalibrationZones.Where(co => co.IsSelected).ToList();
            mCalibrationZones.Clear();
            if (mRSModel.ActiveProject != null)
            {
                foreach (string str in mRSModel.ActiveProject.Zones.ToList())
                {
                    mCalibrationZones.Add(new CalibrationZones(str));
                    // A change in zone selection rebuilds SelectedObjects and the parameter list.
                    mCalibrationZones[mCalibrationZones.Count - 1].IsSelectedChanged += UpdateSelectedObjects;
                }
            }
            // Cross join of the remembered and new zones; a new zone is re-selected when its name
            // equals a remembered one.
            foreach (CalibrationZones selected in from a in mySelectedZones.SelectMany(it => mCalibrationZones, (it, compp) => new {it, compp}) where (a.it.Zone == a.compp.Zone) select a.compp)
                selected.IsSelected = true;

            //Object Type
            List<CalibrationObject> mySelectedObjects = mCalibrationObjects.Where(co => co.IsSelected).ToList();
            // Keeps the old wrappers so their parameter settings can be moved onto the new ones
            // below.
            List<CalibrationObject> myOldCalibrationObjects = mCalibrationObjects.ToList();
            mCalibrationObjects.Clear();
            if (mRSModel.ActiveProject != null)
            {
                foreach (ObjectsType aType in Enum.GetValues(typeof(ObjectsType)))
                {
                    List<HydroObject> tempList = mRSModel.FindObjectsByType(aType).ToList();

                    if (tempList.Count > 0)
                    {
                        // Only types whose first object has at least one parameter are listed,
                        // since a type with no parameters has nothing to calibrate. The first
                        // object stands in for the whole type.
                        if (tempList.First().Parameters.Count > 0)
                        {
                            mCalibrationObjects.Add(new CalibrationObject(tempList));
                            mCalibrationObjects[mCalibrationObjects.Count - 1].IsSelectedChanged += UpdateSelectedObjects;
                        }
                    }
                }
            }

            //Reasign ParameterCalibration of previous calibrations
            for (Int32 i = 0; i <= mCalibrationObjects.Count - 1; i++)
            {
                // Each new object-type wrapper takes the CalibrationParameters of the old wrapper
                // of the same Type, so edited bounds, flags and initial values survive a rebuild;
                // new types keep what their constructor built.
                for (Int32 c = 0; c <= myOldCalibrationObjects.Count - 1; c++)
                {
                    if (mCalibrationObjects[i].Type == myOldCalibrationObjects[c].Type)
                    {
                        mCalibrationObjects[i].CalibrationParameters = myOldCalibrationObjects[c].CalibrationParameters;
                        break;
                    }
                }
            }

            Boolean SelectSomething = false;
            foreach (CalibrationObject obj in mySelectedObjects)
            {
                foreach (CalibrationObject newobj in mCalibrationObjects)
                {
                    if (newobj.Type == obj.Type)
                    {
                        newobj.IsSelected = true;
                        SelectSomething = true;
                    }
                }
            }
            // When nothing is re-selected, no selection change triggers a rebuild, so it is called
            // directly here to empty SelectedObjects and the parameter list for the new lists.
            if (!SelectSomething)
            {
                UpdateSelectedObjects(new Object(), new EventArgs());
            }

            //Comparator          
            List<ComparatorProxy> mySelectedComparators = mComparatorOverview.Where(co => co.IsSelected).ToList();
            mComparatorOverview.Clear();
            if (mRSModel.ActiveProject != null)
            {
                foreach (Comparator aComp in mRSModel.FindObjectsByType(ObjectsType.Comparator).ToList())
                {
                    // The foreach already casts each found object to Comparator, so a model object
                    // of that type that is not a Comparator would throw here.
                    mComparatorOverview.Add(new ComparatorProxy((Comparator)aComp));
                }
            }
            //Reasign Selected Comparators of previous calibrations

            foreach (var selected in from a in mySelectedComparators.SelectMany(it => mComparatorOverview, (it, compp) => new {it, compp}).Where(a => a.compp.Comparator == a.it.Comparator)
                                     select a.compp)
                selected.IsSelected = true;

            // Raised by hand because the collections were changed in place; the properties
            // themselves return the same instances.
            OnPropertyChanged(() => CalibrationZones);
            OnPropertyChanged(() => CalibrationObjects);
            OnPropertyChanged(() => ComparatorOverview);
        }


        #region Writing & Reading

        /// <summary>
        /// Applies a saved configuration to lists that already exist. The order of the steps
        /// matters: object types and zones are selected first, UpdateSelectedObjects then builds
        /// the parameter list, and only after that are comparators, weights and per-parameter
        /// settings matched onto existing entries. Saved items with no matching entry are skipped.
        /// </summary>
        private void ReadXmlInfo(String xml)
        {
            var doc = new XmlDocument();

            try
            {
                // XmlDocument.Load treats the string as a file path or URL; when that fails, the
                // string is parsed as XML text, and if both fail the method returns without
                // changing anything.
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

            /* ------------------- OBJECTSTYPE ITEM --------------------*/
            String specificPath = "/RSCalibrator/OBJECTSTYPE/ITEM";
            XmlNodeList listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                for (Int32 i = 0; i <= listNodes.Count - 1; i++)
                {
                    for (Int32 cz = 0; cz <= mCalibrationObjects.Count - 1; cz++)
                    {
                        // Saved types are matched by enum name, for example an ITEM holding the
                        // Comparator name selects the wrapper whose Type is that value.
                        if (Enum.GetName(typeof(ObjectsType), mCalibrationObjects[cz].Type) == listNodes[i].InnerText)
                        {
                            mCalibrationObjects[cz].IsSelected = true;
                        }
                    }
                }
            }

            /* ------------------- CONFIGURATION NAME --------------------*/
            specificPath = "/RSCalibrator/NAME";
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                mConfigName = listNodes[0].InnerText;
            }

            /* ------------------- CALIBRATION ORDER --------------------*/
            specificPath = "/RSCalibrator/ORDER";
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                // Assigned directly, so unlike the Order setter, negative values are not reset to
                // 0, and text that does not parse throws out of this method.
                mOrder = Convert.ToInt32(listNodes[0].InnerText);
            }

            /* ------------------- SELECTED ZONES --------------------*/
            specificPath = "/RSCalibrator/SELECTEDZONES/ITEM";
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                for (Int32 i = 0; i <= listNodes.Count - 1; i++)
                {
                    foreach (var aZone in mCalibrationZones)
                    {
                        if (aZone.Zone == listNodes[i].InnerText)
                        {
                            aZone.IsSelected = true;
                        }
                    }
                }
            }

            OnPropertyChanged(() => CalibrationZones);
            // Rebuilds SelectedObjects and the parameter list from the object types and zones just
            // selected, so the PARAMETERS section below has entries to match.
            UpdateSelectedObjects(new Object(), new EventArgs());    //Updates the properties!!!

            /* ------------------- SELECTED COMPARATORS --------------------
             * <COMPARATOR>
                <ITEM>4</ITEM>
                <ITEM>1</ITEM>
				</COMPARATOR>
            */
            /* ------------------- Now with GUIDs -----------------------
             * <COMPARATOR>
                <Guid>3fa85f64-5717-4562-b3fc-2c963f66a777</Guid>
				</COMPARATOR>
            */
           
            specificPath = "/RSCalibrator/COMPARATOR/ITEM";
            // Comparators may be listed by numeric ID under ITEM or by GUID under Guid. Both forms
            // are checked, and a comparator matching either one is selected.
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                for (Int32 i = 0; i <= mComparatorOverview.Count - 1; i++)
                {
                    for (Int32 cz = 0; cz <= listNodes.Count - 1; cz++)                                         
                            if (mComparatorOverview[i].Comparator.ID.ToString().Equals(listNodes[cz].InnerText))
                                mComparatorOverview[i].IsSelected = true;
                }
            }

            specificPath = "/RSCalibrator/COMPARATOR/Guid";
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                for (Int32 i = 0; i <= mComparatorOverview.Count - 1; i++)
                {
                    for (Int32 cz = 0; cz <= listNodes.Count - 1; cz++)
                        if (mComparatorOverview[i].Comparator.Guid.ToString() == listNodes[cz].InnerText)
                            mComparatorOverview[i].IsSelected = true;
                }
            }

            /* ------------------- WEIGHTS OF -------------------- */
            specificPath = "/RSCalibrator/WEIGHTSOF";
            listNodes = doc.SelectNodes(specificPath);
            if (listNodes.Count != 0)
            {
                // Each child element of WEIGHTSOF is named after an indicator with its spaces
                // removed, the same way Save writes it; for example, an indicator named "A B" is
                // matched by an element named AB. The value is parsed as invariant text.
                listNodes = listNodes[0].ChildNodes;
                for (Int32 i = 0; i <= (listNodes.Count - 1); i++)
                {
                    for (Int32 z = 0; z <= (Indicators.Count - 1); z++)
                        if (Indicators[z].Indicator.Name.Replace(" ", "").Equals(listNodes[i].Name))
                            Indicators[z].Weight = RSApplication.DoubleFromInvariantString(listNodes[i].InnerText);
                }
            }

            /* ------------------- PARAMETERS --------------------*/
            for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                // Every parameter is deselected first, so only parameters saved as selected end up
                // selected.
                mCalibrationParameters[i].IsSelected = false;
            }
            specificPath = "/RSCalibrator/PARAMETERS";
            listNodes = doc.SelectNodes(specificPath);

            if (listNodes.Count != 0)
            {
                // NUMPARAM gives the number of PARAMETER blocks. Each child list such as
                // ISSELECTED is queried again and read at index i, so the i-th values of all lists
                // describe the same parameter.
                specificPath = "/RSCalibrator/PARAMETERS/NUMPARAM";
                listNodes = doc.SelectNodes(specificPath);
                if (listNodes.Count != 0)
                {
                    specificPath = listNodes[0].InnerXml;
                    var numParam = Convert.ToInt32(specificPath);
                    for (Int32 i = 0; i <= (numParam - 1); i++)
                    {
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/ISSELECTED";
                        listNodes = doc.SelectNodes(specificPath);
                        Boolean isSelected = false;
                        if (listNodes.Count != 0)
                        {
                            isSelected = listNodes[i].InnerXml == "True";
                        }

                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/MODEL";
                        listNodes = doc.SelectNodes(specificPath);
                        String model = "";
                        if (listNodes.Count != 0)
                        {
                            model = listNodes[i].InnerXml;
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/NAME";
                        listNodes = doc.SelectNodes(specificPath);
                        String nombre = "";
                        if (listNodes.Count != 0)
                        {
                            nombre = listNodes[i].InnerXml;
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/MIN";
                        listNodes = doc.SelectNodes(specificPath);
                        String min = "";
                        if (listNodes.Count != 0)
                        {
                            min = listNodes[i].InnerXml;
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/MAX";
                        listNodes = doc.SelectNodes(specificPath);
                        String max = "";
                        if (listNodes.Count != 0)
                        {
                            max = listNodes[i].InnerXml;
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/RANDOM";
                        listNodes = doc.SelectNodes(specificPath);
                        Boolean random = false;
                        if (listNodes.Count != 0)
                        {
                            random = listNodes[i].InnerXml == "True";
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/FROMMODEL";
                        listNodes = doc.SelectNodes(specificPath);
                        Boolean fromModel = false;
                        if (listNodes.Count != 0)
                        {
                            fromModel = listNodes[i].InnerXml == "True";
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/INITIALVALUE";
                        listNodes = doc.SelectNodes(specificPath);
                        String initialValue = "";
                        if (listNodes.Count != 0)
                        {
                            initialValue = listNodes[i].InnerXml;
                        }
                        specificPath = "/RSCalibrator/PARAMETERS/PARAMETER/DIFFERENTZONES";
                        listNodes = doc.SelectNodes(specificPath);
                        Boolean differentzone = false;
                        if (listNodes.Count != 0)
                        {
                            differentzone = listNodes[i].InnerXml == "True";
                        }

                        for (Int32 z = 0; z <= mCalibrationParameters.Count - 1; z++)
                        {
                            // A saved parameter is matched on both the object type's text and the
                            // parameter name; all matching entries get the saved values.
                            if (mCalibrationParameters[z].Tipo.ToString() == model && mCalibrationParameters[z].Name == nombre)
                            {
                                mCalibrationParameters[z].IsSelected = isSelected;
                                mCalibrationParameters[z].MinValue = min;
                                mCalibrationParameters[z].MaxValue = max;
                                mCalibrationParameters[z].IsRandom = random;
                                mCalibrationParameters[z].FromModel = fromModel;
                                mCalibrationParameters[z].InitialValue = initialValue;
                                mCalibrationParameters[z].DifferentZones = differentzone;
                            }
                        }
                    }
                }
            }
            OnPropertyChanged(() => CalibrationParameters);

            /* ------------------- CALIBRATORALGORITHM --------------------*/
            specificPath = "CALIBRATORALGORITHM";
            // GetElementsByTagName finds CALIBRATORALGORITHM anywhere in the document. The
            // algorithm named there is chosen first, and then the algorithm reads its own settings
            // from the whole document.
            listNodes = doc.GetElementsByTagName(specificPath);
            if (listNodes.Count != 0)
            {
                specificPath = "/RSCalibrator/CALIBRATORALGORITHM/NAME";
                listNodes = doc.SelectNodes(specificPath);
                if (listNodes.Count != 0)
                {
                    specificPath = listNodes[0].InnerXml;
                    SelectedCalibratorAlgorithm = specificPath;
                }

                mAlgorithm.ReadXmlParameters(doc);
            }

            /* ------------------- TIMES --------------------*/
            specificPath = "TIMES";
            listNodes = doc.GetElementsByTagName(specificPath);
            if (listNodes.Count != 0)
            {
                specificPath = "START";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    mDateStart = listNodes[0].InnerXml.DateFromInvariantString();
                }
                specificPath = "END";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    mDateEnd = listNodes[0].InnerXml.DateFromInvariantString();
                }
                specificPath = "SIMTIMETYPE";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    CustomDtUnit = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), listNodes[0].InnerXml);
                }
                specificPath = "SIMULATIONTS";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    CustomDt = Convert.ToInt32(listNodes[0].InnerXml);
                }
                specificPath = "RECTIMETYPE";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    CustomDtSaveUnit = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), listNodes[0].InnerXml);
                }
                specificPath = "RECORDINGTS";
                listNodes = doc.GetElementsByTagName(specificPath);
                if (listNodes.Count != 0)
                {
                    CustomDtSave = Convert.ToInt32(listNodes[0].InnerXml);
                }
            }
        }

        /// <summary>
        /// Writes the configuration as an indented XML fragment without a declaration. The section
        /// names match the paths read by ReadXmlInfo, and comparators are written only in the GUID
        /// form.
        /// </summary>
        public String Save()
        {
            using (var mStringWriter = new StringWriter())
            {
                var mXmlSettings = new XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true,
                    IndentChars = "    "
                };
                using (XmlWriter mWriter = XmlWriter.Create(mStringWriter, mXmlSettings))
                {
                    mWriter.WriteStartElement("CONFIGURATIONCALIBRATION");

                    // ------------ CONFIGURATION NAME -------------
                    mWriter.WriteElementString("NAME", mConfigName);

                    // ------------ CALIBRATION ORDER -------------
                    mWriter.WriteElementString("ORDER", mOrder.ToString());

                    // --------- SELECTED OBJECTS TYPE ---------
                    mWriter.WriteStartElement("OBJECTSTYPE");
                    for (Int32 i = 0; i <= mCalibrationObjects.Count - 1; i++)
                    {
                        if (mCalibrationObjects[i].IsSelected)
                        {
                            mWriter.WriteElementString("ITEM", Enum.GetName(typeof(ObjectsType), mCalibrationObjects[i].Type));
                        }
                    }
                    mWriter.WriteEndElement();

                    // ------------- SELECTED ZONES -------------
                    mWriter.WriteStartElement("SELECTEDZONES");
                    for (Int32 i = 0; i <= mCalibrationZones.Count - 1; i++)
                    {
                        if (mCalibrationZones[i].IsSelected)
                        {
                            mWriter.WriteElementString("ITEM", mCalibrationZones[i].Zone);
                        }
                    }
                    mWriter.WriteEndElement();

                    // --------- PARAMETERS ---------
                    mWriter.WriteStartElement("PARAMETERS");

                    // NUMPARAM counts every parameter in the list, selected or not, and each one
                    // gets a full PARAMETER block, so unselected settings are kept too.
                    mWriter.WriteElementString("NUMPARAM", mCalibrationParameters.Count.ToString());

                    for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        mWriter.WriteStartElement("PARAMETER");
                        mWriter.WriteElementString("ISSELECTED", mCalibrationParameters[i].IsSelected.ToString());
                        mWriter.WriteElementString("MODEL", mCalibrationParameters[i].Tipo.ToString());
                        mWriter.WriteElementString("NAME", mCalibrationParameters[i].Name);
                        mWriter.WriteElementString("MIN", mCalibrationParameters[i].MinValue);
                        mWriter.WriteElementString("MAX", mCalibrationParameters[i].MaxValue);
                        mWriter.WriteElementString("RANDOM", mCalibrationParameters[i].IsRandom.ToString());
                        mWriter.WriteElementString("FROMMODEL", mCalibrationParameters[i].FromModel.ToString());
                        mWriter.WriteElementString("INITIALVALUE", mCalibrationParameters[i].InitialValue);
                        mWriter.WriteElementString("DIFFERENTZONES", mCalibrationParameters[i].DifferentZones.ToString());
                        mWriter.WriteEndElement();
                    }
                    mWriter.WriteEndElement();

                    // --------- COMPARATOR ---------
                    mWriter.WriteStartElement("COMPARATOR");
                    for (Int32 i = 0; i <= mComparatorOverview.Count - 1; i++)
                    {
                        if (mComparatorOverview[i].IsSelected)
                        {
                            mWriter.WriteElementString("Guid", mComparatorOverview[i].Comparator.Guid.ToString());
                        }
                    }
                    mWriter.WriteEndElement();
                    
                    // --------- WEIGHTS OF  ---------
                    mWriter.WriteStartElement("WEIGHTSOF");
                    for (Int32 i = 0; i <= mIndicators.Count - 1; i++)
                    {
                        // The indicator name with its spaces removed becomes the element name,
                        // which makes it a valid XML name; the weight is written as invariant
                        // text.
                        mWriter.WriteElementString(mIndicators[i].Indicator.Name.Replace(" ", ""), mIndicators[i].Weight.ToInvariantString());
                    }
                    mWriter.WriteEndElement();

                    // --------- CALIBRATORALGORITHM  ---------
                    mWriter.WriteStartElement("CALIBRATORALGORITHM");
                    mWriter.WriteElementString("NAME", mAlgorithm.AlgorithmName);
                    // The algorithm appends its own settings inside CALIBRATORALGORITHM, and its
                    // ReadXmlParameters reads them back.
                    mAlgorithm.WriteXmlParameters(mWriter);
                    mWriter.WriteEndElement();

                    // --------- TIMES ----------
                    mWriter.WriteStartElement("TIMES");
                    mWriter.WriteElementString("START", mDateStart.ToInvariantString());
                    mWriter.WriteElementString("END", mDateEnd.ToInvariantString());
                    // These are the cached step fields, not the solver's live values, so a solver
                    // change made after the last UpdateDTs is not saved here.
                    mWriter.WriteElementString("SIMULATIONTS", mCustomDt.ToString());
                    mWriter.WriteElementString("SIMTIMETYPE", mCustomDtUnit.ToString());
                    mWriter.WriteElementString("RECORDINGTS", mCustomDtSave.ToString());
                    mWriter.WriteElementString("RECTIMETYPE", mCustomDtSaveUnit.ToString());
                    mWriter.WriteEndElement();

                    mWriter.WriteEndElement();
                }
                return mStringWriter.ToString();
            }
        }

        #endregion


        /// <summary>
        /// Rebuilds SelectedObjects as the objects of every selected type whose zone is selected.
        /// It then sets ColumnPerZones, resets the four header flags and rebuilds the parameter
        /// list, which in turn refreshes the initial-value and zone flags.
        /// </summary>
        private void UpdateSelectedObjects(Object obj, EventArgs e)
        {
            SelectedObjects.Clear();
            if (mRSModel.ActiveProject != null && mRSModel.ActiveProject.Model != null)
            {
                foreach (CalibrationObject co in mCalibrationObjects.Where(co => co.IsSelected))
                {
                    foreach (HydroObject item in co.Objects)
                    {
                        // An object is added once for each selected zone entry with its zone name,
                        // so each object appears once as long as zone names are unique.
                        foreach (var czone in mCalibrationZones)
                        {
                            if (czone.IsSelected && czone.Zone == item.Zone)
                            {
                                SelectedObjects.Add(item);
                            }
                        }
                    }
                }
            }
            var zoneCount = mCalibrationZones.Count(cz => cz.IsSelected);

            // For example, two selected zones give true, while one or none gives false.
            ColumnPerZones = zoneCount > 1;

            mSelAllCalibrate = false;
            mSelAllFromModel = false;
            mSelAllInitial = false;
            mSelAllRandom = false;
            OnPropertyChanged(() => SelectedAllCalibrate);
            OnPropertyChanged(() => SelectedAllRandom);
            OnPropertyChanged(() => SelectedAllFromModel);
            OnPropertyChanged(() => SelectedAllInitial);
            SetCalibrationParameters();
        }

        /// <summary>
        /// Lists the parameter entries of each selected object type that has at least one object in
        /// a selected zone. A selected type with no object in any selected zone contributes no
        /// parameters.
        /// </summary>
        private void SetCalibrationParameters()
        {
            mCalibrationParameters.Clear();
            List<String> mySelectedZones =
                mCalibrationZones.Where(cz => cz.IsSelected).Select(cz => cz.Zone).ToList();
            foreach (CalibrationObject aCalibrationObject in mCalibrationObjects)
            {
                if (aCalibrationObject.IsSelected)
                {
                    IEnumerable<HydroObject> tempList =
                        aCalibrationObject.Objects.Where(item => mySelectedZones.Contains(item.Zone));
                    if (tempList.Any())
                    {
                        foreach (var cparam in aCalibrationObject.CalibrationParameters)
                        {
                            mCalibrationParameters.Add(cparam);
                        }
                    }
                }
            }            

            OnPropertyChanged(() => CalibrationParameters);
            CheckInitialValues();
            CheckDifferentZones();
        }

        /// <summary>
        /// Sets NeverEnabledFromModel on each parameter when the selected objects of its type do
        /// not all share one model value. The reference value comes from the first selected object
        /// of that type. For example, two objects of one type with values 0.5 and 0.7 give true,
        /// and two with 0.5 give false. Returns at once when nothing is selected, leaving the flags
        /// unchanged.
        /// </summary>
        private void CheckInitialValues()
        {
            if(SelectedObjects == null || SelectedObjects.Count == 0)
                return;
            
            for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                mCalibrationParameters[i].NeverEnabledFromModel = false;
                // Defaults to index 0 when no selected object has this type.
                Int32 myObjInd = 0;
                for (Int32 cInd = 0; cInd <= SelectedObjects.Count - 1; cInd++)
                {
                    if (SelectedObjects[cInd].Type == mCalibrationParameters[i].Tipo)
                    {
                        myObjInd = cInd;
                        break;
                    }
                }
               
                Int32 myParamInd = 0;
                // Finds the index of the parameter whose name matches; with no match it stays 0,
                // and if several match, the last one is used.
                for (Int32 cInd = 0; cInd <= SelectedObjects[myObjInd].Parameters.Count - 1; cInd++)
                {
                    if (SelectedObjects[myObjInd].Parameters[cInd].Name == mCalibrationParameters[i].Parameter.Name)
                    {
                        myParamInd = cInd;
                    }
                }

                Double myValue = SelectedObjects[myObjInd].Parameters[myParamInd].Value;
              
                for (Int32 j = 0; j <= SelectedObjects.Count - 1; j++)
                {
                    if (SelectedObjects[j].Type == mCalibrationParameters[i].Tipo)
                    {
                        if (mCalibrationParameters[i].NeverEnabledFromModel == false)
                        {
                            foreach (Parameter param in SelectedObjects[j].Parameters)
                            {
                                if (param.Name == mCalibrationParameters[i].Name)
                                {
                                    if (param.Value != myValue)
                                    {
                                        mCalibrationParameters[i].NeverEnabledFromModel = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Once a difference is found the flag cannot change back, so the scan
                            // stops at the next object of the same type.
                            break;
                        }
                    }
                }                    
            }
        }

        /// <summary>
        /// Marks the parameters whose object type has selected objects in more than one zone. For
        /// those, SameValueDZones stays true only if every selected object in the same zone has the
        /// same value for that parameter.
        /// </summary>
        private void CheckDifferentZones()
        {
            Dictionary<ObjectsType, Boolean> DifZonesObj = new Dictionary<ObjectsType, Boolean>();
            // Only neighbouring entries are compared. SelectedObjects is filled type by type, so
            // objects of one type are next to each other; for example, objects of one type in
            // zones Z1, Z1 and Z2 flag that type at the Z1/Z2 boundary.
            for (Int32 s = 1; s <= SelectedObjects.Count - 1; s++)
            {
                if (SelectedObjects[s].Type == SelectedObjects[s - 1].Type && (SelectedObjects[s].Zone != SelectedObjects[s - 1].Zone) && !(DifZonesObj.ContainsKey(SelectedObjects[s].Type)))
                {
                    DifZonesObj.Add(SelectedObjects[s].Type, true);
                }
            }

            for (Int32 k = 0; k <= mCalibrationParameters.Count - 1; k++)
            {
                if (DifZonesObj.ContainsKey(mCalibrationParameters[k].Tipo))
                {
                    mCalibrationParameters[k].ExistsDifferentZones = true;
                    // Maps each zone to the first value found there; later objects in the same
                    // zone are compared against that value.
                    Dictionary<String, Double> DZones = new Dictionary<String, Double>();
                    mCalibrationParameters[k].SameValueDZones = true;
                    for (Int32 s = 0; s <= SelectedObjects.Count - 1; s++)
                    {
                        if (mCalibrationParameters[k].Tipo == SelectedObjects[s].Type)
                        {
                            if (!DZones.ContainsKey(SelectedObjects[s].Zone))
                            {
                                foreach (Parameter param in SelectedObjects[s].Parameters)
                                {
                                    if (param.Name == mCalibrationParameters[k].Name)
                                    {
                                        DZones.Add(SelectedObjects[s].Zone, param.Value);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                foreach (Parameter param in SelectedObjects[s].Parameters)
                                {
                                    if (param.Name == mCalibrationParameters[k].Name)
                                    {
                                        if (DZones[SelectedObjects[s].Zone] != param.Value)
                                        {
                                            mCalibrationParameters[k].SameValueDZones = false;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    mCalibrationParameters[k].ExistsDifferentZones = false;
                }
            }
        }

        #region Validate and Calibrate

        /// <summary>
        /// Runs CalibrateTask on a thread-pool thread. Pool threads are background threads, so the
        /// stop and objective-function events, which are raised only on background threads, fire
        /// during this run; ConfigureAwait(false) means the code after the await does not return to
        /// the UI context.
        /// </summary>
        public async Task CalibrateAsync()
        {
            await Task.Run(() => CalibrateTask()).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a whole calibration synchronously and returns without doing anything when
        /// validation fails. It builds the weight array, the selected comparators and a parameter
        /// list with a matching list of zones, pushes the date window into the solver, runs the
        /// algorithm, and then refreshes the parameter flags and raises the finish events.
        /// </summary>
        public void CalibrateTask()
        {
            if (!ValidateConfiguration())
                return;

            var myIndicatorWeightList = new Double[mIndicators.Count];
            for (Int32 z = 0; z <= myIndicatorWeightList.Length - 1; z++)
            {
                // A negative weight leaves its entry at 0, though ValidateConfiguration has
                // already rejected negative weights by this point.
                if (mIndicators[z].Weight >= 0)
                {
                    myIndicatorWeightList[z] = mIndicators[z].Weight;
                }
            }

            List<Comparator> myComps = new List<Comparator>();
            for (Int32 h = 0; h <= mComparatorOverview.Count - 1; h++)
            {
                if(mComparatorOverview[h].IsSelected)
                {
                    myComps.Add(mComparatorOverview[h].Comparator);
                }
            }


            // selectedParam and selectedParamZones are parallel lists. A parameter without
            // DifferentZones appears once with zone "0". A parameter with DifferentZones appears
            // once for each distinct zone of its type among the selected objects; for example,
            // zones Z1, Z1 and Z2 give two entries paired with "Z1" and "Z2".
            List<CalibrationParameter> selectedParam = new List<CalibrationParameter>();
            List<String> selectedParamZones = new List<String>();
            for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                if (mCalibrationParameters[i].IsSelected)
                {
                    selectedParam.Add(mCalibrationParameters[i]);
                    selectedParamZones.Add("0");
                    if (mCalibrationParameters[i].DifferentZones)
                    {
                        List<String> myZones = (from sco in SelectedObjects where sco.Type == mCalibrationParameters[i].Tipo select sco.Zone).ToList();
                        if (myZones.Count > 0)
                        {
                            List<String> myDzones = myZones.Distinct().ToList();
                            selectedParamZones[selectedParamZones.Count - 1] = myDzones[0];
                            for (Int32 dz = 1; dz <= myDzones.Count - 1; dz++)
                            {
                                selectedParam.Add(mCalibrationParameters[i]);
                                selectedParamZones.Add("0");
                                selectedParamZones[selectedParamZones.Count - 1] = myDzones[dz];
                            }
                        }
                    }
                }
            }
            //Corrects the dates!
            mRSModel.ActiveProject.Solver.DateEnd = DateEnd;
            mRSModel.ActiveProject.Solver.DateStart = DateStart;

            // The objective-function history is cleared and listeners are notified, so a new run
            // does not show the previous run's curve.
            mAlgorithm.OFEvolution.Clear();
            RaiseCurrentOFChanged();

            Calibrating = true;
            // The flag is reset before the run because Stop() sets it to true, and a flag left
            // from an earlier stop would otherwise carry over into this run.
            mAlgorithm.Stop = false;

            mAlgorithm.RunCalibration(selectedParam, selectedParamZones, SelectedObjects.ToList(), myComps, myIndicatorWeightList, mConfigName, mOrder.ToString());

            // The run may have changed model parameter values, so the from-model and
            // different-zone flags are computed again.
            CheckInitialValues();
            CheckDifferentZones();

            Calibrating = false;
            RaiseCurrentOFChanged();

            RaiseCalibrationStoppedEvent();
        }

        /// <summary>
        /// Checks the configuration in a fixed order and stops at the first problem: comparators,
        /// object types, zones, matching objects, selected parameters, a confirmation prompt above
        /// 15 parameters, the algorithm's own checks, the weights, each parameter's bounds and
        /// initial value, and finally the dates. Each failure sets ValidationMessage and raises
        /// CalibrationStoppedEvent, which only reaches listeners when running on a background
        /// thread.
        /// </summary>
        public Boolean ValidateConfiguration()
        {
            ValidationMessage = String.Empty;
            Int32 selectedCounter = 0;
            for (Int32 i = 0; i <= mComparatorOverview.Count - 1; i++)
            {
                if (mComparatorOverview[i].IsSelected)
                {
                    selectedCounter += 1;
                }
            }
            if (selectedCounter == 0)
            {
                ValidationMessage = "You need to select, at least, one Comparator item in Calibration " + ConfigName;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            selectedCounter = 0;
            for (Int32 i = 0; i <= mCalibrationObjects.Count - 1; i++)
            {
                if (mCalibrationObjects[i].IsSelected)
                {
                    selectedCounter += 1;
                }
            }
            if (selectedCounter == 0)
            {
                ValidationMessage = "You need to select at least one object type in Calibration " + ConfigName;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            Int32 selectedZone = mCalibrationZones.Count(cz => cz.IsSelected);
            if (selectedZone == 0)
            {
                ValidationMessage = "You need to select at least one zone in Calibration " + ConfigName;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            // Zones and types can both be selected while no object of a selected type lies in a
            // selected zone, which leaves SelectedObjects empty.
            if (SelectedObjects.Count == 0)
            {
                ValidationMessage = ("You need to select at least one zone containing an object of the " +
                                    "selected object type(s) in Calibration " + ConfigName);
                RaiseCalibrationStoppedEvent();
                return false;
            }
          
            selectedCounter = 0;
            for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                if (mCalibrationParameters[i].IsSelected)
                {
                    selectedCounter += 1;
                }
            }
            if (selectedCounter == 0)
            {
                ValidationMessage = "You need to calibrate at least one parameter in Calibration " + ConfigName;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            if (selectedCounter > 15)
            {
                // MessageBox.Show blocks this thread until the user answers. Answering No stops
                // the calibration without setting a ValidationMessage.
                if (MessageBox.Show("We do not recommend to calibrate more than 15 parameters for each calibration. " + "Do you want to continue?", "Parameters", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {                    
                    RaiseCalibrationStoppedEvent();
                    return false;
                }
            }

            // An empty string from the algorithm means its own settings are valid; any other text
            // is shown as the message.
            String result = mAlgorithm.ParameterValidation();
            if (result != String.Empty)
            {
                ValidationMessage = result;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            Double myTotalWeight = 0;
            for (Int32 z = 0; z <= mIndicators.Count - 1; z++)
            {
                if (mIndicators[z].Weight >= 0)
                {
                    myTotalWeight += mIndicators[z].Weight;
                }
                else if (mIndicators[z].Weight < 0)
                {
                    ValidationMessage = "Weights must be greater than 0 in Calibration " + ConfigName;
                    RaiseCalibrationStoppedEvent();
                    return false;
                }
            }
            // All weights may be zero without any being negative, and then there is no weight to
            // combine the indicators with.
            if (myTotalWeight == 0)
            {
                ValidationMessage = "Total Weight must be greater than 0 in Calibration " + ConfigName;
                RaiseCalibrationStoppedEvent();
                return false;
            }

            for (Int32 i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                if (mCalibrationParameters[i].IsSelected)
                {
                    // The bounds are compared here as text; the numeric comparison follows after
                    // both are parsed as invariant doubles.
                    if (mCalibrationParameters[i].CustomMinValue == mCalibrationParameters[i].CustomMaxValue)
                    {
                        ValidationMessage = "MIN and MAX values cannot be the same (" +
                                            Enum.GetName(typeof(ObjectsType), mCalibrationParameters[i].Tipo) + "-" + mCalibrationParameters[i].Name + ") in Calibration " +
                                            ConfigName;
                        RaiseCalibrationStoppedEvent();
                        return false;
                    }
                    var myMin = RSApplication.DoubleFromInvariantString(mCalibrationParameters[i].CustomMinValue);
                    var myMax = RSApplication.DoubleFromInvariantString(mCalibrationParameters[i].CustomMaxValue);
                    if (myMin > myMax | myMax < myMin)
                    {
                        ValidationMessage = "MIN and MAX values of " + Enum.GetName(typeof(ObjectsType), mCalibrationParameters[i].Tipo) + "-" + mCalibrationParameters[i].Name + " are wrong in " + ConfigName;
                        RaiseCalibrationStoppedEvent();
                        return false;
                    }

                    // An initial value given by the user must lie within the bounds. Otherwise,
                    // unless the start is random, the model's current value must lie within them;
                    // a random start skips the check.
                    if (mCalibrationParameters[i].IsInitial)
                    {
                        var myInit = RSApplication.DoubleFromInvariantString(mCalibrationParameters[i].InitialValue);
                        if (myInit > myMax | myInit < myMin)
                        {
                            ValidationMessage = "Defined IV is out of the range (" +
                                                Enum.GetName(typeof(ObjectsType), mCalibrationParameters[i].Tipo) + "-" + mCalibrationParameters[i].Name + ") in Calibration " +
                                                ConfigName;
                            RaiseCalibrationStoppedEvent();
                            return false;
                        }
                    }
                    else if (!mCalibrationParameters[i].IsRandom)
                    {
                        Double myInit = mCalibrationParameters[i].ValueModel;
                        if (myInit > myMax | myInit < myMin)
                        {
                            ValidationMessage = "IV from Model is out of the range (" +
                                                Enum.GetName(typeof(ObjectsType), mCalibrationParameters[i].Tipo) + "-" + mCalibrationParameters[i].Name +
                                                ") in Calibration " + ConfigName;
                            RaiseCalibrationStoppedEvent();
                            return false;
                        }
                    }
                }
            }

            // Equal dates or an end date before the start date are rejected.
            if (DateStart == DateEnd | DateEnd < DateStart)
            {
                ValidationMessage = "The defined dates are not correct";
                RaiseCalibrationStoppedEvent();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only sets the algorithm's flag; CalibrateTask resets it before each run, and the running
        /// algorithm decides when to end.
        /// </summary>
        public void Stop()
        {
            mAlgorithm.Stop = true;
        }

        #endregion

        /// <summary>
        /// Declares a nested delegate named EventHandler, so inside this class that name refers to
        /// this delegate rather than System.EventHandler.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

        public event EventHandler CalibrationStoppedEvent;

        /// <summary>
        /// Raised only on a background thread, so a validation failure during a call on the UI
        /// thread notifies nobody, while the same failure inside CalibrateAsync does.
        /// </summary>
        private void RaiseCalibrationStoppedEvent()
        {
            if (CalibrationStoppedEvent != null && Thread.CurrentThread.IsBackground)
                CalibrationStoppedEvent(this, EventArgs.Empty);
        }

        public event EventHandler CurrentOFChanged;
        /// <summary>
        /// Follows the same background-thread rule as the stop event and is raised before and after
        /// each run.
        /// </summary>
        private void RaiseCurrentOFChanged()
        {
            if (CurrentOFChanged != null && Thread.CurrentThread.IsBackground)
                CurrentOFChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised from InitializeConfiguration when it runs on a non-background thread, right after
        /// the algorithms are added.
        /// </summary>
        public event EventHandler NewAlgorithmChanged;
    }
}
