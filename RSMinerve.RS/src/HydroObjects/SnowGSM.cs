/*
 * Models a snow pack as a solid store and a liquid water store, and releases melt and rain water
 * as equivalent precipitation Peq. PrepareComputation resets the clock to the initial time,
 * converts the coefficients to SI units and splits the initial snow water equivalent into solid
 * and liquid parts. In each step, ComputeOutput splits precipitation into rain and snow by
 * temperature, computes a seasonal degree-day melt or refreezing rate and derives Peq from a trial
 * update. AdvanceTime then applies the same rates to the stored state, caps the liquid water at
 * ThetaCri and moves the clock on by Dt. ComputeOutput must precede AdvanceTime because the rates
 * pass between them through fields.
 */
using System;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{

    public class SnowGSM : HydroObject, IHydroObjectWithInitialTime, IResetOutputs
    {
        #region "Fields"

        private readonly Parameter mP;

        private readonly Parameter mT;

        private readonly Parameter mTcp1;

        private readonly Parameter mTcp2;

        private readonly Parameter mTcf;

        private readonly Parameter mThetaCri;

        private readonly Parameter mBp;

        private readonly Parameter mAsn;

        private readonly Parameter mAsnInt;

        private readonly Parameter mAsnMin;

        private readonly Parameter mAsnPh;

        private readonly Parameter mSWEIni;

        private readonly Parameter mThetaIni;

        private readonly Parameter mPeq;

        private readonly Parameter mSWE;

        private readonly Parameter mTheta;

        private readonly Parameter mAsnSeries;

        /// <summary>
        /// Solid part of the pack in metres of water. Together with mWn, the liquid water held in
        /// it, it forms SWE = mHsnow + mWn.
        /// </summary>
        private double mHsnow;

        private double mWn;

        /// <summary>
        /// Melt coefficients converted to m/°C/s in PrepareComputation, followed by the seasonal
        /// value in force for the current step.
        /// </summary>
        private double asnCompute;

        private double asnIntCompute;

        private double asnMinCompute;

        private double asnCurrentValueCompute;

        /// <summary>
        /// bp converted from days/mm to s/m, so that multiplied by a rain rate in m/s it becomes
        /// dimensionless.
        /// </summary>
        private double bpComput;

        /// <summary>
        /// Rates in m/s that ComputeOutput sets and AdvanceTime consumes; meltingOrFreezing is
        /// positive for melt and negative for refreezing.
        /// </summary>
        private double rainfall;

        private double snow;

        private double meltingOrFreezing;

        private DateTime _time;

        /// <summary>
        /// Day of the year for the current step, which drives the sinusoidal melt coefficient.
        /// </summary>
        private double _dayOfYear;

        private DateTime _initialTime;
        #endregion

        public SnowGSM() : base(ObjectsType.SnowGSM)
        {
            mP = new Parameter
            {
                Name = "P",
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

            mPeq = new Parameter
            {
                Name = "Peq",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mPeq);

            mSWE = new Parameter
            {
                Name = "SWE",
                Type = CategoryEnum.LevelForNetwork,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mSWE);

            mTheta = new Parameter
            {
                Name = "Theta",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Undefined,
                Position = ParameterPosition.None
            };
            Outputs.Add(mTheta);

            mAsnSeries = new Parameter
            {
                Name = "AsnSeries",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Position = ParameterPosition.None
            };
            Outputs.Add(mAsnSeries);

            mAsn = new Parameter
            {
                Name = "Asn",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 5d
            };
            mAsn.RegisterParameterData(
               Type + mAsn.Name, "Reference degree-day snowmelt coefficient", mAsn.Value, 0.5, 20);
            Parameters.Add(mAsn);

            mAsnInt = new Parameter
            {
                Name = "AsnInt",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0d
            };
            mAsnInt.RegisterParameterData(
               Type + mAsnInt.Name, "Degree-day snowmelt interval", mAsnInt.Value, 0d, 4d);
            Parameters.Add(mAsnInt);

            mAsnMin = new Parameter
            {
                Name = "AsnMin",
                Type = CategoryEnum.None,
                Unit = UnitEnum.MillimetersPerDegreePerDay,
                Value = 0d
            };
            mAsnMin.RegisterParameterData(
               Type + mAsnMin.Name, "Minimal degree-day snowmelt coefficient", mAsnMin.Value, 0, 1);
            Parameters.Add(mAsnMin);

            mAsnPh = new Parameter
            {
                Name = "AsnPh",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Days,
                Value = 80
            };
            mAsnPh.RegisterParameterData(
               Type + mAsnPh.Name, "Phase shift of the sinusoidal function", mAsnPh.Value, 1, 365);
            Parameters.Add(mAsnPh);

            mThetaCri = new Parameter
            {
                Name = "ThetaCri",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Undefined,
                Value = 0.1
            };
            mThetaCri.RegisterParameterData(
               Type + mThetaCri.Name, "Critical relative water content of the snow pack", mThetaCri.Value, 0, 1);
            Parameters.Add(mThetaCri);

            mBp = new Parameter
            {
                Name = "bp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.DaysPerMillimeter,
                Value = 0.0125
            };
            mBp.RegisterParameterData(
               Type + mBp.Name, "Melt coefficient due to liquid precipitation", mBp.Value, 0, double.PositiveInfinity);
            Parameters.Add(mBp);

            mTcp1 = new Parameter
            {
                Name = "Tcp1",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0
        };
            mTcp1.RegisterParameterData(
               Type + mTcp1.Name, "Minimum critical temperature for liquid precipitation", mTcp1.Value, -1, 1);
            Parameters.Add(mTcp1);

            mTcp2 = new Parameter
            {
                Name = "Tcp2",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 4d
            };
            mTcp2.RegisterParameterData(
               Type + mTcp2.Name, "Maximum critical temperature for solid precipitation", mTcp2.Value, 3d, 5d);
            Parameters.Add(mTcp2);

            mTcf = new Parameter
            {
                Name = "Tcf",
                Type = CategoryEnum.Temperature,
                Unit = UnitEnum.DegreeCelsius,
                Value = 0d
            };
            mTcf.RegisterParameterData(
               Type + mTcf.Name, "Critical snowmelt temperature", mTcf.Value, -1d, 1d);
            Parameters.Add(mTcf);

            mSWEIni = new Parameter
            {
                Name = "SWEIni",
                Type = CategoryEnum.LevelForNetwork,
                Unit = UnitEnum.Meters
            };
            mSWEIni.RegisterParameterData(
               Type + mSWEIni.Name, "Initial snow water equivalente height", mSWEIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mSWEIni);

            mThetaIni = new Parameter
            {
                Name = "ThetaIni",
                Type = CategoryEnum.None,
                Unit = UnitEnum.Undefined,
            };
            mThetaIni.RegisterParameterData(
               Type + mThetaIni.Name, "Initial relative water content in the snow pack", mThetaIni.Value, 0, 1);
            InitialStates.Add(mThetaIni);

            Results.Add(new Result(mPeq));
            Results.Add(new Result(mSWE) { InitializationParameter = mSWEIni, CannotAverage = true });
            Results.Add(new Result(mTheta) { InitializationParameter = mThetaIni, CannotAverage = true });
            Results.Add(new Result(mAsnSeries));
        }

        /// <summary>
        /// Setting the initial time also resets the running clock. PrepareComputation resets it
        /// again, so the value set before a run determines the first day of year.
        /// </summary>
        public DateTime InitialTime
        {
            set
            {
                _initialTime = value;
                _time = _initialTime;
            }
        }
        #region "Methods"

        internal override void PrepareComputation(double dt, double dtSave)
        {
            base.PrepareComputation(dt, dtSave);

            mSWE.Value = mSWEIni.Value;
            mTheta.Value = mThetaIni.Value;

            _time = _initialTime;
            _dayOfYear = RSApplication.GetDayOfRegularYear(_time);

            asnCompute = mAsn.Value / 1000d / 86400d;    //mm/C/j -> m/C/s
            asnIntCompute = mAsnInt.Value / 1000d / 86400d;     //mm/C/j
            asnMinCompute = mAsnMin.Value / 1000d / 86400d;
            // With the default 0.0125 days/mm this gives 1.08e6 s/m; a rain rate of 1e-6 m/s then
            // multiplies melt by 1 + 1.08 = 2.08.
            bpComput = mBp.Value * 86400d * 1000d;

            if (mSWE.Value < 0) mSWE.Value = 0d;
            // Since Theta is liquid water over solid height, SWE = Hsnow × (1 + Theta). For SWE =
            // 0.22 m and Theta = 0.1 this gives Hsnow = 0.2 m and Wn = 0.02 m.
            mHsnow = mSWE.Value / (1d + mTheta.Value);
            mWn = mHsnow * mTheta.Value;
            if (mWn < 0) mWn = 0d;

        }


        internal override void ComputeOutput()
        {
            // Seasonal coefficient: AsnInt is the full peak-to-peak range, centred on Asn and
            // peaking 91.25 days after AsnPh. With Asn = 5, AsnInt = 4 and AsnPh = 80 it runs from
            // 3 to 7 mm/°C/day, highest near day 171; with the default AsnInt = 0 it stays at Asn.
            // The value is floored at AsnMin, then at zero.
            asnCurrentValueCompute = asnCompute + 0.5 * asnIntCompute * Math.Sin(2 * Math.PI * (_dayOfYear - mAsnPh.Value) / 365d);
            if (asnCurrentValueCompute < asnMinCompute) asnCurrentValueCompute = asnMinCompute;
            if (asnCurrentValueCompute < 0d) asnCurrentValueCompute = 0d;
            // Stored back in mm/°C/day as a reportable series.
            mAsnSeries.Value = asnCurrentValueCompute * 1000d * 86400d;

            double fRain;

            // The rain fraction rises linearly from 0 at Tcp1 to 1 at Tcp2; with the defaults 0
            // and 4 °C, T = 1 °C gives 25 % rain and 75 % snow.
            if (mT.Value <= mTcp1.Value)
            {
                fRain = 0d;
            }
            else if (mT.Value >= mTcp2.Value)
            {
                fRain = 1.0d;
            }
            else
            {
                fRain = (mT.Value - mTcp1.Value) / (mTcp2.Value - mTcp1.Value);
            }
            rainfall = fRain * mP.Value;
            snow = (1d - fRain) * mP.Value;

            // Above Tcf a snow pack melts, and faster when it rains; below Tcf any liquid water
            // present refreezes at a negative rate. At exactly Tcf, or with no solid snow, nothing
            // changes.
            if (mHsnow > 0d & mT.Value > mTcf.Value)
            {
                meltingOrFreezing = asnCurrentValueCompute * (1d + bpComput * rainfall) * (mT.Value - mTcf.Value);
            }else if (mHsnow > 0d & mT.Value < mTcf.Value & mWn > 0d)
            {
                meltingOrFreezing = asnCurrentValueCompute * (mT.Value - mTcf.Value);
            }
            else
            {
                meltingOrFreezing = 0d;
            }

            // Melt cannot exceed the solid snow available in this step, both stored and falling,
            // and refreezing cannot take more than the liquid water present.
            if (meltingOrFreezing > snow + (mHsnow / Dt))
            {
                meltingOrFreezing = snow + (mHsnow / Dt);
            }

            if (meltingOrFreezing < -mWn / Dt)
            {
                meltingOrFreezing = -mWn / Dt;
            }

            // Trial state after this step, used only to compute Peq; the stored state changes only
            // in AdvanceTime, which repeats the same update.
            double hsnow = mHsnow + Dt * (snow - meltingOrFreezing);
            if (hsnow < 0d) hsnow = 0d;

            double wn = mWn + Dt * (rainfall + meltingOrFreezing);

            if (hsnow > 0d)
            {
                // Liquid water beyond ThetaCri times the solid height drains out. Example: hsnow =
                // 0.2 m, wn = 0.03 m and ThetaCri = 0.1 give theta = 0.15 and release 0.05 × 0.2 =
                // 0.01 m over the step, leaving 0.02 m.
                double theta = wn / hsnow;
                if (theta > mThetaCri.Value)
                {
                    mPeq.Value = (theta - mThetaCri.Value) * hsnow / Dt;
                }
                else
                {
                    mPeq.Value = 0d;
                }
            }
            else
            {
                // With no solid snow left, all liquid water leaves in this step.
                mPeq.Value = wn / Dt;
            }


            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            // Same update as the trial in ComputeOutput, so the water retained here matches what
            // Peq released.
            mHsnow += Dt * (snow - meltingOrFreezing);
            if (mHsnow < 0d) mHsnow = 0d;

            mWn += Dt * (rainfall + meltingOrFreezing);
            if (mHsnow > 0)
            {
                mTheta.Value = mWn / mHsnow;
                if (mTheta.Value > mThetaCri.Value)
                {
                    // Capping the liquid water at ThetaCri × mHsnow removes exactly the excess
                    // that ComputeOutput put into Peq.
                    mWn = mThetaCri.Value * mHsnow;
                }
            }
            else
            {
                mWn = 0d;
            }

            if (mHsnow > 0d)
            {
                mTheta.Value = mWn / mHsnow;
            }
            else
            {
                mTheta.Value = 0d;
            }

            // SWE recombines the solid and liquid parts for output.
            mSWE.Value = mHsnow + mWn;
            if (mSWE.Value < 0d) mSWE.Value = 0d;

            // The clock advances by Dt seconds, so the next step's melt coefficient uses the new
            // day of year.
            _time = _time.AddSeconds(Dt);
            _dayOfYear = RSApplication.GetDayOfRegularYear(_time);

            base.AdvanceTime();
        }
        #endregion

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            double Version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Files below version 4 use a larger layout: an extra output, the two initial states
            // at parameter indexes 3 and 4, and two further parameters at 5 and 6. Those two are
            // read and then dropped, including a ThetaIni placeholder separate from mThetaIni.
            if (Version < 4d)
            {
                Outputs[1].Name = "hNeige";

                var p = new Parameter { Name = "hGL", Type = CategoryEnum.LevelForNetwork, Unit = UnitEnum.Meters, Position = ParameterPosition.Downstream };
                Outputs.Add(p);

                Parameters.Insert(3, InitialStates[0]);
                Parameters.Insert(4, InitialStates[1]);

                p = new Parameter { Name = "n", Type = CategoryEnum.None, Unit = UnitEnum.Undefined, Value = 1.0d};
                Parameters.Insert(5, p);

                p = new Parameter { Name = "ThetaIni", Type = CategoryEnum.None, Unit = UnitEnum.Undefined, Value = 0d };
                Parameters.Insert(6, p);

                InitialStates.Clear();
            }

            base.Read(sr);

            if (Version < 4d)
            {
                // The initial states regain their own list, and the legacy slots are removed from
                // the highest index down so the remaining indexes stay valid. The appended legacy
                // output at index 4 is dropped.
                InitialStates.Add(Parameters[3]);
                InitialStates.Add(Parameters[4]);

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
            // Type tag and format version 4.001, which reads back through the current layout.
            sw.WriteLine("SnowGSM");
            sw.WriteLine("4.001");

            base.Write(sw);
        }

        /// <summary>
        /// Restores only the reported SWE and Theta; the internal stores mHsnow and mWn are rebuilt
        /// from these only in PrepareComputation.
        /// </summary>
        void IResetOutputs.ResetOutputs()
        {
            mSWE.Value = mSWEIni.Value;
            mTheta.Value = mThetaIni.Value;
        }
    }
}
