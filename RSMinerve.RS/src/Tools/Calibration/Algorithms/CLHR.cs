/*
 * Calibrates model parameters by sampling a Latin hypercube over each parameter's custom bounds,
 * ranking the samples by objective value, and then running a Rosenbrock rotating-direction search
 * from each of the best few samples. Higher objective values count as better, both in the ranking
 * and in the search. Run stores its inputs in base-class state, copies the tuning settings into
 * working fields and seeds the private random generator, then calls RunCLHR, which calls
 * RosenBrock once per launch. Every objective evaluation goes through FUNCTN, which reads the
 * shared param array. The eight tuning settings are kept in step between the Parameters list and
 * the m-prefixed fields by fixed list index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System.Xml;
using RSMinerve.Base;

namespace RSMinerve.RS.Tools.Calibration.Algorithms
{
    /// <summary>
    /// Calibration model. Coupled latin hypercube with Rosenbrock.
    /// </summary>
    public class CLHR : CalibrationAlgorithm
    {
        /// <summary>
        /// Maximum number of iterations.
        /// </summary>
        private int mMaxIter = 2000;
        /// <summary>
        /// Random number for calculation of initial aleatory.
        /// </summary>
        private int mSeed;
        /// <summary>
        /// Factor applied to a direction's step after a successful move; 3 triples the step.
        /// </summary>
        private double malpha = 3.0;
        /// <summary>
        /// Factor applied to a direction's step after a failed move; the negative sign reverses the
        /// direction and -0.5 also halves the step.
        /// </summary>
        private double mBeta = -0.5;
        /// <summary>
        /// Number of Rosenbrock searches, each started from one of the best-ranked hypercube rows.
        /// </summary>
        private int mlaunches = 2;
        /// <summary>
        /// Return the divisions of the latin hypercube
        /// </summary>
        private int mDimHCL = 50;
        /// <summary>
        /// Number of step divisions for the Rosenbrock search
        /// </summary>
        private int mStepRos = 40;
        /// <summary>
        /// Return the error to calibrated values
        /// </summary>
        private double mError = 0.001;
        /// <summary>
        /// Return show partial results
        /// </summary>
        private bool? mPResult = false;

        /// <summary>
        /// Current best solution from Rosenbrock.
        /// </summary>
        private string valueRosenbrock;
        /// <summary>
        /// Generator state for Ran0; each draw replaces it, so the sequence depends only on the
        /// seed passed to Rninit.
        /// </summary>
        private long iseed;
        /// <summary>
        /// Lower bound per calibrated parameter; the hypercube grid and the Rosenbrock feasibility
        /// check both use it.
        /// </summary>
        private double[] Min;
        private double[] Max;

        /// <summary>
        /// Number of divisions of the latin hypercube
        /// </summary>
        private int DimHCL;

        /// <summary>
        /// Number of calibrated parameters; it sizes every per-parameter array and matrix.
        /// </summary>
        private long nopt;
        private long Lanzamientos;
        /// <summary>
        /// Candidate vector kept in step with param, which is the array FUNCTN actually reads.
        /// </summary>
        private double[] paramFN;
        /// <summary>
        /// Starting point handed from RunCLHR to RosenBrock, taken from one ranked hypercube row.
        /// </summary>
        private double[] ParamIniRosembrock;
        /// <summary>
        /// Objective value of that starting point, so the search accepts only moves that beat it.
        /// </summary>
        private double LastOF;
        private double[] param;
        private double[] X0;
        /// <summary>
        /// Initial step length per direction; RosenBrock restores the steps to these values after
        /// every rotation of the direction set.
        /// </summary>
        private double[] h0;
        private double Alpha;
        private double Beta;

        /// <summary>
        /// Number of step divisions for the Rosenbrock search.
        /// </summary>
        private long StepRos;

        /// <summary>
        /// Number of launches.
        /// </summary>
        private long launches;

        /// <summary>
        /// Minimum error.
        /// </summary>
        private double ErrorMin;

        /// <summary>
        /// Iteration cap, compared against the base-class Iteration counter in the Rosenbrock loop.
        /// </summary>
        private long MaxItera;

        /// <summary>
        /// String with partial result.
        /// </summary>
        private string PartialResult = "";

        /// <summary>
        /// Constructor for an empty algorithm CLHR.
        /// </summary>
        public CLHR()
            : base()
        {
            this.AlgorithmName = "Coupled latin hypercube with Rosenbrock";
        }

        /// <summary>
        /// Constructor for the CLHR algorithm.
        /// </summary>
        /// <param name="rsmodel">Model</param>
        public CLHR(RSModel rsmodel)
            : base(rsmodel)
        {
            // The name is set in both constructors.
            this.AlgorithmName = "Coupled latin hypercube with Rosenbrock";

            Random rn = new Random();
            // A fresh seed in 0..999998 is drawn for each new instance, but it can be overridden
            // through the SEED parameter or the XML.
            this.mSeed = rn.Next(999999);

            // The order of these Add calls fixes the indices 0 to 7 that
            // SetPropertiesFromParameterList and SetParameterListFromProperties cast and read, so
            // a reorder here must be mirrored in both methods.
            this.Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", this.mMaxIter));
            this.Parameters.Add(new IntegerParameter("Divisions of the latin hypercube", "DivLH", this.mDimHCL));
            this.Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", this.mSeed));
            this.Parameters.Add(new IntegerParameter("Number of launches Rosenbrock algorithm", "RLAUNCHES", this.mlaunches));
            this.Parameters.Add(new DoubleParameter("Coeficient of advance", "ALPHA", this.malpha));
            this.Parameters.Add(new DoubleParameter("Coefficient Reverse", "BETA", this.mBeta));
            this.Parameters.Add(new IntegerParameter("Steap", "STEPROS", this.mStepRos));
            this.Parameters.Add(new DoubleParameter("Error", "ERR", this.mError));
           }

        #region INOUT
        /// <summary>
        /// Write the parameters in the XML file.
        /// </summary>
        /// <param name="xmlWriter">Xml file writer.</param>
        public override void WriteXmlParameters(XmlWriter xmlWriter)
        {
            // Pulls any edits made in the parameter list into the fields, so the XML reflects what
            // the user sees.
            this.SetPropertiesFromParameterList();

            xmlWriter.WriteStartElement("CLHRPARAMETERS");
            // The iteration cap is stored under MAXITER here, while its parameter code is MAXN;
            // ReadXmlParameters reads MAXITER.
            xmlWriter.WriteElementString("MAXITER", this.mMaxIter.ToString());
            xmlWriter.WriteElementString("DivLH", this.mDimHCL.ToString());
            xmlWriter.WriteElementString("SEED", this.mSeed.ToString());
            xmlWriter.WriteElementString("RLAUNCHES", this.mlaunches.ToString());

            // Doubles are written culture-invariant so that DoubleFromInvariantString can read
            // them back on any locale.
            xmlWriter.WriteElementString("ALPHA", this.malpha.ToInvariantString());
            xmlWriter.WriteElementString("BETA", this.mBeta.ToInvariantString());
            xmlWriter.WriteElementString("STEPROS", this.mStepRos.ToString());
            xmlWriter.WriteElementString("ERROR", this.mError.ToInvariantString());

            xmlWriter.WriteEndElement();

        }

        /// <summary>
        ///  Read the parameters in the XML file.
        /// </summary>
        /// <param name="xmlDoc">Xml file reader</param>
        public override void ReadXmlParameters(XmlDocument xmlDoc)
        {

            string id = "CLHRPARAMETERS";

            // The CLHR block is only used as a presence test; each tag below is then looked up
            // across the whole document and its first match is taken.
            XmlNodeList root = xmlDoc.GetElementsByTagName(id);

            if (root.Count != 0)
            {
                id = "MAXITER";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    // Tags absent from the file leave the current field value unchanged.
                    this.mMaxIter = Convert.ToInt32(root[0].InnerXml);
                }

                id = "ALPHA";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.malpha = RSApplication.DoubleFromInvariantString(root[0].InnerXml);
                }

                id = "BETA";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mBeta = RSApplication.DoubleFromInvariantString(root[0].InnerXml);
                }
                id = "RLAUNCHES";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mlaunches = Convert.ToInt32(root[0].InnerXml);
                }

                id = "DivLH";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mDimHCL = Convert.ToInt32(root[0].InnerXml);
                }

                id = "STEPROS";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mStepRos = Convert.ToInt32(root[0].InnerXml);
                }
                id = "ERROR";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mError = RSApplication.DoubleFromInvariantString(root[0].InnerXml);
                }
               
                id = "SEED";
                root = xmlDoc.GetElementsByTagName(id);
                if (root.Count != 0)
                {
                    this.mSeed = Convert.ToInt32(root[0].InnerXml);
                }
 
                // Pushes the loaded values back into the parameter list so the UI and later
                // SetPropertiesFromParameterList calls see them.
                this.SetParameterListFromProperties();
            }

        }
        #endregion

        #region Excecution
        /// <summary>
        /// Run the algorithm.
        /// </summary>
        /// <param name="calibrParameters">Parameters to calibrate in the algorithm.</param>
        /// <param name="allParameterss">All parameters from all models.</param>
        /// <param name="parameterZones">Zones of the parameters to calibrate. (if there are the same (i.e., HYST) this vector the custom zone is selected)</param>
        /// <param name="calibrModels">Hydroobjects from the model.</param>
        /// <param name="selectedComparator">List of the selected comparators.</param>
        /// <param name="weightVect">Weights for each comparators</param>
        /// <param name="configName">Configure name</param>
        /// <param name="configOrder">Configure information</param>
        public override void Run(List<CalibrationParameter> calibrParameters, ref System.Collections.ObjectModel.ObservableCollection<CalibrationParameter> allParameterss, List<string> parameterZones, List<HydroObject> calibrModels, List<Comparator> selectedComparator, double[] weightVect, string configName, string configOrder)
        {
            CalibrParameters = calibrParameters;
            CalibrModels = calibrModels;
            SelectedComparator = selectedComparator;
            VectorWeight = weightVect;
            ParameterZones = parameterZones;
            AllParameters = allParameterss;
            ConfigName = configName;
            ConfigOrder = configOrder;

            // Run stops without searching if preprocessing reports failure.
            if (!this.PreProcess().Result) { return; }

            this.nopt = CalibrParameters.Count;
            // Working copies are taken once per run, so parameter edits made during a run do not
            // affect it.
            this.MaxItera = mMaxIter;
            this.Alpha = malpha;
            this.Beta = mBeta;
            this.launches = mlaunches;
            this.DimHCL = mDimHCL;
            this.StepRos = mStepRos;
            this.ErrorMin = mError;
            X0 = new double[this.nopt];
            this.Min = new double[this.nopt];
            this.Max = new double[this.nopt];
            // Seeding here makes the random initial values and the hypercube permutations below
            // reproducible for a given seed.
            this.Rninit(this.mSeed);

            for (int i = 0; i < this.nopt; i++)
            {
                this.Min[i] = Convert.ToDouble((CalibrParameters[i].CustomMinValue));
                this.Max[i] = Convert.ToDouble((CalibrParameters[i].CustomMaxValue));
                // Model-sourced parameters take their start value from a matching hydro object;
                // other parameters use InitialValue, or a uniform draw between the custom bounds
                // when it is "-".
                if (CalibrParameters[i].FromModel)
                {
                    if (CalibrParameters[i].DifferentZones)
                    {
                        for (int j = 0; j <= CalibrModels.Count - 1; j++)
                        {
                            // With distinct zones, the object must match both type and this
                            // parameter's zone; only the first such object is searched.
                            if (CalibrParameters[i].Tipo == CalibrModels[j].Type && ParameterZones[i] == CalibrModels[j].Zone)
                            {
                                foreach (var pp in CalibrModels[j].Parameters)
                                {
                                    if (pp.Name == CalibrParameters[i].Name)
                                    {
                                        X0[i] = pp.Value;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Without distinct zones, the first object of the type supplies
                        // CustomValue; if none matches, X0 keeps 0.
                        var ho = CalibrModels.FirstOrDefault(q => q.Type == CalibrParameters[i].Tipo);
                        if (ho != null)
                        {
                            var pp = ho.Parameters.FirstOrDefault(p => p.Name == CalibrParameters[i].Name);
                            if (pp != null)
                            {
                                X0[i] = pp.CustomValue;
                            }
                        }
                    }
                }
                else
                {
                    if (CalibrParameters[i].InitialValue != "-")
                    {
                        X0[i] = Convert.ToDouble(CalibrParameters[i].InitialValue);
                    }
                    else
                    {
                        double max = Convert.ToDouble(calibrParameters[i].CustomMaxValue);
                        double min = Convert.ToDouble(calibrParameters[i].CustomMinValue);
                        // Urand returns a value in (0, 1), so for example min 2 and max 6 with a
                        // draw of 0.25 give 2 + 0.25 × 4 = 3.
                        X0[i] = (this.Urand()) * (max - min) + min;
                    }
                }
            }

            this.RunCLHR();

            if (!this.PostProcess().Result) { return; }
            // Adds the per-launch summaries to the best-solution text and clears them so the next
            // Run starts empty.
            this.StringBestSolution += PartialResult;
            this.PartialResult = "";
            // Hands the possibly updated parameter collection back through the ref argument.
            allParameterss = AllParameters;
        }
        #endregion

        /// <summary>
        /// Method to verification the value of the private variables.
        /// </summary>
        public override string ParameterValidation()
        {
            // Validates the values currently in the parameter list, not stale fields.
            this.SetPropertiesFromParameterList();
            string esValid = string.Empty;

            // Each failing check overwrites esValid, so only the last failing message is returned;
            // an empty string means every check passed.
            if (!(this.mlaunches > 1)) { esValid = "The launches should be bigguer or equal than 1."; }
            if (!(this.mError > 0)) { esValid = "The error value is incorrect."; }
            if (!(this.mSeed > 0)) { esValid = "The seed is incorrect."; }
            if (!(this.malpha >= 1)) { esValid = "The alpha should be bigger or equal than 1"; }
            if (!(this.mBeta >= -1) && this.mBeta < 0) { esValid = "The beta should be between -1 and 0."; }
            if (!(this.mDimHCL > 1)) { esValid = "The divisions of the latin hypercube should be bigger than 1."; }
            if (!(this.mStepRos > 0)) { esValid = "The steps should be bigger than 0."; }
            if (!this.mPResult.HasValue) { esValid = "Partial Result should be True or False"; }

            return esValid;
        }

        /// <summary>
        /// Used to put the parameters on its properties.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            // The indices must match the Add order in the constructor; a wrong cast type throws
            // InvalidCastException.
            this.mMaxIter = ((IntegerParameter)this.Parameters[0]).Value;
            this.mDimHCL = ((IntegerParameter)this.Parameters[1]).Value;
            this.mSeed = ((IntegerParameter)this.Parameters[2]).Value;
            this.mlaunches = ((IntegerParameter)this.Parameters[3]).Value;
            this.malpha = ((DoubleParameter)this.Parameters[4]).Value;
            this.mBeta = ((DoubleParameter)this.Parameters[5]).Value;
            this.mStepRos = ((IntegerParameter)this.Parameters[6]).Value;
            this.mError = ((DoubleParameter)this.Parameters[7]).Value;
        }

        /// <summary>
        /// Used to put the parameters on a vector of parameters.
        /// </summary>
        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)this.Parameters[0]).Value = this.mMaxIter;
            ((IntegerParameter)this.Parameters[1]).Value = this.mDimHCL;
            ((IntegerParameter)this.Parameters[2]).Value = this.mSeed;
            ((IntegerParameter)this.Parameters[3]).Value = this.mlaunches;
            ((DoubleParameter)this.Parameters[4]).Value = this.malpha;
            ((DoubleParameter)this.Parameters[5]).Value = this.mBeta;
            ((IntegerParameter)this.Parameters[6]).Value = this.mStepRos;
            ((DoubleParameter)this.Parameters[7]).Value = this.mError;
            // Notifies bindings that the list contents changed, since its values were set in
            // place.
            OnPropertyChanged(() => Parameters);
        }

        /// <summary>
        /// Call the procedure for the CLHR algorithm.
        /// </summary>
        private void RunCLHR()
        {

            double[,] S1;
            double[,] C;
            long n = this.nopt;
            this.Lanzamientos = this.launches;
            this.paramFN = new double[this.nopt];
            this.ParamIniRosembrock = new double[this.nopt];

            // S1 holds, for each hypercube division, a random key in column 0 and the division
            // index in column 1.
            S1 = new double[this.DimHCL, 2];
            // C holds one sample per row: nopt parameter values followed by the objective value in
            // column n.
            C = new double[this.DimHCL, n + 1];

            double[] ordC1;
            double[] ordC2 = new double[2];
            ordC1 = new double[n + 1];

            this.param = new double[this.nopt];

            //  VAMOS A INICIALIZAR CADA VECTOR
            for (int i = 0; i < this.nopt; i++)
            {
                // Pairing each index with a random key and sorting by the key gives a random
                // permutation of the indices 0..DimHCL-1 for this parameter.
                for (int j = 0; j < this.DimHCL; j++)
                {
                    S1[j, 0] = this.Urand();
                    S1[j, 1] = j;
                }

                // Bubble sort, descending by random key; the swap moves the whole row so each
                // index stays with its key.
                for (int j = 0; j < this.DimHCL - 1; j++)
                {
                    for (int k = 0; k < this.DimHCL - 1; k++)
                    {
                        if (S1[k, 0] < S1[k + 1, 0])
                        {
                            for (int j1 = 0; j1 < 2; j1++)
                            {
                                ordC2[j1] = S1[k, j1];
                                S1[k, j1] = S1[k + 1, j1];
                                S1[k + 1, j1] = ordC2[j1];
                            }
                        }
                    }
                }
                for (int j = 0; j < this.DimHCL; j++)
                {
                    // Maps the permuted index to an evenly spaced grid that includes both bounds;
                    // with Min 0, Max 10 and DimHCL 50 the spacing is 10/49, and index 49 gives
                    // exactly 10. Because each column is a permutation, every grid level appears
                    // exactly once per parameter.
                    C[j, i] = this.Min[i] + (this.Max[i] - this.Min[i]) / (this.DimHCL - 1) * S1[j, 1];
                }
            }
            // Evaluates every hypercube row; a Stop request aborts before or after any evaluation
            // and skips the Rosenbrock phase.
            for (int j = 0; j < this.DimHCL; j++)
            {
                for (int k = 0; k < this.nopt; k++)
                {
                    this.paramFN[k] = C[j, k];
                    this.param[k] = C[j, k];
                }
                if (Stop) return;
                C[j, n] = this.FUNCTN();
                if (Stop) return;
            }
            // Bubble sort of whole rows, descending by objective value, so row 0 holds the best
            // sample.
            for (int j = 0; j < this.DimHCL - 1; j++)
            {
                for (int k = 0; k < this.DimHCL - 1; k++)
                {
                    if ((C[k, n] < C[k + 1, n]))
                    {
                        for (int j1 = 0; j1 <= n; j1++)
                        {
                            ordC1[j1] = C[k, j1];
                            C[k, j1] = C[k + 1, j1];
                            C[k + 1, j1] = ordC1[j1];
                        }
                    }
                }
            }

            // Launch l starts from the l-th best row, so launches must not exceed DimHCL.
            for (int l = 0; l < this.Lanzamientos; l++)
            {
                // This label is appended to the process log by every FUNCTN call made during the
                // launch.
                this.valueRosenbrock = "Best solution from Rosenbrock:" + (1 + l).ToString() + "/" + this.Lanzamientos;
                for (int k = 0; k < this.nopt; k++)
                {
                    this.ParamIniRosembrock[k] = C[l, k];
                    this.paramFN[k] = C[l, k];
                    this.param[k] = C[l, k];
                }
                this.LastOF = C[l, n];
                this.RosenBrock();

                // mPResult starts false, so this export runs only if it is set to true.
                if (mPResult == true)
                {
                    string path = Path.GetDirectoryName(this.RSModel.ActiveProject.FileName + this.RSModel.ActiveProject.Model);
                    path = Path.Combine(path, this.ConfigName + "_R" + (1 + l) + ".txt");
                    this.RSModel.ExportParameters(this.RSModel.ActiveProject.Model, path);
                }
                // StringCurrentIteration is read after the search, so each summary records the
                // state left by that launch.
                this.PartialResult = this.PartialResult + "-----------------------------------------\n" + valueRosenbrock + "\n" + this.StringCurrentIteration;
            }
            this.StringBestSolution += PartialResult;
            // Clearing the label keeps later hypercube evaluations from being tagged with a
            // launch.
            valueRosenbrock = "";
        }
 
        /// <summary>
        /// Search method Rosenbrock methodology.
        /// </summary>
        private void RosenBrock()
        {
            double LastOF;
            double of = 0;
            double Error;
            long[] buenos;
            long[] succeeded;
            double a;
            double[] x, x0, x5, resta, alpha, alpha1;
            bool flag1 = false;
            double[,] A, R;
            double s;
            bool flag;
            double[,] ts, U;
            long kCheck = 0;
            // buenos marks the directions that have had at least one failed move since the last
            // rotation, and succeeded marks those with at least one success.
            buenos = new long[nopt];
            x = new double[nopt];
            x0 = new double[nopt];
            alpha1 = new double[nopt];
            x5 = new double[nopt];
            alpha = new double[nopt];
            h0 = new double[nopt];
            resta = new double[nopt];
            A = new double[nopt, nopt];
            R = new double[nopt, nopt];
            U = new double[nopt, nopt];
            ts = new double[nopt, nopt];
            succeeded = new long[nopt];

            for (int i = 0; i < nopt; i++)
            {
                x[i] = this.ParamIniRosembrock[i];
                x0[i] = x[i];
            }
            LastOF = this.LastOF;
            for (int i = 0; i < nopt; i++)
            {
                // The initial step is the parameter range divided by StepRos; for example, a range
                // of 10 with 40 steps gives 0.25.
                alpha[i] = (Max[i] - Min[i]) / StepRos;
                h0[i] = alpha[i];
            }
            // The search directions start as the coordinate axes, stored as rows of A.
            for (int i = 0; i < nopt; i++) A[i, i] = 1;
            flag1 = false;
            Error = ErrorMin + 1;
            flag = true;
            a = 0;
            int jj = 0;

            // Each pass tries one direction jj, cycling through all nopt directions in turn.
            while (Iteration < MaxItera && flag)
            {
                for (int i = 0; i < nopt; i++)
                {
                    // The trial point moves by step alpha[jj] along direction row A[jj].
                    alpha1[i] = A[jj, i] * alpha[jj];
                    x5[i] = x[i] + alpha1[i];
                    this.paramFN[i] = x5[i];
                    this.param[i] = x5[i];
                }
                if (Stop) return;
                bool verParam = true;
                for (int i = 0; i < nopt; i++)
                {
                    // A trial outside the bounds is not evaluated and gets -9999, so it counts as
                    // a failure whenever the current best exceeds that value.
                    if (param[i] > Max[i] || param[i] < Min[i])
                    {
                        verParam = false;
                        of = -9999;
                        break;
                    }

                }
                if (verParam == true)
                    of = this.FUNCTN();
                if (Stop) return;

                // Only a strict improvement is accepted; equal values count as failures.
                if (of > LastOF)
                {
                    succeeded[jj] = 1;
                    alpha[jj] = Alpha * alpha[jj];
                    LastOF = of;
                    double contad = 0;
                    for (int i = 0; i < nopt; i++)
                    {
                        x[i] = x5[i];
                        contad = succeeded[i] + contad;
                    }
                    // flag1 becomes true once every direction has succeeded at least once since
                    // the last rotation.
                    if (Math.Abs(contad) == nopt) flag1 = true;
                }
                else
                {
                    // A failure reverses and shrinks the step, so the next try along this
                    // direction goes the other way at half length.
                    alpha[jj] = Beta * alpha[jj];
                    buenos[jj] = 1;
                    a = 0;
                    for (int i = 0; i < nopt; i++)
                    {
                        // a counts the directions that have failed at least once; it is recomputed
                        // only on failures.
                        a = a + buenos[i];
                    }
                }

                // Directions are rotated only after every direction has both succeeded and failed,
                // and never for a single parameter, which then stops only through the step-size
                // test below.
                if (Math.Abs(a) == nopt && flag1 == true && nopt > 1)
                {
                    Error = 0;
                    for (int i = 0; i < nopt; i++)
                    {
                        resta[i] = x[i] - x0[i];
                        x0[i] = x[i];
                        Error = Error + Math.Abs(resta[i]);
                    }
                    // Error is the mean absolute displacement since the last rotation; for
                    // example, moves of 0.002 and 0.0 with two parameters give 0.001.
                    Error = Error / nopt;
                    if (Error < ErrorMin)
                    {
                        flag = false;
                    }
                    else
                    {
                        // Row j of R keeps the first nopt-j components of the displacement and
                        // zeroes the rest, giving nopt vectors to orthonormalise.
                        for (int j = 0; j < nopt; j++)
                        {
                            for (int k = 0; k < nopt; k++)
                            {
                                if ((k + j) > ((long)(nopt - 1)))
                                    R[j, k] = 0;
                                else
                                    R[j, k] = resta[k];
                            }
                        }
                        s = 0;
                        for (int k = 0; k < nopt; k++)
                        {
                            s = s + R[0, k] * R[0, k];
                        }
                        s = Math.Sqrt(s);
                        // The first new direction is the unit vector of the total displacement; s
                        // is nonzero here because at least one success has moved x.
                        for (int k = 0; k < nopt; k++) A[0, k] = R[0, k] / s;
                        // Gram-Schmidt: for row k, ts[k,j] for j<k is the projection of R[k] on
                        // A[j]. U[k] is R[k] minus those projections, and ts[k,k] is the norm of
                        // U[k].
                        for (int k = 1; k < nopt; k++)
                        {
                            for (int j = 0; j <= k; j++)
                            {
                                if (k == j)
                                {
                                    ts[k, j] = 0;
                                    // U[k] was fully reduced during the previous j pass, because
                                    // all ts[k,jj1] for jj1<k were already set.
                                    for (int i = 0; i < nopt; i++) ts[k, j] = ts[k, j] + U[k, i] * U[k, i];
                                    ts[k, j] = Math.Sqrt(ts[k, j]);
                                }
                                else
                                {
                                    ts[k, j] = 0;
                                    for (int i = 0; i < nopt; i++) ts[k, j] = ts[k, j] + R[k, i] * A[j, i];
                                }
                                for (int i = 0; i < nopt; i++)
                                {
                                    U[k, i] = R[k, i];
                                    for (int jj1 = 0; jj1 <= k - 1; jj1++) U[k, i] = U[k, i] - ts[k, jj1] * A[jj1, i];
                                }
                            }
                            for (int i = 0; i < nopt; i++)
                            {
                                // A zero residual leaves a zero direction, which is caught by the
                                // check below.
                                if (ts[k, k] == 0) A[k, i] = 0; else A[k, i] = U[k, i] / ts[k, k];
                            }
                        }
                        bool flag2 = false;
                        for (int j = 0; j < nopt; j++)
                        {
                            double sum1 = 0;
                            double sum2 = 0;
                            sum1 = 0;
                            sum2 = 0;
                            for (int i = 0; i < nopt; i++)
                            {
                                sum1 = sum1 + Math.Abs(A[j, i]);
                                sum2 = sum2 + Math.Abs(A[i, j]);
                            }
                            // A zero row or column in A means the directions are degenerate, so
                            // the coordinate axes are restored instead.
                            if (sum1 == 0 | sum2 == 0)
                            {
                                flag2 = true;
                                break;
                            }

                        }
                        if (flag2 == true)
                        {
                            A = new double[nopt, nopt];
                            for (int k = 0; k < nopt; k++) A[k, k] = 1;
                        }
                        // After a rotation the success and failure bookkeeping and the step
                        // lengths restart from scratch.
                        a = 0;
                        for (int i = 0; i < nopt; i++)
                        {
                            buenos[i] = 0;
                            succeeded[i] = 0;
                        }
                        for (int i = 0; i < nopt; i++) alpha[i] = h0[i];
                        flag1 = false;
                    }
                }

                // Advances to the next direction, wrapping to 0 after the last.
                if (jj < nopt - 1) jj = jj + 1; else jj = 0;
                kCheck = kCheck + 1;


                double f1 = 0;
                for (int i = 0; i < nopt; i++) f1 = f1 + Math.Abs(alpha[i]);
                // The search also ends once the mean absolute step falls below ErrorMin, because
                // repeated failures shrink the steps geometrically.
                if ((f1 / nopt) < ErrorMin) flag = false;
            }

        }

        /// <summary>
        /// Call the OF method calculation.
        /// </summary>
        /// <returns>Objective function value.</returns>
        private double FUNCTN()
        {

            // A new array is allocated for each evaluation, so any earlier reference to the
            // current parameters keeps its old values.
            this.CurrentInterationParameters = new Double[this.nopt];
            for (int i = 0; i < this.nopt; i++)
                this.CurrentInterationParameters[i] = this.param[i];
   
            // Blocks on the objective task until it completes.
            double result = this.OFCalculation().Result;

            // Before the first launch valueRosenbrock is null, and += appends nothing in that
            // case.
            this.StringProcess += valueRosenbrock;
            return result;
        }

        /// <summary>
        /// Method that calls the random method.
        /// </summary>
        /// <returns>Returns the random number.</returns>
        private double Urand()
        {

            // Falls back to a fixed seed if the state is not positive.
            if (this.iseed <= 0)
                this.iseed = 123456;

            double aleatorio = this.Ran0(ref this.iseed);
            return aleatorio;

        }


        /// <summary>
        /// Initial number.
        /// </summary>
        /// <param name="seed">Random number seed.</param>
        public void Rninit(int seed)
        {
            this.iseed = seed;
            // The same fallback as in Urand, so a zero or negative seed still gives a working
            // sequence.
            if (this.iseed <= 0)
                this.iseed = 123456;
        }

        /// <summary>
        /// Compute aleatory number following the algorithm described in Press et al. (1986; p.207)
        /// </summary>
        /// <param name="seed">Random number seed.</param>
        public double Ran0(ref long seed)
        {
            double amr = (double)0;
            double epsr = (double)0;
            double rnmxr = (double)0;
            // This is 1/2147483647, which scales the state into (0, 1).
            amr = 4.656612875245797E-10;
            epsr = 1.2E-7;
            // The result is capped just below 1, so Urand never returns 1.
            rnmxr = 1 - epsr;
            long k = 0;
            // Convert.ToInt64 rounds to the nearest integer rather than truncating, but the next
            // line stays congruent to 48271·seed modulo 2147483647 for any k, because 48271·44488
            // + 3399 = 2147483647.
            double arg1 = (double)(seed) / (double)(44488);
            k = Convert.ToInt64(arg1);
            // Splitting the product this way keeps the intermediate values far below the long
            // range instead of forming 48271·seed directly.
            seed = 48271 * (seed - k * 44488) - 3399 * k;
            // A single addition of the modulus brings a negative result back into range.
            if (seed < 0) seed = seed + 2147483647;
            return this.Mini(seed * amr, rnmxr);
        }

        /// <summary>
        /// Compares two real numbers.
        /// </summary>
        /// <param name="x">X value.</param>
        /// <param name="y">Y value.</param>
        /// <returns>Returns the minimum value of the two.</returns>
        public double Mini(double x, double y)
        {
            double res;
            // When the values are equal, x is returned.
            if (y < x)
            {
                res = y;
            }
            else
            {
                res = x;
            }

            return res;
        }

        /// <summary>
        /// Compares two real numbers.
        /// </summary>
        /// <param name="x">X value.</param>
        /// <param name="y">Y value.</param>
        /// <returns>Returns the maximum value of the two.</returns>
        public double Maxi(double x, double y)
        {
            double res;
            // When the values are equal, x is returned.
            if (y > x)
            {
                res = y;
            }
            else
            {
                res = x;
            }

            return res;
        }
    }

}
