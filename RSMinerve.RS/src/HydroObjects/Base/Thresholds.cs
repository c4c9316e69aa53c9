/*
 * Keeps a sensor's On/Off outputs in step with its list of thresholds. Inserting assigns a fresh
 * ID and, for a threshold not yet tied to a sensor, adds an output named after that ID; removing
 * drops the matching output. ParentSensor must be set before items are added or removed. Read and
 * Write handle the text and XML layouts of the whole list.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Linq;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Xml;
    using RSMinerve.Base;

    public class Thresholds : ObservableCollection<Threshold>
    {
        /// <summary>
        /// IDs are one more than the highest existing ID, so the third item added gets ID 3. Removing an
        /// item does not renumber the others.
        /// </summary>
        protected override void InsertItem(int index, Threshold item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // With IDs 1 and 4 present, the next item gets 5; an ID read from a file is
            // overwritten here.
            item.ID = this.Count == 0 ? 1 : this.Max(threshold => threshold.ID) + 1;

            // Both readers set ParentSensor before Add, so reading creates no outputs here; only
            // thresholds built without a parent, as in Sensor.Copy, get one.
            if (item.ParentSensor == null)
            {
                item.ParentSensor = this.ParentSensor;
                var boolOutput = new Parameter
                {
                    Name = "On/Off" + item.ID,
                    Type = CategoryEnum.TrueFalse,
                    Unit = UnitEnum.OnOff
                };
                ParentSensor.Outputs.Add(boolOutput);
            }

            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // The output is found by the name built from the ID, so an ID changed after insertion
            // no longer matches its output.
            var boolOutput = ParentSensor.Outputs.Find("On/Off" + this[index].ID);
            ParentSensor.Outputs.Remove(boolOutput);
            base.RemoveItem(index);
        }

        internal Sensor ParentSensor { get; set; }

        public Threshold FindById(int id)
        {
            return this.FirstOrDefault(threshold => threshold.ID == id);
        }

        public Threshold FindByValue(double value)
        {
            // Exact double comparison, so a value differing only in its last digit is not found.
            return this.FirstOrDefault(threshold => threshold.Value == value);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version
            // Text layout: header, version, an ID line that is skipped, the count, then each
            // threshold's own block.
            sr.ReadLine(); // id (obsolete)
            int nbThresholds = Convert.ToInt32(sr.ReadLine());
            // Clear goes through ClearItems rather than RemoveItem, so existing On/Off outputs are
            // left in place.
            this.Clear();
            for (int i = 0; i <= nbThresholds - 1; i++)
            {
                var threshold = new Threshold();
                threshold.Read(sr);
                threshold.ParentSensor = this.ParentSensor;
                this.Add(threshold);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Thresholds");
            sw.WriteLine("4.001"); // Version
            // Fills the ID line that Read skips.
            sw.WriteLine(-1);
            sw.WriteLine(this.Count);

            foreach (var threshold in this)
            {
                threshold.Write(sw);
            }
        }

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
                // Only non-empty Threshold elements become items; after Threshold.Read closes its
                // own subtree, this reader sits on that element's end tag.
                if (!subTree.IsStartElement() || subTree.IsEmptyElement)
                {
                    continue;
                }

                if (subTree.Name != "Threshold")
                {
                    continue;
                }

                var threshold = new Threshold();
                threshold.Read(subTree);
                threshold.ParentSensor = ParentSensor;
                this.Add(threshold);
            }

            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            foreach (var threshold in this)
            {
                threshold.Write("Threshold", xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }
    }
}
