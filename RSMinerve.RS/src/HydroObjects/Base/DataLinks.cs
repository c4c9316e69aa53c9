/*
 * An ordered list of DataLink items for one direction of a link, with the same two file forms as
 * DataLink. Both readers append to whatever the list already holds rather than replacing it, so
 * call them on an empty list to get exactly the stored links.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using RSMinerve.Base;

    /// <summary>
    /// The data links of one direction of a link.
    /// </summary>
    public class DataLinks : List<DataLink>
    {
        public void Add(CategoryEnum type, UnitEnum unit, string targetName, string sourceName, FlowEnum flow)
        {
            Add(new DataLink(type, unit, targetName, sourceName, flow));
        }

        /// <summary>
        /// Layout: header, version, count, then count data link blocks. Read appends to the
        /// existing links.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version
            // A count of 0 reads no blocks. Each block is the five lines
            // DataLink.Read(StreamReader) consumes, so a wrong count misreads everything after it.
            int count = Convert.ToInt32(sr.ReadLine());
            for (int i = 0; i < count; i++)
            {
                var dataLink = new DataLink();
                dataLink.Read(sr);
                Add(dataLink);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            // Read skips the header and version lines without checking them; only the count line
            // is parsed.
            sw.WriteLine("DataLinks");
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(Count);
            foreach (DataLink dataLink in this)
            {
                dataLink.Write(sw);
            }
        }

        /// <summary>
        /// Appends each DataLink child; other children are ignored.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                // An empty <DataLink /> is skipped, so it adds no default link.
                if (!subTree.IsStartElement() || subTree.IsEmptyElement || subTree.Name != "DataLink") continue;
                var dataLink = new DataLink();
                // DataLink.Read consumes the whole DataLink subtree, so its Type, Unit and other
                // children never reach this loop.
                dataLink.Read(subTree);
                Add(dataLink);
            }
            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            foreach (DataLink dataLink in this)
            {
                // Each item is written under the name "DataLink", the only name Read accepts.
                dataLink.Write("DataLink", xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }
    }
}
