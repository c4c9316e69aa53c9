/*
 * Simulates glacier runoff from a catchment of area A as two linear reservoirs: one is fed by
 * precipitation, the other by degree-day ice melt that occurs only where the snow height input is
 * zero. PrepareComputation loads the initial reservoir outflows and precomputes the melt
 * coefficient and the per-step recession factors from the time step Dt. ComputeOutput decides this
 * step's melt rate and reports total flow Q as the sum of the two current outflows. AdvanceTime
 * then uses that melt rate to move both reservoirs forward one step, so ComputeOutput must run
 * before AdvanceTime in each step. Read and Write handle the line-based text format, including
 * files below version 4.
 */
using System;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class GlacierGSM : HydroObject, IHydrologicalModel
    {

        private readonly Parameter mP;

        private readonly Parameter mT;

        private readonly Parameter mHsnow;

        private readonly Parameter mA;

        private readonly Parameter mAgl;

        private readonly Parameter mTcg;

        private readonly Parameter mKgl;

        private readonly Parameter mKsn;

        private readonly Parameter mQsnowIni;

        private readonly Parameter mQglacierIni;

        private readonly Parameter mQglacier;

        private readonly Parameter mQsnow;

        private readonly Parameter mQ;

        /// <summary>
        /// Per-step recession factors of the snow and ice reservoirs are set in PrepareComputation.
        /// snowMelt is the ice melt rate in m/s that ComputeOutput sets and AdvanceTime consumes,
        /// so it carries state between the two calls.
        /// </summary>
        double alphaSnow, alphaIce, snowMelt;

        /// <summary>
        /// Agl converted from mm/°C/day to m/°C/s; with the default 5 it is 5 / 1000 / 86400 ≈
        /// 5.79e-8.
        /// </summary>
        private double aglTmp;

        public GlacierGSM() : base(ObjectsType.GlacierGSM)
        {

            mP = new Parameter
            {
                Name = "i",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mP);

            mT = new Parameter
            {
                Name = "T",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mT);

            mHsnow = new Parameter
            {
                Name = "Hsnow",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mHsnow);

            mQ = new Parameter
            {
                Name = "Q",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQ);

            mQsnow = new Parameter
            {
                Name = "QSnow",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQsnow);

            mQglacier = new Parameter
            {
                Name = "QGlacier",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQglacier);

            mA = new Parameter
            {
                Name = "A",
                Type = CategoryEnum.Surface,
                Unit = UnitEnum.SquaredMeters,
                Value = 1e6
            };
            Parameters.Add(mA);

            mAgl = new Parameter
            {
                Name = "Agl",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5d
            };
            Parameters.Add(mAgl);

            mTcg = new Parameter
            {
                Name = "Tcg",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0d
            };
            Parameters.Add(mTcg);

            mKgl = new Parameter
            {
                Name = "Kgl",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.5
            };
            Parameters.Add(mKgl);

            mKsn = new Parameter
            {
                Name = "Ksn",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.5
            };
            Parameters.Add(mKsn);

            mQsnowIni = new Parameter
            {
                Name = "QsnowIni",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond
            };
            InitialStates.Add(mQsnowIni);

            mQglacierIni = new Parameter
            {
                Name = "QglacierIni",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond
            };
            InitialStates.Add(mQglacierIni);

            Results.Add(new Result(mQ));
            Results.Add(new Result(mQsnow) { InitializationParameter = mQsnowIni });
            Results.Add(new Result(mQglacier) { InitializationParameter = mQglacierIni });
        }

        /// <summary>
        /// Maps the model interface onto this object's own parameters; Runoff further down exposes
        /// the total flow Q.
        /// </summary>
        public Parameter Precipitation => mP;

        public Parameter Temperature => mT;

        /// <summary>
        /// Interface members that have no counterpart in this model return null, so code reading
        /// them through IHydrologicalModel has to handle null.
        /// </summary>
        public Parameter Evapotranspiration => null;

        public Parameter Area => mA;

        public Parameter Asn => null;

        public Parameter AsnInt => null;

        public Parameter AsnMin => null;

        public Parameter AsnPh => null;

        public Parameter ThetaCri => null;

        public Parameter bp => null;

        public Parameter Tcp1 => null;

        public Parameter Tcp2 => null;

        public Parameter Tcf => null;

        public Parameter L => null;

        public Parameter Jo => null;

        public Parameter Kr => null;

        public Parameter Runoff => mQ;

        public Parameter SWEIni => null;

        public Parameter ThetaIni => null;

        public Parameter HrIni => null;

        internal override void PrepareComputation(double dt, double dtSave)
        {
            base.PrepareComputation(dt, dtSave);

            // The outputs double as reservoir state, so each run starts from the initial outflows;
            // negative initial values are clamped to zero below.
            mQsnow.Value = mQsnowIni.Value;
            mQglacier.Value = mQglacierIni.Value;

            aglTmp = mAgl.Value / 1000d / 86400d;
            // Exact decay of a linear reservoir over one step, with Dt in seconds and K per day:
            // for Dt = 3600 and Kgl = 0.5, alphaIce = exp(-0.0208) ≈ 0.979.
            alphaIce = Math.Exp(-Dt * mKgl.Value / 86400d);
            alphaSnow = Math.Exp(-Dt * mKsn.Value / 86400d);
            mQsnow.Value = Math.Max(mQsnow.Value, 0d);
            mQglacier.Value = Math.Max(mQglacier.Value, 0d);
        }

        internal override void ComputeOutput()
        {
            // A negative snow height from upstream is clamped in place on the input, so that step
            // counts as bare ice.
            if (mHsnow.Value < 0d)
            {
                mHsnow.Value = 0d;
            }

            // Ice melts only when the glacier is snow-free and warmer than Tcg; any snow cover,
            // however thin, stops ice melt. Example: T = 2 °C, Tcg = 0 and the default Agl give
            // snowMelt ≈ 1.16e-7 m/s.
            if (mHsnow.Value == 0d & mT.Value > mTcg.Value)
            {
                snowMelt = aglTmp * (mT.Value - mTcg.Value);
            }
            else
            {
                snowMelt = 0d;
            }

            // Q reports the outflows as they stand at the start of the step; the melt just
            // computed enters the glacier reservoir only in AdvanceTime.
            mQ.Value = mQglacier.Value + mQsnow.Value;

            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            // Each reservoir relaxes toward its inflow rate times the area (m/s × m² = m³/s).
            // Continuing the example with A = 1e6 m², the ice reservoir tends to 0.116 m³/s and,
            // starting from zero, gains (1 − 0.979) × 0.116 ≈ 0.0024 m³/s in one hourly step.
            mQglacier.Value = alphaIce * mQglacier.Value + (1d - alphaIce) * snowMelt * mA.Value;
            mQsnow.Value = alphaSnow * mQsnow.Value + (1d - alphaSnow) * mP.Value * mA.Value;

            base.AdvanceTime();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            double Version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Files below version 4 store the two initial states among the parameters at indexes 4
            // and 5, followed by a Zone value at 6 and then Ksn. They are spliced in here so
            // base.Read fills them in that old order.
            if (Version < 4d)
            {
                Parameters.Insert(4, InitialStates[0]);
                Parameters.Insert(5, InitialStates[1]);
                InitialStates.Clear();

                var p = new Parameter { Name = "Zone", Type = CategoryEnum.None, Unit = UnitEnum.Undefined, Value = 0d };
                Parameters.Insert(6, p);
            }

            base.Read(sr);

            if (Version < 4d)
            {
                // The Zone value becomes the object's Zone string, and the parameter lists return
                // to the current layout. Removals go from the highest index down so the earlier
                // indexes stay valid.
                Zone = RSApplication.ToInvariantString(Parameters[6].Value);
                Parameters.RemoveAt(6);

                InitialStates.Add(Parameters[4]);
                InitialStates.Add(Parameters[5]);
                Parameters.RemoveAt(5);
                Parameters.RemoveAt(4);

                // These names are assigned only when a file below version 4 was loaded.
                InitialStates[0].Name = "QIniSnow";
                Results[2].Parameter.Name = "QGlacier";
                Inputs[2].Name = "hSnow";
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // Type tag followed by the format version; 4.001 is not below 4, so reading this
            // output again skips the legacy path.
            sw.WriteLine("GlacierGSM");
            sw.WriteLine("4.001");

            base.Write(sw);
        }
    }

}
