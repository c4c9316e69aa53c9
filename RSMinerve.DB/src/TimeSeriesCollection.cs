/*
 * Names a group of time series and stores it as XML: a Selection element whose Name attribute
 * holds the name and whose SensorKey children each hold one series key. Reading rebuilds the
 * series from those keys alone. Any change to the collection, including changes made while
 * reading, sets IsDirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

using Newtonsoft.Json;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using RSMinerve.Base.Interfaces;


namespace RSMinerve.DB
{
    [XmlRoot("Selection")]
    public class TimeSeriesCollection : ObservableCollection<TimeSeries>, IXmlSerializable, IIsDirty
    {
        #region Properties

        string name;
        #endregion 
        #region Constructors

        public TimeSeriesCollection() { }

        public TimeSeriesCollection(string name)
        {
            this.Name = name;
        }
        #endregion 
        #region Methods

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                // Raises PropertyChanged for Name and leaves IsDirty untouched; ReadXml writes the
                // field directly and raises nothing.
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public override string ToString()
        {
            return name;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Selection")
            {
                // Assigned to the field, so no PropertyChanged fires while loading.
                this.name = reader["Name"];

                XmlReader inner = reader.ReadSubtree();

                while (inner.Read())
                {
                    // Only SensorKey start elements with content are used; an empty SensorKey
                    // element is skipped.
                    if (!(inner.IsStartElement() && !inner.IsEmptyElement) || inner.Name != "SensorKey")
                        continue;

                    // Moves onto the element's text node, whose Value becomes the key; each series
                    // added this way sets IsDirty through OnCollectionChanged.
                    inner.Read();
                    TimeSeries series = new TimeSeries() { SensorKey = inner.Value };
                    base.Add(series);
                }
                inner.Close();
            }
            // Moves the outer reader past the node it was left on, so the caller carries on after
            // the Selection element.
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // The serializer has already opened the root element; the attribute has to come before
            // the child elements, which follow the layout ReadXml expects.
            writer.WriteAttributeString("Name", this.name);

            foreach (TimeSeries series in this)
                writer.WriteElementString("SensorKey", series.SensorKey);
        }

        /// <summary>
        /// Returns true if the collection needs to be saved
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool IsDirty { get; set; }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Set before listeners are notified, so a handler already sees the collection as
            // dirty; nothing in this class clears the flag.
            this.IsDirty = true;

            base.OnCollectionChanged(e);
        }
        #endregion  
    }
}
