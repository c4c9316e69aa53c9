using System;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    ///     Class defining the station element
    ///     A station is defined by its coordinates (x,y)
    ///     It also has radius of influence of stations and a minimum number of stations used to interpolate
    ///     It contains three types of parameters:
    ///     <li>Precipitation</li>
    ///     <li>Air temperature</li>
    ///     <li>Potential evapotranspiration</li>
    ///     For each, it saves all stations that are used to interpolate and defines the interpolation parameters:
    ///     <li>Coefficient</li>
    ///     <li>Gradient</li>
    /// </summary>
    public class Station : HydroObjectWithStation
    {
        #region Constants

        /// <summary>
        ///     Latent heat of vaporization [MJ.kg-1]
        /// </summary>
        private const double latentHeatOfVaporization = 2.26;

        /// <summary>
        ///     Density [kg.m-3]
        /// </summary>
        private const double waterDensity = 1000;

        #endregion Constants

        #region Constructor

        /// <summary>
        ///     Constructor of the class
        /// </summary>
        public Station() : base(ObjectsType.Station)
        {
            // Precipitations
            mSLPrec = new SuperStationCollection(CategoryEnum.Precipitation, true, true);
            // Temperatures
            mSLTemp = new SuperStationCollection(CategoryEnum.Temperature, false, false);
            // ETP
            mSLETP = new SuperStationCollection(CategoryEnum.ETP, true, false);

            //Adds them to Stations
            Stations.Add(mSLPrec);
            // Collections are added in the order precipitation, temperature, ETP. This matches
            // precipitationIndex 0, temperatureIndex 1 and etpIndex 2 used in ComputeOutput, so
            // keep the two in step.
            Stations.Add(mSLTemp);
            Stations.Add(mSLETP);

            // Defines interpolation ofr those
            SensorCategoriesToValidate.Add(CategoryEnum.Precipitation);
            SensorCategoriesToValidate.Add(CategoryEnum.Temperature);
            SensorCategoriesToValidate.Add(CategoryEnum.ETP);

            //Output parameters
            mP = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mP);
            mT = new Parameter { Name = "T", Type = CategoryEnum.Temperature, Unit = UnitEnum.DegreeCelsius, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mT);
            mETP = new Parameter { Name = "ETP", Type = CategoryEnum.ETP, Unit = UnitEnum.MillimetersPerDay, Position = ParameterPosition.EveryWhere, Flow = FlowEnum.Data };
            Outputs.Add(mETP);

            // Input/output parameters
            mXCoordinate = new Parameter { Name = "X", Type = CategoryEnum.None, Unit = UnitEnum.Meters, Value = 600000 };
            // Defaults are X 600000 m, Y 100000 m and Z 500 m. The registered ranges for the
            // coordinates are unbounded.
            mXCoordinate.RegisterParameterData(Type + mXCoordinate.Name, "Coordinate X of the virtual station", mXCoordinate.Value, double.NegativeInfinity, double.PositiveInfinity);
            Parameters.Add(mXCoordinate);
            mYCoordinate = new Parameter { Name = "Y", Type = CategoryEnum.None, Unit = UnitEnum.Meters, Value = 100000 };
            mYCoordinate.RegisterParameterData(Type + mYCoordinate.Name, "Coordinate Y of the virtual station", mYCoordinate.Value, double.NegativeInfinity, double.PositiveInfinity);
            Parameters.Add(mYCoordinate);
            mZCoordinate = new Parameter { Name = "Z", Type = CategoryEnum.None, Unit = UnitEnum.Meters, Value = 500 };
            mZCoordinate.RegisterParameterData(Type + mZCoordinate.Name, "Coordinate Z of the virtual station", mZCoordinate.Value, double.NegativeInfinity, double.PositiveInfinity);
            Parameters.Add(mZCoordinate);
            // Read treats Parameters[4] as the minimum number of stations, so the order X, Y, Z,
            // Radius, NoMinStations must not change.
            Parameters.Add(Radius);
            Parameters.Add(NoMinStations);
            mPrecipitationGradient = new Parameter { Name = "Gradient P", Type = CategoryEnum.AltitudinalGradient, Unit = UnitEnum.PerMeter, Value = 0 };
            mPrecipitationGradient.RegisterParameterData(Type + mPrecipitationGradient.Name, "Precipitation gradient", mPrecipitationGradient.Value, 0, 0.0002);
            Parameters.Add(mPrecipitationGradient);
            // The default of -0.0065 °C/m is -0.65 °C per 100 m of elevation. The registered range
            // is -0.008 to -0.003.
            mTemperatureGradient = new Parameter { Name = "Gradient T", Type = CategoryEnum.None, Unit = UnitEnum.TemperatureGradient, Value = -0.0065 };
            mTemperatureGradient.RegisterParameterData(Type + mTemperatureGradient.Name, "Temperature gradient", mTemperatureGradient.Value, -0.008, -0.003);
            Parameters.Add(mTemperatureGradient);
            mETPGradient = new Parameter { Name = "Gradient ETP", Type = CategoryEnum.AltitudinalGradient, Unit = UnitEnum.PerMeter, Value = 0 };
            mETPGradient.RegisterParameterData(Type + mETPGradient.Name, "ETP gradient", mETPGradient.Value, -0.00001, 0.00001);
            Parameters.Add(mETPGradient);
            mPrecipitationCoefficient = new Parameter { Name = "Coeff P", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
            mPrecipitationCoefficient.RegisterParameterData(Type + mPrecipitationCoefficient.Name, "Multiplying correction coefficient", mPrecipitationCoefficient.Value, 0.7, 1.3);
            Parameters.Add(mPrecipitationCoefficient);
            // The temperature coefficient is added (default 0, range -2 to 2). The precipitation
            // and ETP coefficients multiply (default 1).
            mTemperatureCoefficient = new Parameter { Name = "Coeff T", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0 };
            mTemperatureCoefficient.RegisterParameterData(Type + mTemperatureCoefficient.Name, "Addition correction coefficient", mTemperatureCoefficient.Value, -2, 2);
            Parameters.Add(mTemperatureCoefficient);
            mETPCoefficient = new Parameter { Name = "Coeff ETP", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
            mETPCoefficient.RegisterParameterData(Type + mETPCoefficient.Name, "Multiplying correction coefficient", mETPCoefficient.Value, 0.5, 1.5);
            Parameters.Add(mETPCoefficient);

            // Not saved parameters but in table
            mPcum = new Parameter { Name = "Pcum", Type = CategoryEnum.CumulativePrecipitation, Unit = UnitEnum.Meters, Position = ParameterPosition.EveryWhere };

            // Results parameters
            Results.Add(new Result(mP));
            Results.Add(new Result(mPcum) { CannotAverage = true });
            Results.Add(new Result(mT));
            Results.Add(new Result(mETP));
        }

        #endregion Constructor

        #region Public properties

        #region X/Y/Z
        /// <summary>
        ///     Sets or gets the coordinate X
        /// </summary>
        public override double XCoordinate
        {
            get
            {
                return mXCoordinate != null ? mXCoordinate.Value : 0;
            }
            set
            {
                if (mXCoordinate != null) mXCoordinate.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the coordinate Y
        /// </summary>
        public override double YCoordinate
        {
            get
            {
                return mYCoordinate != null ? mYCoordinate.Value : 0;
            }
            set
            {
                if (mYCoordinate != null) mYCoordinate.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the coordinate Z
        /// </summary>
        public override double ZCoordinate
        {
            get
            {
                return mZCoordinate != null ? mZCoordinate.Value : 0;
            }
            set
            {
                if (mZCoordinate != null) mZCoordinate.Value = value;
            }
        }
        #endregion X/Y/Z

        #region Gradient
        /// <summary>
        ///     Sets or gets the precipitation gradient
        /// </summary>
        public double GradientP
        {
            get
            {
                return mPrecipitationGradient.Value;
            }
            set
            {
                mPrecipitationGradient.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the temperature gradient
        /// </summary>
        public double GradientT
        {
            get
            {
                return mTemperatureGradient.Value;
            }
            set
            {
                mTemperatureGradient.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the ETP gradient
        /// </summary>
        public double GradientETP
        {
            get
            {
                return mETPGradient.Value;
            }
            set
            {
                mETPGradient.Value = value;
            }
        }
        #endregion Gradient

        #region Coefficients
        /// <summary>
        ///     Sets or gets the precipitation coefficient
        /// </summary>
        public double CoeffP
        {
            get
            {
                return mPrecipitationCoefficient.Value;
            }
            set
            {
                mPrecipitationCoefficient.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the temperature coefficient
        /// </summary>
        public double CoeffT
        {
            get
            {
                return mTemperatureCoefficient.Value;
            }
            set
            {
                mTemperatureCoefficient.Value = value;
            }
        }

        /// <summary>
        ///     Sets or gets the ETP coefficient
        /// </summary>
        public double CoeffETP
        {
            get
            {
                return mETPCoefficient.Value;
            }
            set
            {
                mETPCoefficient.Value = value;
            }
        }
        #endregion Coefficients

        #endregion Public properties

        #region Internal Methods
        #region IHydroObject

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // Reset before each run so the cumulative precipitation starts from zero.
            mPcum.Value = 0;
        }

        #endregion IHydroObject

        #region IHydroObjectWithStation
        public override void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            // Current gradients and coefficients are pushed into the collections before base
            // validation. Precipitation and ETP pass their gradient and multiplier in the second
            // and third slots. Temperature passes its gradient first, a multiplier of 1, and its
            // additive coefficient last.
            mSLPrec.UpdateVariables(0, mPrecipitationGradient.Value, mPrecipitationCoefficient.Value, 0);
            mSLTemp.UpdateVariables(mTemperatureGradient.Value, 0, 1, mTemperatureCoefficient.Value);
            mSLETP.UpdateVariables(0, mETPGradient.Value, mETPCoefficient.Value, 0);

            base.CheckInputValidity(dataset, dateStart, dateEnd);
        }
        #endregion IHydroObjectWithStation

        /// <summary>
        ///     Computes precipitation, temperature and potential evapotranspiration for the current time step
        /// </summary>
        internal override void ComputeOutput()
        {
            // A negative ETP coefficient is treated as 0, so the Turc, McGuinness, Oudin and
            // uniform results cannot turn negative through it. The Database method does not use
            // this value; its collection received the coefficient in CheckInputValidity.
            var etpCoefficient = Math.Max(mETPCoefficient.Value, 0);

            mP.Value = GetSensorValue(precipitationIndex);
            mT.Value = GetSensorValue(temperatureIndex);
            // Pcum grows by P times the step length, e.g. P = 2e-8 over Dt = 3600 adds 7.2e-5.
            mPcum.Value += mP.Value * Dt;

            switch (Settings.ETPMethod)
            {
                case ETPMethod.Database:
                    // With an empty ETP collection the output is 0 instead of a sensor value.
                    mETP.Value = mSLETP == null || mSLETP.Any() ? GetSensorValue(etpIndex) : 0;
                    break;
                case ETPMethod.Turc:
                    // Turc needs T > 0 because T/(T + 15) is zero or negative below that.
                    // McGuinness and Oudin scale with T + 5 and are cut off at -5 °C.
                    mETP.Value = mT.Value > 0 ? etpCoefficient * ETPCalculationTurc(CurrentDate, mT.Value) : 0;
                    break;
                case ETPMethod.McGuinness:
                    mETP.Value = mT.Value > -5 ? etpCoefficient * ETPCalculationMcGuinness(CurrentDate, mT.Value) : 0;
                    break;
                case ETPMethod.Oudin:
                    mETP.Value = mT.Value > -5 ? etpCoefficient * ETPCalculationOudin(CurrentDate, mT.Value) : 0;
                    break;
                case ETPMethod.UniformETP:
                    // mm/day to m/s
                    mETP.Value = etpCoefficient * Settings.DefaultETP / 86400000;
                    break;
            }

            // All outputs are set before base.ComputeOutput runs.
            base.ComputeOutput();
        }

        #endregion Internal Methods

        #region Parameters
        /// <summary>
        ///     X parameters
        /// </summary>
        private readonly Parameter mXCoordinate;

        /// <summary>
        ///     Y parameters
        /// </summary>
        private readonly Parameter mYCoordinate;

        /// <summary>
        ///     Z parameters
        /// </summary>
        private readonly Parameter mZCoordinate;

        /// <summary>
        ///     Precipitation parameter
        /// </summary>
        private readonly Parameter mP;

        /// <summary>
        ///     Air temperature parameter
        /// </summary>
        private readonly Parameter mT;

        /// <summary>
        ///     Potential evapotranspiration parameter
        /// </summary>
        private readonly Parameter mETP;

        /// <summary>
        ///     Precipitation gradient parameter
        /// </summary>
        private readonly Parameter mPrecipitationGradient;

        /// <summary>
        ///     Air temperature gradient parameter
        /// </summary>
        private readonly Parameter mTemperatureGradient;

        /// <summary>
        ///     Potential evapotranspiration gradient parameter
        /// </summary>
        private readonly Parameter mETPGradient;

        /// <summary>
        ///     Precipitation coefficient parameter
        /// </summary>
        private readonly Parameter mPrecipitationCoefficient;

        /// <summary>
        ///     Air temperature coefficient parameter
        /// </summary>
        private readonly Parameter mTemperatureCoefficient;

        /// <summary>
        ///     Potential evapotranspiration coefficient parameter
        /// </summary>
        private readonly Parameter mETPCoefficient;

        /// <summary>
        ///     Precipitation (cumulative)
        /// </summary>
        private readonly Parameter mPcum;

        #endregion Parameters

        #region SuperStations
        /// <summary>
        ///     Stations that will be used to compute precipitations
        /// </summary>
        private readonly SuperStationCollection mSLPrec;

        /// <summary>
        ///     Stations that will be used to compute temperature
        /// </summary>
        private readonly SuperStationCollection mSLTemp;

        /// <summary>
        ///     Stations that will be used to compute potential evapotranspiration
        /// </summary>
        private readonly SuperStationCollection mSLETP;
        #endregion SuperStations

        #region Variables

        private const int precipitationIndex = 0;
        private const int temperatureIndex = 1;
        private const int etpIndex = 2;

        #endregion Variables

        #region IXmlSerializable

        #region Read/Write Methods

        /// <summary>
        /// Method to read an object from the stream sr.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            var saveVersion = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // The value is taken before base.Read runs, so for old files the constructor's value
            // survives.
            var numberMinimum = Parameters[4].Value;
            // For files before version 4, the entry at index 4 is taken out while base.Read fills
            // the others. A new entry carrying the earlier value is then put back at index 4.
            if (saveVersion < 4)
            {
                Parameters.RemoveAt(4);
            }
            base.Read(sr);
            if (saveVersion < 4)
            {
                var nstmin = new Parameter { Name = "No. min. of stations", Type = CategoryEnum.Quantity, Unit = UnitEnum.None, Value = numberMinimum };
                Parameters.Insert(4, nstmin);
            }
        }

        /// <summary>
        /// Method to write an object in the stream sw.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // Version 4.001 is written, so Read never removes index 4 for files written here.
            sw.WriteLine("Station");
            //Save version
            sw.WriteLine("4.001");
            base.Write(sw);
        }
        #endregion Read/Write Methods

        #endregion IXmlSerializable

        #region Private methods for ETP

        /// <summary>
        ///     Formule de Turc
        /// </summary>
        /// <param name="date">Date du pas de temps</param>
        /// <param name="temperature">Température pour laquelle calculer l'ETP (°C)</param>
        /// <returns>ETP (m/s)</returns>
        private double ETPCalculationTurc(DateTime date, double temperature)
        {
            int m = date.Month;
            int y = date.Year;

            // Days in the month, e.g. 28 or 29 for February depending on the year.
            double day_nb = DateTime.DaysInMonth(y, m);
            double radiation = GetRadiation(date) * 86.004;
            // February uses 0.37, every other month 0.4.
            double coeffTurc = (m == 2) ? 0.37 : 0.4;

            // The divisor turns the monthly amount into m/s, e.g. 2.592e9 for a 30-day month. At
            // 15 °C the factor T/(T + 15) is 0.5.
            return coeffTurc * (temperature / (temperature + 15)) * (radiation + 50) / (day_nb * 24 * 3600 * waterDensity);
        }

        /// <summary>
        ///     Formule de McGuinness
        /// </summary>
        /// <param name="date">Date du pas de temps</param>
        /// <param name="temperature">Température pour laquelle calculer l'ETP (°C)</param>
        /// <returns>ETP (m/s)</returns>
        private double ETPCalculationMcGuinness(DateTime date, double temperature)
        {
            double radiation = GetRadiation(date) * 3.6; // [MJ.m-2.j-1]

            // Dividing radiation in MJ per m² per day by latent heat times density, then by 86400,
            // gives m/s. At 15 °C, (T + 5)/68 is about 0.294.
            return radiation / (latentHeatOfVaporization * waterDensity) * (temperature + 5) / 68 / 86400;
        }

        /// <summary>
        ///     Formule de Oudin
        /// </summary>
        /// <param name="date">Date du pas de temps</param>
        /// <param name="temperature">Température pour laquelle calculer l'ETP (°C)</param>
        /// <returns>ETP (m/s)</returns>
        private double ETPCalculationOudin(DateTime date, double temperature)
        {
            int j;
            int day = date.Day;
            int month = date.Month;
            bool leapYear = DateTime.IsLeapYear(date.Year);

            // Convert date to Julian day
            if (month < 3)
            {
                // Day of year comes from the integer part of 275·month/9, with +2 for January and
                // February and +1 from March in leap years. E.g. 1 March gives 91 - 32 + 1 = 60 in
                // a normal year and 61 in a leap year; 1 January gives 30 - 32 + 1 + 2 = 1. The
                // integer division already floors, so Math.Floor does not change the value.
                j = Convert.ToInt32(Math.Floor((double)(((275 * month) / 9) - 32 + day + 2)));
            }
            else if (month >= 3 & leapYear)
            {
                j = Convert.ToInt32(Math.Floor((double)(((275 * month) / 9) - 32 + day + 1)));
            }
            else
            {
                j = Convert.ToInt32(Math.Floor((double)(((275 * month) / 9) - 32 + day)));
            }

            // Calculation of theoretical extraterrestrial radiation at top of atmosphere
            double psi = Settings.Latitude * 2.0 * Math.PI / 360.0; // latitude in radians
            // Settings.Latitude is in degrees and psi holds it in radians. j runs from 1 to 365,
            // or 366 in leap years.
            double delta = 0.409 * Math.Sin(2 * Math.PI * j / 365 - 1.39); // solar declination in rad           
            // Math.Acos returns NaN when -tan(psi)·tan(delta) lies outside [-1, 1], as at high
            // latitudes near the solstices, and that NaN then reaches ETP.
            double omegas = Math.Acos(-Math.Tan(psi) * Math.Tan(delta));
            double extraterrestrialRadiation = 37.6 * (1d + (0.033 * Math.Cos(2 * Math.PI * j / 365))) * (omegas * Math.Sin(psi) * Math.Sin(delta) + Math.Sin(omegas) * Math.Cos(psi) * Math.Cos(delta));

            // Formula of Oudin
            double ETP = extraterrestrialRadiation * (temperature + 5) / 226000 / 86400;
            // The divisor 226000 equals latentHeatOfVaporization × waterDensity × 100. Dividing
            // further by 86400 gives m/s. At 15 °C the factor T + 5 is 20.
            return ETP;
        }

        /// <summary>
        /// Radiation depends only on the month. Turc and McGuinness each scale it by their own
        /// factor.
        /// </summary>
        private double GetRadiation(DateTime date)
        {
            return Settings.GetRadiation(date.Month);
        }
        #endregion Private methods for ETP
    }
}
