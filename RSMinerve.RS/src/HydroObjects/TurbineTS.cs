/*
 * Releases a turbine discharge that follows a user-defined Time-Q series, switched on and off by
 * the upstream level with a hysteresis between the Hon and Hoff thresholds. PrepareComputation
 * sets the operating state and a starting discharge from the initial states. ComputeOutput then
 * picks each step's discharge from the series and the level, and AdvanceTime moves the series
 * clock forward by Dt. The operating flag and the previous Qturbine are the state carried from one
 * step to the next, and the discharge variation is derived from that previous value.
 */
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class TurbineTS : HydroObject
    {
        private readonly DataPoints mXY = new DataPoints();
        /// <summary>
        /// Clock used to read the Time-Q series; reset to zero in PrepareComputation and increased
        /// by Dt after each step.
        /// </summary>
        private double currentTime;
        private readonly Parameter mH;
        private readonly Parameter mHon;
        private readonly Parameter mHoff;
        private readonly Parameter mIsOperatingIni;
        private readonly Parameter mQvarIni;
        private readonly Parameter mQturbine;
        private readonly Parameter mQwanted;
        private readonly Parameter mHoutput;
        private readonly Result mDischargeVariationResult;
        private readonly Parameter mIsOperating;
        private readonly Parameter mDischargeVariation;
        /// <summary>
        /// Set when nothing is connected to the H input; the level tests are then bypassed and the
        /// turbine always runs at the wanted discharge.
        /// </summary>
        private bool levelNotAvailable;

        public TurbineTS() : base(ObjectsType.TurbineTS)
        {
            mXY.ParameterX.Initialize("Time", CategoryEnum.Time, UnitEnum.Hours);
            mXY.ParameterY.Initialize("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mXY.XDataFormat = DataPoints.AbscissaType.Number;
            mXY.Description = "Time-Q";
            Series.Add(mXY);

            mH = new Parameter { Name = "H", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Position = ParameterPosition.Upstream, ValueNotRequired = true };
            Inputs.Add(mH);

            mQturbine = new Parameter { Name = "Qturbine", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mQturbine);
            mQwanted = new Parameter { Name = "Qwanted", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.None };
            Outputs.Add(mQwanted);
            // Passes the upstream level through unchanged, so objects connected downstream can
            // still read it.
            mHoutput = new Parameter { Name = "H", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Position = ParameterPosition.EveryWhere, ValueNotRequired = true };
            Outputs.Add(mHoutput);

            mHon = new Parameter { Name = "Hon", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Value = 0 };
            mHon.RegisterParameterData(Type + mHon.Name, "Threshold in the level of the reservoir to start the turbine cycle ", mHon.Value, 0, double.PositiveInfinity);
            Parameters.Add(mHon);

            mHoff = new Parameter { Name = "Hoff", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Value = 0 };
            mHoff.RegisterParameterData(Type + mHoff.Name, "Threshold in the level of the reservoir to stop the turbine cycle ", mHoff.Value, 0, double.PositiveInfinity);
            Parameters.Add(mHoff);

            mIsOperatingIni = new Parameter { Name = "IsOperatingIni", Type = CategoryEnum.TrueFalse, Unit = UnitEnum.TrueFalse, Value = 1 };
            mIsOperatingIni.RegisterParameterData(Type + mIsOperatingIni.Name, "First suggested value for the turbine cycle", mIsOperatingIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mIsOperatingIni);

            mQvarIni = new Parameter { Name = "QvarIni", Type = CategoryEnum.FlowVariation, Unit = UnitEnum.CubicMetersPerSecondPerHour };
            mQvarIni.RegisterParameterData(Type + mQvarIni.Name, "Initial discharge variation", 0.0, double.NegativeInfinity, double.PositiveInfinity);
            InitialStates.Add(mQvarIni);

            mIsOperating = new Parameter { Name = "IsOperating", Type = CategoryEnum.TrueFalse, Unit = UnitEnum.TrueFalse, Value = 1 };
            mDischargeVariation = new Parameter { Name = "Qturbine variation", Type = CategoryEnum.FlowVariation, Unit = UnitEnum.CubicMetersPerSecondPerHour };

            Results.Add(new Result(mQturbine));
            Results.Add(new Result(mQwanted));
            Results.Add(new Result(mIsOperating) { CannotAverage = true, InitializationParameter = mIsOperatingIni });
            Results.Add(new Result(mH) {CannotAverage=true});
            mDischargeVariationResult = new Result(mDischargeVariation) { InitializationParameter = mQvarIni };
            Results.Add(mDischargeVariationResult);
        }

        internal override void CheckModelValidity()
        {
            // Check basic model
            base.CheckModelValidity();


           // The registered range of IsOperatingIni accepts any non-negative value, so every value
           // other than 0 and 1 is rejected here as fatal.
           if (mIsOperatingIni.Value != 0 && mIsOperatingIni.Value != 1)
            {
                ValidMessage m = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = "Turbine '" + Description + "' has a wrong initial condition (only 0-false or 1-true are accepted)."
                };
                ModelValidity.Messages.Add(m);
            }

            // Hon equal to Hoff is accepted; the band (Hoff, Hon] is then empty and the state
            // switches on that single threshold.
            if (mHon.Value < mHoff.Value)
            {
                ValidMessage m = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = "Turbine '" + Description + "' has a wrong parameters. Hon has to be higher than Hoff."
                };
                ModelValidity.Messages.Add(m);
            }

            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);

            currentTime = 0;
            mIsOperating.Value = (int)mIsOperatingIni.Value;
            // Qturbine is set back by one step of QvarIni so that the first variation equals
            // QvarIni: with 10 m3/s wanted at time 0, QvarIni 36 m3/s/h and Dt 600 s, Qturbine
            // starts at 10 - 6 = 4, and a first step at 10 m3/s gives (10 - 4) * 3600 / 600 = 36.
            if (mIsOperatingIni.Value == 1)
                mQturbine.Value = mXY.Interpolate(currentTime) - mQvarIni.Value * Dt / 3600;
            else // It is not active
                mQturbine.Value = 0;

            levelNotAvailable = !IsInputConnected(mH);
        }

        internal override void ComputeOutput()
        {
            // Take the value in every case
            mQwanted.Value = mXY.Interpolate(currentTime);

            // If there is no H, we have to open the turbine
            double q;
            // The start test comes first, so a missing level input always means operating,
            // whatever H holds.
            if (levelNotAvailable || mH.Value > mHon.Value)
            {
                q = mQwanted.Value;
                mIsOperating.Value = 1;
            }
            else if (mH.Value <= mHoff.Value)
            {
                q = 0;
                mIsOperating.Value = 0;
            }
            else // It is between (mHoff, mHon]
            {
                // Inside the band the previous step's state is kept: a turbine started above Hon
                // keeps running down to Hoff, and one stopped at Hoff stays off until the level
                // rises above Hon.
                if (mIsOperating.Value == 1)
                    q = mQwanted.Value;
                else
                    q = 0;
            }

            // Variation in m3/s per hour, taken against the previous step's discharge; it must be
            // computed before Qturbine is overwritten below.
            double variation = (q - mQturbine.Value) * 3600 / Dt;
            mDischargeVariation.Value = variation;
            mQturbine.Value = q;
            mHoutput.Value = mH.Value;

            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            base.AdvanceTime();

            // Advanced after the base step, so the next ComputeOutput reads the series at the next
            // time.
            currentTime = currentTime + Dt;
        }

        internal override void CheckResultValidity()
        {
            //Check Base model
            base.CheckResultValidity();

            Result r = Results.FirstOrDefault(rr => rr.Parameter.Name.Equals(mIsOperating.Name));

            if (r != null)
            {
                // Warns when the first stored operating state differs from IsOperatingIni, for
                // example an initial value of 1 while the level at the start is at or below Hoff.
                if (r.GetValues().First() != mIsOperatingIni.Value)
                {
                    ValidMessage m = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Warning,
                        Message = $"{Type}: The Initial Operating State in '{Description}' cannot be accomplished with the current data and has not been considered to '{r.GetValues().First()}'."
                    };
                    ResultValidity.Messages.Add(m);
                }
            }


            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // Consumes the version line without checking it.
            sr.ReadLine();

            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("TurbineTS");
            // A fixed version string is written; Read skips this line, so its value has no effect
            // on loading.
            sw.WriteLine("4.001");

            base.Write(sw);
        }
    }
}
