using System;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    /*Snow accumulation (in SWE) and snowmelt model SD.*/
    /// <summary>
    /// SD snow model
    /// </summary>
    public class SnowSD : HydroObject, IHydroObjectWithInitialTime, IResetOutputs
    {
        /*Parameters*/
        /// <summary>
        /// Precipitations in m/s
        /// </summary>
        private readonly Parameter mP;
        /// <summary>
        /// Air temperature in degrees Celsius
        /// </summary>
        private readonly Parameter mT;
        /// <summary>
        /// Minimum critical temperature for liquid precipitation (deg C)
        /// </summary>
        private readonly Parameter mTcp1;
        /// <summary>
        /// Maximum critical temperature for solid precipitation (deg C)
        /// </summary>
        private readonly Parameter mTcp2;
        /// <summary>
        /// Critical snowmelt temperature, critical temperature at which is expected to have snowmelt or refreeze (deg C)
        /// </summary>
        private readonly Parameter mTcf;
        /// <summary>
        /// Critical relative water content of the snow pack (under this threshold there is no delay in the lquid water travel inside the pack)
        /// </summary>
        private readonly Parameter mThetaCri;
        /// <summary>
        /// melt coefficient due to liquid precipitation (in mm^-1 day^-1 for simplicity, but homogeneous at m/s)
        /// </summary>
        private readonly Parameter mBp;
        /// <summary>
        /// Reference degree-day snowmelt coefficient (the average geometric value of the variation)
        /// </summary>
        private readonly Parameter mS;
        /// <summary>
        /// Refreezing factor (applied on S)
        /// </summary>
        private readonly Parameter mCFR;
        /// <summary>
        /// Degree-day snowmelt interval
        /// </summary>
        private readonly Parameter mSInt;
        /// <summary>
        /// Minimal degree-day snowmelt coefficient (in m s^-1 deg^-1)
        /// </summary>
        private readonly Parameter mSMin;
        /// <summary>
        /// Phase shift of the sinusoidal function (in days)
        /// </summary>
        private readonly Parameter mSPh;
        #region States Initialisation
        /// <summary>
        /// Initial snow water equivalente height (in m)
        /// </summary>
        private readonly Parameter mSWEIni;
        /// <summary>
        /// Initial relative water content in the snow pack (0.0 means that the liquid water is draining in the available interstices of the snow pack, above 0.0 the interstices are already filled)
        /// </summary>
        private readonly Parameter mThetaIni;
        #endregion
        /*Outputs*/
        /// <summary>
        /// Effective precipitation (in m/s)
        /// </summary>
        private readonly Parameter mPeq;
        /// <summary>
        /// (Output) snow water equivalente height (in m)
        /// </summary>
        private readonly Parameter mSWE;
        /// <summary>
        /// (Output) relative water content in the snow pack (0.0 means that the liquid water is draining in the available interstices of the snow pack, above 0.0 the interstices are already filled)
        /// </summary>
        private readonly Parameter mTheta;
        /// <summary>
        /// Calculated snowmelt coefficient (in m/s/deg-C)
        /// </summary>
        private readonly Parameter mSSeries;

        /*Attributes*/
        /// <summary>
        /// Snow height (in m)
        /// </summary>
        private double mHsnow;
        /// <summary>
        /// Water stock in m
        /// </summary>
        private double mWn;
        /// <summary>
        /// Reference degree-day snowmelt coefficient
        /// </summary>
        private double sCompute;
        /// <summary>
        /// Refreezing factor (applied to S)
        /// </summary>
        private double cfrCompute;
        /// <summary>
        /// Degree-day snowmelt interval
        /// </summary>
        private double sIntCompute;
        /// <summary>
        /// Minimal degree-day snowmelt coefficient
        /// </summary>
        private double sMinCompute;
        /// <summary>
        /// Current value of the calculated snowmelt coefficient
        /// </summary>
        private double sCurrentValueCompute;
        /// <summary>
        /// Melt coefficient due to liquid precipitation
        /// </summary>
        private double bpComput;
        /// <summary>
        /// Rainfall in m/s
        /// </summary>
        private double rainfall;
        /// <summary>
        /// Snow in m/s
        /// </summary>
        private double snow;
        /// <summary>
        /// Melting and refreezing snow rate
        /// </summary>
        private double meltingOrFreezing;

        private DateTime time;
        private double dayOfYear;

        public SnowSD() : base(ObjectsType.SnowSD)
        {
            /*Parameters*/
            //P
            mP = new Parameter
            {
                Name = "P",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mP);

            //T
            mT = new Parameter
            {
                Name = "T",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mT);

            //Peq
            mPeq = new Parameter
            {
                Name = "Peq",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mPeq);

            //SWE
            mSWE = new Parameter
            {
                Name = "SWE",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mSWE);

            //Theta
            mTheta = new Parameter
            {
                Name = "Theta",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Position = ParameterPosition.None
            };
            Outputs.Add(mTheta);

            //SSeries
            mSSeries = new Parameter
            {
                Name = "SSeries",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Position = ParameterPosition.None
            };
            Outputs.Add(mSSeries);

            //S
            mS = new Parameter
            {
                Name = "S",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5
            };
            mS.RegisterParameterData(Type + mS.Name, "Reference degree-day snowmelt coefficient",
                mS.Value, 0.5, 20);
            // The order in which parameters are added fixes the indices that Read uses for files
            // older than version 4.
            Parameters.Add(mS);
            //CFR
            mCFR = new Parameter
            {
                Name = "CFR",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1
            };
            mCFR.RegisterParameterData(Type + mCFR.Name, "Refreezing factor (applied to S)",
                mCFR.Value, 0, 1);
            Parameters.Add(mCFR);
            //SInt
            mSInt = new Parameter
            {
                Name = "SInt",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mSInt.RegisterParameterData(Type + mSInt.Name, "Degree-day snowmelt interval",
                mSInt.Value, 0, 4);
            Parameters.Add(mSInt);

            //SMin
            mSMin = new Parameter
            {
                Name = "SMin",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0
            };
            mSMin.RegisterParameterData(Type + mSMin.Name, "Minimal degree-day snowmelt coefficient",
                mSMin.Value, 0, 1);
            Parameters.Add(mSMin);
            //SPh
            mSPh = new Parameter
            {
                Name = "SPh",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Days,
                Value = 80
            };
            mSPh.RegisterParameterData(Type + mSPh.Name, "Phase shift of the sinusoidal function", mSPh.Value,
                1, 365);
            Parameters.Add(mSPh);
            //ThetaCri
            mThetaCri = new Parameter
            {
                Name = "ThetaCri",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0.1
            };
            mThetaCri.RegisterParameterData(Type + mThetaCri.Name,
                "Critical relative water content of the snow pack", mThetaCri.Value, 0, 1);
            Parameters.Add(mThetaCri);
            //Bp
            mBp = new Parameter
            {
                Name = "bp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.DaysPerMillimeter,
                Value = 0.0125
            };
            mBp.RegisterParameterData(Type + mBp.Name,
                "Melt coefficient due to liquid precipitation", mBp.Value, 0, double.PositiveInfinity);
            Parameters.Add(mBp);
            //Tcp1
            mTcp1 = new Parameter
            {
                Name = "Tcp1",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };
            mTcp1.RegisterParameterData(Type + mTcp1.Name,
                "Minimum critical temperature for liquid precipitation", mTcp1.Value, -1, 1);
            Parameters.Add(mTcp1);
            //Tcp2
            mTcp2 = new Parameter
            {
                Name = "Tcp2",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 4
            };
            mTcp2.RegisterParameterData(Type + mTcp2.Name,
                "Maximum critical temperature for solid precipitation", mTcp2.Value, 3, 5);
            Parameters.Add(mTcp2);
            //Tcf
            mTcf = new Parameter
            {
                Name = "Tcf",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
            };
            mTcf.RegisterParameterData(Type + mTcf.Name,
                "Critical snowmelt temperature", mTcf.Value, -1, 1);
            Parameters.Add(mTcf);

            #region States initialisation
            //SWEIni
            mSWEIni = new Parameter
            {
                Name = "SWEIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };
            mSWEIni.RegisterParameterData(Type + mSWEIni.Name,
                 "Initial snow water equivalente height", mSWEIni.Value, 0.0, double.PositiveInfinity);
            InitialStates.Add(mSWEIni);

            //ThetaIni
            mThetaIni = new Parameter
            {
                Name = "ThetaIni",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None
            };
            mThetaIni.RegisterParameterData(Type + mThetaIni.Name,
                   "Initial relative water content in the snow pack", mThetaIni.Value, 0, 1);
            InitialStates.Add(mThetaIni);
            #endregion

            /*Results Configuration*/
            Results.Add(new Result(mPeq));
            Results.Add(new Result(mSWE) { CannotAverage = true, InitializationParameter = mSWEIni });
            Results.Add(new Result(mTheta) { CannotAverage = true, InitializationParameter = mThetaIni });
            Results.Add(new Result(mSSeries));
        }

        public void SetInitialTime(DateTime dateTime)
        {
            initialTime = dateTime;
            time = initialTime;
        }

        private DateTime initialTime;

        public void ResetOutputs()
        {
            // The state outputs are reset, and the solid and liquid parts that the computation
            // carries are derived from them again, as PrepareComputation does.
            mSWE.Value = mSWEIni.Value;
            mTheta.Value = mThetaIni.Value;
            mHsnow = mSWE.Value / (1 + mTheta.Value);
            mWn = mHsnow * mTheta.Value;
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            mSWE.Value = mSWEIni.Value;
            mTheta.Value = mThetaIni.Value;
            time = initialTime;
            // The first step's coefficient uses the day of initialTime, which is set only through
            // SetInitialTime.
            dayOfYear = RSApplication.GetDayOfRegularYear(time);
            // 5 mm d^-1 deg^-1 becomes about 5.79e-8 m s^-1 deg^-1.
            sCompute = mS.Value / 1000 / 86400; //from mm s^-1 d^-1 to ...s^-1...m^-1
            cfrCompute = mCFR.Value;
            sIntCompute = mSInt.Value / 1000 / 86400;  //from mm s^-1 d^-1 to ...s^-1...m^-1
            sMinCompute = mSMin.Value / 1000 / 86400;  //from mm s^-1 d^-1 to ...s^-1...m^-1
            // Scales bp so that multiplying it by a rainfall in m/s gives the same number as bp
            // times the rainfall in mm/d.
            bpComput = mBp.Value * 86400 * 1000;//from  mm^-1 d^-1 to ...m^-1...s

            if (mSWE.Value < 0)
            {
                mSWE.Value = 0;
            }
            // SWE is split as solid + Theta × solid. SWE = 0.11 m with Theta = 0.1 gives a solid
            // part of 0.1 m and a liquid part of 0.01 m.
            mHsnow = mSWE.Value / (1 + mTheta.Value);
            mWn = mHsnow * mTheta.Value;
            // A negative Theta would give negative liquid water, so the liquid part is floored at
            // zero.
            if (mWn < 0)
            {
                mWn = 0;
            }
        }

        internal override void ComputeOutput()
        {
            // Seasonal melt coefficient S ± SInt/2, with SPh as the day on which the sine crosses
            // zero. For example, with S = 5 and SInt = 4 (in mm d^-1 deg^-1), it is 5 on day SPh,
            // 7 about 91 days later and 3 about 91 days before. SMin is applied first and zero
            // second, so the result is never negative even if SMin is.
            sCurrentValueCompute = sCompute + 0.5 * sIntCompute * Math.Sin(2 * Math.PI * (dayOfYear - mSPh.Value) / 365);
            if (sCurrentValueCompute < sMinCompute)
                sCurrentValueCompute = sMinCompute;
            if (sCurrentValueCompute < 0)
                sCurrentValueCompute = 0;
            // Converted back to mm d^-1 deg^-1 for the output series.
            mSSeries.Value = sCurrentValueCompute * 1000 * 86400; //from ...s^-1...m^-1 to  mm s^-1 d^-1

            double splitPrecipitation; //Rate of snow or water in the precipitation
            if (mT.Value <= mTcp1.Value)
            {
                splitPrecipitation = 0;
            }
            else if (mT.Value >= mTcp2.Value)
            {
                splitPrecipitation = 1;
            }
            else
            {
                // Fraction of precipitation falling as rain: 0 at Tcp1, 1 at Tcp2. With Tcp1 = 0
                // and Tcp2 = 4, T = 1 gives 0.25 rain and 0.75 snow. The registered ranges keep
                // Tcp2 − Tcp1 at least 2.
                splitPrecipitation = (mT.Value - mTcp1.Value) / (mTcp2.Value - mTcp1.Value);
            }
            rainfall = splitPrecipitation * mP.Value;
            snow = (1 - splitPrecipitation) * mP.Value;

            if (mHsnow > 0 & mT.Value > mTcf.Value)//melt
            {
                // Rain adds to melt. bpComput × rainfall is the rain in mm/d times bp, so 10 mm/d
                // with bp = 0.0125 multiplies melt by 1.125. At T equal to Tcf there is neither
                // melt nor refreezing.
                meltingOrFreezing = sCurrentValueCompute * (1 + bpComput * rainfall) * (mT.Value - mTcf.Value);//compute snowmelt and include effect of rainfall on snowmelt
            }
            else if (mHsnow > 0 & mT.Value < mTcf.Value & mWn > 0)//refreeze
            {
                // T < Tcf makes this negative, so water moves from the liquid part to the solid
                // part. This happens only while liquid water exists.
                meltingOrFreezing = cfrCompute * sCurrentValueCompute * (mT.Value - mTcf.Value);//refreezing
            }
            else
            {
                meltingOrFreezing = 0;
            }

            // Melt may not remove more solid than exists at the step start plus this step's
            // snowfall. Otherwise hs would go negative and the water balance would gain water.
            if (meltingOrFreezing > (snow + mHsnow / Dt))
                meltingOrFreezing = (snow + mHsnow / Dt);//features for the stability of the algorithm

            // Refreezing is negative and may not freeze more liquid than mWn holds.
            if (meltingOrFreezing < (-mWn / Dt))
                meltingOrFreezing = (-mWn / Dt);//features for the stability of the algorithm

            // Only a trial of the next state, kept in locals. AdvanceTime applies the same update
            // to mHsnow and mWn, so both formulas and their clamps must stay identical for Peq to
            // match the stored state.
            double hs = mHsnow + Dt * (snow - meltingOrFreezing);  //Water equivalent evolution of the solid part of the snow pack 
            if (hs < 0)
                hs = 0;
            double hw = mWn + Dt * (rainfall + meltingOrFreezing);//Water equivalent evolution of the liquid part of the snow pack
            if (hs > 0)//Output
            {
                double Theta = hw / hs;
                // Liquid water above ThetaCri times the solid part is released within this step.
                // With hs = 0.1 m, hw = 0.015 m and ThetaCri = 0.1, Theta is 0.15 and 0.005 m
                // leaves over Dt.
                if (Theta > mThetaCri.Value)
                { mPeq.Value = ((Theta - mThetaCri.Value) * hs) / Dt; }
                else {mPeq.Value =  0;}
            }
            else
            {
                // With no solid part left, the pack holds no water, so all the liquid leaves as
                // Peq.
                mPeq.Value = hw / Dt;
            }

            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            mHsnow += Dt * (snow - meltingOrFreezing);
            if (mHsnow < 0)
            {
                mHsnow = 0;
            }
            mWn += Dt * (rainfall + meltingOrFreezing);
            if (mHsnow > 0)
            {
                // A provisional ratio, used only to test the cap. It is computed again below,
                // after mWn may have been cut.
                mTheta.Value = mWn / mHsnow;
                if (mTheta.Value > mThetaCri.Value)
                {
                    // Caps the stored liquid at the amount that ComputeOutput did not release as
                    // Peq. This keeps the released and retained water consistent.
                    mWn = mThetaCri.Value * mHsnow;
                }
            }
            else { mWn = 0; }
            if (mHsnow > 0)
            {
                mTheta.Value = mWn / mHsnow;
            }
            else { mTheta.Value = 0; }
            // SWE is solid plus liquid. This is the inverse of the split in PrepareComputation.
            mSWE.Value = mHsnow + mWn;
            if (mSWE.Value < 0)
            {
                mSWE.Value = 0;
            }
            // The new day of year is used by the next ComputeOutput, so each step's coefficient
            // uses the day at the start of that step.
            time = time.AddSeconds(Dt);
            dayOfYear = RSApplication.GetDayOfRegularYear(time);
            base.AdvanceTime();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // Files older than version 4 store a different layout. Output 1 gets an old name and
            // an extra output is added. The initial states plus "n" and "ThetaIni" go into slots 3
            // to 6, so that base.Read finds entries where the old layout had them.
            if (version < 4)
            {
                Outputs[1].Name = "hNeige";
                Parameter pUserBlock = new Parameter()
                {
                    Name = "hGL",
                    Type = CategoryEnum.Height,
                    Unit = UnitEnum.Meters,
                    Position = ParameterPosition.Downstream
                };
                Outputs.Add(pUserBlock);
                Parameters.Insert(3, InitialStates[0]);
                Parameters.Insert(4, InitialStates[1]);
                pUserBlock = new Parameter()
                {
                    Name = "n",
                    Type = CategoryEnum.None,
                    Unit = UnitEnum.None,
                    Value = 1
                };
                Parameters.Insert(5, pUserBlock);
                pUserBlock = new Parameter()
                {
                    Name = "ThetaIni",
                    Type = CategoryEnum.None,
                    Unit = UnitEnum.None,
                    Value = 0
                };
                Parameters.Insert(6, pUserBlock);
                InitialStates.Clear();
            }
            base.Read(sr);
            if (version < 4)
            {
                // The initial states are taken back out of slots 3 and 4 after base.Read has
                // filled them.
                InitialStates.Add(Parameters[3]);
                InitialStates.Add(Parameters[4]);
                // Removed from the highest index down, so that each removal leaves the lower
                // indices unchanged.
                Parameters.RemoveAt(6);
                Parameters.RemoveAt(5);
                Parameters.RemoveAt(4);
                Parameters.RemoveAt(3);
                Outputs.RemoveAt(4);
                Outputs[1].Name = "hSnow";
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("SnowGSM");
            // A version of 4 or more makes Read skip the legacy layout handling.
            sw.WriteLine("4.001");
            base.Write(sw);
        }
    }
}
