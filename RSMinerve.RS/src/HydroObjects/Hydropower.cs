using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Plant whose net head is the reservoir level minus plant altitude minus penstock friction
    /// loss. From that head it derives power, energy and revenue, priced by the sensor value.
    /// </summary>
    public class Hydropower : HydroObjectWithSensor, IHydroObjectWithIndicators
    {
        private const double g = 9.81;          // [m/s2]
        private const double waterDensity = 1000;     // [kg/m3]
        private readonly Parameter mZwater;
        private readonly Parameter mQ;

        /// <summary>
        /// Efficiency against discharge; its largest Q also caps the discharge used in
        /// ComputeOutput.
        /// </summary>
        private readonly DataPoints mDischargePerformance = new DataPoints();
        /// <summary>
        /// Generated from D, K and ν by GenerateFrictionFactors, so it is read-only and kept out of
        /// Series.
        /// </summary>
        private readonly DataPoints mFrictionFactor = new DataPoints();
        private double qMaxFromDischargePerformance;
        private bool qMaxFromDischargePerformanceExceeded;
        private bool hydraulicCapacityExceeded;

        // if we are in a flow regime other than fully rough for all reynolds numbers,
        // we need to evaluate how the friction factor is behaving for a wider range of Reynolds.
        // In a previous version, we were taking samples as fractions of the maximum Q
        // which could cause super tangent slopes on the curve. Now for the critical 
        // numbers, which are reynolds 2300 & 4000, we are also taking sample Q for those Reynolds 
        // at laminar level & Q for reynolds 4000 at turbulent level.
        // A constant number of points was added in 18.0 to fix problems related to very low discharge values.
        private const int nbOfLaminarPts = 5;
        private const int nbOfTurbulentPts = 45;

        private double zplant = 100;
        private readonly Parameter mZplant;
        private double length = 1000;
        private readonly Parameter mL;
        private double diameter = 0.5;
        private readonly Parameter mD;
        private readonly double kRoughness = 0.0003;
        private readonly Parameter mK;
        private readonly double kinematicViscosity = 0.000_001_5;
        private readonly Parameter mNu;
        private readonly Parameter mPower;
        private readonly Parameter mRevenue;
        private readonly Parameter mHnet;

        //====== variables for electricity prices ======
        private readonly Parameter mElectricityPrice;

        #region Indicators
        public List<Indicator> Indicators { get; } = new List<Indicator>();
        public Indicator CumulatedEnergy { get; }
        public Indicator CumulatedRevenue { get; }
        #endregion


        public Hydropower() : base(ObjectsType.Hydropower)
        {
            SensorCategory = CategoryEnum.ElectrityPrice;
            SensorUnit = UnitEnum.EuroPerKilowatthour;

            mZwater = new Parameter
            {
                Name = "Zwater",
                Type = CategoryEnum.Altitude,
                Unit = UnitEnum.MetersAboveSeaLevel,
                Position = ParameterPosition.Upstream,
                Flow = FlowEnum.Data
            };
            Inputs.Add(mZwater);

            mQ = new Parameter
            {
                Name = "Q",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Upstream,
                Flow = FlowEnum.Data
            };
            Inputs.Add(mQ);

            // Performance
            mDischargePerformance.ParameterX.Initialize("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mDischargePerformance.ParameterY.Initialize("η-Performance", CategoryEnum.None, UnitEnum.None);
            mDischargePerformance.Description = "Q-η";
            Series.Add(mDischargePerformance);

            // friction factors
            mFrictionFactor.ParameterX.Initialize("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mFrictionFactor.ParameterY.Initialize("λ-Friction factor", CategoryEnum.Frictionfactor, UnitEnum.None);
            mFrictionFactor.IsReadOnly = true;
            mFrictionFactor.Description = "Q-λ";

            // Parameters
            mZplant = new Parameter { Name = "Zplant", Type = CategoryEnum.Altitude, Unit = UnitEnum.MetersAboveSeaLevel, Value = zplant };
            mZplant.RegisterParameterData(Type + mZplant.Name, "Altitude of the Hydropower plant", mZplant.Value, 0, double.PositiveInfinity);
            Parameters.Add(mZplant);

            mL = new Parameter { Name = "L", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = length };
            mL.RegisterParameterData(Type + mL.Name, "Penstock length", mL.Value, 0, double.PositiveInfinity);
            Parameters.Add(mL);

            mD = new Parameter { Name = "D", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = diameter };
            mD.RegisterParameterData(Type + mD.Name, "Penstock diameter", mD.Value, 0, double.PositiveInfinity);
            mD.Value = diameter;
            Parameters.Add(mD);

            mK = new Parameter { Name = 'K'.ToString(), Type = CategoryEnum.Roughness, Unit = UnitEnum.Meters, Value = kRoughness };
            mK.RegisterParameterData(Type + mK.Name, "Penstock roughness f(Reynolds(Q))", mK.Value, 0, double.PositiveInfinity);
            Parameters.Add(mK);

            mNu = new Parameter { Name = 'ν'.ToString(), Type = CategoryEnum.KinematicViscosity, Unit = UnitEnum.SquaredMeterPerSecond, Value = kinematicViscosity };
            mNu.RegisterParameterData(Type + mNu.Name, "Kinematic viscosity", mNu.Value, 0, double.PositiveInfinity);
            Parameters.Add(mNu);

            var pricePar = new Parameter { Name = "Default Price", Type = CategoryEnum.ElectrityPrice, Unit = UnitEnum.EuroPerKilowatthour, Value = 0.05 };
            pricePar.RegisterParameterData(Type + pricePar.Name, "Default Electricity price", pricePar.Value, 0, double.PositiveInfinity);
            Parameters.Add(pricePar);
            DefaultParameter = pricePar;

            // Outputs
            mPower = new Parameter { Name = "Power", Type = CategoryEnum.Power, Unit = UnitEnum.Megawatt, Position = ParameterPosition.Downstream };
            Outputs.Add(mPower);
            mRevenue = new Parameter { Name = "Revenue", Type = CategoryEnum.Revenue, Unit = UnitEnum.EuroPerHour, Position = ParameterPosition.Downstream };
            Outputs.Add(mRevenue);

            mHnet = new Parameter { Name = "Hnet", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            // Electricity price is only a result because we have no NextStatement to forecast it. If it were possible, it should be an input. 
            mElectricityPrice = new Parameter { Name = "ElectricityPrice", Type = CategoryEnum.ElectrityPrice, Unit = UnitEnum.EuroPerKilowatthour };

            // Results
            Results.Add(new Result(mPower));
            Results.Add(new Result(mRevenue));
            Results.Add(new Result(mElectricityPrice));
            Results.Add(new Result(mHnet));

            // Indicators
            CumulatedEnergy = new Indicator { Name = "Cumulated energy", Type = CategoryEnum.Energy, Unit = UnitEnum.Gigawatthour, ObjectiveValue = double.PositiveInfinity };
            CumulatedEnergy.RegisterIndicatorData(Type + CumulatedEnergy.Name, "Total power generated", CumulatedEnergy.ObjectiveValue, 0, double.PositiveInfinity);
            Indicators.Add(CumulatedEnergy);


            CumulatedRevenue = new Indicator
            {
                Name = "Cumulated revenue",
                Type = CategoryEnum.Energy,
                Unit = UnitEnum.CHF,
                ObjectiveValue = double.PositiveInfinity
            };
            CumulatedRevenue.RegisterIndicatorData(Type + CumulatedRevenue.Name, "Total revenue generated", CumulatedRevenue.ObjectiveValue, 0, double.PositiveInfinity);
            Indicators.Add(CumulatedRevenue);
        }

        /// <summary>
        /// Builds the friction table and qMax before validation, and so before any computation
        /// interpolates them.
        /// </summary>
        internal override void CheckModelValidity()
        {
            // Preparation
            GenerateFrictionFactors();

            // Check basic model
            base.CheckModelValidity();
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);

            hydraulicCapacityExceeded = false;

            qMaxFromDischargePerformanceExceeded = false;

            // ComputeOutput uses these cached copies, while Lambda, Reynolds and CriticalFlow read
            // mD, mK and mNu directly.
            zplant = mZplant.Value;
            length = mL.Value;
            diameter = mD.Value;

            CumulatedEnergy.Value = 0;
            CumulatedRevenue.Value = 0;
        }

        internal override void ComputeOutput()
        {
            double q = mQ.Value;
            // Discharge above the largest Q of the performance curve is clipped before friction,
            // efficiency and power are evaluated. The excess produces nothing and is reported as a
            // warning after the run.
            if (q > qMaxFromDischargePerformance)
            {
                q = qMaxFromDischargePerformance;
                qMaxFromDischargePerformanceExceeded = true;
            }

            double lamda = mFrictionFactor.Interpolate(q);
            var performance = mDischargePerformance.Interpolate(q);

            // Darcy Weisbach formula for friction loss in a pipe. This empirical relationship for f is used by popular authors such as Brater and King
            // Hf = f Length v^2 / (Diameter 2g) where Hf is used for friction loss. 
            // Using the definition of discharge: v = Q / A, so 
            // -> Hf = f Length Q^2 / A^2 / (Diameter * 2g)
            // replacing A by PI * Diameter^2 / 4, we get the equation below ...
            mHnet.Value = mZwater.Value - zplant - 8 * lamda * length * Math.Pow(q, 2) / (g * Math.Pow(Math.PI, 2) * Math.Pow(diameter, 5));

            // Worked loss term: λ = 0.02, L = 1000 m, Q = 0.5 m3/s and D = 0.5 m give 40 /
            // (9.81·π²·0.03125), about 13.2 m. A loss larger than the available head is clamped to
            // zero so power never turns negative, and it is flagged.
            if (mHnet.Value < 0)
            {
                hydraulicCapacityExceeded = true;
                mHnet.Value = 0;
            }


            // A reservoir below the plant already makes Hnet negative above, so this case also
            // raises the capacity warning.
            if (mZwater.Value < zplant)
            {
                mPower.Value = 0;
            }
            else
            {
                // Power in watts: η·ρ·Q·g·H with kg/m3, m3/s, m/s2 and m. For example, η = 0.9, Q
                // = 0.5 and Hnet = 100 give 441 450 W.
                mPower.Value = performance * waterDensity * q * g * mHnet.Value;
            }

            // Watt-seconds divided by 3.6e6 are kWh, so 441 450 W over Dt = 3600 s adds 441.45.
            CumulatedEnergy.Value += mPower.Value * Dt / (3.6e6);
            // Dividing by waterDensity, whose value is 1000, turns W into kW. Multiplied by a
            // price per kWh this gives an hourly amount: 441.45 kW at 0.05 is about 22.07 per
            // hour.
            mRevenue.Value = mPower.Value * SensorValue / waterDensity;
            // Dt/3600 is the number of hours in this step, turning the hourly amount into the
            // amount for the step.
            CumulatedRevenue.Value += mRevenue.Value * Dt / 3600;

            // 18.0 electricity price addition
            mElectricityPrice.Value = SensorValue;

            base.ComputeOutput();
        }

        internal override void CheckResultValidity()
        {
            //Check Base model
            base.CheckResultValidity();

            if (qMaxFromDischargePerformanceExceeded)
            {
                ValidMessage m = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = "The maximum discharge defined in the Discharge-Performance of '" + Description + "' has been attained."
                };
                ResultValidity.Messages.Add(m);
            }

            if (hydraulicCapacityExceeded)
            {
                ValidMessage m = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = "The hydraulic capacity of '" + Description + "' has been exceeded."
                };
                ResultValidity.Messages.Add(m);
            }

            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // Write stores 4.001, which is below 4.002, so files it writes are read without the
            // sensor line.
            double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            if (version >= 4.002)
            {
                string sensorName = sr.ReadLine();
                if (sensorName != null)
                {
                    // Only the last "|" becomes " * ". A name with none, or with it only at index
                    // 0, is kept unchanged.
                    int lastDelimIdx = sensorName.LastIndexOf("|", StringComparison.Ordinal);
                    if (lastDelimIdx > 0)
                        sensorName = sensorName.Remove(lastDelimIdx, 1).Insert(lastDelimIdx, " * ");
                }

                SensorName = sensorName;
            }

            mDischargePerformance.Read(sr);
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("Hydropower");
            sw.WriteLine("4.001");

            mDischargePerformance.Write(sw);
            base.Write(sw);
        }

        private void GenerateFrictionFactors()
        {
            // if for any reason, no characteristics have been input, pointless to try to generate
            // friction factors
            // takes the maximum discharge based on the discharge-performance curve.
            if (mDischargePerformance.Points.Count > 1)
            {
                qMaxFromDischargePerformance = 0;
                foreach (Point p in mDischargePerformance.Points)
                {
                    if (p.X > qMaxFromDischargePerformance)
                        qMaxFromDischargePerformance = p.X;
                }

                // Discharge at Re = 2300 for this penstock. D = 0.5 m and ν = 1.5e-6 give about
                // 1.35e-3 m3/s.
                double critflow = CriticalFlow();
                double stepQcrit = critflow / nbOfLaminarPts;

                // first the laminar flow (generated only once)
                // generate one point for Q = 2300 (laminar - the critical one)
                double Q = 0;
                mFrictionFactor.Points.Clear();
                // Five equal steps from critflow/5 up to critflow; all but the last fall in the
                // laminar branch of Lambda, and the last sits at Re ≈ 2300.
                for (int i = 0; i < nbOfLaminarPts; i++)
                {
                    Q = Q + stepQcrit;
                    mFrictionFactor.Points.Add(new Point(Q, Lambda(Reynolds(Q))));
                }
                // last critical point : Q = 4000 will also be reached at the end of the second loop

                // then the turbulent flow, based on the user max Q
                double step = (qMaxFromDischargePerformance - Q) / Math.Pow(10, 11); // the factor 11 is chosen to have the end result arbitrarily close to max Q. This way, we have a minimum number of steps to go to Q max.
                // Points are log-spaced above critflow, four per decade of step. At i = 43 the
                // exponent is 11, so Q reaches qMax up to rounding. At i = 44 the point lies about
                // 1.78 times the span past critflow, which keeps interpolation up to qMax inside
                // the table.
                for (int i = 0; i < nbOfTurbulentPts; i++)
                {
                    // Dividing by 4.0 keeps the exponent fractional; integer division would repeat
                    // each point four times.
                    Q = critflow + step * Math.Pow(10, ((i + 1) / 4.0));
                    mFrictionFactor.Points.Add(new Point(Q, Lambda(Reynolds(Q))));
                }
            }
        }

        /// <summary>
        /// Darcy friction factor: 64/Re below Re = 2300; otherwise Colebrook, solved by Newton's
        /// method starting from λ = 0.01.
        /// </summary>
        private double Lambda(double Re)
        {
            double loge10 = Math.Log(10);
            double lamda = 0.01;
            int it = 0;
            double rugositeRelative = mK.Value / mD.Value;

            if (Re < 2300)
            {
                // Re is never zero for table points, because Q starts one step above zero.
                lamda = 64 / Re;
            }
            else
            {
                //Colebrook Equation
                double x = lamda;                                                                                  // at t0 => lamda
                // f is the Colebrook residual 1/√λ + 2·log10(k/(3.7D) + 2.51/(Re√λ)), which is
                // zero at the solution. fprime is its derivative with respect to λ, used for
                // Newton steps.
                double f = Math.Sqrt(1 / x) + 2 * Math.Log(rugositeRelative / 3.7 + 2.51 / Re / Math.Sqrt(x)) / loge10;            // f(t0) => f0(lamda)
                double fprime = -0.5 / Math.Pow(x, 1.5) - 2.51 / loge10 / (rugositeRelative / 3.7 + 2.51 / Re / Math.Sqrt(x)) / Re / Math.Pow(x, 1.5);
                // while the function value is higher than the desired precision we improve the fonction value by calculating the next point
                while (Math.Abs(f) >= Math.Pow(10, -14) && it <= 1000)                                                                 //We do 1000 iterations max
                {
                    // instead of using the secant equation as the "textbook" shows, I found that using the derivative located on the t0 point was more efficient
                    x -= f / fprime;                                                                                // at tn+1
                    f = Math.Sqrt(1 / x) + 2 * Math.Log(rugositeRelative / 3.7 + 2.51 / Re / Math.Sqrt(x)) / loge10;// f(tn+1) = fn+1
                    fprime = -0.5 / Math.Pow(x, 1.5) - 2.51 / loge10 / (rugositeRelative / 3.7 + 2.51 / Re / Math.Sqrt(x)) / Re / Math.Pow(x, 1.5);
                    it += 1;
                }
                // The loop stops at |f| < 1e-14 or after 1001 passes, since it runs from 0 to
                // 1000. The last iterate is returned even when the tolerance was not reached.
                lamda = x;
            }

            return lamda;
        }

        private double Reynolds(double Q)
        {
            // Re = vD/ν with v = 4Q/(πD²), which is 4Q/(πDν).
            return Q / (Math.PI / 4 * mD.Value * mNu.Value);
        }

        private double CriticalFlow()
        {
            // Inverse of Reynolds at Re = 2300. 2300/4 is integer division, but it is exact (575).
            return 2300 / 4 * Math.PI * mD.Value * mNu.Value;
        }
    }
}
