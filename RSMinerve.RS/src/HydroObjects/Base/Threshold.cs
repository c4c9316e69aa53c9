/*
 * Represents one trigger level on a sensor value: State returns true once the value reaches Value.
 * Each threshold carries an ID and is written in both the line-based text format and as an XML
 * element with Value and Id children.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.IO;
    using System.Xml;
    using RSMinerve.Base;

    public class Threshold
    {
        internal Sensor ParentSensor { get; set; }

        public double Value { get; set; }

        public int ID { get; set; }

        public bool State(double currentValue)
        {
            // Inclusive comparison: with Value 2.5, a reading of 2.5 gives true and 2.4 gives
            // false.
            return currentValue >= this.Value;
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            // Header and version lines are skipped; the value and the ID follow on one line each.
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version
            this.Value = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            ID = Convert.ToInt32(sr.ReadLine());
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Threshold");
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(RSApplication.ToInvariantString(Value));
            sw.WriteLine(ID);
        }

        /// <summary>
        /// Reads Value and Id from the children of the current element; a missing child leaves its
        /// property unchanged. The ID read here is replaced by Thresholds.InsertItem when the
        /// threshold is added to a collection.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement)
            {
                return;
            }

            var subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (subTree.IsStartElement() && !subTree.IsEmptyElement)
                {
                    switch (subTree.Name)
                    {
                        case "Value":
                            if (subTree.Read())
                            {
                                Value = RSApplication.DoubleFromInvariantString(subTree.Value);
                            }
                            break;
                        case "Id":
                            if (subTree.Read())
                            {
                                ID = Convert.ToInt32(subTree.Value);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("Value", RSApplication.ToInvariantString(Value));
            xmlWriter.WriteElementString("Id", Convert.ToString(ID));
            xmlWriter.WriteEndElement();
        }
    }
}
