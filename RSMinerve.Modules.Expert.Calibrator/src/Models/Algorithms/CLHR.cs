/*
 * Calibrates model parameters by maximising an objective function in two stages. It first spreads
 * a latin hypercube sample over each parameter's custom bounds, then runs Rosenbrock's
 * rotating-direction search from the best sampled points. The eight settings live both in the
 * Parameters list shown to the user and in the m-prefixed fields; the two Set methods copy between
 * them by index, and the XML methods save and load the fields. Run copies the calibration inputs
 * into base-class properties, calls PreProcess, loads bounds, seeds the generator, runs runCLHR
 * and then PostProcess. Every objective evaluation goes through FUNCTN, which hands the current
 * param vector to the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Xml;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Modules.Expert.Calibrator.Models;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Documents;
using RSMinerve.Controls;
using RSMinerve.Modules.Expert.Calibrator;



namespace RSMinerve.Modules.Expert.Calibrator.Models.Algorithms
{
    public class CLHR : CalibrationAlgorithm
    {
        /// <summary>
        /// Seed kept as a setting; rninit copies it into iseed, the running state that ran0
        /// advances on each urand call.
        /// </summary>
        private int mSeed;
        /// <summary>
        /// Running generator state, overwritten by ran0 on every draw, so the sample sequence
        /// depends only on the seed given to rninit.
        /// </summary>
        private Int64 iseed;
        /// <summary>
        /// Per-parameter bounds from the custom min and max values; they size the hypercube grid
        /// and the initial Rosenbrock steps, and trial points outside them are rejected.
        /// </summary>
        private double[] Min;
        private double[] Max;
        private Int32 DimHCL;
        private Int64 nopt;     //numero de parámetros a optimizar
        private Int64 Lanzamientos;
        /// <summary>
        /// paramFN and param both receive every candidate point; only param is read by FUNCTN.
        /// </summary>
        private double[] paramFN;
        /// <summary>
        /// Start point of one Rosenbrock launch, copied from a row of the sorted hypercube sample,
        /// with LastOF holding that row's objective value.
        /// </summary>
        private double[] ParamIniRosembrock;
        private double LastOF;
        private double[] param;
        private double[] X0;
        /// <summary>
        /// Initial step per parameter, (Max - Min) / StepRos; the working steps are reset to it
        /// after each rotation of the search directions.
        /// </summary>
        private double[] h0;
        /// <summary>
        /// Step multipliers: Alpha scales a step after an improvement, Beta after a failure; a
        /// negative Beta also reverses the direction of the next try along that axis.
        /// </summary>
        private double Alpha;
        private double Beta;
        private Int64 StepRos;
        private Int64 launches; //numero de lanzamientos del rosembrock
        /// <summary>
        /// Stop tolerance, compared both with the mean displacement between rotations and with the
        /// mean absolute step size.
        /// </summary>
        private double ErrorMin;
        private Int64 MaxItera;

        #region Enclosed members
        /// <summary>
        /// Defaults for the eight user settings; Run copies them into the working fields above when
        /// a run starts.
        /// </summary>
        private int mMaxIter = 2000;
        private int mDimHCL = 50;
        private double malpha = 3.0;
        private double mBeta = -0.5;
        private int mlaunches = 2;
        private int mStepRos = 40;
        private double mError = 0.001;
        #endregion
        /// <summary>
        /// Sets only the name and adds no settings here, so the index-based copy methods rely on
        /// the other constructor having filled Parameters.
        /// </summary>
        public CLHR() : base()
        {
            this.AlgorithmName = "Coupled latin hypercube with Rosenbrock";
        }

        /// <summary>
        /// Draws a random seed in 0..999998 and registers the eight settings; the order of these
        /// Add calls fixes the indices that the two Set methods read and write.
        /// </summary>
        public CLHR(RSModel rsmodel)
            : base(rsmodel)
        {
             AlgorithmName = "Coupled latin hypercube with Rosenbrock";
             Random rand = new Random();
             mSeed = rand.Next(999999);

             //Initialize Parameter List
             Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));
             Parameters.Add(new IntegerParameter("Divisions of the latin hypercube", "DivLH", mDimHCL));
             Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));
             Parameters.Add(new IntegerParameter("Number of launches Rosenbrock algorithm", "RLAUNCHES", mlaunches));
             Parameters.Add(new DoubleParameter("Coeficient of advance", "ALPHA", malpha));
             Parameters.Add(new DoubleParameter("Coefficient Reverse", "BETA", mBeta));
             Parameters.Add(new IntegerParameter("Steap", "STEPROS", mStepRos));
             Parameters.Add(new DoubleParameter("Error", "ERR", mError));

        }

        public override  void WriteXMLParameters(XmlWriter XW)
        {
            // Copies the list values into the fields first, so edits made through Parameters are
            // what gets written.
            SetPropertiesFromParameterList();

            XW.WriteStartElement("CLHRPARAMETERS");
            XW.WriteElementString("MAXITER", mMaxIter.ToString());
            XW.WriteElementString("DivLH", mDimHCL.ToString());
            XW.WriteElementString("SEED", mSeed.ToString());
            XW.WriteElementString("RLAUNCHES", mlaunches.ToString());
            // The decimals are written invariant, and the reader parses them invariant, so a file
            // reads back under any culture.
            XW.WriteElementString("ALPHA", RSMinerve.Base.RSApplication.ToInvariantString(malpha));
            XW.WriteElementString("BETA", RSMinerve.Base.RSApplication.ToInvariantString(mBeta));
            XW.WriteElementString("STEPROS", mStepRos.ToString());
            XW.WriteElementString("ERROR", RSMinerve.Base.RSApplication.ToInvariantString(mError));
       
            XW.WriteEndElement();
        }

        /// <summary>
        /// Each setting is looked up by tag name across the whole document and the first match is
        /// used; a missing element leaves its field unchanged. Integer values go through
        /// Convert.ToInt32, which throws on non-numeric text.
        /// </summary>
        public override void ReadXMLParameters(XmlDocument xmlDoc)
        {
            //see if node exists
            string eltName = "CLHRPARAMETERS";
            XmlNodeList nodeLst = xmlDoc.GetElementsByTagName(eltName);
            // Nothing is read unless a CLHRPARAMETERS element exists somewhere in the document.
            if (nodeLst.Count != 0)
            {

                //Max Iterations
                eltName = "MAXITER";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mMaxIter = Convert.ToInt32(nodeLst[0].InnerXml);
                }

                //Acceleration parameter
                eltName = "ALPHA";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    malpha = RSMinerve.Base.RSApplication.DoubleFromInvariantString(nodeLst[0].InnerXml);
                }


                //Backoff/slow down parameter
                eltName = "BETA";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mBeta = RSMinerve.Base.RSApplication.DoubleFromInvariantString(nodeLst[0].InnerXml);
                }

                //Launches number
                eltName = "RLAUNCHES";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mlaunches = Convert.ToInt32(nodeLst[0].InnerXml);
                }

                //Division of the latin hypercube
                eltName = "DivLH";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mDimHCL = Convert.ToInt32(nodeLst[0].InnerXml);
                }

                //Steap
                eltName = "STEPROS";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mStepRos = Convert.ToInt32(nodeLst[0].InnerXml);
                }

                //Errors
                eltName = "ERROR";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mError = RSMinerve.Base.RSApplication.DoubleFromInvariantString(nodeLst[0].InnerXml);
                }

                eltName = "SEED";
                nodeLst = xmlDoc.GetElementsByTagName(eltName);
                if (nodeLst.Count != 0)
                {
                    mSeed = Convert.ToInt32(nodeLst[0].InnerXml);
                }

                // Pushes the values just read back into the Parameters list and raises a change
                // notification for Parameters.
                SetParameterListFromProperties();
            }
        }

        /// <summary>
        /// Stores the inputs in base-class properties and stops there if PreProcess reports
        /// failure. Otherwise it copies the settings into working fields, fills bounds and initial
        /// values per parameter, seeds the generator and runs the search. The ref collection
        /// receives AllParameters only when PostProcess succeeds.
        /// </summary>
        public override void Run(List<CalibrationParameter> calibrParameters, ref  ObservableCollection<CalibrationParameter> AllParameterss, List<string> parameterZones, List<HydroObject> calibrModels, List<Comparator> selectedComparator, double[] weightVect, string ConfigName, string ConfigOrder)
        {
            CalibrParameters = calibrParameters;
            CalibrModels = calibrModels;
            SelectedComparator = selectedComparator;
            VectorWeight = weightVect;
            ParameterZones = parameterZones;
            AllParameters = AllParameterss;
            this.ConfigName = ConfigName;
            this.ConfigOrder = ConfigOrder;

            //**Do nothing before process or preprocess
            var retO = PreProcess();
            if (retO.Result == false) { }
             else
            {
                // Run does not read the Parameters list itself; it uses the m-fields as last
                // synced by ParameterValidation, WriteXMLParameters or ReadXMLParameters.
                nopt = CalibrParameters.Count; 
                MaxItera = mMaxIter;
                Alpha = malpha;
                Beta = mBeta;
                launches = mlaunches;
                DimHCL = mDimHCL;
                StepRos = mStepRos;
                ErrorMin = mError;

                X0 = new double[nopt];
                Min = new double[nopt];
                Max = new double[nopt];


                //Initialization Vectors  Xo
                for (Int32 iPar = 0; iPar < nopt; iPar++)
                {
                    Min[iPar] = Convert.ToDouble(CalibrParameters[iPar].CustomMinValue); ;
                    Max[iPar] = Convert.ToDouble(CalibrParameters[iPar].CustomMaxValue); ;

                    //X0
                    if (CalibrParameters[iPar].FromModel)
                    {
                        // With separate zones, the value is taken from the first model whose type
                        // and zone both match, using its parameter of the same name; if no model
                        // or name matches, X0 keeps its default 0.
                        if (CalibrParameters[iPar].DifferentZones)
                        {
                            for (int i = 0; i <= CalibrModels.Count - 1; i++)
                            {
                                if (CalibrParameters[iPar].Tipo == CalibrModels[i].Type & ParameterZones[iPar] == CalibrModels[i].Zone)
                                {
                                    foreach (Parameter parModel in CalibrModels[i].Parameters)
                                    {
                                        if (parModel.Name == CalibrParameters[iPar].Name)
                                        {
                                            X0[iPar] = parModel.Value;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }

                        }
                        else
                        {
                            X0[iPar] = CalibrParameters[iPar].ValueModel;
                        }
                    }
                    else
                    {
                        if (CalibrParameters[iPar].InitialValue != "-")
                            X0[iPar] = Convert.ToDouble(CalibrParameters[iPar].InitialValue);
                        else
                            X0[iPar] = 0;
                    }


                }
                // Seeding must come before runCLHR, because every hypercube draw reads iseed.
                rninit(mSeed); //seed para calculo de valores aleatorios
                runCLHR();

                
                // PostProcess also runs after a user cancel, because runCLHR only returns early
                // when Stop is set.
                var retO2 = PostProcess();
                if (!retO2.Result)
                {
                    return;
                }
                // Hands the collection held by the base class back to the caller through the ref
                // parameter.
                AllParameterss = AllParameters;
            }
     }

        

        /// <summary>
        /// Syncs the fields from the list, then applies each check in turn. Every failing check
        /// overwrites errorResult, so only the last failing message is returned, and an empty
        /// string means no check failed.
        /// </summary>
        public override string ParameterValidation()
        {
            SetPropertiesFromParameterList();

            string errorResult = string.Empty;
            if (mlaunches <= 1)
            {
                errorResult = "The launches should be bigguer or equal than 1.";
            }

            if (mError <= 0)
            {
                errorResult = "The error value is incorrect.";
            }

            if (mSeed <= 0)
            {
                errorResult = "The seed is incorrect.";
            }

            if (malpha < 1)
            {
                errorResult = "The alpha should be bigger or equal than 1";
            }

            if ((mBeta < -1) & mBeta < 0)
            {
                errorResult = "The beta should be between -1 and 0.";
            }

            if ((mBeta < -1) & mDimHCL < 0)
            {
                errorResult = "The beta should be between -1 and 0.";
            }

            if ((mBeta < -1) & mStepRos < 0)
            {
                errorResult = "The beta should be between -1 and 0.";
            }

            //retour de l'erreur
            return errorResult;
        }

        /// <summary>
        /// Reads the settings by fixed index, in the order the constructor added them; a list in
        /// another order or with fewer entries makes the casts or the indexing fail.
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
        }

        /// <summary>
        /// Writes the fields into the list at the same fixed indices used by
        /// SetPropertiesFromParameterList.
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

            OnPropertyChanged(() => Parameters);
        }

        #region Auxiliar Methods
        /// <summary>
        /// Builds the latin hypercube, evaluates every sample, sorts the samples by objective value
        /// and starts one Rosenbrock search from each of the best Lanzamientos rows. Each row of y
        /// holds nopt parameter values followed by the objective in column Np.
        /// </summary>
        public void runCLHR()         //programa principal
        {
          double[] pi = null;
          double[,] tST = null;
          double[,] y = null;
          Int64 Np = 0;
          double[] aux = null;
          double[] audouble = null;    //vector auxiliar
          double[] aux2 = null;


            Np = nopt;

            Lanzamientos = launches;

            paramFN = new double[nopt]; ParamIniRosembrock = new double[nopt];
            audouble = new double[nopt]; pi = new double[nopt];
            tST = new double[DimHCL, 2]; y = new double[DimHCL, Np + 1];

            aux2 = new double[2]; aux = new double[Np + 1];
            param = new double[nopt];

            // ini variable
            for (int i = 0; i < nopt; i++)
            {
                // Grid spacing chosen so that indices 0..DimHCL-1 span Min to Max inclusive; for
                // example Min 0, Max 10 and 50 divisions give 10/49, about 0.204. With one
                // division the divisor is zero.
                pi[i] = (Max[i] - Min[i]) / (DimHCL - 1);
            }
            //ASIGNA el código para cada cuenca (valor random)

            for (int i = 0; i < nopt; i++)
            {
                // Pairs each grid index with a random key; sorting by the key gives a random
                // permutation of indices for this parameter, so every grid level of each parameter
                // is used exactly once across the samples.
                for (int j = 0; j < DimHCL; j++)
                {
                    tST[j, 0] = urand();
                    tST[j, 1] = j;

                }


                //ordena de mayor a menor
                for (int k = 0; k < (DimHCL - 1); k++)
                {
                    // Bubble sort on the random key, largest first, swapping key and index
                    // together; only the resulting shuffle of indices is used.
                    for (int l = 0; l < (DimHCL - 1); l++)
                    {
                        if (tST[l, 0] < tST[l + 1, 0])       // 1, ascendente; 0, descendente
                        {
                            for (int p = 0; p < 2; p++)
                            {
                                aux2[p] = tST[l, p];
                                tST[l, p] = tST[l + 1, p];
                                tST[l + 1, p] = aux2[p];
                            }
                        }
                    }
                }

                for (int j = 0; j < DimHCL; j++)
                {
                    // Column i of y receives the shuffled grid values; for example index 3 with
                    // spacing 0.204 and Min 0 gives about 0.612.
                    y[j, i] = Min[i] + pi[i] * tST[j, 1];
                }

            }
            //itera la función función objetivo
            for (int lh = 0; lh < DimHCL; lh++)
            {
                for (int j = 0; j < nopt; j++)
                {
                    paramFN[j] = y[lh, j];
                    param[j] = y[lh, j];
                }

                //FIX => User cancels
                if (Stop)
                    return;

                // The objective of sample lh goes into the extra column; FUNCTN reads param, so
                // param has to be filled first.
                y[(int)lh, Np] = FUNCTN();

                //FIX => User cancels
                if (Stop)
                    return;
            }


            //reordena

            for (int k = 0; k < DimHCL - 1; k++)
            {
                // Bubble sort of whole rows by objective, largest first, so row 0 is the best
                // sample; higher values count as better, matching the acceptance test in
                // RosenBrock.
                for (int l = 0; l < (DimHCL - 1); l++)
                {
                    if (y[l, Np] < y[l + 1, Np])
                    {
                        for (int p = 0; p <= Np; p++)
                        {
                            aux[p] = y[l, p];
                            y[l, p] = y[l + 1, p];
                            y[l + 1, p] = aux[p];
                        }
                    }
                }
            }
            //Selecciona el set de partida inicial para el Rosenbrock
            for (int lh = 0; lh < Lanzamientos; lh++)
            {
                // Each launch restarts from the next best sample; launches must not exceed DimHCL,
                // or the row index runs past the end of y.
                for (int j = 0; j < nopt; j++)
                {
                    ParamIniRosembrock[j] = y[lh, j];
                    paramFN[j] = y[lh, j];
                    param[j] = y[lh, j];
                }
                LastOF = y[(int)lh, Np];

                // RosenBrock receives its start point and starting objective only through the
                // fields set just above.
                RosenBrock();
            }
        }

        /// <summary>
        /// Rosenbrock's rotating-direction search tries one step along direction i (row i of R) per
        /// pass and keeps a trial only if it raises the objective. It rotates the directions once
        /// every direction has had both a success and a failure. It stops when the base-class
        /// Iteration reaches MaxItera, when the displacement between rotations or the mean step
        /// size falls below ErrorMin, or when Stop is set.
        /// </summary>
        public void RosenBrock()
        {
            double e = 0;
            double eNew = 0;
            double sum_S = 0;
            double[] iter = null;
            double[] TBase = null;
            double[] RBase = null;
            double[] dk = null;
            bool control = false;
            bool improvedAll = false;
            double[,] R = null;
            double[] S = null;
            double[] XpS = null;
            double[] XkS = null;
            bool b_end = false;
            double[,] NAux = null;
            double[,] UAux = null;
            double deltak = 0;
            double[,] SAux = null;
            long totIterat = 0;
            bool b_SAux = false;
            double sum_dks = 0;
            double sum_iter = 0;
            double[] DifMax = null;


            // ***********************************
            // Ini process
            // ***********************************
            iter = new double[nopt];
            TBase = new double[nopt];
            RBase = new double[nopt];
            XkS = new double[nopt]; XpS = new double[nopt];
            S = new double[nopt];
            dk = new double[nopt];
            XpS = new double[nopt];
            h0 = new double[nopt];
            DifMax = new double[nopt];
            R = new double[nopt, nopt];
            NAux = new double[nopt, nopt];
            SAux = new double[nopt, nopt];
            UAux = new double[nopt, nopt];

            //valores iniciales valor de inicio y los iter
            for (int lh = 0; lh < nopt; lh++)
            {
                RBase[lh] = ParamIniRosembrock[lh];      // Se agrega referencia a R0

                XkS[lh] = RBase[lh];

            }
            // e is the best objective so far, starting from the value of the chosen hypercube row.
            e = LastOF;

            for (int lh = 0; lh < nopt; lh++)
            {
                // The initial step is a fraction of the range: with range 10 and StepRos 40, dk
                // starts at 0.25.
                dk[lh] = (Max[lh] - Min[lh]) / StepRos; //this.StepRos  variable local 40 en tu codigo
                h0[lh] = dk[lh];
            }
            totIterat = 0;

            // matriz inicio
            for (int l = 0; l < nopt; l++)
            {
                // R starts as the identity, so the first cycle searches along the parameter axes.
                R[l, l] = 1.0;       //R en tu codigo.
            }

            control = false;
            eNew = ErrorMin + 1;
            b_end = true;
            sum_S = 0;
            // i cycles through the directions 0..nopt-1, one trial per pass of the loop.
            int i = 0; //variable que representa la dimension que se emplea en ese rosenbrock

            //EMPIEZA ROSEMBROCK
            while (Iteration < MaxItera & b_end)
            {

                for (int lh = 0; lh < nopt; lh++)
                {
                    // The trial point is the current base point plus step dk[i] along row i of R.
                    S[lh] = R[i, lh] * dk[i];
                    XpS[lh] = RBase[lh] + S[lh];

                    paramFN[lh] = XpS[lh];
                    param[lh] = XpS[lh];
                }

                //FIX => User cancels
                if (Stop)
                    return;

                //variables not within bounds
                control = true;
                // A trial outside any bound is not evaluated; eNew is set to -9999, so it counts
                // as a failure whenever the current best is above that value.
                for (int l = 0; l < nopt; l++)
                {
                    if (param[l] > Max[l])
                    {
                        control = false;
                        eNew = -9999;
                    }
                    else if (param[l] < Min[l])
                    {
                        control = false;
                        eNew = -9999;
                    }
                }

                if (control)
                    eNew = FUNCTN();

                //FIX => User cancels
                if (Stop)
                    return;

                // Success moves the base point to the trial, enlarges the step by Alpha (0.25
                // becomes 0.75 with Alpha 3) and marks direction i as having succeeded;
                // improvedAll turns true once every direction has succeeded.
                if (eNew > e)           // acelera
                {

                    iter[i] = 1;
                    dk[i] = Alpha * dk[i];
                    e = eNew;
                    sum_iter = 0;

                    for (int lh = 0; lh < nopt; lh++)
                    {
                        RBase[lh] = XpS[lh];
                        sum_iter = sum_iter + iter[lh];
                    }
                    if (sum_iter == nopt)
                        improvedAll = true;

                }
                else //(TC_N < TC_0Rn) inhibe
                {
                    // Failure scales the step by Beta, which with -0.5 halves and reverses it
                    // (0.25 becomes -0.125), and marks direction i as having failed; sum_S counts
                    // the failed directions.
                    dk[i] = Beta * dk[i]; //deceleration
                    TBase[i] = 1;
                    sum_S = 0.0;

                    for (int lh = 0; lh < nopt; lh++)
                    {
                        sum_S = sum_S + TBase[lh];
                    }
                }
                sum_S =  Math.Abs(sum_S);

                // Directions are rotated only when every direction has failed and succeeded at
                // least once since the last rotation, and only for more than one parameter. sum_S
                // keeps the count from the last failure pass, so a later success pass can also
                // trigger the rotation.
                if ((Math.Abs(sum_S) == nopt) & (improvedAll) & nopt > 1)
                {

                    deltak = 0;

                    for (int lh = 0; lh < nopt; lh++)
                    {
                        // DifMax is the total move since the last rotation, and XkS is reset to
                        // the current base point for the next measurement.
                        DifMax[lh] = RBase[lh] - XkS[lh];
                        XkS[lh] = RBase[lh];

                        deltak = deltak + Math.Abs(DifMax[lh]);
                    }

                    // Mean absolute component of that move; for example moves of 0.3 and -0.1 give
                    // 0.2, which ends the search only if it is below ErrorMin.
                    deltak = deltak / nopt;

                    if (deltak < ErrorMin)
                    {
                        b_end = false;
                    }
                    else
                    {
                        // generates matrixAux, that contains the values for gram_schmidt process
                        for (int lh = 0; lh < nopt; lh++)
                        {
                            for (int k = 0; k < nopt; k++)
                            {
                                // Row lh keeps the first nopt - lh components of the displacement,
                                // so the rows are independent and Gram-Schmidt gives a full basis.
                                if (k + lh > (nopt - 1))
                                {
                                    NAux[lh, k] = 0;
                                }
                                else
                                {
                                    NAux[lh, k] = DifMax[k];
                                }
                            }
                        }

                        //Calculates the first vector for R, verifies if it 's quadratic
                        sum_dks = 0;
                        // The first new direction is the normalised total move, the direction that
                        // made progress.
                        for (int k = 0; k < nopt; k++)
                        {
                            sum_dks = sum_dks + (NAux[0, k] * NAux[0, k]);
                        }
                        sum_dks = Math.Sqrt(sum_dks);

                        for (int lh = 0; lh < nopt; lh++)
                        {
                            //calcula la matriz ortogonal
                            R[0, lh] = NAux[0, lh] / sum_dks;
                        }

                        // Gram-Schmidt for the remaining rows: for k below lh, UAux[lh,k] is the
                        // projection of NAux row lh on the already built direction k, and SAux row
                        // lh is NAux row lh with those projections removed.
                        for (int lh = 1; lh < nopt; lh++)
                        {
                            for (int k = 0; k <= lh; k++)
                            {
                                //PART
                                if (lh == k)
                                {

                                    // The diagonal entry is the length of SAux row lh; it reads
                                    // the SAux built in the previous pass of k, when all
                                    // projections onto directions 0..lh-1 had already been
                                    // computed.
                                    UAux[lh, k] = 0.0;
                                    for (int j = 0; j < nopt; j++)
                                    {
                                        UAux[lh, k] = UAux[lh, k] + (SAux[lh, j] * SAux[lh, j]);
                                    }
                                    UAux[lh, k] = Math.Sqrt(UAux[lh, k]);
                                }
                                else
                                {
                                    UAux[lh, k] = 0;
                                    for (int j = 0; j < nopt; j++)
                                    {
                                        UAux[lh, k] = UAux[lh, k] + (NAux[lh, j] * R[k, j]);     // Rmat*NAux
                                    }
                                }

                                for (int j = 0; j < nopt; j++)
                                {
                                    SAux[lh, j] = NAux[lh, j];
                                    // NAux - (R.T * UAux)
                                    for (int l = 0; l <= (lh - 1); l++)
                                    {
                                        SAux[lh, j] = SAux[lh, j] - (UAux[lh, l] * R[l, j]);
                                    }

                                }

                            }
                            //Obtain new ortogonal vector
                            for (int j = 0; j < nopt; j++)
                            {
                                // A zero residual length gives a zero row instead of a division by
                                // zero; the check below then falls back to the identity.
                                if (UAux[lh, lh] == 0)
                                {
                                    R[lh, j] = 0;
                                }
                                else
                                {
                                    R[lh, j] = SAux[lh, j] / UAux[lh, lh];
                                }
                            }

                        }

                        // is it invertible??
                        b_SAux = false;
                        b_SAux = false;
                        // Any all-zero row or column in R marks a degenerate basis, and R is
                        // replaced with the identity.
                        for (int lh = 0; lh < nopt; lh++)
                        {
                            double sum_R = 0;
                            double sum_R2 = 0;
                            // pasa por las filas 
                            sum_R = 0;
                            sum_R2 = 0;
                            for (int k = 0; k < nopt; k++)
                            {
                                sum_R = sum_R + Math.Abs(R[lh, k]);
                                sum_R2 = sum_R2 + Math.Abs(R[k, lh]);
                            }



                            if ((sum_R == 0) | (sum_R2 == 0))
                            {
                                b_SAux = true;
                                break;
                            }
                        }
                        // defines R like a identity matrix
                        if (b_SAux)
                        {
                            R = new double[nopt, nopt];
                            for (int lh = 0; lh < nopt; lh++)
                            {
                                R[lh, lh] = 1.0;
                            }
                        }

                        sum_S = 0;

                        // After a rotation the success and failure marks are cleared and every
                        // step returns to its initial size h0.
                        for (int lh = 0; lh < nopt; lh++)
                        {
                            iter[lh] = 0;
                            TBase[lh] = 0;
                        }
                        for (int lh = 0; lh < nopt; lh++)
                        {
                            dk[lh] = h0[lh];
                        }
                        improvedAll = false;
                    }

                }

                //Selects a new dimension
                if (i < (nopt - 1))
                {
                    i = i + 1;
                }
                else
                {
                    //generates a new dimension
                    i = 0;
                }

                //Calculates new errors
                totIterat = totIterat + 1;
                sum_dks = 0;
                // Second stop test: the mean absolute step falls below ErrorMin. Each failure
                // shrinks a step by |Beta|, so a lone step of 0.25 drops under 0.001 after eight
                // halvings.
                for (int lh = 0; lh < nopt; lh++)
                {
                    sum_dks = sum_dks + Math.Abs(dk[lh]);
                }
                if ((sum_dks / nopt) < ErrorMin)
                {
                    b_end = false;
                }
            }

        }

        #endregion

        #region Equivalence
        public double FUNCTN()
        {
            // Copies param into a fresh array, so callers must set param before calling, then
            // returns the Result of the base-class OFCalculation.
            CurrentInterationParameters = new double[nopt];
            for (int i = 0; i < nopt; i++)
            {
                CurrentInterationParameters[i] = param[i];
            }
            return OFCalculation().Result;
        }

        #region Random Calculator
        //rutina que devuelve un número aleatorio entre 0 y 1
        public double urand()
        {

            // A non-positive state is replaced with 123456 before drawing, the same default rninit
            // uses.
            if (!(iseed > 0))
                iseed = 123456;

            double nro = ran0(ref iseed);
            return nro;

        }

        //define la semilla para el cálculo
        public void rninit(int seed)
        {
            // A seed of zero, which the constructor's Random.Next can produce, falls back to
            // 123456.
            iseed = seed;
            if (!(iseed > 0))
                iseed = 123456;
        }

        // Dice que no devuelve nada pero al mismo tiempo devuelve dos datos. double ran0(long *seed)
        public double ran0(ref Int64 seed)
        {
            double unif_rand = 0.0;
            double am = 0.0;
            double eps = 0.0;
            double rnmx = 0.0;
            Int64 k = 0;
            double seedaux = 0.0;

            // am equals 1/2147483647 to double precision, so it scales the state into the unit
            // interval, and rnmx caps the result just below 1.
            am = 4.656612875245797E-10;
            eps = 1.2E-07;
            rnmx = 1.0 - eps;

            k = 0;

            // Convert.ToInt64 rounds seed / 44488 to the nearest integer (ties to even). The new
            // state is built from k and the remainder seed - k * 44488, and a negative result is
            // brought back up by adding 2147483647.
            seedaux = Convert.ToDouble(seed) / Convert.ToDouble(44488);

            k = Convert.ToInt64(seedaux);

            seed = 48271 * (seed - k * 44488) - 3399 * k;

            if (seed < 0)
                seed = seed + 2147483647;
            // Mini caps the scaled value at rnmx, so urand returns values below 1.
            return Mini(seed * am, rnmx);
        }

        // devuelve el mínimo entre los dos doubles
        public double Mini(double X, double y)
        {
            // Returns the smaller value; on a tie, or when either argument is NaN, X is returned.
            double my_double = 0.0;
            if (y < X)
            {
                my_double = y;
            }
            else
            {
                my_double = X;
            }
            return my_double;
        }

        public double Maxi(double X, double y)
        {
            // Returns the larger value; on a tie, or when either argument is NaN, X is returned.
            double my_double = 0.0;
            if (y > X)
            {
                my_double = y;
            }
            else
            {
                my_double = X;
            }
            return my_double;
        }

       

        #endregion
        #endregion
    }
}
