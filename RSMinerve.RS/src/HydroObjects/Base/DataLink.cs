/*
 * Holds one variable passed along a link and converts it to and from two file forms: a text block
 * of one line per field, and an XML element with one child per field. Each reader parses what its
 * matching writer produces. Category and flow go by enum member name, and the unit goes by its
 * description through EnumDescriptionConverter. The XML reader works on a subtree of the element
 * it is given, so it consumes that element and its children and leaves the caller's reader on its
 * end tag.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.IO;
    using System.Xml;
    using RSMinerve.Base;
    using RSMinerve.Base.Converters;

    /// <summary>
    /// One variable carried by a link: the output SourceName of one object feeds the input
    /// TargetName of the other.
    /// </summary>
    public class DataLink
    {
        public DataLink()
        {
        }

        /// <summary>
        /// Used by DataLinks.Add. It stores the values as given and does not check that either name
        /// exists on the linked objects.
        /// </summary>
        public DataLink(CategoryEnum type, UnitEnum unit, string targetName, string sourceName, FlowEnum flow)
        {
            Type = type;
            Unit = unit;
            TargetName = targetName;
            SourceName = sourceName;
            Flow = flow;
        }

        public CategoryEnum Type { get; set; }

        public UnitEnum Unit { get; set; }

        public string TargetName { get; set; }

        public string SourceName { get; set; }

        public FlowEnum Flow { get; set; }

        /// <summary>
        /// Layout: type, unit description, target, source, flow, as written by Write.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            // Enum.Parse throws on a line that is not a member name, so a block read out of step
            // with the writer fails here or at Flow.
            Type = (CategoryEnum)Enum.Parse(typeof(CategoryEnum), sr.ReadLine());
            // The unit line holds the description that Write produces, not the member name, so it
            // is looked up through the converter.
            Unit = (UnitEnum)EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), sr.ReadLine());
            TargetName = sr.ReadLine();
            SourceName = sr.ReadLine();
            Flow = (FlowEnum)Enum.Parse(typeof(FlowEnum), sr.ReadLine());
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine(Type);
            sw.WriteLine(EnumDescriptionConverter.GetEnumDescription(Unit));
            sw.WriteLine(TargetName);
            sw.WriteLine(SourceName);
            sw.WriteLine(Flow);
        }

        /// <summary>
        /// Unknown or empty children are skipped and leave their field unchanged.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            // An empty element has no children, so every property keeps its current value.
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            // The first Read puts the subtree on the DataLink element itself, so the loop starts
            // at its children.
            subTree.Read();
            while (subTree.Read())
            {
                // An empty child such as <SourceName /> is passed over here, before any Read is
                // attempted on it.
                if (!subTree.IsStartElement() || subTree.IsEmptyElement) continue;
                switch (subTree.Name)
                {
                    case "Type":
                        if (subTree.Read()) Type = (CategoryEnum)Enum.Parse(typeof(CategoryEnum), subTree.Value.Trim('\n'));
                        break;
                    case "Unit":
                        if (subTree.Read()) Unit = (UnitEnum)EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), subTree.Value.Trim('\n'));
                        break;
                    case "TargetName":
                        if (subTree.Read()) TargetName = subTree.Value.Trim('\n');
                        break;
                    case "SourceName":
                        if (subTree.Read()) SourceName = subTree.Value.Trim('\n');
                        break;
                    case "Flow":
                        if (subTree.Read()) Flow = (FlowEnum)Enum.Parse(typeof(FlowEnum), subTree.Value.Trim('\n'));
                        break;
                }
            }
            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("Type", Type.ToString());
            // Written as the description, the form Read parses back with GetEnumValue.
            xmlWriter.WriteElementString("Unit", EnumDescriptionConverter.GetEnumDescription(Unit));
            // A null name makes WriteElementString write an empty element, which Read skips, so a
            // null name reads back as null on a new DataLink.
            xmlWriter.WriteElementString("TargetName", TargetName);
            xmlWriter.WriteElementString("SourceName", SourceName);
            xmlWriter.WriteElementString("Flow", Flow.ToString());
            xmlWriter.WriteEndElement();
        }
    }
}
