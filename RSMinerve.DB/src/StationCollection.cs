/*
 * Holds an ordered list of Station objects and notifies listeners of additions, removals and
 * clears, in the same way as the sensor collection. It also derives date bounds from the sensors
 * of all stations, either over every sensor or over one category. It finds stations by name, by
 * coordinates within a fixed tolerance, within a radius, or as the nearest N. The nearest-N
 * searches compute planar X/Y distances, sort stations by them and cut the result to the requested
 * count. The Z coordinate is used only in the lookup by name and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

using RSMinerve.Base;


namespace RSMinerve.DB
{
    public class StationCollection : ICollection<Station>, INotifyCollectionChanged
    {
        /// <summary>
        /// Coordinate difference below which two positions count as equal, with the bound itself
        /// excluded; for x = 10, a station at X = 10.0005 matches and one at X = 10.002 does not.
        /// </summary>
        const double spatialTolerance = 0.001;

        readonly List<Station> list = new List<Station>();

        #region Indexer 

        public Station this[int index]
        {
            get { return list[index]; }
            // Replaces the station in place without raising CollectionChanged.
            set { list[index] = value; }
        }
        #endregion
        #region Constructors 

        public StationCollection() { }

        public StationCollection(IEnumerable<Station> stations) : base() 
        {
            // Each station then goes through Add, so input order is kept; no handler can be
            // subscribed yet, so the Add events reach no one.
            if (stations == null) throw new ArgumentNullException("stations");
            foreach (Station station in stations)
                this.Add(station);
        }
        #endregion
        #region Find

        public Station FindOrCreate(string name)
        {
            // Matches on Name only; when the name is absent, a station with just the name set is
            // appended and an Add event is raised.
            Station sta = this.ToList().Find(s => s.Name == name);
            if (sta == null)
            {
                sta = new Station() { Name = name };
                Add(sta);
            }
            return sta;
        }
        // Get Global FirstDate for all Stations and Sensors
        public DateTime FirstDate()
	    {
		    // Starts at MaxValue so that any sensor date replaces it; with no sensors at all the
		    // result stays MaxValue. Unlike LastDate, this does not skip sensors that have no
		    // points.
		    DateTime firstDate = DateTime.MaxValue;

            foreach (Station sta in this)
            {
                foreach (Sensor s in sta.Sensors)
                {
                    DateTime date = s.FirstDate;
                    if (date < firstDate) firstDate = date;
                }
            }
		    return firstDate;
     	}
        // Get Global FirstDate for a specific Category of Sensors
        public DateTime FirstDate(CategoryEnum category)
        {
            DateTime firstDate = DateTime.MaxValue;

            foreach (Station sta in this)
            {
                // Only sensors of the given category count; if there are none, MaxValue is
                // returned.
                foreach (Sensor s in sta.Sensors.Where(s => s.Category == category))
                {
                    DateTime date = s.FirstDate;
                    if (date < firstDate) firstDate = date;
                }
            }
            return firstDate;
        }
        // Get Last FirstDate that is relevant for all Stations and Sensors
        public DateTime LastFirstDate()
        {
            // Picks the latest start date among sensors and skips any sensor whose FirstDate is
            // MaxValue. Starts on day 3, day 7 and MaxValue give day 7. An empty collection
            // returns MaxValue, but stations without a usable sensor return MinValue, so the two
            // cases can be told apart.
            DateTime firstDate = DateTime.MaxValue;
            DateTime lastFirstDate = DateTime.MinValue;
            foreach (Station sta in this)
            {
                foreach (Sensor s in sta.Sensors)
                {
                    DateTime date = s.FirstDate;
                    if (date > lastFirstDate && date < DateTime.MaxValue)
                        lastFirstDate = date;
                }
            }
            // Only a non-empty collection takes the computed value, which is still MinValue when
            // no sensor qualified.
            if (this.Count > 0) firstDate = lastFirstDate;
            return firstDate;
        }
        // Get Last FirstDate that is relevant for Sensors of a specific Category
        public DateTime LastFirstDate(CategoryEnum category)
        {
            DateTime firstDate = DateTime.MaxValue;
            DateTime lastFirstDate = DateTime.MinValue;
            foreach (Station sta in this)
            {
                // Same rule restricted to one category; stations with no sensor of that category
                // add nothing.
                foreach (Sensor s in sta.Sensors.Where(s => s.Category == category))
                {
                    DateTime date = s.FirstDate;
                    if (date > lastFirstDate && date < DateTime.MaxValue)
                        lastFirstDate = date;
                }
            }
            if (this.Count > 0) firstDate = lastFirstDate;
            return firstDate;
        }
        // Get Global LastDate for all Stations and Sensors
        public DateTime LastDate()
        {
            DateTime lastDate = DateTime.MinValue;

            foreach (Station sta in this)
            {
                foreach (Sensor s in sta.Sensors)
                {
                    // Sensors with no points are skipped before LastDate is read; the result is
                    // the latest end date, or MinValue when no sensor has points.
                    if (s.Points.Count > 0)
                    {
                        DateTime date = s.LastDate;
                        if (date > lastDate) lastDate = date;
                    }
                }
            }
            return lastDate;
        }
        // Get Global LastDate for a specific Category of Sensors
        public DateTime LastDate(CategoryEnum category)
        {
            DateTime lastDate = DateTime.MinValue;

            foreach (Station sta in this)
            {
                foreach (Sensor s in sta.Sensors.Where(s => s.Category == category))
                {
                    if (s.Points.Count > 0)
                    {
                        DateTime date = s.LastDate;
                        if (date > lastDate) lastDate = date;
                    }
                }
            }
            return lastDate;
        }
        // Get First LastDate that is relevant for all Stations and Sensors
        public DateTime FirstLastDate()
        {
            // Mirror of LastFirstDate: the earliest end date among sensors that have points,
            // skipping ends equal to MinValue. Ends on day 20, day 15 and MinValue give day 15;
            // together with LastFirstDate this bounds the span between the latest start and the
            // earliest end. An empty collection returns MinValue, while stations without usable
            // sensors return MaxValue.
            DateTime lastDate = DateTime.MinValue;
            DateTime firstLastDate = DateTime.MaxValue;
            foreach (Station sta in this)
            {
                foreach (Sensor s in sta.Sensors)
                {
                    if (s.Points.Count > 0)
                    {
                        DateTime date = s.LastDate;
                        if (date < firstLastDate && date > DateTime.MinValue)
                            firstLastDate = date;
                    }
                }
            }
            if (this.Count > 0) lastDate = firstLastDate;
            return lastDate;
        }
        // Get First LastDate that is relevant for Sensors of a specific Category
        public DateTime FirstLastDate(CategoryEnum category)
        {
            DateTime lastDate = DateTime.MinValue;
            DateTime firstLastDate = DateTime.MaxValue;
            foreach (Station sta in this)
            {
                // Filtered to one category; the same empty-collection and no-match results apply.
                foreach (Sensor s in sta.Sensors.Where(s => s.Category == category))
                {
                    if (s.Points.Count > 0)
                    {
                        DateTime date = s.LastDate;
                        if (date < firstLastDate && date > DateTime.MinValue)
                            firstLastDate = date;
                    }
                }
            }
            if (this.Count > 0) lastDate = firstLastDate;
            return lastDate;
        }

        public Station Find(string name)
        {
            // First station with exactly this name, searched over a snapshot copy; null when the
            // name is absent.
            return this.ToList().Find(s => s.Name == name);
        }

        public Station Find(string name, double x, double y, double z)
        {
            // The name must match exactly, and X, Y and Z must each lie strictly within
            // spatialTolerance of the given values.
            return this.FirstOrDefault(station => station.Name == name && (Math.Abs(station.X - x) < spatialTolerance) && (Math.Abs(station.Y - y) < spatialTolerance) && (Math.Abs(station.Z - z) < spatialTolerance));
        }

        public List<Station> Find(double x, double y, double radius, CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            // Distance is Euclidean in the X/Y plane only, and stations exactly on the radius are
            // kept. A station passes only if the sensor its Sensors.Find returns for the category
            // starts on or before startDate and ends on or after endDate, covering the whole
            // period. Results keep collection order, not distance order.
            return
                this
                .Select(station => new
                {
                    station,
                    distance = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2))
                })
                .Where(d => d.distance <= radius)
                .Select(d => new
                {
                    d.station,
                    sensor = d.station.Sensors.Find(sensorCategory)
                })
                .Where(d => d.sensor != null)
                .Where(d => d.sensor.FirstDate <= startDate & d.sensor.LastDate >= endDate)
                .Select(d => d.station)
                .ToList();
        }

        public List<Station> Find(double x, double y, int countStations, CategoryEnum sensorCategory, DateTime startDate, DateTime endDate)
        {
            List<Station> stations = new List<Station>();
            if (this.Count <= 0)
                return stations;
            else
            {
                // Both arrays are sized for every station, but i counts only the stations that
                // pass the filter, so the arrays are trimmed to i before sorting.
                Station[] staArr = new Station[this.Count];
                
                double[] distanceArr = new double[this.Count];

                int i = 0;
                foreach (Station station in this)
                {
                    Sensor sensor = station.Sensors.Find(sensorCategory);

                    // Skips stations that lack a sensor of the category, or whose sensor does not
                    // cover startDate through endDate.
                    if (sensor == null || !(sensor.FirstDate <= startDate & sensor.LastDate >= endDate))
                        continue;
                    distanceArr[i] = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2));
                    staArr[i] = station;
                    i += 1;
                }
                Array.Resize(ref staArr, i);
                Array.Resize(ref distanceArr, i);
                // Sorts the distances in ascending order and reorders staArr in step, so index 0
                // holds the nearest station. Array.Sort is not stable, so stations at equal
                // distance may come out in any order.
                Array.Sort(distanceArr, staArr);
                // Takes the nearest min(countStations, i) stations: distances 5, 2 and 9 with
                // countStations 2 give the stations at 2 and 5. A countStations of zero or less
                // gives an empty list.
                if (i >= countStations)
                {
                    for (int j = 0; j < countStations; j++)
                        stations.Add(staArr[j]);
                }
                else
                {
                    for (int j = 0; j < i; j++)
                        stations.Add(staArr[j]);
                }
                return stations;
            }
        }

        public List<Station> Find(double x, double y, int countStations)
        {
            List<Station> stations = new List<Station>();
            if (this.Count <= 0)
                return stations;
            else
            {
                // There is no filter here, so every station gets a slot and i ends equal to Count;
                // the resizes leave the arrays unchanged.
                Station[] staArr = new Station[this.Count];
                double[] distanceArr = new double[this.Count];

                int i = 0;
                foreach (Station station in this)
                {
                    distanceArr[i] = Math.Sqrt(Math.Pow(x - station.X, 2) + Math.Pow(y - station.Y, 2));
                    staArr[i] = station;
                    i += 1;
                }
                Array.Resize(ref staArr, i);
                Array.Resize(ref distanceArr, i);
                // Same ascending sort by distance and cut to countStations as in the filtered
                // overload.
                Array.Sort(distanceArr, staArr);
                if (i >= countStations)
                {
                    for (int j = 0; j < countStations; j++)
                        stations.Add(staArr[j]);
                }
                else
                {
                    for (int j = 0; j < i; j++)
                        stations.Add(staArr[j]);
                }
                return stations;
            }
        }
    


        public Station Find(double x, double y)
        {
            // Returns the first station within tolerance in both X and Y, ignoring name and Z.
            return this.FirstOrDefault(station => (Math.Abs(station.X - x) < spatialTolerance) && (Math.Abs(station.Y - y) < spatialTolerance));
        }

        public Station Find(Predicate<Station> match)
        {
            // The predicate runs over a snapshot copy; the result is the first match or null.
            return this.ToList().Find(match);
        }
        #endregion
        #region ICollection<Station> Members

        public int Count
        {
            get { return list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public IEnumerator<Station> GetEnumerator()
        {
            return list.GetEnumerator();
        }


        public int IndexOf(Station item)
        {
            return list.IndexOf(item);
        }

        public void Add(Station item)
        {
            list.Add(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }
        public void Add(object item)
        {
            // Values that are not a Station, null included, are ignored silently.
            if (item is Station) Add(item as Station);
        }

        public void Clear()
        {
            list.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(Station item)
        {
            return list.Contains(item);
        }

        public void CopyTo(Station[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public bool Remove(Station item)
        {
            bool removed = list.Remove(item);
            // The Remove event fires only when the station was present.
            if (removed)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
            return removed;
        }

        #endregion

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
 
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Nothing is raised while no handler is subscribed.
            if (CollectionChanged != null) this.CollectionChanged(this, e);
        }

    }

}
