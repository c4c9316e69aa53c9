/*
 * Calibrates model parameters with the shuffled complex evolution method. A population of points
 * inside per-parameter bounds is ranked, dealt into complexes and evolved by simplex-style steps
 * on random subcomplexes, then merged and re-ranked. This repeats until an evaluation limit, a
 * shrunken population spread or a stalled best value ends the run. Six settings live both in
 * fields and in the inherited Parameters list, synced by position through
 * SetPropertiesFromParameterList and SetParameterListFromProperties; XML write and read pass
 * through those fields. RunAlgorithm copies the run inputs into a second set of fields shared by
 * RunSceUa, CceUa and the ranking helpers, and every evaluation goes through ComputeObjF, which
 * negates the inherited objective so that ascending sorts put the highest objective first.
 */
using RSMinerve.RS.Tools.Calibration;
using System;
using System.Linq;
using RSMinerve.Base;
using System.Xml;

namespace RSMinerve.RS.Tools.Algorithms
{
    /// <summary>
    /// Shuffled complex evolution (SCE-UA) calibration algorithm
    /// </summary>
    public class SceUa : Algorithm
    {
        #region Initialization

        /// <summary>
        /// seed to init random params value
        /// </summary>
        private int _seed;

        /// <summary>
        /// Defaults shown to the user; MAXN is compared with the count of objective evaluations in
        /// RunSceUa, not with the number of shuffling loops.
        /// </summary>
        private int _maxIter = 7000;
        private int _numGroups = 3;
        /// <summary>
        /// KSTOP is the window length in shuffling loops for the relative-change test, and PCENTO
        /// the percent threshold that test is compared with.
        /// </summary>
        private int _kstop = 10;
        private double _pcento = 0.1;
        /// <summary>
        /// PEPS is the lower limit for the geometric mean of the population's normalized parameter
        /// ranges; once that spread falls to it, the run ends.
        /// </summary>
        private double _peps = 0.001;

        /// <summary>
        /// RsModel constructor
        /// </summary>
        /// <param name="rsmodel">RSMinerve class model</param>
        public SceUa(RSModel rsmodel): base(rsmodel)
        {
            AlgorithmName = "SCE-UA";
            Random rd = new Random();
            // Random.Next(999999) yields 0 to 999998, and this draw is the value the SEED
            // parameter starts with; ParameterValidation rejects 0.
            _seed = rd.Next(999999);

            // The order of these six Add calls fixes the indices 0 to 5 that
            // SetPropertiesFromParameterList and SetParameterListFromProperties cast to
            // IntegerParameter or DoubleParameter, so inserting or reordering one breaks both.
            Parameters.Add(new IntegerParameter("Maximum number of iterations", "MAXN", _maxIter));
            Parameters.Add(new IntegerParameter("Number of subgroups", "NGS", _numGroups));
            Parameters.Add(new IntegerParameter("Number of shuffling loops in wich the criterion value must change by PECNTO before optimization is terminated", "KSTOP", _kstop));
            Parameters.Add(new DoubleParameter("Percentage by which the criterion value must change in KSTOP shuffling loops", "PCENTO", _pcento));
            Parameters.Add(new DoubleParameter("Convergence parameter", "PEPS", _peps));

            Parameters.Add(new IntegerParameter("Seed for calculation of initial random values", "SEED", _seed));
        }

        public override void WriteXmlParameters(XmlWriter xmlWriter)
        {
            if (xmlWriter == null)
            {
                throw new ArgumentNullException("xmlWriter");
            }

            // Pulls the latest values from the Parameters list first, so edits made through the
            // list reach the XML rather than stale field values.
            SetPropertiesFromParameterList();
            xmlWriter.WriteStartElement("SCEUAPARAMETERS");

            // Doubles go through the invariant-culture helpers so the file reads back the same
            // under any locale; integers use plain ToString.
            xmlWriter.WriteElementString("MAXITER", _maxIter.ToString());
            xmlWriter.WriteElementString("SUBGROUPS", _numGroups.ToString());
            xmlWriter.WriteElementString("KSTOP", _kstop.ToString());
            xmlWriter.WriteElementString("PCENTO", RSApplication.ToInvariantString(_pcento));
            xmlWriter.WriteElementString("PEPS", RSApplication.ToInvariantString(_peps));
            xmlWriter.WriteElementString("SEED", _seed.ToString());

            xmlWriter.WriteEndElement();
        }

