// Stands in for DotSpatial.Serialization: the map configuration kept in the project is the list of its layer files.
using System.Linq;
using System.Xml.Linq;
using DotSpatial.Controls;

namespace DotSpatial.Serialization
{
    public class XmlSerializer
    {
        /// <summary>
        /// Writes a map as an XML declaration line, then a root element with one member named "Filename" per layer,
        /// in the member/item form of DotSpatial's map XML.
        /// </summary>
        public string Serialize(object graph)
        {
            var map = (Map)graph;
            var root = new XElement("root", new XElement("member", new XAttribute("name", "Layers"),
                map.Layers.Select(l => new XElement("item", new XElement("member",
                    new XAttribute("name", "Filename"), new XAttribute("value", FileOf(l)))))));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
        }

        private static string FileOf(IMapLayer layer) =>
            layer.DataSet is Data.InRamImageData image ? image.Filename : ((Data.IFeatureSet)layer.DataSet).Filename;
    }

    public class XmlDeserializer
    {
        /// <summary>
        /// Replaces the map's layers with the files named in the XML: the "value" of every element whose "name" is
        /// Filename or FilePath, in document order, once each. This reads both this stand-in's XML and DotSpatial's.
        /// Files that no longer exist are skipped.
        /// </summary>
        public void Deserialize(object existing, string xml)
        {
            var map = (Map)existing;
            var files = XElement.Parse(xml).DescendantsAndSelf()
                .Where(e => (string)e.Attribute("name") is "Filename" or "FilePath")
                .Select(e => (string)e.Attribute("value"))
                .Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
            map.Layers.Clear();
            foreach (var file in files.Where(System.IO.File.Exists))
                map.AddLayer(file);
        }
    }
}
