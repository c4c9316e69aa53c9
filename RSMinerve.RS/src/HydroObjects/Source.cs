using System;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    ///     Class defining the source element
    ///     A source is able to provide the model with a new variable
    /// </summary>
    public class Source : HydroObjectWithSensor, IHydroObjectWithVariable
    {
        #region Default Values

        private const string defaultName = "Variable";
        private const CategoryEnum defaultType = CategoryEnum.Undefined;
        private const UnitEnum defaultUnit = UnitEnum.Undefined;

        #endregion Default Values

        #region Readonly variables

        private readonly Parameter variable;

        #endregion Readonly variables

        #region Constructor

        /// <summary>
        ///     Constructor of the source type
        /// </summary>
        public Source() : base(ObjectsType.Source)
        {
            //Sets sensor properties
            SensorCategory = defaultType;
            SensorUnit = defaultUnit;
            SensorIsRequired = true;

            //Sets output properties
            Outputs.MustBeSaved = true;

            //Adds variable output
            variable = new Parameter
            {
                Name = defaultName,
                Type = defaultType,
                Unit = defaultUnit,
                Position = ParameterPosition.EveryWhere
            };
            Outputs.Add(variable);

            // Subscribes to the variable
            variable.ParameterUpdated += OutputUpdated;

            //Subscribes to station sensor updated event, in order to update type and unit of variable
            SensorUpdated += SourceSensorUpdated;
            
            //Defines a result for the output
            Results.Add(new Result(variable));
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        ///     Resets variable type and unit to defaults if necessary
        /// </summary>
        public void ResetVariable()
        {
            // Only a source with no down links falls back to the default name, category and unit.
            // Once linked, the variable keeps what it has.
            if (DownLinks.Count == 0)
            {
                variable.Update(defaultName, defaultType, defaultUnit);
            }
        }

        #endregion Methods

        #region Protected methods
        
        internal override void ComputeOutput()
        {
            // The sensor value is copied into the variable before base.ComputeOutput runs, so the
            // base step sees this time step's value.
            variable.Value = SensorValue;
            base.ComputeOutput();
        }

        #endregion

        #region IXmlSerializable

        #region IXmlSerializable write / read

        internal override void EndComputation()
        {
        }

        /// <summary>
        /// Method to read an object from the stream sr.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            var saveVersion = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // Only files saved at version 3.007 or later carry a sensor name line. For older files
            // SensorName is left untouched.
            if (saveVersion >= 3.007)
            {
                var l = sr.ReadLine();
                if (l != null)
                {
                    // The last "|" becomes " * ", and Write turns the last " * " back into "|",
                    // e.g. "A|B" is read as "A * B". A separator at index 0 is left as is. A
                    // missing line sets SensorName to null.
                    var i = l.LastIndexOf("|", StringComparison.Ordinal);
                    if (i > 0)
                    {
                        l = l.Remove(i, 1).Insert(i, " * ");
                    }
                }
                SensorName = l;
            }
            // These two placeholders exist only while base.Read runs. Clear then removes them,
            // leaving Parameters empty as after construction.
            var id = new Parameter { Name = "ID Capteur", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0 };
            Parameters.Add(id);
            var idDataGroup = new Parameter { Name = "ID DataGroup", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 0 };
            Parameters.Add(idDataGroup);
            base.Read(sr);
            Parameters.Clear();
            // Category and unit follow the variable as loaded by base.Read.
            SensorCategory = variable.Type;
            SensorUnit = variable.Unit;
        }

        internal override void OnReadMethod()
        {
            SensorCategory = variable.Type;
            SensorUnit = variable.Unit;
            base.OnReadMethod();
        }

        private void OutputUpdated(object sender, EventArgs e)
        {
            // Keeps the sensor category and unit in step with any change to the variable.
            OnPropertyChanged(() => Outputs);
            SensorCategory = variable.Type;
            SensorUnit = variable.Unit;
        }

        /// <summary>
        /// Method to write an object in the stream sw.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            var s = SensorName;
            var i = s == null ? -1 : s.LastIndexOf(" * ", StringComparison.Ordinal);
            if (i > 0)
            {
                s = s.Remove(i, " * ".Length).Insert(i, "|");
            }
            // The version written is 4.001, which is at least 3.007, so Read expects the sensor
            // name line that follows.
            sw.WriteLine("Source");
            //Save version
            sw.WriteLine("4.001");
            sw.WriteLine(s);
            base.Write(sw);
        }

        #endregion IXmlSerializable write / read

        #endregion IXmlSerializable

        /// <summary>
        ///     Updates variable category and unit according to the station sensor
        /// </summary>
        private void SourceSensorUpdated(object sender, EventArgs e)
        {
            // Keeps the variable name and takes category and unit from the linked sensor. Without
            // a station sensor nothing changes.
            if (StationSensor != null) variable.Update(variable.Name, StationSensor.Sensor.Category, StationSensor.Sensor.Unit);
        }
    }
}
