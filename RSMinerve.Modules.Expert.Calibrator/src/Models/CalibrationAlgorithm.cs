/*
 * Runs the shared steps of calibrating an RS model. PreProcess saves the model's parameters to a
 * temp file, runs a baseline simulation, checks the indicators and records the initial objective
 * function. OFCalculation writes the values in CurrentInterationParameters into the matching hydro
 * object parameters, simulates, scores the comparators' indicators and keeps the best set.
 * PostProcess puts either the saved or the best parameters back into the model and writes the
 * final reports. PreProcess must run before OFCalculation, because it allocates the best-parameter
 * array and freezes the process header. Progress is exposed through bindable report strings, the
 * OFevolution history and the CurrentOFChanged event, and ExportSummaryResults saves the reports
 * to a text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS;
using System.IO;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Text;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    /// <summary>
    /// Abstract base class for all calibration algorithms
    /// </summary>
    public abstract class CalibrationAlgorithm : BindableBase
    {
        // Model variables

        private RSModel mRSModel;
        /// <summary>
        /// Every parameter row offered for calibration. PreProcess resets the unselected rows that
        /// do not come from the model, and PostProcess writes the calibrated values back into the
        /// selected rows.
        /// </summary>
        private ObservableCollection<CalibrationParameter> mAllParameters;
        /// <summary>
        /// Index i here lines up with mParameterZones[i], mCurrentIterationParameters[i] and
        /// mBestParameters[i]. PostProcess also expects this order to follow the order of the
        /// selected rows in AllParameters.
        /// </summary>
        private List<CalibrationParameter> mCalibrParameters; // Subset of AllParameters where IsSelected = True
        /// <summary>
        /// Only objects in this list receive parameter values in PreProcess, OFCalculation and
        /// PostProcess. An object is matched to a calibration entry by its Type and the parameter
        /// Name.
        /// </summary>
        private List<HydroObject> mCalibrModels; // Subset of all Hydroobjects with selected parameters
        private List<Comparator> mSelectedComparator;
        /// <summary>
        /// Zone for each entry of mCalibrParameters, read only when that entry has DifferentZones
        /// set.
        /// </summary>
        private List<string> mParameterZones;
        /// <summary>
        /// Weight per indicator position: weight j applies to indicator j of every comparator, and
        /// a weight of 0 drops that indicator from the objective function and from the formula
        /// text.
        /// </summary>
        private double[] mVectorWeights;
        /// <summary>
        /// Read by OFCalculation before and after each simulation, and by PostProcess to choose the
        /// cancellation wording of the final report.
        /// </summary>
        private bool mStop;
        private string mStringProcess; // String storing all process information: model start time, algorithm, indicators before and after optimization (Displayed in Process windows), model end time
        private string mStringBeforeOpt; // String with indicators values before optimization
        private string mStringBestSolution; // String with best model indicators and coeffs when process finishes, or if it is manually interrupted
        private string mStringCurrentIteration; // String with the results with the current iteration
        /// <summary>
        /// Grows by one StringCurrentIteration block per scored OFCalculation call and is cleared
        /// by PreProcess; only WriteExportResults outputs it.
        /// </summary>
        private string mStringAllIterations; // String with the results of all iterations
        private string mSCEstopcriteriaString; // String to display the stop criteria of the SCE method
        private double mObjectiveFunction; // Value of the objective function after simulation with the latest set of model parameters
        /// <summary>
        /// History of objective function values. Its single slot starts with a marker value that
        /// the ObjectiveFunction setter replaces on the first assignment.
        /// </summary>
        private double[] mOFevolution = new double[1];
        /// <summary>
        /// Highest score seen since PreProcess set it to the baseline; OFCalculation replaces it
        /// only with a strictly larger sum.
        /// </summary>
        private double mBestOF;
        private double[] mCurrentIterationParameters; // Current set of model parameters
        /// <summary>
        /// Element-by-element copy of mCurrentIterationParameters, taken whenever OFCalculation
        /// finds a new best. It is allocated by PreProcess.
        /// </summary>
        private double[] mBestParameters; // Best set of model parameters
        private List<CalibrationAlgorithmParameter> mParameters;

        /// <summary>
        /// Raised from the ObjectiveFunction setter through OnCurrentOFChanged, which fires it only
        /// on background threads.
        /// </summary>
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CurrentOFChanged;
        /// <summary>
        /// Has the same signature as NotifyCollectionChangedEventHandler; the event above is
        /// declared with the framework type.
        /// </summary>
        public delegate void CollectionChangedEventHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);


        // Constructor

        /// <summary>
        /// Constructor of the calibration algorithm
        /// </summary>
        public CalibrationAlgorithm() { }

        /// <summary>
        /// Constructor of the calibration algorithm
        /// </summary>
        /// <param name="rsmodel">The RS model being used</param>
        public CalibrationAlgorithm(RSModel rsmodel)
        {
            // The parameterless constructor sets none of these fields, so RSModel and Parameters
            // stay null when that constructor is used.
            mRSModel = rsmodel;
            mParameters = new List<CalibrationAlgorithmParameter>();
            // Marks the history as holding no real value until the first objective function value
            // arrives.
            mOFevolution[0] = -987654321;
        }

        // Getters and setters

        /// <summary>
        /// Getter of the RSModel being used
        /// </summary>
        public RSModel RSModel
        {
            get { return mRSModel; }
        }

        private string mAlgorithmName = "";
        /// <summary>
        /// Getter and setter of AlgorithmName variable
        /// </summary>
        public string AlgorithmName
        {
            get { return mAlgorithmName; }
            set { mAlgorithmName = value; }
        }

        /// <summary>
        /// Getter and setter of mAllParameters variable
        /// </summary>
        public ObservableCollection<CalibrationParameter> AllParameters
        {
            get { return mAllParameters; }
            set { mAllParameters = value; }
        }

        /// <summary>
        /// Getter and setter of Parameters variable (algorithm specific parameters)
        /// </summary>
        public List<CalibrationAlgorithmParameter> Parameters
        {
            get { return mParameters; }
            set { mParameters = value; }
        }

        /// <summary>
        /// Getter and setter of mCalibrParameters variable
        /// </summary>
        public List<CalibrationParameter> CalibrParameters
        {
            get { return mCalibrParameters; }
            set { mCalibrParameters = value; }
        }

        /// <summary>
        /// Getter and setter of mCalibrModels variable
        /// </summary>
        public List<HydroObject> CalibrModels
        {
            get { return mCalibrModels; }
            set { mCalibrModels = value; }
        }

        /// <summary>
        /// Getter and setter of mSelectedComparator variable
        /// </summary>
        public List<Comparator> SelectedComparator
        {
            get { return mSelectedComparator; }
            set { mSelectedComparator = value; }
        }

        /// <summary>
        /// Getter and setter of mParameterZones variable
        /// </summary>
        public List<String> ParameterZones
        {
            get { return mParameterZones; }
            set { mParameterZones = value; }
        }

        /// <summary>
        /// Getter and setter of mVectorWeight variable
        /// </summary>
        public double[] VectorWeight
        {
            get { return mVectorWeights; }
            set { mVectorWeights = value; }
        }

        /// <summary>
        /// Counts scored OFCalculation calls. Calls that return early because of Stop are not
        /// counted, and PreProcess resets the count to 0.
        /// </summary>
        private double iterationNumber = 0;
        /// <summary>
        /// Getter of the iteration number
        /// </summary>
        public double Iteration
        {
            get { return iterationNumber; }
        }

        /// <summary>
        /// Getter and setter of mStop variable
        /// </summary>
        public Boolean Stop
        {
            get { return mStop; }
            set { mStop = value; }
        }

        /// <summary>
        /// Getter and setter of mStringProcess variable
        /// </summary>
        public string StringProcess
        {
            get { return mStringProcess; }
            // Prism's SetProperty stores the value and raises PropertyChanged only when it differs
            // from the current text.
            set { SetProperty(ref mStringProcess, value); }
        }

        /// <summary>
        /// Getter and setter of mStringBeforeOpt variable
        /// </summary>
        public string StringBeforeOpt
        {
            get { return mStringBeforeOpt; }
            set { SetProperty(ref mStringBeforeOpt, value); }
        }

        /// <summary>
        /// Getter and setter of mStringBestSolution variable
        /// </summary>
        public string StringBestSolution
        {
            get { return mStringBestSolution; }
            set { SetProperty(ref mStringBestSolution, value); }
        }

        /// <summary>
        /// Getter and setter of mStringCurrentIteration variable
        /// </summary>
        public string StringCurrentIteration
        {
            get { return mStringCurrentIteration; }
            set { SetProperty(ref mStringCurrentIteration, value); }
        }

        /// <summary>
        /// Getter and setter of mSCEstopcriteriaString variable
        /// </summary>
        public string SCEstopcriteriaString
        {
            get { return mSCEstopcriteriaString; }
            set { SetProperty(ref mSCEstopcriteriaString, value); }
        }

        /// <summary>
        /// Process text as it stood at the end of PreProcess. OFCalculation rebuilds StringProcess
        /// from it on each iteration, so the process text does not accumulate iteration after
        /// iteration.
        /// </summary>
        private string baseStringProcess;
        /// <summary>
        /// Head of the final report, holding the frozen header plus the iteration count and best
        /// value. OFCalculation keeps it current and PostProcess reads it.
        /// </summary>
        private string stringProcessF = "";
        /// <summary>
        /// Description of the best parameters and indicators, rebuilt by OFCalculation whenever a
        /// new best is found.
        /// </summary>
        private string BestParametersIndicators = "";
        /// <summary>
        /// Baseline score from PreProcess. PostProcess compares BestOF with it to tell whether any
        /// iteration beat the model's own parameters.
        /// </summary>
        private double initialOFvalue = 0;

        /// <summary>
        /// Getter and setter of mObjectiveFunction variable
        /// </summary>
        public double ObjectiveFunction
        {
            get { return mObjectiveFunction; }
            set
            {
                mObjectiveFunction = value;
                // While the marker is still in the only slot, the first value replaces it; every
                // later value is appended. Example: marker, then 0.5 gives [0.5], then 0.7 gives
                // [0.5, 0.7].
                if (mOFevolution.Length == 1 & mOFevolution[0] == -987654321) { mOFevolution[0] = value; }
                else
                {
                    // Array.Resize allocates a new array and copies into it, so a reference to
                    // OFevolution read earlier keeps the old, shorter array.
                    Array.Resize(ref mOFevolution, mOFevolution.Length + 1);
                    mOFevolution[mOFevolution.Length - 1] = value;
                }

                // The sender argument here is not used; OnCurrentOFChanged passes this instance as
                // the sender instead. The event is raised before PropertyChanged.
                OnCurrentOFChanged(new object(), new EventArgs());
                OnPropertyChanged(() => ObjectiveFunction);
            }
        }

        /// <summary>
        /// Getter and setter of mOFevolution variable
        /// </summary>
        public double[] OFevolution
        {
            get { return mOFevolution; }
            // Assigning a whole array raises PropertyChanged but not CurrentOFChanged, and it also
            // replaces the marker slot.
            set { mOFevolution = value; OnPropertyChanged(() => OFevolution); }
        }

        /// <summary>
        /// Getter and setter of mBestOF variable
        /// </summary>
        public double BestOF
        {
            get { return mBestOF; }
            set { mBestOF = value; }
        }

        /// <summary>
        /// Getter and setter of mCurrentIterationParameters variable
        /// </summary>
        public double[] CurrentInterationParameters
        {
            get { return mCurrentIterationParameters; }
            set { mCurrentIterationParameters = value; }
        }

        private string mConfigName = "";
        private string mConfigOrder = "0";

        /// <summary>
        /// Getter of the description of the configuration
        /// </summary>
        public string ConfigDescription
        {
            // Order "0" yields an empty description. Otherwise name A with order 2 gives
            // "Calibration: A (Order 2)".
            get { return mConfigOrder.Equals("0") ? "" : "Calibration: " + mConfigName + " (Order " + mConfigOrder + ")"; }
        }

        /// <summary>
        /// Getter and setter of mConfigName variable
        /// </summary>
        public string ConfigName
        {
            get { return mConfigName; }
            set { mConfigName = value; }
        }

        /// <summary>
        /// Getter and setter of mConfigOrder variable
        /// </summary>
        public string ConfigOrder
        {
            get { return mConfigOrder; }
            set { mConfigOrder = value; }
        }

        // Algorithm

        /// <summary>
        /// Calibration algorithm main method
        /// </summary>
        public async void Solve()
        {
            //Start simulation with parameters from the model
            try
            {
                // Solve is async void, so callers cannot await it. An exception from the
                // simulation becomes a line in StringProcess instead of propagating.
                await StartSimulationAsync();
            }
            catch (Exception ex)
            {
                // Earlier process text is kept, and this message is the only sign of the failure.
                StringProcess = StringProcess + "The simulation could not be completed: " + ex.Message + "\n";
            }
        }

        /// <summary>
        /// Start simulation in an asynchronous mode
        /// </summary>
        /// <returns>Task to start a simulation</returns>
        private Task StartSimulationAsync()
        {
            // Runs the model simulation on a thread-pool thread. An exception thrown by
            // StartSimulation surfaces when the returned task is awaited.
            return Task.Run(() => mRSModel.StartSimulation());
        }

        /// <summary>
        /// Path of the temp file written by ExportParametersToTempFile during PreProcess.
        /// PostProcess reimports it when no iteration improved the objective function.
        /// </summary>
        string sTempFile;

        /// <summary>
        /// Export model parameters to a temp file
        /// </summary>
        public void ExportParametersToTempFile()
        {
            // GetTempFileName creates a new empty file with a unique name on each call, so every
            // PreProcess run gets its own file.
            sTempFile = Path.GetTempFileName();
            mRSModel.ExportParameters(mRSModel.ActiveProject.Model, sTempFile);
        }

        /// <summary>
        /// Import model parameters from a temp file
        /// </summary>
        public void ImportParametersFromTempFile(string filename)
        {
            // Passes the given file to the model's parameter import for the active project's
            // model.
            mRSModel.ImportParameters(mRSModel.ActiveProject.Model, filename);
        }

        /// <summary>
        /// Pre-process activities for a calibration algorithm
        /// </summary>
        /// <returns>True if the preprocess could be correctly done, false otherwise</returns>
        public async Task<bool> PreProcess()
        {
            // Notifies bindings that ConfigDescription may have changed, because the ConfigName
            // and ConfigOrder setters raise no notification.
            OnPropertyChanged(() => ConfigDescription);

            // Starting a run clears every report string, including the iteration log that only the
            // export reads.
            StringProcess = "Start: " + DateTime.Now.ToString() + "\nAlgorithm: " + AlgorithmName + "\n";
            StringBeforeOpt = "";
            StringBestSolution = "";
            StringCurrentIteration = "";
            mStringAllIterations = "";

            // With the counter back at 0, the first OFCalculation reports iteration 1.
            iterationNumber = 0;

            // The export happens before any calibration value is written, so the temp file holds
            // the model's own parameters for PostProcess to restore.
            ExportParametersToTempFile();

            string sMessage = "";

            #region "Start simulation with current parameters"
            // A failed baseline simulation stops the run only when the model reports a fatal
            // validity error. Any other exception is swallowed, and preprocessing continues with
            // whatever indicator values exist.
            try
            {
                await StartSimulationAsync();
            }
            catch
            {
                // Verify if there is some fatal error in the model
                if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                {
                    // Returning false here ends PreProcess early, so mBestParameters and
                    // baseStringProcess are not set for this run.
                    sMessage = "The model has fatal errors and can not be calibrated.\n";
                    StringProcess = StringProcess + sMessage + "End: " + DateTime.Now.ToString() + "\n";
                    return false;
                }
            }
            #endregion

            // Evaluate the indicators (to ensure no indicator is Infinite)
            #region "Verify the objective function"
            for (int c = 0; c <= mSelectedComparator.Count - 1; c++)
            {
                // Every indicator of every comparator is checked, including those with weight 0,
                // so a single infinite value blocks the whole run.
                for (int i = 0; i <= mSelectedComparator[c].Indicators.Count - 1; i++)
                {
                    // Infinite values are detected on the numeric value, so the test does not
                    // depend on the culture used to format doubles.
                    if (double.IsInfinity(mSelectedComparator[c].Indicators[i].Value))
                    {
                        sMessage = "The value of some indicator is +/- Infinite and the optimization can not be release.\n";
                        StringProcess = StringProcess + sMessage + "End: " + DateTime.Now.ToString() + "\n";
                        return false;
                    }
                }
            }
            #endregion

            #region "Write string with OF to maximize"
            // The formula is built from the first comparator's indicators only. With several
            // comparators it is wrapped in a sum sign, because the same weights apply to each
            // comparator.
            string sOF = "";
            sOF += "-----------------------------------------\n";
            sOF += "Objective Function (OF) to maximize:\n";
            sOF += "OF = ";
            // The maximum adds weight times ObjectiveValue, so only indicators with ObjectiveValue
            // 1 raise it; those with ObjectiveValue 0 add 0.
            double MaximumOFvalue = 0;
            // Becomes true after the first written term, so a separating sign appears only between
            // terms.
            Boolean multiplyMore = false;
            if (mSelectedComparator.Count > 1) { sOF += 'Σ' + "["; }
            for (int j = 0; j <= mSelectedComparator[0].Indicators.Count() - 1; j++)
            {
                if (mVectorWeights[j] == 0)
                    continue;

                MaximumOFvalue += VectorWeight[j] * mSelectedComparator[0].Indicators[j].ObjectiveValue;
                // ObjectiveValue 1 adds the weighted indicator and ObjectiveValue 0 subtracts its
                // absolute weighted value. Any other ObjectiveValue is skipped here and in every
                // score this class computes.
                if(mSelectedComparator[0].Indicators[j].ObjectiveValue == 1)
                {
                    if (multiplyMore)
                    {
                        sOF += " + ";
                    }
                    else
                    {
                        multiplyMore = true;
                    }
                    sOF += mVectorWeights[j] + "*" + mSelectedComparator[0].Indicators[j].Name;
                }
                else if (mSelectedComparator[0].Indicators[j].ObjectiveValue == 0)
                {
                    if (multiplyMore)
                    {
                        sOF += " - ";
                    }
                    else
                    {
                        multiplyMore = true;
                    }
                    sOF += "ABS(" + mVectorWeights[j] + "*" + mSelectedComparator[0].Indicators[j].Name + ")";
                }
            }
            if (mSelectedComparator.Count > 1) { sOF += "]"; }
            // Example: weights 1 and 0.5 on indicators with ObjectiveValue 1 and 0, over two
            // comparators, give a maximum of (1*1 + 0.5*0) * 2 = 2.
            sOF += "\nMaximum possible OF value = " + MaximumOFvalue * mSelectedComparator.Count + "\n";
            StringProcess += sOF;
            #endregion

            // Write string with initial parameters and indicators
            string sBeforeOpt = "";
            string initialParameters = ""; // String to show the information of the initial parameters
            initialParameters += "Iteration 0 (before optimization) with parameters from model\n";
            initialParameters += "Initial parameters:\n";
            // Values are read from the model objects and parameter rows before any calibration
            // value is written.
            initialParameters += WriteInitialParameters();
            sBeforeOpt += initialParameters;

            string strInitialIndicators = "";

            // A single comparator gets an unnumbered heading; several comparators get headings
            // numbered from 1.
            if (mSelectedComparator.Count == 1)
            {
                // The cast relies on each comparator also being a HydroObject, so that its
                // FullName can be shown.
                strInitialIndicators += "Initial indicators values for selected comparator: " + ((HydroObject)mSelectedComparator[0]).FullName + "\n";
                foreach (Indicator indicator in mSelectedComparator[0].Indicators)
                {
                    strInitialIndicators += "\t" + indicator.Name + " = " + indicator.Value + "\n";
                }
            }
            else
            {
                for (int i = 0; i <= mSelectedComparator.Count - 1; i++)
                {
                    strInitialIndicators += "Initial indicators values for selected Comparator " + (i + 1) + ": " + ((HydroObject)mSelectedComparator[i]).FullName + "\n";
                    foreach (Indicator indicator in mSelectedComparator[i].Indicators)
                    {
                        strInitialIndicators += "\t" + indicator.Name + " = " + indicator.Value + "\n";
                    }
                }
            }

            sBeforeOpt += strInitialIndicators;

            //Write the initial OF value
            sBeforeOpt += "Initial OF value = \t";

            //Evaluate the OF function before to start the optimization process
            initialOFvalue = 0;
            // Applies the same scoring rule as OFCalculation, summed over all comparators.
            // Example: weights 1 and 0.5 with values 0.8 (ObjectiveValue 1) and -0.2
            // (ObjectiveValue 0) give 0.8 - 0.1 = 0.7 per comparator.
            for (int c = 0; c <= mSelectedComparator.Count - 1; c++)
            {
                for (int i = 0; i <= mSelectedComparator[c].Indicators.Count() - 1; i++)
                {
                    if (VectorWeight[i] == 0)
                        continue;

                    if (mSelectedComparator[c].Indicators[i].ObjectiveValue == 1)
                    {
                        initialOFvalue += VectorWeight[i] * mSelectedComparator[c].Indicators[i].Value;
                    }
                    else if (mSelectedComparator[c].Indicators[i].ObjectiveValue == 0)
                    {
                        initialOFvalue -= Math.Abs(VectorWeight[i] * mSelectedComparator[c].Indicators[i].Value);
                    }
                }
            }
                
            sBeforeOpt += initialOFvalue + "\n";

            // Freezes the process header so that later iterations build on this text rather than
            // on their own output.
            baseStringProcess = StringProcess;
            stringProcessF = StringProcess;
            StringBeforeOpt = sBeforeOpt;
            // Records the baseline as the first entry of OFevolution and raises the change
            // notifications.
            ObjectiveFunction = initialOFvalue;
            // Because BestOF starts at the baseline, OFCalculation keeps only sets that score
            // strictly higher than the model's own parameters.
            BestOF = initialOFvalue;
            BestParametersIndicators = "(from iteration 0 with parameters from model)\n";
            StringBestSolution = "Best OF value = " + BestOF + "\n" + BestParametersIndicators;

            // Restore the initial values of the parameters that are neither calibrated nor taken from the model
            for (int i = 0; i <= AllParameters.Count - 1; i++)
            {
                // Rows neither selected nor from the model get their InitialValue written into
                // every matching object; the text "-" leaves the parameter as it is. This runs
                // after the baseline was scored, so it affects only later simulations.
                if (!AllParameters[i].IsSelected && !AllParameters[i].FromModel)
                {
                    foreach (HydroObject hydroObj in CalibrModels)
                    {
                        foreach (Parameter par in hydroObj.Parameters)
                        {
                            if (hydroObj.Type == AllParameters[i].Tipo && par.Name == AllParameters[i].Name)
                            {
                                if (AllParameters[i].InitialValue != "-")
                                {
                                    par.Value = Convert.ToDouble(AllParameters[i].InitialValue);
                                }
                            }
                        }
                    }
                }
            }

            // Sized to the calibrated parameter count; OFCalculation copies into it on each new
            // best.
            mBestParameters = new double[CalibrParameters.Count];

            return true;
        }

        #region "To get new parameters from sets and Static VBA functions to simulate"

        /// <summary>
        /// Get the OF value through the execution of the model
        /// </summary>
        /// <returns>The objective function value</returns>
        public async Task<double> OFCalculation()
        {
            // Update the model parameters with the value of the calibration algorithm
            UnitEnum Tmp_CustomUnit = default(UnitEnum);
            // Each model parameter whose object Type and Name match entry i takes
            // mCurrentIterationParameters[i]. The value is rounded for the parameter's CustomUnit
            // and converted from it to the parameter's Unit. Entries with DifferentZones change
            // only objects in zone mParameterZones[i].
            UnitEnum Tmp_Units = default(UnitEnum);
            // The loops read CurrentInterationParameters by index, so it must hold a value for
            // every CalibrParameters entry, in the same order as CalibrParameters and
            // ParameterZones.
            foreach (HydroObject hydroObj in CalibrModels)
            {
                foreach (Parameter par in hydroObj.Parameters)
                {
                    for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                    {
                        if (hydroObj.Type == CalibrParameters[i].Tipo && par.Name == CalibrParameters[i].Name)
                        {
                            Tmp_CustomUnit = par.CustomUnit;
                            Tmp_Units = par.Unit;
                            if (CalibrParameters[i].DifferentZones)
                            {
                                if (hydroObj.Zone == mParameterZones[i])
                                {
                                    par.Value = Units.Instance.Convert(RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]), Tmp_CustomUnit, Tmp_Units);
                                }
                            }
                            else
                            {
                                par.Value = Units.Instance.Convert(RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]), Tmp_CustomUnit, Tmp_Units);
                            }
                        }
                    }
                }
            }

            // If the user has stopped process, cancel simulation
            if (Stop)
            {
                // A stop request returns 0 after the parameters were written but before
                // simulating. The iteration count, BestOF and the reports stay unchanged.
                return 0;
            }

            await StartSimulationAsync();

            // If the user has stopped process, cancel evaluation
            if (Stop)
            {
                // A stop during the simulation also returns 0 without scoring, although the model
                // already holds the results for this set. PostProcess rescores those results.
                return 0;
            }

            // Scores the new simulation with the same rule as PreProcess, summed over all
            // comparators.
            double sum = 0;
            for (int i = 0; i <= SelectedComparator.Count - 1; i++)
            {
                for (int j = 0; j <= SelectedComparator[i].Indicators.Count() - 1; j++)
                {
                    if (VectorWeight[j] == 0)
                        continue;

                    if (SelectedComparator[i].Indicators[j].ObjectiveValue == 1)
                    {
                        sum += VectorWeight[j] * SelectedComparator[i].Indicators[j].Value;
                    }
                    else if (SelectedComparator[i].Indicators[j].ObjectiveValue == 0)
                    {
                        sum -= Math.Abs(VectorWeight[j] * SelectedComparator[i].Indicators[j].Value);
                    }
                }
            }

            iterationNumber += 1;

            // If this iteration has better value than the previous ones, save it
            if (sum > BestOF)
            {
                // A strictly greater sum is required, so on a tie the earlier set stays best and
                // the initial parameters keep priority over equal-scoring candidates.
                BestOF = sum;
                for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                {
                    // Copying element by element keeps the stored best unchanged when the caller
                    // later overwrites the current array.
                    mBestParameters[i] = mCurrentIterationParameters[i];
                }

                BestParametersIndicators = "Best parameters:\n";

                // The text uses the current values, which at this point equal the ones just stored
                // as best.
                for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                {
                    Tmp_CustomUnit = CalibrParameters[i].CustomUnit;
                    if (CalibrParameters[i].DifferentZones)
                    {
                        // Enum.GetName gives the ObjectsType member name of the object type, for
                        // display.
                        BestParametersIndicators += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + mParameterZones[i] + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]) + "\n";
                    }
                    else
                    {
                        BestParametersIndicators += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]) + "\n";
                    }
                }

                // Write the best values of the indicators
                if (mSelectedComparator.Count == 1)
                {
                    // Indicator values here come from the simulation just run, which is the
                    // simulation of the new best set.
                    BestParametersIndicators += "Best indicators values for selected comparator: " + ((HydroObject)mSelectedComparator[0]).FullName;
                    for (int i = 0; i <= mSelectedComparator[0].Indicators.Count - 1; i++)
                    {
                        BestParametersIndicators += "\n\t" + mSelectedComparator[0].Indicators[i].Name + " = " + mSelectedComparator[0].Indicators[i].Value;
                    }
                }
                else
                {
                    for (int i = 0; i <= mSelectedComparator.Count - 1; i++)
                    {
                        BestParametersIndicators += "Best indicators values for selected comparator " + (i + 1) + ": " + ((HydroObject)mSelectedComparator[i]).FullName;
                        for (int j = 0; j <= mSelectedComparator[i].Indicators.Count - 1; j++)
                        {
                            BestParametersIndicators += "\n\t" + mSelectedComparator[i].Indicators[j].Name + " = " + mSelectedComparator[i].Indicators[j].Value;
                        }
                        BestParametersIndicators += "\n";
                    }
                }

                StringBestSolution = "Best OF value = " + BestOF + "\n" + BestParametersIndicators;
            }

            // Kept for PostProcess: the frozen header plus the iteration count and best value so
            // far, without any per-iteration detail.
            stringProcessF = baseStringProcess + "-----------------------------------------\nIterations: " + iterationNumber + "\n\nBest OF value = " + BestOF + "\n";

            // Write string with current parameters and indicators
            StringProcess = baseStringProcess + "-----------------------------------------\nIteration " + iterationNumber + "\n";
            // StringProcess now shows only the header and this iteration's number. Parameter and
            // indicator details go to StringCurrentIteration below.
            string strCurrentParameters = "Current parameters:\n";
            for (int i = 0; i <= CalibrParameters.Count - 1; i++)
            {
                Tmp_CustomUnit = CalibrParameters[i].CustomUnit;
                if (CalibrParameters[i].DifferentZones)
                {
                    strCurrentParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + mParameterZones[i] + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]);
                    strCurrentParameters += "\n";
                }
                else
                {
                    strCurrentParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]);
                    strCurrentParameters += "\n";
                }
            }

            string strCurrentIndicators = "";
            if (mSelectedComparator.Count == 1)
            {
                strCurrentIndicators += "Current indicators values for selected comparator: " + ((HydroObject)mSelectedComparator[0]).FullName;
                for (int i = 0; i <= mSelectedComparator[0].Indicators.Count - 1; i++)
                {
                    strCurrentIndicators += "\n\t" + mSelectedComparator[0].Indicators[i].Name + " = " + mSelectedComparator[0].Indicators[i].Value;
                }
                strCurrentIndicators += "\n";
            }
            else
            {
                for (int i = 0; i <= mSelectedComparator.Count - 1; i++)
                {
                    strCurrentIndicators += "Current indicators values for selected comparator " + (i + 1) + ": " + ((HydroObject)mSelectedComparator[i]).FullName;
                    for (int j = 0; j <= mSelectedComparator[i].Indicators.Count - 1; j++)
                    {
                        strCurrentIndicators += "\n\t" + mSelectedComparator[i].Indicators[j].Name + " = " + mSelectedComparator[i].Indicators[j].Value;
                    }
                    strCurrentIndicators += "\n";
                }
            }

            // Replaces the previous iteration's text, while the same block is appended to the full
            // iteration log.
            StringCurrentIteration = "Iteration " + iterationNumber + "\n" + strCurrentParameters + strCurrentIndicators + "Current OF value = " + sum + "\n";
            mStringAllIterations += StringCurrentIteration;

            // Assigned last, so listeners to CurrentOFChanged and PropertyChanged see report
            // strings and best values that are already updated.
            ObjectiveFunction = sum;
            return sum;
        }

        #endregion

        /// <summary>
        /// Post-process activities for a calibration algorithm
        /// </summary>
        /// <returns> True if the postprocess could be correctly done, false otherwise</returns>
        public async Task<bool> PostProcess()
        {
            // The report head comes from stringProcessF. The completed-run wording adds
            // SCEstopcriteriaString, which adds nothing while it is null.
            string strFinalReport = "";
            if (Stop)
            {
                strFinalReport = stringProcessF + "-----------------------------------------\nThe user cancelled the process.";
                strFinalReport += "\nThe best parameters stored by the algorithm have been inserted in the model.\nPlease, save the model or export the parameters if you want to keep the optimization parameters.";
            }
            else
            {
                strFinalReport = stringProcessF + "-----------------------------------------\nOptimization achieved.";
                strFinalReport += "\n" + SCEstopcriteriaString;
                strFinalReport += "\nThe parameters have been inserted in the model.\nPlease, save the model or export the parameters if you want to keep the optimization parameters.";
            }

            strFinalReport += "\n-----------------------------------------\n";

            StringProcess = strFinalReport + "End: " + DateTime.Now.ToString() + "\n";

            string strBestParameters = "";
            strBestParameters += "Best parameters:\n";
            // Start simulation with best parameters if they have been updated and simulation with best parameters has not been the latest simulation
            if (BestOF == initialOFvalue)
            {
                // BestOF equal to the baseline means no iteration beat it. The original parameters
                // are reimported from the PreProcess temp file and simulated again, so the model's
                // indicators match them.
                strBestParameters += "(from iteration 0 with parameters from model)\n";

                ImportParametersFromTempFile(sTempFile);

                await StartSimulationAsync();

                // Listed from WriteInitialParameters, which reads the restored model objects and
                // parameter rows.
                strBestParameters += WriteInitialParameters();
            }
            else
            {
                // Scores the indicators now in the model, which come from the latest simulation,
                // to tell whether that simulation produced BestOF.
                double BestOFvalue = 0;
                for (int i = 0; i <= mSelectedComparator.Count - 1; i++)
                {
                    for (int j = 0; j <= mSelectedComparator[i].Indicators.Count() - 1; j++)
                    {
                        if (VectorWeight[j] == 0)
                            continue;

                        if (SelectedComparator[i].Indicators[j].ObjectiveValue == 1)
                        {
                            BestOFvalue += VectorWeight[j] * SelectedComparator[i].Indicators[j].Value;
                        }
                        else if (SelectedComparator[i].Indicators[j].ObjectiveValue == 0)
                        {
                            BestOFvalue -= Math.Abs(VectorWeight[j] * SelectedComparator[i].Indicators[j].Value);
                        }
                    }
                }

                UnitEnum Tmp_CustomUnit2 = default(UnitEnum);
                // Only when the latest simulation did not produce BestOF are the stored best
                // values written back and the model rerun. Example: best 0.82 at iteration 5 and
                // last score 0.75 at iteration 9 triggers the rerun.
                if (BestOF != BestOFvalue)
                {
                    //Write the best values of the calibration parameters
                    for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                    {
                        // Overwrites the current set, so both the writing loop and the report
                        // below use the best values.
                        mCurrentIterationParameters[i] = mBestParameters[i];
                    }

                    UnitEnum Tmp_Units = default(UnitEnum);
                    foreach (HydroObject hydroObj in CalibrModels)
                    {
                        foreach (Parameter par in hydroObj.Parameters)
                        {
                            for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                            {
                                if (hydroObj.Type == CalibrParameters[i].Tipo && par.Name == CalibrParameters[i].Name)
                                {
                                    Tmp_CustomUnit2 = par.CustomUnit;
                                    Tmp_Units = par.Unit;
                                    if (CalibrParameters[i].DifferentZones)
                                    {
                                        if (hydroObj.Zone == mParameterZones[i])
                                        {
                                            par.Value = Units.Instance.Convert(RoundValue(Tmp_CustomUnit2, mCurrentIterationParameters[i]), Tmp_CustomUnit2, Tmp_Units);
                                        }
                                    }
                                    else
                                    {
                                        par.Value = Units.Instance.Convert(RoundValue(Tmp_CustomUnit2, mCurrentIterationParameters[i]), Tmp_CustomUnit2, Tmp_Units);
                                    }
                                }
                            }

                        }
                    }

                    // Rerunning makes the model's indicator values, reported below, match the best
                    // parameters.
                    await StartSimulationAsync();
                }

                // contador walks CalibrParameters indices while i walks AllParameters, so the k-th
                // selected row receives the k-th calibrated value. This holds only when
                // CalibrParameters lists the selected rows in the same order.
                int contador = 0;
                for (int i = 0; i <= AllParameters.Count - 1; i++)
                {
                    if (AllParameters[i].IsSelected)
                    {
                        // Each row's ValueModel is rounded with that row's own CustomUnit.
                        AllParameters[i].ValueModel = RoundValue(AllParameters[i].CustomUnit, mCurrentIterationParameters[contador]);
                        contador += 1;
                    }
                }

                for (int i = 0; i <= CalibrParameters.Count - 1; i++)
                {
                    UnitEnum Tmp_CustomUnit = CalibrParameters[i].CustomUnit;
                    if (CalibrParameters[i].DifferentZones)
                    {
                        strBestParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - " + mParameterZones[i] + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]);
                        strBestParameters += "\n";
                    }
                    else
                    {
                        strBestParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(Tmp_CustomUnit, mCurrentIterationParameters[i]);
                        strBestParameters += "\n";
                    }
                }
            }

            // Write the best values of the indicators
            if (mSelectedComparator.Count == 1)
            {
                // The indicator values shown are those of the most recent simulation in the model.
                strBestParameters += "Best indicators values for selected comparator: " + ((HydroObject)mSelectedComparator[0]).FullName;
                for (int i = 0; i <= mSelectedComparator[0].Indicators.Count - 1; i++)
                {
                    strBestParameters += "\n\t" + mSelectedComparator[0].Indicators[i].Name + " = " + mSelectedComparator[0].Indicators[i].Value;
                }
                strBestParameters += "\n";
            }
            else
            {
                for (int i = 0; i <= mSelectedComparator.Count - 1; i++)
                {
                    strBestParameters += "Best indicators values for selected comparator " + (i + 1) + ": " + ((HydroObject)mSelectedComparator[i]).FullName;
                    for (int j = 0; j <= mSelectedComparator[i].Indicators.Count - 1; j++)
                    {
                        strBestParameters += "\n\t" + mSelectedComparator[i].Indicators[j].Name + " = " + mSelectedComparator[i].Indicators[j].Value;
                    }
                    strBestParameters += "\n";
                }
            }

            strBestParameters += "Best OF value = " + BestOF + "\n";

            StringBestSolution = strBestParameters;

            // Resets BestOF to a fixed low value after reporting; PreProcess sets it from the
            // baseline again before the next run.
            BestOF = -10000;

            return true;
        }

        /// <summary>
        /// Exports the summary of the calibration results to a text file chosen by the user
        /// </summary>
        public void ExportSummaryResults()
        {
            // WPF's modal save dialog; ShowDialog returns true only when the user confirms a file
            // name, and cancelling writes nothing.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.AddExtension = true;
            dialog.DefaultExt = ".txt";
            dialog.Filter = "Calibration Results (*.txt)|*.txt|All Files (*.*)|*.*";
            dialog.FilterIndex = 0;
            // Starts in the folder of the active project's file and suggests the configuration
            // name as the file name.
            dialog.InitialDirectory = Path.GetDirectoryName(RSModel.ActiveProject.FileName);
            dialog.Title = "Export Summary Results";
            dialog.FileName = mConfigName + ".txt";
            if (dialog.ShowDialog() == true)
            {
                WriteExportResults(dialog.FileName);
            }
        }

        /// <summary>
        /// Writes the summary of the calibration results to a text file
        /// </summary>
        /// <param name="file">Path of the file to write</param>
        private void WriteExportResults(string file)
        {
            // UnicodeEncoding writes UTF-16 little-endian with a byte order mark, and append false
            // replaces any existing file.
            using (StreamWriter writer = new StreamWriter(file, false, new UnicodeEncoding()))
            {
                // Same rule as ConfigDescription, except that order "0" still prints the
                // configuration name.
                if (!mConfigOrder.Equals("0"))
                {
                    writer.WriteLine("Calibration: " + mConfigName + " (Order " + mConfigOrder + ")");
                }
                else
                {
                    writer.WriteLine("Calibration: " + mConfigName);
                }
                writer.WriteLine("PROCESS");
                writer.WriteLine("=======");
                writer.WriteLine(StringProcess);
                writer.WriteLine();
                writer.WriteLine("BEFORE OPTIMIZATION");
                writer.WriteLine("===================");
                writer.WriteLine(StringBeforeOpt);
                writer.WriteLine();
                writer.WriteLine("BEST SOLUTION");
                writer.WriteLine("=============");
                writer.WriteLine(StringBestSolution);
                writer.WriteLine();
                writer.WriteLine("ALL ITERATIONS");
                writer.WriteLine("=============");
                // The only place where the full iteration log is written out.
                writer.WriteLine(mStringAllIterations);
                writer.WriteLine();
            }
        }

        /// <summary>
        /// writes the algorithm initial parameters to a string
        /// </summary>
        /// <returns>Returns the string containing the algorithm initial parameters</returns>
        private string WriteInitialParameters()
        {
            // Builds one line per calibrated parameter from pre-calibration values; PreProcess and
            // the no-improvement path of PostProcess both use it.
            string initialParameters = "";
            for (int i = 0; i <= CalibrParameters.Count - 1; i++)
            {
                //Write the initial parameters value and its name
                UnitEnum Tmp_CustomUnit = CalibrParameters[i].CustomUnit;
                if (CalibrParameters[i].DifferentZones)
                {
                    // Holds at most one value: that of the first matching object, which the other
                    // objects in the zone are compared against.
                    var zones = new HashSet<double>();
                    bool differentValues = false;
                    for (int j = 0; j <= CalibrModels.Count - 1; j++)
                    {
                        // Once a difference is found, the remaining objects are skipped.
                        if (!differentValues)
                        {
                            // Only objects of the entry's type in the entry's zone are compared.
                            if (CalibrParameters[i].Tipo == CalibrModels[j].Type && ParameterZones[i] == CalibrModels[j].Zone)
                            {
                                foreach (Parameter par in CalibrModels[j].Parameters)
                                {
                                    if (par.Name == CalibrParameters[i].Name)
                                    {
                                        if (zones.Count == 0)
                                        {
                                            zones.Add(par.Value);
                                        }
                                        else
                                        {
                                            if (!zones.Contains(par.Value))
                                            {
                                                differentValues = true;
                                            }
                                        }
                                        // Only the first parameter with the matching name in each
                                        // object is considered.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Example: three objects in the zone with values 2, 2 and 3 give "Different
                    // Values"; with values 2, 2 and 2 the single value 2 is printed.
                    if (differentValues)
                    {
                        initialParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = Different Values";
                        initialParameters += "\n";
                    }
                    else
                    {
                        // First needs at least one object of this type in the zone that has the
                        // named parameter; with none, First throws InvalidOperationException.
                        initialParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " - Zone " + ParameterZones[i] + " = " + RoundValue(Tmp_CustomUnit, Convert.ToDouble(zones.First()));
                        initialParameters += "\n";
                    }
                }
                else
                {
                    if (CalibrParameters[i].NeverEnabledFromModel)
                    {
                        initialParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = Different Values";
                        initialParameters += "\n";
                    }
                    else
                    {
                        initialParameters += "\t" + Enum.GetName(typeof(ObjectsType), CalibrParameters[i].Tipo) + " - " + CalibrParameters[i].Name + " = " + RoundValue(Tmp_CustomUnit, Convert.ToDouble(CalibrParameters[i].ValueModel));
                        initialParameters += "\n";
                    }
                }
            }
            return initialParameters;
        }

        /// <summary>
        /// Rounds a value to the appropriate amount of decimals of its unit
        /// </summary>
        /// <param name="mCustomUnit">The unit of the provided value</param>
        /// <param name="value">THe value to be rounded</param>
        /// <returns>The rounded value</returns>
        private double RoundValue(UnitEnum mCustomUnit, double value)
        {
            // The decimal count depends only on the unit: 15 for mm_month, 10 for mm_day and 7 for
            // every other unit, including m3_s and m_s. Math.Round rounds midpoints to even; for
            // example, 0.123456789 in m3_s becomes 0.1234568.
            if (mCustomUnit == UnitEnum.mm_month)
            {
                value = System.Math.Round(value, 15);
            }
            else if (mCustomUnit == UnitEnum.mm_day)
            {
                value = System.Math.Round(value, 10);
            }
            else if (mCustomUnit == UnitEnum.m3_s)
            {
                value = System.Math.Round(value, 7);
            }
            else if (mCustomUnit == UnitEnum.m_s)
            {
                value = System.Math.Round(value, 7);
            }
            else
            {
                value = System.Math.Round(value, 7);
            }
            return value;
        }

        /// <summary>
        /// Forwards objective function changes to CurrentOFChanged subscribers; the
        /// ObjectiveFunction setter calls it.
        /// </summary>
        private void OnCurrentOFChanged(object sender, EventArgs e)
        {
            // Nothing is raised when there are no handlers or the caller runs on a foreground
            // thread. When it does fire, the handlers run on the calling background thread.
            if (CurrentOFChanged != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                // Reports an Add action whose changed item is the EventArgs passed in, with this
                // instance as the sender.
                CurrentOFChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, e));
            }
        }

        /// <summary>
        /// Runs the calibration algorithm with the selected parameters, models and comparators
        /// </summary>
        public abstract void Run(List<CalibrationParameter> calibrParameters, ref ObservableCollection<CalibrationParameter> AllParameterss, List<string> parameterZones, List<HydroObject> calibrModels, List<Comparator> SelectedComparator, double[] weightVect, string ConfigName, string ConfigOrder);

        /// <summary>
        /// Write the calibration algorithm parameters in the configuration file
        /// </summary>
        /// <param name="SW"></param>
        public abstract void WriteXMLParameters(XmlWriter SW);
        /// <summary>
        /// Read the calibration algorithm parameters from the configuration file
        /// </summary>
        /// <param name="mxmlDoc"></param>
        public abstract void ReadXMLParameters(XmlDocument mxmlDoc);
        /// <summary>
        /// Validates the algorithm parameters to check if they are in the appropriate boundaries
        /// </summary>
        /// <returns>String with message if there is some problem with parameters boundaries</returns>
        public abstract string ParameterValidation();

    }

}
