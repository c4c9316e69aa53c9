/*
 * Models a demand drawn from a flow. The demand comes from the sensor value, with Default QDemand
 * registered as the default parameter, and it is served from the upstream flow QUp. ComputeOutput
 * splits the flow drawn into losses and delivered flow, consumes part of the delivered flow and
 * passes everything else downstream. It also stores demand, delivery, unmet demand and coverage as
 * results. The legacy text Read and Write convert the separator in the stored sensor name to the
 * form held in memory and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// The consumer hydraulic object specifies the demand which is attached to that object.
    /// </summary>
    public class Consumer : HydroObjectWithSensor
    {
        /// <summary>
        /// Inputs and outputs connected to neighbouring objects; QLosses and QConsumed are outputs
        /// placed EveryWhere rather than at one end.
        /// </summary>
        private readonly Parameter mQUp;
        private readonly Parameter mQDown;
        private readonly Parameter mQLosses;
        private readonly Parameter mQConsumed;
        private readonly Parameter mQDefaultDemand;
        private readonly Parameter mLossRate;
        private readonly Parameter mConsumptionRate;
        private readonly Parameter mQDemand;
        private readonly Parameter mQDelivered;
        private readonly Parameter mQUnmetDemand;
        private readonly Parameter mDemandCoverage;

        public Consumer()
            : base(ObjectsType.Consumer)
        {
            SensorCategory = CategoryEnum.Flow;
            SensorUnit = UnitEnum.CubicMetersPerSecond;

            // add inputs and outputs
            mQUp = new Parameter {Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream};
            Inputs.Add(mQUp);
            mQDown = new Parameter {Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream};
            Outputs.Add(mQDown);
            mQLosses = new Parameter { Name = "QLosses", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere};
            Outputs.Add(mQLosses);
            mQConsumed = new Parameter {Name = "QConsumed", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere};
            Outputs.Add(mQConsumed);

            // defined data for upstream flow parameter
            mQDefaultDemand = new Parameter { Name = "Default QDemand", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream };
            // Registered with bounds 0 to positive infinity, and set as the object's
            // DefaultParameter below.
            mQDefaultDemand.RegisterParameterData(Type + mQDefaultDemand.Name,
                "Default consumpion demand, only used if no data exists in the database",
                mQDefaultDemand.Value, 0, Double.PositiveInfinity);
            Parameters.Add(mQDefaultDemand);
            DefaultParameter = mQDefaultDemand;
            // Bounded to 0..1 because ComputeOutput divides the demand by 1 - LossRate and scales
            // the drawn flow by it.
            mLossRate = new Parameter {Name = "LossRate", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0};
            mLossRate.RegisterParameterData(Type + mLossRate.Name, "Loss rate applied to the supplied flow QLoss = LossRate * QSupplied",
                mLossRate.Value, 0, 1);
            Parameters.Add(mLossRate);
            // Defaults to 1, so all delivered flow is consumed and none of it returns downstream
            // unless this is lowered.
            mConsumptionRate = new Parameter {Name = "ConsumptionRate", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1};
            mConsumptionRate.RegisterParameterData(Type + mConsumptionRate.Name, "Consumption rate: QConsumed = ConsumptionRate * QDelivered",
                mConsumptionRate.Value, 0, 1);
            Parameters.Add(mConsumptionRate);

            // variables for partial solving
            mQDemand = new Parameter {Name = "QDemand", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond};
            // Like QDemand above, these are not in Inputs or Outputs; ComputeOutput fills them and
            // they are only stored as results.
            mQDelivered = new Parameter { Name = "QDelivered", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond };
            mQUnmetDemand = new Parameter { Name = "QUnmetDemand", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond };
            mDemandCoverage = new Parameter { Name = "DemandCoverage", Type = CategoryEnum.Percentage, Unit = UnitEnum.Percent };

            // initialize results
            Results.Add(new Result(mQDown));
            Results.Add(new Result(mQLosses));
            Results.Add(new Result(mQConsumed));
            Results.Add(new Result(mQDemand));
            Results.Add(new Result(mQDelivered));
            Results.Add(new Result(mQUnmetDemand));
            Results.Add(new Result(mDemandCoverage));
        }


        /// <summary>
        /// The upstream draw needed to cover the demand after losses is QDemand / (1 - LossRate),
        /// capped at QUp. Example: demand 9, LossRate 0.1, ConsumptionRate 1 and QUp 20 give a draw
        /// of 10, delivered 9, losses 1, consumed 9, QDown 10, unmet 0 and coverage 100. With QUp 5
        /// instead: draw 5, delivered 4.5, losses 0.5, consumed 4.5, QDown 0, unmet 4.5 and
        /// coverage 50.
        /// </summary>
        internal override void ComputeOutput()
        {
            mQDemand.Value = SensorValue;
            var lr = mLossRate.Value;
            var cr = mConsumptionRate.Value;
            var deliv = Math.Min(mQDemand.Value / (1 - lr), mQUp.Value);
            mQDelivered.Value = deliv * (1 - lr);
            mQLosses.Value = deliv * lr;
            mQConsumed.Value = mQDelivered.Value * cr;
            // QDown carries the flow not drawn plus the delivered flow not consumed, QDelivered *
            // (1 - ConsumptionRate).
            mQDown.Value = mQUp.Value - mQLosses.Value - mQConsumed.Value;
            mQUnmetDemand.Value = mQDemand.Value - mQDelivered.Value;
            // When the demand is 0, coverage is reported as 0 instead of dividing by zero.
            mDemandCoverage.Value = (mQDemand.Value != 0.0) ? 100 * mQDelivered.Value / (mQDemand.Value) : 0.0;
            base.ComputeOutput();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // This line is discarded; in the layout Write produces, the version text sits here.
            sr.ReadLine();
            var s = sr.ReadLine();
            if (s != null)
            {
                // Only the last '|' becomes ' * ', and only if it is not the first character, so
                // 'A|B' is held as 'A * B'.
                var ul = s.LastIndexOf("|", StringComparison.Ordinal);
                if (ul > 0)
                {
                    s = s.Remove(ul, 1).Insert(ul, " * ");
                }
            }
            SensorName = s;
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // SensorName needs to be modified before saving
            // " * " → "|"
            string SensorNameFormat = SensorName;
            // This is the inverse of Read: the last ' * ' after position 0 becomes '|', so 'A * B'
            // is written as 'A|B'. A null name is written unchanged.
            int ul = SensorNameFormat == null ? -1 : SensorNameFormat.LastIndexOf(" * ", StringComparison.Ordinal);
            if (ul > 0)
            {
                SensorNameFormat = SensorNameFormat.Remove(ul, " * ".Length).Insert(ul, "|");
            }
            // Read skips only one line ahead of the sensor name.
            sw.WriteLine("Consumer");
            sw.WriteLine("4.001");
            sw.WriteLine(SensorNameFormat);
            base.Write(sw);
        }
    }
}
