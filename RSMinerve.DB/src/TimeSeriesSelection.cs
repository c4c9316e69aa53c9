using RSMinerve.Base.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Specialized;


namespace RSMinerve.DB
{
    /// <summary>
    /// Selection of TimeSeries
    /// </summary>
    /// <remarks>
    /// Collection of timeseries selected by user or some IO calls.
    /// </remarks>
    [XmlRoot("Selection")]
    public class TimeSeriesSelection : ObservableCollection<TimeSeries>, IXmlSerializable, IIsDirty
    {
        private string name;

        /// <summary>
        /// Creates an instance
        /// </summary>
        public TimeSeriesSelection()
        { }

        /// <summary>
        /// Creates an instance with a given name
        /// </summary>
        /// <param name="name"></param>
        public TimeSeriesSelection(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Name of the selection
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));

            }
        }

        /// <summary>
        /// Returns no schema
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Converts the TimeSeriesSelection to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Generates an object from its XML representation
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // MoveToContent skips declarations and whitespace. A root other than Selection reads
            // nothing, but the final Read still advances one node.
            if (reader.MoveToContent() == XmlNodeType.Element && (reader.LocalName == "Selection"))
            {
                // Assigned to the field, so no PropertyChanged is raised while loading.
                this.name = reader["Name"];

                // The subtree reader is bounded to this Selection element. Closing it leaves the
                // outer reader at the element's end, which the final Read consumes.
                XmlReader inner = reader.ReadSubtree();
                while (inner.Read())
                {
                    // Empty SensorKey elements are skipped. Keys are appended to existing items,
                    // duplicates included, and each Add sets IsDirty.
                    if (inner.IsStartElement() && !inner.IsEmptyElement && inner.Name == "SensorKey")
                    {
                        // Moves onto the text node whose Value is the key.
                        inner.Read();
                        string key = inner.Value;
                        TimeSeries ts = new TimeSeries() { SensorKey = key };
                        this.Add(ts);
                    }
                }
                inner.Close();
            }
            reader.Read();
        }

        /// <summary>
        /// Converts an object to its XML representation
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // The serializer has already opened the Selection element, and the attribute must be
            // written before any child element.
            writer.WriteAttributeString("Name", this.name);
            foreach (TimeSeries ts in this)
            {
                writer.WriteElementString("SensorKey", ts.SensorKey);
            }
        }

        #region IIsDirty Members

        /// <summary>
        /// Is true, if OnCollectionChanged is called
        /// </summary>
        [XmlIgnore]
        public bool IsDirty { get; set; }

        /// <summary>
        /// Marks the selection as dirty and raises the CollectionChanged event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Set before the base call so handlers already see the selection as dirty. Nothing
            // here clears it.
            IsDirty = true;

            base.OnCollectionChanged(e);
        }
        #endregion

    }
}
