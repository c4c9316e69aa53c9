/*
 * Base for hydro objects whose inputs are interpolated in space from several stations, with one
 * SuperStationCollection per sensor category in Stations. CheckInputValidity fills each relevant
 * collection by the configured interpolation method and records warnings or notes.
 * LoadDatabaseInput builds one weighted series per collection over the period. During a run,
 * GetSensorValue reads the current step's value, using a counter moved by PrepareComputation and
 * AdvanceTime. EndComputation discards the series, and CheckResultValidity warns when stations
 * beyond the search radius were used.
 */
using Microsoft.VisualBasic;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    public abstract class HydroObjectWithStation : HydroObject, IHydroObjectWithDatabase
    {
        /// <summary>
        /// Each template takes the category description and then the object's Description.
        /// </summary>
        private const string noStationsValidationMessage = "No {0} found for station '{1}'";
        private const string notEnoughStationsValidationMessage = "Not enough {0} stations to satisfy criteria No. min of stations of '{1}'";
        private const string radiusExtendedValidationMessage = "Not enough {0} stations found within search radius of '{1}', radius extended to satisfy No. min of stations";

        private DateTime startDate;
        private DateTime endDate;
        private int counter;

        /// <summary>
        /// Holds one array per collection in Stations, in the same order, each with a value per
        /// step including both ends of the period. The list position is the index GetSensorValue
        /// takes.
        /// </summary>
        private readonly System.Collections.Generic.List<double[]> sensorValues = new System.Collections.Generic.List<double[]>();

        #region Properties
        /// <summary>
        /// Lists categories to check even when their collection is empty. A collection neither
        /// listed here nor holding stations is skipped by CheckInputValidity.
        /// </summary>
        public System.Collections.Generic.List<CategoryEnum> SensorCategoriesToValidate { get; private set; }
        public Parameter Radius { get; set; }
        public Parameter NoMinStations { get; set; }
        public System.Collections.Generic.List<SuperStationCollection> Stations { get; private set; }

        public DateTime CurrentDate
        {
            // Example: with counter 3 and Dt 600 s, this is the start date plus 1800 s.
            get { return startDate.AddSeconds(counter * Dt); }
        }

        public Validity InputValidity { get; private set; }
        #endregion

        protected HydroObjectWithStation(ObjectsType type) : base(type)
        {
            Stations = new System.Collections.Generic.List<SuperStationCollection>();
            SensorCategoriesToValidate = new List<CategoryEnum>();
            // The search radius is in meters and starts at 50000, and the minimum station count
            // starts at 1. Each is registered under a key built from the object type and the
            // parameter name.
            Radius = new Parameter() { Type = CategoryEnum.Length, Name = "Search Radius", Unit = UnitEnum.Meters, Value = 50000 };
            Radius.RegisterParameterData(Type + Radius.Name,
                                          "Search radius",
                                          Radius.Value,
                                          0,
                                          100000);

            NoMinStations = new Parameter() { Type = CategoryEnum.None, Name = "No. min. of stations", Unit = UnitEnum.None, Value = 1 };
            NoMinStations.RegisterParameterData(Type + NoMinStations.Name,
                                          "Minimal number of stations used for interpolation (higher priority than “Search Radius”)",
                                          NoMinStations.Value,
                                          1,
                                          2);

            InputValidity = new Validity();
        }

        #region User-defined methods
        /// <summary>
        /// Appends rather than replaces, so it must follow CheckInputValidity and come after
        /// EndComputation has cleared the previous run. Otherwise GetSensorValue keeps reading the
        /// earlier series at the same indices.
        /// </summary>
        public void LoadDatabaseInput(double dt)
        {
            int count = (int)Math.Ceiling((endDate - startDate).TotalSeconds / dt);

            //Load input from the database
            foreach (var stations in Stations)
            {
                sensorValues.Add(GetWeightedValues(stations, count, dt));
            }
        }
        public virtual void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            InputValidity = new Validity();

            startDate = dateStart;
            endDate = dateEnd;
            // Without a dataset nothing is searched and no message is added.
            if (dataset is object)
            {
                foreach (var superStations in Stations)
                {
                    if (!(SensorCategoriesToValidate.Contains(superStations.SensorCategory) || superStations.Any()))
                        continue;

                    var sta = superStations;
                    // GetStations clears and refills the same collection object, so the entry in
                    // Stations itself is updated.
                    GetStations(ref sta, dataset, dateStart, dateEnd);

                    // Checking that there is sensors
                    if (sta is null || !sta.Any())
                    {
                        var message = new ValidMessage() { Category = superStations.IsRequired ? ValidMessage.MessageCategoryEnum.Warning : ValidMessage.MessageCategoryEnum.Note, Message = string.Format(noStationsValidationMessage, EnumDescriptionConverter.GetEnumDescription(superStations.SensorCategory), Description) };
                        InputValidity.Messages.Add(message);
                    }
                    else if (sta.Count < NoMinStations.Value)
                    {
                        // Finding fewer stations than NoMinStations gets the same
                        // required-or-optional severity as finding none.
                        var message = new ValidMessage() { Category = superStations.IsRequired ? ValidMessage.MessageCategoryEnum.Warning : ValidMessage.MessageCategoryEnum.Note, Message = string.Format(notEnoughStationsValidationMessage, EnumDescriptionConverter.GetEnumDescription(superStations.SensorCategory), Description) };
                        InputValidity.Messages.Add(message);
                    }
                }
            }
        }
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            ModelValidity.Messages.InsertRange(0, InputValidity.Messages);
        }

        /// <summary>
        /// Picks the search by the global spatial interpolation setting and then sorts the
        /// collection. For any other setting the collection is left as it was before sorting.
        /// </summary>
        internal void GetStations(ref SuperStationCollection superStations, Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            switch (Settings.SpatialInterpolationMethod)
            {
                case SpatialInterpolationMethod.Thiessen:
                    {
                        GetStationsThiessen(ref superStations, dataset, dateStart, dateEnd);
                        break;
                    }

                case SpatialInterpolationMethod.Shepard:
                    {
                        GetStationsShepard(ref superStations, dataset, dateStart, dateEnd);
                        break;
                    }
            }

            superStations.Sort();
        }
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            counter = 0;
        }

        internal override void AdvanceTime()
        {
            base.AdvanceTime();
            counter += 1;
        }

        /// <summary>
        /// Drops the series so the next LoadDatabaseInput starts again at index 0.
        /// </summary>
        internal override void EndComputation()
        {
            sensorValues.Clear();
        }

        /// <summary>
        /// A station farther than Radius comes from a count-based search, which Thiessen always
        /// uses and Shepard uses as its fallback. Each such collection gets one warning, however
        /// many of its stations exceed the radius.
        /// </summary>
        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();

            bool radiusExtended = false;
            foreach (SuperStationCollection ss in Stations)
            {
                foreach (SuperStation superstation in ss)
                {
                    if (superstation.Distance > Radius.Value)
                    {
                        radiusExtended = true;
                    }
                }
                if (radiusExtended)
                {
                    // Reset per collection so one collection's result does not carry into the
                    // next.
                    radiusExtended = false;
                    var message = new ValidMessage() { Category = ValidMessage.MessageCategoryEnum.Warning, Message = string.Format(radiusExtendedValidationMessage, EnumDescriptionConverter.GetEnumDescription(ss.SensorCategory), Description) };
                    ResultValidity.Messages.Add(message);
                }
            }

            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        /// <summary>
        /// Shepard takes every station of the category within Radius for the period. If that yields
        /// fewer than NoMinStations, it discards them and searches by count instead, which may
        /// return stations beyond the radius; inverse distance weighting runs only if stations were
        /// found.
        /// </summary>
        private void GetStationsShepard(ref SuperStationCollection superStations, Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            superStations.Clear();
            superStations.UpdateCoordinates(XCoordinate, YCoordinate);

            if (dataset is object)
            {
                //Find all stations sensor within the radius
                superStations.Add(GetStations(dataset, XCoordinate, YCoordinate, Radius.Value, superStations.SensorCategory, dateStart, dateEnd));

                // If there is no station within the radius, or if not enough stations are found
                if (superStations.Count < NoMinStations.Value)
                {
                    superStations.Clear();

                    //find the closest 'countStations' stations possible
                    superStations.Add(GetStations(dataset, XCoordinate, YCoordinate, (int)NoMinStations.Value, superStations.SensorCategory, dateStart, dateEnd));
                }

                if (superStations.Any())
                    superStations.ComputeInverseDistanceWeighting();
            }
        }
        /// <summary>
        /// Thiessen uses a count search of 1 and ignores Radius, then weights the result the same
        /// way as Shepard.
        /// </summary>
        private void GetStationsThiessen(ref SuperStationCollection superStations, Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            superStations.Clear();
            superStations.UpdateCoordinates(XCoordinate, YCoordinate);

            if (dataset is object)
            {
                //find the closest station of category 'superStation.SensorCategory' from the HydroObject
                superStations.Add(GetStations(dataset, XCoordinate, YCoordinate, 1, superStations.SensorCategory, dateStart, dateEnd));

                if (superStations.Any())
                    superStations.ComputeInverseDistanceWeighting();
            }
        }

        /// <summary>
        /// Returns NaN for an index with no loaded series, such as before LoadDatabaseInput or
        /// after EndComputation. Otherwise it returns the value at the current step.
        /// </summary>
        internal double GetSensorValue(int sensorIndex)
        {
            if (sensorIndex > sensorValues.Count - 1)
            {
                return double.NaN;
            }

            return sensorValues[sensorIndex][counter];
        }


        private static System.Collections.Generic.List<RSMinerve.DB.Station> GetStations(Dataset dataset, double x, double y, double radius, CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            return dataset.Stations.Find(x, y, radius, sensorCategory, startDate, endDate);
        }

        /// <summary>
        /// The two overloads differ only in a double radius versus an int count, so the int cast in
        /// the Shepard fallback is what selects the count search.
        /// </summary>
        private static System.Collections.Generic.List<RSMinerve.DB.Station> GetStations(Dataset dataset, double x, double y, int countStations, CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            return dataset.Stations.Find(x, y, countStations, sensorCategory, startDate, endDate);
        }

        /// <summary>
        /// Sums each station's weighted contribution step by step into numberOfDt + 1 values
        /// starting at startDate; with no stations every value stays 0. A station with several
        /// sensors of the category adds each of them.
        /// </summary>
        private double[] GetWeightedValues(SuperStationCollection superStations, int numberOfDt, double dt)
        {
            var result = new double[numberOfDt + 1];
            var t = startDate;

            foreach (var superStation in superStations)
            {
                foreach (var sensor in superStation.Station.Sensors)
                {
                    if (sensor.Category == superStations.SensorCategory)
                    {
                        // Example step: Multiplier 1, ElevationGradMultiplier 0, Weight 0.5, a
                        // reading of 10, the object 200 above the station and ElevationGradient
                        // -0.0065 give 1 × 1 × 0.5 × (10 + 200 × -0.0065 + 0) = 4.35.
                        for (int i = 0, loopTo = numberOfDt; i <= loopTo; i++)
                        {
                            // sensor value
                            double value = sensor.InterpolateAndConvert(t.AddSeconds(i * dt));

                            // multiplier, offset and elevation gradient
                            double elevationValue = superStations.Multiplier * (1d + superStations.ElevationGradMultiplier * (ZCoordinate - superStation.Station.Z)) * superStation.Weight * (value + (ZCoordinate - superStation.Station.Z) * superStations.ElevationGradient + superStations.Offset);

                            // test in case Clip == true
                            if (superStations.IsPositive)
                            {
                                // Clipping applies to each station's contribution before summing,
                                // so a negative contribution never lowers the total.
                                result[i] += Math.Max(0d, elevationValue);
                            }
                            else
                            {
                                result[i] += elevationValue;
                            }
                        }
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
