/*
 * ObjectLinks is one object's list of links, loaded as stored identifiers (Guids from XML, integer
 * IDs from the old text format) and turned into Link references by RestoreLinks once the owning
 * Model's Links exist. Reading fills only the identifier fields, so the list stays empty until
 * RestoreLinks runs. XML output writes only Guids; the text format writes only integer IDs.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Represents a collection of links associated with an object.
    /// </summary>
    public class ObjectLinks : List<Link>
    {
        /// <summary>
        /// Guids read from XML, plus the Guid of each link that was resolved by integer ID.
        /// </summary>
        private readonly List<Guid> objectGuidLinks = new List<Guid>();
        [Obsolete("Use objectGuidLinks instead.")]
        private int[] objectLinks;

        /// <summary>
        /// Looks each stored Guid and then each stored ID up in the model's Links. Guids found
        /// through IDs are recorded, so a later XML write can save them.
        /// </summary>
        internal void RestoreLinks(Model model)
        {
            if (this.objectGuidLinks.Any())
            {
                foreach (Guid id in this.objectGuidLinks)
                {
                    this.Add(model.Links.Find(id));
                }
            }

            // Stays null unless a Read ran; an XML file with no LinkId leaves an empty array, and
            // the loop then does nothing.
            if (this.objectLinks != null)
            {
            for (int i = 0; i <= this.objectLinks.GetUpperBound(0); i++)
                {
                    var link = model.Links.Find(this.objectLinks[i]);
                    this.Add(link);
                    this.objectGuidLinks.Add(link.Guid);
                }
            }
        }

        [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1202", Justification = "This method has to be placed here for testing purposes")]
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // ObjectLinks
            sr.ReadLine(); // Version

            // Layout: two header lines, a count, then one link ID per line, matching
            // Write(StreamWriter).
            int osCount = Convert.ToInt32(sr.ReadLine());
            this.objectLinks = new int[osCount];
            for (int i = 0; i <= osCount - 1; i++)
            {
                this.objectLinks[i] = Convert.ToInt32(sr.ReadLine());
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("ObjectLinks");
            sw.WriteLine("4.001");
            sw.WriteLine(this.Count);
            foreach (Link item in this)
            {
                sw.WriteLine(item.ID);
            }
        }

        internal void Read(XmlReader xmlReader)
        {
            // An empty element leaves both identifier lists as they were.
            if (xmlReader.IsEmptyElement) return;
            var ids = new List<int>();

            // The subtree reader keeps parsing inside this element; closing it leaves the outer
            // reader on the element's end tag. The first Read positions on the element itself, so
            // the loop sees only its descendants.
            var xmlSr = xmlReader.ReadSubtree();
            xmlSr.Read();

            while (xmlSr.Read())
            {
                if (!xmlSr.IsStartElement() || xmlSr.IsEmptyElement) continue;

                // After the start tag, Read moves to the text node, whose Value holds the
                // identifier.
                if ((xmlSr.Name == "LinkId") && xmlSr.Read())
                {
                    ids.Add(Convert.ToInt32(xmlSr.Value));
                }

                if ((xmlSr.Name == "LinkGuid") && xmlSr.Read())
                {
                    this.objectGuidLinks.Add(new Guid(xmlSr.Value));
                }
            }

            xmlSr.Close();

            this.objectLinks = ids.ToArray();
        }

        /// <summary>
        /// Only Guids are written, so a list read from integer IDs is saved by Guid after
        /// RestoreLinks.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            foreach (Link item in this)
            {
                xmlWriter.WriteElementString("LinkGuid", item.Guid.ToString());
            }

            xmlWriter.WriteEndElement();
        }
    }
}
