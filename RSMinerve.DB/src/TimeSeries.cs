using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;
using System;
using System.Xml.Serialization;

namespace RSMinerve.DB
{
    /// <summary>
    /// Represents a time serie
    /// </summary>
    public class TimeSeries : BindableBase, ITimeSeries
    {
        /// <summary>
        /// Visibility of the sensor
        /// </summary>
        private bool isVisible = true;
        private string sensorKey;
        private readonly object objectLock = new object();

        /// <summary>
        /// Represents the method that will handle the event when the property IsVisible has changed
        /// </summary>
        public event EventHandler IsVisibleChanged;
        public event EventHandler OnIsVisibleChanged
        {
            add
            {
                lock (objectLock)
                {
                    IsVisibleChanged += value;
                }
            }
            remove
            {
                lock (objectLock)
                {
                    IsVisibleChanged -= value;
                }
            }
        }

        /// <summary>
        /// Initialize time serie object
        /// </summary>
        public TimeSeries()
        {

        }
        /// <summary>
        /// Station
        /// </summary>
        public Station Station { get; set; }

        /// <summary>
        /// Sensor
        /// </summary>
        public Sensor Sensor { get; set; }

        /// <summary>
        /// To get or to set if sensor is visible or not
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (SetProperty(ref isVisible, value))
                {
                    IsVisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Name of  station
        /// </summary>
        public string ObjectName { get { return Station == null ? string.Empty : Station.Name; } }

        /// <summary>
        /// Name of sensor
        /// </summary>
        public string Name { get { return Sensor == null ? string.Empty : Sensor.Name; } }

        /// <summary>
        /// Key of sensor
        /// </summary>
        public string SensorKey
        {
            get { return Sensor == null ? sensorKey : Sensor.Key; }
            set { sensorKey = value; }
        }

        /// <summary>
        /// Type de la série
        /// </summary>
        public CategoryEnum Type { get { return Sensor == null ? CategoryEnum.Undefined : Sensor.Category; } }

        /// <summary>
        /// Nombre de points de la série
        /// </summary>
        public int Count { get { return Sensor == null ? 0 : Sensor.Points.Count; } }


        /// <summary>
        /// Unité de mesure de la série de points
        /// </summary>
        public UnitEnum Unit { get { return Sensor == null ? UnitEnum.None : Sensor.Unit; } }
    }
}
