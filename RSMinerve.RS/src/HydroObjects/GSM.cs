/*
 * Simulates snow and glacier runoff for one area from precipitation and temperature. Precipitation
 * is split into rain and snow by temperature. A degree-day snowpack holds solid snow and liquid
 * water, melting or refreezing as temperature allows. Glacier melt starts only once the area is
 * free of snow. Snow and glacier water each pass through a linear reservoir, and the two outflows
 * add up to the total discharge. PrepareComputation turns per-day coefficients into per-second
 * ones and loads the initial states. In each step ComputeOutput computes the fluxes into shared
 * fields and publishes Qtot, and AdvanceTime then uses those same fields to update the states and
 * the clock, so the two must run in that order.
 */
using System;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects {
    /// <summary>
    /// Besides its outputs, the model holds internal state: mHsnow is solid snow height and mWn is
    /// liquid water stored in the pack. The *Compute fields hold coefficients converted to metres
    /// per degree per second, set once per run.
    /// </summary>
    public class GSM : HydroObject, IHydrologicalModel, IHydroObjectWithInitialTime, IResetOutputs {
        private readonly Parameter mP;
        private readonly Parameter mT;


        private readonly Parameter mTcp1;
        private readonly Parameter mTcp2;
        private readonly Parameter mTcf;
        private readonly Parameter mThetaCri;
        private readonly Parameter mBp;
        private readonly Parameter mS;
        private readonly Parameter mCFR;
        private readonly Parameter mSInt;
        private readonly Parameter mSMin;

        private readonly Parameter mA;
        private readonly Parameter mG;
        private readonly Parameter mGInt;
        private readonly Parameter mGMin;
        private readonly Parameter mSph;
        private readonly Parameter mTcg;

        private readonly Parameter mKgl;
        private readonly Parameter mKsn;

        /// <summary>
        /// gCompute, gIntCompute and gMinCompute are the glacier counterparts of the snow
        /// coefficients, converted in PrepareComputation. gCurrentValueCompute is the seasonally
        /// varied glacier coefficient for the current step.
        /// </summary>
        private double gCompute;
        private double gIntCompute;

        private double gMinCompute;

        private double gCurrentValueCompute;

        #region Initial States
        /// <summary>
        /// SWE is the snow water equivalent: solid snow plus liquid water. ThetaIni is the ratio of
        /// liquid to solid, so the initial solid height is SWE/(1+Theta).
        /// </summary>
        private readonly Parameter mSWEIni;
        private readonly Parameter mThetaIni;
        private readonly Parameter mQsnowIni;
        private readonly Parameter mQglacierIni;
        private readonly Parameter mHglacierIni;       
        private double mHsnow;
        private double mWn;
        #endregion
        #region Outputs
        private readonly Parameter mQglacier;
        private readonly Parameter mQsnow;
        private readonly Parameter mQ;
        /// <summary>
        /// mAlphaSnow and mAlphaIce are per-step decay factors exp(-Dt·k) of the two linear
        /// reservoirs. kglComput and ksnComput are the matching release rates in 1/s.
        /// </summary>
        private double mAlphaSnow;

        private double mAlphaIce;
        private double kglComput;

        private double ksnComput;
        private readonly Parameter mSWE;
        private readonly Parameter mTheta;
        private readonly Parameter mSSeries;
        private readonly Parameter mPeq;
        private readonly Parameter mHglacier;
        private readonly Parameter mGSeries;

        #endregion Outputs
        /// <summary>
        /// glacierMelt is computed in ComputeOutput and read by AdvanceTime for the glacier
        /// reservoir inflow and the glacier height loss.
        /// </summary>
        private double glacierMelt;
        private double bpCompute;
        private double sCompute;
        private double cfrCompute;
        private double sIntCompute;
        private double sMinCompute;
        private double sCurrentValueCompute;

        /// <summary>
        /// Declares the two upstream inputs (P, T) and four downstream outputs, then the
        /// calibration parameters and initial states. Each parameter is registered under a key made
        /// of the object type and the parameter name.
        /// </summary>
        public GSM() : base(ObjectsType.GSM) {
            IsConvertible = true;
            #region Inputs
            mP = new Parameter {
                Name = "P",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MillimetersPerDay,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mP);
            mT = new Parameter {
                Name = "T",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mT);


            #endregion Inputs
            #region Outputs
            mQ = new Parameter {
                Name = "Qtot",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQ);
            mQsnow = new Parameter {
                Name = "Qsnow",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQsnow);
            mQglacier = new Parameter {
                Name = "Qglacier",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQglacier);
            mSWE = new Parameter {
                Name = "SWE",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mSWE);
            #endregion Outputs
            #region Parameters
            mA = new Parameter {
                Name = "A",
                Type = CategoryEnum.Surface,
                Unit = UnitEnum.SquaredKilometers,
                Value = 1e6
            };
            mA.RegisterParameterData(this.Type + mA.Name,
                "Surface of infiltration",
                mA.Value,
                0,
                double.PositiveInfinity);
            Parameters.Add(mA);

            mS = new Parameter {
                Name = "S",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5
            };
            mS.RegisterParameterData(this.Type + mS.Name,
                "Reference degree-day snowmelt coefficient",
                mS.Value,
                0.5,
                20);
            Parameters.Add(mS);

            mCFR = new Parameter {
                Name = "CFR",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1
            };
            mCFR.RegisterParameterData(this.Type + mCFR.Name,
                "Refreezing factor (applied to S)",
                mCFR.Value,
                0,
                1);
            Parameters.Add(mCFR);

            mSInt = new Parameter {
                Name = "SInt",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mSInt.RegisterParameterData(this.Type + mSInt.Name,
                "Degree-day snowmelt interval",
                mSInt.Value,
                0,
                4);
            Parameters.Add(mSInt);

            mSMin = new Parameter {
                Name = "SMin",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mSMin.RegisterParameterData(this.Type + mSMin.Name,
                "Minimal degree-day snowmelt coefficient",
                mSMin.Value,
                0,
                1);
            Parameters.Add(mSMin);

            mSph = new Parameter {
                Name = "Sph",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Days,
                Value = 80
            };
            mSph.RegisterParameterData(Type + mSph.Name,
                "Phase shift of the sinusoidal function",
                mSph.Value,
                1,
                365);
            Parameters.Add(mSph);

            mThetaCri = new Parameter {
                Name = "ThetaCri",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0.1
            };
            mThetaCri.RegisterParameterData(this.Type + mThetaCri.Name,
                "Critical relative water content of the snow pack",
                mThetaCri.Value,
                0,
                1);
            Parameters.Add(mThetaCri);

            mBp = new Parameter {
                Name = "bp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.DaysPerMillimeter,
                Value = 0.0125
            };
            mBp.RegisterParameterData(this.Type + mBp.Name,
                "Melt coefficient due to liquid precipitation",
                mBp.Value,
               double.NegativeInfinity,
                double.PositiveInfinity);
            Parameters.Add(mBp);

            mTcp1 = new Parameter {
                Name = "Tcp1",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };
            mTcp1.RegisterParameterData(this.Type + mTcp1.Name,
                "Minimum critical temperature for liquid precipitation",
                mTcp1.Value,
                -1,
                1);
            Parameters.Add(mTcp1);

            mTcp2 = new Parameter {
                Name = "Tcp2",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 4
            };
            mTcp2.RegisterParameterData(this.Type + mTcp2.Name,
                "Maximum critical temperature for solid precipitation",
                mTcp2.Value,
                3,
                5);
            Parameters.Add(mTcp2);

            mTcf = new Parameter {
                Name = "Tcf",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };
            mTcf.RegisterParameterData(this.Type + mTcf.Name,
                "Critical snowmelt temperature",
                mTcf.Value,
                -1,
                1);
            Parameters.Add(mTcf);

            mG = new Parameter {
                Name = "G",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5
            };
            mG.RegisterParameterData(this.Type + mG.Name,
                "Reference degree-day glacier melt coefficient ",
                mG.Value,
                0.5,
                20);
            Parameters.Add(mG);

            mGInt = new Parameter {
                Name = "GInt",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mGInt.RegisterParameterData(this.Type + mGInt.Name,
                "Degree-day glacier melt interval",
                mGInt.Value,
                0,
                4);
            Parameters.Add(mGInt);


            mGMin = new Parameter {
                Name = "GMin",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mGMin.RegisterParameterData(this.Type + mGMin.Name,
                "Minimal degree-day glacier melt coefficient",
                mGMin.Value,
                0,
                1);
            Parameters.Add(mGMin);

            mTcg = new Parameter {
                Name = "Tcg",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };
            mTcg.RegisterParameterData(this.Type + mTcg.Name,
                "Critical glacier melt temperature",
                mTcg.Value,
                -1,
                1);
            Parameters.Add(mTcg);

            mKgl = new Parameter {
                Name = "Kgl",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.5
            };
            mKgl.RegisterParameterData(this.Type + mKgl.Name,
                "Release coefficient of glacier melt reservoir",
                mKgl.Value,
                0.1,
                5);
            Parameters.Add(mKgl);

            mKsn = new Parameter {
                Name = "Ksn",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.5
            };
            mKsn.RegisterParameterData(this.Type + mKsn.Name,
                "Release coefficient of snowmelt reservoir",
                mKsn.Value,
                0.1,
                5);
            Parameters.Add(mKsn);
            #endregion Parameters
            #region Initial States Parameters
            mSWEIni = new Parameter {
               Name = "SWEIni",
               Type = CategoryEnum.Height,
               Unit = UnitEnum.Millimeters
            };
            mSWEIni.RegisterParameterData(Type+mSWEIni.Name,
               "Initial snow water equivalente height",
               mSWEIni.Value,
               0,
               Double.PositiveInfinity
               );
           InitialStates.Add(mSWEIni);
            mThetaIni = new Parameter {
               Name = "ThetaIni",
               Type = CategoryEnum.None,
               Unit = UnitEnum.None
            };
            mThetaIni.RegisterParameterData(Type+mThetaIni.Name,
               "Initial relative water content in the snow pack",
               mThetaIni.Value,
               Double.NegativeInfinity,
               Double.PositiveInfinity
               );
           InitialStates.Add(mThetaIni);
            mQsnowIni = new Parameter
            {
               Name = "QsnowIni",
               Type = CategoryEnum.Flow,
               Unit = UnitEnum.CubicMetersPerSecond
            };
            mQsnowIni.RegisterParameterData(Type+mQsnowIni.Name,
               "Initial outflow of linear snow reservoir",
               mQsnowIni.Value,
               Double.NegativeInfinity,
               Double.PositiveInfinity
               );
           InitialStates.Add(mQsnowIni);
            mQglacierIni = new Parameter {
               Name = "QglacierIni",
               Type = CategoryEnum.Flow,
               Unit = UnitEnum.CubicMetersPerSecond
            };
            mQglacierIni.RegisterParameterData(Type+mQglacierIni.Name,
               "Initial outflow of linear glacier reservoir",
               mQglacierIni.Value,
               Double.NegativeInfinity,
               Double.PositiveInfinity
               );
           InitialStates.Add(mQglacierIni);
            mHglacierIni = new Parameter {
               Name = "HglacierIni",
               Type = CategoryEnum.Height,
               Unit = UnitEnum.Millimeters
            };
            mHglacierIni.RegisterParameterData(Type+mHglacierIni.Name,
               "Initial height of glacier",
               mHglacierIni.Value,
               Double.NegativeInfinity,
               Double.PositiveInfinity
               );
           InitialStates.Add(mHglacierIni);

            #endregion Initial States Parameters
            #region Internal Parameters
            // These series are not added to Outputs; they are only reported through the Results
            // list built below.
            mPeq = new Parameter {
               Name = "Peq",
               Type = CategoryEnum.Precipitation,
               Unit = UnitEnum.MillimetersPerDay
            };
            
            mSSeries = new Parameter {
               Name = "SSeries",
               Type = CategoryEnum.None,
               Unit = UnitEnum.MillimetersPerDegreePerDay
            };

            mTheta = new Parameter {
               Name = "Theta",
               Type = CategoryEnum.None,
               Unit = UnitEnum.None
            };

            mHglacier = new Parameter {
               Name = "Hglacier",
               Type = CategoryEnum.Height,
               Unit = UnitEnum.Millimeters
            };
            mGSeries = new Parameter {
               Name = "GSeries",
               Type = CategoryEnum.None,
               Unit = UnitEnum.MillimetersPerDegreePerDay
            };
            #endregion
            #region Results Parameters
            // State quantities (SWE, Theta, Hglacier) are flagged CannotAverage, while flows and
            // coefficient series are not. Each reservoir or state result is linked to the
            // initial-state parameter it starts from.
            Results.Add(new Result(mQ));
            Results.Add(new Result(mQsnow) { InitializationParameter = mQsnowIni });
            Results.Add(new Result(mQglacier) { InitializationParameter = mQglacierIni });
            Results.Add(new Result(mPeq));
            Results.Add(new Result(mSWE) { CannotAverage = true, InitializationParameter = mSWEIni });
            Results.Add(new Result(mTheta) { CannotAverage = true, InitializationParameter = mThetaIni });
            Results.Add(new Result(mSSeries));
            Results.Add(new Result(mHglacier) { CannotAverage = true, InitializationParameter = mHglacierIni });
            Results.Add(new Result(mGSeries));
            #endregion

        }


        #region Public Properties

        #region Inputs

        public Parameter Precipitation {
            get { return mP; }
        }

        public Parameter Temperature {
            get { return mT; }
        }

        public Parameter Evapotranspiration {
            get { return null; }
        }

        #endregion Inputs
        #region Parameters

        public Parameter Area {
            get { return mA; }
        }

        public Parameter S {
            get { return mS; }
        }

        public Parameter CFR {
            get { return null; }
        }

        public Parameter SInt {
            get { return mSInt; }
        }

        public Parameter SMin {
            get { return mSMin; }
        }

        public Parameter SPh {
            get { return mSph; }
        }

        public Parameter ThetaCri {
            get { return mThetaCri; }
        }

        public Parameter bp {
            get { return mBp; }
        }

        public Parameter Tcp1 {
            get { return mTcp1; }
        }

        public Parameter Tcp2 {
            get { return mTcp2; }
        }

        public Parameter Tcf {
            get { return mTcf; }
        }

        public Parameter L {
            get { return null; }
        }

        public Parameter Jo {
            get { return null; }
        }

        public Parameter Kr {
            get { return null; }
        }
        #endregion Parameters
        #region Outputs

        public Parameter Runoff {
            get { return mQ; }
        }
        #endregion Outputs

        #region Initial States

        public Parameter SWEIni {
            get { return mSWEIni; }
        }

        public Parameter ThetaIni {
            get { return mThetaIni; }
        }

        public Parameter HrIni { get { return null; } }
        #endregion Initial States
        #endregion Public Properties
        /// <summary>
        /// Per-step rain, snow and melt (negative means refreezing) rates, written by ComputeOutput
        /// and consumed by AdvanceTime in the same step.
        /// </summary>
        private double rainfall;
        private double snow;
        private double meltingOrFreezing;

        /// <summary>
        /// time starts at initialTime in PrepareComputation and is moved forward by Dt in each
        /// AdvanceTime; dayOfYear drives the seasonal sinusoid of both melt coefficients.
        /// </summary>
        private DateTime time;
        private double dayOfYear;
        private DateTime initialTime;
        #region public methods

        /// <summary>
        /// Sets the date each run starts from. PrepareComputation resets the clock to this date, so
        /// it must be set before that call to take effect.
        /// </summary>
        public void SetInitialTime(DateTime dateTime) {
            initialTime = dateTime;
            time = initialTime;
        }
        /// <summary>
        /// Restores snowpack and glacier states from the initial-state parameters, copying them
        /// without the zero floor that PrepareComputation applies. It splits SWE into solid and
        /// liquid parts the same way PrepareComputation does.
        /// </summary>
        public void ResetOutputs() {
                mSWE.Value = mSWEIni.Value;
                mTheta.Value = mThetaIni.Value;
                mHglacier.Value = mHglacierIni.Value;
                mHsnow = mSWE.Value / (1 + mTheta.Value);
                mWn = mHsnow * mTheta.Value;
        }
        #endregion

        #region Internal Methods
        internal override void PrepareComputation(double dt, double dtSave, int dtCount) {
            base.PrepareComputation(dt, dtSave, dtCount);
            //Initial Conditions
            time = initialTime;


            dayOfYear = RSApplication.GetDayOfRegularYear(time);

            // Negative initial SWE and Theta are floored at zero. Glacier height is copied as is,
            // because its range allows any value.
            mSWE.Value = Math.Max(mSWEIni.Value, 0);
            mTheta.Value = Math.Max(mThetaIni.Value, 0);
            mHglacier.Value = mHglacierIni.Value;
            // Since SWE = H + W and W = Theta·H, H = SWE/(1+Theta). For example, SWE 110 mm with
            // Theta 0.1 gives H = 100 and W = 10.
            mHsnow = mSWE.Value / (1 + mTheta.Value);
            mWn = mHsnow * mTheta.Value;

            // Dividing by 1000 and 86400 turns mm/°C/day into m/°C/s; S = 5 becomes about 5.79e-8.
            sCompute = (mS.Value / 1000 / 86400);
            cfrCompute = mCFR.Value;
            sIntCompute = (mSInt.Value / 1000 / 86400);
            sMinCompute = (mSMin.Value / 1000 / 86400);


            // Turns days per millimetre into seconds per metre, the inverse of the unit conversion
            // applied to S.
            bpCompute = mBp.Value * 86400 * 1000;

            mQsnow.Value = Math.Max(mQsnowIni.Value, 0);
            mQglacier.Value = Math.Max(mQglacierIni.Value, 0);
            gCompute = (mG.Value / 1000 / 86400);
            gIntCompute = (mGInt.Value / 1000 / 86400);
            gMinCompute = (mGMin.Value / 1000 / 86400);
            // The release rate is capped at 1/dt, so k·dt never exceeds one. With Kgl = 0.5/day, k
            // is about 5.79e-6 per second; at Dt = 3600 s, alpha = exp(-0.0208), which is about
            // 0.979, so each step keeps about 98% of the previous outflow.
            kglComput = Math.Min(1 / dt, mKgl.Value / 86400);

            ksnComput = Math.Min(1 / dt, mKsn.Value / 86400);
            mAlphaIce = Math.Exp(-Dt * kglComput);
            mAlphaSnow = Math.Exp(-Dt * ksnComput);
        }

        /// <summary>
        /// Works out this step's fluxes from the states at the start of the step, then publishes
        /// Qtot from the reservoir flows as they stood before AdvanceTime updates them.
        /// </summary>
        internal override void ComputeOutput() {

            //compute S  and G degree index


            sCurrentValueCompute = sCompute + 0.5 * sIntCompute * Math.Sin((2 * Math.PI * (dayOfYear - mSph.Value)) / 365);


            // The sinusoid swings between S - SInt/2 and S + SInt/2. With S = 5, SInt = 4, Sph =
            // 80 and day 171, the sine is about 1, giving about 7 mm/°C/day, which is then floored
            // at SMin and at zero.
            if (sCurrentValueCompute < sMinCompute) {
                sCurrentValueCompute = sMinCompute;
            }

            if (sCurrentValueCompute < 0) {
                sCurrentValueCompute = 0;
            }
            // Stored back in mm/°C/day for reporting.
            mSSeries.Value = sCurrentValueCompute * 1000 * 86400;

            //          GSM principal Algorithm


            //rain/snow partitioning
            double fRain;
            // The rain fraction is linear between Tcp1 and Tcp2. For example, with Tcp1 = 0, Tcp2
            // = 4 and T = 1, fRain = 0.25, so P = 10 gives 2.5 of rain and 7.5 of snow.
            if (mT.Value <= mTcp1.Value) {
                fRain = 0;
            } else if (mT.Value >= mTcp2.Value) {
                fRain = 1;
            } else {
                fRain = ((mT.Value - mTcp1.Value) / (mTcp2.Value - mTcp1.Value));
            }

            rainfall = fRain * mP.Value;
            snow = (1 - fRain) * mP.Value;

            //Melting potential computing
            double melting;
            // Above Tcf, the melt rate grows with rainfall through bp. Below Tcf, when liquid
            // water is present, the value turns negative (refreezing), scaled by CFR. At exactly
            // Tcf, or with no snow, nothing happens.
            if (mHsnow > 0 & mT.Value > mTcf.Value) {
                melting = sCurrentValueCompute * (1 + bpCompute * rainfall) *
                          (mT.Value - mTcf.Value);
            } else if (mHsnow > 0 & mT.Value < mTcf.Value & mWn > 0) {
                melting = cfrCompute * sCurrentValueCompute * (mT.Value - mTcf.Value);
            } else {
                melting = 0;
            }

            // Melt cannot exceed this step's snowfall plus the existing snow, so the solid height
            // cannot drop below zero.
            if (melting > snow + mHsnow / Dt) {
                melting = snow + mHsnow / Dt;
            }

            // Refreezing cannot exceed the liquid water stored in the pack.
            if (melting < -mWn / Dt) {
                melting = -mWn / Dt;
            }
            meltingOrFreezing = melting;
            // dischargfe formation

            double hEnd = mHsnow + Dt * (snow - meltingOrFreezing);
            if (hEnd < 0) hEnd = 0;
            double wEnd = mWn + Dt * (rainfall + meltingOrFreezing);


            if (hEnd > 0) {
                double thetaend = wEnd / hEnd;

                if (thetaend > mThetaCri.Value) {
                    // For example, hEnd = 100 and wEnd = 15 with ThetaCri = 0.1 gives thetaend =
                    // 0.15, so Peq = 5/Dt. AdvanceTime then trims the liquid water from 15 to 10,
                    // removing the same 5.
                    mPeq.Value = ((thetaend - mThetaCri.Value) * hEnd) / Dt;
                } else {
                    mPeq.Value = 0;
                }
            } else {
                // With no snow left, all liquid water drains in this step; AdvanceTime matches
                // this by setting mWn to zero.
                mPeq.Value = wEnd / Dt;
            }


            // Uses the same seasonal phase Sph as the snow coefficient, with the glacier's own
            // reference value, interval and minimum.
            gCurrentValueCompute = gCompute + 0.5 * gIntCompute * Math.Sin((2 * Math.PI * (dayOfYear - mSph.Value)) / 365);

            if (gCurrentValueCompute < gMinCompute) {
                gCurrentValueCompute = gMinCompute;
            }

            if (gCurrentValueCompute < 0) {
                gCurrentValueCompute = 0;
            }
            mGSeries.Value = gCurrentValueCompute * 1000 * 86400;

            //         Glacier contribution algorithm
            if (mHsnow < 0) { mHsnow = 0; }

            // Glacier melt happens only when no snow covers the area, judged from the snow height
            // at the start of the step.
            if (mHsnow <= 0 & mT.Value > mTcg.Value) {
                glacierMelt = gCurrentValueCompute * (mT.Value - mTcg.Value);
            } else {
                glacierMelt = 0;
            }

            // Qtot is the sum of the two reservoir flows from the end of the previous step (or
            // from their initial values on the first step).
            mQ.Value = mQglacier.Value + mQsnow.Value;
            base.ComputeOutput();
        }

        /// <summary>
        /// Moves the model forward by one step using the fluxes stored by ComputeOutput. The
        /// snowpack gets an explicit Euler update, the reservoirs an exact exponential one.
        /// </summary>
        internal override void AdvanceTime() {
            //          Internal state computing and exchange for next step

                //          melting and liquid water content part (One step Euler)

                mHsnow += Dt * (snow - meltingOrFreezing);

                if (mHsnow < 0) {
                    mHsnow = 0;
                }

                // Liquid water above ThetaCri·H is removed here, which is the amount ComputeOutput
                // sent out as Peq.
                mWn += Dt * (rainfall + meltingOrFreezing);
                if (mHsnow > 0) {
                    mTheta.Value = mWn / mHsnow;
                    if (mTheta.Value > mThetaCri.Value) {
                        mWn = mThetaCri.Value * mHsnow;
                    }
                } else {
                    mWn = 0;
                }

                // Theta is recomputed after the trim, so it never exceeds ThetaCri while snow
                // remains.
                if (mHsnow > 0) {
                    mTheta.Value = mWn / mHsnow;
                } else {
                    mTheta.Value = 0;
                }

                mSWE.Value = mHsnow + mWn;

                if (mSWE.Value < 0) {
                    mSWE.Value = 0;
                }

                // Each reservoir relaxes towards its inflow (a depth rate times A): Q_new =
                // alpha·Q + (1-alpha)·inflow·A. With a steady inflow, Q approaches inflow·A.
                mQglacier.Value = mAlphaIce * mQglacier.Value + (1 - mAlphaIce) * glacierMelt * mA.Value;
                mQsnow.Value = mAlphaSnow * mQsnow.Value + (1 - mAlphaSnow) * mPeq.Value * mA.Value;

   
                // Glacier height drops by this step's melt depth, and no lower bound is applied
                // here.
                mHglacier.Value -= glacierMelt * Dt;
                time = time.AddSeconds(Dt);
                // The day of year is recomputed from the advanced clock, so the next ComputeOutput
                // uses the new season.
                dayOfYear = RSApplication.GetDayOfRegularYear(time);
            
            base.AdvanceTime();
        }

        #region Read/Write
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr) {
            {
                // Discards the leading line before the base object reads its data.
                sr.ReadLine();
                base.Read(sr);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw) {
            // Writes a type tag and a format number line ahead of the base object's data.
            sw.WriteLine("GSM");
            sw.WriteLine("4.001");

            base.Write(sw);
        }     
        #endregion
        #endregion Internal Methods
    }
}
