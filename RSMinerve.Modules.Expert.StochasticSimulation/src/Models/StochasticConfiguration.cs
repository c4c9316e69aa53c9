/*
 * Holds the settings of one stochastic simulation as a bindable object for the WPF views. These
 * settings are the parameters and initial conditions to vary, the simulated period, the time
 * steps, the iteration count and the seed, plus fields for parameter, result and statistic series.
 * While a project is active, the time-step properties keep no value of their own: they read and
 * write the active project's solver, then call UpdateDTs so the cached fields and bindings follow.
 * The select-all flags push their state onto the items of the parameter or initial-condition list,
 * and choosing one mode clears the other two mode flags. A model must be given (two-argument
 * constructor, RSmodel setter or InitializeConfiguration) before the solver-backed properties are
 * used, since they dereference RSmodel. Giving it hooks model and zone events so that
 * UpdateModelObjects runs on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS;
using RSMinerve.RS.Tools.StochasticSimulation;
using System.Windows;
using System.Windows.Threading;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    public partial class StochasticConfiguration : BindableBase
    {
        /// <summary>
        /// Items of the parameter list; every parameter select-all setter walks this collection by
        /// index.
        /// </summary>
        private ObservableCollection<StochasticParameter> mStochasticParameters = new ObservableCollection<StochasticParameter>();
        /// <summary>
        /// Initial conditions reuse the StochasticParameter type and have their own four select-all
        /// flags.
        /// </summary>
        private ObservableCollection<StochasticParameter> mStochasticIC = new ObservableCollection<StochasticParameter>();
        private DateTime mDateStart;
        private DateTime mDateEnd;
        /// <summary>
        /// Cached solver values, filled by InicializeConfiguration and UpdateDTs and written back
        /// by UpdateRSModelDTs. The two step sizes are kept as double although the solver holds
        /// int, and are cast back there.
        /// </summary>
        private double mCustomDt;
        private double mCustomDtSave;
        private DtUnitEnum mCurrentDtType;
        private DtUnitEnum mCurrentDtSaveType;
        private string mConfigName;
        /// <summary>
        /// Zero means no order has been given; Order shows it as an empty string and never stores a
        /// negative value.
        /// </summary>
        private int mOrder;
        private BitmapImage mImage;
        private RSModel mRSModel;
        private bool mActivated = false;
        private string mValidationMessage;
        private ObservableCollection<SeriesSelection> mSeriesSelection;
        private SeriesSelection mCurrentSelecion;
        private ObservableCollection<StochasticZones> mStochasticZones = new ObservableCollection<StochasticZones>();
        private ObservableCollection<StochasticObject> mStochasticObjects = new ObservableCollection<StochasticObject>();
        /// <summary>
        /// Default iteration count used until a user or loaded configuration changes it.
        /// </summary>
        private int mIterations = 500;
        private bool mComputing = false;
        private bool mStopping = false;
        private bool mStop = false;
        /// <summary>
        /// Mode flags for the parameter list; setting one of the random, from-model or initial
        /// flags true clears the other two fields directly.
        /// </summary>
        private bool mSelAllRandomP = false;
        private bool mSelAllP = false;
        private bool mSelAllFromModelP = false;
        private bool mSelAllInitialP = false;
        /// <summary>
        /// The same flags for the initial-condition list, handled by the mirrored IC setters.
        /// </summary>
        private bool mSelAllRandomIC = false;
        private bool mSelAllIC = false;
        private bool mSelAllFromModelIC = false;
        private bool mSelAllInitialIC = false;
        private bool mColumnPerZones = false;
        private List<StochasticParameter> mSelectedParameters;
        private List<StochasticParameter> mSelectedIC;
        private List<string> mParameterZones;
        private List<string> mICZones;
        private string sTempParametersFile;
        private Random mRandomNumber;
        private List<RSMinerve.RS.HydroObjects.Base.HydroObject> mStochasticModels;
        private string mStringCurrentIteration;
        private string mStringProcessBase;
        private string mStringProcess = "";
        private List<double[]> mParametersSeries;
        private List<double[]> mICSeries;
        private List<List<float[]>> mResultsSeries;
        private List<double[]> mAverageSeries;
        private List<double[]> mfirstQuartileSeries;
        private List<double[]> msecondQuartileSeries;
        private List<double[]> mthirdQuartileSeries;
        private List<double[]> mMaxSeries;
        private List<double[]> mMinSeries;
        private bool mHandler = false;
        private int mSeed;
        private DateTime[] mSavedTimes;
        /// <summary>
        /// Created up front so the getter never returns null before any assignment.
        /// </summary>
        private ObservableCollection<RSMinerve.RS.HydroObjects.Base.HydroObject> mSelectedObjects = new ObservableCollection<RSMinerve.RS.HydroObjects.Base.HydroObject>();

        /// <summary>
        /// A configuration built this way has no model, so Initialized stays false until
        /// InitializeConfiguration or the RSmodel setter gives one.
        /// </summary>
        public StochasticConfiguration()
        {
            // The property assignments sit between BeginInit and EndInit as BitmapImage requires.
            // OnLoad makes the image fully decoded at EndInit, not read lazily from the resource.
            mImage = new BitmapImage();
            mImage.BeginInit();
            mImage.UriSource = new Uri("pack://application:,,,/RSMinerve.Infrastructure;component/Resources/Images/check.png");
            mImage.CacheOption = BitmapCacheOption.OnLoad;
            mImage.EndInit();
            mConfigName = "New Stochastic Simulation";
        }

        /// <summary>
        /// Chains to the default constructor for the image and name. It then stores the model and
        /// initialises from it before reading the XML, so whatever ReadXMLinfo sets is applied on
        /// top of the values copied from the solver.
        /// </summary>
        public StochasticConfiguration(RSMinerve.RS.RSModel RSModel, string xml) : this()
        {
            this.mRSModel = RSModel;
            mConfigName = "New Stochastic Simulation";
            InicializeConfiguration();

            // A null or empty fragment skips reading, leaving the configuration as initialised
            // from the model.
            if (!string.IsNullOrEmpty(xml))
            {
                // Wrapping gives the fragment one root element so it parses as a single document
                // even with several top-level elements: "<A/><B/>" becomes
                // "<RSStochastic><A/><B/></RSStochastic>".
                xml = "<RSStochastic>" + xml + "</RSStochastic>";
                ReadXMLinfo(xml);
            }
        }

        /// <summary>
        /// Gets or sets the model
        /// </summary>
        public RSModel RSmodel
        {
            get { return mRSModel; }
            set
            {
                // Store the value before initialising, because InicializeConfiguration reads
                // mRSModel; every assignment re-copies the solver values and hooks the change
                // events again.
                SetProperty(ref this.mRSModel, value);
                InicializeConfiguration();
            }
        }
        /// <summary>
        /// Gets or sets the SeriesSelections 
        /// </summary>
        public ObservableCollection<SeriesSelection> SeriesSelections
        {
            get { return mSeriesSelection; }
            set { SetProperty(ref this.mSeriesSelection, value); }
        }
        /// <summary>
        /// Gets the Current SeriesSelection
        /// </summary>
        public SeriesSelection CurrentSeriesSelection
        {
            get { return mCurrentSelecion; }
            set { SetProperty(ref this.mCurrentSelecion, value); }
        }
        /// <summary>
        /// Gets the Stochastic Parameters 
        /// </summary>
        public ObservableCollection<StochasticParameter> StochasticParameters
        {
            get { return mStochasticParameters; }
            set { SetProperty(ref this.mStochasticParameters, value); }
        }
        /// <summary>
        /// Gets the Stochastic initial conditions 
        /// </summary>
        public ObservableCollection<StochasticParameter> StochasticIC
        {
            get { return mStochasticIC; }
            set { SetProperty(ref this.mStochasticIC, value); }
        }
        /// <summary>
        /// Gets the stochastic objects selected
        /// </summary>
        public ObservableCollection<StochasticObject> StochasticObjects
        {
            get { return mStochasticObjects; }
        }
        /// <summary>
        /// Gets the Date start
        /// </summary>
        public DateTime DateStart
        {
            get { return this.mDateStart; }
            set
            {
                // The default DateTime is ignored and the stored date kept, so assigning
                // default(DateTime) is a no-op rather than moving the start to year 1.
                if (value != new DateTime())
                    SetProperty(ref mDateStart, value);
            }
        }
        /// <summary>
        /// Gets the date end
        /// </summary>
        public DateTime DateEnd
        {
            get { return this.mDateEnd; }
            set
            {
                // Same guard as DateStart: a default DateTime leaves the end date unchanged.
                if (value != new DateTime())
                    SetProperty(ref mDateEnd, value);
            }
        }
        /// <summary>
        /// gets the custom dt
        /// </summary>
        public int CustomDt
        {
            // No field backs this value; it is the solver's own, and 0 is shown when there is no
            // active project.
            get { if (this.RSmodel.ActiveProject != null)return this.RSmodel.ActiveProject.Solver.CustomDt; else return 0; }
            // UpdateDTs runs even without an active project, so bindings are still told to reread
            // and fall back to 0.
            set { if (this.RSmodel.ActiveProject != null) this.RSmodel.ActiveProject.Solver.CustomDt = value; UpdateDTs(); }
        }
        /// <summary>
        /// gets the custom dt for saving
        /// </summary>
        public int CustomDtSave
        {
            get { if (this.RSmodel.ActiveProject != null)return this.RSmodel.ActiveProject.Solver.CustomDtSave; else return 0; }
            set { if (this.RSmodel.ActiveProject != null) this.RSmodel.ActiveProject.Solver.CustomDtSave = value; UpdateDTs(); }
        }
        /// <summary>
        /// Gets the dtTypes (for combobox)
        /// </summary>
        public IEnumerable<DtUnitEnum> DtTypes
        {
            get
            {
                // Offers only the enum members whose numeric value is at most 3. DtSaveTypes
                // allows up to 4, so the save step can use one unit more than the computation
                // step.
                return Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => (int)m <= 3);
            }
        }
        /// <summary>
        /// Gets the dtTypes for saving (for combobox)
        /// </summary>
        public IEnumerable<DtUnitEnum> DtSaveTypes
        {
            get
            {
                return Enum.GetValues(typeof(DtUnitEnum)).Cast<DtUnitEnum>().Where(m => (int)m <= 4);
            }
        }
        /// <summary>
        /// Gets or sets the Dt type
        /// </summary>
        public DtUnitEnum CurrentDtType
        {
            get
            {
                // Without an active project this returns the enum member with value 0.
                if (this.RSmodel.ActiveProject != null) return this.RSmodel.ActiveProject.Solver.CustomDtUnit; else return default(DtUnitEnum);
            }
            set
            {
                // The solver is written first; UpdateDTs then reads it back into mCurrentDtType
                // and notifies all four time-step properties.
                if (this.RSmodel.ActiveProject != null) this.RSmodel.ActiveProject.Solver.CustomDtUnit = value;
                UpdateDTs();
            }
        }
        /// <summary>
        /// Gets or sets the Dt type for save
        /// </summary>
        public DtUnitEnum CurrentDtSaveType
        {
            get
            {
                if (this.RSmodel.ActiveProject != null) return this.RSmodel.ActiveProject.Solver.CustomDtSaveUnit; else return default(DtUnitEnum);
            }
            set
            {
                // Same path as CurrentDtType, but for the unit of the save step.
                if (this.RSmodel.ActiveProject != null) this.RSmodel.ActiveProject.Solver.CustomDtSaveUnit = value;
                UpdateDTs();
            }
        }
        /// <summary>
        /// Gets or sets the configuration Name
        /// </summary>
        public string ConfigName
        {
            get { return mConfigName; }
            // A null or empty name is replaced by the default name, so ConfigName never holds an
            // empty string.
            set {if (string.IsNullOrEmpty(value))
                    SetProperty(ref this.mConfigName, "New Stochastic Simulation");
                else
                    SetProperty(ref this.mConfigName, value); }
        }
        /// <summary>
        /// Gets or sets the configuration Order
        /// </summary>
        public string Order
        {
            get
            {
                // An unset order (0) is shown blank rather than as "0".
                if (this.mOrder == 0)
                {
                    return "";
                }
                else
                {
                    return this.mOrder.ToString();
                }
            }
            set
            {
                try
                {
                    // Convert.ToInt32 turns null into 0 and throws on text that is not an integer
                    // or is out of int range, which the catch turns into 0. For example, "12"
                    // stores 12, "abc" stores 0, and "-3" first stores -3 and is then clamped to
                    // 0, raising a change notification each time.
                    SetProperty(ref mOrder, Convert.ToInt32(value));

                    if (this.mOrder < 0)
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
        /// <summary>
        /// Gets or sets activated
        /// </summary>
        public bool Activated
        {
            get { return mActivated; }
            set { SetProperty(ref mActivated, value); }
        }
        /// <summary>
        /// Gets image
        /// </summary>
        public BitmapImage ImageCheck
        {
            get { return this.mImage; }
        }
        /// <summary>
        /// Gets computing
        /// </summary>
        public bool IsComputing
        {
            get { return mComputing; }
            set { SetProperty(ref mComputing, value); }
        }
        /// <summary>
        /// Gets stopping
        /// </summary>
        public bool Stopping
        {
            get { return mStopping; }
            set { SetProperty(ref mStopping, value); }
        }


        /// <summary>
        /// Gets or sets the Message for validation
        /// </summary>
        public string ValidationMessage
        {
            get { return this.mValidationMessage; }
            set { SetProperty(ref mValidationMessage, value); }
        }

        /// <summary>
        /// Gets or sets the handler flag
        /// </summary>
        public bool IsHandler
        {
            get { return this.mHandler; }
            set { SetProperty(ref mHandler, value); }
        }

        /// <summary>
        /// Gets or sets the number of iterations
        /// </summary>
        public int Iterations
        {
            get { return this.mIterations; }
            set { SetProperty(ref mIterations, value); }
        }

        /// <summary>
        /// gets or sets the Zones
        /// </summary>
        public ObservableCollection<StochasticZones> Zones
        {
            get { return mStochasticZones; }
            set { SetProperty(ref mStochasticZones, value); }
        }
        /// <summary>
        /// gets the selected objects (setting resets them)
        /// </summary>
        public ObservableCollection<HydroObject> SelectedObjects
        {
            get { return mSelectedObjects; }
            // The incoming value is ignored: any assignment swaps in a new empty collection, so
            // views bound to the old instance must pick up the new one from the notification.
            set { SetProperty(ref mSelectedObjects, new ObservableCollection<HydroObject>()); }
        }
        /// <summary>
        /// Gets or sets the value of the select all for parameters
        /// </summary>
        public bool SelectedAllP
        {
            get { return mSelAllP; }
            set 
            { 
                // Store the flag before touching items so its own notification goes out first.
                SetProperty(ref mSelAllP, value);

                if (value)
                {
                    // True selects every parameter; it does not change their random, from-model or
                    // initial modes.
                    for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                    {
                        mStochasticParameters[i].IsSelected = true;
                    }
                }
                else
                {
                    // False deselects every parameter and clears the random flag field without its
                    // setter, so each item's IsRandom is left as it was.
                    mSelAllRandomP = false;
                    for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                    {
                        mStochasticParameters[i].IsSelected = false;
                    }
                }
                
                // Needed because mSelAllRandomP may have changed above without a notification of
                // its own.
                OnPropertyChanged(() => SelectedAllRandomP);
            }
        }
        /// <summary>
        /// Gets or sets if parameters are random
        /// </summary>
        public bool SelectedAllRandomP
        {
            get { return mSelAllRandomP; }
            set 
            { 
                // Only selected items are changed. With three parameters of which two are
                // selected, setting true makes those two random and leaves the third untouched.
                SetProperty(ref mSelAllRandomP, value);
                
                if(value)
                {
                    // The other two mode fields are cleared without their setters, so items keep
                    // their FromModel and IsInitial values; only the checkboxes change.
                    mSelAllFromModelP = false;
                    mSelAllInitialP = false;
                    for(int i=0; i<=mStochasticParameters.Count -1; i++)
                    {
                        if(mStochasticParameters[i].IsSelected)
                        {
                            mStochasticParameters[i].IsRandom = true;
                        }
                    }
                }
                else
                {
                    for(int i=0; i<=mStochasticParameters.Count -1; i++)
                    {
                        if(mStochasticParameters[i].IsSelected)
                        {
                            mStochasticParameters[i].IsRandom = false;
                        }
                    }
                }

                // Notify the two flags cleared above so their checkboxes follow.
                OnPropertyChanged(() => SelectedAllInitialP);
                OnPropertyChanged(() => SelectedAllFromModelP);
            }
        }
        /// <summary>
        /// Gets or sets if parameters are fromModel
        /// </summary>
        public bool SelectedAllFromModelP
        {
            get { return mSelAllFromModelP; }
            set 
            { 
                // Same pattern as SelectedAllRandomP, applied to FromModel of the selected
                // parameters.
                SetProperty(ref mSelAllFromModelP, value);

                if (value)
                {
                    // Clearing the other mode fields directly avoids running their setters, which
                    // would rewrite the items' IsRandom and IsInitial.
                    mSelAllRandomP = false;
                    mSelAllInitialP = false;
                    for(int i=0; i<=mStochasticParameters.Count-1; i++)
                    {
                        if(mStochasticParameters[i].IsSelected)
                        { mStochasticParameters[i].FromModel = true; }
                    }
                }
                else
                {
                    for(int i=0; i<=mStochasticParameters.Count-1; i++)
                    {
                        if(mStochasticParameters[i].IsSelected)
                        { mStochasticParameters[i].FromModel = false; }
                    }
                }

                OnPropertyChanged(()=>SelectedAllInitialP);
                OnPropertyChanged(() => SelectedAllRandomP);
            }
        }
        /// <summary>
        /// Gets or sets if parameters are initial
        /// </summary>
        public bool SelectedAllInitialP
        {
            get { return mSelAllInitialP; }
            set 
            { 
                // Same pattern again for IsInitial of the selected parameters; setting false only
                // clears IsInitial and leaves the other two flags alone.
                SetProperty(ref mSelAllInitialP, value);

                if (value)
                {
                    mSelAllRandomP = false;
                    mSelAllFromModelP = false;
                    for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                    {
                        if (mStochasticParameters[i].IsSelected)
                        {
                            mStochasticParameters[i].IsInitial = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                    {
                        if (mStochasticParameters[i].IsSelected)
                        {
                            mStochasticParameters[i].IsInitial = false;
                        }
                    }
                }
                
                OnPropertyChanged(() => SelectedAllRandomP);
                OnPropertyChanged(() => SelectedAllFromModelP);
            }
        }
        /// <summary>
        /// Gets or sets the value of the select all for ic
        /// </summary>
        public bool SelectedAllIC
        {
            get { return mSelAllIC; }
            set 
            { 
                // Mirrors SelectedAllP on the initial-condition list: true selects each item,
                // false deselects each and clears only the random flag field.
                SetProperty(ref mSelAllIC, value);

                if (value)
                {
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        mStochasticIC[i].IsSelected = true;
                    }
                }
                else
                {
                    mSelAllRandomIC = false;
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        mStochasticIC[i].IsSelected = false;
                    }
                }

                // Raised because mSelAllRandomIC may have been cleared above without a
                // notification.
                OnPropertyChanged(() => SelectedAllRandomIC);
            }
        }
        /// <summary>
        /// Gets or sets if ic are random
        /// </summary>
        public bool SelectedAllRandomIC
        {
            get { return mSelAllRandomIC; }
            set 
            { 
                // Mirrors SelectedAllRandomP on the initial-condition list; only selected items
                // are marked or unmarked random.
                SetProperty(ref mSelAllRandomIC, value);

                if (value)
                {
                    mSelAllFromModelIC = false;
                    mSelAllInitialIC = false;
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        {
                            mStochasticIC[i].IsRandom = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        {
                            mStochasticIC[i].IsRandom = false;
                        }
                    }
                }

                OnPropertyChanged(() => SelectedAllInitialIC);
                OnPropertyChanged(() => SelectedAllFromModelIC);
            }
        }
        /// <summary>
        /// Gets or sets if ic are fromModel
        /// </summary>
        public bool SelectedAllFromModelIC
        {
            get { return mSelAllFromModelIC; }
            set 
            { 
                // Mirrors SelectedAllFromModelP on the initial-condition list.
                SetProperty(ref mSelAllFromModelIC, value);

                if (value)
                {
                    mSelAllRandomIC = false;
                    mSelAllInitialIC = false;
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        { mStochasticIC[i].FromModel = true; }
                    }
                }
                else
                {
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        { mStochasticIC[i].FromModel = false; }
                    }
                }

                OnPropertyChanged(() => SelectedAllInitialIC);
                OnPropertyChanged(() => SelectedAllRandomIC);
            }
        }
        /// <summary>
        /// Gets or sets if ic are initial
        /// </summary>
        public bool SelectedAllInitialIC
        {
            get { return mSelAllInitialIC; }
            set 
            { 
                // Mirrors SelectedAllInitialP on the initial-condition list.
                SetProperty(ref mSelAllInitialIC, value);

                if (value)
                {
                    mSelAllRandomIC = false;
                    mSelAllFromModelIC = false;
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        {
                            mStochasticIC[i].IsInitial = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                    {
                        if (mStochasticIC[i].IsSelected)
                        {
                            mStochasticIC[i].IsInitial = false;
                        }
                    }
                }

                OnPropertyChanged(() => SelectedAllRandomIC);
                OnPropertyChanged(() => SelectedAllFromModelIC);
            }
        }
        /// <summary>
        /// Gets or sets if the series will have one column per zones
        /// </summary>
        public bool ColumnPerZones
        {
            get { return this.mColumnPerZones; }
            set 
            { 
                // Plain bindable flag; InicializeConfiguration resets it to false each time a
                // model is given.
                SetProperty(ref mColumnPerZones, value);
            }
        }

        /// <summary>
        /// Gets or sets the seed of the random draws; 0 draws a different series on each run.
        /// </summary>
        public int Seed
        {
            get { return this.mSeed; }
            set { SetProperty(ref mSeed, value); }
        }

        /// <summary>
        /// Gets the dates of the results of the last run, the time axis of the statistics.
        /// </summary>
        public DateTime[] SavedTimes
        {
            get { return this.mSavedTimes; }
        }

        /// <summary>
        /// Gets whether a model has been given to this configuration.
        /// </summary>
        public bool Initialized
        {
            // True once a model has been stored, whether by constructor, RSmodel setter or
            // InitializeConfiguration; an active project is not required.
            get { return this.mRSModel != null; }
        }

        /// <summary>
        /// Occurs when the lists of parameters and initial conditions have been rebuilt.
        /// </summary>
        public event EventHandler StochasticParametersICsChanged;

        /// <summary>
        /// Gives the model to a configuration built without one, and initialises it from that model.
        /// </summary>
        public void InitializeConfiguration(RSModel rsModel)
        {
            // Public entry for configurations built with the parameterless constructor; stores the
            // model then runs the private initialisation.
            this.mRSModel = rsModel;
            InicializeConfiguration();
        }

        private void InicializeConfiguration()
        {
            // Solver settings are copied only with an active project; otherwise the fields keep
            // their previous values.
            if (this.mRSModel.ActiveProject != null)
            {
                // These go through the setters, so bindings are notified; the date and time-step
                // fields below are written directly and raise nothing here.
                this.SeriesSelections = RSmodel.ActiveProject.SeriesSelections;
                this.CurrentSeriesSelection = RSmodel.ActiveProject.CurrentSeriesSelection;
                this.mDateStart = mRSModel.ActiveProject.Solver.DateStart;
                this.mDateEnd = mRSModel.ActiveProject.Solver.DateEnd;
                this.mCustomDt = mRSModel.ActiveProject.Solver.CustomDt;
                this.mCustomDtSave = mRSModel.ActiveProject.Solver.CustomDtSave;
                this.mCurrentDtType = mRSModel.ActiveProject.Solver.CustomDtUnit;
                this.mCurrentDtSaveType = mRSModel.ActiveProject.Solver.CustomDtSaveUnit;
            }

            // Reset on every initialisation through the setter so any bound view is told.
            ColumnPerZones = false;

            if (this.mRSModel.ActiveProject != null)
            {
                // Any change to the project's object collection runs UpdateObjectsAndZones.
                mRSModel.ActiveProject.Model.Objects.CollectionChanged += UpdateObjectsAndZones;
            }

            // Zone changes are hooked even without an active project.
            mRSModel.ZoneChanged += UpdateObjectsAndZones;

            // One direct call so the object and zone lists are built at once rather than on the
            // first change; the arguments are ignored by the handler.
            UpdateObjectsAndZones(new object(), new EventArgs());
        }

        /// <summary>
        /// Reads the values back from the solver rather than trusting the value just written, so
        /// the cached fields and the four notifications always show what the solver actually holds.
        /// Without an active project the fields are kept.
        /// </summary>
        private void UpdateDTs()
        {
            if (this.RSmodel.ActiveProject != null)
            {
                this.mCustomDt = RSmodel.ActiveProject.Solver.CustomDt;
                this.mCustomDtSave = RSmodel.ActiveProject.Solver.CustomDtSave;
                this.mCurrentDtType = RSmodel.ActiveProject.Solver.CustomDtUnit;
                this.mCurrentDtSaveType = RSmodel.ActiveProject.Solver.CustomDtSaveUnit;
            }

            // Raised whether or not a project is active, so bindings reread the values and fall
            // back to 0 or the default unit.
            OnPropertyChanged(() => CustomDt);
            OnPropertyChanged(() => CustomDtSave);
            OnPropertyChanged(() => CurrentDtType);
            OnPropertyChanged(() => CurrentDtSaveType);
        }

        /// <summary>
        /// Reverse of UpdateDTs: pushes the cached unit and step values into the solver. The int
        /// cast drops any fraction, so a cached 2.9 is written as 2; nothing happens without an
        /// active project.
        /// </summary>
        public void UpdateRSModelDTs()
        {
            if (this.RSmodel.ActiveProject != null)
            {
                this.RSmodel.ActiveProject.Solver.CustomDtUnit = this.mCurrentDtType;
                this.RSmodel.ActiveProject.Solver.CustomDt = (int)this.mCustomDt;
                this.RSmodel.ActiveProject.Solver.CustomDtSaveUnit = this.mCurrentDtSaveType;
                this.RSmodel.ActiveProject.Solver.CustomDtSave = (int)this.mCustomDtSave;
            }
        }

        private void UpdateObjectsAndZones(object obj, EventArgs evArg)
        {
            // Dispatcher.Invoke is synchronous, so the thread raising the collection or zone
            // change waits until UpdateModelObjects has finished on the application's UI
            // dispatcher. It needs Application.Current to exist.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(UpdateModelObjects));
        }
    }
}
