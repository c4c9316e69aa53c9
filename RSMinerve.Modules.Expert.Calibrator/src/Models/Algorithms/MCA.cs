/*
 * Calibrates model parameters by an adaptive uniform Monte Carlo search that treats a larger
 * objective value from the base class's OFCalculation as better. Run copies its inputs into
 * base-class properties, builds the starting point and per-parameter bounds, seeds the generator
 * with rninit, then calls runMCA between PreProcess and PostProcess. runMCA samples groups of
 * parameter sets uniformly within the current bounds and sorts each group by objective. It then
 * shrinks the bounds to the envelope of the best few sets, widened by a coefficient. Settings live
 * both in the m-prefixed fields and in the Parameters list, are kept in step by
 * SetPropertiesFromParameterList and SetParameterListFromProperties, and are saved and loaded as
 * XML.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml;
using RSMinerve.RS.HydroObjects.Base;

#endregion

namespace RSMinerve.Modules.Expert.Calibrator.Models.Algorithms
{
    public class MCA : CalibrationAlgorithm
    {

        /// <summary>
        /// User settings, defaulting to the values placed in the Parameters list; mIterGroup is the
        /// group size and mBest is how many top rows of each sorted group set the next bounds.
        /// </summary>
        private int mMaxIter = 2000;
        private int mIterGroup = 100;
        private int mBest = 5;
        private double mRangeCoef = 0.1;
        private double mError = 0.001;
        private int mSeed;

        /// <summary>
        /// Working state set up by Run and rninit: iseed is the generator state advanced by ran0,
        /// nopt is the number of calibrated parameters, and Min/Max are the current sampling
        /// bounds, which runMCA narrows after each group.
        /// </summary>
        private long iseed;
        private long nopt;
        private long MaxItera;
        private int IteraBloque;
        private double Mejores;
        private double ErrorMin;
        private double[] X0;
        private double[] Min;
        private double[] Max;
        private double[] param;
        private double RangeCoef;


        #region Constructor
        public MCA()
        {
            AlgorithmName = "Uniform Adaptive Monte Carlo";
        }

        /// <summary>
        /// Registers the six settings in a fixed order; SetPropertiesFromParameterList and
        /// SetParameterListFromProperties address them by index 0 to 5, so that order must not
        /// change.
        /// </summary>
        public MCA(RSMinerve.RS.RSModel rsmodel) : base(rsmodel) 
        {
            AlgorithmName = "Uniform Adaptive Monte Carlo";

            Random r = new Random();
            // Random.Next(999999) gives a seed from 0 to 999998.
            mSeed = r.Next(999999);

            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));

            Parameters.Add(new IntegerParameter("Iterations by group", "ITGR", mIterGroup));

            Parameters.Add(new IntegerParameter("Number of best solutions in each group", "NUMBEST", mBest));

            Parameters.Add(new DoubleParameter("Coeficient to calculate new parameter range", "COEFRANG", mRangeCoef));

            Parameters.Add(new DoubleParameter("Error", "ERR", mError));

            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));

        }

        #endregion

        #region Write methods in RSX files and read from RSX files

        /// <summary>
        /// Syncs the fields from Parameters first, so the file holds the values currently in the
        /// list.
        /// </summary>
        public override void WriteXMLParameters(XmlWriter XW)
        {
            // 1st - set the properties
            SetPropertiesFromParameterList();

            // 2nd - start elements   
            XW.WriteStartElement("MCAPARAMETERS");
            XW.WriteElementString("MAXITER", mMaxIter.ToString());
            XW.WriteElementString("ITERGROUP", mIterGroup.ToString());
            XW.WriteElementString("NBEST", mBest.ToString());
            // Written invariant, and ReadXMLParameters parses them invariant, so a file reads back
            // under any culture.
            XW.WriteElementString("COEFRANG", RSMinerve.Base.RSApplication.ToInvariantString(mRangeCoef));
            XW.WriteElementString("ERROR", RSMinerve.Base.RSApplication.ToInvariantString(mError));
            XW.WriteElementString("SEED", mSeed.ToString());
            XW.WriteEndElement();
        }

        public override void ReadXMLParameters(XmlDocument xmlDoc)
        {
            // Nothing is read unless an MCAPARAMETERS element exists.
            string tag = "MCAPARAMETERS";
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName(tag);
            if (nodeList.Count != 0)
            {
                // GetElementsByTagName searches the whole document, so each setting comes from the
                // first element of that name anywhere in it; a missing element leaves the current
                // value unchanged.
                tag = "MAXITER";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mMaxIter = System.Convert.ToInt32(nodeList[0].InnerXml);

                tag = "ITERGROUP";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mIterGroup = System.Convert.ToInt32(nodeList[0].InnerXml);

                tag = "NBEST";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mBest = System.Convert.ToInt32(nodeList[0].InnerXml);

                tag = "COEFRANG";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mRangeCoef = RSMinerve.Base.RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);

                tag = "ERROR";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mError = RSMinerve.Base.RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);

                tag = "SEED";
                nodeList = xmlDoc.GetElementsByTagName(tag);
                if (nodeList.Count != 0)
                    this.mSeed = System.Convert.ToInt32(nodeList[0].InnerXml);

                // Set the parameters into the parameters vector
                SetParameterListFromProperties();
            }

        }

        #endregion

        #region Specific algorithm methods

        public override void Run(List<CalibrationParameter> calibrParameters, ref ObservableCollection<CalibrationParameter> AllParameterss, List<string> parameterZones, List<HydroObject> calibrModels, List<RSMinerve.RS.HydroObjects.Comparator> selectedComparator, double[] weightVect, string ConfigName, string ConfigOrder)
        {

            this.CalibrParameters = calibrParameters;
            this.CalibrModels = calibrModels;
            this.SelectedComparator = selectedComparator;
            this.VectorWeight = weightVect;
            this.ParameterZones = parameterZones;
            this.AllParameters = AllParameterss;
            this.ConfigName = ConfigName;
            this.ConfigOrder = ConfigOrder;

            // A failed PreProcess ends the run before any bounds are built or evaluations made.
            if (!this.PreProcess().Result) return;

            // ------------------------------
            // Calibration process begins
            // ------------------------------

            nopt = this.CalibrParameters.Count;
            MaxItera = this.mMaxIter;
            IteraBloque = this.mIterGroup;
            ErrorMin = this.mError;
            Mejores = this.mBest;
            RangeCoef = this.mRangeCoef;
            X0 = new double[nopt];
            Min = new double[nopt];
            Max = new double[nopt];

            // Initial, min and max values vectors
            for (int i = 0; i < nopt; i++)
            {
                // Bounds start as the user's custom range; runMCA later narrows them but clips
                // back to these same limits.
                Min[i] = Convert.ToDouble(this.CalibrParameters[i].CustomMinValue);
                Max[i] = Convert.ToDouble(this.CalibrParameters[i].CustomMaxValue);

                if (this.CalibrParameters[i].FromModel)      // Parameter from model
                {
                    // Different zones
                    if (this.CalibrParameters[i].DifferentZones)
                    {
                        // Takes the value from the first model whose type and zone match, with
                        // ParameterZones read as a list parallel to CalibrParameters; if no model
                        // or parameter name matches, X0[i] keeps its default of 0.
                        for (int j = 0; j <= CalibrModels.Count - 1; j++)
                        {
                            if (CalibrParameters[i].Tipo == CalibrModels[j].Type & ParameterZones[i] == CalibrModels[j].Zone)
                            {
                                foreach (RSMinerve.RS.HydroObjects.Base.Parameter parametro in CalibrModels[j].Parameters)
                                {
                                    if (parametro.Name == CalibrParameters[i].Name)
                                    {
                                        X0[i] = parametro.Value;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        X0[i] = CalibrParameters[i].ValueModel;
                    }
                }
                else                                            // Personalized initial value
                {
                    // A "-" initial value falls back to 0.
                    if (this.CalibrParameters[i].InitialValue != "-")
                        X0[i] = Convert.ToDouble(this.CalibrParameters[i].InitialValue); else X0[i] = 0;
                }
            }

            // --- Calibration process ---
            this.rninit(mSeed);
            // rninit runs before runMCA so the sample stream starts from the chosen seed; the same
            // seed yields the same sequence of samples.
            this.runMCA();
            if(!this.PostProcess().Result) return;
            // Hands the base-class AllParameters back through the ref argument, only when
            // PostProcess succeeds.
            AllParameterss = this.AllParameters; // Give the results to the "super" class

        }

        /// <summary>
        /// Each failing check overwrites err, so only the last failing rule's message is returned
        /// and an empty string means all passed; for example mIterGroup = 50 with mSeed = 0 returns
        /// the seed message.
        /// </summary>
        public override string ParameterValidation()
        {
            this.SetPropertiesFromParameterList();
            string err = string.Empty;
            if (this.mMaxIter < this.mIterGroup)
                err = "The maximum number of iterations should be greater than ITGR.";
            if (this.mIterGroup < 100)
                err = "The number of iterations in each group should be greater than 100.";
            if (!(this.mBest > 3))
                err = "The number of best solutions should be greater than 3.";
            if (!(this.mRangeCoef > 0 & this.mRangeCoef < 1))
                err = "The COEFRANG should be between 0 and 1.";
            if (!(this.mError > 0))
                err = "The error value is incorrect.";
            if (!(this.mSeed > 0))
                err = "The seed is incorrect.";
            return err;
        }

        /// <summary>
        /// Casts by position, so it needs the six entries added by the RSModel constructor; the
        /// parameterless constructor adds none.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            this.mMaxIter = ((IntegerParameter)Parameters[0]).Value;
            this.mIterGroup = ((IntegerParameter)Parameters[1]).Value;
            this.mBest = ((IntegerParameter)Parameters[2]).Value;
            this.mRangeCoef = ((DoubleParameter)Parameters[3]).Value;
            this.mError = ((DoubleParameter)Parameters[4]).Value;
            this.mSeed = ((IntegerParameter)Parameters[5]).Value;
        }

        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = this.mMaxIter;
            ((IntegerParameter)Parameters[1]).Value = this.mIterGroup;
            ((IntegerParameter)Parameters[2]).Value = this.mBest;
            ((DoubleParameter)Parameters[3]).Value = this.mRangeCoef;
            ((DoubleParameter)Parameters[4]).Value = this.mError;
            ((IntegerParameter)Parameters[5]).Value = this.mSeed;

            // Notifies listeners that Parameters changed after the values were written into it.
            OnPropertyChanged(() => Parameters);
        }

        /// <summary>
        /// Keeps each group in X, one row per sample with the objective in the last column (index
        /// ndato); Z0 and Optval hold the best set and its objective across groups.
        /// </summary>
        public void runMCA()
        {
            double[,] X;
            double[] Z0;
            double Z1 = 0;
            double Zopt = 0, Optval = 0;
            double FLeidos = 0;
            double Rgo;
            long ndato = 0;
            double[] DifSup;
            double[] t1;

            DifSup = new double[nopt];
            X = new double[IteraBloque, nopt + 1];
            Z0 = new double[nopt];
            t1 = new double[nopt + 1];
            this.param = new double[nopt];
            ndato = nopt;

            // Initial values
            FLeidos = ErrorMin + 1;
            // FLeidos, set just above ErrorMin, keeps the tolerance test from stopping the loop
            // before the first group; Rgo here is only scratch space for each sampled value.
            Rgo = 1;
            for (int j = 0; j < nopt; j++)
                this.param[j] = X0[j];
            // Evaluates the starting point X0 once; sampling ignores X0 afterwards and the first
            // sample overwrites Z1.
            Z1 = this.FUNCTN();

            // ---- Optimize ----
            while (FLeidos > ErrorMin & this.Iteration < MaxItera)
            {
                // Each group draws IteraBloque sets, each parameter uniform between Min[j] and
                // Max[j]; groups repeat while the objective spread FLeidos exceeds ErrorMin and
                // the base-class Iteration is below MaxItera.
                for (int i = 0; i < IteraBloque; i++)
                {
                    int j = 0;
                    while (j < nopt)
                    {
                        Rgo = Min[j] + urand() * (Max[j] - Min[j]);
                        this.param[j] = Rgo;
                        X[i, j] = Rgo;
                        j += 1;
                    }

                    // Stop is checked before and after each evaluation; returning here skips the
                    // final evaluation of Z0.
                    if (this.Stop)
                        return;

                    Z1 = this.FUNCTN();
                    X[i, ndato] = Z1;

                    if (this.Stop)
                        return;
                }

                // Order values
                for (int j = 0; j < IteraBloque - 1; j++)
                {
                    // Bubble sort swapping whole rows, objective column included, into descending
                    // objective order, so row 0 holds the group's largest objective and row
                    // IteraBloque-1 the smallest.
                    for (int i = 0; i < IteraBloque - 1; i++)
                    {
                        if (X[i, ndato] < X[i + 1, ndato])
                        {
                            for (int k1 = 0; k1 <= ndato; k1++)
                            {
                                t1[k1] = X[i, k1];
                                X[i, k1] = X[i + 1, k1];
                                X[i + 1, k1] = t1[k1];
                            }
                        }

                    }
                }

                // Select best
                if (this.Iteration == IteraBloque)
                {
                    // When the base-class Iteration equals IteraBloque, the group's top row sets
                    // Optval and Z0 outright; otherwise it replaces them only if its objective is
                    // larger.
                    Optval = X[0, ndato];
                    for (int j = 0; j < nopt; j++)
                    {
                        Z0[j] = X[0, j];
                    }
                }
                else
                {
                    if (Optval < X[0, ndato])
                    {
                        Optval = X[0, ndato];
                        for (int j = 0; j < nopt; j++)
                        {
                            Z0[j] = X[0, j];
                        }
                    }
                }

                for (int i = 0; i < nopt; i++)
                {
                    // New bounds start at the top row and grow to the envelope of rows 0 to
                    // Mejores-1, so Mejores is expected not to exceed IteraBloque.
                    Max[i] = X[0, i];
                    Min[i] = X[0, i];
                }

                // Best vectors
                for (int i = 0; i < nopt; i++)
                {
                    for (int j = 1; j < Mejores; j++)
                    {
                        if (X[j, i] > Max[i]) Max[i] = X[j, i];
                        if (X[j, i] < Min[i]) Min[i] = X[j, i];
                    }
                }

                // Rank
                for (int i = 0; i < nopt; i++)
                {
                    // Widens the envelope by RangeCoef times its width on each side and clips to
                    // the custom bounds; for example best values 2, 3 and 5 with RangeCoef 0.1
                    // give 1.7 to 5.3. If all best rows agree, the width is 0 and the range
                    // collapses to that value.
                    DifSup[i] = Max[i] - Min[i];
                    double Sup = 0, Inf = 0;
                    Sup = Convert.ToDouble(this.CalibrParameters[i].CustomMaxValue);
                    Inf = Convert.ToDouble(this.CalibrParameters[i].CustomMinValue);
                    Max[i] = Max[i] + DifSup[i] * RangeCoef;
                    if (Max[i] > Sup) Max[i] = Sup;
                    Min[i] = Min[i] - DifSup[i] * RangeCoef;
                    if (Min[i] < Inf) Min[i] = Inf;
                }

                //--  Evaluation of tolerance
                Rgo += 1;
                // Spread between this group's best and worst objective; as the bounds tighten the
                // samples converge and the spread falls towards ErrorMin.
                FLeidos = X[0, ndato] - X[IteraBloque - 1, ndato];

            }

            // After the loop, loads the best recorded set Z0 into param and evaluates it once
            // more.
            for (int j = 0; j < nopt; j++)
                this.param[j] = Z0[j];

            Zopt = this.FUNCTN();
        }

        /// <summary>
        /// Copies param into a fresh CurrentInterationParameters array and returns OFCalculation's
        /// result, so param must be filled before each call.
        /// </summary>
        public double FUNCTN()
        {
            this.CurrentInterationParameters = new double[nopt];
            for (int i = 0; i < nopt; i++)
            {
                this.CurrentInterationParameters[i] = param[i];
            }
            return this.OFCalculation().Result;
        }

        /// <summary>
        /// Falls back to 123456 when the state is not positive, so ran0 never advances from zero or
        /// a negative seed.
        /// </summary>
        public double urand()
        {
            if (iseed <= 0) iseed = 123456;
            double nrand = ran0(ref iseed);
            return nrand;
        }

        public void rninit(int seed)
        //
        // seed = initialization value for random numbers.
        //
        {
            iseed = seed;
            // Same fallback as urand, so a seed of 0 or less still starts a valid sequence.
            if (iseed <= 0) iseed = 123456;
        }

        /// <summary>
        /// Advances seed to 48271*(seed - k*44488) - 3399*k, adding 2147483647 when negative, with
        /// k the quotient seed/44488 rounded to nearest by Convert.ToInt64. The result is scaled by
        /// nrand and capped at 1 - 1.2e-7 so it stays below 1. For seed 123456: k = 3, new seed =
        /// -483106365 + 2147483647 = 1664377282, giving about 0.775.
        /// </summary>
        public double ran0(ref long seed)
        {
            double nrand, am, rnmx;
            double mxmi = 2147483647;
            double mxm1 = 44488;
            double myl = 48271;
            double mylr = 3399;

            nrand = 4.656612875245797e-10;
            am = 1.2e-7;
            rnmx = 1 - am;
            long k;
            double i;
            i = Convert.ToDouble(seed) / Convert.ToDouble(mxm1);
            k = Convert.ToInt64(i);
            seed = Convert.ToInt64(myl * (seed - k * mxm1) - mylr * k);
            if (seed < 0) seed = Convert.ToInt64(seed + mxmi);
            return Mini(seed * nrand, rnmx);
        }

        /// <summary>
        /// Returns the smaller of X and Y; ran0 uses it to cap each sample.
        /// </summary>
        public double Mini(double X, double Y)
        {
            double Mini;
            if (Y < X) Mini = Y; else Mini = X;
            return Mini;
        }

        /// <summary>
        /// Returns the larger of X and Y.
        /// </summary>
        public double Maxi(double X, double Y)
        {
            double Mini;
            if (Y > X) Mini = Y; else Mini = X;
            return Mini;
        }


        #endregion
    }
}
