/*
 * Base for hydro objects that take one input series from a single station sensor named "station *
 * sensor" in SensorName. CheckInputValidity stores the simulation period, resolves the name
 * against a dataset into StationSensor and records one validity message. LoadDatabaseInput then
 * samples that sensor once per time step over the period. During a run, PrepareComputation resets
 * a step counter and AdvanceTime raises it, so SensorValue returns the current step's sample, or
 * DefaultParameter and then zero when no sample exists. LoadDatabaseInput depends on the dates and
 * sensor set by CheckInputValidity, so the two must run in that order.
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
    public abstract class HydroObjectWithSensor : HydroObject, IHydroObjectWithDatabase
    {
        private string sensorName;

        private DateTime startDate;
        private DateTime endDate;
        /// <summary>
        /// Index of the current step into sensorValues. It is set to 0 by PrepareComputation and
        /// raised by one in each AdvanceTime.
        /// </summary>
        private int counter;

        /// <summary>
        /// Holds one sample per step, from the start date to the end date inclusive. It stays empty
        /// until LoadDatabaseInput fills it.
        /// </summary>
        private double[] sensorValues = new double[0];

        private StationSensor stationSensor;

        public delegate void SensorUpdatedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised only when StationSensor receives a link whose station or sensor object differs
        /// from the current one. It fires after the name, category and unit have been copied.
        /// </summary>
        public event SensorUpdatedEventHandler SensorUpdated;

        #region Properties

        public string SensorName
        {
            get { return sensorName; }
            set
            {
                SetProperty(ref sensorName, value);
            }
        }
        public bool SensorIsRequired { get; set; }

        public RSMinerve.DB.Station Station { get; private set; }
        public RSMinerve.DB.Sensor Sensor { get; private set; }
        public StationSensor StationSensor
        {
            get { return stationSensor; }
            set
            {
                SetProperty(ref stationSensor, value);

                // Clearing the link drops Station and Sensor but keeps SensorName, so the stored
                // name can be resolved again on the next validity check.
                if (stationSensor == null)
                {
                    Station = null;
                    Sensor = null;
                    OnPropertyChanged(() => SensorName);
                }
                else if (!ReferenceEquals(stationSensor.Sensor, Sensor) || !ReferenceEquals(stationSensor.Station, Station))
                {
                    // Only a different station or sensor object triggers this copy. SensorUnit
                    // becomes the sensor's own unit, so SensorValue then converts from that unit
                    // to itself unless SensorUnit is changed afterwards.
                    Station = stationSensor.Station;
                    Sensor = stationSensor.Sensor;
                    SensorName = stationSensor.Name;
                    SensorCategory = stationSensor.Sensor.Category;
                    SensorUnit = stationSensor.Sensor.Unit;
                    SensorUpdated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public CategoryEnum SensorCategory { get; set; }
        public UnitEnum SensorUnit { get; set; }
        public double SensorValue
        {
            get
            {
                // Samples stay in the sensor's unit and are converted on each read. Past the last
                // loaded step, or when nothing was loaded, the branches below take over.
                if (counter < sensorValues.Length)
                {
                    // value read in target unit
                    return Units.Instance.Convert(sensorValues[counter], stationSensor.Sensor.Unit, SensorUnit);
                }
                // Example: with no samples and a DefaultParameter of 5 in its own unit, the result
                // is 5 converted into SensorUnit. Without a DefaultParameter the result is 0.
                if (DefaultParameter is object)
                {
                    // value read in target unit stored in base unit
                    return Units.Instance.Convert(DefaultParameter.Value, DefaultParameter.Unit, SensorUnit);
                }
                return 0;
            }
        }
        public Parameter DefaultParameter { get; set; }

        public Validity InputValidity { get; private set; }

        #endregion Properties

        protected HydroObjectWithSensor(ObjectsType type) : base(type)
        {
            InputValidity = new Validity();
        }

        #region User-defined methods
        /// <summary>
        /// Replaces InputValidity rather than appending to it, so each call leaves exactly one
        /// message. It also sets the dates and the link that LoadDatabaseInput uses.
        /// </summary>
        public virtual void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            InputValidity = new Validity();

            startDate = dateStart;
            endDate = dateEnd;

            var message = new ValidMessage();
            // Without a dataset, missing data is a warning when SensorIsRequired. Otherwise it is
            // a note saying the default value, or for a reservoir its initial condition, is used.
            if (dataset is null)
            {
                StationSensor = null;
                if (SensorIsRequired)
                {
                    message.Category = ValidMessage.MessageCategoryEnum.Warning;
                    message.Message = string.Format("No source of data for {0} {1}", Information.TypeName(this), Description);
                }
                else
                {
                    message.Category = ValidMessage.MessageCategoryEnum.Note;
                    string param = ", default value";
                    if (TypeDescription.Equals("Reservoir"))
                    {
                        param = ", initial condition of the reservoir";
                    }
                    message.Message = string.Format("No source of data for {0} {1} {2} is used instead", Information.TypeName(this), Description, param);
                }
            }
            else
            {
                // The lookup may rewrite SensorName when it falls back to a station's only sensor.
                // The setter then fills Station, Sensor, category and unit.
                StationSensor = GetSensor(dataset, sensorName);

                if (Sensor is null)
                {
                    if (SensorIsRequired)
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Warning;
                        message.Message = string.Format("No station or sensor for {0} {1}", Information.TypeName(this), Description);
                    }
                    else
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Note;
                        message.Message = string.Format("No station or sensor for {0} {1}, default value is used instead", Information.TypeName(this), Description);
                    }
                }
                else if (Sensor.FirstDate > dateStart || Sensor.LastDate < dateEnd)
                {
                    // The sensor must span the whole period. A partial span only produces a
                    // warning or note; the link is kept, so LoadDatabaseInput still samples it.
                    if (SensorIsRequired)
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Warning;
                        message.Message = string.Format("Sensor {0} does not cover the simulation period for {1} {2}", SensorName, Information.TypeName(this), Description);
                    }
                    else
                    {
                        message.Category = ValidMessage.MessageCategoryEnum.Note;
                        message.Message = string.Format("Sensor {0} does not cover the simulation period for {1} {2}", SensorName, Information.TypeName(this), Description);
                    }
                }
                else
                {
                    message.Category = ValidMessage.MessageCategoryEnum.Note;
                    message.Message = string.Format("{0} {1} takes data from database sensor {2}", Information.TypeName(this), Description, SensorName);
                }
            }

            InputValidity.Messages.Add(message);
        }
        /// <summary>
        /// Places the input messages ahead of the model's own messages.
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            ModelValidity.Messages.InsertRange(0, InputValidity.Messages);
        }
        /// <summary>
        /// Takes count + 1 samples spaced dt seconds apart, where count = ceil(period / dt).
        /// Example: a period of 86400 s with dt 3600 gives count 24 and 25 samples. With dt 7000 it
        /// gives ceil(12.34) = 13, so 14 samples, the last one past the end date.
        /// </summary>
        public void LoadDatabaseInput(double dt)
        {
            int count = (int)Math.Ceiling((endDate - startDate).TotalSeconds / dt);

            // A sensor with zero or one point counts as having no data, so SensorValue uses its
            // fallback.
            if ((Sensor is object) && Sensor.Points.Count > 1)
            {
                var d = startDate;
                sensorValues = new double[count + 1];
                for (int i = 0, loopTo = count; i <= loopTo; i++)
                {
                    sensorValues[i] = Sensor.Interpolate(d);
                    d = d.AddSeconds(dt);
                }
            }
            else
            {
                sensorValues = new double[0];
            }
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            counter = 0;
        }
        /// <summary>
        /// Once counter reaches the array length, SensorValue switches to the fallback.
        /// </summary>
        internal override void AdvanceTime()
        {
            base.AdvanceTime();
            counter += 1;
        }

        /// <summary>
        /// Carries over the name and category so the copy can resolve the same sensor when its
        /// inputs are checked.
        /// </summary>
        internal override HydroObject Copy()
        {
            var c = (HydroObjectWithSensor)base.Copy();
            c.SensorCategory = SensorCategory;
            c.SensorName = SensorName;
            return c;
        }
        #endregion User-defined methods

        /// <summary>
        /// Skips end tags and empty elements. For SensorName it advances one node and takes that
        /// node's value, the element's text; any other element goes to the base reader.
        /// </summary>
        internal override void ReadElement(System.Xml.XmlReader xmlReader)
        {
            if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement)
                return;
            switch (xmlReader.Name)
            {
                case "SensorName":
                    {
                        if (xmlReader.Read())
                        {
                            SensorName = xmlReader.Value;
                        }

                        break;
                    }

                default:
                    base.ReadElement(xmlReader);
                    break;
            }
        }
        internal override void Write(System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteElementString("SensorName", SensorName);
            base.Write(xmlWriter);
        }

        /// <summary>
        /// The sensor name is the last part after splitting on " * ", and the station name is
        /// everything before that part's last " * ". So "A * B * P" gives station "A * B" and
        /// sensor "P". A null name, or a name without the separator, returns null.
        /// </summary>
        private StationSensor GetSensor(Dataset dataset, string sensorname)
        {
            if (sensorname is null)
                return null;

            var splitname = sensorname.Split(new[] { " * " }, StringSplitOptions.RemoveEmptyEntries);
            if (splitname.Length < 2)
                return null;

            string name = splitname.Last(), stationName;
            int firstSeparator = sensorname.LastIndexOf(" * " + name, StringComparison.Ordinal);
            stationName = firstSeparator > 0 ? sensorname.Remove(firstSeparator) : sensorname;

            // An exact station and sensor name match is tried first, and the first matching pair
            // in dataset order wins.
            foreach (var station in dataset.Stations.Where(s => s.Name == stationName))
            {
                foreach (var sensor in station.Sensors.Where(sensor => sensor.Name == name))
                {
                    return new StationSensor(station, sensor);
                }
            }
            // Fallback: if the first station with that name has exactly one sensor and that
            // sensor's category equals SensorCategory, it is used whatever its name, and
            // SensorName is rewritten to match it.
            RSMinerve.DB.Station foundedStation = dataset.Stations.FirstOrDefault(s => s.Name == stationName);
            if (foundedStation is object && foundedStation.Sensors.Count == 1 && foundedStation.Sensors.First().Category == SensorCategory)
            {
                var genericStationSensor = new StationSensor(foundedStation, foundedStation.Sensors.First());
                SensorName = genericStationSensor.Name;
                return genericStationSensor;
            }

            return null;
        }
        /// <summary>
        /// Uses the same parsing and fallback as the overload above. A sensor is accepted only if
        /// its first date is on or before startdate and its last date is on or after enddate.
        /// </summary>
        private StationSensor GetSensor(Dataset dataset, string sensorname, DateTime startdate, DateTime enddate)
        {
            var splitname = sensorname.Split(new[] { " * " }, StringSplitOptions.RemoveEmptyEntries);
            if (splitname.Length < 2)
                return null;

            string name = splitname.Last(), stationName;
            int firstSeparator = sensorname.LastIndexOf(" * " + name, StringComparison.Ordinal);
            stationName = firstSeparator > 0 ? sensorname.Remove(firstSeparator) : sensorname;

            foreach (var station in dataset.Stations.Where(s => s.Name == stationName))
            {
                foreach (var sensor in station.Sensors.Where(sensor => sensor.Name == name && sensor.FirstDate <= startdate && sensor.LastDate >= enddate))
                {
                    return new StationSensor(station, sensor);
                }
            }
            RSMinerve.DB.Station foundedStation = dataset.Stations.FirstOrDefault(s => s.Name == stationName);
            if (foundedStation is object && foundedStation.Sensors.Count == 1 && foundedStation.Sensors.First().Category == SensorCategory && foundedStation.Sensors.First().FirstDate <= startdate && foundedStation.Sensors.First().LastDate >= enddate)
            {
                var genericStationSensor = new StationSensor(foundedStation, foundedStation.Sensors.First());
                SensorName = genericStationSensor.Name;
                return genericStationSensor;
            }

            return null;
        }
    }
}
