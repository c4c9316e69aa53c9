/*
 * Calibrates model parameters by adaptive Monte Carlo search: each group draws uniform random
 * parameter sets inside per-parameter bounds, scores them with the objective function, and sorts
 * them so the highest objective comes first. The best few sets of the group then set narrower
 * bounds for the next group, widened by a coefficient and clamped to each parameter's custom
 * limits. The search stops when the spread of objectives within a group falls to the error limit
 * or the iteration cap is reached, and the best set found is evaluated once more at the end.
 * Settings live both in private fields and in the Parameters list, which must be synchronised
 * before use or persistence. Random numbers come from a private congruential generator seeded from
 * a stored integer, so a run can be repeated from the same seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RSMinerve.Core.Database.GlobalTables;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.HydroObjects;
using System.Collections.ObjectModel;
using RSMinerve.Base;

namespace RSMinerve.RS.Tools.Calibration.Algorithms
{
    public class MCA : CalibrationAlgorithm
    {
        /// <summary>
        /// Defaults for the six settings; the constructor copies them into Parameters, and the
        /// field order here matches the Parameters indices used by the two sync methods.
        /// </summary>
        private int mMaxIter = 2000;
        private int mIterGroup = 100;
        private int mBest = 5;
        private double mRangeCoef = 0.1;
        private double mError = 0.001;

        /// <summary>
        /// Seed for the private generator; zero or negative state is replaced by 123456 when used,
        /// though validation rejects a non-positive seed.
        /// </summary>
        private int mSeed;

        public MCA()
        {
            AlgorithmName = "Uniform Adaptive Monte Carlo";
        }

        /// <summary>
        /// Registers the six settings in a fixed order (MAXN, ITGR, NUMBEST, COEFRANG, ERR, SEED)
        /// so indices 0 to 5 line up with SetPropertiesFromParameterList and
        /// SetParameterListFromProperties.
        /// </summary>
        public MCA(RSModel rsmodel)
            :base(rsmodel)
        {
             
            AlgorithmName = "Uniform Adaptive Monte Carlo";
            
            Random rand = new Random();
            // A fresh seed between 0 and 998 999 per instance means two new configurations draw
            // different sequences unless the seed is edited or read back from XML.
            mSeed = rand.Next(999999);

            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));
            Parameters.Add(new IntegerParameter("Iterations by group", "ITGR", mIterGroup));
            Parameters.Add(new IntegerParameter("Number of best solutions in each group", "NUMBEST", mBest));
            Parameters.Add(new DoubleParameter("Coeficient to calculate new parameter range", "COEFRANG", mRangeCoef));
            Parameters.Add(new DoubleParameter("Error", "ERR", mError));
            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));


        }

        public override void WriteXmlParameters(XmlWriter xmlWriter)
        {
            // Pulls the current values out of Parameters first, so edits made through the
            // parameter list are what gets written.
            SetPropertiesFromParameterList();

            xmlWriter.WriteStartElement("MCAPARAMETERS");
            xmlWriter.WriteElementString("MAXITER", mMaxIter.ToString());
            xmlWriter.WriteElementString("ITERGROUP", mIterGroup.ToString());
            xmlWriter.WriteElementString("NBEST", mBest.ToString());
            // Doubles are written in invariant culture, matching DoubleFromInvariantString in
            // ReadXmlParameters, so a file round-trips across locales.
            xmlWriter.WriteElementString("COEFRANG", mRangeCoef.ToInvariantString());
            xmlWriter.WriteElementString("ERROR", mError.ToInvariantString());
            xmlWriter.WriteElementString("SEED", mSeed.ToString()); 
            xmlWriter.WriteEndElement();
        }
        // Read the xml parameters
        public override void ReadXmlParameters(XmlDocument xmlDoc)
        {
            string key = "MCAPARAMETERS";
            // Only the presence of the MCAPARAMETERS element is checked; each value tag below is
            // then looked up across the whole document and the first match is taken.
            XmlNodeList nodeslist = xmlDoc.GetElementsByTagName(key);

            if (nodeslist.Count != 0)
            {
                key = "MAXITER";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    // A missing tag leaves the current field value untouched; a present but
                    // non-numeric value makes Convert throw.
                    mMaxIter = Convert.ToInt32(nodeslist[0].InnerXml);
                }
                key = "ITERGROUP";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    mIterGroup = Convert.ToInt32(nodeslist[0].InnerXml);
                }
                key = "NBEST";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    mBest = Convert.ToInt32(nodeslist[0].InnerXml);
                }
                key = "COEFRANG";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    mRangeCoef = nodeslist[0].InnerXml.DoubleFromInvariantString();
                }
                key = "ERROR";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    mError = nodeslist[0].InnerXml.DoubleFromInvariantString();
                }
                key = "SEED";
                nodeslist = xmlDoc.GetElementsByTagName(key);
                if (nodeslist.Count != 0)
                {
                    mSeed = Convert.ToInt32(nodeslist[0].InnerXml);
                }

                // Pushes the values read back into Parameters and raises a change notification so
                // bound views refresh.
                SetParameterListFromProperties();

            }
        }
        /// <summary>
        /// Working copies of the settings for one run, plus the start point X0, the current search
        /// bounds Min and Max, and the parameter vector that FUNCTN evaluates.
        /// </summary>
        long iseed;
        long nopt;
        long MaxItera;
        int IteraBloque;
        double Mejores;
        double ErrorMin;
        double[] X0;
        double[] Min;
        double[] Max;
        double[] param;
        double RangeCoef;

        public override void Run(List<CalibrationParameter> calibrParameters, ref ObservableCollection<CalibrationParameter> allParameterss, List<String> parameterZones,  List<HydroObject> calibrModels, List<Comparator>selectedComparator, double[] weightVect, string configName, string configOrder)
        {
            CalibrParameters = calibrParameters;
            CalibrModels = calibrModels;
            SelectedComparator = selectedComparator;
            VectorWeight = weightVect;
            ParameterZones = parameterZones;
            AllParameters = allParameterss;

            ConfigName = configName;
            ConfigOrder = configOrder;

            // A failed PreProcess ends the run before any bounds, start values or seed are set.
            if (!PreProcess().Result) return;

            
            nopt = CalibrParameters.Count;
            MaxItera = mMaxIter;
            IteraBloque = mIterGroup; // 100
            ErrorMin = mError;
            Mejores = mBest; // 5
            RangeCoef = mRangeCoef;

            X0 = new double[nopt];
            Min = new double[nopt];
            Max = new double[nopt];

            // The generator must be seeded before the loop below, because parameters without an
            // initial value draw their start point from Urand.
            Rninit(mSeed);

            for (int i=0; i < nopt; i++)
            {
             
                Min[i] = Convert.ToDouble(CalibrParameters[i].CustomMinValue);
                Max[i] = Convert.ToDouble(CalibrParameters[i].CustomMaxValue);

                // The start value comes from the model when the parameter is linked to it,
                // otherwise from InitialValue, or a uniform draw within the custom bounds when
                // InitialValue is "-".
                if (CalibrParameters[i].FromModel)
                {
                    if (CalibrParameters[i].DifferentZones)
                    {
                        for (int m = 0; m <= CalibrModels.Count - 1; m++)
                        {
                            // With zones, the first model matching both type and zone supplies the
                            // value through pp.Value; later matches are ignored because of the
                            // break.
                            if (CalibrParameters[i].Tipo == CalibrModels[m].Type & ParameterZones[i] == CalibrModels[m].Zone)
                            {
                                foreach (Parameter pp in CalibrModels[m].Parameters)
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
                        // Without zones, the first model of the matching type supplies
                        // CustomValue; if none matches, X0 stays 0.
                        var firstHo = CalibrModels.FirstOrDefault(ho => ho.Type == CalibrParameters[i].Tipo);
                        if (firstHo != null)
                        {
                            var firstPp = firstHo.Parameters.FirstOrDefault(pp => pp.Name == CalibrParameters[i].Name);
                            if (firstPp != null)
                            {
                                X0[i] = firstPp.CustomValue;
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
                        double MaxC = Convert.ToDouble(calibrParameters[i].CustomMaxValue);
                        double MinC = Convert.ToDouble(calibrParameters[i].CustomMinValue);
                        // Example: bounds 10 to 30 and a draw of 0.25 give 10 + 0.25 * 20 = 15.
                        X0[i] = Urand() * (MaxC - MinC) + MinC;
                    }

                }
            }

            RunMCA();


            // PostProcess runs only after RunMCA finishes, and its failure skips handing
            // AllParameters back through the ref argument.
            if (!PostProcess().Result) return;
            allParameterss = AllParameters;
        }
        public override string ParameterValidation()
        {
            SetPropertiesFromParameterList();
            string ErrorParam = string.Empty;
            // Each failing check overwrites ErrorParam, so only the last failing rule's message is
            // returned; an empty string means all checks passed.
            if (mMaxIter < mIterGroup) { ErrorParam = "The maximum number of iterations should be greater than ITGR."; }
            if (mIterGroup < 100) { ErrorParam = "The number of iterations in each group should be greater than 100."; }
            if (!(mBest > 3)) { ErrorParam = "The number of best solutions should be greater than 3."; }
            if (!(mRangeCoef > 0.0 & mRangeCoef < 1)) { ErrorParam = "The COEFRANG should be between 0 and 1."; }
            if (!(mError > 0)) { ErrorParam = "The error value is incorrect."; }
            if (!(mSeed > 0)) { ErrorParam = "The seed is incorrect."; }
            return ErrorParam;
        }

        private void SetPropertiesFromParameterList()
        {
            // Casts rely on the index order set by the constructor; a different order or type at
            // an index throws InvalidCastException.
            mMaxIter = ((IntegerParameter)Parameters[0]).Value;
            mIterGroup = ((IntegerParameter)Parameters[1]).Value;
            mBest = ((IntegerParameter)Parameters[2]).Value;
            mRangeCoef = ((DoubleParameter)Parameters[3]).Value;
            mError = ((DoubleParameter)Parameters[4]).Value;
            mSeed = ((IntegerParameter)Parameters[5]).Value;
        }

        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = mMaxIter;
            ((IntegerParameter)Parameters[1]).Value = mIterGroup;
            ((IntegerParameter)Parameters[2]).Value = mBest;
            ((DoubleParameter)Parameters[3]).Value = mRangeCoef;
            ((DoubleParameter)Parameters[4]).Value = mError;
            ((IntegerParameter)Parameters[5]).Value = mSeed;

            OnPropertyChanged(() => Parameters);
        }
        private void RunMCA()
        {
            double[,] Matriz = null;
            double[] Xmejor = null;
            double F0 = 0;
            double Fbmejor = 0;
            double Error = 0;
            double InterGlob = 0;
            double Xnuevo = 0;
            long columna = 0;
            double[] rango1 = null;
            double[] temp = null;

            rango1 = new double[nopt];
            // Each row holds one sampled set: columns 0 to nopt-1 are parameter values and column
            // nopt holds its objective value.
            Matriz = new double[IteraBloque, nopt + 1];
            Xmejor = new double[nopt];
            temp = new double[nopt + 1];
            param = new double[nopt];

            columna = nopt;
            // Starting Error above ErrorMin guarantees the loop body runs at least once.
            Error = ErrorMin + 1;
            InterGlob = 1;

            for (int i = 0; i < nopt; i++)
            {
                param[i] = X0[i];
            }

            // Scores the start point once before random sampling begins.
            F0 = FUNCTN();

            while (Error > ErrorMin & Iteration < MaxItera)
            {
                for (int j = 0; j < IteraBloque; j++)
                {
                    for (int i = 0; i < nopt; i++)
                    {
                        Xnuevo = Min[i] + Urand() * (Max[i] - Min[i]);
                        param[i] = Xnuevo;
                        Matriz[j, i] = Xnuevo;
                    }
                    // Stop is checked around each evaluation so a cancellation returns without
                    // evaluating the best set again.
                    if (Stop) return;
                    F0 = FUNCTN();
                    Matriz[j, columna] = F0;
                    if (Stop) return;
                }

                // Bubble sort by the objective column in descending order, swapping whole rows, so
                // row 0 ends up as the highest objective of the group.
                for (int i = 0; i < IteraBloque - 1; i++)
                {
                    for (int j = 0; j < IteraBloque - 1; j++)
                    {
                        if (Matriz[j, columna] < Matriz[j + 1, columna])
                        {
                            for (int k = 0; k <= columna; k++)
                            {
                                temp[k] = Matriz[j, k];
                                Matriz[j, k] = Matriz[j + 1, k];
                                Matriz[j + 1, k] = temp[k];
                            }
                        }
                    }
                }
                // When Iteration equals IteraBloque the group's top row is taken as the best
                // unconditionally; otherwise it replaces the stored best only when its objective
                // is higher.
                if (Iteration == IteraBloque)
                {
                    Fbmejor = Matriz[0, columna];
                    for (int i = 0; i < nopt; i++)
                    {
                        Xmejor[i] = Matriz[0, i];
                    }
                }
                else
                {
                    if (Fbmejor < Matriz[0, columna])
                    {
                        Fbmejor = Matriz[0, columna];
                        for (int i = 0; i < nopt; i++)
                        {
                            Xmejor[i] = Matriz[0, i];
                        }
                    }
                }

                for (int i = 0; i < nopt; i++)
                {
                    Max[i] = Matriz[0, i];
                    Min[i] = Matriz[0, i];
                }
                // The new bounds span the top Mejores rows; Mejores must not exceed IteraBloque or
                // the row index runs past the matrix.
                for (int i = 0; i < nopt; i++)
                {
                    for (int j = 1; j < Mejores; j++)
                    {
                        if (Matriz[j, i] > Max[i])
                        {
                            Max[i] = Matriz[j, i];
                        }
                        if (Matriz[j, i] < Min[i])
                        {
                            Min[i] = Matriz[j, i];
                        }
                    }
                }


                // After each expansion by RangeCoef, Max and Min are clamped to the custom bounds
                // of the parameter. The next group's bounds therefore never go beyond those
                // bounds.
                for (int i = 0; i < nopt; i++)
                {
                    // Example: best rows spanning 2 to 4 with RangeCoef 0.1 give a range of 2 and
                    // new bounds 1.8 to 4.2, then cut back to the custom limits if needed.
                    rango1[i] = Max[i] - Min[i];
                    double MM = 0;
                    double Mn = 0;

                    MM = Convert.ToDouble(CalibrParameters[i].CustomMaxValue);
                    Mn = Convert.ToDouble(CalibrParameters[i].CustomMinValue);

                    Max[i] = Max[i] + rango1[i] * RangeCoef;

                    if (Max[i] > MM)
                    {
                        Max[i] = MM;
                    }

                    Min[i] = Min[i] - rango1[i] * RangeCoef;


                    if (Min[i] < Mn)
                    {
                        Min[i] = Mn;
                    }


                }

                InterGlob = InterGlob + 1;
                // The convergence measure is the gap between the highest and lowest objective in
                // this group, not the change from the previous group.
                Error = Matriz[0, columna] - Matriz[IteraBloque - 1, columna];
            }

            for (int i = 0; i < nopt; i++)
            {
                param[i] = Xmejor[i];
            }

            // Evaluating the best set last leaves it as the final parameter vector passed to the
            // objective calculation before PostProcess.
            double f0 = FUNCTN();

        }
        private double FUNCTN()
        {
            // A new array is allocated per call, so a reference kept by the objective calculation
            // is not overwritten by later samples.
            CurrentInterationParameters = new double[nopt];

            for (int i = 0; i < nopt; i++)
                {
                    CurrentInterationParameters[i] = param[i];
                }


            // Blocks on the objective task, so each sample is evaluated fully before the next is
            // drawn.
            return OFCalculation().Result;
        }

        private double Urand()
        {
            // Guards against a zero or negative state, which would keep the congruential step from
            // producing a useful sequence.
            if (iseed <= 0)
                iseed = 123456;

            double Random = Ran0(ref iseed);

            return Random;
        }
        private void Rninit(int seed)
        {
            iseed = seed;
            if (iseed <= 0)
                iseed = 123456;
        }
        /// <summary>
        /// One step of a multiplicative congruential generator with multiplier 48271 modulo
        /// 2147483647, written in Schrage's form using quotient 44488 and remainder 3399; the new
        /// state replaces seed through the ref argument.
        /// </summary>
        private double Ran0(ref long seed)
        {
          

            double RM, EPS, one;
            RM = 4.656612875245797E-10;
            EPS = 0.00000012;
            one = 1 - EPS;

            long k = 0;

            double XD = Convert.ToDouble(seed) / Convert.ToDouble(44488);
            k = Convert.ToInt64(XD);

            seed = 48271 * (seed - k * 44488) - (long)3399 * k;
            // A negative intermediate is brought back into range by adding the modulus, keeping
            // the state positive.
            if (seed < 0)
                seed = seed + 2147483647;

            // Scaling by RM maps the state near the unit interval, and the clamp to 1 - EPS keeps
            // the result strictly below 1.
            double OUT1 = Mini((seed * RM), one);

            return OUT1;

        }
        /// <summary>
        /// Returns the smaller argument, or x when they are equal.
        /// </summary>
        private double Mini(double x, double y)
        {
            double v;
            if (y < x) { v = y; } else { v = x; }
            return v;
        }

        private double Maxi(double x, double y)
        {
            double v;
            if (y > x) { v = y; } else { v = x; }
            return v;
        }

    }
}
