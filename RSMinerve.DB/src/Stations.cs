using RSMinerve.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace RSMinerve.DB
{
    /// <summary>
    /// Collection of the stations
    /// </summary>
    public class Stations : ICollection<Station>, INotifyCollectionChanged
    {
        /// <summary>
        /// Per-axis match window for the coordinate lookups. The comparison is strict, so a station
        /// at X 10.0005 matches 10.0 but one at 10.002 does not.
        /// </summary>
        const double spatialTolerance = 0.001;

        // The internal list
        private readonly List<Station> list = new List<Station>();

        /// <summary>
        /// Delegate for the CollectionChanged event
        /// </summary>
        public delegate void CollectionChangedEventHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);

        /// <summary>
        /// Event for the CollectionChanged event
        /// </summary>
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Creates an empty instance of a collection of stations
        /// </summary>
        public Stations()
        {

        }

        /// <summary>
        /// Creates an initialized instance of a collection of stations
        /// </summary>
        /// <param name="stations"></param>
        public Stations(IEnumerable<Station> stations)
        {
            // Each station goes through Add, so every item takes the same path as later additions.
            // A null source throws here.
            foreach (Station station in stations)
                Add(station);
        }

        /// <summary>
        /// Get or sets the station at the specified index of the collection
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Station this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                // Replacement writes straight to the list and raises no CollectionChanged event.
                list[index] = value;
            }
        }

        /// <summary>
        /// Try to find the station with its name in the collection, otherwise create a new empty instance
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Station FindOrCreate(string name)
        {
            // Exact, case-sensitive name comparison; the first match in collection order wins.
            var station = this.ToList().Find(s => s.Name == name);
            if (station == null)
            {
                // A missing name is created with only its name set, then appended, which raises an
                // Add notification.
                station = new Station() { Name = name };
                Add(station);
            }
            return station;
        }

        /// <summary>
        /// Finds the first date of all collected sensors of the collection
        /// </summary>
        /// <returns></returns>
        public DateTime FirstDate()
        {
            // Stays DateTime.MaxValue when the collection holds no sensors.
            DateTime fDate = DateTime.MaxValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors)
                {
                    var date = sensor.FirstDate;
                    if (date < fDate)
                        fDate = date;
                }
            return fDate;
        }

        /// <summary>
        /// Finds the first date of all collected sensors of the collection for a given category
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public DateTime FirstDate(CategoryEnum category)
        {
            // Stays DateTime.MaxValue when no sensor of the category exists.
            DateTime fDate = DateTime.MaxValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors.Where(s => s.Category == category))
                {
                    var date = sensor.FirstDate;
                    if (date < fDate)
                        fDate = date;
                }
            return fDate;
        }

        /// <summary>
        /// Finds the latest of the first dates of all sensors of the collection
        /// </summary>
        /// <returns></returns>
        public DateTime LastFirstDate()
        {
            // Latest start among all sensors, i.e. the first date from which every sensor has
            // begun recording. Sensors starting on day 3 and day 10 give day 10.
            DateTime date = DateTime.MaxValue;
            DateTime lastDate = DateTime.MinValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors)
                {
                    DateTime fDate = sensor.FirstDate;
                    // A FirstDate of DateTime.MaxValue is excluded so it cannot win the maximum.
                    if (fDate > lastDate && fDate < DateTime.MaxValue)
                        lastDate = fDate;
                }

            // An empty collection returns DateTime.MaxValue, while stations with no qualifying
            // sensor return DateTime.MinValue.
            if (this.Count > 0)
                date = lastDate;

            return date;
        }

        /// <summary>
        /// Finds the latest of the first dates of all sensors of the collection of a given category
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public DateTime LastFirstDate(CategoryEnum category)
        {
            // Same rule as the overload without category, restricted to sensors of the given
            // category.
            DateTime date = DateTime.MaxValue;
            DateTime lastDate = DateTime.MinValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors.Where(s => s.Category == category))
                {
                    var fDate = sensor.FirstDate;
                    if (fDate > lastDate && fDate < DateTime.MaxValue)
                        lastDate = fDate;
                }

            // An empty collection gives DateTime.MaxValue and no matching sensor gives
            // DateTime.MinValue.
            if (this.Count > 0)
                date = lastDate;

            return date;
        }

        /// <summary>
        /// Finds the latest date of all collected stations
        /// </summary>
        /// <returns></returns>
        public DateTime LastDate()
        {
            // Stays DateTime.MinValue when no sensor has any points.
            DateTime lDate = DateTime.MinValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors)
                {
                    // Sensors without points are skipped and never contribute a last date.
                    if (sensor.Points.Count > 0)
                    {
                        var date = sensor.LastDate;
                        if (date > lDate)
                            lDate = date;
                    }
                }
            return lDate;
        }

        /// <summary>
        /// Finds the latest date of all collected stations of a given catogory
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public DateTime LastDate(CategoryEnum category)
        {
            // Same rule as the overload without category, restricted to the given category.
            DateTime lDate = DateTime.MinValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors.Where(s => s.Category == category))
                {
                    if (sensor.Points.Count > 0)
                    {
                        var date = sensor.LastDate;
                        if (date > lDate)
                            lDate = date;
                    }
                }
            return lDate;
        }

        /// <summary>
        /// Finds the earliest of the last dates of all sensors of the collection
        /// </summary>
        /// <returns></returns>
        public DateTime FirstLastDate()
        {
            // Earliest end among sensors with points, i.e. the last date up to which every such
            // sensor still has data. Sensors ending on day 20 and day 15 give day 15.
            DateTime date = DateTime.MinValue;
            DateTime firstDate = DateTime.MaxValue;
            foreach (Station station in this)

                foreach (Sensor sensor in station.Sensors)
                {
                    if (sensor.Points.Count > 0)
                    {
                        DateTime fDate = sensor.LastDate;
                        // A LastDate of DateTime.MinValue is excluded so it cannot win the
                        // minimum.
                        if (fDate < firstDate && fDate > DateTime.MinValue)
                            firstDate = fDate;
                    }
                }
            // An empty collection returns DateTime.MinValue, while stations with no sensor holding
            // points return DateTime.MaxValue.
            if (this.Count > 0)
                date = firstDate;
            return date;
        }

        /// <summary>
        /// Finds the earliest of the last dates of all sensors of the collection of a given category
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public DateTime FirstLastDate(CategoryEnum category)
        {
            // Same rule as the overload without category, restricted to the given category.
            DateTime date = DateTime.MinValue;
            DateTime firstDate = DateTime.MaxValue;
            foreach (Station station in this)
                foreach (Sensor sensor in station.Sensors.Where(s => s.Category == category))
                {
                    if (sensor.Points.Count > 0)
                    {
                        var fDate = sensor.LastDate;
                        if (fDate < firstDate && fDate > DateTime.MinValue)
                            firstDate = fDate;
                    }
                }
            if (this.Count > 0)
                date = firstDate;
            return date;
        }

        /// <summary>
        /// Finds the first station with a given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Station Find(string name)
        {
            // First station in collection order with an exact name match, or null.
            return this.ToList().Find(s => s.Name == name);
        }

        /// <summary>
        /// Finds the first station with a given name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public Station Find(string name, double x, double y, double z)
        {
            // The name must match exactly and each of X, Y and Z must lie strictly within
            // spatialTolerance. Returns null when no station does.
            return this.FirstOrDefault(station => station.Name == name &&
                Math.Abs(station.X - x) < spatialTolerance &&
                Math.Abs(station.Y - y) < spatialTolerance &&
                Math.Abs(station.Z - z) < spatialTolerance);
        }

        /// <summary>
        /// WARNING: Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="radius"></param>
        /// <param name="sensorCategory"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<Station> Find(double x, double y, double radius,
            CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            // Distance is planar in X and Y, and the radius is inclusive. Only the sensor returned
            // by Sensors.Find for the category is checked. It must cover the whole interval,
            // starting on or before startDate and ending on or after endDate. Results keep
            // collection order, not distance order.
            return (this.Select(station => new { station, distance = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2)) })
                        .Where(e => e.distance <= radius)
                        .Select(e => new { e, sensor = e.station.Sensors.Find(sensorCategory) })
                        .Where(e => e.sensor != null)
                        .Where(e => e.sensor.FirstDate <= startDate && e.sensor.LastDate >= endDate))
                        .Select(e => e.e.station)
                        .ToList();
        }

        /// <summary>
        /// WARNING: Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="radius"></param>
        /// <param name="sensorCategory"></param>
        /// <param name="unit"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<Station> Find(double x, double y, double radius,
            CategoryEnum sensorCategory, UnitEnum unit, DateTime startDate, DateTime endDate)
        {
            // Applies the same radius, category and coverage rules as the overload above, and
            // results keep collection order.
            return (this.Select(station => new { station, distance = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2)) })
                        .Where(e => e.distance <= radius)
                        .Select(e => new { e, sensor = e.station.Sensors.Find(sensorCategory) })
                        .Where(e => e.sensor != null)
                        .Where(e => e.sensor.FirstDate <= startDate && e.sensor.LastDate >= endDate))
                        .Select(e => e.e.station)
                        .ToList();
        }

        /// <summary>
        /// WARNING: Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="countStations"></param>
        /// <param name="sensorCategory"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<Station> Find(double x, double y, int countStations, CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            // Returns up to countStations qualifying stations, nearest first in X and Y. An empty
            // collection or a countStations of zero or less gives an empty list.
            List<Station> foundStations = new List<Station>();
            if (Count > 0)
            {
                // Fill a array for distance to sort
                Station[] stations = new Station[Count];
                // earliestDates holds the planar distances used as sort keys, kept parallel to
                // stations.
                double[] earliestDates = new double[Count];
                int counter = 0;
                foreach (Station station in this)
                {
                    Sensor fSensor = station.Sensors.Find(sensorCategory);
                    if (fSensor == null) continue;
                    // The sensor must cover the whole interval from startDate to endDate;
                    // otherwise the station is left out.
                    if (fSensor.FirstDate > startDate || fSensor.LastDate < endDate) continue;

                    earliestDates[counter] = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2));
                    stations[counter] = station;
                    counter++;
                }
                // Trimming to counter drops unused slots, which would otherwise sort first with
                // distance 0 and come back as null stations.
                Array.Resize(ref stations, counter);
                Array.Resize(ref earliestDates, counter);

                // Sort stations by distance
                Array.Sort(earliestDates, stations);

                // Takes the smaller of counter and countStations. With 5 qualifying stations and
                // countStations 3, the 3 nearest are returned; with countStations 8, all 5 are.
                if (counter < countStations)
                {
                    for (int i = 0; i <= counter - 1; i++)
                        foundStations.Add(stations[i]);
                }
                else
                {
                    for (int i = 0; i <= countStations - 1; i++)
                        foundStations.Add(stations[i]);
                }
            }
            else return foundStations;

            return foundStations;
        }

        /// <summary>
        /// WARNING: The Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="countStations"></param>
        /// <param name="sensorCategory"></param>
        /// <param name="unit"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<Station> Find(double x, double y, int countStations,
            CategoryEnum sensorCategory, UnitEnum unit, DateTime startDate, DateTime endDate)
        {
            // Same nearest-first selection and coverage rule as the overload above.
            List<Station> foundStations = new List<Station>();
            if (Count > 0)
            {
                // Fill a array for distance to sort
                Station[] stations = new Station[Count];
                double[] earliestDates = new double[Count];
                int counter = 0;
                foreach (Station station in this)
                {
                    Sensor fSensor = station.Sensors.Find(sensorCategory);
                    if (fSensor == null) continue;
                    if (fSensor.FirstDate > startDate || fSensor.LastDate < endDate) continue;

                    earliestDates[counter] = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2));
                    stations[counter] = station;
                    counter++;
                }
                // Trimming keeps the unused null slots out of the sort.
                Array.Resize(ref stations, counter);
                Array.Resize(ref earliestDates, counter);

                // Sort stations by distance
                Array.Sort(earliestDates, stations);

                if (counter < countStations)
                {
                    for (int i = 0; i <= counter - 1; i++)
                        foundStations.Add(stations[i]);
                }
                else
                {
                    for (int i = 0; i <= countStations - 1; i++)
                        foundStations.Add(stations[i]);
                }
            }
            else return foundStations;

            return foundStations;
        }

        /// <summary>
        /// WARNING: The Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="countStations"></param>
        /// <returns></returns>
        public List<Station> Find(double x, double y, int countStations)
        {
            // Nearest countStations stations in X and Y, regardless of sensors. Every station
            // qualifies here.
            List<Station> foundStations = new List<Station>();
            if (Count > 0)
            {
                // Fill a array for distance to sort
                Station[] stations = new Station[Count];
                double[] earliestDates = new double[Count];
                int counter = 0;
                foreach (Station station in this)
                {
                    earliestDates[counter] = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2));
                    stations[counter] = station;
                    counter++;
                }
                Array.Resize(ref stations, counter);
                Array.Resize(ref earliestDates, counter);

                // Sort stations by distance
                Array.Sort(earliestDates, stations);

                // Returns all stations, nearest first, when countStations exceeds Count.
                if (counter < countStations)
                {
                    for (int i = 0; i <= counter - 1; i++)
                        foundStations.Add(stations[i]);
                }
                else
                {
                    for (int i = 0; i <= countStations - 1; i++)
                        foundStations.Add(stations[i]);
                }
            }
            else return foundStations;

            return foundStations;
        }

        /// <summary>
        /// WARNING: The Z value of the stations isn't taken into account!
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public Station Find(double x, double y)
        {
            // First station in collection order whose X and Y both lie strictly within
            // spatialTolerance, or null.
            return this.FirstOrDefault(station => Math.Abs(station.X - x) < spatialTolerance &&
                Math.Abs(station.Y - y) < spatialTolerance);
        }

        /// <summary>
        /// Find the first station corresponding to a given condition 
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        public Station Find(Predicate<Station> match)
        {
            // Searches a copy of the list and returns the first match in collection order, or
            // null.
            return this.ToList().Find(match);
        }

        #region ICollection<Station>

        /// <summary>
        /// Get the number of station in the collection
        /// </summary>
        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Get if the collection is read only or not
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// Get an enumerator over the stations of the collection
        /// </summary>
        /// <returns></returns>
        public IEnumerator<Station> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// Get the index in the collection for a given station
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(Station item)
        {
            return list.IndexOf(item);
        }

        /// <summary>
        /// Add a station to the end of the collection
        /// </summary>
        /// <param name="item"></param>
        public void Add(Station item)
        {
            list.Add(item);
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item));
        }

        /// <summary>
        /// Add a object and check if it is a station to add it.
        /// </summary>
        /// <param name="item"></param>
        public void Add(object item)
        {
            // Values that are not a Station, including null, are ignored silently.
            if (item is Station)
            { Add((Station)item); }
        }

        /// <summary>
        /// Clear the collection
        /// </summary>
        public void Clear()
        {
            list.Clear();
            // Reset carries no item list, so observers must re-read the whole collection.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Get if the collection contains a given station
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(Station item)
        {
            return list.Contains(item);
        }

        /// <summary>
        /// Copy the collection to a given array starting at a given index
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(Station[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Remove a station from the collection
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(Station item)
        {
            bool removed = list.Remove(item);
            // Notifies only when something was actually removed; only the first equal occurrence
            // goes.
            if (removed)
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item));
            return removed;
        }
        #endregion

        #region INotifyCollectionChanged
        // Create the OnCollectionChanged so the observer knows that smth changed.
        /// <summary>
        /// Raises the CollectionChanged event
        /// </summary>
        /// <param name="e"></param>
        protected void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handlers run synchronously on the caller's thread before Add, Clear or Remove
            // returns.
            if (CollectionChanged != null)
                CollectionChanged(this, e);
        }
        #endregion


    }
}
