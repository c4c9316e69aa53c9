using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RSMinerve.Base.Interfaces;

namespace RSMinerve.DB
{
    /// <summary>
    /// Represents a hydrometric station that contain sensors
    /// </summary>
    public class Station : BindableBase, IIsDirty, IDisposable
    {
        /// <summary>
        /// Name of station
        /// </summary>
        private string name;

        /// <summary>
        /// Initializes a new instance of the RSMinerve.DB.Station type 
        /// </summary>
        /// <param name="name">The name of the station</param>
        /// <param name="x">The geographic X coordinates of the station</param>
        /// <param name="y">The geographic Y coordinates of the station</param>
        /// <param name="z">The geographic Z coordinates of the station</param>
        public Station(string name, double x, double y, double z)
        {
            this.name = name;
            X = x;
            Y = y;
            Z = z;
            // Every instance gets a fresh GUID key, but the Clone methods overwrite it with the
            // source key, so a clone and its source share the same Key.
            Key = Guid.NewGuid().ToString();
            Sensors = new SensorCollection();
            // Adding, removing or clearing sensors marks the station dirty. Dispose detaches this
            // handler.
            Sensors.CollectionChanged += SensorsCollectionChanged;
        }

        /// <summary>
        /// Initializes a new instance of the RSMinerve.DB.Station type 
        /// </summary>
        public Station() : this("New Station", 0, 0, 0)
        {
        }

        /// <summary>
        /// Generate a unique station's key
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// The name of the station
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get { return name; }
            // SetProperty returns true only when the value actually changes, so assigning the same
            // name leaves the dirty flag untouched.
            set { if (SetProperty(ref name, value)) IsDirty = true; }
        }

        /// <summary>
        /// The sensors of the station
        /// </summary>
        [JsonProperty("sensors")]
        public SensorCollection Sensors { get; private set; }

        /// <summary>
        /// The geographic X coordinates of the station
        /// </summary>
        [JsonProperty("x")]
        public double X { get; set; }

        /// <summary>
        /// The geographic Y coordinates of the station
        /// </summary>
        [JsonProperty("y")]
        public double Y { get; set; }

        /// <summary>
        /// The geographic Z coordinates of the station
        /// </summary>
        [JsonProperty("z")]
        public double Z { get; set; }

        /// <summary>
        /// Add new sensor to the station
        /// </summary>
        /// <returns>The new sensor</returns>
        public Sensor NewSensor()
        {
            Sensor sensor = new Sensor();
            Sensors.Add(sensor);
            return sensor;
        }

        /// <summary>
        /// Add a sensor to the station
        /// </summary>
        /// <param name="sensor">The sensor to add</param>
        public void AddSensor(Sensor sensor)
        {
            if (sensor == null)
            {
                throw new ArgumentNullException("sensor");
            }
            // Keeps sensor keys unique within this station. On a clash, the caller's sensor object
            // is given a new GUID key before it is added.
            if (Sensors.Any((x) => x.Key == sensor.Key))
            {
                sensor.Key = Guid.NewGuid().ToString();
            }
            Sensors.Add(sensor);
        }

        /// <summary>
        /// Remove a sensor from the station
        /// </summary>
        /// <param name="sensor"></param>
        public void RemoveSensor(Sensor sensor)
        {
            // The sensor is not disposed here, so the caller keeps ownership. Use DeleteSensor to
            // remove and dispose it.
            Sensors.Remove(sensor);
        }

        /// <summary>
        /// Remove a sensor from the station and dispose the sensor
        /// </summary>
        /// <param name="sensor"></param>
        public void DeleteSensor(Sensor sensor)
        {
            if (sensor == null)
            {
                throw new ArgumentNullException("sensor");
            }
            // The sensor is removed before it is disposed, so the collection never holds a
            // disposed sensor.
            Sensors.Remove(sensor);
            sensor.Dispose();
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public Station Clone()
        {
            // The Name setter and each sensor added below can mark the clone dirty, so a clone
            // usually starts out dirty.
            Station station = new Station()
            {
                Name = name,
                Key = Key,
                X = X,
                Y = Y,
                Z = Z
            };
            // Each sensor is replaced by its own Clone result, so the two stations do not share
            // sensor instances.
            foreach (Sensor sensor in Sensors)
            {
                station.Sensors.Add(sensor.Clone());
            }
            return station;
        }


        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <param name="fromDate">Start date</param>
        /// <returns>A new object that is a copy of this instance.</returns>
        public Station Clone(DateTime fromDate)
        {
            Station station = new Station()
            {
                Name = name,
                Key = Key,
                X = X,
                Y = Y,
                Z = Z
            };
            foreach (Sensor sensor in Sensors)
            {
                // The start date is passed to every sensor clone.
                station.Sensors.Add(sensor.Clone(fromDate));
            }
            return station;
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <param name="fromDate">Start date</param>
        /// <param name="toDate">End date</param>
        /// <returns>A new object that is a copy of this instance.</returns>
        public Station Clone(DateTime fromDate, DateTime toDate)
        {
            Station station = new Station()
            {
                Name = name,
                Key = Key,
                X = X,
                Y = Y,
                Z = Z
            };
            foreach (Sensor sensor in Sensors)
            {
                // Both bounds are passed to every sensor clone.
                station.Sensors.Add(sensor.Clone(fromDate, toDate));
            }
            return station;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the object's content has changed since its creation or since the last time it has been saved.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is dirty; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        [JsonIgnore]
        public bool IsDirty
        {
            get
            {
                // The flag latches. Once any sensor is seen dirty, the station stays dirty even if
                // that sensor is later reset on its own.
                if (isDirty) return true;
                else if (this.Sensors.Any((item) => item.IsDirty))
                {
                    isDirty = true;
                    return true;
                }
                else return false;
            }
            set
            {
                isDirty = value;
                // Only clearing the flag propagates to the sensors. Setting it to true does not
                // mark them dirty.
                if (isDirty == false)
                {
                    foreach (Sensor sensor in this.Sensors)
                    {
                        sensor.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Track if the station, its sensors and time series are dirty
        /// </summary>
        private bool isDirty = false;

        /// <summary>
        /// Handle sensor collection change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SensorsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.isDirty = true;
        }

        /// <summary>
        /// Dispose item if not previously disposed
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The class has no finalizer. This call covers derived types that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Track whether Dispose has been called.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Dispose del item
        /// </summary>
        /// <param name="disposing">Indicate if the item has to be disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    foreach (Sensor sensor in this.Sensors)
                    {
                        // Sensors are disposed before the collection is cleared. The disposed flag
                        // makes repeated calls do nothing.
                        sensor.Dispose();
                    }
                    // The handler is detached before Clear, so disposing does not mark the station
                    // dirty.
                    this.Sensors.CollectionChanged -= SensorsCollectionChanged;
                    this.Sensors.Clear();
                }
                // Note disposing has been done.
                disposed = true;
            }
        }
    }
}
