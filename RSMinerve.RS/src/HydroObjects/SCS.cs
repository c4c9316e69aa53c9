/*
 * Simulates runoff from one catchment by turning a precipitation series into a discharge series.
 * PrepareComputation must run first: it sizes the flow buffer, resets the step counter and
 * cumulative depths, and derives the retention, initial loss, concentration time and peak time
 * from the parameters. Each ComputeOutput call then adds one step's rainfall, finds the new excess
 * depth, and spreads it over future steps of the buffer using the dimensionless unit hydrograph.
 * The current buffer slot becomes the Qtot output. The validity checks report the derived lag time
 * and initial loss, and the legacy text Read and Write handle a type and version header.
 */
using System;
using System.IO;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Hydrograph abstraction model based on the SCS Curve Number Method.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///     <item><description>SCS Curve Number Loss method (NRCS). (U.S. Department of Agriculture, Natural Resources Conservation Service, formerly Soil Conservation Service).</description></item>
    ///     <item><description>SCS Unit Hydrograph. (U.S. Department of Agriculture, Natural Resources Conservation Service, formerly Soil Conservation Service).</description></item>
    /// </list>
    /// </remarks>
    public class SCS : HydroObject
    {

        /// <summary>
        /// Upstream precipitation input. It is read once per step in ComputeOutput.
        /// </summary>
        private readonly Parameter mP;
        /// <summary>
        /// Dimensionless curve of Q/Qp against t/tp. Its last abscissa bounds how far each step's
        /// runoff is spread.
        /// </summary>
        private DataPoints mUnitHydrograph;
        private readonly Parameter mA;
        private readonly Parameter mCN;
        private readonly Parameter mL;
        private readonly Parameter mJ0;
        /// <summary>
        /// A negative value means Ia is derived from CN in PrepareComputation.
        /// </summary>
        private readonly Parameter mInitialAbstraction;
        /// <summary>
        /// A negative value means the concentration time is derived from L, CN and J0.
        /// </summary>
        private readonly Parameter mLagTime;

        /// <summary>
        /// Result-only values: cumulative rainfall depth and cumulative excess depth. They are not
        /// inputs or outputs.
        /// </summary>
        private readonly Parameter mPa;
        private readonly Parameter mPe;

        // Declaration used for compuation
        private double mS;
        private double mIa;
        private double mTotalRainfall;
        private double mJ0SquareRoot;
        private double mConcentrationTime;
        private double mPeakTime;
        private double mQp;
        private readonly Parameter mQtot;
        /// <summary>
        /// Convolution buffer with one slot per simulation step. Later slots collect contributions
        /// from earlier rainfall before they are read.
        /// </summary>
        private double[] mTempFlow;
        private double mdt;
        private int mdtCount;
        /// <summary>
        /// Count of steps after which the unit hydrograph reaches its last point. It is kept as a
        /// double and compared directly in the loop bound.
        /// </summary>
        private double tmaxIndex;
        /// <summary>
        /// Index of the current step in mTempFlow. It is reset in PrepareComputation and advanced
        /// once per ComputeOutput.
        /// </summary>
        private int counter = 0;


        /// <summary>
        /// Initializes a new instance of the <see cref="SCS"/> class.
        /// </summary>
        public SCS() : base(ObjectsType.SCS)
        {
            IsConvertible = true;

            // Add inputs
            mP = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerHour, Position = ParameterPosition.Upstream };
            Inputs.Add(mP);

            // Add Outputs
            mQtot = new Parameter { Name = "Qtot", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQtot);

            // Add Parameters
            mA = new Parameter { Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredKilometers, Value = 1000000 };
            mA.RegisterParameterData(Type + mA.Name, "Surface", mA.Value, 0, double.PositiveInfinity);
            Parameters.Add(mA);
            mCN = new Parameter { Name = "CN", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 65 };
            mCN.RegisterParameterData(Type + mCN.Name, "Curve Number", mCN.Value, 30, 100);
            Parameters.Add(mCN);
            mL = new Parameter { Name = "L", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = 1000 };
            mL.RegisterParameterData(Type + mL.Name, "Width of the plane", mL.Value, 0, double.PositiveInfinity);
            Parameters.Add(mL);
            mJ0 = new Parameter { Name = "J0", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.01 };
            mJ0.RegisterParameterData(Type + mJ0.Name, "Runoff slope", mJ0.Value, 0, double.PositiveInfinity);
            Parameters.Add(mJ0);

            mInitialAbstraction = new Parameter { Name = "Ia", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = -1 }; 
            mInitialAbstraction.RegisterParameterData(Type + mInitialAbstraction.Name, "Initial abstraction (Set Ia = -1 to automatically compute Ia based on CN)", mInitialAbstraction.Value, 0, 100);
            Parameters.Add(mInitialAbstraction);
            mLagTime = new Parameter { Name = "Tl", Type = CategoryEnum.Time, Unit = UnitEnum.Seconds, Value = -1 };
            mLagTime.RegisterParameterData(Type + mLagTime.Name, "Lag time (Set Tl = -1 to automatically compute Tl based on watershed parameters)", mLagTime.Value, 0, double.PositiveInfinity);
            Parameters.Add(mLagTime);

            // Add Series
            mUnitHydrograph = new DataPoints(new double[] { 0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.8, 2, 2.2, 2.4, 2.6, 2.8, 3, 3.5, 4, 4.5, 5 },
                                            new float[] { 0, 0.03F, 0.10F, 0.19F, 0.31F, 0.47F, 0.66F, 0.82F, 0.93F, 0.99F, 1, 0.99F, 0.93F, 0.86F, 0.78F, 0.68F, 0.56F, 0.39F, 0.28F, 0.207F, 0.147F, 0.107F, 0.077F, 0.055F, 0.025F, 0.011F, 0.005F, 0 });
            mUnitHydrograph.ParameterX.Initialize("t/tp", CategoryEnum.None, UnitEnum.None);
            mUnitHydrograph.ParameterY.Initialize("Q/Qp", CategoryEnum.None, UnitEnum.None);
            mUnitHydrograph.Description = "Dimensionless unit hydrograph";
            Series.Add(mUnitHydrograph);

            mPa = new Parameter { Name = "P", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            mPe = new Parameter { Name = "Pe", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            Results.Add(new Result(mQtot));
            Results.Add(new Result(mPa));
            Results.Add(new Result(mPe));

        }

        // Getters:
        public Parameter Precipitation => mP;
        /// <summary>
        /// Members returning null have no counterpart in this model.
        /// </summary>
        public Parameter Temperature => null;
        public Parameter Evapotranspiration => null;
        public Parameter Area => mA;
        public Parameter S => null;
        public Parameter CFR => null;
        public Parameter SInt => null;
        public Parameter SMin => null;
        public Parameter SPh => null;
        public Parameter ThetaCri => null;
        public Parameter bp => null;
        public Parameter Tcp1 => null;
        public Parameter Tcp2 => null;
        public Parameter Tcf => null;
        public Parameter L => mL;
        public Parameter Jo => mJ0;
        public Parameter Kr => null;
        public Parameter Runoff => mQtot;

        public Parameter SWEIni => null;
        public Parameter ThetaIni =>  null;
        public Parameter HrIni => null;

        /// <summary>
        /// Validation for specific model
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // This only adds a note when Tl is negative. The actual lag time is only known after
            // PrepareComputation.
            if (IsActive && this.mUnitHydrograph.Points.Any() && mLagTime.Value < 0)
            {
                ValidMessage validMessage = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Note, Message = "Lag time calculated using SCS method when value < 0." };
                this.ModelValidity.Messages.Add(validMessage);
                this.OnPropertyChanged(() => this.ModelValidity);
                this.OnPropertyChanged(() => this.ModelValidityCategory);
            }

        }

        /// <summary>
        /// Initialisation use to setup variable for specific model
        /// </summary>
        /// <param name="dt">dt computed depending of object dependencies tree</param>
        /// <param name="dtSave">dt supposed for ResultTimeStep</param>
        /// <param name="dtCount">Count (dt supposed for ResultTimeStep) * (Count ResultTimeStep)</param>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            counter = 0;
            mdt = dt;
            // Converts the result horizon into simulation steps, rounding up so the buffer covers
            // it. For example, 100 saves of 600 s with dt = 60 s gives 1000 slots.
            mdtCount = (int)Math.Ceiling(dtCount * dtSave / dt);
            mTempFlow = new double[mdtCount];


            // Cumulative depths restart at zero so a second run does not carry over the previous
            // totals.
            mPe.Value = 0.0;
            mPa.Value = 0.0;

            // Compute potential maximum retention
            mS = (25400 - 254 * mCN.Value) / mCN.Value / 1000; // [m]

            // Auto mode sets Ia to 0.2 × S, so the default CN gives about 0.0274 m.
            if (mInitialAbstraction.Value < 0)
                mIa = 0.2 * mS;
            else
                mIa = mInitialAbstraction.Value;

            mTotalRainfall = 0.0;

            mJ0SquareRoot = Math.Sqrt(mJ0.Value);

            if (mLagTime.Value < 0)
            {
                // Defaults L = 1000, S ≈ 0.1368, J0 = 0.01 give 251.2 × 6.385^0.7 ≈ 919.8.
                // Dividing by 735 gives about 1.25, and multiplying by 3600 gives about 4505 s. J0
                // = 0 makes the divisor zero.
                mConcentrationTime = Math.Pow(mL.Value, 0.8)
                * Math.Pow(mS * 1000 / 25.4 + 1, 0.7) / (735 * mJ0SquareRoot * 10) * 3600; // [sec]
            }
            else
            {
                // A given Tl is treated as 0.6 × Tc, so Tc is recovered by dividing. The result
                // message reverses this.
                mConcentrationTime = mLagTime.Value / 0.6;
            }

            // With dt = 60 s and Tc ≈ 4505 s, tp ≈ 30 + 2703 = 2733 s.
            mPeakTime = dt / 2.0 + 0.6 * mConcentrationTime; // [sec]
            // With that tp, 2733 × 5 / 60 ≈ 227.8, so at most 228 future slots receive each step's
            // runoff.
            tmaxIndex = mPeakTime * mUnitHydrograph.Points[mUnitHydrograph.Points.Count() - 1].X / dt;
        }

        /// <summary>
        /// Employ the model
        /// </summary>
        internal override void ComputeOutput()
        {
            // Precipitation input per time step
            double PInput = mP.Value * mdt;
            // Rainfall accumulates over the whole run because the SCS excess formula works on
            // cumulative depth.
            mTotalRainfall += PInput;
            
            // Compute Pe (cumulated precipitaiton excess) with the SCS method
            double PExcessInput = (mTotalRainfall > mIa ? Math.Pow(mTotalRainfall - mIa, 2) / (mTotalRainfall - mIa + mS) - mPe.Value : 0); // [m]

            mPe.Value += PExcessInput;
            mPa.Value = mTotalRainfall;

            // Determine peak discharge
            mQp = 208 * mA.Value / 1000000 * PExcessInput / (mPeakTime / 3600);
            // The bound stops at the last buffer slot and at the end of the unit hydrograph,
            // whichever comes first. ComputeOutput must not be called more than mdtCount times per
            // run, because counter indexes the buffer directly.
            for (int i = 0; i <= Math.Min(mdtCount - counter - 1, tmaxIndex); i++)
            {
                // Slot counter + i receives Qp times the curve value at t/tp = i × dt / tp, which
                // superposes this step on earlier ones.
                mTempFlow[counter + i] += mQp * mUnitHydrograph.Interpolate(i * mdt / mPeakTime);
            }

            // The current slot is complete here, because all earlier steps have already added
            // their share to it.
            mQtot.Value = mTempFlow[counter];
            counter++;
            base.ComputeOutput();
        }

        /// <summary>
        /// Validation for specific model
        /// </summary>
        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();

            // calculated Tl value
            if (mLagTime.Value <= 0)
            {
                // Reports Tl as 0.6 × Tc, converted to the parameter's display unit and rounded to
                // one decimal.
                ValidMessage validMessage = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Note, Message = $"The lag time of '{Description}' Tl = {System.Math.Round(Units.Instance.Convert(mConcentrationTime * 0.6, UnitEnum.Seconds, mLagTime.CustomUnit), 1)}{RSMinerve.Base.Converters.EnumDescriptionConverter.GetEnumDescription(mLagTime.CustomUnit)} based SCS method." };
                this.ResultValidity.Messages.Add(validMessage);
            }

            // calculated Ia value
            if (mInitialAbstraction.Value <= 0)
            {
                // Reports the Ia used in computation, converted from metres to the display unit.
                ValidMessage validMessage = new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Note, Message = $"Initial abstraction (loss) of '{Description}' Ia = {System.Math.Round(Units.Instance.Convert(mIa, UnitEnum.Meters, mInitialAbstraction.CustomUnit), 1)}{RSMinerve.Base.Converters.EnumDescriptionConverter.GetEnumDescription(mInitialAbstraction.CustomUnit)} based on SCS method." };
                this.ResultValidity.Messages.Add(validMessage);
            }

            this.OnPropertyChanged(() => this.ResultValidity);
            this.OnPropertyChanged(() => this.ResultValidityCategory);
        }

        // Read
        ///<inheritdoc />
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // Discards the version line written by Write, so the base reader starts at the shared
            // data.
            sr.ReadLine(); // Version
            base.Read(sr);
        }

        // Write
        ///<inheritdoc />
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // The type tag and version must precede the base data, in the same order Read expects.
            sw.WriteLine("SCS");
            sw.WriteLine("4.001");
            base.Write(sw);
        }
    }
}
