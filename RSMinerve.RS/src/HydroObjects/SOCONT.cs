/*
 * Simulates the water balance of one surface in fixed steps of Dt seconds, with a snowpack, a soil
 * infiltration reservoir and surface runoff, and reports the outlet discharge in m³/s. The
 * constructor registers inputs, outputs, user parameters, initial states and result series.
 * PrepareComputation converts the user coefficients to metres and seconds and loads the initial
 * states. ComputeOutput then derives each flux from the current states and stores it in fields
 * (rainfall, snow, meltingOrFreezing, mIInf, mETR, mQGR3, mINet). AdvanceTime integrates the
 * states from those stored fluxes, so each step must call ComputeOutput before AdvanceTime.
 * SetInitialTime has to come before PrepareComputation, because that method copies initialTime
 * into the running clock.
 */
using System;

using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class SOCONT : HydroObject, IHydrologicalModel, IHydroObjectWithInitialTime, IResetOutputs
    {
        /// <summary>
        /// Exponent of the Strickler flow law. It is applied to the runoff depth Hr both for Qr in
        /// ComputeOutput and for the outflow term of the Hr update in AdvanceTime.
        /// </summary>
        private const double fiveThird = 5.0 / 3.0;

        public SOCONT() : base(ObjectsType.SOCONT)
        {
            
            IsConvertible = true;

            // initialization of parameters
            //input

            mP = new Parameter()
            {
                Name = "P",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Upstream
            };

            Inputs.Add(mP);

            mT = new Parameter()
            {
                Name = "T",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Position = ParameterPosition.Upstream
            };

            Inputs.Add(mT);

            // ETP may stay unconnected. PrepareComputation records whether it is connected in
            // etpAvailable, and ComputeOutput uses zero evapotranspiration when it is not.
            mETP = new Parameter()
            {
                Name = "ETP",
                Type = CategoryEnum.ETP,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Upstream,
                ValueNotRequired = true
            };

            Inputs.Add(mETP);

            //outputs

            mQtot = new Parameter()
            {
                Name = "Qtot",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };

            Outputs.Add(mQtot);

            mQGR3 = new Parameter()
            {
                Name = "QGR3",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };

            Outputs.Add(mQGR3);

            mQr = new Parameter()
            {
                Name = "Qr",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };

            Outputs.Add(mQr);

            mSWE = new Parameter()
            {
                Name = "SWE",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.Downstream
            };

            Outputs.Add(mSWE);

            mETR = new Parameter()
            {
                Name = "ETR",
                Type = CategoryEnum.ETP,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.EveryWhere
            };

            Outputs.Add(mETR);

            mA = new Parameter()
            {
                Name = "A",
                Type = CategoryEnum.Surface,
                Unit = UnitEnum.SquaredMeters,
                Value = 1e6
            };

            // Every registered parameter is keyed by the model type followed by its own name, and
            // passes its current Value as the default.
            mA.RegisterParameterData(
                Type + mA.Name,
                "Surface",
                mA.Value,
                0,
                double.PositiveInfinity
            );

            Parameters.Add(mA);

            // S is entered in mm per °C per day. PrepareComputation divides it by 1000 and by
            // 86400 to get metres per °C per second, the unit of the flux arithmetic.
            mS = new Parameter()
            {
                Name = "S",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5.0
            };

            mS.RegisterParameterData(
                Type + mS.Name,
                "Reference degree-day snowmelt coefficient",
                mS.Value,
                0.5,
                20
            );

            Parameters.Add(mS);

            mCFR = new Parameter()
            {
                Name = "CFR",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1.0
            };

            mCFR.RegisterParameterData(
                Type + mCFR.Name,
                "Refreezing factor (applied to S)",
                mCFR.Value,
                0,
                1
            );

            Parameters.Add(mCFR);

            mSInt = new Parameter()
            {
                Name = "SInt",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0.0
            };

            mSInt.RegisterParameterData(
                Type + mSInt.Name,
                "Degree-day snowmelt interval",
                mSInt.Value,
                0,
                4
            );

            Parameters.Add(mSInt);

            mSMin = new Parameter()
            {
                Name = "SMin",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0.0
            };

            mSMin.RegisterParameterData(
                Type + mSMin.Name,
                "Minimal degree-day snowmelt coefficient",
                mSMin.Value,
                0,
                1
            );

            Parameters.Add(mSMin);

            // SPh is the day of the year at which the seasonal term of the melt coefficient in
            // ComputeOutput is zero and rising, so on that day the coefficient equals S.
            mSPh = new Parameter()
            {
                Name = "SPh",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 80.0
            };

            mSPh.RegisterParameterData(
                Type + mSPh.Name,
                "Phase shift of the sinusoidal function",
                mSPh.Value,
                1,
                365
            );

            Parameters.Add(mSPh);

            mThetaCri = new Parameter()
            {
                Name = "ThetaCri",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0.1
            };
            mThetaCri.RegisterParameterData(
                Type + mThetaCri.Name,
                "Critical relative water content of the snow pack",
                mThetaCri.Value,
                double.NegativeInfinity,
                double.PositiveInfinity
            );

            Parameters.Add(mThetaCri);

            // bp is in days per mm. PrepareComputation turns it into seconds per metre, so that bp
            // times a rainfall rate in m/s has no unit.
            mBp = new Parameter()
            {
                Name = "bp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.DaysPerMillimeter,
                Value = 0.0125
            };

            mBp.RegisterParameterData(
                Type + mBp.Name,
                "Melt coeff. due to liquid precipitation",
                mBp.Value,
                double.NegativeInfinity,
                double.PositiveInfinity
            );

            Parameters.Add(mBp);

            mTcp1 = new Parameter()
            {
                Name = "Tcp1",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };

            mTcp1.RegisterParameterData(
                Type + mTcp1.Name,
                "Minimum critical temperature for liquid precipitation",
                mTcp1.Value,
                -1,
                1
            );

            Parameters.Add(mTcp1);

            mTcp2 = new Parameter()
            {
                Name = "Tcp2",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 4
            };

            mTcp2.RegisterParameterData(
                Type + mTcp2.Name,
                "Maximum critical temperature for solid precipitation",
                mTcp2.Value,
                3,
                5
            );

            Parameters.Add(mTcp2);

            mTcf = new Parameter()
            {
                Name = "Tcf",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };

            mTcf.RegisterParameterData(
                Type + mTcf.Name,
                "Critical snowmelt temperature",
                mTcf.Value,
                -1,
                1
            );

            Parameters.Add(mTcf);

            mHGR3Max = new Parameter()
            {
                Name = "HGR3Max",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 1
            };

            mHGR3Max.RegisterParameterData(
                Type + mHGR3Max.Name,
                "Maximum height of infiltration reservoir",
                mHGR3Max.Value,
                0,
                2
            );

            Parameters.Add(mHGR3Max);

            // KGR3 is not used directly. PrepareComputation turns it into a per-second drain rate
            // that is stretched or shrunk to the step length Dt.
            mKGR3 = new Parameter()
            {
                Name = "KGR3",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerSecond,
                Value = 0.001
            };

            mKGR3.RegisterParameterData(
                Type + mKGR3.Name,
                "Release coeff. of infiltration reservoir",
                mKGR3.Value,
                0.00025,
                0.1
            );

            Parameters.Add(mKGR3);

            mL = new Parameter()
            {
                Name = "L",
                Type = CategoryEnum.Length,
                Unit = UnitEnum.Meters,
                Value = 1e3
            };
            
            mL.RegisterParameterData(
                Type + mL.Name,
                "Width of the plane",
                mL.Value,
                0,
                double.PositiveInfinity
            );

            Parameters.Add(mL);

            mJ0 = new Parameter()
            {
                Name = "J0",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1.0e-2
            };
            mJ0.RegisterParameterData(
                Type + mJ0.Name,
                "Runoff slope",
                mJ0.Value,
                0,
                double.PositiveInfinity
            );

            Parameters.Add(mJ0);

            mKr = new Parameter()
            {
                Name = "Kr",
                Type = CategoryEnum.None,
                Unit = UnitEnum.StricklerUnit,
                Value = 2.0
            };

            mKr.RegisterParameterData(
                Type + mKr.Name,
                "Strickler coefficient",
                mKr.Value,
                0.1,
                90
            );

            Parameters.Add(mKr);

            // The four initial states carry no Value here. Each one is tied below to its state
            // result as InitializationParameter, and PrepareComputation reads them at the start of
            // every run.
            mSWEIni = new Parameter()
            {
                Name = "SWEIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            mSWEIni.RegisterParameterData(
                Type + mSWEIni.Name,
                "Initial snow water equivalente height",
                mSWEIni.Value,
                0,
                double.PositiveInfinity
            );

            InitialStates.Add(mSWEIni);

            mThetaIni = new Parameter()
            {
                Name = "ThetaIni",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None
            };

            mThetaIni.RegisterParameterData(
                Type + mThetaIni.Name,
                "Initial relative water content in the snow pack",
                mThetaIni.Value,
                0,
                double.PositiveInfinity
            );

            InitialStates.Add(mThetaIni);

            mHGR3Ini = new Parameter()
            {
                Name = "HGR3Ini",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            mHGR3Ini.RegisterParameterData(
                Type + mHGR3Ini.Name,
                "Initial level in infiltration reservoir",
                mHGR3Ini.Value,
                0,
                double.PositiveInfinity
            );

            InitialStates.Add(mHGR3Ini);

            mHrIni = new Parameter()
            {
                Name = "HrIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            mHrIni.RegisterParameterData(
                Type + mHrIni.Name,
                "Initial runoff water level downstream of the surface",
                mHrIni.Value,
                0,
                double.PositiveInfinity
            );

            InitialStates.Add(mHrIni);

            // The parameters from here on hold internal states and fluxes. They are in none of the
            // Inputs, Outputs, Parameters or InitialStates lists and are exposed only through
            // Results.
            mPeq = new Parameter()
            {
                Name = "Peq",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond
            };

            mTheta = new Parameter()
            {
                Name = "Theta",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
            };

            mSSeries = new Parameter()
            {
                Name = "SSeries",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
            };

            mHGR3 = new Parameter()
            {
                Name = "HGR3",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
            };

            mINet = new Parameter()
            {
                Name = "iNet",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
            };

            mIInf = new Parameter()
            {
                Name = "iInf",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
            };

            mHr = new Parameter()
            {
                Name = "Hr",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
            };

            // initialization of results
            Results.Add(new Result(mQtot));
            Results.Add(new Result(mQGR3));
            Results.Add(new Result(mQr));
            Results.Add(new Result(mETR));
            Results.Add(new Result(mPeq));

            // The stocks SWE, Theta, HGR3 and Hr are flagged CannotAverage and linked to their
            // initial states. The flux series carry neither setting.
            Results.Add(new Result(mSWE)
            {
                CannotAverage = true,
                InitializationParameter = mSWEIni
            });

            Results.Add(new Result(mTheta)
            {
                CannotAverage = true,
                InitializationParameter = mThetaIni
            });

            Results.Add(new Result(mSSeries));

            Results.Add(new Result(mHGR3)
            {
                CannotAverage = true,
                InitializationParameter = mHGR3Ini
            });

            Results.Add(new Result(mINet));
            Results.Add(new Result(mIInf));

            Results.Add(new Result(mHr)
            {
                CannotAverage = true,
                InitializationParameter = mHrIni
            });
        }

        public Parameter Precipitation
        {
            get
            {
                return mP;
            }
        }

        public Parameter Temperature
        {
            get
            {
                return mT;
            }
        }

        public Parameter Evapotranspiration
        {
            get
            {
                return mETP;
            }
        }

        public Parameter Area
        {
            get
            {
                return mA;
            }
        }

        public Parameter S
        {
            get
            {
                return mS;
            }
        }

        public Parameter CFR
        {
            get
            {
                return mCFR;
            }
        }

        public Parameter SInt
        {
            get
            {
                return mSInt;
            }
        }

        public Parameter SMin
        {
            get
            {
                return mSMin;
            }
        }

        public Parameter SPh
        {
            get
            {
                return mSPh;
            }
        }

        public Parameter ThetaCri
        {
            get
            {
                return mThetaCri;
            }
        }

        public Parameter bp
        {
            get
            {
                return mBp;
            }
        }

        public Parameter Tcp1
        {
            get
            {
                return mTcp1;
            }
        }

        public Parameter Tcp2
        {
            get
            {
                return mTcp2;
            }
        }

        public Parameter Tcf
        {
            get
            {
                return mTcf;
            }
        }

        public Parameter L
        {
            get
            {
                return mL;
            }
        }

        public Parameter Jo
        {
            get
            {
                return mJ0;
            }
        }

        public Parameter Kr
        {
            get
            {
                return mKr;
            }
        }

        public Parameter Runoff
        {
            get
            {
                return mQtot;
            }
        }

        public Parameter SWEIni
        {
            get
            {
                return mSWEIni;
            }
        }

        public Parameter ThetaIni
        {
            get
            {
                return mThetaIni;
            }
        }

        public Parameter HrIni
        {
            get
            {
                return mHrIni;
            }
        }

        /// <summary>
        /// Also sets the running clock. PrepareComputation resets time from initialTime again, so
        /// the seasonal melt coefficient starts on this date.
        /// </summary>
        public void SetInitialTime(DateTime dateTime)
        {
            initialTime = dateTime;
            time = initialTime;
        }

        /// <summary>
        /// Restores only the snowpack from its initial states. HGR3 and Hr are left as they are,
        /// and no negatives are clamped here, unlike in PrepareComputation. SWE is split back into
        /// dry snow and held water: SWEIni 0.11 and ThetaIni 0.1 give mHsnow 0.1 and mWn 0.01.
        /// </summary>
        public void ResetOutputs()
        {
            mSWE.Value = mSWEIni.Value;
            mTheta.Value = mThetaIni.Value;
            mHsnow = mSWE.Value / (1.0d + mTheta.Value);
            mWn = mHsnow * mTheta.Value;
        }

        // Parameters
        private readonly Parameter mP;

        private readonly Parameter mT;

        private readonly Parameter mETP;

        private readonly Parameter mTcp1;

        private readonly Parameter mTcp2;

        private readonly Parameter mTcf;

        private readonly Parameter mThetaCri;

        private readonly Parameter mS;

        private readonly Parameter mCFR;

        private readonly Parameter mSInt;

        private readonly Parameter mSMin;

        private readonly Parameter mSPh;

        private readonly Parameter mBp;

        private readonly Parameter mSWEIni;

        private readonly Parameter mThetaIni;

        private readonly Parameter mSWE;

        private readonly Parameter mTheta;

        private readonly Parameter mSSeries;

        private readonly Parameter mPeq;

        /// <summary>
        /// Solid part of the snowpack (mHsnow) and liquid water held in it (mWn), both as water
        /// heights in metres. They persist between steps, SWE is their sum and Theta is mWn /
        /// mHsnow.
        /// </summary>
        private double mHsnow = 0.0;

        private double mWn = 0.0;

        // Variables used for computation
        private double sCompute;

        private double cfrCompute;

        private double sIntCompute;

        private double sMinCompute;

        private double sCurrentValueCompute;

        private double bpCompute;

        /// <summary>
        /// Step rates in m/s, written by ComputeOutput and read back by AdvanceTime. A positive
        /// meltingOrFreezing moves water from snow to liquid, a negative one refreezes liquid.
        /// </summary>
        private double rainfall;

        private double snow;

        private double meltingOrFreezing;

        // Parameters
        private readonly Parameter mA;

        private readonly Parameter mHGR3Max;

        private readonly Parameter mKGR3;

        private double kGR3PreCompute = 0.0;

        /// <summary>
        /// Per-second fraction of the infiltration reservoir released as QGR3. Multiplied by A and
        /// HGR3 it gives m³/s.
        /// </summary>
        private double kGR3Compute = 0.0;

        private bool etpAvailable = false;

        private readonly Parameter mHGR3Ini;

        // Parameters
        private readonly Parameter mHGR3;

        private readonly Parameter mIInf;

        private readonly Parameter mETR;

        private readonly Parameter mINet;

        private readonly Parameter mQGR3;

        // Parameters
        private readonly Parameter mL;

        private readonly Parameter mKr;

        private readonly Parameter mJ0;

        /// <summary>
        /// mB is A / L. Multiplying the Strickler specific discharge by it turns the result into
        /// m³/s.
        /// </summary>
        private double mB = 0.0;

        private double mJ0SquareRoot = 0.0;

        private readonly Parameter mHrIni;

        // Parameters
        private readonly Parameter mQr;

        private readonly Parameter mHr;

        // Parameters
        private readonly Parameter mQtot;

        // Date and time of the computation
        private DateTime time;

        /// <summary>
        /// Day index used by the sine of the melt coefficient. AdvanceTime recomputes it after
        /// every step.
        /// </summary>
        private double dayOfYear;

        private DateTime initialTime;

        // Methods
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            {
                // initialization of module SoConStat
                mSWE.Value = Math.Max(mSWEIni.Value, 0.0);
                // Negative initial snow water equivalent and water content are raised to zero
                // before the snowpack is split.
                mTheta.Value = Math.Max(mThetaIni.Value, 0.0);
                time = initialTime;
                dayOfYear = RSApplication.GetDayOfRegularYear(time);

                // With the default S of 5 mm/°C/day this is 5 / 1000 / 86400 ≈ 5.79e-8 m/°C/s.
                sCompute = mS.Value / 1000.0 / 24.0 / 60.0 / 60.0;
                cfrCompute = mCFR.Value;
                sIntCompute = mSInt.Value / 1000.0 / 24.0 / 60.0 / 60.0;
                sMinCompute = mSMin.Value / 1000.0 / 24.0 / 60.0 / 60.0;
                // With the default bp of 0.0125 days/mm this is 0.0125 × 86400 × 1000 = 1,080,000
                // s/m. A rain rate of 1e-6 m/s then raises melt by the factor 1 + 1.08.
                bpCompute = mBp.Value * 24d * 60d * 60d * 1000d;

                // SWE = Hsnow + Wn and Wn = Theta × Hsnow, so Hsnow = SWE / (1 + Theta). SWE 0.22
                // and Theta 0.1 give Hsnow 0.2 and Wn 0.02.
                mHsnow = mSWE.Value / (1.0d + mTheta.Value);
                mWn = mHsnow * mTheta.Value;
                // end of initialization of SoConStat

                // initialization of module GR3-Exp module

                mHGR3.Value = Math.Min(mHGR3Ini.Value, mHGR3Max.Value);

                // The coefficient is capped at 86400 / dt. For dt of 3600 the cap is 24, so the
                // default KGR3 of 0.001 passes unchanged.
                kGR3PreCompute = Math.Min(24d * 3600d / dt, mKGR3.Value);
                // Treats k as a fraction drained per hour and scales it to Dt: 1 − (1 −
                // k)^(Dt/3600) is drained per step, and dividing by Dt gives a per-second rate.
                // With k 0.001 and Dt 3600 this is 0.001 / 3600 ≈ 2.78e-7 per second. A k of 1
                // gives 1 / Dt, which empties the reservoir in one step.
                kGR3Compute = (1d - Math.Exp(Dt / 3600d * Math.Log(1d - kGR3PreCompute))) / Dt;
                mHGR3.Value = Math.Min(mHGR3.Value, mHGR3Max.Value);

                // end of initialization of GR3-Exp

                // initialization of module RunLoc
                mJ0SquareRoot = Math.Sqrt(mJ0.Value);
                // Square root of the slope is cached, because both the Qr formula and the Hr
                // update use it every step.
                mHr.Value = mHrIni.Value;
                // With the defaults A 1e6 m² and L 1e3 m, mB is 1000 m.
                mB = mA.Value / mL.Value;

                mHr.Value = Math.Max(mHr.Value, 0.0);
                // end of initialization of RunLoc

                etpAvailable = IsInputConnected(mETP);
            }
        }

        internal override void ComputeOutput()
        {
            // The melt coefficient follows a yearly sine around S with amplitude SInt / 2. On day
            // SPh it equals S, and about 91 days later it peaks at S + SInt / 2. It is then
            // floored at SMin and then at zero.
            double pEq;
            double subsurfaceInput;

            // SoConStat

            // calculation of the sinusoidal behaviour of the melting coefficient
            sCurrentValueCompute = sCompute + 0.5 * sIntCompute * Math.Sin(2d * Math.PI * (dayOfYear - mSPh.Value) / 365d);

            // calculation of s at minimum (stat.2007)
            if (sCurrentValueCompute < sMinCompute)
            {
                sCurrentValueCompute = sMinCompute;
            }

            // calculation of s smaller or equal to zero not admitted
            if (sCurrentValueCompute < 0d)
            {
                sCurrentValueCompute = 0d;
            }

            // The day's coefficient is converted back to mm/°C/day for the SSeries result.
            mSSeries.Value = sCurrentValueCompute * 1000d * 24d * 60d * 60d;

            // calculation of rain and snow portions of the precipitation input
            double temperatureRange;
            // Precipitation is split linearly between Tcp1 and Tcp2. Below Tcp1 it is all snow,
            // above Tcp2 all rain. With T 2, Tcp1 0 and Tcp2 4, temperatureRange is 0.5, so half
            // falls as rain.
            if (mT.Value <= mTcp1.Value)
            {
                temperatureRange = 0;
            }
            else
            {
                if (mT.Value >= mTcp2.Value)
                {
                    temperatureRange = 1;
                }
                else
                {
                    temperatureRange = (mT.Value - mTcp1.Value) / (mTcp2.Value - mTcp1.Value);
                }
            }

            rainfall = temperatureRange * mP.Value;
            snow = (1d - temperatureRange) * mP.Value;

            // calculation of melting or refreezing of the snow pack
            if (mHsnow > 0d & mT.Value > mTcf.Value)
            {
                // Melt needs snow and a temperature above Tcf, and rain enhances it through
                // bpCompute. Refreezing below Tcf also needs liquid water in the pack and is
                // scaled by CFR. Both cases use the same seasonal coefficient, and at exactly Tcf
                // nothing changes.
                meltingOrFreezing = sCurrentValueCompute * (1d + bpCompute * rainfall) * (mT.Value - mTcf.Value);
            }
            else
            {
                if (mHsnow > 0d & mT.Value < mTcf.Value & mWn > 0d)
                {
                    // T is below Tcf here, so the result is negative and marks refreezing.
                    meltingOrFreezing = cfrCompute * sCurrentValueCompute * (mT.Value - mTcf.Value);
                }
                else
                {
                    meltingOrFreezing = 0d;
                }
            }

            // check if all snowpack is molten
            if (meltingOrFreezing > snow + mHsnow / Dt)
            {
                // Melt is limited to what the pack can lose in one step: the stored snow mHsnow /
                // Dt plus the snow falling during the step.
                meltingOrFreezing = snow + mHsnow / Dt;
            }

            // check if all water is frozen
            if (meltingOrFreezing < -mWn / Dt)
            {
                // Refreezing cannot move more liquid than the pack holds, mWn / Dt.
                meltingOrFreezing = -mWn / Dt;
            }

            // calculation of the hypothetic(!) height of snow pack
            double hsnowStar;
            // Trial values one step ahead, computed with the same formulas AdvanceTime applies to
            // the states, so that the water released this step can be known now.
            hsnowStar = mHsnow + Dt * (snow - meltingOrFreezing);

            // check height of snow pack
            if (hsnowStar < 0d)
            {
                hsnowStar = 0d;
            }

            // calculation of the hypothetic(!) water height of snow pack
            double wStar;
            wStar = mWn + Dt * (rainfall + meltingOrFreezing);

            // calculation of input of equilibrium discharges (model test only)
            if (hsnowStar > 0d)
            {
                // Liquid water above ThetaCri times the snow height leaves the pack as Peq. With
                // wStar 0.015, hsnowStar 0.1 and ThetaCri 0.1, TStar is 0.15, so 0.005 m leaves
                // over the step. AdvanceTime then caps mWn at 0.01 to match.
                double TStar = wStar / hsnowStar;
                if (TStar > mThetaCri.Value)
                {
                    mPeq.Value = (TStar - mThetaCri.Value) * hsnowStar / Dt;
                }
                else
                {
                    mPeq.Value = 0d;
                }
            }
            else
            {
                // Without snow nothing can be held, so all liquid water, rain plus the last melt,
                // leaves during the step.
                mPeq.Value = wStar / Dt;
            }

            pEq = mPeq.Value;

            // Potential evapotranspiration enters only when ETP is connected. Otherwise it is
            // zero, which also makes ETR zero in every branch below.
            if (etpAvailable)
            {
                subsurfaceInput = mETP.Value;
            }
            else
            {
                subsurfaceInput = 0;
            }

            // Infiltration falls and evaporation rises with the relative filling H / HGR3Max. At
            // half full, 1 − 0.5² = 75% of Peq infiltrates and ETR is √0.5 ≈ 71% of ETP. An empty
            // reservoir takes all of Peq and loses nothing. A reservoir with HGR3Max ≤ 0 is
            // switched off, and all of Peq goes to the surface.
            if (mHGR3Max.Value > 0d)
            {
                if (mHGR3.Value <= mHGR3Max.Value)
                {
                    if (mHGR3.Value > 0d)
                    {
                        mIInf.Value = pEq * (1 - Math.Pow(mHGR3.Value / mHGR3Max.Value, 2));
                        mETR.Value = subsurfaceInput * Math.Sqrt(mHGR3.Value / mHGR3Max.Value);
                        mQGR3.Value = kGR3Compute * mA.Value * mHGR3.Value;
                    }
                    else
                    {
                        mIInf.Value = pEq;
                        mETR.Value = 0;
                        mQGR3.Value = 0;
                    }
                }
                else
                {
                    // Above the maximum nothing infiltrates, evaporation runs at the full
                    // potential rate and the outflow is computed at the maximum level.
                    mIInf.Value = 0;
                    mETR.Value = subsurfaceInput;
                    mQGR3.Value = kGR3Compute * mA.Value * mHGR3Max.Value;
                }
            }
            else
            {
                mIInf.Value = 0;
                mETR.Value = 0;
                mQGR3.Value = 0;
            }

            double varGR3Star;
            // Trial level after one Euler step with the fluxes chosen above. QGR3 is divided by A
            // to bring m³/s back to m/s.
            varGR3Star = mHGR3.Value + Dt * (mIInf.Value - (mETR.Value + mQGR3.Value / mA.Value));
            if (varGR3Star > mHGR3Max.Value)
            {
                // On overflow, infiltration is reduced so that the same Euler step lands exactly
                // at HGR3Max. The surplus then stays in Peq − iInf and reaches the surface runoff.
                mIInf.Value = (mHGR3Max.Value - mHGR3.Value) / Dt + mETR.Value + mQGR3.Value / mA.Value;
            }

            // If the trial level would go below zero, water is handed out in order. Evaporation is
            // served first, up to the stored water plus infiltration, and then gets everything,
            // leaving no outflow. Otherwise the outflow takes exactly the remainder, so that
            // AdvanceTime ends the step at a level of zero.
            if (varGR3Star < 0)
            {
                if (mETR.Value > mHGR3.Value / Dt + mIInf.Value)
                {
                    mETR.Value = mHGR3.Value / Dt + mIInf.Value;
                    mQGR3.Value = 0;
                }

                // hg3Real > 0
                else if (mETR.Value <= mHGR3.Value / Dt + mIInf.Value)
                {
                    // hGR3Real = 0
                    mQGR3.Value = mA.Value * (mHGR3.Value / Dt + mIInf.Value - mETR.Value);
                }
            }

            // Calculation of  net input to the runon roghness element
            mINet.Value = pEq - mIInf.Value;

            // Runoff uses Hr from before this step. With B 1000, Kr 2, √J0 0.1 and Hr 0.01 m, Qr
            // is 1000 × 2 × 0.1 × 0.01^(5/3) ≈ 0.093 m³/s. The following cap limits Qr to half the
            // stored volume per step, here 0.5 × 10,000 m³ / 3600 s ≈ 1.39 m³/s, so the cap does
            // not bind. Qtot then adds the soil outflow QGR3.
            mQr.Value = mB * mKr.Value * mJ0SquareRoot * Math.Pow(mHr.Value, fiveThird);
            // check if Qr smaller as production function emptying time interval
            mQr.Value = Math.Min(mQr.Value, 0.5 * mHr.Value * mA.Value / Dt);

            // Calculation of the outlet discharge Qtot
            mQtot.Value = mQr.Value + mQGR3.Value;

            // finalization of the current time step
            base.ComputeOutput();
        }

        /// <summary>
        /// Integrates the states by explicit Euler with the rates that ComputeOutput stored for
        /// this step. Calling it without a ComputeOutput first would reuse the rates of the
        /// previous step.
        /// </summary>
        internal override void AdvanceTime()
        {
            // Eq. 2.21, predictor
            mHsnow = mHsnow + Dt * (snow - meltingOrFreezing);

            // necessary correction, if hSnowReal negativ
            if (mHsnow < 0d)
            {
                mHsnow = 0.0;
            }

            // Rain and melt add to the held water, and refreezing takes from it. Any water above
            // the ThetaCri limit is then dropped, which is the amount already sent out as Peq.
            mWn = mWn + Dt * (rainfall + meltingOrFreezing);

            if (mHsnow > 0d)
            {
                mTheta.Value = mWn / mHsnow;
                if (mTheta.Value > mThetaCri.Value)
                {
                    mWn = mThetaCri.Value * mHsnow;
                }
            }
            else
            {
                // No snow means no held water, so any remaining liquid is treated as already
                // released through Peq.
                mWn = 0.0d;
            }

            // Theta is recomputed after the cap, so the reported value never exceeds ThetaCri
            // while snow remains.
            if (mHsnow > 0)
            {
                mTheta.Value = mWn / mHsnow;
            }
            else
            {
                mTheta.Value = 0;
            }

            // Snow water equivalent counts both the solid part and the held liquid water.
            mSWE.Value = mHsnow + mWn;

            if (mSWE.Value < 0) mSWE.Value = 0;

            // Same step as varGR3Star in ComputeOutput, but with the corrected fluxes. After an
            // overflow correction the level lands exactly at HGR3Max, and after an underflow
            // correction at zero.
            mHGR3.Value = mHGR3.Value + Dt * (mIInf.Value - (mETR.Value + mQGR3.Value / mA.Value));
            mHGR3.Value = Math.Max(mHGR3.Value, 0.0); // if mHGR3 becaomes negative :-(

            double q;
            q = mINet.Value;

            // Euler step of dHr/dt = 2 (iNet − Kr √J0 Hr^(5/3) / L). Since mB / A = 1 / L, the
            // outflow term equals Qr / A computed before the cap in ComputeOutput.
            mHr.Value = mHr.Value + Dt * 2d * (q - mKr.Value * mJ0SquareRoot * Math.Pow(mHr.Value, fiveThird) / mL.Value);
            mHr.Value = Math.Max(mHr.Value, 0.0);

            // Advance of current time
            time = time.AddSeconds(Dt);
            // The new day index sets the melt coefficient of the next ComputeOutput.
            dayOfYear = RSApplication.GetDayOfRegularYear(time);

            // Save
            base.AdvanceTime();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(System.IO.StreamReader sr)
        {
            sr.ReadLine();
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(System.IO.StreamWriter sw)
        {
            // A type tag line and a second header line are written before the content of
            // base.Write.
            sw.WriteLine("SOCONT");
            sw.WriteLine("4.001");
            base.Write(sw);
        }
    }
}
