namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Xml;
    using RSMinerve.Base;

    /// <summary>
    /// Element who defines a criteria for one transition
    /// </summary>
    public class Sensor : HydroObject
    {
        /// <summary>
        /// The single measured input, compared against every threshold.
        /// </summary>
        private readonly Parameter sensorValue;

        public Sensor() : base(ObjectsType.Sensor)
        {
            // ParentSensor must be set here so Thresholds.InsertItem can add one On/Off output per
            // threshold to this sensor.
            Thresholds = new Thresholds { ParentSensor = this };
            this.sensorValue = new Parameter
            {
                Name = "Value",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(this.sensorValue);
            Inputs.MustBeSaved = true;

            Outputs.MustBeCreated = true;
            Outputs.MustBeSaved = true;
        }

        // Feedback seuil
        public Thresholds Thresholds { get; }

        /// <summary>
        /// Thresholds are re-added through Add. InsertItem then replaces each ID with one more than
        /// the highest so far, and because ParentSensor is unset, it adds the matching output to the
        /// copy.
        /// </summary>
        internal override HydroObject Copy()
        {
            var sensor = (Sensor)base.Copy();
            foreach (var threshold in Thresholds)
            {
                sensor.Thresholds.Add(new Threshold
                {
                    ID = threshold.ID,
                    Value = threshold.Value
                });
            }

            return sensor;
        }

        /// <summary>
        /// Computation preparation, including the input/output and model creation
        /// </summary>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);

            // One result per threshold, in threshold order, named like its output.
            Results.Clear();
            foreach (var threshold in Thresholds)
            {
                Results.Add(new Result(new Parameter
                {
                    Name = "On/Off" + threshold.ID,
                    Type = CategoryEnum.TrueFalse,
                    Unit = UnitEnum.OnOff
                }));
            }

            foreach (var result in Results)
            {
                result.Init(dtCount);
            }
        }

        /// <summary>
        /// Computes control outputs
        /// </summary>
        internal override void ComputeOutput()
        {
            var sensorValue = this.sensorValue.Value;
            foreach (var threshold in Thresholds)
            {
                // Each output is found by the name "On/Off" + ID, so output names and threshold
                // IDs must stay in step. A value equal to the threshold switches the output on.
                Outputs.Find("On/Off" + threshold.ID).Value = threshold.State(sensorValue) ? 1d : 0d;
            }
        }

        /// <summary>
        /// Saves of the results for each time-step
        /// </summary>
        internal override void SaveStep()
        {
            // Results and outputs are paired by position. Outputs must therefore hold the On/Off
            // parameters in threshold order.
            for (var i = 0; i < Thresholds.Count; i++)
            {
                Results[i].Add(Outputs[i].Value);
            }
        }

        /// <summary>
        /// Reads Element
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(System.IO.StreamReader sr)
        {
            // The order is the tag line, thresholds, then base data. Write must keep the same
            // order.
            sr.ReadLine(); // Element value
            Thresholds.Read(sr);
            base.Read(sr);
        }

        /// <summary>
        /// Saves Element data
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(System.IO.StreamWriter sw)
        {
            sw.WriteLine("Sensor"); // Element value
            sw.WriteLine("4.001"); // Version
            Thresholds.Write(sw);
            base.Write(sw);
        }

        internal override void ReadElement(XmlReader xmlReader)
        {
            if (!xmlReader.IsStartElement() | xmlReader.IsEmptyElement)
            {
                return;
            }

            switch (xmlReader.Name)
            {
                case "Thresholds":
                    Thresholds.Read(xmlReader);
                    break;

                default:
                    base.ReadElement(xmlReader);
                    break;
            }
        }

        internal override void Write(XmlWriter xmlWriter)
        {
            // Base data goes first and thresholds after. ReadElement accepts them in any order.
            base.Write(xmlWriter);

            // Thresholds
            Thresholds.Write("Thresholds", xmlWriter);
        }
    }
}
