/*
 * Routes an inflow hydrograph through a channel reach with a trapezoidal cross-section, using
 * Muskingum-style routing whose coefficients are recomputed from the flow in each subreach. The
 * constructor registers one upstream flow input, one downstream flow output, the geometry and
 * roughness parameters, an initial discharge and four results. PrepareComputation must run before
 * ComputeOutput: it copies the parameter values into fields and fills every node of the flow
 * profile with the initial discharge. Each later ComputeOutput call splits the time step into
 * substeps, sweeps the subreaches from upstream to downstream, and then publishes the outflow and
 * both normal heights. CheckModelValidity screens the inputs before a run, and CheckResultValidity
 * warns afterwards when subreaches are too long for accuracy.
 */
using System.Linq;
using System;
using System.IO;
using System.Xml;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
	/// <summary>
	/// Muskingum Cunge hydro object class
	/// </summary>
	public class MuskingumCunge : HydroObject, IReach
    {
        private readonly Parameter mInflow;
        private readonly Parameter mOutflow;
        private readonly Parameter mLength;
        private readonly Parameter mWidth;
        private readonly Parameter mInverseSideSlope;
        private readonly Parameter mSlope;
        private readonly Parameter mStricklerCoefficient;
        private readonly Parameter mSubReaches;
        private readonly Parameter mQIni;
        private readonly Parameter mHDown;
        private readonly Parameter mHUp;
        private readonly Result mQUpResult;

        /// <summary>
        /// Supplies the flow speed, normal height and surface width used in routing and in the
        /// accuracy check; its B0 and m are set from the parameters in PrepareComputation.
        /// </summary>
        private readonly SectionTrapeze mSection = new SectionTrapeze();
        /// <summary>
        /// These values serve as constructor defaults for the parameters, and PrepareComputation
        /// overwrites them with the parameter values before each run.
        /// </summary>
        private double l = 2000, j0 = 0.01, k = 30;
        private int nReaches = 1;

        /// <summary>
        /// lastQUp and lastQDown hold the inflow and outflow of the previous step; dx is the length
        /// of one subreach.
        /// </summary>
        private double lastQUp, lastQDown, dx;
        /// <summary>
        /// Flow profiles over the N+1 nodes: index 0 is the upstream end and index N is the
        /// downstream end. lastFlows is the previous substep and newFlows is the one being built.
        /// </summary>
        private double[] lastFlows, newFlows;

        /// <summary>
        /// New MuskingumCunge hydro object
        /// </summary>
        public MuskingumCunge() : base(ObjectsType.MuskingumCunge)
        {
            mInflow = new Parameter() { Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream };
            Inputs.Add(mInflow);
            mOutflow = new Parameter() { Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mOutflow);

            mLength = new Parameter() { Name = "L", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = l };
            // Registers the default value and the 0 to 100000 bounds under a key made from the
            // object type and the parameter name.
            mLength.RegisterParameterData(Type + mLength.Name, "Length", mLength.Value, 0, 100000);
            Parameters.Add(mLength);

            mWidth = new Parameter() { Name = "B0", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = 5 };
            mWidth.RegisterParameterData(Type + mWidth.Name, "Width of the channel base", mWidth.Value, 0, 10000);
            Parameters.Add(mWidth);

            mInverseSideSlope = new Parameter() { Name = "m", Type = CategoryEnum.None, Unit = UnitEnum.Undefined, Value = 1 };
            mInverseSideSlope.RegisterParameterData(Type + mInverseSideSlope.Name, "Side bank relation coefficient (1H/mV)", mInverseSideSlope.Value, 0.1, 1);
            Parameters.Add(mInverseSideSlope);

            mSlope = new Parameter() { Name = "J0", Type = CategoryEnum.None, Unit = UnitEnum.Undefined, Value = j0 };
            mSlope.RegisterParameterData(Type + mSlope.Name, "Slope", mSlope.Value, 0, 1);
            Parameters.Add(mSlope);

            mStricklerCoefficient = new Parameter() { Name = "K", Type = CategoryEnum.Undefined, Unit = UnitEnum.StricklerUnit, Value = k };
            mStricklerCoefficient.RegisterParameterData(Type + mStricklerCoefficient.Name, "Strickler coefficient", mStricklerCoefficient.Value, 10, 90);
            Parameters.Add(mStricklerCoefficient);

            mSubReaches = new Parameter() { Name = "N", Type = CategoryEnum.Undefined, Unit = UnitEnum.Undefined, Value = nReaches };
            mSubReaches.RegisterParameterData(Type + mSubReaches.Name, "Number of reaches (spatial discretization of the equations)", mSubReaches.Value, 1, 1000);
            Parameters.Add(mSubReaches);

            mQIni = new Parameter() { Name = "QIni", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Value = 0.1 };
            mQIni.RegisterParameterData(Type + mQIni.Name, "Initial discharge", mQIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mQIni);

            // HUp and HDown are added to neither the inputs nor the parameters. They only feed
            // results and are set in ComputeOutput.
            mHDown = new Parameter() { Name = "HDown", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            mHUp = new Parameter() { Name = "HUp", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            // The outflow result takes its starting value from QIni. The inflow result is kept in
            // a field so CheckResultValidity can read its maximum and median.
            Results.Add(new Result(mOutflow) { InitializationParameter = mQIni } );
            mQUpResult = new Result(mInflow);
            Results.Add(mQUpResult);
            Results.Add(new Result(mHDown));
            Results.Add(new Result(mHUp));
        }

        #region Properties

        /// <summary>
        /// Input discharge
        /// </summary>
        public Parameter Inflow
        {
            get
            {
                return mInflow;
            }
        }

        /// <summary>
        /// Output discharge
        /// </summary>
        public Parameter Outflow
        {
            get
            {
                return mOutflow;
            }
        }

        /// <summary>
        /// Initial discharge
        /// </summary>
        public Parameter InitialFlow
        {
            get
            {
                return mQIni;
            }
        }

        public Parameter Length
        {
            get
            {
                return mLength;
            }
        }

        public Parameter Width
        {
            get
            {
                return mWidth;
            }
        }

        public Parameter Slope
        {
            get
            {
                return mSlope;
            }
        }

        public Parameter StricklerCoefficient
        {
            get
            {
                return mStricklerCoefficient;
            }
        }

        public Parameter InverseSideSlope
        {
            get
            {
                return mInverseSideSlope;
            }
        }

        public Parameter SubReaches
        {
            get
            {
                return mSubReaches;
            }
        }

        #endregion Properties

        #region Methods

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();

            // The check is fatal only when both values are non-positive, which leaves a section
            // with neither base width nor side banks. Either value alone may be zero.
            if (mWidth.Value <= 0 & mInverseSideSlope.Value <= 0)
            {
                var msg = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) has a trapezoidal section with {2} = {3} = 0", Description, TypeDescription, mWidth.Name, mInverseSideSlope.Name)
                };
                ModelValidity.Messages.Add(msg);
            }

            if (mSlope.Value <= 0)
            {
                var msg = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) should have a positive slope ({2} > 0).", Description, TypeDescription, mSlope.Name)
                };
                ModelValidity.Messages.Add(msg);
            }

            // Convert.ToInt32 rounds, so N = 0.6 passes this check, while N = 0.4 fails it.
            if (Convert.ToInt32(mSubReaches.Value) < 1)
            {
                var msg = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) should have at least one subreach ({2} >= 1).", Description, TypeDescription, mSubReaches.Name)
                };
                ModelValidity.Messages.Add(msg);
            }

            // Raises change notifications so that listeners bound to the validity state refresh.
            base.OnPropertyChanged(() => ModelValidity);
            base.OnPropertyChanged(() => ModelValidityCategory);
        }

		private double minDtLoc;

		internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            // Cleared here so that the first ComputeOutput after preparation only publishes the
            // initial state.
            initialized = false;

            base.PrepareComputation(dt, dtSave, dtCount);

            // initialize values
            lastQUp = mQIni.Value;
            lastQDown = lastQUp;
            mSection.B0 = mWidth.Value;
            mSection.m = mInverseSideSlope.Value;
            l = mLength.Value;
            j0 = mSlope.Value;
            k = mStricklerCoefficient.Value;
            // The cast truncates, so N = 2.7 gives 2 subreaches. Example: L = 2000 and N = 4 give
            // dx = 500 m.
            nReaches = (int)mSubReaches.Value;
            dx = l / nReaches;

            newFlows = new double[nReaches + 1];

            lastFlows = new double[nReaches + 1];
            for (int i = 0; i <= nReaches; i++)
            {
                lastFlows[i] = lastQDown;
            }

            mOutflow.Value = lastQDown;

            // Starts at the full step, and ComputeOutput raises it to the largest substep actually
            // used. CheckResultValidity reads it.
            minDtLoc = dt;
        }

        private bool initialized = false;

        internal override void ComputeOutput()
        {
            // The first call leaves the outflow at the initial discharge set in PrepareComputation
            // and routes nothing.
            if (!initialized)
            {
                initialized = true;
            }
            else
            {
                double q = Math.Abs(mInflow.Value);
                // The speed comes from the larger of the inflow and the highest flow in the
                // profile, so the substep is sized for the fastest flow present. When the speed is
                // zero, 5 is used instead.
                double v = mSection.dQSurdA(Math.Max(q, lastFlows.Max()), j0, k);
                double subintDt = v > 0 ? dx / v : dx / 5;

                // Example: Dt = 600, dx = 500 and v = 2 give subintDt = 250, ntInd = ceil(2.4) = 3
                // and subDt = 200, so no substep is longer than the crossing time.
                int ntInd = (int)Math.Ceiling(Dt / subintDt);
                double subDt = Dt / ntInd;

                if (minDtLoc < subDt)
                    minDtLoc = subDt;

                for (int i = 0; i < ntInd; i++)
                {
                    // The upstream node rises linearly from the previous inflow toward the new one
                    // and equals q on the last substep.
                    newFlows[0] = lastQUp + ((i + 1.0) / ntInd) * (q - lastQUp);

                    for (int j = 0; j < nReaches; j++)
                    {
                        // The reference flow is the mean of three of the four corner values of the
                        // space-time cell.
                        double k0 = (newFlows[j] + lastFlows[j] + lastFlows[j + 1]) / 3; 

                        double qn = mSection.NormalHeight(k0, j0, k);
                        v = mSection.dQSurdA(k0, j0, k);
                        subintDt = v > 0 ? dx / v : dx / 5;

                        // The weighting factor is x = 0.5·(1 − k0 / (B·v·J0·dx)). When this
                        // product is zero, x falls back to 0.5.
                        double eq8_1 = mSection.B(qn) * v * j0 * dx;

                        double x; 
                        if (eq8_1 > 0)
                        {
                            x = 0.5 * (1 - (k0 / eq8_1));
                        }
                        else
                        {
                            x = 0.5;
                        }

                        // With r = subDt/subintDt, the three coefficients sum to (r − 2x + r + 2x
                        // + 2 − 2x − r) / (r + 2 − 2x) = 1, so a steady flow passes through
                        // unchanged.
                        double denum = (subDt / subintDt) + 2.0 * (1 - x);

                        double C1 = ((subDt / subintDt) - 2.0 * x) / denum;

                        double C2 = ((subDt / subintDt) + 2.0 * x) / denum;

                        double C4 = (2.0 * (1 - x) - (subDt / subintDt)) / denum;

                        newFlows[j + 1] = C1 * newFlows[j] + C2 * lastFlows[j] + C4 * lastFlows[j + 1];
                    }

                    // Promotes the new profile and allocates a fresh array, so that the next
                    // substep does not write into the profile it reads from.
                    lastFlows = newFlows;
                    newFlows = new double[nReaches + 1];
                }

                // lastQUp stores the absolute inflow that was routed, and the outflow is the value
                // at the last node.
                lastQUp = q;
                lastQDown = lastFlows.Last();
                mOutflow.Value = lastQDown;

                // HUp is computed from the raw inflow value rather than its absolute value.
                mHUp.Value = mSection.NormalHeight(mInflow.Value, j0, k);
                mHDown.Value = mSection.NormalHeight(mOutflow.Value, j0, k);
            }

            // Called on both branches, after the outflow and heights have been set.
            base.ComputeOutput();
        }

        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();

            // Test only concerning accuracy of the method
            double Q2_3 = 2.0 / 3.0 * (mQUpResult.Max() - mQUpResult.Median()) + mQUpResult.Median();
            double c = mSection.dQSurdA(Q2_3, j0, k);

            // eq22 is the distance travelled at that speed over the largest substep. eq_23 is
            // Q·c/(B·J0), and the spacing limit delta is the mean of the two.
            double eq22 = c * minDtLoc;
            double eq_23 = Q2_3 * c / mSection.B(mSection.NormalHeight(Q2_3 , j0, k)) / j0;

            double delta = 0.5 * (eq22 + eq_23);

            // Adds a warning only for an active object whose subreach length exceeds a positive
            // delta.
            if (IsActive & delta > 0 && dx > delta)
            {
                ValidMessage message = new ValidMessage()
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = string.Format("Accuracy criteria of {0} is not satisfied, number of subreaches (N) should be increased to {1}", Description, Convert.ToInt32(mLength.Value / delta) + 1)
                };
                ResultValidity.Messages.Add(message);
            }

            base.OnPropertyChanged(() => ResultValidity);
            base.OnPropertyChanged(() => ResultValidityCategory);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // The first line holds the format version, read in invariant culture.
            var version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // For versions below 4, the lists are rearranged into the old layout before base.Read
            // fills them. The first parameter moves to index 4, the initial state to index 5, and
            // a placeholder Zone parameter goes in at index 6.
            if (version < 4)
            {
                Parameter param = Parameters[0];
                Parameters.RemoveAt(0);
                Parameters.Insert(4, param);
                Parameters.Insert(5, InitialStates.First());
                InitialStates.RemoveAt(0);
                Parameter param1 = new Parameter() { Name = "Zone", Type = CategoryEnum.Undefined, Unit = UnitEnum.Undefined, Value = 0 };
                Parameters.Insert(6, param1);
            }

            base.Read(sr);

            // Reverses the earlier rearrangement: Zone is copied from index 6, the initial state
            // returns to InitialStates, and the parameter at index 4 goes back to the front.
            if (version < 4)
            {
                Zone = RSApplication.ToInvariantString(Parameters[6].Value);
                Parameters.RemoveAt(6);
                InitialStates.Add(Parameters[5]);
                Parameters.RemoveAt(5);
                Parameter param = Parameters[4];
                Parameters.RemoveAt(4);
                Parameters.Insert(0, param);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // Write object type and version
            sw.WriteLine("MuskingumCunge");
            // Because this version is not below 4, Read skips the list reordering for files
            // written here.
            sw.WriteLine("4.001");

            // Write HydroObject
            base.Write(sw);
        }

        #endregion Methods
    }
}
