using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;

namespace RSMinerve.DB
{
    /// <summary>
    /// A dataset is a collection of stations.
    /// </summary>
    [XmlType(TypeName = "DataSet")]
    public class Dataset : BindableBase, IIsDirty, IDisposable
    {
        #region Fields

        private bool isDirty;
        private string name = "New Dataset";
        private string fileName = string.Empty;
        private DateTime lastModifiedDate = DateTime.Now;
        private TimeSpan timeOffset;
        private long xmlFileSize;
        private long dataFileSize;
        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Dataset()
        {
            DataFormat = FileFormatEnum.DBX;
            // ID and Key start as separate GUIDs. Key is kept by Clone and used by UpdateWith to
            // recognise replicas, while UpdateWith overwrites ID.
            ID = Guid.NewGuid().ToString();
            Key = Guid.NewGuid().ToString();
            // Stations must exist before TimeOffset is assigned below, because the TimeOffset
            // setter walks every station.
            Stations = new StationCollection();
            Stations.CollectionChanged += StationsCollectionChanged;
            CreationDate = DateTime.Now;
            // MinValue means no reference date yet. RefreshDataInput also ends on this value when
            // no sensor has points.
            InputDate = DateTime.MinValue;
            TimeOffset = DatabaseService.DefaultTimeOffset;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The ID attribute defines the database version, to avoid conflict between different databases
        /// </summary>
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("last_computer")]
        public string LastComputer { get; set; }
        [JsonProperty("last_user")]
        public string LastUser { get; set; }

