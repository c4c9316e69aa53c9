/*
 * Simulates a lumped snow, soil and two-reservoir runoff model for one basin, advancing its
 * storages in explicit steps of Dt seconds. PrepareComputation loads the storages from their
 * initial-state parameters and turns per-day coefficients into per-second rates, capped so no
 * reservoir drains more than its content in one step; it must run before stepping. Each step calls
 * ComputeOutput, which splits precipitation into rain and snow, computes melt, snowpack outflow,
 * soil recharge, evapotranspiration and reservoir outflows, then AdvanceTime, which reuses those
 * cached fluxes to update the storages. Internal arithmetic is in millimetres, while stored states
 * are in metres.
 */
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.IO;
using System.Xml;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// The snowpack is held as solid height mHsnow (metres) and liquid water mWn (millimetres), so
    /// SWE = mHsnow + mWn / 1000 and WH = mWn / (mHsnow * 1000).
    /// </summary>
    public class HBV92 : HydroObject, IHydrologicalModel, IHydroObjectWithInitialTime, IResetOutputs
    {
        #region Constructor

        /// <summary>
        /// Builds three inputs, six outputs, fifteen calibration parameters and five initial
        /// states, each registered with a default and a range, plus internal state parameters that
        /// are reachable only through Results.
        /// </summary>
        public HBV92() : base(Base.ObjectsType.HBV92)
        {
            IsConvertible = true;
            // ComputeOutput multiplies P and ETP by 1000 and combines them with per-second
            // coefficients and Dt in seconds.
            mP = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mP);

            mT = new Parameter { Name = "T", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Position = ParameterPosition.Upstream };
            Inputs.Add(mT);

            mETP = new Parameter { Name = "ETP", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mETP);

            mQtot = new Parameter { Name = "Qtot", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQtot);

            mQr = new Parameter { Name = "Qr", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQr);

            mQu = new Parameter { Name = "Qu", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQu);

            mQl = new Parameter { Name = "Ql", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
             Outputs.Add(mQl);

            mSWE = new Parameter { Name = "SWE", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Position = ParameterPosition.Downstream };
            Outputs.Add(mSWE);

            mETR = new Parameter { Name = "ETR", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mETR);

            // Area turns specific discharge into volume flow: with the default 1,000,000 m², 1
            // mm/s over the basin gives 1 * 1000000 / 1000 = 1000 m³/s.
            mA = new Parameter { Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Value = 1000000 };
            mA.RegisterParameterData(Type.ToString() + mA.Name, "Surface of the basin", mA.Value, 0, double.PositiveInfinity);
            Parameters.Add(mA);

            mCFmax = new Parameter { Name = "CFMax", Type = CategoryEnum.None, Unit = UnitEnum.MillimetersPerDegreePerDay, Value = 5 };
            mCFmax.RegisterParameterData(Type.ToString() + mCFmax.Name, "Melting factor", mCFmax.Value, 0.5, 20);
            Parameters.Add(mCFmax);

            mCFR = new Parameter { Name = "CFR", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.05 };
            mCFR.RegisterParameterData(Type.ToString() + mCFR.Name, "Refreezing factor", mCFR.Value, 0.05, 0.5);
            Parameters.Add(mCFR);

            mCWH = new Parameter { Name = "CWH", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.1 };
            mCWH.RegisterParameterData(Type.ToString() + mCWH.Name, "Critical relative water content of the snow pack", mCWH.Value, 0.08, 0.12);
            Parameters.Add(mCWH);

            mTT = new Parameter { Name = "TT", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 2 };
            mTT.RegisterParameterData(Type.ToString() + mTT.Name, "Threshold temperature of rain / snow", mTT.Value, 1, 3);
            Parameters.Add(mTT);

            // TT and TTInt set a band TT ± TTInt/2 over which precipitation shifts linearly from
            // snow to rain.
            mTTint = new Parameter { Name = "TTInt", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 2 };
            mTTint.RegisterParameterData(Type.ToString() + mTTint.Name, "Temperature interval for rain / snow mixing", mTTint.Value, 0, 2);
            Parameters.Add(mTTint);

            mTTSM = new Parameter { Name = "TTSM", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 0 };
            mTTSM.RegisterParameterData(Type.ToString() + mTTSM.Name, "Threshold temperature for snow melt", mTTSM.Value, 0, 1);
            Parameters.Add(mTTSM);

            mBeta = new Parameter { Name = "Beta", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 2.5 };
            mBeta.RegisterParameterData(Type.ToString() + mBeta.Name, "Model parameter(shape coefficient)", mBeta.Value, 1, 5);
            Parameters.Add(mBeta);

            mFC = new Parameter { Name = "FC", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 250 };
            mFC.RegisterParameterData(Type.ToString() + mFC.Name, "Maximum soil storage capacity", mFC.Value, 50, 650);
            Parameters.Add(mFC);

            // PWP is a fraction of FC below which evapotranspiration is reduced;
            // PrepareComputation clamps it to [0, 1].
            mPWP = new Parameter { Name = "PWP", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.5 };
            mPWP.RegisterParameterData(Type.ToString() + mPWP.Name, "Soil permanent wilting point threshold", mPWP.Value, 0.03, 1);
            Parameters.Add(mPWP);

            mSUmax = new Parameter { Name = "SUMax", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 50 };
            mSUmax.RegisterParameterData(Type.ToString() + mSUmax.Name, "Upper reservoir water level threshold", mSUmax.Value, 1, 100);
            Parameters.Add(mSUmax);

            mKr = new Parameter { Name = "Kr", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.3 };
            mKr.RegisterParameterData(Type.ToString() + mKr.Name, "Near surface flow storage coefficient", mKr.Value, 0.05, 0.5);
            Parameters.Add(mKr);

            mKu = new Parameter { Name = "Ku", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.1 };
            mKu.RegisterParameterData(Type.ToString() + mKu.Name, "Interflow storage coefficient", mKu.Value, 0.01, 0.4);
            Parameters.Add(mKu);

            mKl = new Parameter { Name = "Kl", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.02 };
            mKl.RegisterParameterData(Type.ToString() + mKl.Name, "Baseflow storage coefficient", mKl.Value, 0, 0.15);
            Parameters.Add(mKl);

            mKperc = new Parameter { Name = "Kperc", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.15 };
            mKperc.RegisterParameterData(Type.ToString() + mKperc.Name, "Percolation storage coefficient", mKperc.Value, 0, 0.8);
            Parameters.Add(mKperc);

            // SWEIni is split into solid and liquid parts using WHIni, both in PrepareComputation
            // and in ResetOutputs.
            mSWEIni = new Parameter { Name = "SWEIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mSWEIni.RegisterParameterData(Type.ToString() + mSWEIni.Name, "Initial snow water equivalente height", mSWEIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mSWEIni);

            mWHIni = new Parameter { Name = "WHIni", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0 };
            mWHIni.RegisterParameterData(Type.ToString() + mWHIni.Name, "Initial relative water content in the snow pack", mWHIni.Value, 0, 1);
            InitialStates.Add(mWHIni);

            mHumIni = new Parameter { Name = "HumIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mHumIni.RegisterParameterData(Type.ToString() + mHumIni.Name, "Initial humidity", mHumIni.Value, 0, 0.5);
            InitialStates.Add(mHumIni);

            mSUIni = new Parameter { Name = "SUIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mSUIni.RegisterParameterData(Type.ToString() + mSUIni.Name, "Initial upper reservoir water level", mSUIni.Value, 0, 0.1);
            InitialStates.Add(mSUIni);

            mSLIni = new Parameter { Name = "SLIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mSLIni.RegisterParameterData(Type.ToString() + mSLIni.Name, "Initial lower reservoir water level", mSLIni.Value, 0, 1);
            InitialStates.Add(mSLIni);

            // These internal states and fluxes are added neither to Inputs nor to Outputs; they
            // are exposed only through the result list below.
            mPeq = new Parameter { Name = "Peq", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };

            mWH = new Parameter { Name = "WH", Type = CategoryEnum.None, Unit = UnitEnum.None };
            mHum = new Parameter { Name = "Hum", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            mIrecharge = new Parameter { Name = "iRecharge", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };
            mSU = new Parameter { Name = "SU", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            mIPerc = new Parameter { Name = "iPerc", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };
            mSL = new Parameter { Name = "SL", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            Results.Add(new Base.Result(mQtot));
            Results.Add(new Base.Result(mQr));
            Results.Add(new Base.Result(mQu));
            Results.Add(new Base.Result(mQl));
            Results.Add(new Base.Result(mETR));
            Results.Add(new Base.Result(mPeq));
            // Storage states are linked to their initial-state parameter and flagged
            // CannotAverage, unlike the flux results above.
            Results.Add(new Base.Result(mSWE) { CannotAverage = true, InitializationParameter = mSWEIni });
            Results.Add(new Base.Result(mWH) { CannotAverage = true, InitializationParameter = mWHIni });
            Results.Add(new Base.Result(mHum) { CannotAverage = true, InitializationParameter = mHumIni });
            Results.Add(new Base.Result(mIrecharge));
            Results.Add(new Base.Result(mSU) { CannotAverage = true, InitializationParameter = mSUIni });
            Results.Add(new Base.Result(mIPerc));
            Results.Add(new Base.Result(mSL) { CannotAverage = true, InitializationParameter = mSLIni });
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Maps the interface members onto this model's parameters; members not backed by one of
        /// its fields return null, so interface callers must handle null.
        /// </summary>
        public Parameter Precipitation { get { return mP; } }
        public Parameter Temperature { get { return mT; } }
        public Parameter Evapotranspiration { get { return mETP; } }
        public Parameter Area { get { return mA; } }
        public Parameter S { get { return mCFmax; } }
        public Parameter CFR { get { return null; } }
        public Parameter SInt { get { return null; } }
        public Parameter SMin { get { return null; } }
        public Parameter SPh { get { return null; } }
        public Parameter ThetaCri { get { return mCWH; } }
        public Parameter bp { get { return null; } }
        public Parameter Tcp1 { get { return null; } }
        public Parameter Tcp2 { get { return null; } }
        public Parameter Tcf { get { return mTTSM; } }
        public Parameter L { get { return null; } }
        public Parameter Jo { get { return null; } }
        public Parameter Kr { get { return null; } }
        public Parameter Runoff { get { return mQtot; } }
        public Parameter SWEIni { get { return mSWEIni; } }
        public Parameter ThetaIni { get { return mWHIni; } }
        public Parameter HrIni { get { return null; } }

        #endregion

        #region IHydroObjectWithInitialTime

        /// <summary>
        /// Both fields start at the same instant; AdvanceTime then moves time forward by Dt seconds
        /// per step.
        /// </summary>
        public void SetInitialTime(DateTime dateTime)
        {
            initialTime = dateTime;
            time = initialTime;
        }

        #endregion

        #region IResetOutputs

        /// <summary>
        /// Restores only the snowpack and re-derives its solid/liquid split; soil moisture and both
        /// reservoir levels keep their current values.
        /// </summary>
        public void ResetOutputs()
        {
            mSWE.Value = mSWEIni.Value;
            mWH.Value = mWHIni.Value;
            mHsnow = mSWE.Value / (1 + mWH.Value);
            mWn = mWH.Value * mHsnow * 1000;
        }

        #endregion

        #region METHODS

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // A negative SWEIni is clamped to zero here.
            mSWE.Value = Math.Max(mSWEIni.Value, 0);
            mWH.Value = mWHIni.Value;
            mHum.Value = mHumIni.Value;
            mSU.Value = mSUIni.Value;
            mSL.Value = mSLIni.Value;

            // Per-day coefficients are divided by 86400 so that they act on Dt in seconds.
            cfMaxComput = mCFmax.Value / 86400;


            // Capping each rate at 1/dt means an explicit step removes at most the whole storage,
            // e.g. dt = 259200 s (three days) and Kr = 0.5/day would give 1.5 times the storage
            // per step, so krComput becomes 1/259200.
            krComput = Math.Min(1 / dt, mKr.Value / 86400);
            kuComput = Math.Min(1 / dt, mKu.Value / 86400);
            klComput = Math.Min(1 / dt, mKl.Value / 86400);
            kpercComput = Math.Min(1 / dt, mKperc.Value / 86400);

            // the sum must be lower than 1 / dt
            if (krComput + kuComput > 1 / dt)
            {
                // Dividing by (sum * dt) scales the pair to add up to exactly 1/dt while keeping
                // their ratio; kl is left out because it is the only outflow of the lower
                // reservoir.
                double sum = (krComput + kuComput) * dt;
                krComput /= sum;
                kuComput /= sum;
            }
            if (krComput + kpercComput > 1 / dt)
            {
                double sum = (krComput + kpercComput) * dt;
                krComput /= sum;
                kpercComput /= sum;
            }
            if (kuComput + kpercComput > 1 / dt)
            {
                double sum = (kuComput + kpercComput) * dt;
                kuComput /= sum;
                kpercComput /= sum;
            }
            // kr, ku and kperc all drain the upper reservoir, so their total must also fit.
            // Example in units of 1/dt: 0.5, 0.4, 0.8 become 0.385 and 0.615 for kr and kperc,
            // then ku and kperc become 0.394 and 0.606, then all three sum to 1.385 and end as
            // 0.278, 0.285, 0.438.
            if (krComput + kuComput + kpercComput > 1 / dt)
            {
                double sum = (krComput + kuComput + kpercComput) * dt;
                krComput /= sum;
                kuComput /= sum;
                kpercComput /= sum;
            }


            //unit conversions   
            mHsnow = mSWE.Value / (1 + mWH.Value);
            // Inverts SWE = Hsnow * (1 + WH), e.g. SWE = 0.11 m with WH = 0.1 gives Hsnow = 0.1 m
            // and Wn = 10 mm.
            mWn = mWH.Value * mHsnow * 1000;
            if (mWn < 0) { mWn = 0; }

            // The clamp keeps the ETR reduction threshold between 0 and FC.
            PWPComput = mPWP.Value;
            if (mPWP.Value < 0) { PWPComput = 0; }
            if (mPWP.Value > 1) { PWPComput = 1; }
        }

        /// <summary>
        /// Must run before AdvanceTime in every step, because AdvanceTime reads rainfall, snow,
        /// meltingOrFreezing, Peq, recharge, ETR and the outflows cached here.
        /// </summary>
        internal override void ComputeOutput()
        {
            pComput = mP.Value * 1000;
            etpComput = mETP.Value * 1000;

            double propRain;
            // Example with TT = 2 and TTInt = 2: T ≤ 1 gives all snow, T ≥ 3 all rain, T = 1.5
            // gives (1.5 - 1) / 2 = 0.25 rain. With TTInt = 0 the first two branches cover every
            // T, so the division is never reached.
            if (mT.Value <= mTT.Value - mTTint.Value / 2) { propRain = 0; }
            else if (mT.Value >= mTT.Value + mTTint.Value / 2) { propRain = 1; }
            else { propRain = (mT.Value - (mTT.Value - mTTint.Value / 2)) / mTTint.Value; }

            rainfall = propRain * pComput;
            snow = (1 - propRain) * pComput;

            // Positive values melt snow into liquid water; below TTSM and with liquid water
            // present, a negative value refreezes it at CFR times the melt rate.
            if (mHsnow > 0 & mT.Value > mTTSM.Value) { meltingOrFreezing = cfMaxComput * (mT.Value - mTTSM.Value); }
            else if (mHsnow > 0 & mT.Value < mTTSM.Value & mWn > 0) { meltingOrFreezing = mCFR.Value * cfMaxComput * (mT.Value - mTTSM.Value); }
            else { meltingOrFreezing = 0; }

            // Melt cannot exceed the snow present plus this step's snowfall, and refreezing cannot
            // exceed the liquid water present.
            if (meltingOrFreezing > snow + mHsnow * 1000 / Dt) { meltingOrFreezing = snow + mHsnow * 1000 / Dt; }
            if (meltingOrFreezing < -mWn / Dt) { meltingOrFreezing = -mWn / Dt; }

            // Provisional new snowpack in millimetres, computed the same way AdvanceTime commits
            // it.
            double hSnowNew = mHsnow * 1000 + Dt * (snow - meltingOrFreezing);
            if (hSnowNew < 0) { hSnowNew = 0; }

            double mWNNew = mWn + Dt * (rainfall + meltingOrFreezing);

            // Liquid water above the CWH fraction of the snowpack leaves as Peq, e.g. 100 mm snow
            // holding 15 mm water with CWH = 0.1 releases (0.15 - 0.1) * 100 = 5 mm over the step.
            // With no snow left, all liquid water leaves.
            if (hSnowNew > 0)
            {
                double mWHNew = mWNNew / hSnowNew;

                if (mWHNew > mCWH.Value)
                    mPeq.Value = (mWHNew - mCWH.Value) * hSnowNew / Dt / 1000;
                else mPeq.Value = 0;
            }
            else
                mPeq.Value = mWNNew / Dt / 1000;

            // The share of Peq that recharges the upper reservoir grows with soil moisture
            // relative to FC, e.g. Hum = 0.125 m, FC = 250 mm, Beta = 2.5 gives 0.5^2.5 ≈ 0.18;
            // the remainder is kept in the soil by AdvanceTime.
            mIrecharge.Value = Math.Pow(mHum.Value * 1000 / mFC.Value, mBeta.Value) * (mPeq.Value * 1000) / 1000;

            // Below PWP * FC, ETR falls linearly with moisture, e.g. PWP = 0.5, FC = 250: the
            // threshold is 125 mm, so 62.5 mm of moisture gives half of ETP.
            if (mHum.Value * 1000 < PWPComput * mFC.Value) { mETR.Value = (etpComput * (mHum.Value * 1000 / (PWPComput * mFC.Value))) / 1000; }
            else { mETR.Value = etpComput / 1000; }

            // Near-surface flow drains only the part above SUMax, e.g. SU = 0.06 m with SUMax = 50
            // mm gives kr * 10 mm.
            if (mSU.Value * 1000 > mSUmax.Value) { Qrun = krComput * (mSU.Value * 1000 - mSUmax.Value); }
            else { Qrun = 0; }

            Quun = kuComput * mSU.Value * 1000;
            // Percolation is kept in metres per second, unlike the millimetre flows beside it;
            // AdvanceTime multiplies it by 1000.
            mIPerc.Value = kpercComput * mSU.Value;
            Qlun = klComput * mSL.Value * 1000;

            Qtotun = Qrun + Quun + Qlun;

            // Specific discharge in mm/s times area in m² divided by 1000 gives m³/s.
            mQtot.Value = Qtotun * mA.Value / 1000;
            mQr.Value = Qrun * mA.Value / 1000;
            mQu.Value = Quun * mA.Value / 1000;
            mQl.Value = Qlun * mA.Value / 1000;

            base.ComputeOutput();
        }

        /// <summary>
        /// Commits the step with the fluxes cached by ComputeOutput, integrating each storage
        /// explicitly over Dt.
        /// </summary>
        internal override void AdvanceTime()
        {
            // Same update as the provisional hSnowNew in ComputeOutput, here kept in metres.
            mHsnow += Dt * (snow - meltingOrFreezing) / 1000;
            if (mHsnow < 0) { mHsnow = 0; }
            mWn += Dt * (rainfall + meltingOrFreezing);

            // Liquid water above the CWH fraction is cut back because that excess was already
            // released as Peq in ComputeOutput.
            if (mHsnow > 0)
            {
                mWH.Value = mWn / (mHsnow * 1000);
                if (mWH.Value > mCWH.Value) { mWn = mCWH.Value * mHsnow * 1000; }
            }
            else
            {
                // With no snow, all liquid water was released as Peq, so none remains.
                mWn = 0;
            }

            if (mHsnow > 0)
            {
                mWH.Value = mWn / (mHsnow * 1000);
            }
            else
            {
                mWH.Value = 0;
            }

            // Recombines solid snow and liquid water into the reported SWE.
            mSWE.Value = mHsnow + mWn / 1000;
            if (mSWE.Value < 0) { mSWE.Value = 0; }

            // Soil moisture gains Peq and loses recharge and ETR, floored at zero.
            mHum.Value = Math.Max(0, mHum.Value + (mPeq.Value - mIrecharge.Value - mETR.Value) * Dt);
            // The upper level is updated in millimetres against the millimetre outflows, then
            // stored back in metres.
            mSU.Value = Math.Max(0, mSU.Value * 1000 + (mIrecharge.Value * 1000 - Qrun - Quun - mIPerc.Value * 1000) * Dt) / 1000;
            mSL.Value = Math.Max(0, mSL.Value * 1000 + (mIPerc.Value * 1000 - Qlun) * Dt) / 1000;

            // time
            time = time.AddSeconds(Dt);
            // dayOfYear is recomputed from the advanced time on each step.
            dayOfYear = RSApplication.GetDayOfRegularYear(time);

            base.AdvanceTime();
        }

        /// <summary>
        /// Discards one header line before the base class reads the rest.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", error: false)]
        internal override void Read(StreamReader sr)
        {
            sr.ReadLine();
            base.Read(sr);
        }

        /// <summary>
        /// Writes the type name and a fixed format marker ahead of the base data.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("HBV92");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        #endregion

        #region ATTRIBUTES

        private readonly Parameter mP;
        private readonly Parameter mT;
        private readonly Parameter mETP;
        /// <summary>
        /// Specific discharges in mm/s from ComputeOutput, reused by AdvanceTime to drain the
        /// reservoirs.
        /// </summary>
        private double Qtotun, Qrun, Quun, Qlun;

        // parameters
        private readonly Parameter mA;
        private readonly Parameter mCFmax;
        private readonly Parameter mCFR;
        private readonly Parameter mCWH;
        private readonly Parameter mTT;
        private readonly Parameter mTTint;
        private readonly Parameter mTTSM;
        private readonly Parameter mBeta;
        private readonly Parameter mFC;
        private readonly Parameter mPWP;
        private readonly Parameter mSUmax;
        private readonly Parameter mKr, mKu, mKl, mKperc;

        // init
        private readonly Parameter mSWEIni;
        private readonly Parameter mWHIni;
        private readonly Parameter mHumIni;
        private readonly Parameter mSUIni;
        private readonly Parameter mSLIni;

        // states
        private readonly Parameter mSWE;
        private readonly Parameter mWH;
        private readonly Parameter mPeq;
        private readonly Parameter mIrecharge;
        private readonly Parameter mIPerc;
        private readonly Parameter mHum;
        private readonly Parameter mSU;
        private readonly Parameter mSL;

        // Attributs internes
        private double mWn;
        /// <summary>
        /// mWn is liquid water in the snowpack in millimetres, mHsnow solid snow height in metres;
        /// both persist across steps and are reset by PrepareComputation and ResetOutputs.
        /// </summary>
        private double mHsnow;
        private readonly Parameter mQtot, mQr, mQu, mQl;
        private readonly Parameter mETR;

        //   compute
        private double kpercComput, klComput, kuComput, krComput, cfMaxComput;
        /// <summary>
        /// Per-second rates and millimetre inputs are derived once in PrepareComputation or at the
        /// start of each ComputeOutput.
        /// </summary>
        private double pComput, etpComput;
        /// <summary>
        /// Rain and snow parts of precipitation in mm/s, carried from ComputeOutput into
        /// AdvanceTime.
        /// </summary>
        private double rainfall, snow;
        /// <summary>
        /// Positive values are melt, negative values refreezing, in mm/s.
        /// </summary>
        private double meltingOrFreezing;
        /// <summary>
        /// PWP clamped to [0, 1].
        /// </summary>
        private double PWPComput;

        //   time management
        private DateTime time;
        private double dayOfYear;
        /// <summary>
        /// Start instant set by SetInitialTime; time is the running clock.
        /// </summary>
        private DateTime initialTime;

        #endregion
    }
}
