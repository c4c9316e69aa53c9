/*
 * Calibrates parameters by uniform adaptive Monte Carlo sampling that maximizes the value from
 * ObjFuncCalculation. Each block draws IteraBloque uniform points inside the current bounds and
 * sorts them best first. The bounds are then narrowed to the envelope of the best Mejores points,
 * widened by RangeCoef and clipped to the starting bounds. Blocks repeat until a block's
 * best-to-worst objective spread is at most ErrorMin or Iteration reaches MaxItera, and the best
 * point found is evaluated once more. Settings are held both in m-prefixed fields and in the base
 * Parameters list, copied by fixed list index.
 */
using RSMinerve.RS.Tools.Calibration;
using System;
using System.Linq;

using System.Xml;
using RSMinerve.Base;

namespace RSMinerve.RS.Tools.Algorithms
{
    public class MCA : Algorithm
    {
        /// <summary>
        /// These are defaults only: SetPropertiesFromParameterList overwrites them from the list
        /// before XML is written or settings are validated.
        /// </summary>
        private int mMaxIter = 2000;
        private int mIterGroup = 100;
        private int mBest = 5;
        private double mRangeCoef = 0.1;
        private double mError = 0.001;
        /// <summary>
        /// Drawn in 0..999998 by the constructor unless it is read from XML or from the list.
        /// </summary>
        private int mSeed;

        /// <summary>
        /// Working copies filled by RunAlgorithm: Min and Max are the bounds that shrink between
        /// blocks, MinIni and MaxIni keep the starting bounds that clip them, and param is the
        /// point ComputeObjF evaluates.
        /// </summary>
        long nopt;
        long MaxItera;
        int IteraBloque;
        double Mejores;
        double ErrorMin;
        double RangeCoef;
        double[] X0, Min, Max, param;
        double[] MinIni, MaxIni;
        long iseed;


        /// <summary>
        /// Registers the settings in the order the index-based copy methods expect: 0 MAXN, 1 ITGR,
        /// 2 NUMBEST, 3 COEFRANG, 4 ERR, 5 SEED.
        /// </summary>
        public MCA(RSModel rsmodel)
            : base(rsmodel)
        {
            AlgorithmName = "Uniform Adaptive Monte Carlo";
            Random random = new Random();
            mSeed = random.Next(999999);
            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", mMaxIter));
            Parameters.Add(new IntegerParameter("Iterations by group", "ITGR", mIterGroup));
            Parameters.Add(new IntegerParameter("Number of best solutions in each group", "NUMBEST", mBest));
            Parameters.Add(new DoubleParameter("Coeficient to calculate new parameter range", "COEFRANG", mRangeCoef));
            Parameters.Add(new DoubleParameter("Error", "ERR", mError));
            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", mSeed));
        }

        /// <summary>
        /// Fields are refreshed from the list first; element names such as NBEST and MAXITER differ
        /// from the parameter codes, and ReadXmlParameters reads back the same names.
        /// </summary>
        public override void WriteXmlParameters(XmlWriter xmlWriter)
        {
            if (xmlWriter == null)
            {
                throw new ArgumentNullException("xmlWriter");
            }

            SetPropertiesFromParameterList();

            xmlWriter.WriteStartElement("MCAPARAMETERS");
            xmlWriter.WriteElementString("MAXITER", mMaxIter.ToString());
            xmlWriter.WriteElementString("ITERGROUP", mIterGroup.ToString());
            xmlWriter.WriteElementString("NBEST", mBest.ToString());
            xmlWriter.WriteElementString("COEFRANG", RSApplication.ToInvariantString(mRangeCoef));
            xmlWriter.WriteElementString("ERROR", RSApplication.ToInvariantString(mError));
            xmlWriter.WriteElementString("SEED", mSeed.ToString());

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Only the first MCAPARAMETERS element is read, and the method returns unchanged if there
        /// is none; an absent child keeps its field, and the list is refreshed at the end.
        /// </summary>
        public override void ReadXmlParameters(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                throw new ArgumentNullException("xmlDoc");
            }

            string nodeName = "MCAPARAMETERS";
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName(nodeName);

            if (nodeList.Count == 0)
                return;

            XmlElement section = (XmlElement)nodeList[0];

            nodeName = "MAXITER";
            // The lookup is limited to the MCAPARAMETERS element, because MAXITER, ERROR and SEED
            // are also the names CLHR writes.
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mMaxIter = Convert.ToInt32(nodeList[0].InnerXml);
            }

