/*
 * Holds one calibration set-up for a model and keeps it bound to the UI through Prism
 * property-change notifications. Setting the model, through the constructor or RSmodel, does
 * several things: it seeds the objective-function indicators, the three algorithms and the time
 * settings, subscribes to model object and zone changes, and rebuilds the zone, object-type and
 * comparator lists on the UI dispatcher while keeping earlier selections. Each change in the
 * checked types or zones flows through UpdateSelectedObjects into SelectedObjects and then into
 * CalibrationParameters. Those parameters are then checked against the model's current values.
 * ReadXMLinfo applies a saved set-up and Save writes one. CalibrateTask validates, builds the
 * parameter and zone lists and runs the chosen algorithm, which Stop can interrupt.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Infrastructure;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Collections.Specialized;
using System.Windows.Threading;
using RSMinerve.Modules.Expert.Calibrator.Models.Algorithms;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    /// <summary>
    /// The time-step properties read and write the active project's Solver directly, and the
    /// m-prefixed time fields only mirror it. RSmodel must be non-null before those properties are
    /// read, because they dereference it without a check.
    /// </summary>
    public class CalibrationConfiguration : BindableBase
    {

        /// <summary>
        /// Normally one of the entries of mCalibrationAlgorithms, chosen first by
        /// InicializeConfiguration and later by SelectedCalibratorAlgorithm.
        /// </summary>
        private CalibrationAlgorithm mAlgorithm;
        /// <summary>
        /// Calibration window. Save writes these fields, and CalibrateTask copies the public
        /// properties into the solver just before a run.
        /// </summary>
        private DateTime mDateStart;
        private DateTime mDateEnd;
        /// <summary>
        /// Cached copies of the solver's time-step settings, refreshed by UpdateDTs and pushed back
        /// by UpdateRSModelDTs. Save writes these copies, not the solver's live values.
        /// </summary>
        private int mCustomDt;
        private int mCustomDtSave;
        private DtTypeEnum mCurrentDtType;
        private DtTypeEnum mCurrentDtSaveType;
        /// <summary>
        /// Receives one instance of each algorithm per InicializeConfiguration call, all built
        /// against the same model.
        /// </summary>
        private List<CalibrationAlgorithm> mCalibrationAlgorithms = new List<CalibrationAlgorithm>();
        /// <summary>
        /// Flat list shown to the user: the CalibrationParameter instances of every checked object
        /// type that has an object in a checked zone. Rebuilt by SetCalibrationParameters, and it
        /// may be replaced by the algorithm because CalibrateTask passes it by ref.
        /// </summary>
        private ObservableCollection<CalibrationParameter> mCalibrationParameters = new ObservableCollection<CalibrationParameter>();
        private string mConfigName;
        /// <summary>
        /// Zero means no order; the Order property shows it as an empty string.
        /// </summary>
        private int mOrder;
        /// <summary>
        /// Weights of the objective function, kept in a fixed order that the WEIGHTSOF section of
        /// saved XML depends on.
        /// </summary>
        private List<Indicator> mIndicators = new List<Indicator>();
        private bool mActivated = false;
        private System.Windows.Media.Imaging.BitmapImage mImage;
        private RSModel mRSModel;
        /// <summary>
        /// Rebuilt from the model by UpdateObjectsAndComparators. A rebuild keeps earlier
        /// selections by zone name, object Type and comparator reference.
        /// </summary>
        private ObservableCollection<CalibrationZones> mCalibrationZones = new ObservableCollection<CalibrationZones>();
        private ObservableCollection<CalibrationObject> mCalibrationObjects = new ObservableCollection<CalibrationObject>();
        /// <summary>
        /// One proxy per Comparator object in the model; checked entries become the comparators
        /// passed to the algorithm.
        /// </summary>
        private ObservableCollection<ComparatorProxy> mComparatorOverview = new ObservableCollection<ComparatorProxy>();
        /// <summary>
        /// Set around the algorithm run in CalibrateTask.
        /// </summary>
        private bool mCalibrating = false;
        private bool mStopping = false;
        /// <summary>
        /// Sum of indicator weights, only refreshed when ObjFunct is read or SelectRowIndicators is
        /// set.
        /// </summary>
        private double mTotalWeight;
        /// <summary>
        /// Header "select all" flags. They only mirror the last bulk action, and
        /// UpdateSelectedObjects clears all four whenever the parameter list is rebuilt.
        /// </summary>
        private bool mSelAllRandom = false, mSelAllCalibrate = false, mSelAllFromModel = false, mSelAllInitial = false;
        /// <summary>
        /// True when more than one zone is checked.
        /// </summary>
        private bool mColumnPerZones = false;
        private string mValidationMessage;
        /// <summary>
        /// Plain flag exposed through IsHandler with no change notification.
        /// </summary>
        private  bool mHandler = false;
        /// <summary>
        /// Model objects whose type entry is checked and whose zone is checked, rebuilt by
        /// UpdateSelectedObjects.
        /// </summary>
        private ObservableCollection<HydroObject> mSelectedObjects = new ObservableCollection<HydroObject>();
        //Constructer
        public CalibrationConfiguration()
        {
            //Determinamos el icono
            mImage = new BitmapImage();
            // BeginInit and EndInit bracket the property setup; OnLoad caching reads the whole
            // image during EndInit instead of keeping the source open.
            mImage.BeginInit();
            mImage.UriSource = new Uri("pack://application:,,,/RSMinerve.Infrastructure;component/Resources/Images/check.png");
            mImage.CacheOption = BitmapCacheOption.OnLoad;
            mImage.EndInit();
            //Calibration Name:
            mConfigName = "New Calibration";
        }

        /// <summary>
        /// Chains to the default constructor for the icon. The model must be non-null because
        /// InicializeConfiguration subscribes to its ZoneChanged event. The lists are built before
        /// reading so the saved selections have entries to apply to. A non-empty fragment is
        /// wrapped in an RSCalibrator root so the absolute XPath queries in ReadXMLinfo can match.
        /// </summary>
        public CalibrationConfiguration(RSModel RSModel, string xml) : this()
        {
            mRSModel = RSModel;
            mConfigName = "New Calibration";
            InicializeConfiguration();
            if (!string.IsNullOrEmpty(xml))
            {
                xml = "<RSCalibrator>" + xml + "</RSCalibrator>";
                ReadXMLinfo(xml);
            }
        }
        /// <summary>
        /// Assigning a model re-runs InicializeConfiguration against it, which adds indicators and
        /// algorithms, attaches handlers to the new model and rebuilds the overview lists.
        /// </summary>
        public RSModel RSmodel
        {
            get
            {
                return mRSModel;
            }
            set
            {
                // SetProperty runs first, so the new model is stored and notified before
                // InicializeConfiguration reads it.
                SetProperty(ref mRSModel, value);
                InicializeConfiguration();
            }
        }

        //Calibration Parameters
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

        //Object Calibration Overview
        public ObservableCollection<CalibrationObject> CalibrationObjects
        {
            // Read-only reference; the collection is cleared and refilled in place, so bindings
            // keep the same instance.
            get
            {
                return mCalibrationObjects;
            }
        }

        //Zone Calibration Overview
        public ObservableCollection<CalibrationZones> CalibrationZones
        {
            get
            {
                return mCalibrationZones;
            }
        }

        //Comparator Calibration Overview
        public ObservableCollection<ComparatorProxy> ComparatorOverview
        {
            // Read-only reference, cleared and refilled in place by UpdateObjectsAndComparators.
            get
            {
                return mComparatorOverview;
            }
        }

        //Objective Function
        public List<Indicator> Indicators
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

        /// <summary>
        /// Run, Stop, Save, validation and ReadXMLParameters all act on this one instance.
        /// </summary>
        public CalibrationAlgorithm Algorithm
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
        /// Assigning default(DateTime) is ignored and leaves the previous start date unchanged.
        /// </summary>
        public DateTime DateStart
        {
            get
            {
                return mDateStart;
            }
            set
            {
                if (value != new DateTime())
                {
                    SetProperty(ref mDateStart, value);
                }
            }
        }

        /// <summary>
        /// Same rule as DateStart: the default DateTime value is ignored.
        /// </summary>
        public DateTime DateEnd
        {
            get
            {
                return mDateEnd;
            }
            set
            {
                if (value != new DateTime())
                {
                    SetProperty(ref mDateEnd, value);
                }
            }
        }

        /// <summary>
        /// Reads and writes go straight to the active project's solver. With no active project, the
        /// getter yields 0 and the setter only refreshes. UpdateDTs then copies the solver values
        /// into the cached fields and notifies all four time properties, so related controls
        /// refresh together.
        /// </summary>
        public int CustomDt
        {
            get
            {
                if (RSmodel.ActiveProject != null)
                    return RSmodel.ActiveProject.Solver.CustomDt;
                else
                    return new Int32();
            }

            set
            {
                if (RSmodel.ActiveProject != null)
                    RSmodel.ActiveProject.Solver.CustomDt = value;

                UpdateDTs();
            }
        }

        /// <summary>
        /// Same pattern as CustomDt, for the recording step.
        /// </summary>
        public int CustomDtSave
        {
            get
            {
                if (RSmodel.ActiveProject != null)
                    return RSmodel.ActiveProject.Solver.CustomDtSave;
                else
                    return new Int32();
            }

            set
            {
                if (RSmodel.ActiveProject != null)
                    RSmodel.ActiveProject.Solver.CustomDtSave = value;

                UpdateDTs();
            }
        }

        /// <summary>
        /// Filters the enum by numeric order, so only members declared at or before Semiannually
        /// are offered as simulation steps; the order of DtTypeEnum decides this list.
        /// </summary>
        public IEnumerable<DtTypeEnum> DtTypes
        {
            get
            {
                return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => m <= DtTypeEnum.Semiannually);
            }
        }
        /// <summary>
        /// Same filter with Annually as the upper bound, for recording steps.
        /// </summary>
        public IEnumerable<DtTypeEnum> DtSaveTypes
        {
            get
            {
                return Enum.GetValues(typeof(DtTypeEnum)).Cast<DtTypeEnum>().Where(m => m <= DtTypeEnum.Annually);
            }
        }

        /// <summary>
        /// Yields the enum member with value 0 when no project is active.
        /// </summary>
        public DtTypeEnum CurrentDtType
        {
            get
            {
                if (RSmodel.ActiveProject != null)
                    return RSmodel.ActiveProject.Solver.CurrentDtType;
                else
                    return new DtTypeEnum();
            }

            set
            {
                if (RSmodel.ActiveProject != null)
                    RSmodel.ActiveProject.Solver.CurrentDtType = value;

                UpdateDTs();
            }
        }

        public DtTypeEnum CurrentDtSaveType
        {
            get
            {
                if (RSmodel.ActiveProject != null)
                    return RSmodel.ActiveProject.Solver.CurrentDtSaveType;
                else
                    return new DtTypeEnum();
            }

            set
            {
                if (RSmodel.ActiveProject != null)
                    RSmodel.ActiveProject.Solver.CurrentDtSaveType = value;

                UpdateDTs();
            }
        }


        /// <summary>
        /// Null or empty input falls back to the default name, so the name used in validation
        /// messages and saved files is never empty.
        /// </summary>
        public string ConfigName
        {
            get
            {
                return mConfigName;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    SetProperty(ref mConfigName, "New Calibration"); ;
                }
                else
                {
                    SetProperty(ref mConfigName, value);
                }
            }
        }

        /// <summary>
        /// Exposed as text for editing. Example: "3" stores 3; "-2" is stored first and then reset
        /// to 0; "abc" makes Convert.ToInt32 throw, and the catch stores 0. A stored 0 reads back
        /// as an empty string.
        /// </summary>
        public string Order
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

                    // Negative orders are clamped to 0, which raises a second change notification.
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

        public bool Activated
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
        /// Icon built once in the default constructor.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage ImageCheck
        {
            get
            {
                return mImage;
            }
        }

        /// <summary>
        /// True while CalibrateTask is inside the algorithm run.
        /// </summary>
        public bool Calibrating
        {
            get
            {
                return mCalibrating;
            }
            set
            {
                SetProperty(ref mCalibrating, value);
            }

        }
        /// <summary>
        /// Only stored and notified here; Stop() signals the algorithm through the algorithm's own
        /// Stop flag.
        /// </summary>
        public bool Stopping
        {
            get
            {
                return mStopping;
            }
            set
            {
                SetProperty(ref mStopping, value);
            }

        }

        /// <summary>
        /// Has no setter; the value is refreshed by ObjFunct or SelectRowIndicators, which then
        /// raise its change notification.
        /// </summary>
        public double TotalWeight
        {
            get
            {
                return mTotalWeight;
            }
        }
        /// <summary>
        /// Reading this recomputes TotalWeight as a side effect. Example: the default weights
        /// 1,1,1,1,0,0,0 give 4. It returns the same list as Indicators.
        /// </summary>
        public List<Indicator> ObjFunct
        {

            get
            {

                double lsum = 0;
                for (int j = 0; j <= mIndicators.Count - 1; j++)
                    lsum += mIndicators[j].Value;

                mTotalWeight = lsum;
                OnPropertyChanged(() => TotalWeight);

                return mIndicators;
            }
        }
        /// <summary>
        /// The assigned value is ignored. Setting it only recomputes TotalWeight the same way
        /// ObjFunct does, and the getter always returns 0.
        /// </summary>
        public int SelectRowIndicators
        {
            set
            {
                double lsum = 0;
                for (int j = 0; j <= mIndicators.Count - 1; j++)
                    lsum += mIndicators[j].Value;

                mTotalWeight = lsum;
                OnPropertyChanged(() => TotalWeight);
            }
            get
            {
                return 0;
            }
        }
        /// <summary>
        /// Holds the message of the first failure found by ValidateConfiguration, and is cleared at
        /// the start of each validation.
        /// </summary>
        public string ValidationMessage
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
        /// All available algorithms, in the order InicializeConfiguration added them.
        /// </summary>
        public List<CalibrationAlgorithm> CalibratorAlgorithms
        {
            get
            {
                return mCalibrationAlgorithms;
            }
        }

        public bool IsHandler
        {
            get
            {
                return mHandler;
            }
            set
            {
                mHandler = value;
            }
        }

        /// <summary>
        /// The setter discards the assigned value and installs a new empty collection; entries are
        /// added only by UpdateSelectedObjects.
        /// </summary>
        public ObservableCollection<HydroObject> SelectedObjects
        {
            get
            {
                return mSelectedObjects;
            }
            set
            {
                SetProperty(ref mSelectedObjects, new ObservableCollection<HydroObject>());
            }
        }

        /// <summary>
        /// Write-only selector by AlgorithmName. Every entry is checked, so if names repeat, the
        /// last match wins. An unknown name keeps the current algorithm. The field is set directly,
        /// so Algorithm is notified by hand.
        /// </summary>
        public string SelectedCalibratorAlgorithm
        {
            set
            {
                foreach (CalibrationAlgorithm algo in mCalibrationAlgorithms)
                {
                    if (algo.AlgorithmName == value)
                    {
                        this.mAlgorithm = algo;
                    }
                }

                OnPropertyChanged(() => Algorithm);
            }
        }

        /// <summary>
        /// Checks or unchecks IsSelected on every listed parameter in bulk. Unchecking also clears
        /// the random header flag, but only the flag: the parameters' IsRandom values stay. Both
        /// headers are notified.
        /// </summary>
        public bool SelectedAllCalibrate
        {
            get
            {
                return mSelAllCalibrate;
            }
            set
            {
                mSelAllCalibrate = value;
                if (value == true)
                {
                    for(int i=0; i<=mCalibrationParameters.Count-1; i++)
                    {
                        mCalibrationParameters[i].IsSelected =true;
                    }
                }
                else
                {
                    mSelAllRandom = false;
                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        mCalibrationParameters[i].IsSelected = false;
                    }
                }
                OnPropertyChanged(() => SelectedAllRandom);
                OnPropertyChanged(() => SelectedAllCalibrate);
            }

        }
        /// <summary>
        /// Applies IsRandom only to parameters that are currently selected. Turning it on clears
        /// the FromModel and Initial header flags, so at most one of the three headers shows as
        /// checked. What each parameter does with its other flags is left to CalibrationParameter.
        /// </summary>
        public bool SelectedAllRandom
        {
            get
            {
                return mSelAllRandom;
            }
            set
            {
                mSelAllRandom = value;
                if (value == true)
                {
                    mSelAllFromModel = false;
                    mSelAllInitial = false;

                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    { 
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsRandom = true;
                        }
                       
                    }
                }
                else
                {
                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsRandom = false;
                        }
                    }
                }
                OnPropertyChanged(() => SelectedAllInitial);
                OnPropertyChanged(() => SelectedAllFromModel);
                OnPropertyChanged(() => SelectedAllRandom);
            }
        }

        /// <summary>
        /// Same pattern as SelectedAllRandom, for FromModel: it touches only selected parameters
        /// and, when set, clears the other two header flags.
        /// </summary>
        public bool SelectedAllFromModel
        {
            get
            {
                return mSelAllFromModel;
            }
            set
            {
                mSelAllFromModel = value;
                if (value == true)
                {
                    mSelAllRandom = false;
                    mSelAllInitial = false;

                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].FromModel = true;
                        }
                            
                    }
                }
                else
                {
                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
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
        /// Same pattern, for IsInitial: only selected parameters change, and setting it clears the
        /// random and from-model header flags.
        /// </summary>
        public bool SelectedAllInitial
        {
            get
            {
                return mSelAllInitial;
            }
            set
            {
                mSelAllInitial = value;
                if (value == true)
                {
                    mSelAllRandom = false;
                    mSelAllFromModel = false;

                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        if (mCalibrationParameters[i].IsSelected)
                        {
                            mCalibrationParameters[i].IsInitial = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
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
        /// Driven by UpdateSelectedObjects from the number of checked zones.
        /// </summary>
        public bool ColumnPerZones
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
        /// Runs from the constructor and from the RSmodel setter, and needs mRSModel to be non-null
        /// because the ZoneChanged subscription has no guard. It seeds seven indicators, the first
        /// four weighted 1 and the last three 0, so a fresh configuration starts with a total
        /// weight of 4.
        /// </summary>
        private void InicializeConfiguration()
        {
            //Indicators Inicialization
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Nash", UnitEnum.Unitless, 1));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Nash-ln", UnitEnum.Unitless, 1));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Pearson Correlation Coeff", UnitEnum.Unitless, 1));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Bias Score", UnitEnum.Unitless, 1));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "RRMSE", UnitEnum.Unitless, 0));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Relative Volume Bias", UnitEnum.Unitless, 0));
            mIndicators.Add(new RSMinerve.RS.HydroObjects.Base.Indicator(CategoryEnum.Calibration, "Normalized Peak Error", UnitEnum.Unitless, 0));


            // Each algorithm receives the model through RSmodel; the first one added becomes the
            // default selection below.
            mCalibrationAlgorithms.Add(new SCEUA(RSmodel));
            
            mCalibrationAlgorithms.Add(new MCA(RSmodel));
            mCalibrationAlgorithms.Add(new CLHR(RSmodel));
            // Raises NewAlgorithmChanged only with subscribers and on a non-background thread.
            // From the constructor no handler can be attached yet, so it only has an effect when
            // the model is reassigned.
            NewAlgorithm(new object(), new EventArgs());
            mAlgorithm=mCalibrationAlgorithms.FirstOrDefault();

            // Snapshot of the project's solver settings; without an active project, the fields
            // keep their previous or default values.
            if (mRSModel.ActiveProject != null)
            {
                mDateStart = mRSModel.ActiveProject.Solver.DateStart;
                mDateEnd = mRSModel.ActiveProject.Solver.DateEnd;
                mCustomDt = mRSModel.ActiveProject.Solver.CustomDt;
                mCustomDtSave = mRSModel.ActiveProject.Solver.CustomDtSave;
                mCurrentDtType = mRSModel.ActiveProject.Solver.CurrentDtType;
                mCurrentDtSaveType = mRSModel.ActiveProject.Solver.CurrentDtSaveType;
            }

            ColumnPerZones = false;

            // Added or removed project objects and model zone changes both trigger a full rebuild
            // of the overview lists, which also runs once now to fill them.
            if (mRSModel.ActiveProject != null)
            {
                mRSModel.ActiveProject.Model.Objects.CollectionChanged += UpdateObjectsAndComparators;
            }
            mRSModel.ZoneChanged += UpdateObjectsAndComparators;
            UpdateObjectsAndComparators(new object(), new EventArgs());
        }

        /// <summary>
        /// Solver-to-cache direction: pulls the four time-step settings from the solver, then
        /// notifies even with no active project so bound controls re-read.
        /// </summary>
        private void UpdateDTs()
        {
            if (RSmodel.ActiveProject != null)
            {
                mCustomDt = RSmodel.ActiveProject.Solver.CustomDt;
                mCustomDtSave = RSmodel.ActiveProject.Solver.CustomDtSave;
                mCurrentDtType = RSmodel.ActiveProject.Solver.CurrentDtType;
                mCurrentDtSaveType = RSmodel.ActiveProject.Solver.CurrentDtSaveType;
            }

            OnPropertyChanged(() => CustomDt);
            OnPropertyChanged(() => CustomDtSave);
            OnPropertyChanged(() => CurrentDtType);
            OnPropertyChanged(() => CurrentDtSaveType);
        }

        /// <summary>
        /// Cache-to-solver direction: writes the four cached time-step values back into the active
        /// project's solver. It does nothing without an active project.
        /// </summary>
        public void UpdateRSModelDTs()
        {
            if (RSmodel.ActiveProject != null)
            {
                RSmodel.ActiveProject.Solver.CurrentDtType = mCurrentDtType;
                RSmodel.ActiveProject.Solver.CustomDt = mCustomDt;
                RSmodel.ActiveProject.Solver.CurrentDtSaveType = mCurrentDtSaveType;
                RSmodel.ActiveProject.Solver.CustomDtSave = mCustomDtSave;
            }
        }

        /// <summary>
        /// Handler for model object and zone changes. All work goes through Dispatcher.Invoke,
        /// which blocks the caller until the UI thread has run the lambda, because these
        /// ObservableCollections are bound to the UI. Each of the three lists follows the same
        /// pattern: remember what was checked, clear, refill from the model, then recheck the
        /// matching entries.
        /// </summary>
        private void UpdateObjectsAndComparators(object obj, EventArgs evArg)
        {
            //Invoked for the update
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                    () =>
                    {
                        //Update zones
                        List<CalibrationZones> selected = new List<CalibrationZones>();
                        // Selections are saved before Clear because the entries themselves are
                        // discarded; they are matched back by zone name.
                        foreach (CalibrationZones zones in mCalibrationZones)
                        {
                            if (zones.IsSelected)
                                selected.Add(zones);
                        }

                        mCalibrationZones.Clear();
                        if (mRSModel.ActiveProject != null)
                        {
                            foreach (string zone in RSmodel.ActiveProject.Zones.ToList())
                            {
                                mCalibrationZones.Add(new CalibrationZones(zone));
                                // UpdateSelectedObjects is attached to each new zone entry before
                                // the reselection below, so checking a zone later refreshes the
                                // selected objects.
                                mCalibrationZones.Last().IsSelectedChanged += UpdateSelectedObjects;
                            }
                        }

                        // Zones that no longer exist in the project lose their selection.
                        foreach (CalibrationZones sel in selected)
                        {
                            foreach (CalibrationZones zone in mCalibrationZones)
                            {
                                if (sel.Zone == zone.Zone)
                                    zone.IsSelected = true;
                            }
                        }

                        //Update Calibration Object
                        List<CalibrationObject> mSelected = new List<CalibrationObject>();
                        foreach (CalibrationObject calib in mCalibrationObjects)
                        {
                            if (calib.IsSelected)
                                mSelected.Add(calib);
                        }
                        // Keeps the old entries so their per-type parameter settings can be
                        // carried over after the rebuild.
                        List<CalibrationObject> mOld = new List<CalibrationObject>();
                        foreach (CalibrationObject calib in mCalibrationObjects)
                        {
                            mOld.Add(calib);
                        }
                        List<HydroObject> mObjects = new List<HydroObject>();

                        mCalibrationObjects.Clear();

                        if (mRSModel.ActiveProject != null)
                        {
                            // Adds one entry per object type that has at least one object in the
                            // model and whose first object has parameters; other types are left
                            // out.
                            foreach (ObjectsType objT in Enum.GetValues(typeof(ObjectsType)))
                            {
                                mObjects = mRSModel.FindObjectsByType(objT).ToList();
                                if (mObjects.Count > 0 && mObjects.First().Parameters.Count > 0)
                                {
                                    mCalibrationObjects.Add(new CalibrationObject(mObjects));
                                    mCalibrationObjects.Last().IsSelectedChanged += UpdateSelectedObjects;
                                }
                            }
                        }

                        //We need to update the parameters
                        for (int i = 0; i <= mCalibrationObjects.Count - 1; i++)
                        {
                            // Replaces each new entry's parameter list with the list of the old
                            // entry of the same Type. User-set limits, flags and initial values
                            // therefore survive a rebuild, while types not seen before keep their
                            // own list.
                            for (int j = 0; j <= mOld.Count - 1; j++)
                            {
                                if (mCalibrationObjects[i].Type == mOld[j].Type)
                                {
                                    mCalibrationObjects[i].CalibrationParameters = mOld[j].CalibrationParameters;
                                    break;
                                }
                            }
                        }

                        // Tracks whether any object type was rechecked. If none was,
                        // UpdateSelectedObjects is called explicitly so SelectedObjects and
                        // CalibrationParameters match the rebuilt lists; otherwise no explicit
                        // call is made here.
                        bool objectsChanged = false;
                        foreach (CalibrationObject sel in mSelected)
                        {
                            foreach (CalibrationObject calibObject in mCalibrationObjects)
                            {
                                if (calibObject.Type == sel.Type)
                                {
                                    calibObject.IsSelected = true;
                                    objectsChanged = true;
                                }


                            }
                        }
                        if (!objectsChanged)
                        {
                            UpdateSelectedObjects(new object(), new EventArgs());
                        }

                        //Update Comparators
                        List<ComparatorProxy> mSel = new List<ComparatorProxy>();
                        foreach (ComparatorProxy comp in mComparatorOverview)
                        {
                            if (comp.IsSelected)
                                mSel.Add(comp);
                        }

                        mComparatorOverview.Clear();
                        if (mRSModel.ActiveProject != null)
                        {
                            // Comparators are found among model objects of the Comparator type and
                            // cast, then rechecked by object identity rather than by ID.
                            foreach (HydroObject comp in mRSModel.FindObjectsByType(ObjectsType.Comparator).ToList())
                            {
                                mComparatorOverview.Add(new ComparatorProxy((Comparator)comp));
                            }
                        }
                        foreach (ComparatorProxy sel in mSel)
                        {
                            foreach (ComparatorProxy comp in mComparatorOverview)
                            {
                                if (object.ReferenceEquals(comp.Comparator, sel.Comparator))
                                    comp.IsSelected = true;
                            }
                        }

                        OnPropertyChanged(() => CalibrationZones);
                        OnPropertyChanged(() => CalibrationObjects);
                        OnPropertyChanged(() => ComparatorOverview);
                    }));
        }

        /// <summary>
        /// Applies a saved set-up to the lists already built from the model. XmlResolver is null,
        /// so no external entities or DTDs are fetched. Load treats the string as a file path or
        /// URI first; if that throws, the text is parsed with LoadXml. If that also fails, the
        /// method returns with nothing applied. Absent sections leave current values untouched.
        /// </summary>
        private void ReadXMLinfo(string xml)
        {
            XmlDocument nn = new XmlDocument();
            nn.XmlResolver = null;
            try
            {
                nn.Load(xml);
            }
            catch
            {
                try
                {
                    nn.LoadXml(xml);
                }
                catch
                {
                    return;
                }
            }

            // Object types are matched by enum name against the rebuilt list; names with no
            // matching entry are ignored.
            string name = "/RSCalibrator/OBJECTSTYPE/ITEM";
            var dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                for (int i = 0; i <= dd.Count - 1; i++)
                {
                    for (int j = 0; j <= mCalibrationObjects.Count - 1; j++)
                    {
                        if (Enum.GetName(typeof(ObjectsType), mCalibrationObjects[j].Type) == dd[i].InnerText)
                            mCalibrationObjects[j].IsSelected = true;
                    }
                }
            }

            name = "/RSCalibrator/NAME";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                // Goes through the property, so an empty saved name becomes the default name.
                ConfigName = dd[0].InnerText;
            }

            name = "/RSCalibrator/ORDER";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                // Goes through the Order setter, so invalid or negative text stores 0.
                Order = dd[0].InnerText;
            }

            name = "/RSCalibrator/SELECTEDZONES/ITEM";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                for (int i = 0; i <= dd.Count - 1; i++)
                {
                    foreach (CalibrationZones zones in mCalibrationZones)
                    {
                        if (zones.Zone == dd[i].InnerText)
                            zones.IsSelected = true;
                    }
                }
            }
            OnPropertyChanged(() => CalibrationZones);

            name = "/RSCalibrator/COMPARATOR/ITEM";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                for (int i = 0; i <= mComparatorOverview.Count - 1; i++)
                {
                    for (int j = 0; j <= dd.Count - 1; j++)
                    {
                        if (mComparatorOverview[i].Comparator.ID.ToString() == dd[j].InnerText)
                        {
                            mComparatorOverview[i].IsSelected = true;
                        }
                    }
                }
            }

            name = "/RSCalibrator/WEIGHTSOF/ITEM";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                for (int i = 0; i <= dd.Count - 1; i++)
                {
                    mIndicators[i].Value = Convert.ToDouble(dd[i].InnerText);
                }
            }

            // All parameters are deselected first, so only those saved as selected end up
            // selected.
            for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                mCalibrationParameters[i].IsSelected = false;
            }
            name = "/RSCalibrator/PARAMETERS";
            dd = nn.SelectNodes(name);
            if (dd.Count != 0)
            {
                name = "/RSCalibrator/PARAMETERS/NUMPARAM";
                dd = nn.SelectNodes(name);
                if (dd.Count != 0)
                {
                    // NUMPARAM gives how many PARAMETER blocks to walk. Each field below is
                    // fetched as a document-wide list and indexed by i, so every block must
                    // contain every child element for the i-th entries of all lists to belong to
                    // the same parameter.
                    var el = dd[0].InnerXml;
                    int ni = Convert.ToInt32(el);
                    for (int i = 0; i <= ni - 1; i++)
                    {
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/ISSELECTED";
                        dd = nn.SelectNodes(name);
                        bool mSel = false;
                        if (dd.Count != 0)
                        {
                            // Booleans are compared with "True", the text bool.ToString writes in
                            // Save; any other text reads as false.
                            if (dd[i].InnerXml == "True")
                            {
                                mSel = true;
                            }
                            else
                            {
                                mSel = false;
                            }
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/MODEL";
                        dd = nn.SelectNodes(name);
                        string mTipo = "";
                        if (dd.Count != 0)
                        {
                            mTipo = dd[i].InnerXml;
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/NAME";
                        dd = nn.SelectNodes(name);
                        string mNom = "";
                        if (dd.Count != 0)
                        {
                            mNom = dd[i].InnerXml;
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/MIN";
                        dd = nn.SelectNodes(name);
                        string mMin = "";
                        if (dd.Count != 0)
                        {
                            mMin = dd[i].InnerXml;
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/MAX";
                        dd = nn.SelectNodes(name);
                        string mMax = "";
                        if (dd.Count != 0)
                        {
                            mMax = dd[i].InnerXml;
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/RANDOM";
                        dd = nn.SelectNodes(name);
                        bool mRandom = false;
                        if (dd.Count != 0)
                        {
                            if (dd[i].InnerXml == "True")
                            {
                                mRandom = true;
                            }
                            else
                            {
                                mRandom = false;
                            }
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/FROMMODEL";
                        dd = nn.SelectNodes(name);
                        bool mFromModel = false;
                        if (dd.Count != 0)
                        {
                            if (dd[i].InnerXml == "True")
                            {
                                mFromModel = true;
                            }
                            else
                            {
                                mFromModel = false;
                            }
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/INITIALVALUE";
                        dd = nn.SelectNodes(name);
                        string mIV = "";
                        if (dd.Count != 0)
                        {
                            mIV = dd[i].InnerXml;
                        }
                        name = "/RSCalibrator/PARAMETERS/PARAMETER/DIFFERENTZONES";
                        dd = nn.SelectNodes(name);
                        bool mDifZones = false;
                        if (dd.Count != 0)
                        {
                            if (dd[i].InnerXml == "True")
                            {
                                mDifZones = true;
                            }
                            else
                            {
                                mDifZones = false;
                            }
                        }

                        // A saved parameter is applied to every listed parameter whose Tipo text
                        // and Name both match; saved parameters with no match are skipped.
                        for (int j = 0; j <= mCalibrationParameters.Count - 1; j++)
                        {
                            if (mCalibrationParameters[j].Tipo.ToString() == mTipo && mCalibrationParameters[j].Name == mNom)
                            {
                                mCalibrationParameters[j].IsSelected = mSel;
                                mCalibrationParameters[j].CustomMinValue = mMin;
                                mCalibrationParameters[j].CustomMaxValue = mMax;
                                mCalibrationParameters[j].IsRandom = mRandom;
                                mCalibrationParameters[j].FromModel = mFromModel;
                                mCalibrationParameters[j].InitialValue = mIV;
                                mCalibrationParameters[j].DifferentZones = mDifZones;
                            }
                        }
                    }

                }
            }
            OnPropertyChanged(() => CalibrationParameters);

            // GetElementsByTagName searches at any depth, unlike the absolute XPath queries above.
            name = "CALIBRATORALGORITHM";
            dd = nn.GetElementsByTagName(name);
            if (dd.Count != 0)
            {
                name = "/RSCalibrator/CALIBRATORALGORITHM/NAME";
                dd = nn.SelectNodes(name);

                if (dd.Count != 0)
                {
                    string algo = dd[0].InnerXml;
                    // Selecting by name first means the algorithm-specific settings below are read
                    // into the chosen instance, not the previous default.
                    SelectedCalibratorAlgorithm = algo;
                }

                //READ PARAMETERS OF CALIBRATOR ALGORITHM
                mAlgorithm.ReadXMLParameters(nn);
            }
            // Dates are parsed with Convert.ToDateTime under the current culture, matching the
            // culture-dependent DateTime.ToString in Save. They are written to the fields
            // directly, bypassing the DateStart and DateEnd setters and their notifications.
            name = "TIMES";
            dd = nn.GetElementsByTagName(name);
            if (dd.Count != 0)
            {
                name = "START";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    mDateStart = Convert.ToDateTime(dd[0].InnerXml);
                }

                name = "END";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    mDateEnd = Convert.ToDateTime(dd[0].InnerXml);

                }

                name = "SIMTIMETYPE";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    // Time-step values go through the properties, so each one is written into the
                    // active project's solver, and UpdateDTs then refreshes the cache after each
                    // assignment.
                    CurrentDtType = (DtTypeEnum)Enum.Parse(typeof(DtTypeEnum), dd[0].InnerXml);
                }

                name = "SIMULATIONTS";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    CustomDt = Convert.ToInt32(dd[0].InnerXml);
                }

                name = "RECTIMETYPE";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    CurrentDtSaveType = (DtTypeEnum)Enum.Parse(typeof(DtTypeEnum), dd[0].InnerXml);
                }

                name = "RECORDINGTS";
                dd = nn.GetElementsByTagName(name);
                if (dd.Count != 0)
                {
                    CustomDtSave = Convert.ToInt32(dd[0].InnerXml);
                }

            }

        }
        /// <summary>
        /// Serializes the configuration into an indented XML fragment with no declaration, using
        /// the element names ReadXMLinfo queries. The time section comes from the cached fields, so
        /// it reflects the solver as of the last UpdateDTs.
        /// </summary>
        public string Save()
        {
            using (StringWriter ap = new StringWriter())
            {
                XmlWriterSettings bv = new XmlWriterSettings();
                bv.Indent = true;
                bv.OmitXmlDeclaration = true;
                bv.IndentChars = ("    ");
                using (XmlWriter gk = XmlWriter.Create(ap, bv))
                {
                    gk.WriteStartElement("CONFIGURATIONCALIBRATION");

                    //Stage the Name of the configuration
                    gk.WriteElementString("NAME", mConfigName);

                    //Stage the Order of the configuration
                    gk.WriteElementString("ORDER", mOrder.ToString());

                    //Stage the containing objects
                    gk.WriteStartElement("OBJECTSTYPE");
                    // Only checked object types and zones are written, by enum name and zone name.
                    for (int i = 0; i <= mCalibrationObjects.Count - 1; i++)
                    {
                        if (mCalibrationObjects[i].IsSelected)
                        {
                            gk.WriteElementString("ITEM", Enum.GetName(typeof(ObjectsType), mCalibrationObjects[i].Type));
                        }
                    }
                    gk.WriteEndElement();

                    //Stage the selected zones of the configuration
                    gk.WriteStartElement("SELECTEDZONES");
                    for (int i = 0; i <= mCalibrationZones.Count - 1; i++)
                    {
                        if (mCalibrationZones[i].IsSelected)
                        {
                            gk.WriteElementString("ITEM", mCalibrationZones[i].Zone);
                        }
                    }
                    gk.WriteEndElement();

                    //Stage the Parameters of the configuration
                    gk.WriteStartElement("PARAMETERS");
                    //Num of parameters to be read
                    gk.WriteElementString("NUMPARAM", mCalibrationParameters.Count.ToString());
                    // Every listed parameter is written, selected or not, so a reload restores
                    // limits and flags for unselected ones too. Each PARAMETER holds all nine
                    // children, which the index-based reading depends on.
                    for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
                    {
                        gk.WriteStartElement("PARAMETER");
                        gk.WriteElementString("ISSELECTED", mCalibrationParameters[i].IsSelected.ToString());
                        gk.WriteElementString("MODEL", mCalibrationParameters[i].Tipo.ToString());
                        gk.WriteElementString("NAME", mCalibrationParameters[i].Name);
                        gk.WriteElementString("MIN", mCalibrationParameters[i].CustomMinValue);
                        gk.WriteElementString("MAX", mCalibrationParameters[i].CustomMaxValue);
                        gk.WriteElementString("RANDOM", mCalibrationParameters[i].IsRandom.ToString());
                        gk.WriteElementString("FROMMODEL", mCalibrationParameters[i].FromModel.ToString());
                        gk.WriteElementString("INITIALVALUE", mCalibrationParameters[i].InitialValue);
                        gk.WriteElementString("DIFFERENTZONES", mCalibrationParameters[i].DifferentZones.ToString());
                        gk.WriteEndElement();

                    }
                    gk.WriteEndElement();

                    //Stage the Comparator
                    gk.WriteStartElement("COMPARATOR");
                    // Comparators are identified by the text of their ID.
                    for (int i = 0; i <= mComparatorOverview.Count - 1; i++)
                    {
                        if (mComparatorOverview[i].IsSelected)
                        {
                            gk.WriteElementString("ITEM", mComparatorOverview[i].Comparator.ID.ToString());
                        }
                    }
                    gk.WriteEndElement();


                    //Indicators
                    gk.WriteStartElement("WEIGHTSOF");
                    // Weights are written in list order without names, one ITEM each.
                    for (int i = 0; i <= mIndicators.Count - 1; i++)
                    {
                        gk.WriteElementString("ITEM", mIndicators[i].Value.ToString());
                    }
                    gk.WriteEndElement();

                    //CalibratorAlgorithm
                    gk.WriteStartElement("CALIBRATORALGORITHM");
                    gk.WriteElementString("NAME", mAlgorithm.AlgorithmName);

                    // The algorithm appends its own settings inside CALIBRATORALGORITHM, and
                    // ReadXMLParameters reads them back from the whole document.
                    mAlgorithm.WriteXMLParameters(gk);
                    gk.WriteEndElement();

                    //Times
                    gk.WriteStartElement("TIMES");
                    // DateTime.ToString uses the current culture, so a saved file reads back
                    // correctly under the same culture.
                    gk.WriteElementString("START", mDateStart.ToString());
                    gk.WriteElementString("END", mDateEnd.ToString());
                    gk.WriteElementString("SIMULATIONTS", mCustomDt.ToString());
                    gk.WriteElementString("SIMTIMETYPE", mCurrentDtType.ToString());
                    gk.WriteElementString("RECORDINGTS", mCustomDtSave.ToString());
                    gk.WriteElementString("RECTIMETYPE", mCurrentDtSaveType.ToString());
                    gk.WriteEndElement();


                    // Closes the root element; disposing the writer flushes it into the
                    // StringWriter before ToString.
                    gk.WriteEndElement();
                }
                return ap.ToString();
            }
        }

        /// <summary>
        /// Public because it also serves as the IsSelectedChanged handler of zone and type entries.
        /// An object is kept when its type entry is checked and its Zone equals a checked zone
        /// name. Example: types A and B checked, zone Z1 checked and Z2 not: the A and B objects in
        /// Z1 are kept, in type-entry order.
        /// </summary>
        public void UpdateSelectedObjects(object obj, EventArgs evArg)
        {
            // Cleared first. Without an active project or model the list stays empty, but the zone
            // count and parameter rebuild still run.
            mSelectedObjects.Clear();
            if (mRSModel.ActiveProject != null && mRSModel.ActiveProject.Model!=null)
            {
                foreach (var objects in mCalibrationObjects)
                {
                    if (objects.IsSelected)
                    {
                        foreach (var item in objects.Objects)
                        {
                            foreach (var zones in mCalibrationZones)
                            {
                                if (zones.IsSelected)
                                {
                                    if (zones.Zone == item.Zone)
                                    {
                                        // An object is added once for each checked zone entry
                                        // whose name equals its zone.
                                        mSelectedObjects.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Counts checked zones; with two or more, ColumnPerZones turns on.
            int i = 0;
            foreach(var zones in mCalibrationZones)
            {
                if(zones.IsSelected)
                {
                    i++;
                }
            }
            if (i > 1)
            {
                ColumnPerZones = true;
            }
            else
            {
                ColumnPerZones = false;
            }

            OnPropertyChanged(() => SelectedObjects);

            // The parameter list is about to be rebuilt, so all four header flags are reset. They
            // are cleared through the fields, not the setters, so no parameter flag changes; only
            // the headers refresh.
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
        /// Adds the CalibrationParameter instances owned by each checked type entry, not copies.
        /// Edits made through this list therefore land in the per-type lists that
        /// UpdateObjectsAndComparators carries across rebuilds. A type contributes only when at
        /// least one of its objects lies in a checked zone.
        /// </summary>
        private void SetCalibrationParameters()
        {
            IEnumerable<HydroObject> myObjects;
            mCalibrationParameters.Clear();
            List<string> mySelectedZones = new List<string>();
            foreach (CalibrationZones zones in mCalibrationZones)
            {
                if (zones.IsSelected)
                {
                    mySelectedZones.Add(zones.Zone);
                }
            }

            foreach (CalibrationObject items in mCalibrationObjects)
            {
                
                if (items.IsSelected)
                {

                    // The filter is deferred; Count() runs it against the zone names gathered
                    // above.
                    myObjects = items.Objects.Where(item =>  mySelectedZones.Contains(item.Zone));

                    if (myObjects.Count() > 0)
                    {
                        foreach (CalibrationParameter param in items.CalibrationParameters)
                        {
                            mCalibrationParameters.Add(param);
                        }
                    }
                }
            }
            OnPropertyChanged(() => CalibrationParameters);

            // Both checks read SelectedObjects, which UpdateSelectedObjects fills before calling
            // here.
            CheckInitialValues();
            CheckDifferentZones();
        }

        /// <summary>
        /// Sets NeverEnabledFromModel on a parameter when the selected objects of its Tipo disagree
        /// on its current value. It returns at once if there are no selected objects. The reference
        /// value comes from the first selected object of the matching Tipo, and every object of
        /// that type is compared against it. Example: values 2, 2, 3 flag the parameter; 2, 2, 2
        /// leave it false.
        /// </summary>
        private void CheckInitialValues()
        {
            //To detect when the initial values are the same
            if (mSelectedObjects == null || mSelectedObjects.Count == 0)
                return;
            for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                // Reset first, so a parameter only stays flagged if the current selection still
                // disagrees.
                mCalibrationParameters[i].NeverEnabledFromModel = false;
                //Determinamos el primer valor
                double FirstValueIV = 0;
                // p stays 0 when no selected object has this Tipo, so the first selected object
                // then serves as reference.
                int p = 0;
                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                {
                    // Only objects of the parameter's Tipo take part in finding the reference.
                    if (mSelectedObjects[j].Type == mCalibrationParameters[i].Tipo)
                    {
                        p = j;
                        break;
                    }
                }
                int iv = 0;
                // Finds the index of the matching parameter name; iv stays 0 if no name matches.
                for (int j = 0; j <= mSelectedObjects[p].Parameters.Count - 1; j++)
                {
                    if (mSelectedObjects[p].Parameters[j].Name == mCalibrationParameters[i].Parametre.Name)
                    {
                        iv = j;
                    }
                }
                
                FirstValueIV = mSelectedObjects[p].Parameters[iv].Value;

                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                {
                    if (mSelectedObjects[j].Type == mCalibrationParameters[i].Tipo)
                    {
                        // Once the parameter is flagged, the remaining objects are skipped by
                        // breaking out.
                        if (!mCalibrationParameters[i].NeverEnabledFromModel)
                        {
                            foreach (Parameter param in mSelectedObjects[j].Parameters)
                            {   
                                if (param.Name == mCalibrationParameters[i].Name)
                                {
                                    //Si el valor del modelo es diferente al del primer valor detectado ya no se activa la opcion
                                    if (param.Value != FirstValueIV)
                                    {

                                        // One differing value is enough; the break leaves this
                                        // object's parameter loop.
                                        mCalibrationParameters[i].NeverEnabledFromModel = true;
                                        break;
                                    }
                                    
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks parameters whose type appears in more than one zone (ExistsDifferentZones), and
        /// whether all objects of that type within each zone share the same value
        /// (SameValueDZones). A type counts as multi-zone when two neighbouring entries of
        /// SelectedObjects have the same type but different zones. UpdateSelectedObjects appends
        /// objects one type entry at a time, which puts same-type objects next to each other.
        /// </summary>
        private void CheckDifferentZones()
        {
            // Determinamos si existen objetos del mismo tipo en diferentes zonas
            Dictionary<ObjectsType, bool> mPostoZone = new Dictionary<ObjectsType, bool>();
            // Starts at 1 to compare each entry with its predecessor. Example:
            // (A,Z1),(A,Z1),(A,Z2) marks type A at the third entry.
            for (int i = 1; i <= mSelectedObjects.Count - 1; i++)
            {
                if (mSelectedObjects[i].Type == mSelectedObjects[i - 1].Type)
                {
                    if (mSelectedObjects[i].Zone != mSelectedObjects[i - 1].Zone)
                    {
                        if (!mPostoZone.ContainsKey(mSelectedObjects[i].Type))
                        {
                            mPostoZone.Add(mSelectedObjects[i].Type, new bool());
                            mPostoZone[mSelectedObjects[i].Type] = true;
                        }
                    }
                }
            }

            for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                if (mPostoZone.ContainsKey(mCalibrationParameters[i].Tipo))
                {
                    //Si existe en diferentes zonas
                    mCalibrationParameters[i].ExistsDifferentZones = true;
                    // Creamos un diccionario para almacenar el valor del parámetro/zona
                    Dictionary<string, double> mValues = new Dictionary<string, double>();
                    // Starts true and is cleared by the first mismatch.
                    mCalibrationParameters[i].SameValueDZones = true;
                    //Para cada objeto seleccionado
                    for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                    {
                        if (mCalibrationParameters[i].Tipo == mSelectedObjects[j].Type)
                        {
                            // The first object met in a zone sets that zone's reference value, and
                            // later objects in the same zone are compared against it. Values from
                            // different zones are not compared with each other here.
                            if (!mValues.ContainsKey(mSelectedObjects[j].Zone))
                            {
                                foreach (Parameter param in mSelectedObjects[j].Parameters)
                                {
                                    if (param.Name == mCalibrationParameters[i].Name)
                                    {
                                        mValues.Add(mSelectedObjects[j].Zone, param.Value);
                                        break;
                                    }

                                }
                            }
                            else
                            {
                                //Si ya existe en la zona le añadimos el valor y comprobamos que sea igual a los demas valores añadidos
                                foreach (Parameter param in mSelectedObjects[j].Parameters)
                                {
                                    if (param.Name == mCalibrationParameters[i].Name)
                                    {
                                        if (mValues[mSelectedObjects[j].Zone] != param.Value)
                                        {
                                            // A mismatch clears the flag and scanning continues;
                                            // nothing sets it back to true for this parameter.
                                            mCalibrationParameters[i].SameValueDZones = false;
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
                    // Single-zone types are reset so flags from an earlier selection do not
                    // remain.
                    mCalibrationParameters[i].ExistsDifferentZones = false;
                }
            }
        }
        /// <summary>
        /// Runs one calibration synchronously: validation first, then the weights, comparators and
        /// parameter and zone lists are built and handed to the algorithm. It needs an active
        /// project, whose solver receives the dates. The current-OF and stopped events are raised
        /// only when this runs on a background thread, while Stop can be called from another thread
        /// during Run.
        /// </summary>
        public void CalibrateTask()
        {
            // Determinamos si los valores de todo esta correcto y avisamos si no es así
            if (!ValidateConfiguration()) return;

            //Indicadores de la evaluacion
            double[] eval = new double[mIndicators.Count];
            for (int i = 0; i <= eval.Length - 1; i++)
            {
                // Negative weights would stay at 0, but ValidateConfiguration has already rejected
                // them, so each slot holds its indicator's weight.
                if (mIndicators[i].Value >= 0)
                {
                    eval[i] = mIndicators[i].Value;
                }
            }

            //Determinamos los comparadores
            List<Comparator> mCompars = new List<Comparator>();
            // Only checked comparators are passed; validation has ensured there is at least one.
            for (int i = 0; i <= mComparatorOverview.Count - 1; i++)
            {
                if (mComparatorOverview[i].IsSelected)
                {
                    mCompars.Add(mComparatorOverview[i].Comparator);
                }
            }

            //Determinamos los parámetros de calibracion
            List<CalibrationParameter> mCalibParam = new List<CalibrationParameter>();
            List<string> mZones = new List<string>();
            // Builds two parallel lists that share indexes, mCalibParam and mZones. A parameter
            // not split by zone gets zone "0". One with DifferentZones is repeated once per
            // distinct zone of the selected objects of its Tipo. Example: zones Z1, Z2, Z1 give
            // Distinct [Z1, Z2], so the parameter appears twice, paired with Z1 and Z2.
            for (int i = 0; i <= mCalibrationParameters.Count - 1; i++)
            {
                if (mCalibrationParameters[i].IsSelected)
                {
                    mCalibParam.Add(mCalibrationParameters[i]);
                    mZones.Add("0");
                    if (mCalibrationParameters[i].DifferentZones)
                    {
                        List<string> mPosibles = new List<string>();

                        foreach (HydroObject zone in mSelectedObjects)
                        {
                            if (zone.Type == mCalibrationParameters[i].Tipo)
                            {
                                mPosibles.Add(zone.Zone);
                            }
                        }
                        // With no selected object of that Tipo, the single entry keeps zone "0".
                        if (mPosibles.Count > 0)
                        {
                            List<string> mP = new List<string>();
                            mP = mPosibles.Distinct().ToList();
                            mZones[mZones.Count - 1] = mP[0];
                            for (int j = 1; j <= mP.Count - 1; j++)
                            {
                                mCalibParam.Add(mCalibrationParameters[i]);
                                mZones.Add("0");
                                mZones[mZones.Count - 1] = mP[j];
                            }
                        }

                    }
                }
            }

            //Entramos las fechas
            RSmodel.ActiveProject.Solver.DateEnd = DateEnd;
            // Dates reach the solver only here, just before the run; editing DateStart or DateEnd
            // alone does not change the solver.
            RSmodel.ActiveProject.Solver.DateStart = DateStart;

            // The algorithm's objective-function history is replaced with a one-element array
            // before the change is raised, so the previous run's values are gone.
            mAlgorithm.OFevolution = new double[] { -987654321.0 };
            OnCurrentOFChanged(new object(), new EventArgs());
            
            Calibrating = true;
            // Clears any earlier stop request; Stop() sets this flag while Run executes.
            mAlgorithm.Stop = false;
            // mCalibrationParameters is passed by ref, so the algorithm may replace the
            // collection; the checks after the run use whatever it then holds.
            mAlgorithm.Run(mCalibParam, ref mCalibrationParameters, mZones, mSelectedObjects.ToList(), mCompars, eval,mConfigName, mOrder.ToString());
            // Re-run against the current parameter collection once the algorithm returns.
            CheckInitialValues();

            CheckDifferentZones();
            Calibrating = false;
            OnCurrentOFChanged(new object(), new EventArgs());

        }
        /// <summary>
        /// Checks in a fixed order and stops at the first failure: comparator, object type, zone,
        /// selected objects, selected parameters, algorithm settings, weights, parameter limits and
        /// initial values, then dates. Failures raise the stopped event, and all but a declined
        /// prompt also set ValidationMessage. More than 15 selected parameters asks the user
        /// through a modal message box.
        /// </summary>
        public bool ValidateConfiguration()
        {
            ValidationMessage = string.Empty;
            //Determinamos los comparadores
            int i = 0;
            for (int j = 0; j <= mComparatorOverview.Count - 1; j++)
            {
                if (mComparatorOverview[j].IsSelected)
                {
                    i++;
                }
            }
            if(i==0)
            {
                ValidationMessage = "You need to select, at least, one Comparator item in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }

            //Determinamos los objetos seleccionados
            i = 0;
            for (int j = 0; j <= mCalibrationObjects.Count-1; j++)
            {
                if (mCalibrationObjects[j].IsSelected)
                {
                    i++;
                }
            }
            if (i == 0)
            {
                ValidationMessage = "You need to select at least one object type in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }

            //Determinamos las zonas
            int s=0;
            foreach(CalibrationZones zones in mCalibrationZones)
            {
                if (zones.IsSelected)
                {
                    s++;
                }
            }
            if (s==0)
            {
                ValidationMessage = "You need to select at least one zone in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }

            // Zones and types can both be checked while no checked type has an object in a checked
            // zone, which leaves SelectedObjects empty.
            if(mSelectedObjects.Count==0)
            {
                ValidationMessage = "You need to select at least one zone containing an object of the selected object type(s) in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }

            //Determinamos los parámetros de calibracion
            int z = 0;
            for (int j = 0; j <= mCalibrationParameters.Count - 1; j++)
            {
                if (mCalibrationParameters[j].IsSelected)
                {
                    z++;
                }
            }
            if (z == 0)
            {
                ValidationMessage = "You need to calibrate at least one parameter in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }
            // More than 15 selected parameters is allowed only if the user answers Yes.
            if (z > 15)
            {
                if(MessageBox.Show("We do not recommend to calibrate more than 15 parameters for each calibration. Do you want to continue?","Parameters",MessageBoxButton.YesNo)==MessageBoxResult.No)
                {
                    CalibrationHasStopped();
                    return false;
                }
                
            }

            // Vemos los valores del algoritmo
            string MessageAlgorithm = mAlgorithm.ParameterValidation();

            // An empty string from ParameterValidation means the algorithm's own settings are
            // accepted.
            if (MessageAlgorithm != string.Empty)
            {
                ValidationMessage = MessageAlgorithm;
                CalibrationHasStopped();
                return false;
            }

            //Determinamos los indicadores
            double myTotalWeight = 0;
            // Zero weights are allowed and simply drop that indicator, while a negative weight
            // fails at once. Example: 1,0,0,0,0,0,0 totals 1 and passes; all zeros fail the total
            // check below.
            for (int j = 0; j <= mIndicators.Count - 1; j++)
            {
                if (mIndicators[j].Value >= 0)
                {
                    myTotalWeight = myTotalWeight + mIndicators[j].Value;
                }
                else
                {
                    if (mIndicators[j].Value < 0)
                    {
                        ValidationMessage = "Weights must be greater than 0 in Calibration " + ConfigName;
                        CalibrationHasStopped();
                        return false;
                    }
                }
            }
            if (myTotalWeight == 0)
            {
                ValidationMessage = "Total Weight must be greater than 0 in Calibration " + ConfigName;
                CalibrationHasStopped();
                return false;
            }

            //Determinamos los Min y Max de los paramteros seleccionados
            for (int j = 0; j <= mCalibrationParameters.Count - 1; j++)
            {
                if (mCalibrationParameters[j].IsSelected)
                {
                    // Identical text for MIN and MAX is rejected before any parsing.
                    if (mCalibrationParameters[j].CustomMinValue == mCalibrationParameters[j].CustomMaxValue)
                    {
                        ValidationMessage = "MIN and MAX values can not be the same (" + Enum.GetName(typeof(ObjectsType), mCalibrationParameters[j].Tipo) + "-" + mCalibrationParameters[j].Name + ") in Calibration " + ConfigName;
                        CalibrationHasStopped();
                        return false;
                    }

                    double mMin, mMax;
                    // Text that is not a number under the current culture raises FormatException,
                    // which is reported as wrong limits.
                    try
                    {
                        mMin = Convert.ToDouble(mCalibrationParameters[j].CustomMinValue);
                        mMax = Convert.ToDouble(mCalibrationParameters[j].CustomMaxValue);
                    }
                    catch (FormatException)
                    {
                        ValidationMessage = "MIN and MAX values of " + Enum.GetName(typeof(ObjectsType), mCalibrationParameters[j].Tipo) + "-" + mCalibrationParameters[j].Name + " are wrong in " + ConfigName;
                        CalibrationHasStopped();
                        return false;
                    }

                    if (mMin > mMax || mMax < mMin)
                    {
                        ValidationMessage = "MIN and MAX values of " + Enum.GetName(typeof(ObjectsType), mCalibrationParameters[j].Tipo) + "-" + mCalibrationParameters[j].Name + " are wrong in " + ConfigName;
                        CalibrationHasStopped();
                        return false;
                    }

                    // A fixed initial value must lie within [min, max], inclusive. Example: min 0
                    // and max 10 accept 0 and 10 but reject 10.5.
                    if (mCalibrationParameters[j].IsInitial)
                    {//Si es initial value
                        double mIV = Convert.ToDouble(mCalibrationParameters[j].InitialValue);

                        if (mIV > mMax || mIV < mMin)
                        {
                            ValidationMessage = "Defined IV is out of the range (" + Enum.GetName(typeof(ObjectsType), mCalibrationParameters[j].Tipo) + "-" + mCalibrationParameters[j].Name + ") in Calibration " + ConfigName;
                            CalibrationHasStopped();
                            return false;
                        }
                    }
                }
            }

            //Determinamos las fechas
            if (DateStart == DateEnd || DateEnd < DateStart)
            {
                // Requires the start to be strictly before the end.
                ValidationMessage = "The defined dates are not correct";
                CalibrationHasStopped();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only raises the algorithm's Stop flag; the run ends when the algorithm checks it, and
        /// CalibrateTask then clears Calibrating.
        /// </summary>
        public void Stop()
        {
            mAlgorithm.Stop = true;
        }

        public event NotifyCollectionChangedEventHandler CalibrationStoppedEvent;
        /// <summary>
        /// Declared inside the class, this delegate hides the System.Collections.Specialized type
        /// of the same name for all three events here; its second argument is a plain EventArgs.
        /// </summary>
        public delegate void NotifyCollectionChangedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Called on each validation failure, and public for other callers that need to signal the
        /// end of a run.
        /// </summary>
        public void CalibrationHasStopped()
        {
            OnCalibrationStopped(new object(), new EventArgs());
        }

        /// <summary>
        /// Raised only with subscribers and on a background thread; on a foreground thread nothing
        /// is raised. The payload is a NotifyCollectionChangedEventArgs with an Add action whose
        /// changed item is the incoming EventArgs.
        /// </summary>
        private void OnCalibrationStopped(object sender, EventArgs e)
        {
            if ((CalibrationStoppedEvent != null) && Thread.CurrentThread.IsBackground)
            {
                CalibrationStoppedEvent(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }

        public event NotifyCollectionChangedEventHandler CurrentOFChanged;

        /// <summary>
        /// Same background-thread rule; CalibrateTask raises it before and after each run.
        /// </summary>
        private void OnCurrentOFChanged(object sender, EventArgs e)
        {
            if ((CurrentOFChanged != null) && Thread.CurrentThread.IsBackground)
            {
                CurrentOFChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }

        public event NotifyCollectionChangedEventHandler NewAlgorithmChanged;

        /// <summary>
        /// The opposite rule: raised only on a non-background thread.
        /// </summary>
        private void NewAlgorithm(object sender, EventArgs e)
        {
            if ((NewAlgorithmChanged != null) && !Thread.CurrentThread.IsBackground)
            {
                NewAlgorithmChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }
    }
}
