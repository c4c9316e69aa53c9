// Description Courte : Ce fichier contient les classes permettant la modélisation de l'écoulement gradamenent varié au des canaux.

using System;
using System.Globalization;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Class permettant la simulation de l'écoulement gradamenent varié au des canaux.
    /// L'equation utilisé est l'equation de Saint Venant avec l'opérateur HLL. Référence : Applied Mathematical Modelling 35 (2011) 5381–5394
    /// </summary>
    public class StVenant : HydroObject, IReach
    {
        /// <summary>
        /// Gravitational acceleration in m/s². HLL uses it for wave speeds, Fluxes for the momentum
        /// flux, and the cell update for the gravity and friction terms.
        /// </summary>
        private static double g = 9.81;
        /// <summary>
        /// Courant number used by DefineDt: a substep may last at most 0.9 of the time a wave
        /// moving at |u| + celerity needs to cross one cell.
        /// </summary>
        private static double mCourant = 0.9;
        /// <summary>
        /// Overwritten from mQIni in PrepareComputation. It then gives every cell, and the outflow,
        /// the same starting discharge.
        /// </summary>
        private double QIni = 1.0;
        /// <summary>
        /// Defaults for the L, J0, K and N parameters in the constructor. PrepareComputation copies
        /// the current parameter values back into these fields, so the solver works on plain
        /// doubles.
        /// </summary>
        private double l = 2000;
        private double j0 = 0.01;
        private double k = 30;
        /// <summary>
        /// Cell count. The solver always reads cells 1 and nReaches - 2, which is why
        /// CheckModelValidity rejects N below 2.
        /// </summary>
        private int nReaches = 2;
        private Parameter mInflow;
        private Parameter mOutflow;
        private Parameter mQIni;
        private Parameter mLength;
        private Parameter mWidth;
        private Parameter mInverseSideSlope;
        private Parameter mSlope;
        private Parameter mStricklerCoefficient;
        private Parameter mSubReaches;
        private Parameter mHDown;
        private Parameter mHUp;
        /// <summary>
        /// Inflow at the end of the previous solver step. ComputeOutput ramps linearly from this
        /// value to the current inflow across the substeps, then stores the current inflow here.
        /// </summary>
        private double lastQup;
        /// <summary>
        /// False right after PrepareComputation, so the first ComputeOutput only publishes QIni and
        /// does not march the scheme. Every later call advances one solver step.
        /// </summary>
        private bool initialized = false;
        private SectionTrapeze mSection = new SectionTrapeze();
        /// <summary>
        /// Substep length and substep count chosen by DefineDt. Their product equals the solver
        /// step Dt.
        /// </summary>
        private double mdt;
        private int dtCount;
        /// <summary>
        /// mdx is the length of one cell. mdz is the drop of the bed across one cell, J0 × mdx.
        /// </summary>
        private double mdx, mdz;
        /// <summary>
        /// Per-cell arrays, indexed from upstream (0) to downstream (nReaches - 1): depth, volume,
        /// discharge, and the net mass and momentum flux leaving the cell during the current
        /// substep. A positive balance means net outflow.
        /// </summary>
        private double[] fvh, fvV, fvQ, fvBalanceQ, fvBalanceMomentum;

        /// <summary>
        /// Constructor
        /// Définie les paramètres généraux et l'équation d'écoulement permanent.
        /// </summary>
        public StVenant() : base(ObjectsType.StVenant)
        {
            //Définition des paramètres
            mInflow = new Parameter() { Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream };
            Inputs.Add(mInflow);

            mOutflow = new Parameter() { Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mOutflow);

            // Parameters are added in the order L, B0, m, J0, K, N. The legacy Read below relies
            // on L sitting at index 0.
            mLength = new Parameter() { Name = "L", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = this.l };
            mLength.RegisterParameterData(Type + mLength.Name, "Length", mLength.Value, 0, 100000);
            Parameters.Add(mLength);

            mWidth = new Parameter() { Name = "B0", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = 5 };
            mWidth.RegisterParameterData(Type + mWidth.Name, "Width of the channel base", mWidth.Value, 0, 10000);
            Parameters.Add(mWidth);

            mInverseSideSlope = new Parameter() { Name = "m", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1.0 };
            mInverseSideSlope.RegisterParameterData(Type + mInverseSideSlope.Name, "Side bank relation coefficient (1H/mV)", mInverseSideSlope.Value, 0.1, 1.0);
            Parameters.Add(mInverseSideSlope);

            mSlope = new Parameter() { Name = "J0", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = this.j0 };
            mSlope.RegisterParameterData(Type + mSlope.Name, "Slope", mSlope.Value, 0, 1);
            Parameters.Add(mSlope);

            mStricklerCoefficient = new Parameter() { Name = "K", Type = CategoryEnum.None, Unit = UnitEnum.StricklerUnit, Value = this.k };
            mStricklerCoefficient.RegisterParameterData(Type + mStricklerCoefficient.Name, "Strickler coefficient", mStricklerCoefficient.Value, 10, 90);
            Parameters.Add(mStricklerCoefficient);

            mSubReaches = new Parameter() { Name = "N", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = this.nReaches };
            mSubReaches.RegisterParameterData(Type + mSubReaches.Name, "Number of reaches (spatial discretization of the equations)", mSubReaches.Value, 2, 1000);
            Parameters.Add(mSubReaches);

            //Définition de l'état intial
            mQIni = new Parameter() { Name = "QIni", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Value = 0.1 };
            mQIni.RegisterParameterData(Type + mQIni.Name, "Initial discharge", mQIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mQIni);

            // HDown and HUp appear only as results. They are in none of Inputs, Outputs or
            // Parameters, and ComputeOutput fills them with normal depths.
            this.mHDown = new Parameter() { Name = "HDown", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            this.mHUp = new Parameter() { Name = "HUp", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            // The outflow result starts from QIni, matching the value PrepareComputation assigns
            // to mOutflow.
            Results.Add(new Result(mOutflow) { InitializationParameter = mQIni });
            Results.Add(new Result(mInflow));
            Results.Add(new Result(mHDown));
            Results.Add(new Result(mHUp));

        }

        /// <summary>
        /// Accesseur Inflow
        /// </summary>
        public Parameter Inflow
        {
            get { return this.mInflow; }
        }

        /// <summary>
        /// Accesseur Outflow
        /// </summary>
        public Parameter Outflow
        {
            get { return this.mOutflow; }
        }

        /// <summary>
        /// Accesseur InitialFlow
        /// </summary>
        public Parameter InitialFlow
        {
            get { return this.mQIni; }
        }

        /// <summary>
        /// Accesseur Length
        /// </summary>
        public Parameter Length
        {
            get { return this.mLength; }
        }

        /// <summary>
        /// Accessor Width
        /// </summary>
        public Parameter Width
        {
            get { return this.mWidth; }
        }

        /// <summary>
        /// Accessor Slope
        /// </summary>
        public Parameter Slope
        {
            get { return this.mSlope; }
        }

        /// <summary>
        /// Accessor StricklerCoefficient
        /// </summary>
        public Parameter StricklerCoefficient
        {
            get { return this.mStricklerCoefficient; }
        }

        /// <summary>
        /// Accessor InverseSideSlope
        /// </summary>
        public Parameter InverseSideSlope
        {
            get { return this.mInverseSideSlope; }
        }

        /// <summary>
        /// Accessor SubReaches
        /// </summary>
        public Parameter SubReaches
        {
            get { return this.mSubReaches; }
        }

        /// <summary>
        /// Méthode permettant de définir la validité du modèle
        /// Vérifie que les paramètres ont des valeurs fonctionnelles
        /// </summary>
        internal override void CheckModelValidity()
        {
            //Calls the generic method (verify that the inputs are connected)
            base.CheckModelValidity();

            //Verifies that the parameters are functional
            if (this.mWidth.Value <= 0 & this.mInverseSideSlope.Value <= 0)
            {
                // The non-short-circuit & evaluates both tests. The section is rejected only when
                // B0 and m are both zero or negative, so either one alone may be zero.
                ValidMessage newError = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) has an invalid trapezoidal section with b0 = m = 0.", this.Description, this.TypeDescription)
                };
                ModelValidity.Messages.Add(newError);
            }
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so N = 1.5 becomes
            // 2 and passes. PrepareComputation converts N the same way.
            if (Convert.ToInt32(this.mSubReaches.Value) < 2)
            {
                ValidMessage newError = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) should have more than one subreach (N >= 2).", this.Description, this.TypeDescription),
                };
                ModelValidity.Messages.Add(newError);
            }

            //Results
            OnPropertyChanged(() => this.ModelValidity);
            OnPropertyChanged(() => this.ModelValidityCategory);
        }

        /// <summary>
        /// Méthode de préparation du calcul
        /// Définit la section, l'état et le crible temporel du calcul
        /// </summary>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            // Reset before the base call, so the first ComputeOutput after any preparation skips
            // the flux step.
            this.initialized = false;
            //Calls the generic method
            base.PrepareComputation(dt, dtSave, dtCount);

            //Defines section
            mSection.B0 = mWidth.Value;
            mSection.m = mInverseSideSlope.Value;
            this.QIni = mQIni.Value;
            l = mLength.Value;
            j0 = mSlope.Value;
            k = mStricklerCoefficient.Value;
            nReaches = Convert.ToInt32(mSubReaches.Value);

            // With the defaults L = 2000, N = 2 and J0 = 0.01, this gives mdx = 1000 and mdz = 10.
            this.mdx = this.l / nReaches;
            this.mdz = this.j0 * this.mdx;

            this.mOutflow.Value = QIni;

            // Every cell starts at the normal depth for QIni, with discharge QIni. This is a
            // uniform starting state computed with J0 and K.
            double h0 = mSection.NormalHeight(QIni, j0, k);
            double A0 = mSection.A(h0);
            // With equal end values, ComputeVolume reduces to mdx × A0. For example, 1000/3 × (5 +
            // 5 + 5) = 5000.
            double V0 = this.ComputeVolume(this.mdx, A0, A0);

            // The arrays are reallocated on every preparation, so a changed N resizes the state
            // for the next run.
            this.fvh = new double[this.nReaches];
            this.fvV = new double[this.nReaches];
            this.fvQ = new double[this.nReaches];
            this.fvBalanceQ = new double[this.nReaches];
            this.fvBalanceMomentum = new double[this.nReaches];

            for (int i = 0; i < this.nReaches; i++)
            {
                this.fvh[i] = h0;
                this.fvQ[i] = QIni;
                this.fvV[i] = V0;
                this.fvBalanceQ[i] = 0;
                this.fvBalanceMomentum[i] = 0;
            }

            // Starts the inflow ramp from QIni, so the first marched step interpolates from QIni
            // to the current inflow.
            this.lastQup = QIni;
        }

        /// <summary>
        /// Méthode de calcul de la sortie selon la méthode des volumes finis
        /// </summary>
        internal override void ComputeOutput()
        {
            //To make sure that variation over time is taken into account
            if (!this.initialized)
            {
                // On the first call after preparation, mOutflow keeps the QIni set by
                // PrepareComputation.
                this.initialized = true;
            }
            else
            {
                double RunningDtOverall = 0;
                //Defines dt
                this.DefineDt(this.Dt);
                //Reads Qup
                double Qup = this.mInflow.Value;

                // Sums the last cell's discharge at the end of each substep. It becomes the step's
                // mean outflow at the end.
                double QDownOverall = 0;
                //Start of the loop computing the next dt
                for (int RunningDtIndex = 1; RunningDtIndex <= this.dtCount; RunningDtIndex++)
                {
                    // The balances hold the net flux out of each cell. They are rebuilt from zero
                    // on every substep.
                    for (int iReach = 0; iReach < this.nReaches; iReach++)
                    {
                        this.fvBalanceQ[iReach] = 0;
                        this.fvBalanceMomentum[iReach] = 0;
                    }

                    // Lh is the free-surface gradient of each cell, with the bed falling mdz per
                    // cell downstream. The two end cells use one-sided differences; interior cells
                    // use a difference centred over 2 × mdx.
                    double[] Lh = new double[nReaches];
                    Lh[0] = (this.fvh[1] - this.mdz - this.fvh[0]) / this.mdx;
                    Lh[this.nReaches - 1] = (this.fvh[this.nReaches - 1] - this.mdz - this.fvh[this.nReaches - 2]) / this.mdx;

                    // Linear inflow ramp. For example, lastQup = 2, Qup = 4 and dtCount = 4 give
                    // the substeps 2.5, 3, 3.5 and 4.
                    double QUp = this.lastQup + (Qup - this.lastQup) * RunningDtIndex / this.dtCount;
                    double hUp = this.fvh[0];
                    double FroudeUp = this.mSection.Froude(QUp, hUp);
                    // At the inflow, a Froude number of at least 1, or exactly 0, replaces the
                    // depth of cell 0 by the critical depth for QUp. Otherwise the simulated depth
                    // of cell 0 is kept.
                    if (FroudeUp >= 1.0 | FroudeUp == 0.0)
                    {
                        hUp = this.mSection.CriticalHeight(QUp);
                    }
                    // The inflow enters cell 0, so its flux is subtracted from that cell's
                    // outgoing balance.
                    double[] FluxesUp = Fluxes(this.mSection, hUp, QUp);
                    this.fvBalanceQ[0] -= FluxesUp[0];
                    this.fvBalanceMomentum[0] -= FluxesUp[1];

                    // The face between cells 0 and 1 comes from a limited linear reconstruction
                    // inside cell 0. The boundary depth hUp acts as the upstream neighbour, MinMod
                    // picks the gentler slope, and hL/hR and QL/QR are the values at the two edges
                    // of cell 0 handed to HLL.
                    double halfslope = MinMod(this.fvh[0] - hUp, (this.fvh[1] - this.fvh[0]) / 2.0);
                    double hL = this.fvh[0] - halfslope;
                    double hR = this.fvh[0] + halfslope;
                    double halfslopeQ = MinMod(this.fvQ[0] - QUp, (this.fvQ[1] - this.fvQ[0]) / 2.0);
                    double QL = this.fvQ[0] - halfslopeQ;
                    double QR = this.fvQ[0] + halfslopeQ;
                    // The resulting face flux leaves cell 0 and enters cell 1.
                    double[] fluxes = HLL(this.mSection, hL, QL, hR, QR);
                    this.fvBalanceQ[0] += fluxes[0];
                    this.fvBalanceMomentum[0] += fluxes[1];
                    this.fvBalanceQ[1] -= fluxes[0];
                    this.fvBalanceMomentum[1] -= fluxes[1];

                    double QDown = this.fvQ[this.nReaches - 1];
                    double hDown = this.fvh[this.nReaches - 1];
                    // At the outflow, a Froude number of at most 1, or 0, swaps the last cell's
                    // depth for the normal depth of its discharge. Supercritical flow keeps the
                    // simulated depth.
                    double FroudeDown = this.mSection.Froude(QDown, hDown);
                    if (FroudeDown <= 1.0 | FroudeDown == 0.0)
                    {
                        hDown = this.mSection.NormalHeight(QDown, this.j0, this.k);
                    }
                    // The outflow leaves the last cell, so its flux adds to that cell's balance.
                    double[] FluxesDown = Fluxes(this.mSection, hDown, QDown);
                    this.fvBalanceQ[this.nReaches - 1] += FluxesDown[0];
                    this.fvBalanceMomentum[this.nReaches - 1] += FluxesDown[1];

                    // Each pass handles the face between cell iReach and cell iReach + 1,
                    // reconstructing from cell iReach and its two neighbours. Together with the
                    // boundary fluxes and the first face, every face is counted exactly once.
                    for (int iReach = 1; iReach < this.nReaches - 1; iReach++)
                    {
                        Lh[iReach] = (this.fvh[iReach + 1] - 2 * this.mdz - this.fvh[iReach - 1]) / this.mdx / 2.0;
                        halfslope = MinMod(this.fvh[iReach] - this.fvh[iReach - 1], this.fvh[iReach + 1] - this.fvh[iReach]) / 2.0;
                        hL = this.fvh[iReach] - halfslope;
                        hR = this.fvh[iReach] + halfslope;
                        halfslopeQ = MinMod(this.fvQ[iReach] - this.fvQ[iReach - 1], this.fvQ[iReach + 1] - this.fvQ[iReach]) / 2.0;
                        QL = this.fvQ[iReach] - halfslopeQ;
                        QR = this.fvQ[iReach] + halfslopeQ;
                        fluxes = HLL(this.mSection, hL, QL, hR, QR);

                        this.fvBalanceQ[iReach] += fluxes[0];
                        this.fvBalanceMomentum[iReach] += fluxes[1];
                        this.fvBalanceQ[iReach + 1] -= fluxes[0];
                        this.fvBalanceMomentum[iReach + 1] -= fluxes[1];
                    }
                    RunningDtOverall = RunningDtOverall + this.mdt;

                    for (int iReach = 0; iReach < this.nReaches; iReach++)
                    {
                        // A0 uses the depth from the start of the substep. All balances were built
                        // from that same old state before any cell changes.
                        double A0 = this.mSection.A(this.fvh[iReach]);
                        // Mass update: the net outflow times mdt / mdx is removed from A, and
                        // Height turns the new value back into a depth.
                        double Anext = A0 - this.mdt / this.mdx * this.fvBalanceQ[iReach];
                        this.fvh[iReach] = this.mSection.Height(Anext);
                        // The volume follows the same net flux, scaled by mdt only.
                        this.fvV[iReach] = this.fvV[iReach] - this.mdt * this.fvBalanceQ[iReach];
                        // Explicit momentum part: the flux difference plus the g·A0·Lh
                        // surface-gradient term.
                        double a = this.fvQ[iReach] - this.mdt * this.fvBalanceMomentum[iReach] / this.mdx - this.mdt * g * A0 * Lh[iReach];
                        double de = k * Math.Pow(this.mSection.Rh(this.fvh[iReach]), (2.0 / 3.0)) * A0;
                        // The friction term is applied implicitly: Q_new = a / (1 +
                        // mdt·|Q_old|·g·A0 / de²), where de is built from k, Rh at the new depth
                        // to the 2/3 power, and A0. The numerator is kept at least 1e-9. Because
                        // the denominator exceeds 1, the result keeps the sign of a.
                        this.fvQ[iReach] = a / (1 + Math.Max(1e-9, this.mdt * Math.Abs(this.fvQ[iReach]) * g * A0) / de / de);
                    }
                    QDownOverall = QDownOverall + this.fvQ[this.nReaches - 1];
                }
                // Stored only after all substeps are done, so the next solver step ramps from this
                // value.
                this.lastQup = Qup;
                // mdt / Dt equals 1 / dtCount, so this is the mean of the substep outflows. For
                // example, 3, 4 and 5 give 4.
                this.mOutflow.Value = QDownOverall * this.mdt / Dt;
            }

            // These report the normal depths of the current inflow and outflow, not the depths
            // held in fvh.
            this.mHUp.Value = this.mSection.NormalHeight(this.mInflow.Value, this.j0, this.k);
            this.mHDown.Value = this.mSection.NormalHeight(this.mOutflow.Value, this.j0, this.k);

            //Calls the generic method
            base.ComputeOutput();
        }

        /// <summary>
        /// Limiter used to choose reconstruction slopes. For example, MinMod(2, 3) = 2, MinMod(-1,
        /// -4) = -1 and MinMod(2, -3) = 0.
        /// </summary>
        private double MinMod(double a, double b)
        {
            // A NaN in either argument propagates. Opposite signs or a zero give 0; otherwise the
            // slope of smaller magnitude is returned.
            if (Double.IsNaN(a) | Double.IsNaN(b))
            {
                // The NaN test must come first, because Math.Sign throws ArithmeticException for
                // NaN.
                return Double.NaN;
            }
            else if (Math.Sign(a) != Math.Sign(b))
            {
                return 0.0;
            }
            else if (Math.Abs(a) < Math.Abs(b))
            {
                return a;
            }
            else
            {
                return b;
            }
        }

        /// <summary>
        /// Approximate Riemann flux between a left state (hL, QL) and a right state (hR, QR). It
        /// returns the mass flux at index 0 and the momentum flux at index 1, in the same order as
        /// Fluxes.
        /// </summary>
        private static double[] HLL(Section geometry, double hL, double QL, double hR, double QR)
        {
            double SL, SR;
            double AL = geometry.A(hL);
            double AR = geometry.A(hR);
            // A zero depth gives a zero velocity, so no division happens for a dry side.
            double uL = (hL != 0) ? QL / AL : 0;
            double uR = (hR != 0) ? QR / AR : 0;
            // The celerities are sqrt(g·h) from the depth. uAverage and cAverage give intermediate
            // estimates that can widen the wave-speed bounds below.
            double cL = Math.Sqrt(g * hL);
            double cR = Math.Sqrt(g * hR);
            double uAverage = 0.5 * (uL + uR) + cL - cR;
            double cAverage = 0.5 * (cL + cR) + 0.25 * (uL - uR);

            // In the dry cases, the bounds are built from the wet side's velocity, with the front
            // moving at u plus or minus 2c.
            if (hL > 0 & hR == 0)
            { //Case with no depth on the right
                SL = uL - cL;
                SR = uL + 2 * cL;
            }
            else if (hL == 0 & hR > 0)
            { //Case with no depth on the left
                SL = uR - 2 * cR;
                SR = uR + cR;
            }
            else if (hL == 0 & hR == 0)
            { //Case with no depth on both side
                SL = 0;
                SR = 0;
            }
            else
            {
                // Clamping with 0 guarantees SL ≤ 0 ≤ SR for two wet sides. The two upwind
                // branches below are therefore reached only in the dry cases.
                SL = Math.Min(0.0, Math.Min(uL - cL, uAverage - cAverage));
                SR = Math.Max(0.0, Math.Max(uR + cR, uAverage + cAverage));
            }

            // If both bounds point downstream, the left state's flux is used. If both point
            // upstream, the right state's flux is used.
            if (SL > 0.0)
            {
                return Fluxes(geometry, hL, QL);
            }
            else if (SR < 0)
            {
                return Fluxes(geometry, hR, QR);
            }
            else if (SR - SL != 0)
            {
                double[] LeftFluxes = Fluxes(geometry, hL, QL);
                double[] RightFluxes = Fluxes(geometry, hR, QR);
                double[] OverallFluxes = new double[2];
                // HLL average of the two fluxes. The mass term is corrected by the jump in A, and
                // the momentum term by the jump in Q.
                OverallFluxes[0] = (SR * LeftFluxes[0] - SL * RightFluxes[0] + SR * SL * (AR - AL)) / (SR - SL);
                OverallFluxes[1] = (SR * LeftFluxes[1] - SL * RightFluxes[1] + SR * SL * (QR - QL)) / (SR - SL);
                return OverallFluxes;
            }
            else
            {
                // Equal bounds can occur only when both are zero, for example with both sides dry.
                // The face then carries no flux.
                return new double[2];
            }
        }

        /// <summary>
        /// Flux vector: index 0 is Q, and index 1 is Q²/A + g·I1(h). Index 1 is set to 0 when A is
        /// not positive, which avoids dividing by zero, while the mass flux stays Q.
        /// </summary>
        private static double[] Fluxes(Section geometry, double h, double Q)
        {
            double A = geometry.A(h);
            double[] fluxes = new double[2];
            fluxes[0] = Q;
            fluxes[1] = (A <= 0) ? 0 : (Q * Q / A + g * geometry.I1(h));
            return fluxes;
        }

        /// <summary>
        /// Computes length/3 × (AUp + ADown + √(AUp·ADown)). The result is NaN if the product under
        /// the root is negative.
        /// </summary>
        private double ComputeVolume(double length, double AUp, double ADown)
        {
            return length / 3 * (AUp + ADown + Math.Sqrt(AUp * ADown));
        }

        /// <summary>
        /// Chooses the substep so that no cell with positive volume exceeds the Courant limit,
        /// starting from the full solver step.
        /// </summary>
        private void DefineDt(double solverDt)
        {
            double minDt = solverDt;
            for (int iReach = 0; iReach < this.nReaches; iReach++)
            {
                // Cells whose volume is not positive impose no limit.
                if (this.fvV[iReach] > 0)
                {
                    // Adding 1e-15 keeps fU finite when A is zero.
                    double fA = this.mSection.A(this.fvh[iReach]) + 1e-15;
                    double fC = this.mSection.Celerity(this.fvh[iReach]);
                    double fU = this.fvQ[iReach] / fA;
                    minDt = Math.Min(minDt, mCourant * this.mdx / (Math.Abs(fU) + fC));
                }
            }
            // For example, solverDt = 60 and minDt = 25 give dtCount = 3 and mdt = 20, which
            // respects the limit. If no cell restricts the step, a single substep of the full step
            // is used.
            this.dtCount = (int)Math.Ceiling(solverDt / minDt);
            this.mdt = solverDt / this.dtCount;
        }

        /// <summary>
        /// Méthode permettant de définir la validité du résultat
        /// Vérifier que le résultat soit fonctionnel (pas de NA ect)
        /// </summary>
        internal override void CheckResultValidity()
        {
            //Calls the generic method
            base.CheckResultValidity();

            //Check that Result is valid
            if (Double.IsNaN(this.mOutflow.Value))
            {
                // A NaN outflow is reported as a fatal result error. MinMod and the update
                // arithmetic carry a NaN forward instead of stopping.
                ValidMessage newError = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) failed to reproduce channel flows due to numerical unstabilities.", this.Description, this.TypeDescription)
                };
                ResultValidity.Messages.Add(newError);
            }

            //Results
            OnPropertyChanged(() => this.ResultValidity);
            OnPropertyChanged(() => this.ResultValidityCategory);
        }

        /// <summary>
        /// Ecriture de l'objet dans le fichier créé par l'utilisateur pour une étude
        /// </summary>
        /// <param name="sw">Le flux d'écriture</param>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // Legacy text format: a type tag, a version line, then the base data. Read below
            // starts at the version line and does not read the tag.
            sw.WriteLine("StVenant");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        /// <summary>
        /// Lecture de l'objet dans un fichier où sont stockées toutes les informations relatives à l'étude
        /// </summary>
        /// <param name="sr">Le flux de lecture</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // The version number decides whether the pre-4 parameter layout has to be reproduced
            // before base.Read.
            Double Version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            //Compatibility before version 4
            if (Version < 4)
            {
                //Changes parameters order
                Parameter param = this.Parameters[0];
                // For pre-4 files, L moves from index 0 to index 4 and a temporary Zone parameter
                // is inserted at index 6. base.Read then fills the parameters in the older file
                // order.
                this.Parameters.RemoveAt(0);
                this.Parameters.Insert(4, param);
                //Adds the zone parameter before incertitudes
                Parameter paramZon = new Parameter() { Name = "Zone", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = RSApplication.DoubleFromInvariantString(this.Zone) };
                this.Parameters.Insert(6, paramZon);
            }

            // base.Read must run between the two layout changes, because it fills the parameters
            // by position.
            base.Read(sr);

            //Compatibility before version 4
            if (Version < 4)
            {
                //Sets zone parameter to zone property and removes it from the parameters
                this.Zone = Convert.ToString(this.Parameters[6].Value, CultureInfo.InvariantCulture);
                // The Zone value is copied to the Zone property and its temporary parameter is
                // removed. Moving L back to index 0 then restores the constructor order L, B0, m,
                // J0, K, N.
                this.Parameters.RemoveAt(6);
                //Restores parameters order
                Parameter param = this.Parameters[4];
                this.Parameters.RemoveAt(4);
                this.Parameters.Insert(0, param);
            }
        }
    }
}
