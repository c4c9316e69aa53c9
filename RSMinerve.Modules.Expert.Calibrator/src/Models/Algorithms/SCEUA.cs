using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.Expert.Calibrator.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace RSMinerve.Modules.Expert.Calibrator.Models.Algorithms
{
    //Shuffled Complex Evolution global optimization algorithm
    public class SCEUA : CalibrationAlgorithm
    {   
        /// <summary>
        /// Defaults below are what a new instance shows in its parameter list; the seed is set per
        /// instance in the model constructor.
        /// </summary>
        private int mSeed;
        private int mMaxIter = 7000;
        private int mNumGroups = 3;
        private int mKstop = 10;
        private double mPcento = 0.1;
        private double mPeps = 0.001;

        private int nopt = 0;//number of parameters
        private double[] X0 = null;
        private double[] bl = null;     // Lower Limit of Parameters
        private double[] bu = null;     // Upper Limit of Parameters
        private int maxn = 0;           // Maximum Number of Trials allowed
        private int kstop = 0;          // Maximum Number of Evolution Loops Before Convergency
        private double pecento = 0;     // Percent Change Allowed in Kstop Loops Before Convergency
        private double peps = 0;        // Convergence Level
        private int ngs = 0;            // Number of Complexes in the Initial Population
        private long iseed = 0;         // Random Seed
        private int icallS = 0;         // Actual number of Trails Completed
        private double[,] X = null;     //Population
        private double[] Xf = null;     //Function value of X
        private double[] snew = null;   //Simplex reflection point
        private double fnew = 0;        //Function value of Simplex reflection point
        private double[] Param = null;

        //Definition of internal variables
        private int npg = 0;							// Number of members in a complex
        private int nps = 0;							// Number of members in a simplex
        private double[,] Cx = null;    // Sorted Complex with npg
        private double[] Cf = null;     // Cx Function Vector
        private double[,] S = null;						    // Simplex
        private double[] Sf = null;						    // Simplex Function Vector
        private int nspl = 0;							// Number of evolution steps for each complex before shuffling
        private int mings = 0;							// Minimum number of complexes required during the optimization process

        private int npt = 0;					// Initial Population Size

        public SCEUA()
        {
            AlgorithmName = "SCE-UA";            
        }


        /// <summary>
        /// Parameters are added in a fixed order (MAXN, NGS, KSTOP, PCENTO, PEPS, SEED), and the
        /// two Set… methods read and write them by that index, so the order must not change.
        /// </summary>
        public SCEUA(RSModel rsmodel)
            : base(rsmodel)
        {
            AlgorithmName = "SCE-UA";

            //define default constructor
            Random r = new Random();
            // A fresh random seed per instance, kept positive so that ParameterValidation accepts
            // it.
            mSeed = r.Next(999999);
            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));
            Parameters.Add(new IntegerParameter("Number of subgroups", "NGS", mNumGroups));
            Parameters.Add(new IntegerParameter("Number of shuffling loops in wich the criterion value must change by PECNTO before optimization is terminated", "KSTOP", mKstop));
            Parameters.Add(new DoubleParameter("Percentage by which the criterion value must change in KSTOP shuffling loops", "PCENTO", mPcento));
            Parameters.Add(new DoubleParameter("Convergence parameter", "PEPS", mPeps));
            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));
        }


        public override void WriteXMLParameters(XmlWriter XW)
        {
            // Pulls the edited list values into the fields first, so the XML holds what the user
            // sees.
            SetPropertiesFromParameterList();
            XW.WriteStartElement("SCEUAPARAMETERS");
            XW.WriteElementString("MAXITER", mMaxIter.ToString());
            XW.WriteElementString("SUBGROUPS", mNumGroups.ToString());
            XW.WriteElementString("KSTOP", mKstop.ToString());
            // The decimals are written and read back invariant, so a file reads back under any
            // culture.
            XW.WriteElementString("PCENTO", RSMinerve.Base.RSApplication.ToInvariantString(mPcento));
            XW.WriteElementString("PEPS", RSMinerve.Base.RSApplication.ToInvariantString(mPeps));
            XW.WriteElementString("SEED", mSeed.ToString());
            XW.WriteEndElement();
        }




        /// <summary>
        /// Each value is taken from the first element of that name anywhere in the document, not
        /// only inside SCEUAPARAMETERS. A missing element leaves the current value unchanged.
        /// </summary>
        public override void ReadXMLParameters(XmlDocument xmlDoc)
        {
            string itemName;
            XmlNodeList List;
            itemName = "SCEUAPARAMETERS";
            List = xmlDoc.GetElementsByTagName(itemName);
            if (List.Count > 0)
            {
                itemName = "MAXITER";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)    
                    mMaxIter = System.Convert.ToInt32(List[0].InnerXml);

                itemName = "SUBGROUPS";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)
                    mNumGroups = System.Convert.ToInt32(List[0].InnerXml);

                itemName = "KSTOP";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)
                    mKstop = System.Convert.ToInt32(List[0].InnerXml);

                itemName = "PCENTO";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)
                    mPcento = RSMinerve.Base.RSApplication.DoubleFromInvariantString(List[0].InnerXml);

                itemName = "PEPS";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)
                    mPeps = RSMinerve.Base.RSApplication.DoubleFromInvariantString(List[0].InnerXml);

                itemName = "SEED";
                List = xmlDoc.GetElementsByTagName(itemName);
                if (List.Count > 0)
                    mSeed = System.Convert.ToInt32(List[0].InnerXml);

                // Pushes the loaded values back into the bound list so the view and later runs see
                // them.
                SetParameterListFromProperties();
            }

        }



        public override void Run( List<CalibrationParameter> calibrParameters,
                              ref ObservableCollection<CalibrationParameter> AllParameterss,
                              List<string> parameterZones,
                              List<HydroObject> calibrModels,
                              List<Comparator> selectedComparator,
                              double[] weightVect, string ConfigName, string ConfigOrder)
        {
            CalibrParameters = calibrParameters;
            CalibrModels = calibrModels;
            SelectedComparator = selectedComparator;
            VectorWeight = weightVect;
            ParameterZones = parameterZones;
            AllParameters = AllParameterss;
            this.ConfigName = ConfigName;
            this.ConfigOrder = ConfigOrder;

            // Nothing is set up or evaluated when pre-processing fails.
            if(!PreProcess().Result)
            {
                return;
            }
            
            //INITIALIZE Variables

            nopt = CalibrParameters.Count;  //number of parameters
            
            // The settings are copied here, so edits made during a run do not affect it.
            maxn = this.mMaxIter;
            ngs = this.mNumGroups;
            kstop = this.mKstop;
            pecento = this.mPcento;
            peps = this.mPeps;

            //parameters and starting point
            X0 = new double[nopt];
            bl = new double[nopt];     // Lower Limit of Parameters
            bu = new double[nopt];     // Upper Limit of Parameters
            Param = new double[nopt];

            //initialization of "Starting point" and "Upper and Lower Limit of Parameters"
            for (int i = 0; i < nopt; i++)
            {
                // The search space is always the custom bounds, even for parameters taken from a
                // model.
                bl[i] = System.Convert.ToDouble(CalibrParameters[i].CustomMinValue);
                bu[i] = System.Convert.ToDouble(CalibrParameters[i].CustomMaxValue);
                // If the parameter is a model parameter, we take its bounds, its starting value.
                if (CalibrParameters[i].FromModel)
                {
                    // If the parameters are different for each zone
                    if (CalibrParameters[i].DifferentZones)
                    {                       
                        // We take from all models
                        for (int j = 0; j <= CalibrModels.Count - 1; j++)
                        {
                            // We test if the model which are taken have the same name than the calibration one
                            // And the zone name of the model too
                            if ((CalibrParameters[i].Tipo == CalibrModels[j].Type)
                                    & ParameterZones[i] == CalibrModels[j].Zone)
                            {

                                foreach (Parameter parameterM in (List<Parameter>)CalibrModels[j].Parameters)
                                {                                    
                                    if (parameterM.Name == CalibrParameters[i].Name)
                                    {
                                        X0[i] = parameterM.Value;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        //all the parameters are implemented simultaenously
                        X0[i] = CalibrParameters[i].ValueModel;                        
                    }                    
                }
                else
                {
                    //if the parameter is not random
                    if (CalibrParameters[i].InitialValue != "-")
                        X0[i] = System.Convert.ToDouble(CalibrParameters[i].InitialValue);
                    else
                        X0[i] = 0;  //if the parameter should not be initialized
                }
            }          

            //PROGRAM CALL
            rninit(mSeed);
            runSCEUA();
            if (!PostProcess().Result)
            {
                return;
            }
            // Reassigning the ref argument hands the caller the collection as post-processing left
            // it.
            AllParameterss = AllParameters;
        }

        /// <summary>
        /// Only the message of the last failing check is returned. An empty string means every
        /// value is positive.
        /// </summary>
        public override string ParameterValidation()
        {

            SetPropertiesFromParameterList();
            string message = string.Empty;

            if (mMaxIter <= 0)
            {
                message = "The maximum number of iterations is incorrect.";
            }

            if (mNumGroups <= 0)
            {
                message = "The number of subgroups is incorrect.";
            }

            if (mKstop <= 0)
            {
                message = "The 'Number of shuffling lopps...' is incorrect.";
            }

            if (mPcento <= 0)
            {
                message = "The 'Percentage by which the criterion...' is incorrect.";
            }

            if (mPeps <= 0)
            {
                message = "The 'peps' is incorrect.";
            }

            if (mSeed <= 0)
            {
                message = "The seed is incorrect.";
            }

            return message;
        }
        
        /// <summary>
        /// Relies on the index order set in the constructor; a different order would make the casts
        /// fail.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            mMaxIter = ((IntegerParameter)Parameters[0]).Value;
            mNumGroups = ((IntegerParameter)Parameters[1]).Value;
            mKstop = ((IntegerParameter)Parameters[2]).Value;
            mPcento = ((DoubleParameter)Parameters[3]).Value;
            mPeps = ((DoubleParameter)Parameters[4]).Value;
            mSeed = ((IntegerParameter)Parameters[5]).Value;
        }

        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = mMaxIter;
            ((IntegerParameter)Parameters[1]).Value = mNumGroups;
            ((IntegerParameter)Parameters[2]).Value = mKstop;
            ((DoubleParameter)Parameters[3]).Value = mPcento;
            ((DoubleParameter)Parameters[4]).Value = mPeps;
            ((IntegerParameter)Parameters[5]).Value = mSeed;
            OnPropertyChanged(() => Parameters);
        }

        /// <summary>
        /// Main SCE loop: sample the population, then repeatedly evolve each complex and reshuffle
        /// until the evaluation budget, parameter convergence or stalled improvement stops it.
        /// </summary>
        public void runSCEUA()
        {
            int nloop = 0;                  // number of shuffling loops completed
            int lpos = 0;                   // index of a point selected in a complex
            int duplicates = 0;             // number of times a selected point already appears in the simplex
            int k = 0;                      // general index
            double BESTF = 0;               // BESTF  = function value of the best point
            double gnrng = 0;               // normalized geometric mean of the parameter ranges
            double criterChange = 0;        // percentage change of the best function value in the last kstop loops
            double criterMean = 0;          // mean absolute best function value in the last kstop loops
            double[] XF = null;             // XF     = range of each parameter (upper - lower limit)
            double[] BESTX = null;          // BESTX  = best point in population
            double[] serieMax = null;       // max of each parameter in the population
            double[] serieMin = null;       // min of each parameter in the population
            double[] XNRANGE = null;        // log of the normalized range of each parameter
            int[] Ia = null;                // position of the points in the complex
            int[] Lcs = null;               // position of the complex points in the population
            int[] Lcs2 = null;              // position of the simplex points in the complex
            double[] criter = null;         // best function value of each shuffling loop
            double[] array = null;

            // Example: nopt = 4 and ngs = 3 give npg = 9, nps = 5, nspl = 9 and npt = 27.
            npg = 2 * nopt + 1;	// Number of Members in a Complex
            nps = nopt + 1;	// Number of Members in a Simplex 
            nspl = npg;		// Number of evolution steps for each complex before shuffling
            mings = ngs;	// Minimum number of complexes required during the optimization process
            npt = npg * ngs; //  Initial Population Size	

            X = new double[npt, nopt];
            Xf = new double[npt];
            XF = new double[nopt];
            BESTX = new double[nopt];
            serieMax = new double[nopt];
            serieMin = new double[nopt];
            XNRANGE = new double[nopt];
            Cx = new double[npg, nopt]; // Sorted Complex with npg
            Cf = new double[npg]; // Cx Function Vector
            Ia = new int[npg];
            Lcs = new int[npg];
            Lcs2 = new int[nps];
            S = new double[nps, nopt];
            Sf = new double[nps];
            // One entry per shuffling loop. A loop runs only while icallS < maxn and costs at
            // least ngs*nspl evaluations, so nloop stays below maxn.
            criter = new double[maxn];
            snew = new double[nopt];
            array = new double[npt];

            //********************** initial points ********************
            for (int i = 0; i < nopt; i++)
            {
                XF[i] = bu[i] - bl[i];
            }
            for (int j = 0; j < npt; j++)
            {
                for (int i = 0; i < nopt; i++)
                {
                    X[j, i] = bl[i] + urand() * XF[i]; //generate population in parameter space through a random uniform distribution
                }
            }
            for (int i = 0; i < nopt; i++)
            {
                // Row 0 takes the given starting values of non-random parameters before any
                // evaluation, so that point is always scored.
                if (!CalibrParameters[i].IsRandom)
                {
                    //if the i parameter is not random, the starting value is placed in the first set
                    X[0, i] = X0[i];
                }
            }

            icallS = 0;
            //COMPUTE FUNCTION VALUE
            for (int j = 0; j < npt; j++)
            {
                for (int i = 0; i < nopt; i++)
                {
                    Param[i] = X[j, i];
                }
                // Stop is checked around every evaluation, and the method returns at once with the
                // population partly updated and no stop message set.
                if (Stop)
                {
                    return;
                }
                Xf[j] = FUNCTN();
                icallS = icallS + 1;
                if (Stop)
                {
                    return;
                }
            }

            //SORT X & RANK X
            RankX(npt, nopt);
            for (int j = 0; j < nopt; j++)
            {
                BESTX[j] = X[0, j];
            }
            BESTF = Xf[0];

            // normalized geometric range of the parameters
            for (int j = 0; j < nopt; j++)
            {
                for (int i = 0; i < npt; i++)
                {
                    array[i] = X[i, j];
                }
                serieMax[j] = array.Max();
                serieMin[j] = array.Min();
                // Log of each parameter's spread as a fraction of its bound range. A spread of 0
                // gives negative infinity, so gnrng becomes 0 and the loop ends. With equal bounds
                // the division gives NaN, and since NaN > peps is false the loop does not run.
                XNRANGE[j] = Math.Log((serieMax[j] - serieMin[j]) / XF[j]);
            }
            gnrng = promV(npt, nopt, XNRANGE);
            gnrng = Math.Exp(gnrng);

            nloop = 0;
            // Starts large so the stall test cannot end the search before kstop loops have run.
            criterChange = 100000;
            while (icallS < maxn & gnrng > peps & criterChange > pecento)
            {
                nloop = nloop + 1;

                for (int igs = 0; igs < ngs; igs++)
                {
                    //Partition the population into complexes
                    for (int j = 0; j < npg; j++)
                    {
                        Ia[j] = j;
                        // Complexes take every ngs-th ranked point. Example: with ngs = 3, complex
                        // 1 gets ranks 1, 4, 7, …, so each complex spans the whole quality range.
                        Lcs[j] = Ia[j] * ngs + igs;
                    }
                    for (int j = 0; j < npg; j++)
                    {
                        for (int i = 0; i < nopt; i++)
                        {
                            Cx[Ia[j], i] = X[Lcs[j], i];
                        }
                        Cf[Ia[j]] = Xf[Lcs[j]];
                    }

                    //Evolve the complex
                    for (int loop = 0; loop < nspl; loop++)
                    {
                        for (int j = 0; j < nps; j++)
                        {
                            Lcs2[j] = 0;
                        }
                        // Index 0, the best point of the sorted complex, is always in the simplex.
                        Lcs2[0] = 0;

                        //Select the simplex by sampling the complex according to a linear probability distribution
                        for (int kk = 1; kk < nps; kk++)
                        {
                            // Redraws up to 1000 times to avoid a repeated index. If every draw
                            // repeats, the last one is kept anyway.
                            for (int icall = 0; icall < 1000; icall++)
                            {
                                // Inverse of a triangular distribution over 0..npg-1 that favours
                                // better points. Example, npg = 5: urand = 0 gives int(5.5 - 5.5)
                                // = 0, and urand just below 1 gives int(5.5 - just over 0.5) = 4.
                                k = (int)(npg + 0.5 - Math.Pow(Math.Pow(npg + 0.5, 2) - npg * (npg + 1) * urand(), 0.5));
                                lpos = k;
                                duplicates = 0;
                                for (int i = 0; i <= kk - 1; i++) // Check duplication
                                {
                                    if (Lcs2[i] == lpos)
                                        duplicates = duplicates + 1;
                                }
                                if (duplicates == 0)
                                    break; //if there is no duplication exit the loop
                            }
                            Lcs2[kk] = lpos;
                        }

                        // Sorting the indices keeps S ordered from best to worst, because Cx is
                        // sorted. CCEUA relies on S[0] being the best and S[nps-1] the worst.
                        RanKV(Lcs2);

                        //Array of the simplex point
                        for (int j = 0; j < nps; j++)
                        {
                            Sf[j] = Cf[Lcs2[j]];
                            for (int i = 0; i < nopt; i++)
                            {
                                S[j, i] = Cx[Lcs2[j], i];
                            }
                        }

                        if (Stop)
                        {
                            return;
                        }
                        CCEUA();
                        if (Stop)
                        {
                            return;
                        }

                        //Replace the worst point of the simplex with the new point
                        Sf[nps - 1] = fnew;
                        for (int j = 0; j < nopt; j++)
                        {
                            S[nps - 1, j] = snew[j];
                        }

                        //Replace the simplex into the complex
                        for (int j = 0; j < nps; j++)
                        {
                            Cf[Lcs2[j]] = Sf[j];
                            for (int i = 0; i < nopt; i++)
                            {
                                Cx[Lcs2[j], i] = S[j, i];
                            }
                        }

                        // Re-sorting keeps Cx ranked for the next simplex draw.
                        RankC(npg, nopt);
                    }

                    //Replace the complex back into the population
                    for (int j = 0; j < npg; j++)
                    {
                        for (int i = 0; i < nopt; i++)
                        {
                            X[Lcs[j], i] = Cx[Ia[j], i];
                        }
                        Xf[Lcs[j]] = Cf[Ia[j]];
                    }
                }

                //Shuffle the complexes
                RankX(npt, nopt);
                BESTF = Xf[0];
                for (int i = 0; i < nopt; i++)
                {
                    BESTX[i] = X[0, i];
                }

                //Test the population for parameter convergence
                for (int j = 0; j < nopt; j++)
                {
                    for (int i = 0; i < npt; i++)
                    {
                        array[i] = X[i, j];
                    }
                    serieMax[j] = array.Max();
                    serieMin[j] = array.Min();
                    XNRANGE[j] = Math.Log((serieMax[j] - serieMin[j]) / XF[j]);
                }
                gnrng = promV(npt, nopt, XNRANGE);
                gnrng = Math.Exp(gnrng);

                //Check the improvement of the best point in the last kstop loops
                criter[nloop - 1] = BESTF;
                if (nloop >= kstop)
                {
                    // Example: kstop = 10 and best values -0.80 then -0.801 give 0.001 * 100 =
                    // 0.1, which is then divided by the mean absolute best value.
                    criterChange = Math.Abs(criter[nloop - 1] - criter[nloop - kstop]) * 100;
                    criterMean = 0;
                    for (int i = nloop - kstop; i < nloop; i++)
                    {
                        criterMean = criterMean + Math.Abs(criter[i]);
                    }
                    criterMean = criterMean / (kstop - 1);
                    criterChange = criterChange / criterMean;
                }
            }

            // The checks are made in the same order as the loop conditions, so when several hold
            // at once the evaluation limit is reported first.
            if (icallS >= maxn)
            {
                SCEstopcriteriaString = "Optimization terminated because the limit of the maximum number \n";
                SCEstopcriteriaString = SCEstopcriteriaString + "of iterations, MAXN (" + icallS + "), has been exceeded in the current loop";
            }
            else if (gnrng <= peps)
            {
                SCEstopcriteriaString = "Optimization terminated because the population has converged \n";
                SCEstopcriteriaString += "to a prespecified small parameter space";
            }
            else if (criterChange <= pecento)
            {
                SCEstopcriteriaString = "Optimization terminated because the best point has been improved\n";
                SCEstopcriteriaString = SCEstopcriteriaString + "in last " + kstop + " shuffing loops less than the threshold " + pecento;
            }

            if (Stop)
            {
                return;
            }

            for (int i = 0; i < nopt; i++)
            {
                Param[i] = BESTX[i];
            }

            // One last evaluation at the best point, so the model's last evaluated state uses the
            // best parameters.
            FUNCTN();
        }

        /// <summary>
        /// Needs S sorted from best to worst. It leaves the new point in snew and fnew and adds one
        /// to three evaluations to icallS.
        /// </summary>
        public void CCEUA()
        {
            //Generates a new point in a simplex
            double[] ce = null;         // centroid of the simplex excluding the worst point
            int n = 0;                  // number of points in the simplex
            int m = 0;                  // number of parameters
            double alpha = 0;           // reflection coefficient
            double beta = 0;            // contraction coefficient
            double fb = 0;              // function value of the best point
            double fw = 0;              // function value of the worst point
            double[] sb = null;         // best point of the simplex
            double[] sw = null;         // worst point of the simplex
            int ibound = 0;             // 0 if the new point is within the bounds

            ce = new double[nopt];
            sb = new double[nopt];
            sw = new double[nopt];

            for (int i = 0; i < nopt; i++)
            {
                ce[i] = 0;
            }

            n = nps;
            m = nopt;
            alpha = 1.0;
            beta = 0.5;

            fb = Sf[0];
            fw = Sf[n - 1];
            for (int i = 0; i < nopt; i++)
            {
                sb[i] = S[0, i];
                sw[i] = S[n - 1, i];
            }

            //Compute the centroid of the simplex excluding the worst point
            for (int i = 0; i < nopt; i++)
            {
                for (int j = 0; j < nps - 1; j++)
                {
                    ce[i] = ce[i] + S[j, i];
                }
            }
            for (int i = 0; i < nopt; i++)
            {
                ce[i] = ce[i] / (nps - 1);
            }

            //Attempt a reflection point
            for (int i = 0; i < nopt; i++)
            {
                snew[i] = ce[i] + alpha * (ce[i] - sw[i]);
            }

            //Check if the new point is outside the bounds
            ibound = 0;
            for (int i = 0; i < nopt; i++)
            {
                if (snew[i] - bl[i] < 0)
                    ibound = 1;
            }
            for (int i = 0; i < nopt; i++)
            {
                if (bu[i] - snew[i] < 0)
                    ibound = 2;
            }
            if (ibound >= 1)
            {
                for (int i = 0; i < nopt; i++)
                {
                    snew[i] = bl[i] + urand() * (bu[i] - bl[i]);
                }
            }

            for (int i = 0; i < nopt; i++)
            {
                Param[i] = snew[i];
            }
            if (Stop)
            {
                return;
            }
            fnew = FUNCTN();
            icallS = icallS + 1;
            if (Stop)
            {
                return;
            }

            //Reflection failed; attempt a contraction point
            if (fnew > fw)
            {
                for (int i = 0; i < nopt; i++)
                {
                    // Halfway from the worst point toward the centroid, which stays inside the
                    // bounds because both ends are inside.
                    snew[i] = sw[i] + beta * (ce[i] - sw[i]);
                }
                for (int i = 0; i < nopt; i++)
                {
                    Param[i] = snew[i];
                }
                if (Stop)
                {
                    return;
                }
                fnew = FUNCTN();
                icallS = icallS + 1;
                if (Stop)
                {
                    return;
                }

                //Both reflection and contraction have failed; attempt a random point
                if (fnew > fw)
                {
                    for (int i = 0; i < nopt; i++)
                    {
                        snew[i] = bl[i] + urand() * (bu[i] - bl[i]);
                    }
                    for (int i = 0; i < nopt; i++)
                    {
                        Param[i] = snew[i];
                    }
                    if (Stop)
                    {
                        return;
                    }
                    fnew = FUNCTN();
                    icallS = icallS + 1;
                    if (Stop)
                    {
                        return;
                    }
                }
            }
        }

        public double FUNCTN()
        {
            //The objective function is maximized, so its opposite is minimized
            CurrentInterationParameters = new double[nopt];
            for (int i = 0; i < nopt; i++)
            {
                CurrentInterationParameters[i] = Param[i];
            }
            // Negated because the objective is maximised while the algorithm minimises.
            return -OFCalculation().Result;
        }

        /// <summary>
        /// Insertion sort on Xf that carries X rows along. The strict comparison keeps equal values
        /// in their original order.
        /// </summary>
        public void RankX(int nptaux, int noptaux)
        {
            /* Sort the points of the population in order of increasing function value.
             * Input: X and Xf
             * Output: sorted X and Xf
             */
            double[,] Xpomp = null;
            double[] Xpompf = null;
            int[] CK = null;
            int fin = 0;
            bool findup = false;

            Xpomp = new double[nptaux, noptaux];
            Xpompf = new double[nptaux];
            CK = new int[nptaux];

            CK[0] = 0;
            Xpompf[0] = Xf[0];

            for (int i = 1; i < nptaux; i++)
            {
                findup = false;
                for (int j = 0; j <= fin; j++)
                {
                    if (Xpompf[j] > Xf[i])
                    {
                        for (int k = fin; k >= j; k--)
                        {
                            CK[k + 1] = CK[k];
                            Xpompf[k + 1] = Xpompf[k];
                        }
                        CK[j] = i;
                        Xpompf[j] = Xf[i];
                        findup = true;

                        fin = fin + 1;

                        break;
                    }
                }

                if (!findup)
                {
                    CK[fin + 1] = i;
                    Xpompf[fin + 1] = Xf[i];

                    fin = fin + 1;
                }
            }

            for (int i = 0; i < nptaux; i++)
            {
                for (int j = 0; j < noptaux; j++)
                {
                    Xpomp[i, j] = X[CK[i], j];
                }
            }
            for (int i = 0; i < nptaux; i++)
            {
                Xf[i] = Xpompf[i];
                for (int j = 0; j < noptaux; j++)
                {
                    X[i, j] = Xpomp[i, j];
                }
            }
        }

        /// <summary>
        /// Sorts the indices in place, working through a double buffer and converting back.
        /// </summary>
        public void RanKV(int[] vect)
        {
            //Sort the values of the vector in increasing order
            double[] sorted = null;
            int fin = 0;
            int n = 0;
            bool findup = false;

            sorted = new double[vect.Length];
            n = vect.Length;
            sorted[0] = vect[0];

            for (int i = 1; i < n; i++)
            {
                findup = false;
                for (int j = 0; j <= fin; j++)
                {
                    if (vect[i] < sorted[j])
                    {
                        for (int k = fin; k >= j; k--)
                        {
                            sorted[k + 1] = sorted[k];
                        }
                        findup = true;
                        fin = fin + 1;
                        sorted[j] = vect[i];
                        break;
                    }
                }
                if (!findup)
                {
                    sorted[fin + 1] = vect[i];
                    fin = fin + 1;
                }
            }

            for (int i = 0; i < n; i++)
            {
                vect[i] = System.Convert.ToInt32(sorted[i]);
            }
        }

        public double StdX(int nptaux, int fil)
        {
            double MEAN = 0;
            double XXX = 0;
            double XN = 0;

            MEAN = 0;
            XXX = 0;
            for (int i = 0; i < nptaux; i++)
            {
                MEAN = MEAN + X[i, fil];
            }
            XN = MEAN / nptaux;

            for (int i = 0; i < nptaux; i++)
            {
                XXX = XXX + Math.Pow(X[i, fil] - XN, 2);
                XXX = XXX / nptaux;
            }

            return Math.Pow(XXX, 0.5);
        }

        public double promV(int nptaux, int nume, double[] Vector)
        {
            double mean = 0;
            // initialization
            double xaux = 0;

            // Mean
            for (int i = 0; i < nume; i++)
            {
                xaux = xaux + Vector[i];
            }
            mean = xaux / nume;

            return mean;
        }

        public void RankC(int nptaux, int noptaux)
        {
            /* Sort the points in the complex in order of increasing function value.
             * Input: Cx and Cf
             * Output: sorted Cx and Cf
             * This code has been taken from RankX, with Cx and Cf in place of X and Xf.
             */
            double[,] Xpomp = null;
            double[] Xpompf = null;
		    int[] CK = null;

		    Xpomp = new double[nptaux, noptaux];	
		    Xpompf = new double[nptaux];		
		    CK = new int[nptaux];


            int fin = 0;
            bool findup = false;
            CK[0] = 0;
            Xpompf[0] = Cf[0];

		    for (int i = 1; i < nptaux; i++)
		    {
		        findup = false;
		        for (int j = 0; j <= fin; j++)
                {
                        if (Xpompf[j] > Cf[i])
                        {
                            for (int k = fin; k >= j; k--)
                            {
                                        CK[k + 1] = CK[k];
                                        Xpompf[k + 1] = Xpompf[k];
                            }
                            CK[j] = i;
                            Xpompf[j] = Cf[i];
                            findup = true;

                            fin = fin+1;

                            break;//EXIT;
                        }
                }

		        if (!findup)
		        {
                    CK[fin + 1] = i;
                    Xpompf[fin + 1] = Cf[i];

                    fin = fin + 1;
		        }
            }
            	
			
            // Sort the worst point and best point!
            for (int i = 0; i < nptaux; i++)
            {
                for (int j = 0; j < noptaux; j++)
                {
                    Xpomp[i,j] = Cx[CK[i],j];
                }
            }
		    for (int i = 0; i < nptaux; i++)
		    {
			    Cf[i]	= Xpompf[i];						
			    for (int j = 0; j < noptaux; j++)
			    {
			   		Cx[i,j] = Xpomp[i,j];
			    } 
		    }

        }

        /// <summary>
        /// A non-positive seed is reset to 123456, so the generator never stays at zero.
        /// </summary>
        public double urand()
        {
            double returnValue = 0;

            //  Description: 
            //   This function generates random variates from the uniform 
            //   distribution U(0,1).

            //     ..................................................................
            //          RAN0   - MINIMAL RANDOM NUMBER GENERATOR OF PARK AND MILLER
            //          uses ISEED=LONG INTEGER seed;

            if ((iseed <= 0))
                iseed = 123456;

            returnValue = ran0(ref iseed);

            return returnValue;
        }

        public void rninit(int seed)
        {
            //  Description: 
            //   This function initializes the parameters of the random number generator.

            iseed = seed;

            if ((iseed <= 0))
                iseed = 123456;
        }

        public double ran0(ref long seed)
        {
            double returnValue = 0;
            double AM = 0;
            double EPS = 0;
            double RNMX = 0;

            AM = 4.656612875245797E-10;
            EPS = 1.2E-7;
            RNMX = 1.0 - EPS;
            long K = 0;
            double aux = 0;

            // One step of a Park–Miller style generator computed without overflowing 32 bits: seed
            // = 48271*(seed mod 44488) - 3399*quotient, with 2147483647 added back when the result
            // is negative.
            aux = Convert.ToDouble(seed) / Convert.ToDouble(44488);
            K = Convert.ToInt64(aux);
            seed = 48271 * (seed - K * 44488) - 3399 * K;
            if ((seed < 0))
                seed = seed + 2147483647;
            // Capping at RNMX keeps results below 1.0.
            returnValue = Mini(seed * AM, RNMX);

            return returnValue;

        }

        public double Mini(double X, double y)
        {
            double returnValue;
            if (y < X)
                returnValue = y;
            else
                returnValue = X;
            return returnValue;
        }

        public double Maxi(double X, double y)
        {
            double returnValue;
            if (y > X)
                returnValue = y;
            else
                returnValue = X;
            return returnValue;
        }
    }
}
