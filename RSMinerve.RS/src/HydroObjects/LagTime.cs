using System;
using System.Collections.Generic;
using System.IO;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Routes inflow by delaying it: the outflow is the inflow of Lag seconds earlier, with Lag
    /// rounded to whole time steps. Before the first delayed value arrives, the outflow is QIni.
    /// </summary>
    public class LagTime : HydroObject, IReach
    {
        private readonly Parameter mInflow;
        private readonly Parameter mOutflow;
        private readonly Parameter mLag;
        private readonly Parameter mQIni;

        private readonly Queue<double> flows = new Queue<double>();
        private double appliedLag;

        public LagTime()
            : base(ObjectsType.LagTime)
        {
            mInflow = new Parameter { Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream };
            Inputs.Add(mInflow);
            mOutflow = new Parameter { Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mOutflow);

            mLag = new Parameter { Name = "Lag", Type = CategoryEnum.Time, Unit = UnitEnum.Seconds, Value = 3600 };
            mLag.RegisterParameterData(Type + mLag.Name, "Lag time", mLag.Value, 0, double.PositiveInfinity);
            Parameters.Add(mLag);

            mQIni = new Parameter { Name = "QIni", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Value = 0.1 };
            mQIni.RegisterParameterData(Type + mQIni.Name, "Initial discharge", mQIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(mQIni);

            Results.Add(new Result(mOutflow) { InitializationParameter = mQIni });
            Results.Add(new Result(mInflow));
        }

        public Parameter Inflow => mInflow;

        public Parameter Outflow => mOutflow;

        public Parameter InitialFlow => mQIni;

        /// <summary>
        /// A lag reach has no geometry, so these return null and conversions skip them.
        /// </summary>
        public Parameter Length => null;

        public Parameter Width => null;

        public Parameter Slope => null;

        public Parameter StricklerCoefficient => null;

        public Parameter InverseSideSlope => null;

        public Parameter SubReaches => null;

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // The negated test also rejects NaN.
            if (!(mLag.Value >= 0))
            {
                ModelValidity.Messages.Add(new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("{0} ({1}) should have a lag of zero or more ({2} >= 0).", Description, TypeDescription, mLag.Name)
                });
            }
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // The lag in whole steps, e.g. 5400 s with dt = 3600 s gives 2 steps (halves go to
            // the even count). The queue holds that many flows, starting with QIni.
            int n = (int)Math.Round(mLag.Value / dt);
            appliedLag = n * dt;
            flows.Clear();
            for (int i = 0; i < n; i++)
                flows.Enqueue(mQIni.Value);
            mOutflow.Value = mQIni.Value;
        }

        internal override void ComputeOutput()
        {
            // Enqueue before dequeue, so with a lag of 0 steps the outflow is this step's inflow.
            flows.Enqueue(mInflow.Value);
            mOutflow.Value = flows.Dequeue();
            base.ComputeOutput();
        }

        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();
            if (IsActive && Math.Abs(appliedLag - mLag.Value) > 1e-9)
            {
                ResultValidity.Messages.Add(new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = string.Format("Lag of {0} was rounded from {1} s to {2} s to match the simulation time step.", Description, mLag.Value, appliedLag)
                });
            }
            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("LagTime");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // Discards the version line before the base data.
            sr.ReadLine();
            base.Read(sr);
        }
    }
}
