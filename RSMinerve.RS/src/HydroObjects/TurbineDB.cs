/*
 * Simulates a turbine that takes its wanted discharge from a required flow sensor and switches on
 * and off with the upstream level H using two thresholds. PrepareComputation seeds the on/off
 * state and a starting Qturbine from the initial states and notes whether H is connected.
 * ComputeOutput then picks the turbined flow each step, records its hourly change against the
 * previous step and echoes H as an output. CheckModelValidity rejects initial states other than 0
 * or 1 and an Hon below Hoff, and CheckResultValidity warns when the first recorded state differs
 * from the requested one.
 */
using System;
using System.IO;
using System.Linq;

using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Wanted discharge turbine class 
    /// </summary>
    public class TurbineDB : HydroObjectWithSensor
    {
        #region Private readonly backing fields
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
        /// Set in PrepareComputation when H has no upstream connection. ComputeOutput then runs at
        /// the wanted flow on every step, whatever Hon and Hoff are.
        /// </summary>
        private bool levelNotAvailable;
        #endregion

        #region Constructors
        /// <summary>
        /// Default construtor
        /// </summary>
        public TurbineDB()
            : base(ObjectsType.TurbineDB)
        {
            SensorCategory = CategoryEnum.Flow;
            SensorUnit = UnitEnum.CubicMetersPerSecond;
            // The wanted discharge is read from this flow sensor as SensorValue on every step.
            SensorIsRequired = true;
            // H is marked ValueNotRequired. When it is not connected, the level logic is bypassed.
            mH = new Parameter { Name = "H", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Position = ParameterPosition.Upstream,ValueNotRequired=true};
            mH.RegisterParameterData(Type+mH.Name, "Altitude", mH.Value, 0);
            Inputs.Add(mH);

            mQturbine = new Parameter { Name = "Qturbine", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mQturbine);
            mQwanted = new Parameter { Name = "Qwanted", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.None };
            Outputs.Add(mQwanted);

            // Output copy of the upstream level, written each step from mH. It shares the name H
            // with the input.
            mHoutput = new Parameter { Name = "H", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Position = ParameterPosition.EveryWhere, ValueNotRequired = true };
            Outputs.Add(mHoutput);

               // Hon and Hoff bound a hysteresis band. Validation rejects Hon below Hoff, while
               // equal values leave no band at all.
               mHon = new Parameter { Name = "Hon", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Value = 0 };
             mHon.RegisterParameterData(Type + mHon.Name, "Threshold in the level of the reservoir to start the turbine cycle ", mHon.Value, 0);
                Parameters.Add(mHon);
                mHoff = new Parameter { Name = "Hoff", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Value = 0 };
             mHoff.RegisterParameterData(Type + mHoff.Name, "Threshold in the level of the reservoir to stop the turbine cycle ", mHoff.Value, 0);
                Parameters.Add(mHoff);

                // Defaults to 1, so a new turbine starts operating. Only 0 or 1 pass validation.
                mIsOperatingIni = new Parameter { Name = "IsOperatingIni", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
             mIsOperatingIni.RegisterParameterData(Type + mIsOperatingIni.Name, "First suggested value for the turbine cycle", mIsOperatingIni.Value, 0);
                InitialStates.Add(mIsOperatingIni);
                mQvarIni = new Parameter { Name = "QvarIni", Type = CategoryEnum.FlowVariation, Unit = UnitEnum.CubicMetersPerSecondPerHour };
             // Unlike the other registrations, this one passes bounds of negative and positive
             // infinity, so a negative initial variation is within range.
             mQvarIni.RegisterParameterData(Type + mQvarIni.Name, "Initial discharge variation", 0, double.NegativeInfinity, double.PositiveInfinity);
                InitialStates.Add(mQvarIni); 
                //Simulation Results
                mIsOperating = new Parameter { Name = "IsOperating", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
             mDischargeVariation = new Parameter { Name = "Qturbine variation", Type = CategoryEnum.FlowVariation, Unit = UnitEnum.CubicMetersPerSecondPerHour };
                Results.Add(new Result(mQturbine));
                Results.Add(new Result(mQwanted));
                // The status is flagged CannotAverage. Both the status and the variation take
                // their initialization from the matching initial-state parameter.
                Results.Add(new Result(mIsOperating) { CannotAverage = true, InitializationParameter = mIsOperatingIni });

                Results.Add(new Result(mHoutput) { CannotAverage = true });
                mDischargeVariationResult = new Result(mDischargeVariation) { InitializationParameter = mQvarIni };
                Results.Add(mDischargeVariationResult);
        }
        #endregion

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // The comparison is exact, so a fractional value such as 0.5 is reported as fatal.
            if (mIsOperatingIni.Value != 0 && mIsOperatingIni.Value != 1)
            {
                var msg = new ValidMessage
                              {
                                  Category = ValidMessage.MessageCategoryEnum.Fatal,
                                  Message =
                                      @"Turbine '" + Description +
                                      @"' has a wrong initial condition (only 0-false or 1-true are accepted)."
                              };
                ModelValidity.Messages.Add(
                    msg);
            }
            // Equality is allowed. With Hon equal to Hoff, any H either exceeds Hon or is at most
            // Hoff, so the turbine switches with no dead band.
            if (mHon.Value < mHoff.Value)
            {
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message =
                        @"Turbine '" +Description +
                        @"' has a wrong parameters. Hon has to be higher than Hoff."
                };
                ModelValidity.Messages.Add(
                    msg);
            }
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        /// <summary>
        /// Prepare the turbine for simulation
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="dtSave"></param>
        /// <param name="dtCount"></param>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // The status carries over between steps, so it must be seeded here before the first
            // ComputeOutput.
            mIsOperating.Value = (int)mIsOperatingIni.Value;
            if (mIsOperatingIni.Value == 1) 
            {
                // Qturbine is pre-set so the first step reproduces QvarIni. With a constant sensor
                // value of 10, QvarIni 36 and Dt 600, it becomes 10 - 36*600/3600 = 4, and
                // (10-4)*3600/600 = 36. When the initial state is off, Qturbine starts at 0.
                mQturbine.Value = SensorValue - mQvarIni.Value * Dt / 3600;
            }
            else
            {
                mQturbine.Value = 0;
            }
            // The connection is checked once per run and cached for ComputeOutput.
            levelNotAvailable = !IsInputConnected(mH);
        }
        internal override void ComputeOutput()
        {
            // Qwanted follows the sensor on every step even while the turbine is off, so the
            // results show both what was asked and what was turbined.
            mQwanted.Value = SensorValue;
            double qturbine;
            if (levelNotAvailable)
            {
                qturbine = mQwanted.Value;
                mIsOperating.Value = 1;
            }
            else if (mH.Value > mHon.Value)
            {
                // Above Hon the turbine runs and its state is set on. For example, with Hon 500
                // and Hoff 495, H 501 gives Qwanted with state 1, and H 495 gives 0 with state 0.
                qturbine = mQwanted.Value;
                mIsOperating.Value = 1;
            }
            else if (mH.Value <= mHoff.Value)
            {
                qturbine = 0;
                mIsOperating.Value = 0;
            }
            else
            {
                // Between Hoff and Hon the previous state is kept. A turbine that switched off at
                // 495 therefore stays off at 497 until H rises above Hon, and one that was running
                // at 501 keeps running at 497.
                qturbine = mIsOperating.Value == 1 ? mQwanted.Value : 0;
            }
            // Uses the previous step's Qturbine before it is overwritten. With Dt 600, a drop from
            // 10 to 0 gives (0-10)*3600/600 = -60.
            mDischargeVariation.Value = (qturbine - mQturbine.Value) * 3600 / Dt;
            mQturbine.Value = qturbine;
            mHoutput.Value = mH.Value;
            base.ComputeOutput();
        }

        internal override void EndComputation()
        {
            
        }
        
        
        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();
            // The status result is found by name. If none is found, no warning is produced.
            var status = Results.FirstOrDefault(rr => rr.Parameter.Name.Equals(@"IsOperating"));
            // Only the first stored status value is compared with IsOperatingIni. When they
            // differ, the warning names that first value.
            if (status != null && status.GetValues().First() != mIsOperatingIni.Value) //Warning if different to InitialStatus
            {
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message =
                        string.Format(
                            "{0}: The Initial Operating State in '{1}' cannot be accomplished with the current data and has not been considered to '{2}'.",
                            Type, Description, status.GetValues().First())
                };
                ResultValidity.Messages.Add(
                    msg);
            }
            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }        
        /// <summary>
        /// Read an unique data value set from .VAR file
        /// </summary>
        /// <param name="sr">StreamReader</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.",false)]
        internal override void Read(StreamReader sr)
        {
            // This line is discarded without parsing, before the sensor name line.
            sr.ReadLine(); //Type
            // Replace "|" by " * "
            var readLine = sr.ReadLine();
            if (readLine != null)
            {
                // Only the last "|" is replaced, and only when it is not the first character. So
                // "Basin|Q1" becomes "Basin * Q1", while "|Q1" is kept as is.
                var i = readLine.LastIndexOf("|", StringComparison.Ordinal);
                if (i > 0)
                {
                    readLine = readLine.Remove(i, 1).Insert(i, " * ");
                }
            }
            // A null line at the end of the stream leaves SensorName null.
            SensorName = readLine;
            base.Read(sr);

        }
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            var sensor = SensorName;
            // Reverses Read: the last " * " goes back to "|", so "A * B * C" is written as "A *
            // B|C". A null name gives -1 and is written as an empty line.
            var i = sensor == null ? -1 : sensor.LastIndexOf(@" * ", StringComparison.Ordinal);
            if (i > 0)
            {
                sensor = sensor.Remove(i, @" * ".Length).Insert(i, "|");
            }

            sw.WriteLine("TurbineDB");
            // The version line is written before the sensor name.
            sw.WriteLine(@"4.001");
            sw.WriteLine(sensor);
            base.Write(sw);
        }
    }
}
