/*
 * Calibrates model parameters by maximizing the value returned by ObjFuncCalculation, in two
 * stages. First a Latin hypercube spreads DimHCL sample points over each parameter's Min to Max
 * range. The best-ranked of those points then seed Rosenbrock rotating-direction searches. The
 * eight settings live both in the private m-prefixed fields and in the base Parameters list, and
 * the two Set methods copy between them by list index, so the constructor's Add order must match
 * both. RunAlgorithm copies settings and bounds into working fields, which RunCLHR and RosenBrock
 * share with ComputeObjF, and each launch's text is gathered in PartialResult.
 */
using RSMinerve.RS.Tools.Calibration;
using System;
using System.Linq;

using System.Xml;
using RSMinerve.Base;
using System.IO;

namespace RSMinerve.RS.Tools.Algorithms
{
    public class CLHR : Algorithm
    {
         /// <summary>
         /// These are defaults only: SetPropertiesFromParameterList overwrites them from the list
         /// before XML is written or settings are validated.
         /// </summary>
         private int mMaxIter = 2000;
        private double malpha = 3.0;
        private double mBeta = -0.5;
        private int mlaunches = 2;
        private int mDimHCL = 50;
        private int mStepRos = 40;
        private double mError = 0.001;
        /// <summary>
        /// Drawn in 0..999998 by the constructor unless it is read from XML or from the list; zero
        /// fails ParameterValidation.
        /// </summary>
        private int mSeed;

        // Resultados
        private bool? mPResult = false;
        /// <summary>
        /// Collects one text block per Rosenbrock launch; RunCLHR appends it to StringBestSolution,
        /// and EndAlgorithm appends whatever it holds and then empties it.
        /// </summary>
        string PartialResult = "";

