/*
 * Models a reach that delays discharge by a whole number of simulation steps. PrepareComputation
 * turns the Lag parameter into a step count and pre-fills a first-in first-out queue with the
 * initial flow. Each ComputeOutput pushes the current inflow, pops the oldest value as outflow and
 * adds both flows to running sums. SaveStep stores the averages of those sums as results and
 * resets them, and EndComputation empties the queue. The validity checks reject a negative lag and
 * warn when rounding to the time step changed it.
 */
using System.Collections.Generic;
using System.Windows;
using RSMinerve.RS.HydroObjects.Base;
using Category = RSMinerve.Base.CategoryEnum;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Represents a reach that transports discharge from a point to another taking into account a lag time.
    /// </summary>

    public class Reach : HydroObject, IReach
    {
        private readonly Parameter mQUp;
        private readonly Parameter mQDown;
        private readonly Parameter mLag;
        private readonly Parameter mQIni;
        /// <summary>
        /// Holds the inflows still in transit; between steps its length equals the lag expressed in
        /// steps.
        /// </summary>
        private readonly Queue<double> flowQueue = new Queue<double>();
        private readonly Result mQDownResult;
        private readonly Result mQUpResult;
        /// <summary>
        /// Number of computed steps since the last save, used as the divisor for the averaged
        /// results.
        /// </summary>
        private int xCount;
        private double xQDown;
        private double xQUp;
        /// <summary>
        /// Lag actually applied after rounding to the time step, in the same unit as mLag.
        /// </summary>
        private double lag;

        /// <summary>
        /// Creates a new reach element
        /// </summary>
        public Reach() : base(ObjectsType.Reach)
        {
            mQUp = new Parameter(Category.Discharge, "QUp", UnitEnum.CubicMetersPerSecond);
            mQUp.Position = ParameterPosition.Upstream;
            Inputs.Add(mQUp);

            mQDown = new Parameter(Category.Discharge, "QDown", UnitEnum.CubicMetersPerSecond);
            mQDown.Position = ParameterPosition.Downstream;
            Outputs.Add(mQDown);

            mLag = new Parameter(Category.Time, "Lag", UnitEnum.Hours);
            mLag.Value = 0;
            Parameters.Add(mLag);

            mQIni = new Parameter(Category.InitialState, "QIni", UnitEnum.CubicMetersPerSecond);
            mQIni.Value = 0;
            InitialStates.Add(mQIni);

            mQDownResult = new Result(new Parameter(Category.Discharge, "QDown", UnitEnum.CubicMetersPerSecond));
            Results.Add(mQDownResult);

            mQUpResult = new Result(new Parameter(Category.Discharge, "QUp", UnitEnum.CubicMetersPerSecond));
            Results.Add(mQUpResult);

        }

        /// <summary>
        /// Returns the drawing used on the network map
        /// </summary>
        public override DataTemplate Image => Application.Current.Resources["XamlReach"] as DataTemplate;

        /// <summary>
        /// Reach discharge inflow at upstream node (flow before lag time)
        /// </summary>
        public Parameter Inflow => mQUp;

        /// <summary>
        /// Reach discharge outflow at downstream node (flow after lag time)
        /// </summary>
        public Parameter Outflow => mQDown;

        /// <summary>
        /// Reach discharge at simulation initialization
        /// </summary>
        public Parameter InitialFlow => mQIni;

        /// <summary>
        /// null
        /// </summary>
        public Parameter Length => null;

        /// <summary>
        /// null
        /// </summary>
        public Parameter Width => null;

        /// <summary>
        /// null
        /// </summary>
        public Parameter Slope => null;

        /// <summary>
        /// null
        /// </summary>
        public Parameter StricklerCoefficient => null;

        /// <summary>
        /// null
        /// </summary>
        public Parameter InverseSideSlope => null;

        internal override void CheckModelValidity(ref ModelValidity validity)
        {
            base.CheckModelValidity(ref validity);

            // Written as a negated comparison so that a NaN lag is also reported as fatal.
            if (!(mLag.Value >= 0))
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message = string.Format("Lag of reach {0} is not valid", Description)
                };
                validity.Messages.Add(message);
            }
        }

        internal override void PrepareComputation(double dt, double dtSave)
        {
            // Rounds the lag to a whole number of steps, e.g. Lag 0.5 with dt 10 gives round(3) =
            // 3 steps, while Lag 0.25 with dt 10 gives round(1.5) = 2 steps because Math.Round
            // rounds halves to even.
            var n = (int)System.Math.Round(mLag.Value * 60 / dt);
            // Converts the step count back, so the 0.25 case becomes 2 * 10 / 60 ≈ 0.333 and later
            // raises the result warning.
            lag = n * dt / 60;
            for (var i = 0; i < n; i++)
            {
                // Pre-filling with QIni makes the first n outflows equal the initial flow before
                // any inflow reaches the downstream end.
                flowQueue.Enqueue(mQIni.Value);
            }

            base.PrepareComputation(dt, dtSave);
        }

        internal override void ComputeOutput()
        {
            // Enqueueing before dequeueing keeps the queue from being empty when n is 0, so the
            // outflow then equals the current inflow.
            flowQueue.Enqueue(mQUp.Value);
            xQUp += mQUp.Value;
            mQDown.Value = flowQueue.Dequeue();
            xQDown += mQDown.Value;
            xCount++;
        }

        internal override void SaveStep()
        {

            // Reports the mean of every step computed since the last save rather than only the
            // last step's value.
            mQUpResult.Add(xQUp / xCount);
            mQDownResult.Add(xQDown / xCount);
            xQUp = 0;
            xQDown = 0;
            xCount = 0;
        }

        internal override void EndComputation()
        {
            // Clearing lets the next PrepareComputation start from exactly n fresh initial values.
            flowQueue.Clear();
        }


        internal override void CheckResultValidity(ref ResultValidity validity)
        {
            base.CheckResultValidity(ref validity);

            // Any difference between the requested and the rounded lag is reported as a warning.
            if (System.Math.Abs(lag - mLag.Value) > 1e-19)
            {
                var message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = string.Format("Lag of reach {0} changed from {1} {3} to {2} {3} to match simulation time step", Description, mLag.Value, lag, RSMinerve.Base.EnumDescriptionConverter.GetEnumDescription(mLag.Unit))
                };
                validity.Messages.Add(message);
            }
        }

        internal override List<double> GetInitialConditionsFromModel()
        {
            return new List<double>() { mQIni.Value };
        }
        internal override List<double> GetInitialConditionsFromResults(double index)
        {
            // Uses the interpolated outflow result at the given index as the initial flow for a
            // later run.
            return new List<double>() { LinearInterpolatationFromResult(mQDownResult, index) };
        }

        internal override void SetInitialConditions(List<double> icList)
        {
            mQIni.Value = icList[0];
        }
    }
}
