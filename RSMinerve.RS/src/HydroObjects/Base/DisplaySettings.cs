/*
 * Holds the zoom scale of a diagram and converts it to and from a text block and an XML element.
 * Both forms write and parse the number with the invariant culture, so a file saved under one
 * regional setting reads back the same under another.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.IO;
    using System.Xml;
    using Microsoft.Practices.Prism.Mvvm;
    using RSMinerve.Base;

    /// <summary>
    /// How a model's diagram is shown: its zoom scale.
    /// </summary>
    public class DisplaySettings : BindableBase
    {
        /// <summary>
        /// Starts at 1, and keeps that value when a file has no Scale or an empty one.
        /// </summary>
        private double scale = 1d;

        public double Scale
        {
            get { return scale; }
            set { SetProperty(ref scale, value); }
        }

        /// <summary>
        /// Layout: header, version, scale, as written by Write.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version
            // This is parsed with the invariant culture, matching what Write produces, so "1.5"
            // gives 1.5 whatever the current culture's decimal separator.
            Scale = RSApplication.DoubleFromInvariantString(sr.ReadLine());
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("DisplaySettings");
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(RSApplication.ToInvariantString(Scale));
        }

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                // Only a non-empty Scale child is read. If there are several, the last one wins.
                if (subTree.IsStartElement() && !subTree.IsEmptyElement && subTree.Name == "Scale" && subTree.Read())
                {
                    Scale = RSApplication.DoubleFromInvariantString(subTree.Value);
                }
            }
            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            // Written with the invariant culture so that Read parses it back unchanged.
            xmlWriter.WriteElementString("Scale", RSApplication.ToInvariantString(Scale));
            xmlWriter.WriteEndElement();
        }
    }
}