        public override void ReadXmlParameters(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                throw new ArgumentNullException("xmlDoc");
            }

            string strLoop = "SCEUAPARAMETERS";
            // Each child is searched within the SCEUAPARAMETERS element only, because MAXITER and
            // SEED are also the names MCA and CLHR write; a missing child leaves its current value.
            // A non-numeric integer value makes Convert.ToInt32 throw.
            XmlNodeList rootNode = xmlDoc.GetElementsByTagName(strLoop);
            if (rootNode.Count != 0)
            {
                XmlElement section = (XmlElement)rootNode[0];

                strLoop = "MAXITER";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _maxIter = Convert.ToInt32(rootNode[0].InnerXml);
                }

                strLoop = "SUBGROUPS";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _numGroups = Convert.ToInt32(rootNode[0].InnerXml);
                }

                strLoop = "KSTOP";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _kstop = Convert.ToInt32(rootNode[0].InnerXml);
                }

                strLoop = "PCENTO";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _pcento = RSApplication.DoubleFromInvariantString(rootNode[0].InnerXml);
                }

                strLoop = "PEPS";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _peps = RSApplication.DoubleFromInvariantString(rootNode[0].InnerXml);
                }

                strLoop = "SEED";
                rootNode = section.GetElementsByTagName(strLoop);
                if (rootNode.Count > 0)
                {
                    _seed = Convert.ToInt32(rootNode[0].InnerXml);
                }

                // Pushes the loaded fields back into the Parameters list; without this the next
                // SetPropertiesFromParameterList call would overwrite them with the old list
                // values. It only runs when a SCEUAPARAMETERS element exists.
                SetParameterListFromProperties();
            }
        }

        /// <summary>
        /// Copies the run inputs into the fields RunSceUa reads; the ToArray calls give the
        /// algorithm its own arrays of starting values and bounds, and the random stream starts
        /// from lseed.
        /// </summary>
        protected override void RunAlgorithm(double[] paramValues, double[] minValues, double[] maxValues, long lseed)
        {
            if (paramValues == null)
            {
                throw new ArgumentNullException("paramValues");
            }

            // The parameter count comes from the starting values; minValues and maxValues are
            // indexed by the same positions and must be at least that long.
            _nopt = paramValues.Length;
            _maxn = _maxIter;
            _ngs = _numGroups;
            _skstop = _kstop;
            _pecento = _pcento;
            _speps = _peps;
            _param = new double[_nopt];

            _x0 = paramValues.ToArray();
            _bl = minValues.ToArray();
            _bu = maxValues.ToArray();
            _iseed = lseed;

            RunSceUa();
        }
        protected override void EndAlgorithm()
        {
        }

        #endregion

        #region Validation

        /// <summary>
        /// Each failing check overwrites msg, so only the last failing check's message is returned;
        /// an empty string means every value passed. The !(x &gt; 0) form also rejects NaN.
        /// </summary>
        public override string ParameterValidation()
        {
            SetPropertiesFromParameterList();

            string msg = string.Empty;

            if (_maxIter <= 0) msg = "The maximum number of iterations is incorrect.";
            if (_numGroups <= 0) msg = "The number of subgroups is incorrect.";
            if (_kstop <= 0) msg = "The 'Number of shuffling lopps...' is incorrect.";
            if (!(_pcento > 0)) msg = "The 'Percentage by which the criterion...' is incorrect.";
            if (!(_peps > 0)) msg = "The 'peps' is incorrect.";
            if (_seed <= 0) msg = "The seed is incorrect.";

            return msg;
        }

        /// <summary>
        /// Reads the settings back by position with casts, so it depends on the constructor's list
        /// order; it also copies the seed to the inherited Seed property.
        /// </summary>
        private void SetPropertiesFromParameterList()
        {
            _maxIter = ((IntegerParameter)Parameters[0]).Value;
            _numGroups = ((IntegerParameter)Parameters[1]).Value;
            _kstop = ((IntegerParameter)Parameters[2]).Value;
            _pcento = ((DoubleParameter)Parameters[3]).Value;
            _peps = ((DoubleParameter)Parameters[4]).Value;
            _seed = ((IntegerParameter)Parameters[5]).Value;

            Seed = _seed;
        }

        private void SetParameterListFromProperties()
        {
            ((IntegerParameter)Parameters[0]).Value = _maxIter;
            ((IntegerParameter)Parameters[1]).Value = _numGroups;
            ((IntegerParameter)Parameters[2]).Value = _kstop;
            ((DoubleParameter)Parameters[3]).Value = _pcento;
            ((DoubleParameter)Parameters[4]).Value = _peps;
            ((IntegerParameter)Parameters[5]).Value = _seed;
        }

        #endregion

        #region SCE-UA Algorithm

        /// <summary>
        /// Working copies set by RunAlgorithm: _nopt parameters, starting point _x0, bounds _bl and
        /// _bu, the limits, and the random state _iseed, which Urand advances by reference. _icallS
        /// counts objective evaluations across RunSceUa and CceUa.
        /// </summary>
        private int _nopt;
        private double[] _x0;
        private double[] _bl;
        private double[] _bu;
        private int _maxn;
        private int _skstop;
        private double _pecento;
        private double _speps;
        private int _ngs;
        private long _iseed;
        private int _icallS;

        /// <summary>
        /// _x holds the whole population, one point per row, with _xf its negated objective values
        /// kept row-aligned by RankX; _snew and _fnew carry the point CceUa produced, and _param is
        /// the buffer ComputeObjF reads.
        /// </summary>
        private double[,] _x;
        private double[] _xf;
        private double[] _snew;
        private double _fnew;
        private double[] _param;

        //     Variables auxiliares
        private int _npg;
        /// <summary>
        /// Sizes set at the start of RunSceUa: _npg points per complex, _nps points per subcomplex,
        /// _nspl evolution steps per complex per loop and _npt population size; _cx and _cf hold
        /// one complex, _s and _sf one subcomplex.
        /// </summary>
        private int _nps;
        private double[,] _cx;
        private double[] _cf;
        private double[,] _s;
        private double[] _sf;
        private int _nspl;
        private int _npt;

        /// <summary>
        /// Start sceua algorithm
        /// </summary>
        private void RunSceUa()
        {
            // With n parameters each complex gets 2n + 1 points and each subcomplex n + 1; for n =
            // 3 and three subgroups that is 7, 4 and a population of 21.
            _npg = 2 * _nopt + 1; //formula que los autores recomiendan
            _nps = _nopt + 1; //formula que los autores recomiendan
            _nspl = _npg;
            _npt = _npg * _ngs;

            int ii;
            double p;
            int lnn;
            int a = 0;
            int b;

            // Scratch arrays: c holds bound widths, d and e the best and worst points, g
            // per-parameter spreads, h and i column max and min, j log normalized ranges, k one
            // population column, l and m complex-to-population index maps, o the chosen subcomplex
            // positions.
            double[] c = new double[_nopt];
            double[] d = new double[_nopt];
            double[] e = new double[_nopt];
            double[] g = new double[_nopt];
            double[] h = new double[_nopt];
            double[] i = new double[_nopt];
            double[] j = new double[_nopt];
            double[] k = new double[_npt];

            int[] l = new int[_npg];
            int[] m = new int[_npg];
            int[] o = new int[_nps];

            _x = new double[_npt, _nopt];
            _xf = new double[_npt];

            _cx = new double[_npg, _nopt];
            _cf = new double[_npg];
            _s = new double[_nps, _nopt];
            _sf = new double[_nps];
            _snew = new double[_nopt];

            for (int jj = 0; jj < _nopt; jj++)
            {
                c[jj] = _bu[jj] - _bl[jj];
            }

            // Every point is drawn uniformly between its bounds, then row 0 is overwritten by the
            // caller's starting values, so the start point is always in the first population.
            for (int npt = 0; npt < _npt; npt++)
            {
                for (int nopt = 0; nopt < _nopt; nopt++)
                {
                    _x[npt, nopt] = _bl[nopt] + Urand(ref _iseed) * c[nopt];
                }
            }

            for (int nopt = 0; nopt < _nopt; nopt++)
            {
                _x[0, nopt] = _x0[nopt];
            }

            //Calculate function value for initial parameter values
            _icallS = 0;
            // Each point is copied into _param before ComputeObjF because that buffer is the only
            // input it reads; Stop is checked before and after each evaluation so a cancel returns
            // before any ranking.
            for (int npt = 0; npt < _npt; npt++)
            {
                for (int jj = 0; jj < _nopt; jj++)
                {
                    _param[jj] = _x[npt, jj];
                }

                if (Stop) return;

                _xf[npt] = ComputeObjF();
                _icallS = _icallS + 1;

                if (Stop) return;
            }

            //Sort the points, place the best point in the upper left position
            RankX(_npt, _nopt);

            // After ranking, row 0 is the best point and the last row the worst; d keeps the best
            // point, which is what gets written back at the end if the evolution loop never runs.
            for (int jj = 0; jj < _nopt; jj++)
            {
                d[jj] = _x[0, jj];
                e[jj] = _x[_npt - 1, jj];
            }

            //Calculate the standard deviation for each parameter
            for (int jj = 0; jj < _nopt; jj++)
            {
                ii = jj;
                // g receives the spread of each parameter over the whole population.
                g[jj] = Convert.ToDouble(StdX(_npt, ii));
            }

            //Computes the normalized geometric range of the parameters
            for (int jj = 0; jj < _nopt; jj++)
            {
                for (int npt = 0; npt < _npt; npt++)
                {
                    k[npt] = _x[npt, jj];
                }

                h[jj] = k.Max();
                i[jj] = Convert.ToDouble(k.Min());
                // Log of each parameter's range within the population divided by its bound width;
                // a population collapsed to one value gives log 0, negative infinity, which makes
                // p zero below.
                j[jj] = Math.Log((h[jj] - i[jj]) / c[jj]);
            }

            // p is the geometric mean of the normalized ranges: for ranges of 0.01 and 0.0001 the
            // mean log is log(0.001), so p = 0.001, which ends the run once p <= PEPS.
            p = Convert.ToDouble(PromV(_npt, _nopt, j));

            p = Math.Exp(p);

            //     Begin evolution loops:
            int nloop = 0;
            // ab records the best value of each shuffling loop at index loop number minus one;
            // each loop spends at least one evaluation, so the loop count cannot exceed MAXN.
            // criter starts at 1e5 so the change test cannot end the run before KSTOP loops.
            var ab = new double[_maxn];
            var criter = 1e5;

            // The loop runs while all three hold: evaluations below MAXN, spread p above PEPS and
            // the change criterion above PCENTO; they are only checked between loops, so the
            // evaluation count can pass MAXN within a loop.
            while (_icallS < _maxn & p > _speps & criter > _pecento)
            {
                nloop = nloop + 1;
                for (int igs = 0; igs < _ngs; igs++)
                {
                    //Partition the population into complexes (sub-populations);
                    for (int ibcx = 0; ibcx < _npg; ibcx++)
                    {
                        l[ibcx] = ibcx;
                        // Complex igs takes every ngs-th ranked point starting at igs; with three
                        // subgroups of seven, complex 0 gets ranks 0, 3, 6, ..., 18 and complex 1
                        // gets 1, 4, ..., 19, so each complex spans the whole range of quality and
                        // stays sorted.
                        m[ibcx] = l[ibcx] * _ngs + igs;
                    }

                    for (int ibcx = 0; ibcx < _npg; ibcx++)
                    {
                        for (int nopt = 0; nopt < _nopt; nopt++) _cx[l[ibcx], nopt] = _x[m[ibcx], nopt];
                        _cf[l[ibcx]] = _xf[m[ibcx]];
                    }

                    for (int iloop = 0; iloop < _nspl; iloop++)
                    {
                        //     Designa los elementos pertenecientes a s(j).
                        for (int ibuch = 0; ibuch < _nps; ibuch++)
                        {
                            o[ibuch] = 0;
                        }
                        //     Selecciona un grupo de elementos seleccionables al azar y los coloca en el subcomplejo 
                        o[0] = 0;
                        for (int ipg = 1; ipg < _nps; ipg++)
                        {
                            for (int iter = 0; iter < 1000; iter++)
                            {
                                // Draw favouring low, better positions: b = floor(npg + 0.5 -
                                // sqrt((npg + 0.5)^2 - npg(npg + 1)u)). With npg = 7 and u = 0.5
                                // the root is sqrt(28.25) ≈ 5.32, so b = 2; u near 0 gives 0 and u
                                // just below 1 gives 6.
                                b = Convert.ToInt32((int)(_npg + 0.5 - Math.Pow(Math.Pow(_npg + 0.5, 2) - _npg * (_npg + 1) * Urand(ref _iseed), 0.5)));
                                a = b;
                                int chk = 0;
                                for (int j2 = 0; j2 < ipg; j2++)
                                {
                                    if (o[j2] == a)
                                    {
                                        chk += 1;
                                    }
                                }
                                // A drawn position already in o is redrawn, up to 1000 times; if
                                // every draw repeats, the last one is stored anyway.
                                if (chk == 0) break;
                            }
                            o[ipg] = a;
                        }
                        //     Ordena los nuevos elementos, luego los antiguos cx,cf se actualizan, s y sf en el subcomplejo
                        RanKV(o);

                        // o is sorted ascending first, and since the complex is ranked, row 0 of
                        // the subcomplex is its best point and row nps - 1 its worst, the row
                        // CceUa replaces.
                        for (int igp = 0; igp < _nps; igp++)
                        {
                            _sf[igp] = _cf[o[igp]];
                            for (int nopt = 0; nopt < _nopt; nopt++)
                            {
                                _s[igp, nopt] = _cx[o[igp], nopt];
                            }
                        }
                        //End for

                        //     Evolucionar el subcomplejo S(J)
                        if (Stop) return;
                        // CceUa reads _s and _sf and leaves its offspring in _snew and _fnew;
                        // after a Stop the subcomplex is not written back.
                        CceUa();

                        if (Stop) return;
                        // The offspring replaces the worst subcomplex point unconditionally, even
                        // when CceUa ended with a random point that is still worse.
                        _sf[_nps - 1] = _fnew;
                        for (int nopt = 0; nopt < _nopt; nopt++)
                        {
                            _s[_nps - 1, nopt] = _snew[nopt];
                        }

                        //     Replace s in c:
                        for (int igp = 0; igp < _nps; igp++)
                        {
                            // Subcomplex rows return to the complex positions they were taken
                            // from, through o.
                            _cf[o[igp]] = _sf[igp];
                            for (int nopt = 0; nopt < _nopt; nopt++)
                            {
                                _cx[o[igp], nopt] = _s[igp, nopt];
                            }
                        }

                        //     Ordena los puntos del complejo nuevamente
                        lnn = _npg;
                        // Re-ranking keeps the complex sorted so the next subcomplex draw still
                        // favours its best points.
                        RankC(lnn, _nopt);

                    } //End Npg2 

                    //     Transfer complex back to population:
                    for (int iglob = 0; iglob < _npg; iglob++)
                    {
                        for (int nopt = 0; nopt < _nopt; nopt++)
                        {
                            // Each complex row returns to the population slot it was dealt from,
                            // through m; the population is re-ranked only after all complexes have
                            // evolved.
                            _x[m[iglob], nopt] = _cx[l[iglob], nopt];
                        }
                        _xf[m[iglob]] = _cf[l[iglob]];

                    } //Se actualizan cx y x.

                } //End Ngs2; Termina la evolucion en complejos

                //     Ordena la nueva poblacion en terminos de nuevos complejos
                RankX(_npt, _nopt);

                //     Chequeando por convergencia:
                var nobj = _xf[0];
                // nobj, the best negated objective after this loop, goes into ab for the KSTOP
                // window, and d again takes the best point.
                for (int jj = 0; jj < _nopt; jj++)
                {
                    d[jj] = _x[0, jj];
                    e[jj] = _x[_npt - 1, jj];
                }

                //Calcula la desviacion estandar para cada parametro
                for (int jj = 0; jj < _nopt; jj++)
                {
                    ii = jj;
                    g[jj] = Convert.ToDouble(StdX(_npt, ii));
                }

                //Computes the normalized geometric range of the parameters
                for (int jj = 0; jj < _nopt; jj++)
                {
                    for (int npt = 0; npt < _npt; npt++)
                    {
                        k[npt] = _x[npt, jj];
                    }

                    h[jj] = k.Max();
                    i[jj] = Convert.ToDouble(k.Min());
                    j[jj] = Math.Log((h[jj] - i[jj]) / c[jj]);
                }

                // Same spread measure as before the loop, recomputed for the loop test.
                p = Convert.ToDouble(PromV(_npt, _nopt, j));

                p = Math.Exp(p);

                ab[nloop - 1] = nobj;

                // The change test starts only once KSTOP loops exist; until then criter keeps its
                // start value.
                if (nloop >= _skstop)
                {
                    // change compares this loop's best value with the one KSTOP - 1 loops earlier,
                    // and the final criter is its size relative to aux2 in percent. Example with
                    // KSTOP = 10: best values -0.80 then -0.82 and absolute values summing to 8.1
                    // give aux2 = 0.9 and criter ≈ 2.22, above a PCENTO of 0.1.
                    var change = ab[nloop - 1] - ab[nloop - _skstop];
                    criter = Math.Abs(change) * 100;
                    double aux = 0;
                    for (int lk = nloop - _skstop; lk < nloop; lk++)
                    {
                        aux = aux + Math.Abs(ab[lk]);
                    }
                    double aux2 = aux / (_skstop - 1);
                    var relativeChange = change / aux2;
                    criter = Math.Abs(relativeChange) * 100;
                }

            } //End while
            //           End evolution loop; the rest is bookkeeping on termination criteria
            if (!(_icallS < _maxn))
            {
                // Reasons are tested in the same order as the loop conditions, so when several
                // hold the evaluation limit is the one reported.
                StopCriteriaMessage = "Optimization terminated because the limit of the maximum number \n";
                StopCriteriaMessage = StopCriteriaMessage + "of iterations, MAXN (" + _icallS + "), has been exceeded in the current loop";
            }
            else if (p <= _speps)
            {
                StopCriteriaMessage = "Optimization terminated because the population has converged \n";
                StopCriteriaMessage = StopCriteriaMessage + "to a prespecified small parameter space";
            }
            else if (criter <= _pecento)
            {
                StopCriteriaMessage = "Optimization terminated because the best point has been improved\n";
                StopCriteriaMessage = StopCriteriaMessage + "in last " + _skstop + " shuffing loops less than the threshold " + _pecento;
            }
            //           After the evolution is finished, need to write the best point values
            if (Stop) return;

            // d holds the best point of the last ranking, so the final evaluation reports it; that
            // call is not added to _icallS.
            for (int nopt = 0; nopt < _nopt; nopt++)
            {
                _param[nopt] = d[nopt];

            }

            ComputeObjF(); //To store information about best point

        }

        /// <summary>
        /// One competitive evolution step: reflect the worst subcomplex point through the centroid
        /// of the others, contract halfway toward the centroid if that is worse, and fall back to a
        /// uniform random point if both fail. It spends one to three evaluations, each counted in
        /// _icallS, and leaves the result in _snew and _fnew.
        /// </summary>
        private void CceUa()
        {
            double[] c = new double[_nopt]; //Puede quedar fuera
            double[] d = new double[_nopt]; //Puede quedar fuera
            double[] e = new double[_nopt]; //Puede quedar fuera
            int t;
            double r;
            double beta;
            double fw;
            int ibound;

            //     Inicilizar cualquier constante requerida
            for (int lkl = 0; lkl < _nopt; lkl++)
            {
                c[lkl] = 0;
            }

            t = _nps;
            r = 1;
            beta = 0.5;
            // fw is the worst subcomplex value, since RunSceUa sorts _s best first; a new point is
            // worse when its value is greater, because ComputeObjF negates the objective.
            fw = _sf[t - 1];
            //     Inicia el "do lopp" para R pasos
            for (int irun = 0; irun < _nopt; irun++)
            {
                d[irun] = _s[0, irun];
                e[irun] = _s[t - 1, irun];
            }

            //     find the centroid of the better points
            for (int inopt = 0; inopt < _nopt; inopt++)
            {
                // The centroid excludes the worst row, nps - 1.
                for (int inps = 0; inps < _nps - 1; inps++)
                {
                    c[inopt] = c[inopt] + _s[inps, inopt];
                }
            }
            for (int inopt = 0; inopt < _nopt; inopt++)
            {
                c[inopt] = c[inopt] / (_nps - 1);
            }

            //     Cambiando el punto al peor punto, en la direccion del mvto entre el punto y el centroide
            for (int inopt = 0; inopt < _nopt; inopt++)
            {
                // Reflection with r = 1 gives 2c - e: centroid 0.5 and worst 0.2 give 0.8.
                _snew[inopt] = c[inopt] + r * (c[inopt] - e[inopt]);
            }

            //     ckeck if is outside the bounds:
            ibound = 0;
            for (int lbd = 0; lbd < _nopt; lbd++)
            {
                if (_snew[lbd] - _bl[lbd] < 0)
                {
                    ibound = 1;
                }
            }
            for (int ubd = 0; ubd < _nopt; ubd++)
            {
                if (_bu[ubd] - _snew[ubd] < 0)
                {
                    ibound = 2;
                }
            }

            // If any coordinate leaves its bounds the whole point is redrawn uniformly; ibound
            // being 1 or 2 only records which check hit last.
            if (ibound >= 1)
            {
                for (int inopt = 0; inopt < _nopt; inopt++)
                {
                    _snew[inopt] = _bl[inopt] + Urand(ref _iseed) * (_bu[inopt] - _bl[inopt]);
                }
            }

            for (int inopt = 0; inopt < _nopt; inopt++)
            {
                _param[inopt] = _snew[inopt];
            }

            //     Evaluar nuevamente la funcion objetivo
            if (Stop) return;

            _fnew = ComputeObjF();
            _icallS = _icallS + 1;

            if (Stop) return;

            // Contraction with beta = 0.5 places the point midway between worst and centroid, 0.35
            // in the example above.
            if (_fnew > fw)
            {
                for (int inopt = 0; inopt < _nopt; inopt++)
                {
                    _snew[inopt] = e[inopt] + beta * (c[inopt] - e[inopt]);
                }

                for (int inopt = 0; inopt < _nopt; inopt++)
                {
                    _param[inopt] = _snew[inopt];
                }

                if (Stop) return;

                _fnew = ComputeObjF();
                _icallS = _icallS + 1;

                if (Stop) return;

                // If the contraction is also worse, a random point is evaluated and kept whatever
                // its value.
                if (_fnew > fw)
                {
                    for (int inopt = 0; inopt < _nopt; inopt++)
                    {
                        _snew[inopt] = _bl[inopt] + Urand(ref _iseed) * (_bu[inopt] - _bl[inopt]);
                    }

                    for (int inopt = 0; inopt < _nopt; inopt++)
                    {
                        _param[inopt] = _snew[inopt];
                    }

                    if (Stop) return;
                    _fnew = ComputeObjF();
                    _icallS = _icallS + 1;
                }
            }
        }

        /// <summary>
        /// Copies _param into a fresh CurrentInterationParameters array, evaluates the inherited
        /// objective and returns its negation, so the ascending ranks and greater-is-worse tests in
        /// this class maximise ObjFuncCalculation.
        /// </summary>
        private double ComputeObjF()
        {
            CurrentInterationParameters = new double[_nopt];
            for (int jj = 0; jj < _nopt; jj++)
            {
                CurrentInterationParameters[jj] = _param[jj];
            }

            var obj = ObjFuncCalculation();

            return -1 * obj;
        }

        /// <summary>
        /// Insertion sort of the first nptaux population values ascending, building ipos as the
        /// source row for each rank; the strict &gt; keeps equal values in their original order.
        /// For _xf = [3, 1, 2] ipos becomes [1, 2, 0]. Rows of _x are copied through auxx so none
        /// is overwritten before it is read.
        /// </summary>
        private void RankX(int nptaux, int noptaux)
        {
            int l1 = 0;
            var auxx = new double[nptaux, noptaux];
            var auxrx = new double[nptaux];
            var ipos = new int[nptaux];
            ipos[0] = 0;
            auxrx[0] = _xf[0];
            for (int i = 1; i < nptaux; i++)
            {
                var next = false;
                for (int j = 0; j <= l1; j++)
                {
                    if (auxrx[j] > _xf[i])
                    {
                        for (int k = l1; k >= j; k += -1)
                        {
                            ipos[k + 1] = ipos[k];
                            auxrx[k + 1] = auxrx[k];
                        }
                        ipos[j] = i;
                        auxrx[j] = _xf[i];
                        next = true;
                        l1 = l1 + 1;
                        break;
                    }
                }
                if (next) continue;
                ipos[l1 + 1] = i;
                auxrx[l1 + 1] = _xf[i];
                l1 = l1 + 1;

            }

            for (int i = 0; i < nptaux; i++)
            {
                for (int j = 0; j < noptaux; j++)
                {
                    auxx[i, j] = _x[ipos[i], j];
                }

            }

            for (int i = 0; i < nptaux; i++)
            {
                _xf[i] = auxrx[i];
                for (int j = 0; j < noptaux; j++)
                {
                    _x[i, j] = auxx[i, j];
                }
            }
        }

        /// <summary>
        /// Sorts the index array in place ascending with the same insertion scheme, through a
        /// double buffer converted back to int at the end.
        /// </summary>
        private void RanKV(int[] vect)
        {
            int l1 = 0;
            var auxx = new double[vect.Length];
            var n = vect.Length;

            auxx[0] = vect[0];
            for (int i = 1; i < n; i++)
            {
                var next = false;
                for (int j = 0; j <= l1; j++)
                {

                    if (vect[i] < auxx[j])
                    {
                        for (int k = l1; k >= j; k += -1)
                        {
                            auxx[k + 1] = auxx[k];
                        }
                        next = true;
                        l1 = l1 + 1;

                        auxx[j] = vect[i];

                        break;
                    }

                }
                if (next) continue;
                auxx[l1 + 1] = vect[i];
                l1 = l1 + 1;

            }

            for (int i = 0; i < n; i++)
            {
                vect[i] = Convert.ToInt32(auxx[i]);
            }
        }

        /// <summary>
        /// Spread of parameter column fil over the first nptaux population rows, built from the
        /// column mean and squared deviations; RunSceUa stores it in g.
        /// </summary>
        private double StdX(int nptaux, int fil)
        {
            double avg = 0;
            double val = 0;

            for (int i = 0; i < nptaux; i++)
            {
                avg += _x[i, fil];
            }

            var avg2 = avg / nptaux;
            for (int i = 0; i < nptaux; i++)
            {
                val += Math.Pow((_x[i, fil] - avg2), 2);
                val /= nptaux;
            }

            return Math.Pow(val, 0.5);
        }

        /// <summary>
        /// Mean of the first nume entries of vector; RunSceUa passes the log normalized ranges, so
        /// the exponential of the result is their geometric mean.
        /// </summary>
        private double PromV(int nptaux, int nume, double[] vector)
        {
            double sum = 0;

            for (int i = 0; i < nume; i++)
            {
                sum += vector[i];

            }
            var avg = sum / nume;

            return avg;

        }

        /// <summary>
        /// Same insertion ranking as RankX, applied to the complex arrays _cf and _cx.
        /// </summary>
        private void RankC(int nptaux, int noptaux)
        {
            int l1 = 0;
            var auxx = new double[nptaux, noptaux];
            var auxrx = new double[nptaux];
            var ipos = new int[nptaux];

            ipos[0] = 0;
            auxrx[0] = _cf[0];

            for (int i = 1; i < nptaux; i++)
            {
                bool next = false;
                for (int j = 0; j <= l1; j++)
                {
                    if (auxrx[j] > _cf[i])
                    {
                        for (int k = l1; k >= j; k += -1)
                        {
                            ipos[k + 1] = ipos[k];
                            auxrx[k + 1] = auxrx[k];
                        }

                        ipos[j] = i;
                        auxrx[j] = _cf[i];
                        next = true;
                        l1 = l1 + 1;
                        break;
                    }
                }
                if (next) continue;
                ipos[l1 + 1] = i;
                auxrx[l1 + 1] = _cf[i];
                l1 = l1 + 1;

            }

            for (int i = 0; i < nptaux; i++)
            {
                for (int j = 0; j < noptaux; j++)
                {
                    auxx[i, j] = _cx[ipos[i], j];
                }
            }

            for (int i = 0; i < nptaux; i++)
            {
                _cf[i] = auxrx[i];
                for (int j = 0; j < noptaux; j++)
                {
                    _cx[i, j] = auxx[i, j];
                }

            }
        }
        #endregion

    }
}
