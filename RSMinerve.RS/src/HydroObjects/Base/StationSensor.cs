/*
 * Pairs a database station with a sensor and builds a display name from both, joined by
 * SensorSeparator, so station "A" and sensor "Q" give "A * Q". Name is rebuilt on every read.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    public class StationSensor
    {
        public const string SensorSeparator = " * ";

        public StationSensor(RSMinerve.DB.Station station, RSMinerve.DB.Sensor sensor)
        {
            Station = station;
            Sensor = sensor;
        }

        public string Name => Station.Name + SensorSeparator + Sensor.Name;
               
        public RSMinerve.DB.Station Station { get; private set; }

        public RSMinerve.DB.Sensor Sensor { get; private set; }
    }
}