        /// <summary>
        /// Registers the settings in the index order the copy methods rely on: 0 MAXN, 1 DivLH, 2
        /// SEED, 3 RLAUNCHES, 4 ALPHA, 5 BETA, 6 STEPROS, 7 ERR.
        /// </summary>
        public CLHR(RSModel rsmodel)
            : base(rsmodel)
        {
            AlgorithmName = "Coupled latin hypercube with Rosenbrock";
            Random random = new Random();
            mSeed = random.Next(999999);
            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));
            Parameters.Add(new IntegerParameter("Divisions of the latin hypercube", "DivLH", mDimHCL));
            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));
            Parameters.Add(new IntegerParameter("Number of launches Rosenbrock algorithm", "RLAUNCHES", mlaunches));
            Parameters.Add(new DoubleParameter("Coeficient of advance", "ALPHA", malpha));
            Parameters.Add(new DoubleParameter("Coefficient Reverse", "BETA", mBeta));
            Parameters.Add(new IntegerParameter("Steap","STEPROS",mStepRos));
            Parameters.Add(new DoubleParameter("Error", "ERR", mError));
        }

        /// <summary>
        /// Fields are first refreshed from the list so the XML holds the edited values; doubles are
        /// written in invariant form so ReadXmlParameters can parse them back with
        /// DoubleFromInvariantString, and element names such as MAXITER and ERROR must match what
        /// ReadXmlParameters looks for.
        /// </summary>
        public override void WriteXmlParameters(XmlWriter xmlWriter)
        {
            if (xmlWriter == null)
            {
                throw new ArgumentNullException("xmlWriter");
            }

            SetPropertiesFromParameterList();

            xmlWriter.WriteStartElement("CLHRPARAMETERS");
            xmlWriter.WriteElementString("MAXITER", mMaxIter.ToString());
            xmlWriter.WriteElementString("DivLH", mDimHCL.ToString());
            xmlWriter.WriteElementString("SEED", mSeed.ToString());
            xmlWriter.WriteElementString("RLAUNCHES", mlaunches.ToString());
            xmlWriter.WriteElementString("ALPHA", RSApplication.ToInvariantString(malpha));
            xmlWriter.WriteElementString("BETA", RSApplication.ToInvariantString(mBeta));
            xmlWriter.WriteElementString("STEPROS", mStepRos.ToString());
            xmlWriter.WriteElementString("ERROR", RSApplication.ToInvariantString(mError));

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Only the first CLHRPARAMETERS element is read; with none the method returns before
        /// touching fields or list, each absent child keeps its field, and the list is refreshed
        /// from the fields at the end.
        /// </summary>
        public override void ReadXmlParameters(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                throw new ArgumentNullException("xmlDoc");
            }

            string nodeName = "CLHRPARAMETERS";

            XmlNodeList nodeList = xmlDoc.GetElementsByTagName(nodeName);

            if (nodeList.Count == 0)
                return;

            XmlElement section = (XmlElement)nodeList[0];

            nodeName = "MAXITER";
            // The lookup is limited to the CLHRPARAMETERS element, because MAXITER, ERROR and SEED
            // are also the names MCA and SCE-UA write. An absent element keeps the field's value;
            // non-numeric text makes Convert.ToInt32 throw FormatException.
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mMaxIter = Convert.ToInt32(nodeList[0].InnerXml);
            }

            nodeName = "ALPHA";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                malpha = RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);
            }

            nodeName = "BETA";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mBeta = RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);
            }

            nodeName = "RLAUNCHES";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mlaunches = Convert.ToInt32(nodeList[0].InnerXml);
            }

            nodeName = "DivLH";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mDimHCL = Convert.ToInt32(nodeList[0].InnerXml);
            }

            nodeName = "STEPROS";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mStepRos = Convert.ToInt32(nodeList[0].InnerXml);
            }

            nodeName = "ERROR";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mError = RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);
            }
            nodeName = "SEED";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mSeed = Convert.ToInt32(nodeList[0].InnerXml);
            }

            SetParameterListFromProperties();
        }


        /// <summary>
        /// Settings go into the working fields and the start point and bounds are copied with
        /// ToArray, so the arrays used during the run are not the caller's; a null minValues or
        /// maxValues makes ToArray throw ArgumentNullException.
        /// </summary>
        protected override void RunAlgorithm(double[] paramValues, double[] minValues, double[] maxValues, long lseed)
        {
            if (paramValues == null)
            {
                throw new ArgumentNullException("paramValues");
            }
            // copy sampler information fron Tool GUI to the internal variables
            nopt = paramValues.Length;

            MaxItera = mMaxIter;
            Alpha = malpha;
            Beta = mBeta;
            launches= mlaunches;
            DimHCL = mDimHCL;
            StepRos = mStepRos;
            ErrorMin = mError;


            // copy X0, Max and Min values to internal variables
            X0 = paramValues.ToArray();
            Min = minValues.ToArray();
            Max = maxValues.ToArray();
            iseed = lseed;

              RunCLHR();
        }

        /// <summary>
        /// Appends whatever PartialResult holds and clears it, so a later run starts with empty
        /// partial text.
        /// </summary>
        protected override void EndAlgorithm()
        {
            StringBestSolution += PartialResult;
            PartialResult = "";
        }
        
        /// <summary>
        /// Each failing check overwrites result, so only the last failing message is returned and
        /// an empty string means every check passed; for example launches 1 and beta 0 both fail,
        /// but only the beta message comes back.
        /// </summary>
        public override string ParameterValidation()
        {
            SetPropertiesFromParameterList();

            string result = string.Empty;

            // Rejects launch counts of 1 or less.
            if (mlaunches <= 1)
            {
                result = "The launches should be bigguer or equal than 1.";
            }

            if (mError <= 0)
            {
                result = "The error value is incorrect.";
            }

            if (mSeed <= 0)
            {
                result = "The seed is incorrect.";
            }

            if (malpha < 1)
            {
                result = "The alpha should be bigger or equal than 1";
            }
            // Beta must lie in [-1, 0): the negative factor makes a failed Rosenbrock step reverse
            // direction without growing; the non-short-circuit & gives the same result for bools.
            if (!(mBeta >= -1 & mBeta < 0))
            {
                result = "The beta should be between -1 and 0.";
            }
             // At least two divisions keep the DimHCL - 1 divisor in RunCLHR nonzero.
             if (mDimHCL <= 1)
            {
                result = "The divisions of the latin hypercube should be bigger than 1.";
            }
               // STEPROS divides each parameter range to give the first Rosenbrock step, so it
               // must be positive.
               if (mStepRos <= 0)
            {
                result = "The steps should be bigger than 0.";
            }

               if (mPResult == null)
               {
                   result = "Partial Result should be True or False";
               }


            return result;
        }

        /// <summary>
        /// Reads the list by fixed index with casts, so reordering the constructor's Add calls
        /// would assign wrong values or throw InvalidCastException; the seed is also pushed into
        /// the base Seed property.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            mMaxIter = ((IntegerParameter)Parameters[0]).Value;
            mDimHCL = ((IntegerParameter)Parameters[1]).Value;
            mSeed = ((IntegerParameter)Parameters[2]).Value;
            mlaunches = ((IntegerParameter)Parameters[3]).Value;
            malpha = ((DoubleParameter)Parameters[4]).Value;
            mBeta = ((DoubleParameter)Parameters[5]).Value;
            mStepRos = ((IntegerParameter)Parameters[6]).Value;
            mError = ((DoubleParameter)Parameters[7]).Value;

            Seed = mSeed;
        }

        /// <summary>
        /// Inverse of SetPropertiesFromParameterList with the same index order; unlike it, the base
        /// Seed is left as it is.
        /// </summary>
        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = mMaxIter;
            ((IntegerParameter)Parameters[1]).Value = mDimHCL;
            ((IntegerParameter)Parameters[2]).Value = mSeed;
            ((IntegerParameter)Parameters[3]).Value = mlaunches;
            ((DoubleParameter)Parameters[4]).Value = malpha;
            ((DoubleParameter)Parameters[5]).Value = mBeta;
            ((IntegerParameter)Parameters[6]).Value = mStepRos;
            ((DoubleParameter)Parameters[7]).Value = mError;
        }

        /// <summary>
        /// Working state filled by RunAlgorithm and RunCLHR and shared by RunCLHR, RosenBrock and
        /// ComputeObjF; param holds the point that ComputeObjF evaluates.
        /// </summary>
        long nopt; 
        long Lanzamientos;
        // Algorithm Parameter
        long MaxItera; // Número máximo de iteraciones 2000                
        double Alpha;  // coeficiente de avance 3.0
        double Beta; // coeficiente inverso -0.5
        long StepRos;
        long launches;
        double ErrorMin; 
        double[] paramFN; // Este son los parámetros de Rosembrock
        /// <summary>
        /// ParamIniRosembrock is the start point of the current launch; Min and Max are the bounds
        /// used by both stages.
        /// </summary>
        double[] ParamIniRosembrock, Min, Max;

        /// <summary>
        /// LastOF carries the start row's already computed objective into RosenBrock, so the start
        /// point is not evaluated again.
        /// </summary>
        double LastOF;
        /// <summary>
        /// Label of the current launch; ComputeObjF appends it to StringProcess on each evaluation,
        /// and RunCLHR clears it after the last launch.
        /// </summary>
        string valueRosembrock;

        /// <summary>
        /// h0 keeps the first step lengths so RosenBrock can restore them after rotating its
        /// directions.
        /// </summary>
        double[] param, X0, h0;
        long iseed;
        int DimHCL;
        /// <summary>
        /// Builds the Latin hypercube, evaluates every row, sorts rows best first, then runs one
        /// RosenBrock search from each of the first Lanzamientos rows; rows are read by launch
        /// index, so the launch count must not exceed DimHCL. A Stop during sampling returns before
        /// any search or result text.
        /// </summary>
        private void RunCLHR()
        {
            double[,] Hiper, RangoHCL;
            long NVar = nopt;


            Lanzamientos = launches; // Es para Rosembrock

            // Initialice variables
            paramFN = new double[nopt];
            ParamIniRosembrock = new double[nopt];
            // Hiper pairs a random key (column 0) with a level index (column 1); RangoHCL holds
            // one sample per row, with parameter values in columns 0..NVar-1 and the objective in
            // column NVar.
            Hiper = new double[DimHCL, 2];
            RangoHCL = new double[DimHCL, NVar + 1];

            double[] OrderedValuesByF;
            double[] lv = new double[2];
            OrderedValuesByF = new double[NVar + 1];

            param = new double[nopt];

            // For each parameter separately, the level indices 0..DimHCL-1 are shuffled by sorting
            // on random keys, so every level appears once per parameter and rows pair levels at
            // random. Level k maps to Min + k*(Max-Min)/(DimHCL-1): with Min 0, Max 10 and DimHCL
            // 3 the levels are 0, 5 and 10.
            for (int j = 0; j < nopt; j++)
            {
                for (int i = 0; i < DimHCL; i++)
                {
                    Hiper[i, 0] = Urand(ref iseed);
                    Hiper[i, 1] = i;

                }

                // Bubble sort, descending by random key, that moves the index column along with
                // the key; DimHCL - 1 passes are enough for DimHCL rows.
                for (int i = 0; i < (DimHCL - 1); i++)
                {
                    for (int k = 0; k < (DimHCL - 1); k++)
                    {
                        if (Hiper[k, 0] < Hiper[k + 1, 0])
                        {
                            for (int m = 0; m < 2; m++)
                            {
                                lv[m] = Hiper[k, m];
                                Hiper[k, m] = Hiper[k + 1, m];
                                Hiper[k + 1, m] = lv[m];
                            }
                        }
                    }
                }

                // Ordena Hiper respecto del 1er columna

                for (int i = 0; i < DimHCL; i++)
                    RangoHCL[i, j] = (Min[j] + ((Max[j] - Min[j])) / (DimHCL - 1) * (Hiper[i, 1]));
            }

            // Each row is copied into param before ComputeObjF; Stop is checked before and after
            // each call so a cancel returns at once.
            for (int I = 0; I < DimHCL; I++)
            {
                for (int j = 0; j < nopt; j++)
                {
                    paramFN[j] = RangoHCL[I, j];
                    param[j] = RangoHCL[I, j];
                }

                if (Stop) return;

                RangoHCL[I, NVar] = ComputeObjF();

                if (Stop) return;
            }

            // Whole rows are sorted descending by objective so row 0 is the best sample; a higher
            // objective counts as better here and in RosenBrock.
            for (int i = 0; i < (DimHCL - 1); i++)
            {

                for (int k = 0;  k < (DimHCL - 1); k++)
                {
                    if (RangoHCL[k, NVar] < RangoHCL[k + 1, NVar])
                    {
                        for (int m = 0; m <= NVar; m++)
                        {
                            OrderedValuesByF[m] = RangoHCL[k, m];
                            RangoHCL[k, m] = RangoHCL[k + 1, m];
                            RangoHCL[k + 1, m] = OrderedValuesByF[m];
                        }
                    }
                }
            }

            // Launch i starts from the i-th best row, and that row's objective is passed on in
            // LastOF.
            for (int i = 0; i < Lanzamientos; i++)
            {
                valueRosembrock = "Best solution from Rosenbrock:" + (1 + i).ToString() + "/" + Lanzamientos.ToString();

                for (int j = 0; j < nopt; j++)
                {
                    ParamIniRosembrock[j] = RangoHCL[i, j];
                    paramFN[j] = RangoHCL[i, j];
                    param[j] = RangoHCL[i, j];
                }

                LastOF = RangoHCL[i, NVar];
                RosenBrock();

                // Adición para disponer del mejor resultado parcial de Rosenbrock
                if (mPResult == true)
                {
                    string currentPath = Path.GetDirectoryName(RsModel.ActiveProject.FileName + RsModel.ActiveProject.Model);

                    string fileName = Path.Combine(currentPath, ConfigName + "_R" + (i + 1).ToString() + ".txt");

                    // Exports file
                    RsModel.ExportParameters(RsModel.ActiveProject.Model, fileName);

                }
                // StringCurrentIteration is taken as the launch's result text, prefixed with a
                // separator line and the launch label.
                PartialResult += "-----------------------------------------\n" + valueRosembrock + "\n" + StringCurrentIteration;

            }

            StringBestSolution += PartialResult;
            valueRosembrock = "";
        }
        /// <summary>
        /// Copies param into a new CurrentInterationParameters array, returns ObjFuncCalculation's
        /// result and tags StringProcess with the current launch label.
        /// </summary>
        double ComputeObjF()
        {
            CurrentInterationParameters = new double[nopt];
            for (int i=0;i<nopt;i++) 
            {
                CurrentInterationParameters [i] = param[i];
            }

            double objF = ObjFuncCalculation();
            StringProcess += valueRosembrock;

            return objF;
        }

        /// <summary>
        /// Rosenbrock rotating-coordinate search that maximizes the objective from
        /// ParamIniRosembrock. Each pass tries one step along row loopIndex of Q. A stage ends when
        /// every direction has both succeeded and failed, and Q is then rebuilt from the stage's
        /// net move by Gram-Schmidt. The search stops when Iteration reaches MaxItera, when a
        /// stage's mean move falls below ErrorMin, or when the mean step length falls below
        /// ErrorMin.
        /// </summary>
        private void RosenBrock()
        {
            double of; //val actual de la func objetivo
            double newOF = 0; // subsiguiente val de la func objetivo
            double SumReal; // suma los valores absolutos de las componentes de SUMA
            long[] NStepFailure;
            double FOLD;
            double[] g, xPrev, INITSTEP;
            bool NJump = false;
            double[,] Q;
            double[] u, x, SUMA;
            bool LOF;
            double[,] A;
            double norm;
            double[,] C, U;

            NStepFailure = new long[nopt];
            g = new double[nopt];
            xPrev = new double[nopt];
            x = new double[nopt];
            u = new double[nopt];
            INITSTEP = new double[nopt];
            h0 = new double[nopt];
            SUMA = new double[nopt];
            Q = new double[nopt, nopt];
            A = new double[nopt, nopt];
            U = new double[nopt, nopt];
            C = new double[nopt, nopt];

            bool BandRer;
            double stepSum, sum3;
            long[] NFullStepSuccess = new long[nopt];
            int loopIndex;

            // INITIALIZE

            for (int i = 0; i < nopt; i++)
            {
                g[i] = ParamIniRosembrock[i];
                xPrev[i] = g[i];
            }

            // g is the best point so far, xPrev the point at the start of the current stage, and
            // of starts at the launch's known objective.
            of = LastOF;
            for (int i = 0; i < nopt; i++)
            {
                // The first step in each direction is the range divided by StepRos; a range of 10
                // with StepRos 40 gives 0.25.
                INITSTEP[i] = (Max[i] - Min[i]) / StepRos;
                h0[i] = INITSTEP[i];
            }

            // Rows of Q are the search directions, starting as the coordinate axes.
            for (int i = 0; i < nopt; i++)
                Q[i, i] = 1.0;

            NJump = false;

            // These start values let the loop begin and ensure no stage end is seen before any
            // failure.
            SumReal = ErrorMin + 1.0;
            LOF = true;
            FOLD = 0.0;

            loopIndex = 0;
            while (Iteration < MaxItera & LOF)
            {
                // searches along the current direction
                for (int i = 0; i < nopt; i++)
                {
                    // The trial point is g plus row loopIndex of Q times that direction's signed
                    // step length.
                    u[i] = Q[loopIndex, i] * INITSTEP[loopIndex];
                    x[i] = g[i] + u[i];
                    paramFN[i] = x[i];
                    param[i] = x[i];
                }

                if (Stop) return;

                // A trial outside Min/Max is not evaluated; newOF is set to -9999, so it counts as
                // a failure whenever of is above that value.
                BandRer = true;
                for (int i = 0; i < nopt; i++)
                {
                    if (param[i] > Max[i] || param[i] < Min[i])
                    {
                        BandRer = false;
                        newOF = -9999.0;
                    }
                }

                if (BandRer)
                {
                    newOF = ComputeObjF();
                }

                if (Stop) return;

                // if an improvement is found
                if (newOF > of)
                {
                    // On success the step for this direction grows by Alpha (0.25 with Alpha 3
                    // becomes 0.75) and g moves to the trial; once every direction has at least
                    // one success, NJump is set.
                    NFullStepSuccess[loopIndex] = 1;
                    INITSTEP[loopIndex] = Alpha * INITSTEP[loopIndex];
                    of = newOF;
                    sum3 = 0;
                    for (int i = 0; i < nopt; i++)
                    {
                        g[i] = x[i];
                        sum3 = sum3 + NFullStepSuccess[i];
                    }

                    if (sum3 == nopt)
                    {
                        NJump = true;
                    }
                }
                else
                {
                    // On failure the step is multiplied by Beta: with Beta -0.5 a step of 0.25
                    // becomes -0.125, reversed and halved. FOLD counts the directions that have
                    // failed at least once.
                    INITSTEP[loopIndex] = Beta * INITSTEP[loopIndex];
                    NStepFailure[loopIndex] = 1;
                    FOLD = 0;
                    for (int i = 0; i < nopt; i++)
                        FOLD = FOLD + NStepFailure[i];
                }

                // A stage ends only when every direction has failed (FOLD) and succeeded (NJump)
                // at least once. With one parameter no rotation is done and only the step-length
                // test ends the search. FOLD is recounted only on failures, so it keeps its last
                // count across successes.
                if (Math.Abs(FOLD) == nopt & NJump & nopt > 1)
                {
                    // SUMA is the net move over the stage and SumReal its mean absolute component;
                    // a move averaging under ErrorMin ends the search.
                    SumReal = 0.0;
                    for (int i = 0; i < nopt; i++)
                    {
                        SUMA[i] = g[i] - xPrev[i];
                        xPrev[i] = g[i];
                        SumReal = SumReal + Math.Abs(SUMA[i]);
                    }

                    SumReal = SumReal / nopt;

                    if (SumReal < ErrorMin)
                    {
                        LOF = false;
                    }
                    else
                    {

                        //--narrow base on pattern move
                        for (int i = 0; i < nopt; i++)
                        {
                            // Row i of A keeps the first nopt - i components of SUMA and zeroes
                            // the rest: for nopt 3 and SUMA (a,b,c) the rows are (a,b,c), (a,b,0)
                            // and (a,0,0). Row 0, the full move, becomes the first new direction.
                            for (int j = 0; j < nopt; j++)
                            {
                                if (j + i <= nopt - 1)
                                {
                                    A[i, j] = SUMA[j];
                                }
                                else
                                {
                                    A[i, j] = 0.0;
                                }
                            }
                        }

                        //--gram-schmidt procedure to create new orthonormal base
                        norm = 0.0;
                        // This branch is reached only when the mean move is at least ErrorMin, so
                        // with a positive ErrorMin the norm of row 0 is nonzero.
                        for (int i = 0; i < nopt; i++)
                        {
                            norm = norm + A[0, i] * A[0, i];
                        }

                        norm = Math.Sqrt(norm);

                        for (int i = 0; i < nopt; i++)
                        {
                            Q[0, i] = A[0, i] / (norm);
                        }

                        // For each later row, C[i,j] with j < i is the projection of A row i on Q
                        // row j, U row i is A row i minus those projections, C[i,i] is its length,
                        // and Q row i is U normalized. U is rebuilt after each j, but C[i,i] reads
                        // the version built at j = i - 1, and the final rebuild gives the same
                        // vector.
                        for (int i = 1; i < nopt; i++)
                        {
                            for (int j = 0; j <= i; j++)
                            {
                                if (i == j)
                                {
                                    C[i, j] = 0.0;
                                    for (int k = 0; k < nopt; k++)
                                    {
                                        C[i, j] = C[i, j] + (U[i, k] * U[i, k]);
                                    }
                                    C[i, j] = Math.Sqrt(C[i, j]);
                                }

                                else
                                {
                                    C[i, j] = 0.0;
                                    for (int k = 0; k < nopt; k++)
                                    {
                                        C[i, j] = C[i, j] + A[i, k] * Q[j, k];
                                    }

                                }


                                for (int k = 0; k < nopt; k++)
                                {
                                    U[i, k] = A[i, k];
                                    for (int m = 0; m <= (i - 1); m++)
                                    {
                                        U[i, k] = U[i, k] - C[i, m] * Q[m, k];
                                    }
                                }
                            }

                            for (int j = 0; j < nopt; j++)
                            {
                                // If A row i lies in the span of earlier rows, U is zero and the
                                // row of Q is set to zeros instead of being divided by zero.
                                Q[i, j] = C[i, i] == 0 ? 0.0 : U[i, j] / C[i, i];
                            }
                        }

                        // An all-zero row or column in Q would leave a direction with no effect,
                        // so in that case Q is reset to the coordinate axes.
                        bool QNull = false;


                        // chequea que ninguna fila o columna de Q sea nula
                        for (int i = 0; i < nopt; i++)
                        {
                            double B = 0.0;
                            double D = 0.0;
                            B = 0.0;
                            D = 0.0;
                            for (int j = 0; j < nopt; j++)
                            {
                                B = B + Math.Abs(Q[i, j]);
                                D = D + Math.Abs(Q[j, i]);
                            }
                            if (B == 0.0 || D == 0.0)
                            {
                                QNull = true;
                                break;
                            }
                        }

                        if (QNull)
                        {
                            for (int i = 0; i < nopt; i++)
                            {
                                for (int j = 0; j < nopt; j++)
                                {
                                    if (i == j)
                                    {
                                        Q[i, j] = 1.0;
                                    }
                                    else
                                    {
                                        Q[i, j] = 0.0;
                                    }
                                }
                            }
                        }

                        // A new stage starts: the counters are cleared and every step returns to
                        // its first length from h0.
                        FOLD = 0.0;
                        for (int i = 0; i < nopt; i++)
                        {
                            NStepFailure[i] = 0;
                            NFullStepSuccess[i] = 0;
                        }

                        for (int i = 0; i < nopt; i++)
                            INITSTEP[i] = h0[i];

                        NJump = false;
                    }
                }

                // Directions are tried in turn, wrapping from nopt - 1 back to 0.
                loopIndex = loopIndex < nopt - 1 ? loopIndex + 1 : 0;

                stepSum = 0.0;


                for (int i = 0; i < nopt; i++)
                {
                    stepSum = stepSum + Math.Abs(INITSTEP[i]);
                }

                // The search stops when the mean absolute step is below ErrorMin; for one
                // parameter, a 0.25 step with Beta -0.5 drops below 0.001 after eight straight
                // failures.
                if (stepSum / nopt < ErrorMin)
                {
                    LOF = false;
                }
            }
        }

      
    }
}
