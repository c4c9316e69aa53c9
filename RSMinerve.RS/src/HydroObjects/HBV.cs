using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Diagnostics;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Hydrological surface HBV.
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    public class HBV : HydroObject, IHydrologicalModel
    {

        #region Parameters and initial parameters and results

        // Inputs
        private readonly Parameter mP; // Precipitations
        /// <summary>
        /// Inputs are scaled by 1000 in ComputeOutput before use, so the unit tags on these three
        /// are not the units the balance works in.
        /// </summary>
        private readonly Parameter mT; // temperature
        private readonly Parameter mETP; // Reference evapotranspiration

        // Outputs
        private readonly Parameter mQtot; // Total discharge, m3/s
        private readonly Parameter mQr; // Near surface discharge, m3/s
        private readonly Parameter mQu; // Interflow discharge, m3/s
        private readonly Parameter mQl; // Base flow discharge, m3/s
        private readonly Parameter mETR; // Real evapotranspiration
        private double Qtotun; // Debit par unité de surface total en L/jour
        private double Qrun; // Debit par unité de surface de la retenue supérieure en L/jour
        private double Quun, Qlun; // Debit par unité de surface des retenues moyennes et inférieures en L/jour

        // Settings
        private readonly Parameter mA; // Surface du bassin, m², [distance^2] : m²
        private readonly Parameter mCFmax; // Melting factor, mm/°C/Day, [taux] : mm/°C/Day
        private readonly Parameter mCFR; // Refreezing factor, 1, [pourcentage]
        private readonly Parameter mCWH; //Critical relative water content of the snow pack
        private readonly Parameter mTT; //  Threshold temperature of rain / snow, °C, [température] : °C
        private readonly Parameter mTTint; //  Temperature interval for rain / snow mixing, °C, [température] : °C
        private readonly Parameter mTTSM; //  Threshold temperature for snow melt, °C, [température] : °C
        private readonly Parameter mBeta; // Model parameter (shape coefficient)
        private readonly Parameter mFC; // Maximum soil storage capacity, mm, [hauteurd'eau] : mm
        private readonly Parameter mPWP; // Soil permanent wilting point threshold, mm, [hauteurd'eau] : mm
        private readonly Parameter mSUmax; // Upper reservoir water level threshold, mm, [hauteurd'eau] : mm
        private readonly Parameter mKr; // Near surface flow storage coefficient, day, [temps] : jour
        private readonly Parameter mKu; // Interflow storage coefficient, day, [temps] : jour
        private readonly Parameter mKl; // Base groundwater flow storage coefficient, day, [temps] : jour
        private readonly Parameter mKperc; // Percolation storage coefficient, day, [temps] : jour

        private readonly Parameter mHsnowIni; // Hsnow ini, mm
        private readonly Parameter mWHIni; // WH ini, 1
        private readonly Parameter mHumIni; // Hum ini, percent
        private readonly Parameter mSUIni; // SU, mm
        private readonly Parameter mSLIni; // SL, mm

        private readonly Parameter mHsnow; // Water height in the snow pack, mm
        private readonly Parameter mWH; // Relative water content in the snow pack
        private readonly Parameter mPeq; // Water equivalent precipitation, mm
        private readonly Parameter mIrecharge; // m/s
        private readonly Parameter mIPerc; // m/s
        private readonly Parameter mHum; // Humidity, m
        private readonly Parameter mSU; // Infiltration, m
        private readonly Parameter mSL; // Lower reservoir water level, m

        #endregion Parameters and initial parameters and results

        /// <summary>
        /// Constructor of HBV.
        /// </summary>
        public HBV() : base(ObjectsType.HBV)
        {
            IsConvertible = true;

            // Inputs
            mP = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mP);
            mT = new Parameter { Name = "T", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Position = ParameterPosition.Upstream };
            Inputs.Add(mT);
            mETP = new Parameter { Name = "ETP", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mETP);

            // Outputs
            mQtot = new Parameter { Name = "Qtot", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQtot);
            mQr = new Parameter { Name = "Qr", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQr);
            mQu = new Parameter { Name = "Qu", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQu);
            mQl = new Parameter { Name = "Ql", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQl);
            mETR = new Parameter { Name = "ETR", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mETR);
            // Settings
            mA = new Parameter { Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Value = 1e6 };
            mA.RegisterParameterData(Type + mA.Name, "Surface of the basin", mA.Value, 0.0, double.PositiveInfinity);
            Parameters.Add(mA);
            mCFmax = new Parameter { Name = "CFMax", Type = CategoryEnum.None, Unit = UnitEnum.MillimetersPerDegreePerDay, Value = 5 };
            mCFmax.RegisterParameterData(Type + mCFmax.Name, "Melting factor", mCFmax.Value, 0.5, 20);
            Parameters.Add(mCFmax);
            mCFR = new Parameter { Name = "CFR", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
            mCFR.RegisterParameterData(Type + mCFR.Name, "Refreezing factor", mCFR.Value, 0, 1);
            Parameters.Add(mCFR);
            mCWH = new Parameter { Name = "CWH", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.1 };
            mCWH.RegisterParameterData(Type + mCWH.Name, "Critical relative water content of the snow pack", mCWH.Value, 0, 1);
            Parameters.Add(mCWH);
            mTT = new Parameter { Name = "TT", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 2 };
            mTT.RegisterParameterData(Type + mTT.Name, "Threshold temperature of rain / snow", mTT.Value, 0, 3);
            Parameters.Add(mTT);
            mTTint = new Parameter { Name = "TTInt", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 2 };
            mTTint.RegisterParameterData(Type + mTTint.Name, "Temperature interval for rain / snow mixing", mTTint.Value, 0, 3);
            Parameters.Add(mTTint);
            mTTSM = new Parameter { Name = "TTSM", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Value = 0 };
            mTTSM.RegisterParameterData(Type + mTTSM.Name, "Threshold temperature for snow melt", mTTSM.Value, -1, 1);
            Parameters.Add(mTTSM);
            mBeta = new Parameter { Name = "Beta", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 2.5 };
            mBeta.RegisterParameterData(Type + mBeta.Name, "Model parameter(shape coefficient)", mBeta.Value, 1, 5);
            Parameters.Add(mBeta);
            mFC = new Parameter { Name = "FC", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 250 };
            mFC.RegisterParameterData(Type + mFC.Name, "Maximum soil storage capacity", mFC.Value, 0.05, 0.65);
            Parameters.Add(mFC);
            mPWP = new Parameter { Name = "PWP", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 350 };
            mPWP.RegisterParameterData(Type + mPWP.Name, "Soil permanent wilting point threshold", mPWP.Value, 0, Double.PositiveInfinity);
            Parameters.Add(mPWP);
            mSUmax = new Parameter { Name = "SUMax", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 50 };
            mSUmax.RegisterParameterData(Type + mSUmax.Name, "Upper reservoir water level threshold", mSUmax.Value, 0, 0.1);
            Parameters.Add(mSUmax);
            mKr = new Parameter { Name = "Kr", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.3 };
            mKr.RegisterParameterData(Type + mKr.Name, "Near surface flow storage coefficient", mKr.Value, 0.05, 0.5);
            Parameters.Add(mKr);
            mKu = new Parameter { Name = "Ku", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.1 };
            mKu.RegisterParameterData(Type + mKu.Name, "Interflow storage coefficient", mKu.Value, 0.01, 0.4);
            Parameters.Add(mKu);
            mKl = new Parameter { Name = "Kl", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.02 };
            mKl.RegisterParameterData(Type + mKl.Name, "Initial upper reservoir water level", mKl.Value, 0, 0.15);
            Parameters.Add(mKl);
            mKperc = new Parameter { Name = "Kperc", Type = CategoryEnum.None, Unit = UnitEnum.PerDay, Value = 0.15 };
            mKperc.RegisterParameterData(Type + mKperc.Name, "Percolation storage coefficient", mKperc.Value, 0, 0.8);
            Parameters.Add(mKperc);
            // Initial values
            mHsnowIni = new Parameter { Name = "HsnowIni", Type = CategoryEnum.SnowDepth, Unit = UnitEnum.Millimeters, Value = 0 };
            mHsnowIni.RegisterParameterData(Type + mHsnowIni.Name, "Initial snow height", mHsnowIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mHsnowIni);
            mWHIni = new Parameter { Name = "WHIni", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0 };
            mWHIni.RegisterParameterData(Type + mWHIni.Name, "Initial relative water content in the snow pack", mWHIni.Value, 0, 1.1);
            InitialStates.Add(mWHIni);
            mHumIni = new Parameter { Name = "HumIni", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 0 };
            mHumIni.RegisterParameterData(Type + mHumIni.Name, "Initial humidity", mHumIni.Value, 0, 0.5);
            InitialStates.Add(mHumIni);
            mSUIni = new Parameter { Name = "SUIni", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 0 };
            mSUIni.RegisterParameterData(Type + mSUIni.Name, "Surface of infiltration", mSUIni.Value, 0, 0.1);
            InitialStates.Add(mSUIni);
            mSLIni = new Parameter { Name = "SLIni", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 0 };
            mSLIni.RegisterParameterData(Type + mSLIni.Name, "Initial lower reservoir water level", mSLIni.Value, 0, 1);
            InitialStates.Add(mSLIni);

            // Results
            mPeq = new Parameter { Name = "Peq", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };
            mHsnow = new Parameter { Name = "Hsnow", Type = CategoryEnum.SnowDepth, Unit = UnitEnum.Millimeters };
            mWH = new Parameter { Name = "WH", Type = CategoryEnum.None, Unit = UnitEnum.None };
            mHum = new Parameter { Name = "Hum", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters };
            mIrecharge = new Parameter { Name = "iRecharge", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };
            mSU = new Parameter { Name = "SU", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters };
            mIPerc = new Parameter { Name = "iPerc", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay };
            mSL = new Parameter { Name = "SL", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters };

            // Storage states (snow, liquid ratio, soil moisture, SU, SL) are marked CannotAverage
            // and linked to their initial-value parameter. Flux results are not.
            Results.Add(new Result(mQtot));
            Results.Add(new Result(mQr));
            Results.Add(new Result(mQu));
            Results.Add(new Result(mQl));
            Results.Add(new Result(mETR));
            Results.Add(new Result(mPeq));
            Results.Add(new Result(mHsnow) { CannotAverage = true, InitializationParameter = mHsnowIni });
            Results.Add(new Result(mWH) { CannotAverage = true, InitializationParameter = mWHIni });
            Results.Add(new Result(mHum) { CannotAverage = true, InitializationParameter = mHumIni });
            Results.Add(new Result(mIrecharge));
            Results.Add(new Result(mSU) { CannotAverage = true, InitializationParameter = mSUIni });
            Results.Add(new Result(mIPerc));
            Results.Add(new Result(mSL) { CannotAverage = true, InitializationParameter = mSLIni });
        }

        #region Properties

        /// <inheritdoc />
        public Parameter Precipitation => mP;

        /// <inheritdoc />
        public Parameter Temperature => mT;

        /// <inheritdoc />
        public Parameter Evapotranspiration => mETP;

        /// <inheritdoc />
        public Parameter Area => mA;

        /// <inheritdoc />
        public Parameter S => mCFmax;

        /// <inheritdoc />
        public Parameter CFR => null;

        /// <inheritdoc />
        public Parameter SInt => null;

        /// <inheritdoc />
        public Parameter SMin => null;

        /// <inheritdoc />
        public Parameter SPh => null;

        /// <inheritdoc />
        public Parameter ThetaCri => mCWH;

        /// <inheritdoc />
        public Parameter bp => null;

        /// <inheritdoc />
        public Parameter Tcp1 => null;

        /// <inheritdoc />
        public Parameter Tcp2 => null;

        /// <inheritdoc />
        public Parameter Tcf => mTTSM;

        /// <inheritdoc />
        public Parameter L => null;

        /// <inheritdoc />
        public Parameter Jo => null;

        /// <inheritdoc />
        public Parameter Kr => null;

        /// <inheritdoc />
        public Parameter Runoff => mQtot;

        /// <inheritdoc />
        public Parameter SWEIni => mHsnowIni;

        /// <inheritdoc />
        public Parameter ThetaIni => mWHIni;

        /// <inheritdoc />
        public Parameter HrIni => null;

        #endregion Properties

        // variables and constants
        private double kpercComput; // Computation step Time step for exchanging between upper and lower tanks, day, [temps] : jour
        /// <summary>
        /// These rates are the day coefficients divided by 86400, so they are per second.
        /// PrepareComputation caps and rescales them.
        /// </summary>
        private double klComput; // Computation step Time step for exchanging between upper and lower tanks, day, [temps] : jour
        private double kuComput; // Computation step Time step for exchanging between upper and lower tanks, day, [temps] : jour
        private double krComput; // Computation step Time step for exchanging between upper and lower tanks, day, [temps] : jour
        private double cfMaxComput; // Computation step melting T° factor, mm/day/°C, [taux] : mm/jour/°C
        private double pComput, etpComput; // Computation step precipitations, mm/s, [vitesse] : mm/s

        private double rainfall; // Water equivalent rainfall, mm, [hauteurd'eau] : mm
        private double snow; // Added water equivalent snow, mm, [hauteurd'eau] : mm
        private double meltingOrFreezing; // Water equivalent of snow melting and of water refreezing [hauteurd'eau] : mm
        /// <summary>
        /// Liquid water held in the snowpack, in mm. It is carried between steps and is the source
        /// of the WH ratio.
        /// </summary>
        private double mWn;

        /// <summary>
        /// Copies of the initial states, taken at the start of each run.
        /// </summary>
        private double mSUM, mSLM, mHsnowM, mHumM;

        /// <inheritdoc />
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);

            // Every run restarts the storages from their initial-value parameters, so a repeated
            // run never carries over the previous run's end state.
            mHsnowM = mHsnowIni.Value;
            mHumM = mHumIni.Value;
            mSUM = mSUIni.Value;
            mSLM = mSLIni.Value;

            mHsnow.Value = mHsnowM;
            mWH.Value = mWHIni.Value;
            mHum.Value = mHumM;
            mSU.Value = mSUM;
            mSL.Value = mSLM;

            // Day-based melt factor to per second: 5 mm/°C/day gives about 5.8e-5 mm/°C/s.
            cfMaxComput = mCFmax.Value / 86400;

            // Capping each rate at 1/dt keeps rate × dt ≤ 1, so one step can't drain more than the
            // whole store. With dt = 86400 s, Kr = 0.3 stays 0.3/86400, while Kr = 2 would be
            // clipped to 1/86400.
            krComput = Math.Min(1 / dt, mKr.Value / 86400);
            kuComput = Math.Min(1 / dt, mKu.Value / 86400);
            klComput = Math.Min(1 / dt, mKl.Value / 86400);
            // Kl alone drains SL, so its single cap is enough. Kr, Ku and Kperc all draw on SU, so
            // their sums are bounded below as well.
            kpercComput = Math.Min(1 / dt, mKperc.Value / 86400);

            // When a pair of SU outflow rates sums above 1/dt, both are divided by (sum × dt).
            // Their sum then equals 1/dt exactly and their ratio is kept.
            if (krComput + kuComput > 1 / dt)
            {
                double temp = (krComput + kuComput) * dt;
                krComput /= temp;
                kuComput /= temp;
            }
            // Example with dt = 86400: Kr 0.5 and Kperc 0.8 per day sum to 1.3 and become about
            // 0.385 and 0.615 per day.
            if (krComput + kpercComput > 1 / dt)
            {
                double temp = (krComput + kpercComput) * dt;
                krComput /= temp;
                kpercComput /= temp;
            }
            if (kuComput + kpercComput > 1 / dt)
            {
                double temp = (kuComput + kpercComput) * dt;
                kuComput /= temp;
                kpercComput /= temp;
            }
            // The pairwise passes can still leave all three together above 1/dt, and each pass
            // changes rates an earlier one accepted. This last pass bounds the total outflow from
            // SU.
            if (krComput + kuComput + kpercComput > 1 / dt)
            {
                double temp = (krComput + kuComput + kpercComput) * dt;
                krComput /= temp;
                kuComput /= temp;
                kpercComput /= temp;
            }

            // Negative initial snow is floored here before it is used to derive the liquid water.
            if (mHsnow.Value < 0) { mHsnow.Value = 0; } // m

            // Liquid water in mm = WH × Hsnow(m) × 1000. For example, WH 0.1 over 0.2 m of snow
            // gives 20 mm.
            mWn = mWH.Value * mHsnow.Value * 1000; // mm
            if (mWn < 0) { mWn = 0; }
        }

        /// <inheritdoc />
        internal override void ComputeOutput()
        {
            // Scaled by 1000 into the mm-based units the snow and soil balances use.
            pComput = mP.Value * 1000; // mm
            etpComput = mETP.Value * 1000; // mm

            // Proportion de neige et pluie
            double ratiop;
            // The rain fraction ramps linearly across TT ± TTint/2. With TT = 2 and TTint = 2 it
            // is all snow at or below 1 °C, all rain at or above 3 °C, and half at 2 °C. With
            // TTint = 0 the first two tests cover every temperature, so the division is never
            // reached.
            if (mT.Value <= mTT.Value - mTTint.Value / 2)
            {
                ratiop = 0;
            }
            else if (mT.Value >= mTT.Value + mTTint.Value / 2)
            {
                ratiop = 1;
            }
            else
            {
                ratiop = (mT.Value - (mTT.Value - mTTint.Value / 2)) / mTTint.Value;
            }

            // Calcul de l'equivalent en eau des précipitations
            rainfall = ratiop * pComput;
            snow = (1 - ratiop) * pComput;

            // Calcul de la fonte et du regel
            if (mHsnow.Value > 0 & mT.Value > mTTSM.Value)
            {
                // A positive value melts snow into liquid water. A negative value refreezes liquid
                // water, scaled by CFR, and happens only while both snow and liquid water exist.
                // At exactly TTSM the flux is zero.
                meltingOrFreezing = cfMaxComput * (mT.Value - mTTSM.Value);
            }
            else if (mHsnow.Value > 0 & mT.Value < mTTSM.Value & mWn > 0)
            {
                meltingOrFreezing = mCFR.Value * cfMaxComput * (mT.Value - mTTSM.Value);
            }
            else
            {
                meltingOrFreezing = 0;
            }

            // Controle que le regel et la fonte ne mettent pas les eaux de neige à mal
            if (meltingOrFreezing > (snow + mHsnow.Value * 1000 / Dt))
            {
                // Melt in one step can't exceed the snow arriving this step plus the stored snow,
                // expressed as mm per second (Hsnow m × 1000 / Dt).
                meltingOrFreezing = snow + mHsnow.Value * 1000 / Dt;
            }

            if (meltingOrFreezing < -mWn / Dt)
            {
                // Refreezing can't take more than the liquid water present, mWn / Dt per second.
                meltingOrFreezing = -mWn / Dt;
            }

            // Calcul des stocks instantanés ut+Dt
            double lHsnow = mHsnow.Value * 1000 + Dt * (snow - meltingOrFreezing);
            // These are provisional end-of-step values. The stored states change only in
            // AdvanceTime, so ComputeOutput leaves them untouched.
            if (lHsnow < 0) { lHsnow = 0; }
            double lWn = mWn + Dt * (rainfall + meltingOrFreezing);

            //  Calcul des pluies efficaces
            if (lHsnow > 0)
            {
                // Liquid water beyond CWH × snow height drains as effective precipitation. For
                // example, 30 mm of liquid in 200 mm of snow with CWH 0.1 releases 10 mm over the
                // step. Dividing by 1000 returns to the m-based soil units.
                double WH = lWn / lHsnow;

                if (WH > mCWH.Value)
                {
                    mPeq.Value = (WH - mCWH.Value) * lHsnow / Dt / 1000;
                }
                else
                {
                    mPeq.Value = 0;
                }
            }
            else
            {
                // With no snow left, all the liquid water leaves in this step.
                mPeq.Value = lWn / Dt / 1000;
            }

            // Recharge
            mIrecharge.Value = (Math.Pow(mHum.Value * 1000 / mFC.Value, mBeta.Value) * (mPeq.Value * 1000)) / 1000;

            // Calcul de l'evapotranspiration
            if (mHum.Value * 1000 < mPWP.Value) { mETR.Value = etpComput * (mHum.Value * 1000 / mPWP.Value) / 1000; } else { mETR.Value = (etpComput) / 1000; }

            // Calcul des différents débits
            if (mSU.Value * 1000 > mSUmax.Value) {
                // Near-surface flow drains only the part of SU above SUmax. Interflow and
                // percolation drain all of SU.
                Qrun = krComput * (mSU.Value * 1000 - mSUmax.Value);
            }
            else
            {
                Qrun = 0;
            }

            Quun = kuComput * mSU.Value * 1000;
            // Percolation stays in the m-based unit of SU, unlike the mm discharges beside it.
            // AdvanceTime scales it back by 1000.
            mIPerc.Value = kpercComput * mSU.Value;
            Qlun = klComput * mSL.Value * 1000;
            Qtotun = Qrun + Quun + Qlun;

            // Debit en m3/s
            mQtot.Value = Qtotun * (mA.Value) / 1000;
            // Flow in mm/s per unit area × A (m²) / 1000 gives m³/s. For example, 1 mm/day over
            // the default 1e6 m² is about 0.0116 m³/s.
            mQr.Value = Qrun * (mA.Value) / 1000;
            mQu.Value = Quun * (mA.Value) / 1000;
            mQl.Value = Qlun * (mA.Value) / 1000;

            base.ComputeOutput();
        }

        /// <inheritdoc />
        internal override void AdvanceTime()
        {
            // Calcul des stocks finaux
            mHsnow.Value = mHsnow.Value + Dt * (snow - meltingOrFreezing) / 1000;

            // This step relies on the snow, rain, melt and discharge values from the preceding
            // ComputeOutput, so it must run after it within the same step.
            if (mHsnow.Value < 0) { mHsnow.Value = 0; }  // m

            mWn = mWn + Dt * (rainfall + meltingOrFreezing); // mm

            if (mHsnow.Value > 0)
            {
                mWH.Value = mWn / (mHsnow.Value * 1000);

                // Liquid water above CWH × snow height already left as Peq in ComputeOutput, so it
                // is trimmed here to match.
                if (mWH.Value > mCWH.Value) { mWn = mCWH.Value * mHsnow.Value * 1000; }
            }
            else
            {
                // With no snow, all liquid water was released as Peq.
                mWn = 0;
            }

            // WH is recomputed after the trim, so it never exceeds CWH while snow remains.
            if (mHsnow.Value > 0)
            {
                mWH.Value = mWn / (mHsnow.Value * 1000);
            }
            else
            {
                mWH.Value = 0;
            }

            // Soil moisture gains Peq and loses the recharge share (Hum/FC)^Beta of it plus actual
            // evapotranspiration. For example, Hum 125 mm, FC 250 and Beta 2.5 pass about 18% of
            // Peq on.
            mHum.Value = Math.Max(0, mHum.Value + (mPeq.Value - mIrecharge.Value - mETR.Value) * Dt); // m

            // SU gains recharge and loses Qr, Qu and percolation. SL gains percolation and loses
            // base flow. Each balance is done in mm, floored at zero, then returned to m.
            mSU.Value = Math.Max(0, mSU.Value * 1000 + (mIrecharge.Value * 1000 - Qrun - Quun - mIPerc.Value * 1000) * Dt) / 1000; // m
            mSL.Value = Math.Max(0, mSL.Value * 1000 + (mIPerc.Value * 1000 - Qlun) * Dt) / 1000; // m 

            base.AdvanceTime();
        }

        #region File

        /// <summary>
        /// Read a .rsml flow file into an instance of a HBV.
        /// </summary>
        /// <param name="sr">StreamReader to read.</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(System.IO.StreamReader sr)
        {
            // Skips the version line that Write emits after the type name. The version is not
            // checked.
            sr.ReadLine(); // Exclude version
            base.Read(sr);
        }

        /// <summary>
        /// Write a .rsml flow file into an instance of a HBV.
        /// </summary>
        /// <param name="sw">StreamWriter to write.</param>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(System.IO.StreamWriter sw)
        {
            // Read expects this order: type name, version, then the base data.
            sw.WriteLine("HBV");
            sw.WriteLine("4.001"); // Version Number
            base.Write(sw);
        }

        #endregion File
    }
}
