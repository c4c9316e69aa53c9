/*
 * Simulates a basin as a single store of water height H. Infiltrated precipitation fills it, and
 * real evapotranspiration and an outflow proportional to H drain it; flux rates are in metres per
 * second, and the area A converts them to discharge. PrepareComputation starts H at HIni, capped
 * at HMax, and turns K into a per-second outflow rate for the time step. In each step
 * ComputeOutput derives the fluxes from the current H and adjusts them so the next H stays between
 * 0 and HMax. AdvanceTime then applies them through the shared iInf, so it must follow
 * ComputeOutput.
 */
using System;
using System.Linq.Expressions;
using System.Linq;
using System.IO;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// The GR3 hydraulic object is a model which represents a hydrologic basin. It can be loaded from the database.
    /// </summary>
    public class GR3 : HydroObject, IHydrologicalModel
    {
        private readonly Parameter mP;
        private readonly Parameter mETP;
        private readonly Parameter mA;
        private readonly Parameter mHGR3Max;
        private readonly Parameter mKGR3;

        private readonly Parameter mHGR3Ini;

        private readonly Parameter mHGR3;
        private readonly Parameter mETR;
        private readonly Parameter mINet;
        private readonly Parameter mQGR3;

        public GR3()
            : base(ObjectsType.GR3)
        {
            IsConvertible = true;
            // add inputs and outputs
            mP = new Parameter {Name = "i", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MetersPerSecond, Position = ParameterPosition.Upstream};
            Inputs.Add(mP);
            mETP = new Parameter {Name = "ETP", Type = CategoryEnum.ETP, Unit = UnitEnum.MetersPerSecond, Position = ParameterPosition.Upstream};
            Inputs.Add(mETP);

            mQGR3 = new Parameter {Name = "Q", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream};
            Outputs.Add(mQGR3);
            mINet = new Parameter {Name = "iNet", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MetersPerSecond, Position = ParameterPosition.EveryWhere};
            Outputs.Add(mINet);
            mETR = new Parameter {Name = "ETR", Type = CategoryEnum.ETP, Unit = UnitEnum.MetersPerSecond, Position = ParameterPosition.EveryWhere};
            Outputs.Add(mETR);
            mHGR3 = new Parameter {Name = "H", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Position = ParameterPosition.EveryWhere};
            Outputs.Add(mHGR3);
            mA = new Parameter {Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Value = 1000000.0};
            Parameters.Add(mA);

            // GR3 model parameters
            mHGR3Max = new Parameter {Name = "HMax", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = 1};
            Parameters.Add(mHGR3Max);
            mKGR3 = new Parameter {Name = "K", Type = CategoryEnum.Rate, Unit = UnitEnum.PerSecond, Value = 0.001};
            Parameters.Add(mKGR3);
            mHGR3Ini = new Parameter {Name = "HIni", Type = CategoryEnum.Length, Unit = UnitEnum.Meters};
            InitialStates.Add(mHGR3Ini);

            Results.Add(new Result(mQGR3));
            Results.Add(new Result(mINet));
            Results.Add(new Result(mETR));
            Results.Add(new Result(mHGR3) {CannotAverage = true, InitializationParameter = mHGR3Ini});
        }


        #region hydrological model access

        public Parameter Precipitation
        {
            get { return mP; }
        }

        /// <summary>
        /// Members returning null are quantities this model does not have, so IHydrologicalModel
        /// callers receive null for them.
        /// </summary>
        public Parameter Temperature
        {
            get { return null; }
        }

        public Parameter Evapotranspiration
        {
            get { return mETP; }
        }

        public Parameter Area
        {
            get { return mA; }
        }

        public Parameter S
        {
            get { return null; }
        }

        public Parameter CFR
        {
            get { return null; }
        }

        public Parameter SInt
        {
            get { return null; }
        }

        public Parameter SMin
        {
            get { return null; }
        }

        public Parameter SPh
        {
            get { return null; }
        }

        public Parameter ThetaCri
        {
            get { return null; }
        }

        public Parameter bp
        {
            get { return null; }
        }

        public Parameter Tcp1
        {
            get { return null; }
        }

        public Parameter Tcp2
        {
            get { return null; }
        }

        public Parameter Tcf
        {
            get { return null; }
        }

        public Parameter L
        {
            get { return null; }
        }

        public Parameter Jo
        {
            get { return null; }
        }

        public Parameter Kr
        {
            get { return null; }
        }

        public Parameter Runoff
        {
            get { return mQGR3; }
        }

        public Parameter SWEIni
        {
            get { return null; }
        }

        public Parameter ThetaIni
        {
            get { return null; }
        }

        public Parameter HrIni
        {
            get { return null; }
        }

        #endregion


        /// <summary>
        /// After the base check, change notifications for ModelValidity and ModelValidityCategory
        /// are raised so listeners read the new values.
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }


        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            mHGR3.Value = mHGR3Ini.Value;
            // K above 1 would leave Log(1 - K) undefined; at exactly 1 the log is negative
            // infinity and the rate becomes 1 / Dt.
            if (mKGR3.Value > 1)
                mKGR3.Value = 1;
            // K is the fraction of storage released per 3600 s. Over Dt seconds the fraction is 1
            // - (1 - K)^(Dt/3600), and dividing by Dt gives a rate per second. Example: K 0.5 and
            // Dt 7200 give 1 - 0.25 = 0.75, so 0.75 / 7200 per second.
            kGR3Comput = 1 - Math.Exp(Dt / 3600 * Math.Log(1 - mKGR3.Value));
            kGR3Comput /= Dt;
            mHGR3.Value = Math.Min(mHGR3.Value, mHGR3Max.Value);
        }

        internal override void ComputeOutput()
        {
            if (mHGR3Max.Value > 0)
            {
                if (mHGR3.Value <= mHGR3Max.Value)
                {
                    if (mHGR3.Value > 0)
                    {
                        // Infiltration falls and evapotranspiration rises as the store fills; at H
                        // / HMax = 0.5, 75 % of the precipitation infiltrates and ETR is about
                        // 0.71 of ETP.
                        iInf = mP.Value * (1 - Math.Pow(mHGR3.Value / mHGR3Max.Value, 2));
                        mETR.Value = mETP.Value * Math.Sqrt(mHGR3.Value / mHGR3Max.Value);
                        mQGR3.Value = kGR3Comput * mA.Value * mHGR3.Value;
                    }
                    else
                    {
                        // An empty store takes all precipitation and has no evapotranspiration or
                        // outflow.
                        iInf = mP.Value;
                        mETR.Value = 0;
                        mQGR3.Value = 0;
                    }
                }
                else
                {
                    // Above HMax nothing infiltrates, evapotranspiration runs at ETP and the
                    // outflow is computed from HMax.
                    iInf = 0;
                    mETR.Value = mETP.Value;
                    mQGR3.Value = kGR3Comput * mA.Value * mHGR3Max.Value;
                }
            }
            else
            {
                // With a non-positive HMax the store is inactive, so all precipitation ends up in
                // iNet.
                iInf = 0;
                mETR.Value = 0;
                mQGR3.Value = 0;
            }
            // Explicit step of the storage balance; dividing Q by A turns discharge back into a
            // height rate.
            var nextH = mHGR3.Value + Dt * (iInf - (mETR.Value + mQGR3.Value / mA.Value));
            // Infiltration is cut so the step ends exactly at HMax, and the rejected part goes
            // into iNet below.
            if (nextH > mHGR3Max.Value)
            {
                iInf = (mHGR3Max.Value - mHGR3.Value) / Dt + mETR.Value + mQGR3.Value / mA.Value;
            }
            // If the step would take the store below zero and evapotranspiration exceeds what
            // storage and infiltration can supply, ETR is limited to that supply with no outflow.
            // Otherwise the outflow takes exactly the remainder, so H ends at 0. Both checks use
            // nextH as computed before any adjustment.
            if (nextH < 0)
            {
                if (mETR.Value > mHGR3.Value / Dt + iInf)
                {
                    mETR.Value = mHGR3.Value / Dt + iInf;
                    mQGR3.Value = 0;
                }
                else if (mETR.Value <= mHGR3.Value / Dt + iInf)
                {
                    mQGR3.Value = mA.Value * (mHGR3.Value / Dt + iInf - mETR.Value);
                }
            }
            mINet.Value = mP.Value - iInf;
            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            // Applies the same balance as nextH, using the fluxes as adjusted by ComputeOutput;
            // the Max clears any small negative left by rounding.
            mHGR3.Value += Dt * (iInf - (mETR.Value + mQGR3.Value / mA.Value));
            mHGR3.Value = Math.Max(mHGR3.Value, 0);
            base.AdvanceTime();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // For files older than version 4, the lists are reshaped to the older layout before
            // base.Read: an extra S input, HIni as parameter 3 and a Zone parameter at 4.
            var version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            if (version < 4)
            {
                var s = new Parameter {Name = "S", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Position = ParameterPosition.Upstream};
                Inputs.Add(s);
                Parameters.Insert(3, InitialStates[0]);
                InitialStates.Clear();
                var z = new Parameter {Name = "Zone", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0};
                Parameters.Insert(4, z);
            }
            base.Read(sr);
            if (version < 4)
            {
                // Afterwards the current layout is restored. Zone is taken from parameter 4, HIni
                // moves back to the initial states, the first parameter is named A again and the
                // temporary S input at index 2 is removed.
                Zone = RSApplication.ToInvariantString(Parameters[4].Value);
                Parameters.RemoveAt(4);
                InitialStates.Add(Parameters[3]);
                Parameters.RemoveAt(3);
                Parameters[0].Name = "A";
                Inputs.RemoveAt(2);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("GR3");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        #region attributes

        /// <summary>
        /// Per-second outflow rate set by PrepareComputation; the outflow is this rate times A
        /// times H.
        /// </summary>
        private double kGR3Comput;

        /// <summary>
        /// Infiltration set by ComputeOutput and reused by AdvanceTime in the same step.
        /// </summary>
        private double iInf;

        #endregion
    }
}
