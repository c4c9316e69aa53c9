// Description Courte : Ce fichier contient les classes permettant la modélisation du ruissellement de surface sur un plan incliné.

using System;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Class permettant la simulation du ruissellement de surface sur un plan incliné.
    /// Le débit est calculé avec la formule de Strickler à partir de la lame d'eau du réservoir de surface.
    /// </summary>
    public class SWMM : HydroObject, IHydrologicalModel
    {
        private const double fivethird = 5.0 / 3.0;

        /// <summary>
        /// Accesseur Precipitation
        /// </summary>
        public Parameter Precipitation
        {
            get { return this.mNetPrec; }
        }

        /// <summary>
        /// Accesseur Temperature
        /// </summary>
        public Parameter Temperature
        {
            // Interface members with no counterpart in this model return null, here and in the
            // other null accessors.
            get { return null; }
        }

        /// <summary>
        /// Accesseur Evapotranspiration
        /// </summary>
        public Parameter Evapotranspiration
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur Area
        /// </summary>
        public Parameter Area
        {
            get { return this.mA; }
        }

        /// <summary>
        /// Accesseur S
        /// </summary>
        public Parameter S
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur CFR
        /// </summary>
        public Parameter CFR
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur SInt
        /// </summary>
        public Parameter SInt
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur SMin
        /// </summary>
        public Parameter SMin
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur SPh
        /// </summary>
        public Parameter SPh
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur ThetaCri
        /// </summary>
        public Parameter ThetaCri
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur bp
        /// </summary>
        public Parameter bp
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur Tcp1
        /// </summary>
        public Parameter Tcp1
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur Tcp2
        /// </summary>
        public Parameter Tcp2
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur Tcf
        /// </summary>
        public Parameter Tcf
        {
            get { return null; }
        }

        /// <summary>
        /// Accessor L
        /// </summary>
        public Parameter L
        {
            get { return this.mL; }
        }

        /// <summary>
        /// Accessor Jo
        /// </summary>
        public Parameter Jo
        {
            get { return this.mJ0; }
        }

        /// <summary>
        /// Accessor Kr
        /// </summary>
        public Parameter Kr
        {
            get { return this.mK; }
        }

        /// <summary>
        /// Accesseur Runoff
        /// </summary>
        public Parameter Runoff
        {
            get { return this.mQ; }
        }

        /// <summary>
        /// Accesseur SWEIni
        /// </summary>
        public Parameter SWEIni
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur ThetaIni
        /// </summary>
        public Parameter ThetaIni
        {
            get { return null; }
        }

        /// <summary>
        /// Accesseur HrIni
        /// </summary>
        public Parameter HrIni
        {
            get { return this.mHIni; }
        }

        private Parameter mNetPrec;
        private Parameter mA;
        private Parameter mL;
        private Parameter mJ0;
        private Parameter mK;
        private Parameter mHIni;
        private Parameter mQ;
        private Parameter mH;

        private double B;
        private double sqrtJo;

        /// <summary>
        /// Constructor
        /// Définie les paramètres généraux.
        /// </summary>
        public SWMM() : base(ObjectsType.SWMM)
        {
            //To make sure that data can be moved to a production or catchment node
            IsConvertible = true;

            //Definition des parametres
            this.mNetPrec = new Parameter() { Name = "P", Type = CategoryEnum.PrecipitationHeight, Unit = UnitEnum.Millimeters, Position = ParameterPosition.Upstream };
            Inputs.Add(mNetPrec);

            this.mQ = new Parameter() { Name = "Q", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQ);

            this.mH = new Parameter() { Name = "H", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Position = ParameterPosition.Downstream };
            Outputs.Add(mH);

            this.mA = new Parameter() { Name = "A", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Value = 1000000.0 };
            this.mA.RegisterParameterData(Type + mA.Name, "Surface of runoff", this.mA.Value, 0.0, double.PositiveInfinity);
            Parameters.Add(mA);

            this.mL = new Parameter() { Name = "L", Type = CategoryEnum.Length, Unit = UnitEnum.Meters, Value = 1000.0 };
            this.mL.RegisterParameterData(Type + mL.Name, "Length of the plane", this.mL.Value, 0.0, double.PositiveInfinity);
            Parameters.Add(mL);

            this.mJ0 = new Parameter() { Name = "J0", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.01 };
            this.mJ0.RegisterParameterData(Type + mJ0.Name, "Runoff slope", this.mJ0.Value, 0.0, double.PositiveInfinity);
            Parameters.Add(mJ0);

            this.mK = new Parameter() { Name = "K", Type = CategoryEnum.None, Unit = UnitEnum.StricklerUnit, Value = 2.0 };
            this.mK.RegisterParameterData(Type + mK.Name, "Strickler coefficient", this.mK.Value, 0.1, 90.0);
            Parameters.Add(mK);

            //Definition etat initial
            this.mHIni = new Parameter() { Name = "HIni", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            this.mHIni.RegisterParameterData(Type + mHIni.Name, "Initial water level downstream of the surface", this.mHIni.Value, 0.0, double.PositiveInfinity);
            InitialStates.Add(mHIni);

            //Results
            Results.Add(new Result(mQ) );
            // H is the state carried between steps and starts from HIni.
            Results.Add(new Result(mH) { CannotAverage = true, InitializationParameter = this.mHIni });
        }

        /// <summary>
        /// Méthode de préparation du calcul
        /// Définit l'état initial et les constantes du calcul
        /// </summary>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            //Calls the generic method
            base.PrepareComputation(dt, dtSave, dtCount);

            //Reads the H
            this.mH.Value = mHIni.Value;

            //Precomputation of constants
            B = this.mA.Value / this.mL.Value;
            // B is the plane width A/L, e.g. A = 1e6 m2 and L = 1000 m give 1000 m. √J0 is cached
            // because it stays constant during the run.
            this.sqrtJo = Math.Sqrt(this.mJ0.Value);
            // A negative initial depth is clamped for the same reason as in AdvanceTime.
            this.mH.Value = Math.Max(this.mH.Value, 0.0);
        }

        /// <summary>
        /// Méthode de calcul de la sortie
        /// </summary>
        internal override void ComputeOutput()
        {
            //Computes the outputs
            this.mQ.Value = this.B * this.mK.Value * this.sqrtJo * Math.Pow(this.mH.Value, SWMM.fivethird);
            // The cap 0.5·H·A/Dt is the stored volume A·H/2 released over one step, so a step
            // never releases more than the plane holds. Example: H = 0.01 m, A = 1e6 m2 and Dt =
            // 600 s give a cap of 8.33 m3/s.
            this.mQ.Value = Math.Min(this.mQ.Value, 0.5 * this.mH.Value * this.mA.Value / Dt);

            //Calls the generic method
            base.ComputeOutput();
        }

        /// <summary>
        /// Méthode permettant d'évoluer dans le temps
        /// </summary>
        internal override void AdvanceTime()
        {
            //Reads the boundary conditions
            double P = this.mNetPrec.Value;

            //Mass balance
            this.mH.Value = this.mH.Value + Dt * 2.0 * (P - this.mK.Value * this.sqrtJo * Math.Pow(this.mH.Value, SWMM.fivethird) / this.mL.Value);
            // Keeps H non-negative after an overshoot. Math.Pow of a negative base with exponent
            // 5/3 returns NaN, which would spread into Q.
            this.mH.Value = Math.Max(this.mH.Value, 0.0);

            //Calls the generic method
            base.AdvanceTime();
        }

        /// <summary>
        /// Lecture de l'objet dans un fichier où sont stockées toutes les informations relatives à l'étude
        /// </summary>
        /// <param name="sr">Le flux de lecture</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            Double Version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            //Compatibility before version 4
            if (Version < 4)
            {
                //Adds a temporary S input
                Parameter paramS = new Parameter() { Name = "S", Type = CategoryEnum.Surface, Unit = UnitEnum.SquaredMeters, Position = ParameterPosition.Upstream };
                // Old files carry an extra S input, so a temporary one is added to give base.Read
                // a slot for it.
                this.Inputs.Add(paramS);

                //Adds the zone parameter before incertitudes
                Parameter paramZon = new Parameter() { Name = "Zone", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0.0 };
                // In old files Zone is stored as the fifth parameter.
                this.Parameters.Insert(4, paramZon);
            }

            base.Read(sr);

            //Compatibility before version 4
            if (Version < 4)
            {
                //Sets zone parameter to zone property and removes it from the parameters
                this.Zone = RSApplication.ToInvariantString(this.Parameters[4].Value);
                // Zone moves to its property. The temporary S input, at index 1 after P, is
                // removed below.
                this.Parameters.RemoveAt(4);

                //Removes the temporary S input
                this.Inputs.RemoveAt(1);
            }
        }

        /// <summary>
        /// Ecriture de l'objet dans le fichier créé par l'utilisateur pour une étude
        /// </summary>
        /// <param name="sw">Le flux d'écriture</param>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("SWMM");
            // Read parses this version line; below 4 the old layout is rebuilt temporarily.
            sw.WriteLine("4.001");
            base.Write(sw);
        }
    }
}
