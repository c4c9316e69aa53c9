/*
 * Runs the shared bookkeeping around a model calibration: subclasses supply the search itself
 * through Run, and this base class measures how good each trial parameter set is and keeps the
 * reports. PreProcess simulates the model as it stands, captures the observed and simulated
 * series, builds the objective function text and records the starting score. OFCalculation writes
 * one trial vector into the model, simulates, scores it and keeps the best result so far.
 * PostProcess either restores the starting parameters from a temporary export or reapplies the
 * best vector, then writes the final summary. That order matters because PreProcess sets up the
 * best-parameter array, the base process text and the temp file that the other two read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using CultureResources = RSMinerve.Base.RSApplication;
using Microsoft.Win32;
using RSMinerve.Base;
using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.RS.Tools.Calibration
{
    /// <summary>
    /// Derives from the Prism BindableBase so that the report strings and objective value can raise
    /// change notifications to bound views while a calibration runs.
    /// </summary>
    public abstract class CalibrationAlgorithm : BindableBase
    {
        #region Constructors
        /// <summary>
        /// Holds the objective value after each scored run. A single slot holding the marker
        /// -987654321 means no real value has been stored yet, and the ObjectiveFunction setter
        /// overwrites it instead of appending.
        /// </summary>
        private double[] mOFevolution = new double[1];
        /// <summary>
        /// Leaves the model, the parameter lists and the calibration dictionaries null, and does
        /// not seed the marker. With this constructor the array starts as a single 0, so the first
        /// objective value assigned is appended and the history gets two entries.
        /// </summary>
        protected CalibrationAlgorithm()
        {
            ConfigOrder = "0";
            ConfigName = "";
            AlgorithmName = "";
        }

        /// <summary>
        /// Creates the empty lists and dictionaries that PreProcess later replaces, and seeds the
        /// empty-history marker used by the ObjectiveFunction setter.
        /// </summary>
        protected CalibrationAlgorithm(RSModel rsmodel)
        {
            ConfigOrder = "0";
            ConfigName = "";
            AlgorithmName = "";

            this.RSModel = rsmodel;
            Parameters = new List<CalibrationAlgorithmParameter>();
            CalibrationDates = new Dictionary<Guid, List<DateTime>>();
            CalibrationObserved = new Dictionary<Guid, List<Single>>();
            CalibrationSimulated = new Dictionary<Guid, List<Single>>();

            mOFevolution[0] = -987654321;
        }
        #endregion

        private RSModel mRSModel;
        public RSModel RSModel
        {
            get { return mRSModel; }
            private set { mRSModel = value; }
        }
        private string mAlgorithmName;
        public string AlgorithmName { get { return mAlgorithmName; } set { mAlgorithmName = value; } }
        /// <summary>
        /// Implemented by each concrete algorithm. The arguments match the public properties below,
        /// which the shared routines in this class read.
        /// </summary>
        public abstract void Run(List<CalibrationParameter> calibrParameters, ref ObservableCollection<CalibrationParameter> allParameterss, List<string> parameterZones, List<HydroObject> calibrModels, List<Comparator> selectedComparator, double[] weightVect, string configName, string configOrder);
        public abstract void WriteXmlParameters(XmlWriter xmlWriter);
        public abstract void ReadXmlParameters(XmlDocument xmlDoc);
        /// <summary>
        /// Full parameter list shown to the user. PostProcess walks it in order and gives the next
        /// value of CurrentInterationParameters to each selected entry, so the selected entries
        /// must be in the same order as CalibrParameters.
        /// </summary>
        public ObservableCollection<CalibrationParameter> AllParameters { get; set; }
        public List<CalibrationAlgorithmParameter> Parameters { get; set; }
        /// <summary>
        /// Index i of CalibrParameters lines up with ParameterZones[i],
        /// CurrentInterationParameters[i] and the best-parameter array.
        /// </summary>
        public List<CalibrationParameter> CalibrParameters { get; set; }
        public List<HydroObject> CalibrModels { get; set; }
        public List<Comparator> SelectedComparator { get; set; }
        public List<string> ParameterZones { get; set; }
        /// <summary>
        /// Weights indexed by indicator position. The same weight applies to that position in every
        /// comparator, so it needs an entry for each indicator position that any comparator has.
        /// </summary>
        public double[] VectorWeight { get; set; }

        /// <summary>
        /// Counts scored runs. It is reset to 0 by PreProcess and raised by one each time
        /// OFCalculation completes without being stopped.
        /// </summary>
        private double mIteration;
        public double Iteration { get { return mIteration; } private set { mIteration = value; } }

        /// <summary>
        /// Cancellation flag read by OFCalculation before and after each simulation, and by
        /// PostProcess to choose the closing message.
        /// </summary>
        private bool mStop;
        public bool Stop { get { return mStop; } set { mStop = value; } }

        private string mStringProcess;
        public string StringProcess
        {
            get { return mStringProcess; }
            set { SetProperty(ref mStringProcess, value); }
        }

        private string mStringBeforeOpt;
        public string StringBeforeOpt
        {
            get { return mStringBeforeOpt; }
            set { SetProperty(ref mStringBeforeOpt, value); }
        }

        private string mStringBestSolution;
        public string StringBestSolution
        {
            get { return mStringBestSolution; }
            set { SetProperty(ref mStringBestSolution, value); }
        }

        private string mStringCurrentIteration;
        public string StringCurrentIteration
        {
            get { return mStringCurrentIteration; }
            set { SetProperty(ref mStringCurrentIteration, value); }
        }

        private string mStopCriteriaMessage;
        /// <summary>
        /// Appended to the process text only when PostProcess finishes without cancellation.
        /// </summary>
        public string StopCriteriaMessage { get { return mStopCriteriaMessage; } set { mStopCriteriaMessage = value; } }

        /// <summary>
        /// Fire-and-forget entry point that runs one simulation on a thread-pool thread. Because
        /// the method is async void, callers cannot await it.
        /// </summary>
        public async void Solve()
        {
            await StartSimulationAsync();
        }

        /// <summary>
        /// Runs the model simulation through Task.Run, so it is off the calling thread. Every
        /// simulation in this class goes through here.
        /// </summary>
        private Task StartSimulationAsync()
        {
            return Task.Run(() => this.RSModel.StartSimulation());
        }

        /// <summary>
        /// Accumulates the report of each iteration from OFCalculation. It is cleared in PreProcess
        /// and written under ALL ITERATIONS by WriteExportResults.
        /// </summary>
        private string mStringAllIterations;

        private double mObjectiveFunction;
        public double ObjectiveFunction
        {
            get { return mObjectiveFunction; }
            // Each assignment also records the value in the history array, so assigning the same
            // value twice adds two entries.
            set
            {
                mObjectiveFunction = value;
                // True only while the history is still the seeded single marker; the first real
                // value replaces the marker.
                if (mOFevolution.Length == 1 & mOFevolution[0] == -987654321)
                {
                    mOFevolution[0] = value;
                }
                else
                {
                    // Grows the array by one slot per value. For example, a history of [0.7, 0.9]
                    // becomes [0.7, 0.9, 1.1] when 1.1 is assigned.
                    Array.Resize(ref mOFevolution, mOFevolution.Length + 1);
                    mOFevolution[mOFevolution.Length - 1] = value;
                }
                EventHandler handler = CurrentOFChanged;
                // The event is raised only when the setter runs on a background thread.
                // Assignments made on a foreground thread update the property without raising
                // CurrentOFChanged.
                if ((handler != null) && Thread.CurrentThread.IsBackground) { handler(this, EventArgs.Empty); }
                OnPropertyChanged(() => ObjectiveFunction);
            }
        }

        /// <summary>
        /// Exposes the history array itself. Assigning a new array raises a change notification,
        /// and later ObjectiveFunction values are appended to that new array unless it is the
        /// single marker.
        /// </summary>
        public double[] OFevolution
        {
            get
            {
                return mOFevolution;
            }
            set
            {
                mOFevolution = value;
                OnPropertyChanged(() => OFevolution);
            }
        }

        private double mBestOF;
        /// <summary>
        /// Highest objective value seen. PreProcess seeds it with the starting score, and
        /// OFCalculation replaces it only when a run scores strictly higher.
        /// </summary>
        public double BestOF
        {
            get { return mBestOF; }
            set { mBestOF = value; }
        }

        private double mBestOFiter;
        /// <summary>
        /// Iteration number that produced BestOF; 0 means the parameters taken from the model.
        /// </summary>
        public double BestOFiter
        {
            get { return mBestOFiter; }
            set { mBestOFiter = value; }
        }

        /// <summary>
        /// Trial vector written into the model by OFCalculation, indexed like CalibrParameters and
        /// expressed in each parameter's custom unit. PostProcess overwrites it with the best
        /// vector.
        /// </summary>
        public double[] CurrentInterationParameters { get; set; }

        /// <summary>
        /// Empty when the order is "0"; otherwise, for example, name "A" with order "2" gives
        /// "Calibration: A (Order 2)". PreProcess raises its change notification.
        /// </summary>
        public string ConfigDescription
        {
            get
            {
                if (ConfigOrder.Equals("0")) { return ""; }
                else { return "Calibration: " + ConfigName + " (Order " + ConfigOrder + ")"; }
            }
        }

        private string mConfigName;
        public string ConfigName
        {
            get { return mConfigName; }
            set { mConfigName = value; }
        }

        private string mConfigOrder;
        public string ConfigOrder
        {
            get { return mConfigOrder; }
            set { mConfigOrder = value; }
        }

        /// <summary>
        /// Asks for a target file with the standard Windows save dialog, starting in the project
        /// file's folder and proposing the configuration name with a .txt extension.
        /// </summary>
        public void ExportSummaryResults()
        {
            SaveFileDialog sfd = new SaveFileDialog()
            {
                AddExtension = true,
                DefaultExt = ".txt",
                Filter = "Calibration Results (*.txt)|*.txt|All Files (*.*)|*.*",
                FilterIndex = 0,
                InitialDirectory = Path.GetDirectoryName(RSModel.ActiveProject.FileName),
                Title = "Export Summary Results",
                FileName = ConfigName + ".txt",
            };
            // ShowDialog returns a nullable bool, so comparing with true skips both a cancelled
            // and an undetermined result.
            if (sfd.ShowDialog() == true) { WriteExportResults(sfd.FileName); }
        }

        /// <summary>
        /// Writes the four report sections under fixed headings. The heading line leaves out the
        /// order when the order is "0".
        /// </summary>
        public void WriteExportResults(string file)
        {
            // Overwrites any existing file (append is false) and writes UTF-16 text through
            // UnicodeEncoding.
            using (StreamWriter wr = new StreamWriter(file, false, new UnicodeEncoding()))
            {
                if (!ConfigOrder.Equals("0"))
                { wr.WriteLine("Calibration: " + ConfigName + " (Order " + ConfigOrder + ")"); }
                else { wr.WriteLine("Calibration: " + ConfigName); }

                wr.WriteLine("PROCESS");
                wr.WriteLine("=======");
                wr.WriteLine(StringProcess);
                wr.WriteLine();
                wr.WriteLine("BEFORE OPTIMIZATION");
                wr.WriteLine("===================");
                wr.WriteLine(StringBeforeOpt);
                wr.WriteLine();
                wr.WriteLine("BEST SOLUTION");
                wr.WriteLine("=============");
                wr.WriteLine(StringBestSolution);
                wr.WriteLine();
                wr.WriteLine("ALL ITERATIONS");
                wr.WriteLine("=============");
                wr.WriteLine(mStringAllIterations);
                wr.WriteLine();
            };
        }

        /// <summary>
        /// Builds one tab-indented line per calibrated parameter with the value the model holds
        /// now. Zoned parameters read Value from the first matching object in that zone. Other
        /// parameters read CustomValue from the first object of that type, or report "Different
        /// Values" when the parameter is flagged NeverEnabledFromModel.
        /// </summary>
        private string WriteInitialParameters()
        {
            string LocationsStartModel = "";
            for (int i = 0; i <= CalibrParameters.Count - 1; i += 1)
            {
                UnitEnum mCustomUnit = CalibrParameters[i].CustomUnit;
                if (CalibrParameters[i].DifferentZones)
                {
                    HashSet<double> DiffParameters = new HashSet<double>();
                    bool SomethingDifferent = false;
                    // Compares the parameter across every object of the same type in the zone. It
                    // stops comparing once a second, distinct value is found.
                    for (int j = 0; j <= CalibrModels.Count - 1; j += 1)
                    {
                        if (SomethingDifferent == false)
                        {
                            if (CalibrParameters[i].Tipo == CalibrModels[j].Type & ParameterZones[i] == CalibrModels[j].Zone)
                            {
                                foreach (RSMinerve.RS.HydroObjects.Base.Parameter pp in CalibrModels[j].Parameters)
                                {
                                    if (pp.Name == CalibrParameters[i].Name)
                                    {
                                        // The first match seeds the set, and any later value not
                                        // in the set marks the zone as mixed. For example, values
                                        // 0.3, 0.3, 0.5 give "Different Values".
                                        if (DiffParameters.Count == 0)
                                        {
                                            DiffParameters.Add(pp.Value);
                                        }
                                        else
                                        {
                                            if (!DiffParameters.Contains(pp.Value))
                                            {
                                                SomethingDifferent = true;
                                            }
                                        }
                                        // Only the first parameter with that name on each object
                                        // is considered.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (SomethingDifferent)
                    {
                        LocationsStartModel += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = Different Values";
                        LocationsStartModel += "\n";
                    }
                    else
                    {
                        // DiffParameters.First() needs at least one matching object in the zone;
                        // with none the set is empty and First throws.
                        LocationsStartModel += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = " + RoundValue(mCustomUnit, Convert.ToDouble(DiffParameters.First()));
                        LocationsStartModel += "\n";
                    }
                }
                else
                {
                    if (CalibrParameters[i].NeverEnabledFromModel)
                    {
                        LocationsStartModel += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = Different Values";
                        LocationsStartModel += "\n";
                    }
                    else
                    {
                        // Takes the first object of that type only. Objects of the same type with
                        // other values are not compared here.
                        HydroObject firstHo = CalibrModels.FirstOrDefault(ho => ho.Type == CalibrParameters[i].Tipo);
                        if (firstHo != null)
                        {
                            Parameter pp = firstHo.Parameters.FirstOrDefault(prm => prm.Name == CalibrParameters[i].Name);
                            if (pp != null)
                            {
                                LocationsStartModel += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(mCustomUnit, Convert.ToDouble(pp.CustomValue));
                                LocationsStartModel += "\n";
                            }
                        }
                    }
                }
            }
            return LocationsStartModel;
        }

        /// <summary>
        /// Prepares a run and returns false when calibration cannot start. It clears all report
        /// text and series, saves the current parameters to a temp file, simulates once, checks
        /// indicators, captures series and computes the starting score. It must run before
        /// OFCalculation, which uses the best-parameter array allocated at its end.
        /// </summary>
        public async Task<bool> PreProcess()
        {
            // Refreshes ConfigDescription, which is computed and has no backing field to notify
            // through.
            OnPropertyChanged(() => ConfigDescription);
            StringProcess = "Start: " + DateTime.Now + "\nAlgorithm: " + AlgorithmName + "\n";
            StringBeforeOpt = "";
            StringBestSolution = "";
            StringCurrentIteration = "";
            mStringAllIterations = "";
            // New dictionaries are created so that the Add calls below start empty.
            CalibrationDates = new Dictionary<Guid, List<DateTime>>();
            CalibrationObserved = new Dictionary<Guid, List<Single>>();
            CalibrationSimulated = new Dictionary<Guid, List<Single>>();
            Iteration = 0;

            // Saves the model's parameters before anything changes them; PostProcess reloads this
            // file when no run beat the starting score.
            ExportParametersToTempFile();
            // A failed simulation stops preparation only when the model reports a fatal validity
            // error; any other exception is swallowed and the remaining steps run on whatever
            // results exist.
            try
            {
                await StartSimulationAsync();
            }
            catch
            {
                if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                {
                    string message = "";
                    message = "The model has fatal errors and can not be calibrated.\n";
                    StringProcess += message + "End: " + DateTime.Now + "\n";
                    return false;
                }
            }

            for (int i = 0; i <= SelectedComparator.Count - 1; i += 1)
            {
                for (int j = 0; j <= SelectedComparator[i].Indicators.Count - 1; j += 1)
                {
                    // The indicator is checked numerically for infinity, so the test does not
                    // depend on how its text is formatted.
                    if (double.IsInfinity(SelectedComparator[i].Indicators[j].Value))
                    {
                        string message = "";
                        message = "The value of some indicator is +/- Infinite and the optimization can not be release.\n";
                        StringProcess += message + "End: " + DateTime.Now + "\n";
                        return false;
                    }
                }
            }

            // Copies, for each comparator, the solver's saved times with Results[0] as observed
            // and Results[1] as simulated, taking as many values as there are saved times.
            for (int j = 0; j <= SelectedComparator.Count - 1; j += 1)
            {
                List<DateTime> savedTimesCalibration = new List<DateTime>();
                List<Single> valuesSimulatedCalibration = new List<Single>();
                List<Single> valuesObservedCalibration = new List<Single>();

                int nbsteps = RSModel.ActiveProject.Solver.SavedTimes.Count;
                for (int i = 0; i <= nbsteps - 1; i += 1)
                {
                    savedTimesCalibration.Add(RSModel.ActiveProject.Solver.SavedTimes.Values[i]);
                    valuesObservedCalibration.Add(SelectedComparator[j].Results[0].Values[i]);
                    valuesSimulatedCalibration.Add(SelectedComparator[j].Results[1].Values[i]);
                }
                // Keyed by comparator Guid; Dictionary.Add throws if two selected comparators
                // share a Guid.
                CalibrationDates.Add(SelectedComparator[j].Guid, savedTimesCalibration);
                CalibrationObserved.Add(SelectedComparator[j].Guid, valuesObservedCalibration);
                CalibrationSimulated.Add(SelectedComparator[j].Guid, valuesSimulatedCalibration);
            }

            ///Objective function and maximum value
            string ObjectiveFunctionDefinition;
            ObjectiveFunctionDefinition = "";
            ObjectiveFunctionDefinition += "-----------------------------------------\n";
            ObjectiveFunctionDefinition += "Objective Function (OF) to maximize:\n";
            ObjectiveFunctionDefinition += "OF = ";
            // Maximum reachable score per comparator, using the first comparator's indicators.
            // Each term is weight times the indicator's ObjectiveValue, so an indicator with
            // ObjectiveValue 0 adds nothing.
            double ofmax = 0;
            bool SecondParameter = false;
            // With several comparators the text is wrapped in Σ[...] to show the sum over
            // comparators.
            if (SelectedComparator.Count > 1) { ObjectiveFunctionDefinition += "Σ" + "["; }
            for (int i = 0; i <= SelectedComparator[0].Indicators.Count - 1; i += 1)
            {
                if (VectorWeight[i] != 0)
                {
                    ofmax += VectorWeight[i] * SelectedComparator[0].Indicators[i].ObjectiveValue;
                    // ObjectiveValue 1 marks an indicator to maximize, added as weight*name; 0
                    // marks one whose weighted absolute value is subtracted. Zero weights leave
                    // the indicator out.
                    if (SelectedComparator[0].Indicators[i].ObjectiveValue == 1)
                    {
                        if (SecondParameter) { ObjectiveFunctionDefinition += " + "; }
                        else { SecondParameter = true; }
                        ObjectiveFunctionDefinition += VectorWeight[i] + "*" + SelectedComparator[0].Indicators[i].Name;
                    }
                    else if (SelectedComparator[0].Indicators[i].ObjectiveValue == 0)
                    {
                        if (SecondParameter) { ObjectiveFunctionDefinition += " - "; }
                        else { SecondParameter = true; }
                        ObjectiveFunctionDefinition += "ABS(" + VectorWeight[i] + "*" + SelectedComparator[0].Indicators[i].Name + ")";
                    }
                }
            }
            if (SelectedComparator.Count > 1) { ObjectiveFunctionDefinition += "]"; }
            // With weights [1, 0.5], ObjectiveValues [1, 0] and two comparators, ofmax is 1*1 +
            // 0.5*0 = 1, and the text reads OF = Σ[1*A - ABS(0.5*B)] with maximum 2.
            ObjectiveFunctionDefinition += "\n" + "Maximum possible OF value = " + (ofmax * SelectedComparator.Count) + "\n";
            StringProcess += ObjectiveFunctionDefinition;

            ///Parameters and indicators for the initial (before optimization) values
            string LocationsStartModelLocations;
            LocationsStartModelLocations = "";
            LocationsStartModelLocations += "Iteration 0 (before optimization) with parameters from model" + "\n";
            LocationsStartModelLocations += "Initial parameters:" + "\n";
            LocationsStartModelLocations += WriteInitialParameters();


            string LocationsIndicator = "";


            // With a single comparator the heading carries no number; with several, each block is
            // numbered from 1.
            if (SelectedComparator.Count == 1)
            {
                LocationsIndicator += "Initial indicators values for selected comparator: " + SelectedComparator[0].FullName + "\n";
                foreach (Indicator indic in SelectedComparator[0].Indicators)
                {
                    LocationsIndicator += "\t" + indic.Name + " = " + indic.Value + "\n";
                }
            }
            else
            {
                for (int j = 0; j <= SelectedComparator.Count - 1; j++)
                {
                    LocationsIndicator += "Initial indicators values for selected Comparator " + (j + 1) + ": " + SelectedComparator[j].FullName + "\n";
                    foreach (Indicator indic in SelectedComparator[j].Indicators)
                    {
                        LocationsIndicator += "\t" + indic.Name + " = " + indic.Value + "\n";
                    }
                }
            }


            LocationsStartModelLocations += LocationsIndicator;

            LocationsStartModelLocations += "Initial OF value = \t";
            // Same scoring rule as OFCalculation, applied to the indicators from the simulation
            // just run. With weights [1, 0.5], ObjectiveValues [1, 0], A = 0.8 and B = -0.2, the
            // score is 0.8 - |0.5 * -0.2| = 0.7.
            initialOFvalue = 0;
            for (int j = 0; j <= SelectedComparator.Count - 1; j++)
            {
                for (int i = 0; i <= SelectedComparator[j].Indicators.Count - 1; i += 1)
                {
                    if (VectorWeight[i] != 0)
                    {
                        if (SelectedComparator[j].Indicators[i].ObjectiveValue == 1)
                        {
                            initialOFvalue += VectorWeight[i] * SelectedComparator[j].Indicators[i].Value;
                        }
                        else if (SelectedComparator[j].Indicators[i].ObjectiveValue == 0)
                        {
                            initialOFvalue -= Math.Abs(VectorWeight[i] * SelectedComparator[j].Indicators[i].Value);
                        }
                    }
                }
            }
            LocationsStartModelLocations += initialOFvalue + "\n";

            // Keeps the header text without iteration details. OFCalculation rebuilds
            // StringProcess from it on each run, so the text does not keep growing.
            baseStringProcess = StringProcess;
            stringProcessF = StringProcess;
            StringBeforeOpt = LocationsStartModelLocations;
            // Stores the starting score as the first entry of the objective history.
            ObjectiveFunction = initialOFvalue;
            // Seeds the best score with the starting score, so a trial must beat the model's own
            // parameters to be recorded.
            BestOF = initialOFvalue;
            BestOFiter = 0;
            bestParametersIndicators = "(from iteration 0 with parameters from model)\n";
            StringBestSolution = "Best OF value = " + BestOF + "\n" + bestParametersIndicators;

            // Parameters that are neither selected nor taken from the model are set to their
            // InitialValue on every calibration object with the same type and name, so they stay
            // fixed during the search.
            for (int i = 0; i <= AllParameters.Count - 1; i += 1)
            {
                if (!AllParameters[i].IsSelected && !AllParameters[i].FromModel)
                {
                    foreach (HydroObject ho in CalibrModels)
                    {
                        foreach (RSMinerve.RS.HydroObjects.Base.Parameter pp in ho.Parameters)
                        {
                            if (ho.Type == AllParameters[i].Tipo & pp.Name == AllParameters[i].Name)
                            {
                                // "-" means no initial value was given, and the model value is
                                // kept.
                                if (AllParameters[i].InitialValue != "-")
                                {
                                    // The text is parsed with the current culture and written to
                                    // Value directly, with no unit conversion.
                                    pp.Value = Convert.ToDouble(AllParameters[i].InitialValue);
                                }
                            }
                        }
                    }
                }
            }

            // Sized to the calibrated parameter count. It stays all zero until a run beats the
            // starting score.
            mBestParameters = new double[CalibrParameters.Count];
            return true;
        }
        public abstract string ParameterValidation();

        private double[] mBestParameters;

        /// <summary>
        /// Process text as it was at the end of PreProcess, reused as the prefix of every later
        /// process text.
        /// </summary>
        private string baseStringProcess;

        /// <summary>
        /// Starting score. PostProcess compares it with BestOF to tell whether any trial improved
        /// on the model.
        /// </summary>
        private double initialOFvalue;

        /// <summary>
        /// Summary of the process, with iteration count and best score, kept apart from
        /// StringProcess, which shows only the current iteration. PostProcess builds its final text
        /// from this one.
        /// </summary>
        private string stringProcessF = "";

        /// <summary>
        /// Text block for the best solution: the parameters and indicators of the best run so far.
        /// </summary>
        private string bestParametersIndicators = "";

        /// <summary>
        /// Scores CurrentInterationParameters. It writes each value into every matching model
        /// parameter, simulates, sums the weighted indicators over all comparators, updates the
        /// best record and report text, and returns the score. It returns 0 without counting an
        /// iteration if Stop is set before or after the simulation.
        /// </summary>
        public async Task<double> OFCalculation()
        {
            int i;
            foreach (HydroObject ho in CalibrModels)
            {
                foreach (Parameter pp in ho.Parameters)
                {
                    for (i = 0; i <= CalibrParameters.Count - 1; i += 1)
                    {
                        // A parameter matches on object type and name. Every CalibrParameters
                        // entry is checked, so several entries can write the same model parameter,
                        // and the last one to match wins.
                        if (ho.Type == CalibrParameters[i].Tipo & pp.Name == CalibrParameters[i].Name)
                        {
                            UnitEnum formU = pp.CustomUnit;
                            UnitEnum toU = pp.Unit;
                            if (CalibrParameters[i].DifferentZones)
                            {
                                if (ho.Zone == ParameterZones[i])
                                {
                                    // Zoned entries write only to objects in their own zone. The
                                    // value is rounded in its custom unit and then converted to
                                    // the unit the model stores.
                                    pp.Value = Units.Instance.Convert(RoundValue(formU, CurrentInterationParameters[i]), formU, toU);
                                }
                            }
                            else
                            {
                                pp.Value = Units.Instance.Convert(RoundValue(formU, CurrentInterationParameters[i]), formU, toU);
                            }
                        }
                    }
                }
            }

            // Checking Stop before the simulation avoids a full simulation run after cancellation;
            // the model keeps the values just written.
            if (this.Stop) { return 0; }
            await StartSimulationAsync();

            if (this.Stop) { return 0; }

            // With several comparators the score adds each comparator's weighted terms, so the
            // maximum score scales with the comparator count.
            double ofeval = 0;
            for (int j = 0; j <= SelectedComparator.Count - 1; j += 1)
            {
                for (i = 0; i <= SelectedComparator[j].Indicators.Count - 1; i += 1)
                {
                    if (VectorWeight[i] != 0)
                    {
                        if (SelectedComparator[j].Indicators[i].ObjectiveValue == 1)
                        {
                            ofeval += VectorWeight[i] * SelectedComparator[j].Indicators[i].Value;
                        }
                        else if (SelectedComparator[j].Indicators[i].ObjectiveValue == 0)
                        {
                            ofeval -= Math.Abs(VectorWeight[i] * SelectedComparator[j].Indicators[i].Value);
                        }
                    }
                }
            }

            //Updates the Iteration and keep the best solution
            Iteration += 1;
            // Strictly greater, so a tie keeps the earlier best iteration.
            if (ofeval > BestOF)
            {
                BestOF = ofeval;
                BestOFiter = Iteration;
                // Copies values one by one, so later changes to CurrentInterationParameters do not
                // change the stored best vector.
                for (i = 0; i < CalibrParameters.Count; i++)
                {
                    mBestParameters[i] = CurrentInterationParameters[i];
                }
                bestParametersIndicators = "Best parameters:" + "\n";
                for (i = 0; i <= CalibrParameters.Count - 1; i += 1)
                {
                    UnitEnum mCustomUnit = CalibrParameters[i].CustomUnit;
                    if (CalibrParameters[i].DifferentZones)
                    {
                        bestParametersIndicators += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                    }
                    else
                    {
                        bestParametersIndicators += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                    }
                }
                if (SelectedComparator.Count == 1)
                {
                    bestParametersIndicators += "Best indicators values for selected comparator: " + SelectedComparator[0].FullName;
                    for (i = 0; i <= SelectedComparator[0].Indicators.Count - 1; i += 1)
                    {
                        bestParametersIndicators += "\n" + "\t" + SelectedComparator[0].Indicators[i].Name + " = " + SelectedComparator[0].Indicators[i].Value;
                    }

                }
                else
                {
                    for (int j = 0; j <= SelectedComparator.Count - 1; j++)
                    {
                        bestParametersIndicators += "Best indicators values for selected comparator " + (j + 1) + ": " + SelectedComparator[j].FullName;
                        for (i = 0; i <= SelectedComparator[j].Indicators.Count - 1; i += 1)
                        {
                            bestParametersIndicators += "\n" + "\t" + SelectedComparator[j].Indicators[i].Name + " = " + SelectedComparator[j].Indicators[i].Value;
                        }
                        bestParametersIndicators += "\n";
                    }
                }


                StringBestSolution = "Best OF value = " + BestOF + "\n" + bestParametersIndicators;

                // Replaces the simulated series for each comparator with this run's values;
                // observed series and dates stay as PreProcess captured them.
                for (i = 0; i <= SelectedComparator.Count - 1; i++)
                {
                    List<Single> valuesSimulatedCalibration = new List<Single>();
                    int nbsteps = RSModel.ActiveProject.Solver.SavedTimes.Count;
                    for (int j = 0; j <= nbsteps - 1; j += 1)
                    {
                        valuesSimulatedCalibration.Add(SelectedComparator[i].Results[1].Values[j]);
                    }
                    CalibrationSimulated[SelectedComparator[i].Guid] = valuesSimulatedCalibration;
                }
            }

            //Store the calibration process
            stringProcessF = baseStringProcess + "-----------------------------------------\nIterations: " + Iteration + "\n\nBest OF value = " + BestOF + "\n";
            // Shows only the current iteration number after the fixed header.
            StringProcess = baseStringProcess + "-----------------------------------------\nIteration " + (Iteration) + "\n";


            string LocationsConstCurrentValues;
            LocationsConstCurrentValues = "Current parameters:" + "\n";

            for (i = 0; i <= CalibrParameters.Count - 1; i += 1)
            {
                UnitEnum mCustomUnit = CalibrParameters[i].CustomUnit;
                if (CalibrParameters[i].DifferentZones)
                {
                    LocationsConstCurrentValues += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                }
                else
                {
                    LocationsConstCurrentValues += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                }
            }

            string LocationsConstListInd;
            LocationsConstListInd = "";

            if (SelectedComparator.Count == 1)
            {
                LocationsConstListInd += "Current indicators values for selected comparator: " + SelectedComparator[0].FullName;
                for (i = 0; i <= SelectedComparator[0].Indicators.Count - 1; i += 1)
                {
                    LocationsConstListInd += "\n" + "\t" + SelectedComparator[0].Indicators[i].Name + " = " + SelectedComparator[0].Indicators[i].Value;
                }
                LocationsConstListInd += "\n";
            }
            else
            {
                for (int j = 0; j <= SelectedComparator.Count - 1; j++)
                {
                    LocationsConstListInd += "Current indicators values for selected comparator " + (j + 1) + ": " + SelectedComparator[j].FullName;
                    for (i = 0; i <= SelectedComparator[j].Indicators.Count - 1; i += 1)
                    {
                        LocationsConstListInd += "\n" + "\t" + SelectedComparator[j].Indicators[i].Name + " = " + SelectedComparator[j].Indicators[i].Value;
                    }
                    LocationsConstListInd += "\n";
                }
            }

            // The per-iteration report also goes into the accumulated text, which is written under
            // ALL ITERATIONS in the export.
            StringCurrentIteration = "Iteration " + Iteration + "\n" + LocationsConstCurrentValues + LocationsConstListInd + "Current OF value = " + ofeval + "\n";
            mStringAllIterations += StringCurrentIteration;
            // Records the score in the history and may raise CurrentOFChanged, depending on the
            // thread running it.
            ObjectiveFunction = ofeval;
            return ofeval;
        }

        /// <summary>
        /// Path.GetTempFileName creates a new empty file with a unique name, and the model's
        /// parameters are then exported into it. The path is kept for PostProcess.
        /// </summary>
        public void ExportParametersToTempFile()
        {
             sTempFile = Path.GetTempFileName();
            this.RSModel.ExportParameters(RSModel.ActiveProject.Model, sTempFile);
        }

        public void ImportParametersFromTempFile(string filename)
        {
            this.RSModel.ImportParameters(RSModel.ActiveProject.Model, filename);
        }

        private string sTempFile;

        /// <summary>
        /// Leaves the model holding the best parameters found and writes the closing text. If
        /// nothing beat the starting score, it reloads the exported parameters and simulates again.
        /// Otherwise it reapplies the best vector when the last run is not the best one, and copies
        /// the values into AllParameters.
        /// </summary>
        public async Task<bool> PostProcess()
        {
            // Both branches start from the summary text, not from the current-iteration text.
            if (Stop)
            {
                StringProcess = stringProcessF + "-----------------------------------------\nThe user canceled the process.";
                StringProcess = StringProcess + "\n" + "The best parameters stored by the algorithm have been inserted in the model.\nPlease, save the model or export the parameters if you want to keep the optimization parameters.";
            }
            else
            {
                StringProcess = stringProcessF + "-----------------------------------------\nOptimization achieved.";
                StringProcess = StringProcess + "\n" + StopCriteriaMessage;
                StringProcess = StringProcess + "\n" + "The parameters have been inserted in the model.\nPlease, save the model or export the parameters if you want to keep the optimization parameters.";
            }

            StringProcess += "\n" + "-----------------------------------------" + "\n";
            StringProcess += "End: " + DateTime.Now + "\n";



            string ConstParametersSelected;
            ConstParametersSelected = "";
            ConstParametersSelected += "Best parameters:" + "\n";

            // Exact equality means no trial improved on the starting score, since BestOF changes
            // only on a strictly higher result.
            if (BestOF == initialOFvalue)
            {
                ConstParametersSelected += "(from iteration 0 with parameters from model)" + "\n";
                // Reloads the parameters saved by PreProcess, which also undoes any fixed initial
                // values applied there. The simulation that follows makes the indicators match
                // those parameters.
                ImportParametersFromTempFile(sTempFile);
                await StartSimulationAsync();
                ConstParametersSelected += WriteInitialParameters();
            }
            else
            {
                // Scores the indicators left by the last simulation. If they equal BestOF, the
                // model already holds the best parameters and no further simulation is needed.
                double ofeval = 0;
                for (int i = 0; i <= SelectedComparator.Count - 1; i += 1)
                {
                    for (int j = 0; j <= SelectedComparator[i].Indicators.Count - 1; j += 1)
                    {
                        if (VectorWeight[j] != 0)
                        {
                            if (SelectedComparator[i].Indicators[j].ObjectiveValue == 1)
                            {
                                ofeval += VectorWeight[j] * SelectedComparator[i].Indicators[j].Value;
                            }
                            else if (SelectedComparator[i].Indicators[j].ObjectiveValue == 0)
                            {
                                ofeval -= Math.Abs(VectorWeight[j] * SelectedComparator[i].Indicators[j].Value);
                            }
                        }
                    }
                }
                if (BestOF != ofeval)
                {
                    // Copies the best vector into the trial vector, so the report and ValueModel
                    // updates below read the best values.
                    for (int i = 0; i < CalibrParameters.Count; i++)
                    {
                        CurrentInterationParameters[i] = mBestParameters[i];
                    };
                    foreach (HydroObject p in CalibrModels)
                    {
                        foreach (RSMinerve.RS.HydroObjects.Base.Parameter pp in p.Parameters)
                        {
                            for (int i = 0; i <= CalibrParameters.Count - 1; i += 1)
                            {
                                if (p.Type == CalibrParameters[i].Tipo & pp.Name == CalibrParameters[i].Name)
                                {
                                    UnitEnum formU = pp.CustomUnit;
                                    UnitEnum toU = pp.Unit;
                                    if (CalibrParameters[i].DifferentZones)
                                    {
                                        if (p.Zone == ParameterZones[i])
                                        {
                                            // Writes the parameters the same way OFCalculation
                                            // does, including the zone filter, rounding and unit
                                            // conversion.
                                            pp.Value = Units.Instance.Convert(RoundValue(formU, CurrentInterationParameters[i]), formU, toU);
                                        }
                                    }
                                    else
                                    {
                                        pp.Value = Units.Instance.Convert(RoundValue(formU, CurrentInterationParameters[i]), formU, toU);
                                    }
                                }
                            }
                        }
                    }
                    await StartSimulationAsync();
                }
                // Counts only selected entries, so the nth selected parameter receives
                // CurrentInterationParameters[n].
                int ido = 0;
                for (int i = 0; i <= AllParameters.Count - 1; i += 1)
                {
                    UnitEnum mCustomUnit = AllParameters[i].CustomUnit;
                    if (AllParameters[i].IsSelected)
                    {
                        AllParameters[i].ValueModel = RoundValue(mCustomUnit, CurrentInterationParameters[ido]);
                        ido += 1;
                    }
                }



                for (int i = 0; i <= CalibrParameters.Count - 1; i += 1)
                {
                    UnitEnum mCustomUnit = CalibrParameters[i].CustomUnit;
                    if (CalibrParameters[i].DifferentZones)
                    {
                        // Zoned lines here give the zone without the "Zone" label used in the
                        // other reports.
                        ConstParametersSelected += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - " + ParameterZones[i] + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                    }
                    else
                    {
                        ConstParametersSelected += "\t" + Enum.GetName(typeof(RSMinerve.RS.HydroObjects.Base.ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(mCustomUnit, CurrentInterationParameters[i]) + "\n";
                    }
                }
            }


            // The indicator values come from the last simulation, which at this point used either
            // the restored or the best parameters.
            if (SelectedComparator.Count == 1)
            {
                ConstParametersSelected += "Best indicators values for selected comparator: " + SelectedComparator[0].FullName;
                for (int i = 0; i <= SelectedComparator[0].Indicators.Count - 1; i += 1)
                {
                    ConstParametersSelected += "\n" + "\t" + SelectedComparator[0].Indicators[i].Name + " = " + SelectedComparator[0].Indicators[i].Value;
                }

                ConstParametersSelected += "\n";
            }
            else
            {
                for (int j = 0; j <= SelectedComparator.Count - 1; j++)
                {
                    ConstParametersSelected += "Best indicators values for selected comparator " + (j + 1) + ": " + SelectedComparator[j].FullName;
                    for (int i = 0; i <= SelectedComparator[j].Indicators.Count - 1; i += 1)
                    {
                        ConstParametersSelected += "\n" + "\t" + SelectedComparator[j].Indicators[i].Name + " = " + SelectedComparator[j].Indicators[i].Value;
                    }
                    ConstParametersSelected += "\n";
                }
            }

            // Closes the block with the best score, whichever branch ran.
            ConstParametersSelected += "Best OF value = " + BestOF + "\n";
            StringBestSolution = ConstParametersSelected;

            return true;
        }


        private IDictionary<Guid, List<DateTime>> mCalibrationDates;
        /// <summary>
        /// Series keyed by comparator Guid. The field is typed as IDictionary but is only assigned
        /// through this setter, so the cast in the getter gets back a Dictionary.
        /// </summary>
        public Dictionary<Guid, List<DateTime>> CalibrationDates
        {
            get { return (Dictionary<Guid, List<DateTime>>)mCalibrationDates; }
            set { mCalibrationDates = value; }
        }

        private IDictionary<Guid, List<Single>> mCalibrationObserved;
        public Dictionary<Guid, List<Single>> CalibrationObserved
        {
            get { return (Dictionary<Guid, List<Single>>)mCalibrationObserved; }
            set { mCalibrationObserved = value; }
        }

        private IDictionary<Guid, List<Single>> mCalibrationSimulated;
        public Dictionary<Guid, List<Single>> CalibrationSimulated
        {
            get { return (Dictionary<Guid, List<Single>>)mCalibrationSimulated; }
            set { mCalibrationSimulated = value; }
        }

        /// <summary>
        /// Rounds a parameter value to a number of decimals chosen by its custom unit: 15 for
        /// CubicMetersPerSecond, 10 for CubicMetersPerSecondPerKm2 and 7 otherwise. For example,
        /// 0.123456789 in an unlisted unit becomes 0.1234568.
        /// </summary>
        private double RoundValue(UnitEnum mCustomUnit, double value)
        {
            if (mCustomUnit == UnitEnum.CubicMetersPerSecond)
            {
                // Math.Round with a digit count uses banker's rounding, so a value exactly halfway
                // rounds to the even last digit.
                value = Math.Round(value, 15);
            }
            else if (mCustomUnit == UnitEnum.CubicMetersPerSecondPerKm2)
            {
                value = Math.Round(value, 10);
            }
            else if (mCustomUnit == UnitEnum.CubicMetersPerSecondPerKm2)
            {
                value = Math.Round(value, 7);
            }
            else if (mCustomUnit == UnitEnum.m3_s_km_K)
            {
                value = Math.Round(value, 7);
            }
            else
            {
                value = Math.Round(value, 7);
            }
            return value;
        }

        /// <summary>
        /// Raised by the ObjectiveFunction setter when it runs on a background thread.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);
        public event EventHandler CurrentOFChanged;
    }
}