            nodeName = "ITERGROUP";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mIterGroup = Convert.ToInt32(nodeList[0].InnerXml);
            }
            nodeName = "NBEST";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mBest = Convert.ToInt32(nodeList[0].InnerXml);
            }
            nodeName = "COEFRANG";
            nodeList = section.GetElementsByTagName(nodeName);
            if (nodeList.Count != 0)
            {
                mRangeCoef = RSApplication.DoubleFromInvariantString(nodeList[0].InnerXml);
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
        /// The bounds are copied twice: Min and Max are narrowed during the run, while MinIni and
        /// MaxIni keep the original limits for clipping.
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
            IteraBloque = mIterGroup;
            ErrorMin = mError;
            Mejores = mBest;
            RangeCoef = mRangeCoef;

            // copy X0, Max and Min values to internal variables
            X0 = paramValues.ToArray();
            Min =  minValues.ToArray();
            Max = maxValues.ToArray();
            MinIni = minValues.ToArray();
            MaxIni = maxValues.ToArray();
            iseed = lseed;

            RunMCA();
        }

        protected override void EndAlgorithm()
        {

        }

        #region Parameter validations

        /// <summary>
        /// Only the last failing check's message is returned, and an empty string means valid.
        /// Together the checks require 100 &lt;= ITGR &lt;= MAXN, 3 &lt; NUMBEST &lt;= ITGR, 0 &lt;
        /// COEFRANG &lt; 1, a positive error and a positive seed.
        /// </summary>
        public override string ParameterValidation()
        {
            SetPropertiesFromParameterList();

            string result = string.Empty;

            if (mMaxIter < mIterGroup)
            {
                result = "The maximum number of iterations should be greater than ITGR.";
            }

            if (mIterGroup < 100)
            {
                result = "The number of iterations in each group should be greater than 100.";
            }

            if (mBest <= 3)
            {
                result = "The number of best solutions should be greater than 3.";
            }

            if (mBest > mIterGroup)
            {
                result = "The number of best solutions should not exceed ITGR.";
            }

            if (!(mRangeCoef > 0 && mRangeCoef < 1))
            {
                result = "The COEFRANG should be between 0 and 1.";
            }

            if (mError <= 0)
            {
                result = "The error value is incorrect.";
            }

            if (mSeed <= 0)
            {
                result = "The seed is incorrect.";
            }


            return result;
        }

        #endregion Parameter validations

        /// <summary>
        /// The fixed-index casts must match the constructor's Add order; the base Seed is set as
        /// well.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            mMaxIter = ((IntegerParameter)Parameters[0]).Value;
            mIterGroup = ((IntegerParameter)Parameters[1]).Value;
            mBest = ((IntegerParameter)Parameters[2]).Value;
            mRangeCoef = ((DoubleParameter)Parameters[3]).Value;
            mError = ((DoubleParameter)Parameters[4]).Value;
            mSeed = ((IntegerParameter)Parameters[5]).Value;

            Seed = mSeed;
        }

        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = mMaxIter;
            ((IntegerParameter)Parameters[1]).Value = mIterGroup;
            ((IntegerParameter)Parameters[2]).Value = mBest;
            ((DoubleParameter)Parameters[3]).Value = mRangeCoef;
            ((DoubleParameter)Parameters[4]).Value = mError;
            ((IntegerParameter)Parameters[5]).Value = mSeed;
            // Raises a property change for Parameters once all values are written back.
            OnPropertyChanged(() => Parameters);
        }


        /// <summary>
        /// mrpStr holds one block, one sample per row, with parameter values in columns 0..nopt-1
        /// and the objective in column nfeval; fp1 and bestxStr keep the best sample across blocks.
        /// </summary>
        private void RunMCA()
        {
            double[,] mrpStr = null;
            double[] bestxStr = null;

            double bestCost = 0;
            double fp1 = 0;

            double eps = 0;
            double fprueba = 0;

            long nfeval = 0;

            double[] lista = null;

            double[] rangp = null;

            rangp = new double[nopt];

            mrpStr = new double[IteraBloque, nopt + 1];
            bestxStr = new double[nopt];

            lista = new double[nopt + 1];

            param = new double[nopt];

            nfeval = nopt; // nopt es la dimensión del vector de optimización: depende del número de parámetros

            // eps starts above ErrorMin so at least one block runs, unless Iteration has already
            // reached MaxItera.
            eps = ErrorMin + 1.0;

            for (int i = 0; i < nopt; i++)
            {
                param[i] = X0[i];
            }

            // The start point X0 is evaluated once before sampling; the value is overwritten in
            // the first block and never compared.
            bestCost = ComputeObjF();
            while (eps > ErrorMin && Iteration < MaxItera)
            {

                // Each value is uniform within its parameter's current [Min, Max], drawn through
                // Urand from the iseed sequence.
                for (int i = 0; i < IteraBloque; i++)
                {
                    for (int j = 0; j < nopt; j++)
                    {
                        fprueba = Min[j] + Urand(ref iseed) * (Max[j] - Min[j]);
                        param[j] = fprueba;
                        mrpStr[i, j] = fprueba;
                    }

                    // A Stop returns immediately, skipping the bound update and the closing
                    // evaluation of the best point.
                    if (Stop) return;

                    bestCost = ComputeObjF();
                    mrpStr[i, nfeval] = bestCost;

                    if (Stop) return;
                }

                // Ordena
                for (int i = 0; i < IteraBloque - 1; i++)
                {
                    // Bubble sort of whole rows, descending by objective, so row 0 is the block's
                    // best and row IteraBloque - 1 its worst.
                    for (int k = 0; k < IteraBloque - 1; k++)
                    {
                        if (mrpStr[k, nfeval] < mrpStr[k + 1, nfeval])
                        {
                            for (int m = 0; m <= nfeval; m++)
                            {
                                lista[m] = mrpStr[k, m];
                                mrpStr[k, m] = mrpStr[k + 1, m];
                                mrpStr[k + 1, m] = lista[m];
                            }
                        }
                    }
                }

                // When Iteration equals IteraBloque, the block's best row is taken
                // unconditionally; otherwise it replaces fp1 and bestxStr only if it is strictly
                // better.
                if (Iteration == IteraBloque)
                {
                    fp1 = mrpStr[0, nfeval];
                    for (int k = 0; k < nopt; k++)
                    {
                        bestxStr[k] = mrpStr[0, k];
                    }
                }
                else
                {
                    if (fp1 < mrpStr[0, nfeval])
                    {
                        fp1 = mrpStr[0, nfeval];
                        for (int k = 0; k < nopt; k++)
                        {
                            bestxStr[k] = mrpStr[0, k];
                        }
                    }
                }

                // The new bounds start at the best row and expand to cover rows 1 to Mejores - 1,
                // which requires Mejores to be no larger than IteraBloque.
                for (int j = 0; j < nopt; j++)
                {
                    Max[j] = mrpStr[0, j];
                    Min[j] = mrpStr[0, j];
                }

                for (int j = 0; j < nopt; j++)
                {
                    for (int i = 1; i < Mejores; i++)
                    {
                        if (mrpStr[i, j] > Max[j])
                        {
                            Max[j] = mrpStr[i, j];
                        }

                        if (mrpStr[i, j] < Min[j])
                        {
                            Min[j] = mrpStr[i, j];
                        }
                    }
                }

                // Each bound moves outward by RangeCoef times the envelope width and is clipped to
                // the starting bounds. With best values 2, 3 and 5, coefficient 0.1 and starting
                // bounds 0 to 5, the new range is 1.7 to 5. If the best values coincide, the width
                // is zero and the next block samples only that value.
                for (int k = 0; k < nopt; k++)
                {
                    rangp[k] = Max[k] - Min[k];
                    double temp = 0;
                    double temp2 = 0;
                    temp = MaxIni[k];
                    temp2 = MinIni[k];
                    Max[k] = Max[k] + rangp[k] * RangeCoef;
                    if (Max[k] > temp)
                    {
                        Max[k] = temp;
                    }
                    Min[k] = Min[k] - rangp[k] * RangeCoef;
                    if (Min[k] < temp2)
                    {
                        Min[k] = temp2;
                    }
                }

                // Convergence is measured as the objective spread within this sorted block, best
                // minus worst, not as the change between blocks.
                eps = mrpStr[0, nfeval] - mrpStr[IteraBloque - 1, nfeval];

            }

            // The best point found across blocks is loaded into param before the closing
            // evaluation.
            for (int k = 0; k < nopt; k++)
            {
                param[k] = bestxStr[k];
            }

            fp1 = ComputeObjF(); // computes and stores the current of best solution
        }


        /// <summary>
        /// Copies param into a new CurrentInterationParameters array and returns
        /// ObjFuncCalculation's result; unlike the CLHR version, it adds no text to StringProcess.
        /// </summary>
        double ComputeObjF()
        {
            CurrentInterationParameters = new double[nopt];
            for (int i = 0; i < nopt; i++)
            {
                CurrentInterationParameters[i] = param[i];
            }

            return ObjFuncCalculation();
        }        
    }
}