        /// <summary>
        /// Name of the dataset
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set
            {
                if (SetProperty(ref name, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Name of the data file where the stations associated with this dataset are stored
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string FileName
        {
            get => fileName;
            set
            {
                if (SetProperty(ref fileName, value))
                    IsDirty = true;
            }
        }

        [XmlIgnore, JsonIgnore]
        public FileFormatEnum DataFormat { get; set; }

        /// <summary>
        /// Date of the dataset creation
        /// </summary>
        [JsonProperty("date_created")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Reference date which can be a starting forecast date
        /// </summary>
        [JsonProperty("reference")]
        public DateTime InputDate { get; set; }

        /// <summary>
        /// Date of the dataset last time saved
        /// </summary>
        [JsonProperty("date_last_saved")]
        public DateTime LastDateModified
        {
            get => lastModifiedDate;
            set
            {
                if (SetProperty(ref lastModifiedDate, value))
                    IsDirty = true;
            }
        }

        [XmlIgnore, JsonIgnore]
        public TimeSpan TimeOffset
        {
            get => timeOffset;
            set
            {
                // Sensor points are retimed only when the offset actually changes, so repeated
                // pushes from the group or database do nothing.
                if (SetProperty(ref timeOffset, value))
                {
                    // Update data
                    foreach (Station station in Stations)
                    {
                        foreach (Sensor sensor in station.Sensors)
                        {
                            sensor.Points.TimeOffset = timeOffset;
                        }
                    }
                    IsDirty = true;
                    this.OnPropertyChanged("UTC");
                }
            }
        }

        /// <summary>
        /// Time zone in format: "UTC+01:00", "UTC-05:00", ...
        /// </summary>
        [JsonProperty("timezone")]
        public string UTC
        {
            get => DatabaseService.TimeOffsetToUTCString(timeOffset);
            // This is the persisted form of TimeOffset, which itself is excluded from XML and
            // JSON. Setting it retimes every sensor.
            set => TimeOffset = DatabaseService.UTCStringToTimeOffset(value);
        }

        /// <summary>
        /// XML file size in octets
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public long XmlFileSize
        {
            get => xmlFileSize;
            set
            {
                if (SetProperty(ref xmlFileSize, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Data file size in octets
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public long DataFileSize
        {
            get => dataFileSize;
            set
            {
                if (SetProperty(ref dataFileSize, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Collection of stations
        /// </summary>
        [JsonProperty("stations")]
        public StationCollection Stations { get; private set; }

        [JsonIgnore]
        public DateTime FirstDate => Stations.FirstDate();

        [JsonIgnore]
        public DateTime LastFirstDate => Stations.LastFirstDate();

        [JsonIgnore]
        public DateTime LastDate => Stations.LastDate();

        [JsonIgnore]
        public DateTime FirstLastDate => Stations.FirstLastDate();

        #endregion

        #region Methods

        ///<summary>
        /// Add a new station to the collection
        /// </summary>
        public Station NewStation()
        {
            Station station = new Station();
            Stations.Add(station);
            return station;
        }

        /// <summary>
        /// Add the specified station. If a station with the same key already exists, a new key is given.
        /// </summary>
        /// <param name="station">Station</param>
        /// <exception cref="ArgumentNullException">station is null</exception>
        public void AddStation(Station station)
        {
            if (station == null)
            {
                throw new ArgumentNullException("station");
            }
            // On a clash the passed station's own Key is replaced.
            if (Stations.Any(x => x.Key == station.Key))
            {
                station.Key = Guid.NewGuid().ToString();
            }
            Stations.Add(station);
        }

        /// <summary>
        /// Delete the specified station from the dataset. UI is being updated.
        /// </summary>
        public void RemoveStation(Station station)
        {
            Stations.Remove(station);
        }

        /// <summary>
        /// Delete the specified station from the dataset and destroy the station.
        /// </summary>
        public void DeleteStation(Station station)
        {
            if (station == null)
            {
                throw new ArgumentNullException("station"); //if comes to this part, there is a major bug somewhere.
            }
            // Unlike RemoveStation, this also disposes the station, so it must not be used
            // afterwards.
            Stations.Remove(station);
            station.Dispose();
        }

        /// <summary>
        /// Create a copy of the dataset and its stations.
        /// </summary>
        /// <returns>Copy of the dataset.</returns>
        public Dataset Clone()
        {
            // The copy keeps Key, so copy and original count as replicas for UpdateWith, but ID is
            // a fresh GUID. The offset is set before stations are added, so the setter has no
            // sensors to retime yet.
            Dataset res = new Dataset
            {
                Name = name,
                TimeOffset = timeOffset,
                InputDate = InputDate,
                Key = Key
            };
            foreach (var station in Stations)
            {
                res.Stations.Add(station.Clone());
            }
            return res;
        }

        /// <summary>
        /// Create a copy of the dataset and its stations after the specified date.
        /// </summary>
        /// <param name="fromDate">Starting date</param>
        /// <returns>Copy of the dataset.</returns>
        public Dataset Clone(DateTime fromDate)
        {
            Dataset res = new Dataset
            {
                Name = name,
                TimeOffset = timeOffset,
                InputDate = InputDate,
                Key = Key
            };
            foreach (var station in Stations)
            {
                res.Stations.Add(station.Clone(fromDate));
            }
            return res;
        }

        /// <summary>
        /// Create a copy of the dataset and its stations with the specified time range.
        /// </summary>
        /// <param name="fromDate">Starting date</param>
        /// <param name="toDate">Ending date</param>
        /// <returns>Copy of the dataset between the two specified dates.</returns>
        public Dataset Clone(DateTime fromDate, DateTime toDate)
        {
            Dataset res = new Dataset
            {
                Name = name,
                TimeOffset = timeOffset,
                InputDate = InputDate,
                Key = Key
            };
            foreach (var station in Stations)
            {
                res.Stations.Add(station.Clone(fromDate, toDate));
            }
            return res;
        }

        /// <summary>
        /// Update the current dataset with new data.
        /// </summary>
        /// <param name="newDataset">Dataset containing the input data</param>
        public void UpdateWith(Dataset newDataset, bool useKey = true)
        {
            // A null argument throws outside the try, so it is the only failure not wrapped in
            // "Failed to update".
            if (newDataset == null)
            {
                throw new InvalidOperationException($"No dataset transferred to update dataset '{name}'");
            }
            // Every failure below, including the "already up-to-date" case, surfaces as an
            // InvalidOperationException whose InnerException carries the specific reason. Changes
            // applied before a failure are not undone.
            try
            {
                if (useKey && Key != newDataset.Key)
                {
                    throw new InvalidOperationException($"Transferred dataset '{newDataset.Name}' is not a replica of dataset '{name}'");
                }
                // Matching by name needs unique incoming names; otherwise two incoming stations
                // would merge into the same existing one.
                if (!useKey && newDataset.Stations.GroupBy(s => s.Name).Any(g => g.Count() > 1))
                {
                    throw new InvalidOperationException($"Transferred dataset '{newDataset.Name}' has duplicated station names.");
                }
                // An incoming FirstDate of DateTime.MaxValue is rejected as invalid.
                if (newDataset.FirstDate == DateTime.MaxValue)
                {
                    throw new InvalidOperationException($"Transferred dataset '{newDataset.Name}' is not valid");
                }
                // The merge is refused when existing data starts no later and ends no earlier
                // than the incoming data. For example, existing days 1 to 31 with incoming days 1
                // to 20 is refused, but incoming days 1 to 35 is merged.
                if (FirstDate <= newDataset.FirstDate &&
                    LastDate >= newDataset.LastDate)
                {
                    throw new InvalidOperationException($"Dataset '{name}' is already up-to-date.");
                }
                // Identity metadata is taken from the incoming dataset only after all checks have
                // passed.
                ID = newDataset.ID;
                LastComputer = newDataset.LastComputer;
                LastUser = newDataset.LastUser;
                // The field is set directly, so LastDateModified raises no PropertyChanged and
                // does not mark the dataset dirty.
                lastModifiedDate = DateTime.Now;
                // Ne is taken before the loop, so stations appended below never take part in
                // positional matching.
                int Ne = Stations.Count,
                    Nn = newDataset.Stations.Count;
                for (int n = 0; n < Nn; n++)
                {
                    // Get new station from newDataFile
                    Station newStation = newDataset.Stations[n];
                    Station finalStation = null;
                    // Get the correspondant station to update in oldDataFile
                    if(n < Ne)
                    {
                        finalStation = Stations[n];
                    }
                    if(useKey)
                    {
                        if(finalStation == null || finalStation.Key != newStation.Key)
                        {
                            // Last stations are in different order -> search last step's stations in the new list
                            finalStation = Stations.Find(sta => sta.Key == newStation.Key);
                        }
                    }
                    else // use name
                    {
                        if (finalStation == null || finalStation.Name != newStation.Name)
                        {
                            // Last stations are in different order -> search last step's stations in the new list
                            finalStation = Stations.Find(sta => sta.Name == newStation.Name);
                        }
                    }
                    // The incoming Station object itself is added, not a copy, so both datasets
                    // then share it.
                    if (finalStation == null)
                    {
                        // Couldn't find station -> create new instead of update
                        Stations.Add(newStation);
                        continue;
                    }
                    //else station was found in the new output files list
                    if (useKey)
                    {
                        finalStation.Name = newStation.Name;
                        finalStation.X = newStation.X;
                        finalStation.Y = newStation.Y;
                        finalStation.Z = newStation.Z;
                    }

                    // Work with the sensors of the station
                    for (int i = 0; i < newStation.Sensors.Count; i++)
                    {
                        //Update sensors.
                        Sensor sensor = newStation.Sensors[i];
                        // Sensors match on name, category and unit together. One differing in any
                        // of these is added as a separate sensor.
                        Sensor finalSensor = finalStation.Sensors.Find(sensor.Name, sensor.Category, sensor.Unit);
                        if (finalSensor == null)
                        {
                            // The sensor is added by reference, so it is shared with the incoming
                            // dataset.
                            finalStation.Sensors.Add(sensor);
                        }
                        else
                        {
                            // Find the good row to replace
                            foreach (var data in sensor.Points)
                            {
                                finalSensor.Points.Add(data.Key, data.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to update dataset '{name}' with '{newDataset.Name}'", ex);
            }
        }

        /// <summary>
        /// Sort the sensors based on their dates
        /// </summary>
        /// <returns>Sensor and sensors' dates</returns>
        public List<Tuple<List<DateTime>, List<Tuple<Station, Sensor>>>> GetSortedSensors()
        {
            // Returns one entry per distinct date list, in order of first appearance. Each entry
            // holds a copy of the dates and every (station, sensor) pair having exactly those
            // dates. For example, A and B with dates t0, t1, t2 and C with t0, t1 give two
            // entries: [A, B] and [C].
            var Overflow = new List<Tuple<List<DateTime>, List<Tuple<Station, Sensor>>>>();
            bool isNew;
            foreach (Station sta in Stations)
            {
                foreach (Sensor sen in sta.Sensors)
                {
                    IList<DateTime> dateTimes = sen.Points.Dates;
                    // With no entries yet, the sensor always starts a new one.
                    isNew = !Overflow.Any();
                    // For each sensors of the datafile
                    // Search if list of dates is identical
                    foreach (Tuple<List<DateTime>, List<Tuple<Station, Sensor>>> obj in Overflow)
                    {
                        // The count check short-circuits first, so dateTimes[i] is indexed only
                        // when the counts match. A sensor joins the first entry that matches in
                        // both length and order.
                        isNew = obj.Item1.Count != sen.Points.Count || obj.Item1.Where((t, i) => t != dateTimes[i]).Any();
                        if (!isNew)
                        {
                            // If identical has been found
                            // Then add station and location to the same list
                            obj.Item2.Add(new Tuple<Station, Sensor>(sta, sen));
                            break;
                        }
                    }
                    // If list is new :
                    // then create a new list with overflow, stations and locations
                    if (isNew)
                    {
                        // If no match, then create a new list
                        Overflow.Add(new Tuple<List<DateTime>, List<Tuple<Station, Sensor>>>(dateTimes.ToList(), new List<Tuple<Station, Sensor>> { new Tuple<Station, Sensor>(sta, sen) }));
                    }
                }
            }
            return Overflow;
        }

        /// <summary>
        /// Set the input date of the dataset by finding the 
        /// 1st date of data.
        /// </summary>
        public void RefreshDataInput()
        {
            bool first = true;
            DateTime firstData = new DateTime();
            foreach (var station in Stations)
            {
                foreach (var sensor in station.Sensors)
                {
                    // Sensors without points are skipped. If none has points, InputDate ends as
                    // new DateTime(), which equals DateTime.MinValue.
                    if (!sensor.Points.Any())
                        continue;
                    if (first)
                    {
                        firstData = sensor.Points.Dates.First();
                        first = false;
                    }
                    // The earliest of the sensors' first dates wins, and each sensor contributes
                    // only Dates.First().
                    if (sensor.Points.Dates.First() < firstData)
                    {
                        firstData = sensor.Points.Dates.First();
                    }
                }
            }
            InputDate = firstData;
        }

        #endregion

        #region IIsDirty

        /// <summary>
        /// A child object was modified.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool IsDirty
        {
            get
            {
                // A dirty station makes the dataset dirty for good: the result is cached and only
                // an explicit false clears it.
                if (isDirty)
                {
                    return true;
                }
                else if (Stations.Any(item => item.IsDirty))
                {
                    isDirty = true;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                //all sub-objects are considered "clean"
                isDirty = value;
                // Only false cascades to the stations. Setting true marks this level alone.
                if (!isDirty)
                {
                    foreach (var item in Stations)
                    {
                        item.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Triggered when stations are added, removed, renewed or reset.
        /// </summary>
        public void StationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This goes through the property, but setting true does not cascade, so the effect
            // equals setting the field.
            IsDirty = true;
        }

        #endregion

        #region IDisposable methods and fields

        #region Fields

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                foreach (var station in Stations)
                {
                    station.Dispose();
                }
                // The handler is detached before Clear, so emptying the stations during disposal
                // does not mark the dataset dirty.
                Stations.CollectionChanged -= new NotifyCollectionChangedEventHandler(StationsCollectionChanged);
                Stations.Clear();
            }
            disposed = true;
        }

        #endregion
        #endregion
    }
}
