namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// One condition of a transition: the value read by a sensor compared with one of its
    /// thresholds. The operator gives the test (>= or &lt;) and how it joins the conditions
    /// before it.
    /// </summary>
    public class CriteriaElement
    {
        private Sensor sensor;
        private Threshold threshold;
        private int thresholdId;

        public CriteriaElement()
        {
            SensorFullPath = string.Empty;
            ExportLevel = string.Empty;
        }

        /// <summary>
        /// Setting the sensor also looks up the threshold by the stored threshold ID, so a
        /// criterion read from a file gets its threshold once its sensor is restored.
        /// </summary>
        public Sensor Sensor
        {
            get { return sensor; }
            set
            {
                sensor = value;
                Threshold = value?.Thresholds.FindById(thresholdId);
            }
        }

        public Guid SensorGuid { get; set; }

        /// <summary>
        /// Backslash-separated integer ID path of the sensor, as stored by the old text format.
        /// Empty when the sensor is found by guid.
        /// </summary>
        public string SensorFullPath { get; set; }

        public Threshold Threshold
        {
            get { return threshold; }
            set
            {
                threshold = value;
                if (value != null) thresholdId = value.ID;
            }
        }

        public BooleanOperatorEnum Operator { get; set; }

        /// <summary>
        /// ID path of the model being exported, put in front of the sensor path written by the
        /// text format while that model is detached from its parent.
        /// </summary>
        public string ExportLevel { get; set; }

        /// <summary>
        /// The Not variants test value &lt; threshold, the others value >= threshold, so a NaN
        /// reading is false either way.
        /// </summary>
        public bool State
        {
            get
            {
                double value = Sensor.Inputs[0].Value;
                switch (Operator)
                {
                    case BooleanOperatorEnum.OperatorNot:
                    case BooleanOperatorEnum.OperatorAndNot:
                    case BooleanOperatorEnum.OperatorOrNot:
                        return value < Threshold.Value;
                    default:
                        return Threshold.State(value);
                }
            }
        }

        /// <summary>
        /// Layout: sensor path, threshold ID, operator, as written by Write.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            SensorFullPath = sr.ReadLine();
            thresholdId = Convert.ToInt32(sr.ReadLine());
            Operator = (BooleanOperatorEnum)Enum.Parse(typeof(BooleanOperatorEnum), sr.ReadLine());
        }

        /// <summary>
        /// The path holds the IDs of the models below the top one, then the sensor ID, e.g.
        /// "3\7\12", the form Project.FindObject(string) resolves.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            string path = Convert.ToString(Sensor.ID);
            for (Model model = Sensor.ParentModel; model != null && model.ParentModel != null; model = model.ParentModel)
            {
                path = model.ID + @"\" + path;
            }
            sw.WriteLine(ExportLevel + path);
            sw.WriteLine(thresholdId);
            sw.WriteLine(Operator);
        }

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement) continue;
                switch (subTree.Name)
                {
                    case "SensorGuid":
                        if (subTree.Read()) SensorGuid = new Guid(subTree.Value);
                        break;
                    case "SensorFullPath":
                        if (subTree.Read()) SensorFullPath = subTree.Value.Trim('\n');
                        break;
                    case "ThresholdId":
                        if (subTree.Read()) thresholdId = Convert.ToInt32(subTree.Value);
                        break;
                    case "Operator":
                        if (subTree.Read()) Operator = (BooleanOperatorEnum)Enum.Parse(typeof(BooleanOperatorEnum), subTree.Value.Trim('\n'));
                        break;
                }
            }
            subTree.Close();
        }

        /// <summary>
        /// The sensor is written by guid; the stored guid is used while no sensor is restored.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("SensorGuid", (Sensor != null ? Sensor.Guid : SensorGuid).ToString());
            xmlWriter.WriteElementString("ThresholdId", Convert.ToString(thresholdId));
            xmlWriter.WriteElementString("Operator", Operator.ToString());
            xmlWriter.WriteEndElement();
        }
    }
}
