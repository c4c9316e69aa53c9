using System;
using System.IO;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// GR4J rainfall-runoff model (Perrin, Michel and Andréassian, 2003): a production store of
    /// capacity X1, percolation, the unit hydrographs UH1 and UH2 of base X4 and 2·X4, and a
    /// routing store of capacity X3 with the groundwater exchange X2. X1 and X3 are in mm, X2 in
    /// mm/day and X4 in days; the stores S and R are saved in m. The daily equations are applied to
    /// the step Dt: percolation, exchange and routing outflow are the integrals of their daily laws
    /// over Dt, and the unit hydrographs are sampled every Dt.
    /// </summary>
    public class GR4J : HydroObject, IHydrologicalModel
    {
        private readonly Parameter mP;
        private readonly Parameter mETP;
        private readonly Parameter mA;
        private readonly Parameter mX1;
        private readonly Parameter mX2;
        private readonly Parameter mX3;
        private readonly Parameter mX4;

        private readonly Parameter mSIni;
        private readonly Parameter mRIni;

        private readonly Parameter mQtot;
        private readonly Parameter mETR;
        private readonly Parameter mS;
        private readonly Parameter mR;

        public GR4J()
            : base(ObjectsType.GR4J)
        {
            IsConvertible = true;
            // Inputs and outputs carry m/s and m3/s values, as in the other hydrological models.
            mP = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mP);
            mETP = new Parameter { Name = "ETP", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.Upstream };
            Inputs.Add(mETP);

            mQtot = new Parameter { Name = "Qtot", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQtot);
            mETR = new Parameter { Name = "ETR", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mETR);

            mA = new Parameter { Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Value = 1000000 };
            mA.RegisterParameterData(Type + mA.Name, "Surface of the basin", mA.Value, 0, double.PositiveInfinity);
            Parameters.Add(mA);
            mX1 = new Parameter { Name = "X1", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 350 };
            mX1.RegisterParameterData(Type + mX1.Name, "Capacity of the production store", mX1.Value, 100, 1200);
            Parameters.Add(mX1);
            mX2 = new Parameter { Name = "X2", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay, Value = 0 };
            mX2.RegisterParameterData(Type + mX2.Name, "Groundwater exchange coefficient", mX2.Value, -5, 3);
            Parameters.Add(mX2);
            mX3 = new Parameter { Name = "X3", Type = CategoryEnum.Height, Unit = UnitEnum.Millimeters, Value = 90 };
            mX3.RegisterParameterData(Type + mX3.Name, "Capacity of the routing store", mX3.Value, 20, 300);
            Parameters.Add(mX3);
            mX4 = new Parameter { Name = "X4", Type = CategoryEnum.Time, Unit = UnitEnum.Days, Value = 1.7 };
            mX4.RegisterParameterData(Type + mX4.Name, "Time base of the unit hydrograph UH1", mX4.Value, 0.5, 4);
            Parameters.Add(mX4);

            mSIni = new Parameter { Name = "SIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mSIni.RegisterParameterData(Type + mSIni.Name, "Initial level of the production store", mSIni.Value, 0, 1.2);
            InitialStates.Add(mSIni);
            mRIni = new Parameter { Name = "RIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Value = 0 };
            mRIni.RegisterParameterData(Type + mRIni.Name, "Initial level of the routing store", mRIni.Value, 0, 0.3);
            InitialStates.Add(mRIni);

            mS = new Parameter { Name = "S", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            mR = new Parameter { Name = "R", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };

            Results.Add(new Result(mQtot));
            Results.Add(new Result(mETR));
            Results.Add(new Result(mS) { CannotAverage = true, InitializationParameter = mSIni });
            Results.Add(new Result(mR) { CannotAverage = true, InitializationParameter = mRIni });
        }

        #region hydrological model access

        public Parameter Precipitation { get { return mP; } }
        public Parameter Temperature { get { return null; } }
        public Parameter Evapotranspiration { get { return mETP; } }
        public Parameter Area { get { return mA; } }
        /// <summary>
        /// GR4J has none of the following states or parameters, so each returns null.
        /// </summary>
        public Parameter S { get { return null; } }
        public Parameter CFR { get { return null; } }
        public Parameter SInt { get { return null; } }
        public Parameter SMin { get { return null; } }
        public Parameter SPh { get { return null; } }
        public Parameter ThetaCri { get { return null; } }
        public Parameter bp { get { return null; } }
        public Parameter Tcp1 { get { return null; } }
        public Parameter Tcp2 { get { return null; } }
        public Parameter Tcf { get { return null; } }
        public Parameter L { get { return null; } }
        public Parameter Jo { get { return null; } }
        public Parameter Kr { get { return null; } }
        public Parameter Runoff { get { return mQtot; } }
        public Parameter SWEIni { get { return null; } }
        public Parameter ThetaIni { get { return null; } }
        public Parameter HrIni { get { return null; } }

        #endregion

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // X1, X3 and X4 divide the equations, so each must be positive.
            foreach (var parameter in new[] { mX1, mX3, mX4 })
            {
                if (parameter.Value <= 0)
                {
                    ModelValidity.Messages.Add(new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Fatal,
                        Message = string.Format("{0} ({1}) should have a positive {2}.", Description, TypeDescription, parameter.Name)
                    });
                }
            }
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // Stores are kept in mm inside the model; SIni and RIni are in m.
            s = Math.Min(Math.Max(mSIni.Value * 1000, 0), mX1.Value);
            r = Math.Max(mRIni.Value * 1000, 0);
            mS.Value = s / 1000;
            mR.Value = r / 1000;
            // Fraction of a day covered by one step, e.g. 1/24 for Dt = 3600 s.
            tau = Dt / 86400;
            uh1 = UnitHydrograph(mX4.Value, 1);
            uh2 = UnitHydrograph(mX4.Value, 2);
            // uhStore1[k] is the water UH1 still has to release k steps from now.
            uhStore1 = new double[uh1.Length];
            uhStore2 = new double[uh2.Length];
        }

        internal override void ComputeOutput()
        {
            double x1 = mX1.Value;
            double x3 = mX3.Value;
            // Rainfall and evapotranspiration over the step, in mm.
            double p = Math.Max(mP.Value, 0) * 1000 * Dt;
            double e = Math.Max(mETP.Value, 0) * 1000 * Dt;

            // Interception: P and E cancel, and only one of net rainfall pn or net evaporation en
            // remains.
            double pn = Math.Max(p - e, 0);
            double en = Math.Max(e - p, 0);
            double ratio = s / x1;
            double ps = 0;
            double es = 0;
            if (pn > 0)
            {
                double t = Math.Tanh(pn / x1);
                ps = x1 * (1 - ratio * ratio) * t / (1 + ratio * t);
            }
            else if (en > 0)
            {
                double t = Math.Tanh(en / x1);
                es = s * (2 - ratio) * t / (1 + (1 - ratio) * t);
            }
            sNext = Math.Min(Math.Max(s - es + ps, 0), x1);

            // Percolation integrates dS/dt = -S^5 / (4 (9/4 X1)^4) over the step; over one day this
            // is the published S [1 - (1 + (4/9 S/X1)^4)^-1/4].
            double perc = sNext * (1 - Math.Pow(1 + tau * Math.Pow(4.0 / 9.0 * sNext / x1, 4), -0.25));
            sNext -= perc;
            double pr = perc + pn - ps;

            // 90 % of Pr goes through UH1 to the routing store, 10 % through UH2 to direct flow.
            for (int k = 0; k < uh1.Length; k++)
                uhStore1[k] += 0.9 * pr * uh1[k];
            for (int k = 0; k < uh2.Length; k++)
                uhStore2[k] += 0.1 * pr * uh2[k];
            double q9 = uhStore1[0];
            double q1 = uhStore2[0];

            // Groundwater exchange X2 (R/X3)^3.5, in mm/day scaled to the step.
            double f = mX2.Value * Math.Pow(r / x3, 3.5) * tau;
            rNext = Math.Max(r + q9 + f, 0);
            // Routing outflow integrates dR/dt = -R^5 / (4 X3^4) over the step; over one day this
            // is the published R [1 - (1 + (R/X3)^4)^-1/4].
            double qr = rNext * (1 - Math.Pow(1 + tau * Math.Pow(rNext / x3, 4), -0.25));
            rNext -= qr;
            double qd = Math.Max(q1 + f, 0);

            // mm per step to m3/s over the area, and mm per step to m/s.
            mQtot.Value = (qr + qd) / 1000 * mA.Value / Dt;
            mETR.Value = (e - en + es) / 1000 / Dt;
            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            s = sNext;
            r = rNext;
            mS.Value = s / 1000;
            mR.Value = r / 1000;
            // The unit hydrograph stores move one step on; the first entry was released.
            Array.Copy(uhStore1, 1, uhStore1, 0, uhStore1.Length - 1);
            uhStore1[uhStore1.Length - 1] = 0;
            Array.Copy(uhStore2, 1, uhStore2, 0, uhStore2.Length - 1);
            uhStore2[uhStore2.Length - 1] = 0;
            base.AdvanceTime();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // Discards the version line before the base data.
            sr.ReadLine();
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("GR4J");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        /// <summary>
        /// Ordinates of UH1 (baseFactor 1, base X4) or UH2 (baseFactor 2, base 2·X4) for the step
        /// tau: the differences of the S-curves SH1(t) = (t/X4)^2.5 and SH2(t) = 0.5 (t/X4)^2.5 up
        /// to X4, 1 - 0.5 (2 - t/X4)^2.5 up to 2·X4, at t = 1, 2, … steps. They add up to 1.
        /// </summary>
        private double[] UnitHydrograph(double x4, int baseFactor)
        {
            int n = Math.Max(1, (int)Math.Ceiling(baseFactor * x4 / tau - 1e-9));
            var ordinates = new double[n];
            double previous = 0;
            for (int k = 0; k < n; k++)
            {
                double t = Math.Min((k + 1) * tau / x4, baseFactor);
                double sh = baseFactor == 1 ? Math.Pow(t, 2.5)
                    : t <= 1 ? 0.5 * Math.Pow(t, 2.5) : 1 - 0.5 * Math.Pow(2 - t, 2.5);
                ordinates[k] = sh - previous;
                previous = sh;
            }
            return ordinates;
        }

        #region attributes

        private double s;
        private double r;
        private double sNext;
        private double rNext;
        private double tau;
        private double[] uh1;
        private double[] uh2;
        private double[] uhStore1;
        private double[] uhStore2;

        #endregion
    }
}
