/*
 * Drives calibration and optimization runs of the hydrological model around an iterative search
 * that derived classes supply through RunAlgorithm. RunCalibration or RunOptimizator first stores
 * the run settings in fields. It then runs the model once in PreCalibration or PreOptimization to
 * record the starting score and report texts, and draws start values and bounds with the class's
 * own random generator before handing them to the search. The search sets
 * CurrentInterationParameters and calls ObjFuncCalculation, which writes those values into the
 * model, simulates, scores, keeps the best solution and refreshes the bindable texts.
 * PostCalibration or PostOptimization then puts the best values back into the model before
 * EndAlgorithm runs.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using RSMinerve.RS.Tools.Calibration;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.Tools.Optimization;

namespace RSMinerve.RS.Tools.Algorithms
{
    /// <summary>
    /// An encapsulation of algorithm to be used in calibration or optimization.
    /// </summary>
    public abstract class Algorithm : BindableBase
    {
        /// <summary>
        /// A string that contains the optimization process information.
        /// </summary>
        private string _stringProcess;

        /// <summary>
        /// A string that contains the initial optimization information.
        /// </summary>
        private string _stringBeforeOpt;

        /// <summary>
        /// A string that contains the optimization information about the best solution found by the algorithm.
        /// </summary>
        private string _stringBestSolution;

        /// <summary>
        /// A string that contains the optimization information about the current iteration.
        /// </summary>
        private string _stringCurrentIteration;

        /// <summary>
        /// A string that contains the optimization information about the all iterations.
        /// </summary>
        private string _stringAllIterations;

        /// <summary>
        /// The parameters of the best solution found so far.
        /// </summary>
        private double[] _bestParameters;

        /// <summary>
        /// Return a string that contains the base process.
        /// </summary>
        private string _baseStringProcess;

        /// <summary>
        /// The initial objective function value.
        /// </summary>
        private double _initialOFvalue;

        /// <summary>
        /// Return a string with the temporal file.
        /// </summary>
        private string _tempFile;

        /// <summary>
        /// Gets or sets a _selectedAlgorithmType to the algorithm.
        /// </summary>
        private AlgorithmType _selectedAlgorithmType;

        /// <summary>
        /// Gets or sets a list of calibration parameters.
        /// </summary>
        private List<CalibrationParameter> _calibrParameters;

        /// <summary>
        /// Gets or sets a list of calibration models.
        /// </summary>
        private List<HydroObject> _calibrModels;

        /// <summary>
        /// Gets or sets a list of selected comparator.
        /// </summary>
        private List<Comparator> _selectedComparator;

        /// <summary>
        /// Gets or sets a list of parameter zones.
        /// </summary>
        private List<string> _parameterZones;

        /// <summary>
        /// Gets or sets a vector of weights for the optimization indicators.
        /// </summary>
        private double[] _vectorWeight;

        /// <summary>
        /// Gets or sets a serie of Objective Functions.
        /// </summary>
        private List<SerieToObjFunct> _seriesToObjFunc;

        /// <summary>
        /// Gets or sets an output rule optimization.
        /// </summary>
        private List<OutputOpt> _outputOptList;

        /// <summary>
        /// Gets or sets a conditions optimization.
        /// </summary>
        private List<ConditionOpt> _conditionOptList;

        /// <summary>
        /// Gets or sets a hour optimization.
        /// </summary>
        private List<TimeOpt> _timeOptList;

        /// <summary>
        /// Gets or sets a string for evolution of OF values.
        /// </summary>
        private LinkedList<double> _ofEvolution = new LinkedList<double>();

        /// <summary>
        /// Return a string that contains the optimization process information final.
        /// </summary>
        private string _stringProcessF = "";

        /// <summary>
        /// Occurs when current objective function has been changed.
        /// </summary>
        public event EventHandler CurrentOFchanged;

        /// <summary>
        /// Enumeration for the algorithm type.
        /// </summary>
        private enum AlgorithmType
        {
            /// <summary>
            /// Calibration mode
            /// </summary>
            Calibration,
            /// <summary>
            /// Optimization mode
            /// </summary>
            Optimization
        }

        /// <summary>
        /// Abstract method that runs the algorithm.
        /// </summary>
        protected abstract void RunAlgorithm(double[] paramValues, double[] minValues, double[] maxValues, long lseed);

        /// <summary>
        /// Abstract method with operations needed at the end of the algorithm.
        /// </summary>
        protected abstract void EndAlgorithm();

        /// <summary>
        /// Abstract method with operations needed to write the xml element for this algorithm.
        /// </summary>
        public abstract void WriteXmlParameters(System.Xml.XmlWriter xmlWriter);

        /// <summary>
        /// Abstract method with operations needed to read the xml element for this algorithm.
        /// </summary>
        public abstract void ReadXmlParameters(System.Xml.XmlDocument xmlDoc);

        /// <summary>
        /// Returns the validation message of the algorithm parameters.
        /// </summary>
        public abstract string ParameterValidation();

        /// <summary>
        /// Algorithm constructor.
        /// </summary>
        protected Algorithm(RSModel rsmodel)
        {
            // ConfigOrder "0" marks a run without a configuration order. ConfigDescription then
            // returns an empty string, and WriteExportResults writes its header without the order
            // part. For example, ConfigName "Spring" with ConfigOrder "2" gives ConfigDescription
            // "Calibration: Spring (Order 2)".
            ConfigOrder = "0";
            ConfigName = "";
            AlgorithmName = "";
            // The model reference is fixed for the object's lifetime. Every simulation, parameter
            // export and import, and result read in this class goes through it and its active
            // project.
            RsModel = rsmodel;
            Parameters = new List<AlgorithmParameter>();
            // These three dictionaries are keyed by comparator Guid and are replaced with new ones
            // at the start of each calibration. They start empty here, so reading them before any
            // run finds no entries rather than null.
            CalibrationDates = new Dictionary<Guid, List<DateTime>>();
            CalibrationObserved = new Dictionary<Guid, List<float>>();
            CalibrationSimulated = new Dictionary<Guid, List<float>>();
        }

        /// <summary>
        /// Gets the reference to RSMinerve model.
        /// </summary>
        public RSModel RsModel { get; private set; }

        /// <summary>
        /// Gets or sets the algorithm name.
        /// </summary>
        public string AlgorithmName { get; set; }

        /// <summary>
        /// Gets a list of parameters.
        /// </summary>
        public List<AlgorithmParameter> Parameters { get; }

        /// <summary>
        /// Gets iteration number.
        /// </summary>
        public double Iteration { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether calibration or optimization is to be stopped.
        /// </summary>
        public bool Stop { get; set; }

        /// <summary>
        /// Gets or sets the string to process.
        /// </summary>
        public string StringProcess
        {
            get { return _stringProcess; }
            // Prism's SetProperty raises PropertyChanged only when the new value differs from the
            // stored one, so bound views refresh each time an iteration rewrites the process text.
            set { SetProperty(ref _stringProcess, value); }
        }

        /// <summary>
        /// Gets or sets the string before optimization.
        /// </summary>
        public string StringBeforeOpt
        {
            get { return _stringBeforeOpt; }
            // Filled once per run by PreCalibration or PreOptimization with the iteration-0
            // parameters, indicators and score, and written under BEFORE OPTIMIZATION by
            // WriteExportResults.
            set { SetProperty(ref _stringBeforeOpt, value); }
        }

        /// <summary>
        /// Gets or sets the string of the best solution.
        /// </summary>
        public string StringBestSolution
        {
            get { return _stringBestSolution; }
            // Rewritten each time an iteration finds a strictly higher score, and rebuilt in full
            // by the post-run step after the best values are back in the model.
            set { SetProperty(ref _stringBestSolution, value); }
        }

        /// <summary>
        /// Gets or sets the current iteration.
        /// </summary>
        public string StringCurrentIteration
        {
            get { return _stringCurrentIteration; }
            // Replaced at every scored iteration. Each new text is also appended to the private
            // all-iterations log that the export writes out.
            set { SetProperty(ref _stringCurrentIteration, value); }
        }

        /// <summary>
        /// Gets or sets the stop criteria message.
        /// </summary>
        public string StopCriteriaMessage { get; set; }

        /// <summary>
        /// Gets the objective function value.
        /// </summary>
        public double ObjectiveFunction
        {
            get { return _objectiveFunction; }
            // The setter is private and is reached only through UpdateOFValue, which also appends
            // to OFEvolution and raises CurrentOFchanged. PostOptimization compares BestOF with
            // this last scored value to decide whether to simulate again.
            private set { SetProperty(ref _objectiveFunction, value); }
        }

        /// <summary>
        /// Gets or sets the linked list of objective function evolution value versus iteration number.
        /// </summary>
        public LinkedList<double> OFEvolution
        {
            // Nothing in this class clears the list. PreCalibration and PreOptimization append the
            // starting score to whatever is already there, so points from an earlier run remain
            // unless a caller assigns a new list through this setter.
            get { return _ofEvolution; }
            set { SetProperty(ref _ofEvolution, value); }
        }

        /// <summary>
        /// Gets or sets the objective function value.
        /// </summary>
        private double _objectiveFunction;

        /// <summary>
        /// Gets the current best objective function value.
        /// </summary>
        public double BestOF { get; set; }

        /// <summary>
        /// Gets the current best objective function value iteration number.
        /// </summary>
        public double BestOFIteration { get; set; }

        /// <summary>
        /// Gets or sets the current iteration parameters.
        /// </summary>
        public double[] CurrentInterationParameters { get; set; }

        /// <summary>
        /// Return a string with the configuration description.
        /// </summary>
        public string ConfigDescription => ConfigOrder.Equals("0") ? "" : "Calibration: " + ConfigName + " (Order " + ConfigOrder + ")";

        /// <summary>
        /// Gets the reference to the calibration name.
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// Gets the reference to the calibration order.
        /// </summary>
        public string ConfigOrder { get; set; }

        /// <summary>
        /// Gets or sets the seed.
        /// </summary>
        public int Seed { get; set; }

        /// <summary>
        /// Gets the calibration dates for plotting.
        /// </summary>
        public Dictionary<Guid, List<DateTime>> CalibrationDates { get; set; }

        /// <summary>
        /// Gets the calibration observed for plotting.
        /// </summary>
        public Dictionary<Guid, List<float>> CalibrationObserved { get; set; }

        /// <summary>
        /// Gets the calibration simulated for plotting.
        /// </summary>
        public Dictionary<Guid, List<float>> CalibrationSimulated { get; set; }

        /// <summary>
        /// Run the model.
        /// </summary>
        private Task StartSimulationAsync()
        {
            // Task.Run moves the simulation onto a thread pool thread. The callers await it with
            // ConfigureAwait(false), so their continuations do not need the caller's
            // synchronization context, which the public entry points block with .Result.
            return Task.Run(() => RsModel.StartSimulation());
        }

        /// <summary>
        /// Update the current objective function value.
        /// </summary>
        private void UpdateOFValue(double value)
        {
            // Order matters to listeners: the value is already the last entry of OFEvolution when
            // the ObjectiveFunction change notification and then CurrentOFchanged fire, so a
            // handler reading the list sees the new point.
            _ofEvolution.AddLast(value);
            ObjectiveFunction = value;
            CurrentOFchanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Calculate the objective function for the current iteration parameters.
        /// </summary>
        public double ObjFuncCalculation()
        {
            // This is the scoring entry point for the derived search. It blocks on the async
            // objective chosen by the last Run call, so RunCalibration or RunOptimizator must have
            // stored its settings first. The returned value is to be maximized. The method returns
            // 0 when Stop is set before scoring, and also for a type that matches neither case.
            switch (_selectedAlgorithmType)
            {
                case AlgorithmType.Calibration:
                    return CalibrationObjFunc().Result;
                case AlgorithmType.Optimization:
                    return OptimizationObjFunc().Result;
            }

            return 0;
        }

        /// <summary>
        /// Round values.
        /// </summary>
        private double RoundValue(UnitEnum mCustomUnit, double value)
        {
            // Digits kept per unit: 15 for percent, 7 otherwise. For
            // example, 0.123456789 becomes 0.1234568 with 7 digits.
            if (mCustomUnit == UnitEnum.Percent)
            {
                value = Math.Round(value, 15);
            }
            else
            {
                value = Math.Round(value, 7);
            }

            return value;
        }

        /// <summary>
        /// Method to write the results of the optimization.
        /// </summary>
        public void WriteExportResults(string file)
        {
            // Opening with append set to false overwrites an existing file, and UnicodeEncoding
            // writes the text as UTF-16.
            using (var currenciesFile = new StreamWriter(file, false, new UnicodeEncoding()))
            {
                // The order is added to the header only when ConfigOrder is not "0", the same test
                // that ConfigDescription uses.
                if (!ConfigOrder.Equals("0"))
                    currenciesFile.WriteLine("Optimization: " + ConfigName + " (Order " + ConfigOrder + ")");
                else
                    currenciesFile.WriteLine("Optimization: " + ConfigName);
                currenciesFile.WriteLine("PROCESS");
                currenciesFile.WriteLine("=======");
                currenciesFile.WriteLine(StringProcess);
                currenciesFile.WriteLine();
                currenciesFile.WriteLine("BEFORE OPTIMIZATION");
                currenciesFile.WriteLine("===================");
                currenciesFile.WriteLine(StringBeforeOpt);
                currenciesFile.WriteLine();
                currenciesFile.WriteLine("BEST SOLUTION");
                currenciesFile.WriteLine("=============");
                currenciesFile.WriteLine(StringBestSolution);
                currenciesFile.WriteLine();
                currenciesFile.WriteLine("ALL ITERATIONS");
                currenciesFile.WriteLine("=============");
                // The all-iterations text is the private log that each scored iteration appends
                // to, so the export holds every iteration of the last run in order.
                currenciesFile.WriteLine(_stringAllIterations);
                currenciesFile.WriteLine();
            }
        }

        /// <summary>
        /// Export to temporal file.
        /// </summary>
        private void ExportParametersToTempFile()
        {
            // Path.GetTempFileName creates an empty file with a unique name and returns its path.
            // The model's current parameters are exported there so that PostCalibration can reload
            // them when no iteration beats the starting values.
            _tempFile = Path.GetTempFileName();
            RsModel.ExportParameters(RsModel.ActiveProject.Model, _tempFile);
        }

        /// <summary>
        /// Import from temporal file.
        /// </summary>
        private void ImportParametersFromTempFile(string filename)
        {
            // Loads a parameter file written by ExportParametersToTempFile back into the active
            // model. The call goes through the RSModel type rather than through the RsModel
            // instance.
            RSModel.ImportParameters(RsModel.ActiveProject.Model, filename);
        }

        /// <summary>
        /// Run before the calibration.
        /// </summary>
        private async Task<bool> PreCalibration()
        {
            //Key changed (to force the rebuild of the UI)
            OnPropertyChanged(() => ConfigDescription);

            //Run model for calculation
            var auxProcess = new StringBuilder();
            // The process text is built locally and published through StringProcess only at an
            // exit point, so the view shows either an error report or the full formula header,
            // never a half-built one.
            auxProcess.AppendLine("Start: " + DateTime.Now);
            auxProcess.AppendLine("Algorithm: " + AlgorithmName);

            // Clears the report texts and plotting data of any earlier run. Iteration restarts at
            // 0, so the first scored iteration is numbered 1.
            StringBeforeOpt = "";
            StringBestSolution = "";
            StringCurrentIteration = "";
            _stringAllIterations = "";
            CalibrationDates = new Dictionary<Guid, List<DateTime>>();
            CalibrationObserved = new Dictionary<Guid, List<float>>();
            CalibrationSimulated = new Dictionary<Guid, List<float>>();

            Iteration = 0;

            // The export happens before the first simulation, so the file holds the parameters as
            // they were when the run started.
            ExportParametersToTempFile();

            try
            {
                // A failing simulation ends the run only when the model validity is fatal. Any
                // other exception is swallowed, and the checks below run on whatever results the
                // comparators hold.
                await StartSimulationAsync().ConfigureAwait(false);
            }
            catch
            {
                if (RsModel.ActiveProject.Model.ModelValidity.IsFatal)
                {
                    auxProcess.AppendLine("The model has fatal errors and cannot be calibrated.");
                    auxProcess.AppendLine("End: " + DateTime.Now);

                    StringProcess = auxProcess.ToString();

                    return false;
                }
            }

            //Check indicators values
            for (int i = 0; i <= _selectedComparator.Count - 1; i++)
            {
                for (int j = 0; j <= _selectedComparator[i].Indicators.Count - 1; j++)
                {
                    // Each indicator value is turned into invariant text and compared with the
                    // three non-finite spellings. A single infinite or NaN value in any comparator
                    // stops the run before the search starts, because the score sums these values.
                    string auxVal = RSApplication.ToInvariantString(_selectedComparator[i].Indicators[j].Value);
                    if (auxVal == "-Infinity" | auxVal == "Infinity" | auxVal == "NaN")
                    {
                        auxProcess.AppendLine("The value of some indicator is +/- Infinite or NaN and the optimization cannot be release.");
                        auxProcess.AppendLine("End: " + DateTime.Now);

                        StringProcess = auxProcess.ToString();

                        return false;
                    }
                }
            }

            //Calibration Dates, Observed y Simulated
            for (int i = 0; i <= _selectedComparator.Count - 1; i++)
            {
                // Each comparator gets the solver's saved times plus the values of its first two
                // result series: Results[0] is stored as observed and Results[1] as simulated.
                // Dictionary.Add throws on a repeated key, so each selected comparator needs its
                // own Guid.
                var dates = RsModel.ActiveProject.Solver.SavedTimes.GetDateTimes().ToList();
                var observed = _selectedComparator[i].Results[0].GetValues().ToList();
                var simulated = _selectedComparator[i].Results[1].GetValues().ToList();
                CalibrationDates.Add(_selectedComparator[i].Guid, dates);
                CalibrationObserved.Add(_selectedComparator[i].Guid, observed);
                CalibrationSimulated.Add(_selectedComparator[i].Guid, simulated);
            }

            auxProcess.AppendLine("-----------------------------------------");
            auxProcess.AppendLine("Objective Function (OF) to maximize:");
            auxProcess.Append("OF = ");

            // mOFmax adds weight times ObjectiveValue over the first comparator's indicators only,
            // and is later multiplied by the comparator count. For example, weights 1 and 0.5 with
            // ObjectiveValue 1 and 0 give 1 per comparator, so two comparators report a maximum of
            // 2.
            double mOFmax = 0;

            // noFirst keeps the first printed term from getting a leading operator. The Σ[ ]
            // brackets appear only with several comparators, to show that the same sum is repeated
            // over each of them.
            bool noFirst = false;
            if (_selectedComparator.Count > 1)
            {
                auxProcess.Append("Σ[");
            }

            // Weights are indexed by indicator position and shared by all comparators, so
            // _vectorWeight needs at least as many entries as any comparator has indicators. A
            // weight whose magnitude is not above 1e-19 counts as zero and leaves its indicator
            // out.
            for (int i = 0; i <= _selectedComparator[0].Indicators.Count - 1; i++)
            {
                if (Math.Abs(_vectorWeight[i]) > 1.0E-19)
                {
                    mOFmax = mOFmax + _vectorWeight[i] * _selectedComparator[0].Indicators[i].ObjectiveValue;

                    // ObjectiveValue 1 marks an indicator to maximize, printed as weight*name
                    // after a plus. ObjectiveValue 0 marks one to minimize, printed as
                    // ABS(weight*name) after a minus. Any other ObjectiveValue still adds to
                    // mOFmax but appears neither in the text nor in the score.
                    if (Math.Abs(_selectedComparator[0].Indicators[i].ObjectiveValue - 1) < 1.0E-19)
                    {
                        if (noFirst)
                        {
                            auxProcess.Append(" + ");
                        }
                        else
                        {
                            noFirst = true;
                        }

                        auxProcess.Append(RSApplication.ToInvariantString(_vectorWeight[i]) + "*" + _selectedComparator[0].Indicators[i].Name);
                    }
                    else if (Math.Abs(_selectedComparator[0].Indicators[i].ObjectiveValue) < 1.0E-19)
                    {
                        if (noFirst)
                        {
                            auxProcess.Append(" - ");
                        }
                        else
                        {
                            noFirst = true;
                        }

                        auxProcess.Append("ABS(" + RSApplication.ToInvariantString(_vectorWeight[i]) + "*" + _selectedComparator[0].Indicators[i].Name + ")");
                    }
                }
            }

            if (_selectedComparator.Count > 1)
            {
                auxProcess.Append("]");
            }

            auxProcess.AppendLine();
            auxProcess.AppendLine("Maximum possible OF value = " + RSApplication.ToInvariantString(mOFmax * _selectedComparator.Count));

            // The before-optimization report lists the starting parameters, each comparator's
            // indicator values and the starting score.
            var auxBeforOpt = new StringBuilder();
            auxBeforOpt.AppendLine("Iteration 0 (before optimization) with parameters from model");
            auxBeforOpt.AppendLine();
            auxBeforOpt.AppendLine("Initial parameters:");

            //Parameters
            string auxParameters = WriteInitialParameters();
            auxBeforOpt.Append(auxParameters);

            //Calibration Indicators
            if (_selectedComparator.Count == 1)
            {
                auxBeforOpt.AppendLine("Initial indicators values for selected comparator: " + _selectedComparator[0].FullName);
                foreach (var ind in _selectedComparator[0].Indicators)
                {
                    // Append adds no line break, so all of a comparator's indicators end up on one
                    // line, separated by tabs.
                    auxBeforOpt.Append("\t" + ind.Name + " = " + RSApplication.ToInvariantString(ind.Value));
                }
            }
            else
            {
                for (int u = 0; u <= _selectedComparator.Count - 1; u++)
                {
                    auxBeforOpt.AppendLine("Initial indicators values for selected Comparator " + (u + 1) + ": " + _selectedComparator[u].FullName);
                    foreach (var ind in _selectedComparator[u].Indicators)
                    {
                        auxBeforOpt.Append("\t" + ind.Name + " = " + RSApplication.ToInvariantString(ind.Value));
                    }
                }
            }

            //Calibration OF
            _initialOFvalue = 0;
            // The starting score uses the same rule as CalibrationObjFunc, summed over every
            // comparator. For example, weights 1 and 0.5 with a maximized indicator at 0.8 and a
            // minimized one at 0.2 give 0.8 − |0.5 × 0.2| = 0.7 for one comparator.
            for (int u = 0; u <= _selectedComparator.Count - 1; u++)
            {
                for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                {
                    if (Math.Abs(_vectorWeight[i]) > 1.0E-19)
                    {
                        if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue - 1) < 1.0E-19)
                        {
                            _initialOFvalue = _initialOFvalue + _vectorWeight[i] * _selectedComparator[u].Indicators[i].Value;
                        }
                        else if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue) < 1.0E-19)
                        {
                            _initialOFvalue = _initialOFvalue - Math.Abs(_vectorWeight[i] * _selectedComparator[u].Indicators[i].Value);
                        }
                    }
                }
            }

            auxBeforOpt.AppendLine("Initial OF value = \t" + RSApplication.ToInvariantString(_initialOFvalue));

            // The same header text seeds three fields. StringProcess is for display,
            // _baseStringProcess is the fixed prefix that each iteration rebuilds from, and
            // _stringProcessF is the summary PostCalibration extends, which stays as this header
            // if no iteration runs.
            StringProcess = auxProcess.ToString();
            _baseStringProcess = auxProcess.ToString();
            _stringProcessF = auxProcess.ToString();
            StringBeforeOpt = auxBeforOpt.ToString();
            // Iteration 0 counts as the first best solution, so a search iteration must score
            // strictly higher than the model's own parameters to replace it.
            BestOFIteration = 0;
            BestOF = _initialOFvalue;
            UpdateOFValue(_initialOFvalue);
            StringBestSolution = "Best OF value = " + RSApplication.ToInvariantString(BestOF) + "\n(from iteration 0 with parameters from model)\n";

            // The array starts zero-filled. PostCalibration copies from it only when BestOF has
            // moved away from the starting value, which within this class happens only when an
            // improving iteration has overwritten these entries.
            _bestParameters = new double[_calibrParameters.Count];

            return true;
        }

        /// <summary>
        /// Run after the calibration.
        /// </summary>
        private async Task<bool> PostCalibration()
        {
            // Starts from the summary written by the last scored iteration, with its iteration
            // count and best value, or from the plain header if no iteration ran.
            var finalProcess = new StringBuilder(_stringProcessF);
            finalProcess.AppendLine("-----------------------------------------");

            // Stop separates a user cancel from a finished search. Only the normal ending prints
            // StopCriteriaMessage, which the derived algorithm sets.
            if (Stop)
            {
                finalProcess.AppendLine("The user canceled the process.");
                finalProcess.AppendLine("The best parameters stored by the algorithm have been inserted in the model.");
            }
            else
            {
                finalProcess.AppendLine("Calibration achieved.");
                finalProcess.AppendLine(StopCriteriaMessage);
                finalProcess.AppendLine("The parameters have been inserted in the model.");
            }

            finalProcess.AppendLine("Please, save the model or export the parameters if you want to keep the optimization parameters.");
            finalProcess.AppendLine("-----------------------------------------");
            finalProcess.AppendLine("End: " + DateTime.Now);

            StringProcess = finalProcess.ToString();

            var auxBestSolution = new StringBuilder();
            auxBestSolution.AppendLine("Best parameters:");

            // A best value equal to the start means no iteration improved on it. The parameters
            // exported at the start are reloaded and the model is simulated again, so the model
            // and its indicators return to their starting state whatever the last iteration left
            // in them.
            if (Math.Abs(BestOF - _initialOFvalue) < 1.0E-19)
            {
                auxBestSolution.AppendLine("(from iteration 0 with parameters from model)");
                ImportParametersFromTempFile(_tempFile);
                await StartSimulationAsync().ConfigureAwait(false);
                auxBestSolution.Append(WriteInitialParameters());
            }
            else
            {
                //Model re run
                double auxOFvalue = 0;
                // The score is recomputed from the indicators of the last simulation, using the
                // same rule as CalibrationObjFunc. If it differs from BestOF, the last iteration
                // was not the best one, and the best values must be written back and simulated.
                for (int u = 0; u <= _selectedComparator.Count - 1; u++)
                {
                    for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                    {
                        if (Math.Abs(_vectorWeight[i]) > 1.0E-19)
                        {
                            if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue - 1) < 1.0E-19)
                            {
                                auxOFvalue = auxOFvalue + _vectorWeight[i] * _selectedComparator[u].Indicators[i].Value;
                            }
                            else if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue) < 1.0E-19)
                            {
                                auxOFvalue = auxOFvalue - Math.Abs(_vectorWeight[i] * _selectedComparator[u].Indicators[i].Value);
                            }
                        }
                    }
                }

                UnitEnum customUnit;

                if (Math.Abs(BestOF - auxOFvalue) > 1.0E-19)
                {
                    //Parameters
                    for (int i = 0; i < _calibrParameters.Count; i++)
                    {
                        // CurrentInterationParameters must already hold at least one entry per
                        // calibration parameter. It is overwritten with the best values so that
                        // the write loop and the report below both use them.
                        CurrentInterationParameters[i] = _bestParameters[i];
                    }

                    // This is the same write-back as CalibrationObjFunc. Each model parameter
                    // matching a calibration parameter by object type and name receives the value,
                    // rounded in its custom unit and converted to the model unit. When
                    // DifferentZones is set, only objects in that parameter's zone are written.
                    foreach (HydroObject oCalib in _calibrModels)
                    {
                        foreach (Parameter parInoCalib in oCalib.Parameters)
                        {
                            for (int i = 0; i <= _calibrParameters.Count - 1; i++)
                            {
                                if (oCalib.Type == _calibrParameters[i].Tipo & parInoCalib.Name == _calibrParameters[i].Name)
                                {
                                    customUnit = parInoCalib.CustomUnit;
                                    var unit = parInoCalib.Unit;
                                    if (_calibrParameters[i].DifferentZones)
                                    {
                                        if (oCalib.Zone == _parameterZones[i])
                                        {
                                            parInoCalib.Value = Units.Instance.Convert(RoundValue(customUnit, CurrentInterationParameters[i]), customUnit, unit);
                                        }
                                    }
                                    else
                                    {
                                        parInoCalib.Value = Units.Instance.Convert(RoundValue(customUnit, CurrentInterationParameters[i]), customUnit, unit);
                                    }
                                }
                            }
                        }
                    }
                    // The rerun refreshes the comparators' indicators, so the indicator lines
                    // printed below belong to the best parameters.
                    await StartSimulationAsync().ConfigureAwait(false);
                }

                //Best parameters string

                for (int i = 0; i <= _calibrParameters.Count - 1; i++)
                {
                    // Printed values come from CurrentInterationParameters. When the last
                    // iteration was the best one, they were not replaced above and still hold that
                    // iteration's values.
                    customUnit = _calibrParameters[i].CustomUnit;
                    if (_calibrParameters[i].DifferentZones)
                    {
                        auxBestSolution.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " - " + _parameterZones[i] + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])));
                    }
                    else
                    {
                        auxBestSolution.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])));
                    }
                }
            }

            //Calibration Indicators

            if (_selectedComparator.Count == 1)
            {
                // Indicator values are read after any rerun above, so they describe the model in
                // the state the run leaves it.
                auxBestSolution.AppendLine("Best indicators values for selected comparator: " + _selectedComparator[0].FullName);
                for (int i = 0; i <= _selectedComparator[0].Indicators.Count - 1; i++)
                {
                    auxBestSolution.AppendLine("\t" + _selectedComparator[0].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[0].Indicators[i].Value));
                }
            }
            else
            {
                for (int u = 0; u <= _selectedComparator.Count - 1; u++)
                {
                    auxBestSolution.AppendLine("Best indicators values for selected comparator " + (u + 1) + ": " + _selectedComparator[u].FullName);

                    for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                    {
                        auxBestSolution.AppendLine("\t" + _selectedComparator[u].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[u].Indicators[i].Value));
                    }
                }
            }

            auxBestSolution.AppendLine("Best OF value = " + RSApplication.ToInvariantString(BestOF));

            StringBestSolution = auxBestSolution.ToString();

            return true;
        }

        /// <summary>
        /// Builds one report line per calibration parameter from the values now in the model. A
        /// zone parameter scans the objects of its type in its zone and prints "Different Values"
        /// once two of them disagree; otherwise it prints their shared value. A parameter without
        /// zones prints "Different Values" when NeverEnabledFromModel is set. Otherwise it prints
        /// the custom value of the first object of its type, or nothing when no such object or
        /// parameter exists.
        /// </summary>
        private string WriteInitialParameters()
        {
            var auxParameters = new StringBuilder();
            for (int i = 0; i <= _calibrParameters.Count - 1; i++)
            {
                var customUnit = _calibrParameters[i].CustomUnit;
                if (_calibrParameters[i].DifferentZones)
                {
                    // The set only ever holds the first value seen. The zone must contain at least
                    // one object of the type carrying the parameter, or First() below throws on
                    // the empty set.
                    var allValues = new HashSet<double>();
                    var areDifferentValue = false;
                    for (int paramInd = 0; paramInd <= _calibrModels.Count - 1; paramInd++)
                    {
                        // Once a disagreement is found, the remaining objects are skipped, since
                        // the printed text can no longer change.
                        if (!areDifferentValue)
                        {
                            if (_calibrParameters[i].Tipo == _calibrModels[paramInd].Type & _parameterZones[i] == _calibrModels[paramInd].Zone)
                            {
                                foreach (var par in _calibrModels[paramInd].Parameters)
                                {
                                    if (par.Name == _calibrParameters[i].Name)
                                    {
                                        if (allValues.Count == 0)
                                            allValues.Add(par.Value);
                                        else
                                        {
                                            if (!allValues.Contains(par.Value))
                                                areDifferentValue = true;
                                        }
                                        // The search within one object stops at the first
                                        // parameter with the wanted name.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (areDifferentValue)
                        auxParameters.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " - Zone " + _parameterZones[i] + " = " + "Different Values");
                    else
                        auxParameters.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " - Zone " + _parameterZones[i] + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, allValues.First())));
                }
                else
                {
                    if (_calibrParameters[i].NeverEnabledFromModel)
                    {
                        auxParameters.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " = " + "Different Values");
                    }
                    else
                    {
                        var ho = _calibrModels.FirstOrDefault(model => model.Type == _calibrParameters[i].Tipo);
                        if (ho != null)
                        {
                            var par = ho.Parameters.FirstOrDefault(pp => pp.Name == _calibrParameters[i].Name);
                            if (par != null)
                            {
                                auxParameters.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, par.CustomValue)));
                            }
                        }
                    }
                }
            }
            return auxParameters.ToString();
        }

        /// <summary>
        /// Run the calibration.
        /// </summary>
        public void RunCalibration(List<CalibrationParameter> calibrParameters, List<string> parameterZones, List<HydroObject> calibrModels, List<Comparator> selectedComparator, double[] weightVect, string configName, string configOrder)
        {
            // The type chosen here routes later ObjFuncCalculation calls to CalibrationObjFunc.
            // The settings below stay in fields for the whole run and are read by every iteration.
            _selectedAlgorithmType = AlgorithmType.Calibration;

            // Only the parameter list is checked for null. The other lists are used without a
            // check, starting with PreCalibration.
            _calibrParameters = calibrParameters ?? throw new ArgumentNullException(nameof(calibrParameters));
            _calibrModels = calibrModels;
            _selectedComparator = selectedComparator;
            _vectorWeight = weightVect;
            _parameterZones = parameterZones;
            ConfigName = configName;
            ConfigOrder = configOrder;

            // Blocks until the starting simulation and reports are done. A fatal model or a
            // non-finite indicator returns here, before any start value is drawn.
            if (!PreCalibration().Result) return;

            // A seed of zero or below becomes 123456, so runs with the same configured seed draw
            // the same random start values.
            long rnSeed = Rninit(Seed);

            double[] parValue = new double[_calibrParameters.Count];
            double[] parMinValue = new double[_calibrParameters.Count];
            double[] parMaxValue = new double[_calibrParameters.Count];

            for (int i = 0; i < _calibrParameters.Count; i++)
            {
                //Parameters min and max possible values
                parMinValue[i] = RSApplication.DoubleFromInvariantString(_calibrParameters[i].CustomMinValue);
                // Bounds are parsed from invariant-culture strings in custom units, the same unit
                // that the write-back converts from.
                parMaxValue[i] = RSApplication.DoubleFromInvariantString(_calibrParameters[i].CustomMaxValue);

                //Initial values

                if (_calibrParameters[i].FromModel)
                {
                    // With zones, the start value is the custom value from the first object of the
                    // type in the parameter's zone. The outer break stops at that object even when
                    // it lacks the parameter, and the start value then stays 0.
                    if (_calibrParameters[i].DifferentZones)
                    {
                        for (int iCalib = 0; iCalib <= _calibrModels.Count - 1; iCalib++)
                        {
                            if (_calibrParameters[i].Tipo == _calibrModels[iCalib].Type & _parameterZones[i] == _calibrModels[iCalib].Zone)
                            {
                                foreach (var par in _calibrModels[iCalib].Parameters)
                                {
                                    if (par.Name == _calibrParameters[i].Name)
                                    {
                                        parValue[i] = par.CustomValue;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Without zones, the first object of the type supplies the start value. No
                        // matching object or parameter leaves it at 0.
                        var ho = _calibrModels.FirstOrDefault(model => model.Type == _calibrParameters[i].Tipo);
                        if (ho != null)
                        {
                            var par = ho.Parameters.FirstOrDefault(pp => pp.Name == _calibrParameters[i].Name);
                            if (par != null)
                            {
                                parValue[i] = par.CustomValue;
                            }
                        }
                    }
                }
                else
                {
                    // An initial value of "-" asks for a uniform random start in the range. For
                    // example, min 0.5, max 2 and a draw of 0.2 give 0.2 × 1.5 + 0.5 = 0.8. Each
                    // draw advances rnSeed, so the parameter order changes which value each
                    // parameter gets.
                    if (_calibrParameters[i].InitialValue != "-")
                    {
                        parValue[i] = RSApplication.DoubleFromInvariantString(_calibrParameters[i].InitialValue);
                    }
                    else
                    {
                        double xMax = RSApplication.DoubleFromInvariantString(calibrParameters[i].CustomMaxValue);
                        double xMin = RSApplication.DoubleFromInvariantString(calibrParameters[i].CustomMinValue);
                        parValue[i] = Urand(ref rnSeed) * (xMax - xMin) + xMin;
                    }

                }
            }

            // The generator state after the start draws is handed on, so the search continues the
            // same random sequence.
            RunAlgorithm(parValue, parMinValue, parMaxValue, rnSeed);

            // PostCalibration only ever returns true, so EndAlgorithm runs after every search that
            // started.
            if (!PostCalibration().Result) return;

            EndAlgorithm();
        }

        /// <summary>
        /// Objective function for calibration.
        /// </summary>
        private async Task<double> CalibrationObjFunc()
        {
            UnitEnum customUnit;
            // Writes the current trial values into every matching model parameter before
            // simulating. Values are rounded in the custom unit, to 7 or 15 digits, and converted
            // to the model unit, and zone parameters change only objects in their own zone.
            foreach (HydroObject oCalib in _calibrModels)
            {
                foreach (Parameter parInoCalib in oCalib.Parameters)
                {
                    for (int i = 0; i <= _calibrParameters.Count - 1; i++)
                    {
                        if (oCalib.Type == _calibrParameters[i].Tipo & parInoCalib.Name == _calibrParameters[i].Name)
                        {
                            customUnit = parInoCalib.CustomUnit;
                            var unit = parInoCalib.Unit;
                            if (_calibrParameters[i].DifferentZones)
                            {
                                if (oCalib.Zone == _parameterZones[i])
                                {
                                    parInoCalib.Value = Units.Instance.Convert(RoundValue(customUnit, CurrentInterationParameters[i]), customUnit, unit);
                                }
                            }
                            else
                            {
                                parInoCalib.Value = Units.Instance.Convert(RoundValue(customUnit, CurrentInterationParameters[i]), customUnit, unit);
                            }
                        }
                    }
                }
            }

            // Stop is checked before and after the simulation. A stopped iteration returns 0
            // without counting, scoring, logging or touching the best solution.
            if (Stop) return 0;

            await StartSimulationAsync().ConfigureAwait(false);

            if (Stop) return 0;

            // Scored like the starting value: weighted indicator values to maximize are added and
            // absolute weighted values to minimize are subtracted, over every comparator.
            double functionValue = 0;

            for (int u = 0; u <= _selectedComparator.Count - 1; u++)
            {
                for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                {
                    if (Math.Abs(_vectorWeight[i]) > 1.0E-19)
                    {
                        if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue - 1) < 1.0E-19)
                        {
                            functionValue = functionValue + _vectorWeight[i] * _selectedComparator[u].Indicators[i].Value;
                        }
                        else if (Math.Abs(_selectedComparator[u].Indicators[i].ObjectiveValue) < 1.0E-19)
                        {
                            functionValue = functionValue - Math.Abs(_vectorWeight[i] * _selectedComparator[u].Indicators[i].Value);
                        }
                    }
                }
            }

            // Iteration counts only completed simulations, so the report numbering follows on from
            // the starting run at 0.
            Iteration += 1;

            // The comparison is strictly greater, so an iteration that ties the best keeps the
            // earlier one, including the model's own parameters at iteration 0.
            if (functionValue > BestOF)
            {
                BestOF = functionValue;
                BestOFIteration = Iteration;

                for (int i = 0; i < _calibrParameters.Count; i++)
                {
                    // The values are copied element by element, so later changes to
                    // CurrentInterationParameters by the search leave the stored best unchanged.
                    _bestParameters[i] = CurrentInterationParameters[i];
                }

                var _bestParametersIndicators = new StringBuilder();
                _bestParametersIndicators.AppendLine("Best parameters:");

                //Parameters

                for (int i = 0; i <= _calibrParameters.Count - 1; i++)
                {
                    customUnit = _calibrParameters[i].CustomUnit;
                    if (_calibrParameters[i].DifferentZones)
                    {
                        _bestParametersIndicators.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " - Zone " + _parameterZones[i] + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])));
                    }
                    else
                    {
                        _bestParametersIndicators.AppendLine("\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])));
                    }
                }

                //Calibration Indicators

                if (_selectedComparator.Count == 1)
                {
                    _bestParametersIndicators.AppendLine("Best indicators values for selected comparator: " + _selectedComparator[0].FullName);
                    for (int i = 0; i <= _selectedComparator[0].Indicators.Count - 1; i++)
                    {
                        _bestParametersIndicators.AppendLine("\t" + _selectedComparator[0].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[0].Indicators[i].Value));
                    }
                }
                else
                {
                    for (int u = 0; u <= _selectedComparator.Count - 1; u++)
                    {
                        _bestParametersIndicators.AppendLine("Best indicators values for selected comparator " + (u + 1) + ": " + _selectedComparator[u].FullName);
                        for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                        {
                            _bestParametersIndicators.AppendLine("\t" + _selectedComparator[u].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[u].Indicators[i].Value));
                        }
                    }
                }

                StringBestSolution = "Best OF value = " + RSApplication.ToInvariantString(BestOF) + "\n" + _bestParametersIndicators.ToString();

                // Only improving iterations replace the plotted simulated series. The observed
                // series and dates stay as captured before the search.
                for (int i = 0; i <= _selectedComparator.Count - 1; i++)
                {
                    var simulated = _selectedComparator[i].Results[1].GetValues().ToList();
                    CalibrationSimulated[_selectedComparator[i].Guid] = simulated;
                }
            }

            // _stringProcessF keeps the iteration count and best value for the final summary,
            // while StringProcess shows only the running iteration number. Both are rebuilt from
            // the fixed header each time rather than appended to.
            _stringProcessF = _baseStringProcess + "-----------------------------------------\nIterations: " + Iteration + "\n\nBest OF value = " + RSApplication.ToInvariantString(BestOF) + "\n";
            StringProcess = _baseStringProcess + "-----------------------------------------\nIteration " + Iteration + "\n";

            // Current parameters and indicators are reported for every scored iteration, whether
            // it improved or not.
            string auxCurrentParameters = "Current parameters:\n";
            for (int i = 0; i <= _calibrParameters.Count - 1; i++)
            {
                customUnit = _calibrParameters[i].CustomUnit;
                if (_calibrParameters[i].DifferentZones)
                {
                    auxCurrentParameters = auxCurrentParameters + "\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " - Zone " + _parameterZones[i] + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])) + "\n";
                }
                else
                {
                    auxCurrentParameters = auxCurrentParameters + "\t" + Enum.GetName(typeof(ObjectsType), _calibrParameters[i].Tipo) + " - " + _calibrParameters[i].Name + " = " + RSApplication.ToInvariantString(RoundValue(customUnit, CurrentInterationParameters[i])) + "\n";
                }
            }

            string auxIndicators = "";
            if (_selectedComparator.Count == 1)
            {
                auxIndicators = auxIndicators + "Current indicators values for selected comparator: " + _selectedComparator[0].FullName;
                for (int i = 0; i <= _selectedComparator[0].Indicators.Count - 1; i++)
                {
                    auxIndicators = auxIndicators + "\n\t" + _selectedComparator[0].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[0].Indicators[i].Value);
                }
                auxIndicators += "\n";
            }
            else
            {
                for (int u = 0; u <= _selectedComparator.Count - 1; u++)
                {
                    auxIndicators = auxIndicators + "Current indicators values for selected comparator " + (u + 1) + ": " + _selectedComparator[u].FullName;
                    for (int i = 0; i <= _selectedComparator[u].Indicators.Count - 1; i++)
                    {
                        auxIndicators = auxIndicators + "\n\t" + _selectedComparator[u].Indicators[i].Name + " = " + RSApplication.ToInvariantString(_selectedComparator[u].Indicators[i].Value);
                    }
                    auxIndicators += "\n";
                }
            }

            StringCurrentIteration = "Iteration " + Iteration + "\n" + auxCurrentParameters + auxIndicators + "Current OF value = " + RSApplication.ToInvariantString(functionValue) + "\n";
            // The log only grows during a run and is cleared by the next PreCalibration or
            // PreOptimization.
            _stringAllIterations += StringCurrentIteration;

            // The score is published last, after every text is updated, so CurrentOFchanged
            // handlers see this iteration's strings.
            UpdateOFValue(functionValue);
            return functionValue;
        }

        /// <summary>
        /// Find the value from a serie.
        /// </summary>
        private double OFValueFromSerie(SerieToObjFunct currentSoF)
        {
            double ofValueFromSerie = 0;
            // The result series is found on the referenced object by matching the parameter long
            // name. With no match, the value is 0 and no conversion is applied.
            var currentResultSerie = currentSoF.SeriesReference.HydroObject.Results.FirstOrDefault(rr => rr.Parameter.LongName == currentSoF.SeriesReference.Parameter.LongName);
            if (currentResultSerie == null) return ofValueFromSerie;

            // Max, Min and Average throw on an empty series. For example, values 1, 2 and 6 give
            // 6, 1 and 3.
            float[] results = currentResultSerie.GetValues();
            switch (currentSoF.SelectedValue)
            {
                case ValuesFunctionTypeEnum.Max:
                    ofValueFromSerie = results.Max();
                    break;
                case ValuesFunctionTypeEnum.Min:
                    ofValueFromSerie = results.Min();
                    break;
                case ValuesFunctionTypeEnum.Average:
                    ofValueFromSerie = results.Average();
                    break;
                case ValuesFunctionTypeEnum.Date:
                    // Date mode pairs the values with the solver's saved times and interpolates
                    // linearly at KthDate, passed as an OLE Automation date.
                    var pp = new Points(RsModel.ActiveProject.Solver.SavedTimes.GetDateTimes(), results);
                    ofValueFromSerie = pp.InterpolateLinear(currentSoF.KthDate.ToOADate());
                    break;
            }

            // If serie is convertible then convert.
            return currentSoF.Convert ? currentSoF.ConverterPoints.Interpolate(ofValueFromSerie) : ofValueFromSerie;
        }

        /// <summary>
        /// Find the OF from series.
        /// </summary>
        private double ObjectiveFunctionsAndTotalOF()
        {
            // Each series value is stored on the series itself, where the report texts read it,
            // and then enters the total with a sign set by its mode. For example, a maximized
            // series at 10 with weight 2 and a minimized one at 4 with weight 1 give 20 − 4 = 16.
            // Any other mode stores its value but adds nothing.
            double totalOF = 0;
            foreach (SerieToObjFunct currentSoF in _seriesToObjFunc)
            {
                currentSoF.ObjectiveFunction = OFValueFromSerie(currentSoF);
                switch (currentSoF.SelectedMode)
                {
                    case ObjFuncModeEnum.Maximize:
                        totalOF += currentSoF.Weight * currentSoF.ObjectiveFunction;
                        break;
                    case ObjFuncModeEnum.Minimize:
                        totalOF -= currentSoF.Weight * currentSoF.ObjectiveFunction;
                        break;
                }
            }
            return totalOF;
        }

        /// <summary>
        /// Assign planner parameters.
        /// </summary>
        private string AssignPlannerParameters(double[] paramToAssign)
        {
            // Reads the vector in the same order RunOptimizator fills it. Checked conditions come
            // first, then for each time rule its start hour, end hour, start date and end date,
            // then for each output rule its specific value, coefficient A and coefficient B. Each
            // checked item takes the next entry, and the returned text has one line per assigned
            // value.
            string nameValueParam = string.Empty;
            int cont = 0;
            foreach (ConditionOpt co in _conditionOptList)
            {
                if (co.IsSpecValueChecked)
                {
                    co.Condition.Value = paramToAssign[cont];
                    nameValueParam = nameValueParam + co.PlannerName + " - " + co.RuleName + " - " + co.Condition.Name + (co.Condition.FromHO ? " - From HO: " : " - From Input: ") +
                        co.Condition.CustomValue + "\n";
                    cont++;
                }
            }

            foreach (TimeOpt to in _timeOptList)
            {
                if (to.IsStartHourChecked)
                {
                    // Hour entries are seconds after the minimum. With MinStartHour 06:00 and an
                    // entry of 1800, the start hour becomes 06:30, stored back as invariant text.
                    to.Rule.StartHour = RSApplication.ToInvariantString(RSApplication.TimeSpanFromInvariantString(to.MinStartHour).Add(TimeSpan.FromSeconds(paramToAssign[cont])));
                    nameValueParam = nameValueParam + to.PlannerName + " - " + to.Rule.Name + " - Start Hour: " + to.Rule.StartHour + "\n";
                    cont++;
                }

                if (to.IsEndHourChecked)
                {
                    to.Rule.EndHour = RSApplication.ToInvariantString(RSApplication.TimeSpanFromInvariantString(to.MinEndHour).Add(TimeSpan.FromSeconds(paramToAssign[cont])));
                    nameValueParam = nameValueParam + to.PlannerName + " - " + to.Rule.Name + " - End Hour: " + to.Rule.EndHour + "\n";
                    cont++;
                }

                if (to.IsStartDateChecked)
                {
                    // Date entries are also seconds after the minimum date, so 86400 moves the
                    // start one day past MinStartDate.
                    to.Rule.DateStart = to.MinStartDate.AddSeconds(paramToAssign[cont]);
                    nameValueParam = nameValueParam + to.PlannerName + " - " + to.Rule.Name + " - Start Date: " + RSApplication.ToInvariantString(to.Rule.DateStart) + "\n";
                    cont++;
                }

                if (to.IsEndDateChecked)
                {
                    to.Rule.DateEnd = to.MinEndDate.AddSeconds(paramToAssign[cont]);
                    nameValueParam = nameValueParam + to.PlannerName + " - " + to.Rule.Name + " - End Date: " + RSApplication.ToInvariantString(to.Rule.DateEnd) + "\n";
                    cont++;
                }
            }

            foreach (OutputOpt ro in _outputOptList)
            {
                if (ro.IsSpecValueChecked)
                {
                    ro.Rule.ValueFromValue = paramToAssign[cont];
                    nameValueParam = nameValueParam + ro.PlannerName + " - " + ro.Rule.Name + " - Specific Value: " + ro.Rule.CustomValueFromValue + "\n";
                    cont++;
                }

                if (ro.IsAChecked)
                {
                    // Coefficient A is stored as invariant text, while coefficient B and the
                    // specific value are stored as numbers.
                    ro.Rule.RatioCoeffA = RSApplication.ToInvariantString(paramToAssign[cont]);
                    nameValueParam = nameValueParam + ro.PlannerName + " - " + ro.Rule.Name + " - Coeff. A: " + ro.Rule.RatioCoeffA + "\n";
                    cont++;
                }

                if (ro.IsBChecked)
                {
                    ro.Rule.RatioCoeffB = paramToAssign[cont];
                    nameValueParam = nameValueParam + ro.PlannerName + " - " + ro.Rule.Name + " - Coeff. B: " + ro.Rule.CustomRatioCoeffB + "\n";
                    cont++;
                }
            }
            return nameValueParam;
        }

        /// <summary>
        /// Run before the optimization.
        /// </summary>
        private async Task<bool> PreOptimization(int nopt)
        {
            //Key changed (to force the rebuild of the UI)
            OnPropertyChanged(() => ConfigDescription);

            //Run model for calculation
            var auxProcess = new StringBuilder();
            // Follows the same steps as PreCalibration, without the parameter export, the
            // indicator checks or the plotting data. The starting score comes from the objective
            // series instead of indicators.
            auxProcess.AppendLine("Start: " + DateTime.Now);
            auxProcess.AppendLine("Algorithm: " + AlgorithmName);

            StringBeforeOpt = "";
            StringBestSolution = "";
            StringCurrentIteration = "";
            _stringAllIterations = "";

            Iteration = 0;

            try
            {
                // As in calibration, only a fatal model stops the run when the starting simulation
                // throws.
                await StartSimulationAsync().ConfigureAwait(false);
            }
            catch
            {
                if (RsModel.ActiveProject.Model.ModelValidity.IsFatal)
                {
                    auxProcess.AppendLine("The model has fatal errors and cannot be optimized.");
                    auxProcess.AppendLine("End: " + DateTime.Now);

                    StringProcess = auxProcess.ToString();

                    return false;
                }
            }

            auxProcess.AppendLine("-----------------------------------------");
            auxProcess.AppendLine("Objective Function (OF) to maximize:");

            // The formula lists each series as sign, weight and name, separated by spaces. For
            // example, a maximized series named Flow with weight 2 and a minimized one named Level
            // with weight 1 give "+2*Flow -1*Level".
            auxProcess.AppendLine("OF = " + string.Join(" ", _seriesToObjFunc.Select(x => (x.SelectedMode == ObjFuncModeEnum.Maximize ? "+" : "-") + x.Weight + "*" + x.ResultName)));

            var auxBeforOpt = new StringBuilder();
            auxBeforOpt.AppendLine("Iteration 0 (before optimization) with parameters from model");
            auxBeforOpt.AppendLine();
            auxBeforOpt.AppendLine("Initial parameters:");

            //Parameters
            foreach (ConditionOpt co in _conditionOptList)
            {
                // Every condition is listed here whether checked or not, while time and output
                // items appear only when checked.
                auxBeforOpt.AppendLine(co.PlannerName + " " + co.RuleName + " - " + co.Condition.Name + (co.Condition.FromHO ? " - From HO: " : " - From Input: ") +
                    co.Condition.CustomValue);
            }

            foreach (TimeOpt to in _timeOptList)
            {
                if (to.IsStartHourChecked)
                {
                    auxBeforOpt.AppendLine(to.PlannerName + " " + to.Rule.Name + " - Start Hour: " + to.Rule.StartHour);
                }

                if (to.IsEndHourChecked)
                {
                    auxBeforOpt.AppendLine(to.PlannerName + " " + to.Rule.Name + " - End Hour: " + to.Rule.EndHour);
                }

                if (to.IsStartDateChecked)
                {
                    auxBeforOpt.AppendLine(to.PlannerName + " " + to.Rule.Name + " - Start Date: " + RSApplication.ToInvariantString(to.Rule.DateStart));
                }

                if (to.IsEndDateChecked)
                {
                    auxBeforOpt.AppendLine(to.PlannerName + " " + to.Rule.Name + " - End Date: " + RSApplication.ToInvariantString(to.Rule.DateEnd));
                }
            }

            foreach (OutputOpt ro in _outputOptList)
            {
                if (ro.IsSpecValueChecked)
                {
                    auxBeforOpt.AppendLine(ro.PlannerName + " " + ro.Rule.Name + " - Specific Value: " + ro.Rule.CustomValueFromValue);
                }
                if (ro.IsAChecked)
                {
                    auxBeforOpt.AppendLine(ro.PlannerName + " " + ro.Rule.Name + " - Coeff. A: " + ro.Rule.RatioCoeffA);
                }
                if (ro.IsBChecked)
                {
                    auxBeforOpt.AppendLine(ro.PlannerName + " " + ro.Rule.Name + " - Coeff. B: " + ro.Rule.RatioCoeffB);
                }
            }

            //Calibration OF
            _initialOFvalue = ObjectiveFunctionsAndTotalOF();
            // The call just above stored each series' current value, which this loop prints.
            auxBeforOpt.AppendLine("Current objective values:");
            foreach (SerieToObjFunct sof in _seriesToObjFunc)
            {
                auxBeforOpt.AppendLine(sof.ResultName + ": " + sof.ObjectiveFunction);
            }
            // Numbers in the optimization texts are joined using the current culture, unlike the
            // invariant formatting of the calibration texts.
            auxBeforOpt.AppendLine("Initial OF value = \t" + _initialOFvalue);

            StringProcess = auxProcess.ToString();
            _baseStringProcess = auxProcess.ToString();
            _stringProcessF = auxProcess.ToString();
            StringBeforeOpt = auxBeforOpt.ToString();
            BestOFIteration = 0;
            BestOF = _initialOFvalue;
            UpdateOFValue(_initialOFvalue);
            StringBestSolution = "Best OF value = " + BestOF + "\n(from iteration 0 with parameters from model)\n";

            // Sized by nopt, the count of checked items. RunOptimizator then fills it with the
            // random start values.
            _bestParameters = new double[nopt];

            return true;
        }

        /// <summary>
        /// Run after the optimization.
        /// </summary>
        private async Task<bool> PostOptimization()
        {
            var finalProcess = new StringBuilder(_stringProcessF);
            finalProcess.AppendLine("-----------------------------------------");
            if (Stop)
            {
                finalProcess.AppendLine("The user canceled the process.");
                finalProcess.AppendLine("The best parameters stored by the algorithm have been inserted in the model.");
            }
            else
            {
                finalProcess.AppendLine("Optimization achieved.");
                finalProcess.AppendLine(StopCriteriaMessage);
                finalProcess.AppendLine("The parameters have been inserted in the model.");
            }

            finalProcess.AppendLine("Please, save the model or export the parameters if you want to keep the optimization parameters.");
            finalProcess.AppendLine("-----------------------------------------");
            finalProcess.AppendLine("End: " + DateTime.Now);

            StringProcess = finalProcess.ToString();

            var auxBestSolution = new StringBuilder();
            auxBestSolution.AppendLine("Best parameters:");

            // Equal best and start values only add a note. The assignment below runs either way
            // and writes _bestParameters into the planner rules.
            if (Math.Abs(BestOF - _initialOFvalue) < 1.0E-19)
            {
                auxBestSolution.AppendLine("(from iteration 0 with parameters from model)");
            }

            // The stored best vector goes back into the planner rules, and the returned lines
            // serve as the best-parameter list.
            string nameValueParam = AssignPlannerParameters(_bestParameters);
            auxBestSolution.AppendLine(nameValueParam);


            // The model is simulated again when the run was stopped or the last score differs from
            // the best, so the results match the assigned rules. The objective values printed
            // below are those stored by the last ObjectiveFunctionsAndTotalOF call.
            if (Stop || Math.Abs(BestOF - ObjectiveFunction) > 1.0E-19)
            {
                await StartSimulationAsync().ConfigureAwait(false);
            }

            auxBestSolution.AppendLine("Best objective values:");
            foreach (SerieToObjFunct sof in _seriesToObjFunc)
            {
                auxBestSolution.AppendLine(sof.ResultName + ": " + sof.ObjectiveFunction);
            }

            auxBestSolution.AppendLine("Best OF value = " + BestOF);
            StringBestSolution = auxBestSolution.ToString();

            return true;
        }

        /// <summary>
        /// Run the optimization.
        /// </summary>
        public void RunOptimizator(List<SerieToObjFunct> seriesToObjFunc, List<OutputOpt> ruleOptList, List<ConditionOpt> conditionOptList, List<TimeOpt> timeOptList, string configName, string configOrder)
        {
            // Later ObjFuncCalculation calls go to OptimizationObjFunc.
            _selectedAlgorithmType = AlgorithmType.Optimization;

            _seriesToObjFunc = seriesToObjFunc;
            _outputOptList = ruleOptList;
            _conditionOptList = conditionOptList;
            _timeOptList = timeOptList;
            ConfigName = configName;
            ConfigOrder = configOrder;

            // nopt counts every checked box, one vector entry per box, so it equals the number of
            // entries that AssignPlannerParameters consumes.
            int nopt = _outputOptList.Count(ro => ro.IsSpecValueChecked) + _outputOptList.Count(ro => ro.IsAChecked) + _outputOptList.Count(ro => ro.IsBChecked) +
                _conditionOptList.Count(co => co.IsSpecValueChecked) + _timeOptList.Count(to => to.IsStartDateChecked) + _timeOptList.Count(to => to.IsEndDateChecked) + _timeOptList.Count(to => to.IsStartHourChecked) + _timeOptList.Count(to => to.IsEndHourChecked);

            if (!PreOptimization(nopt).Result) return;

            long rnSeed = Rninit(Seed);

            double[] parValue = new double[nopt];
            double[] parMinValue = new double[nopt];
            double[] parMaxValue = new double[nopt];

            int i = 0;

            // Each start value is a uniform draw in its item's range and also becomes the initial
            // best vector. The fill order must stay the same as in AssignPlannerParameters.
            foreach (ConditionOpt co in _conditionOptList.Where(copt => copt.IsSpecValueChecked))
            {
                parMinValue[i] = co.MinSpecValue;
                parMaxValue[i] = co.MaxSpecValue;
                parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                _bestParameters[i] = parValue[i];
                i++;
            }

            foreach (TimeOpt to in _timeOptList)
            {
                if (to.IsStartHourChecked)
                {
                    // Hour and date items are searched as seconds after their minimum. For
                    // example, a range from 06:00 to 08:00 gives bounds 0 and 7200.
                    parMinValue[i] = 0;
                    parMaxValue[i] = RSApplication.TimeSpanFromInvariantString(to.MaxStartHour).Subtract(RSApplication.TimeSpanFromInvariantString(to.MinStartHour)).TotalSeconds;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }

                if (to.IsEndHourChecked)
                {
                    parMinValue[i] = 0;
                    parMaxValue[i] = RSApplication.TimeSpanFromInvariantString(to.MaxEndHour).Subtract(RSApplication.TimeSpanFromInvariantString(to.MinEndHour)).TotalSeconds;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }

                if (to.IsStartDateChecked)
                {
                    parMinValue[i] = 0;
                    parMaxValue[i] = to.MaxStartDate.Subtract(to.MinStartDate).TotalSeconds;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }

                if (to.IsEndDateChecked)
                {
                    parMinValue[i] = 0;
                    parMaxValue[i] = to.MaxEndDate.Subtract(to.MinEndDate).TotalSeconds;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }
            }

            foreach (OutputOpt ro in _outputOptList)
            {
                if (ro.IsSpecValueChecked)
                {
                    parMinValue[i] = ro.MinSpecValue;
                    parMaxValue[i] = ro.MaxSpecValue;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }

                if (ro.IsAChecked)
                {
                    parMinValue[i] = ro.MinAValue;
                    parMaxValue[i] = ro.MaxAValue;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }

                if (ro.IsBChecked)
                {
                    parMinValue[i] = ro.MinBValue;
                    parMaxValue[i] = ro.MaxBValue;
                    parValue[i] = Urand(ref rnSeed) * (parMaxValue[i] - parMinValue[i]) + parMinValue[i];
                    _bestParameters[i] = parValue[i];
                    i++;
                }
            }

            // The search starts from the drawn values, with the generator state carried on.
            RunAlgorithm(parValue, parMinValue, parMaxValue, rnSeed);

            // PostOptimization only ever returns true, so EndAlgorithm follows every search that
            // started.
            if (!PostOptimization().Result) return;

            EndAlgorithm();
        }

        /// <summary>
        /// Objective function for optimization.
        /// </summary>
        private async Task<double> OptimizationObjFunc()
        {
            // The rules are updated before the Stop check, so a stopped iteration leaves the trial
            // values in the planner until PostOptimization assigns the best vector.
            string nameValueParameters = AssignPlannerParameters(CurrentInterationParameters);

            if (Stop) return 0;

            await StartSimulationAsync().ConfigureAwait(false);

            if (Stop) return 0;

            // This call also refreshes each series' stored value, which the texts below read.
            double functionValue = ObjectiveFunctionsAndTotalOF();

            Iteration += 1;

            // The comparison is strictly greater, as in calibration. The copy runs over the length
            // of CurrentInterationParameters, which must not exceed nopt.
            if (functionValue > BestOF)
            {
                BestOF = functionValue;
                BestOFIteration = Iteration;

                for (int i = 0; i < CurrentInterationParameters.Length; i++)
                {
                    _bestParameters[i] = CurrentInterationParameters[i];
                }

                var _bestParametersIndicators = new StringBuilder();
                _bestParametersIndicators.AppendLine("Best parameters:");
                _bestParametersIndicators.AppendLine(nameValueParameters);

                _bestParametersIndicators.AppendLine("Best objectives values:");
                foreach (SerieToObjFunct sof in _seriesToObjFunc)
                {
                    _bestParametersIndicators.AppendLine(sof.ResultName + ": " + sof.ObjectiveFunction);
                }

                StringBestSolution = _bestParametersIndicators + "\nBest OF value = " + BestOF;
            }

            // As in calibration, the summary keeps the count and best value, and the display text
            // shows only the running iteration.
            _stringProcessF = _baseStringProcess + "-----------------------------------------\nIterations: " + Iteration + "\n\nBest OF value = " + BestOF + "\n";
            StringProcess = _baseStringProcess + "-----------------------------------------\nIteration " + Iteration + "\n";

            var auxCurrentIteration = new StringBuilder();
            auxCurrentIteration.AppendLine("Iteration " + Iteration);
            auxCurrentIteration.AppendLine("Current parameters:");
            auxCurrentIteration.AppendLine(nameValueParameters);
            auxCurrentIteration.AppendLine("Current objective values:");
            foreach (SerieToObjFunct sof in _seriesToObjFunc)
            {
                auxCurrentIteration.AppendLine(sof.ResultName + ": " + sof.ObjectiveFunction);
            }
            auxCurrentIteration.AppendLine("Current OF value = " + functionValue);

            StringCurrentIteration = auxCurrentIteration.ToString();
            _stringAllIterations += StringCurrentIteration;

            // The score is published after every text is updated, so CurrentOFchanged handlers see
            // this iteration's strings.
            UpdateOFValue(functionValue);
            return functionValue;
        }

        /// <summary>
        /// Generate a random number.
        /// </summary>
        public virtual double Urand(ref long iseed)
        {
            // A seed of zero or below is replaced by 123456 before drawing. Ran0 updates iseed in
            // place, so repeated calls on the same variable walk one sequence, and the result
            // never exceeds RNMX, just below 1.
            if (!(iseed > 0))
                iseed = 123456;
            double value = Ran0(ref iseed);
            return value;
        }

        /// <summary>
        /// Initializes.
        /// </summary>
        public virtual long Rninit(int seed)
        {
            // Turns the configured Seed into the generator state. A seed of zero or below becomes
            // 123456.
            if (!(seed > 0))
            {
                seed = 123456;
            }
            return seed;
        }

        /// <summary>
        /// Allows the calculation of a random variable.
        /// </summary>
        public virtual double Ran0(ref long seed)
        {
            // The new state is scaled by AM into a fraction, and Mini caps it at RNMX so that the
            // result stays below 1.
            double AM = 4.656612875245797E-10;
            double EPSILON = 0.00000012;
            double RNMX = 1 - EPSILON;
            // For example, seed 123456 gives d of about 2.775, which Convert.ToInt64 rounds to k =
            // 3. The new state is then 48271 × (123456 − 133464) − 3399 × 3 = −483106365, and
            // adding 2147483647 gives 1664377282. Truncating k to 2 gives the same 1664377282,
            // because 44488 × 48271 + 3399 equals 2147483647.
            double d = Convert.ToDouble(seed) / Convert.ToDouble(44488);
            long k = Convert.ToInt64(d);
            seed = 48271L * (seed - k * 44488L) - 3399L * k;
            if (seed < 0)
            {
                seed = seed + 2147483647L;
            }
            return Mini(seed * AM, RNMX);
        }

        /// <summary>
        /// Return the lower of the two arguments.
        /// </summary>
        public virtual double Mini(double x, double y) => y < x ? y : x;

        /// <summary>
        /// Return the higher of the two arguments.
        /// </summary>
        public virtual double Maxi(double x, double y) => y > x ? y : x;

        /// <summary>
        /// Raise an event when the OF has been changed.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);
    }
}
