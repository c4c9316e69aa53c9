/*
 * Reads the version stamp of a project XML file and upgrades older files in place. CheckForUpdate
 * finds the version in an RSM element's version attribute or in a Version element, rejects files
 * newer than the running release and returns true when the file is older. Update then loads the
 * whole document, runs in ascending order each ConvertTo step whose target is above the file's
 * version, rewrites the version label and saves over the same file. The steps share helpers that
 * walk Parameter/Name entries under a parameter collection of each model element to rename,
 * rescale or change the unit of matching parameters.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS
{
    /// <summary>
    /// File version converter.
    /// </summary>
    public static class FileVersion
    {
        // Versions where file format has significantly changed.
        static readonly Version Version202 = new Version(2, 2, 0, 0);
        /// <summary>
        /// Each constant is the target of one conversion step in Update, which runs the step only
        /// when the file's version is strictly below it; two-part versions such as 2.3 leave build
        /// and revision undefined, which Version.CompareTo orders below any defined value.
        /// </summary>
        static readonly Version Version203 = new Version(2, 3);
        static readonly Version Version204 = new Version(2, 4);
        static readonly Version Version205 = new Version(2, 5);
        static readonly Version Version206 = new Version(2, 6);
        static readonly Version Version207 = new Version(2, 7);
        static readonly Version Version208 = new Version(2, 8);
        static readonly Version Version209 = new Version(2, 9);
        /// <summary>
        /// The running release, built from only the major and minor numbers of the assembly
        /// returned by Assembly.GetCallingAssembly() at type initialisation; Update writes it back
        /// as a two-part string such as 2.9.
        /// </summary>
        static readonly Version LastVersion = new Version(Assembly.GetCallingAssembly().GetName().Version.Major, Assembly.GetCallingAssembly().GetName().Version.Minor);

        /// <summary>
        /// Check version of the file and throw exception if version is not valid.
        /// </summary>
        public static bool CheckForUpdate(string filename)
        {
            Version fileVersion = null;

            try
            {
                using (XmlReader reader = XmlReader.Create(filename))
                {
                    // Read() runs before the null check, so the loop ends at the first version
                    // found, after one more read; only the first RSM or Version element counts.
                    while (reader.Read() && fileVersion == null)
                    {
                        if (reader.IsStartElement())
                        {
                            switch (reader.Name)
                            {
                                // Ver 2.2 and older
                                case "RSM":
                                    // Here the version is an attribute of an RSM element; a
                                    // missing attribute makes new Version throw, which the catch
                                    // turns into the unreadable-version error.
                                    string val = reader.GetAttribute("version");
                                    fileVersion = new Version(val);
                                    reader.Read();
                                    break;
                                case "Version":
                                    // In the other layout the version is the text of a Version
                                    // element, so the next node read is that text.
                                    if (reader.Read())
                                    {
                                        fileVersion = new Version(reader.Value);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors thrown by the reads that follow a successful parse are swallowed, since
                // the version is already known.
                if (fileVersion == null)
                {
                    throw new InvalidOperationException("Invalid file format. File version is unreadable.", ex);
                }
            }

            if (fileVersion == null)
            {
                throw new InvalidOperationException("Invalid file format. File version is missing.");
            }

            // Example with LastVersion 2.9: a file stamped 3.0 throws here and asks for version
            // 3.0.0; a 2.9 file returns false; a 2.7 file returns true, meaning Update should run.
            if (LastVersion.CompareTo(fileVersion) < 0)
            {
                throw new InvalidOperationException("This file has been created by a newer version of the application." + Environment.NewLine +
                "Please install RSMinerve version " + fileVersion.ToString(2) + ".0 or later.");
            }

            return LastVersion.CompareTo(fileVersion) > 0;
        }

        /// <summary>
        /// Update file to the last version.
        /// </summary>
        public static void Update(string filename)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(filename);

            Version fileVersion;
            // LastChild is the last top-level node, which skips an XML declaration placed before
            // the root element; the root must be RSMProject or RSM.
            var root = xmlDoc.LastChild;

            if (root == null || (root.Name != "RSMProject" && root.Name != "RSM"))
            {
                throw new InvalidOperationException("Invalid file format.");
            }

            XmlNode node202 = null;
            // A version attribute on the root wins; otherwise the text of /RSMProject/Version is
            // used, so an RSM root without the attribute is rejected.
            XmlAttribute node204 = root.Attributes["version"];
            if (node204 != null)
            {
                fileVersion = new Version(node204.Value);
            }
            else
            {
                node202 = xmlDoc.SelectSingleNode("/RSMProject/Version");
                if (node202 == null)
                {
                    throw new InvalidOperationException("Invalid file format.");
                }
                fileVersion = new Version(node202.FirstChild.Value);
            }

            // Convert to 2.3
            if (Version203.CompareTo(fileVersion) > 0)
            {
                // Steps run in ascending order and each relies on names left by earlier ones, e.g.
                // An becomes Asn here and S in ConvertTo207; a 2.5 file skips the 2.3 to 2.5 steps
                // because CompareTo returns 0 for equal versions, and runs 2.6 through 2.9.
                ConvertTo203(xmlDoc);
            }

            // Convert to 2.4
            if (Version204.CompareTo(fileVersion) > 0)
            {
                ConvertTo204(xmlDoc);
            }

            // Convert to 2.5
            if (Version205.CompareTo(fileVersion) > 0)
            {
                ConvertTo205(xmlDoc);
            }

            // Convert to 2.6
            if (Version206.CompareTo(fileVersion) > 0)
            {
                ConvertTo206(xmlDoc);
            }

            // Convert to 2.7
            if (Version207.CompareTo(fileVersion) > 0)
            {
                ConvertTo207(xmlDoc);
            }

            // Convert to 2.8
            if (Version208.CompareTo(fileVersion) > 0)
            {
                ConvertTo208(xmlDoc);
            }

            // Convert to 2.9
            if (Version209.CompareTo(fileVersion) > 0)
            {
                ConvertTo209(xmlDoc);
            }

            // Update version label.
            if (fileVersion.CompareTo(Version202) >= 0)
            {
                if (node202 != null)
                {
                    // The label is rewritten in whichever carrier the version was read from, so
                    // the file keeps its layout; files below Version202 keep their old label.
                    node202.FirstChild.Value = LastVersion.ToString();
                }
                if (node204 != null)
                {
                    node204.Value = LastVersion.ToString();
                }
            }

            // The converted document overwrites the file it was loaded from.
            xmlDoc.Save(filename);
        }

        /// <summary>
        /// Returns true if the specified file seems to be an XML file.
        /// </summary>
        /// <param name="filename">File name.</param>
        public static bool IsXml(string filename)
        {
            using (StreamReader sr = new StreamReader(filename))
            {
                // Only the first non-blank line is inspected: <?xml version="1.0"?> gives true,
                // <Root>text gives false because it ends with t, and an empty or all-whitespace
                // file gives false.
                while (!sr.EndOfStream)
                {
                    string s = sr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        s = s.Trim();
                        return s.StartsWith("<") && s.EndsWith(">");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Renames parameter An to Asn in the Parameters collection of every SOCONT, GSM and
        /// SnowGSM element found at any depth of the document.
        /// </summary>
        private static void ConvertTo203(XmlDocument xmlDoc)
        {
            // SO-CONT
            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.Parameters, "An", "Asn");
            // GSM
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "An", "Asn");
            // Snow-GSM
            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowGSM"), ParameterCategoryEnum.Parameters, "An", "Asn");

        }

        /// <summary>
        /// Rewrites RegulationPros containers and their items as Planners and Planner elements,
        /// keeping each item's inner XML.
        /// </summary>
        private static void ConvertTo204(XmlDocument xmlDoc)
        {
            ReplaceObjectTypeName(xmlDoc, "RegulationPro", "Planner");
        }

        /// <summary>
        /// Replaces each GR4J parameter by a function of its stored value, rounded to 5 decimals:
        /// X1 = 2 becomes exp(2) = 7.38906, and X4 = 0 becomes exp(0) + 0.5 = 1.5 through the extra
        /// multipliers and offset.
        /// </summary>
        private static void ConvertTo205(XmlDocument xmlDoc)
        {
            // GR4J
            TransformParameterValueExpresion(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.Parameters, "X1", (x) => Math.Exp(x));
            TransformParameterValueExpresion(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.Parameters, "X2", (x) => Math.Sinh(x));
            TransformParameterValueExpresion(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.Parameters, "X3", (x) => Math.Exp(x));
            TransformParameterValueExpresion(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.Parameters, "X4", (x) => Math.Exp(x), 1, 1, 0.5);
        }

        /// <summary>
        /// HsnowIni is renamed to SWEIni first so the second group finds the new name; SnowGSM
        /// still carries its old name here because ConvertTo207 renames it later.
        /// </summary>
        private static void ConvertTo206(XmlDocument xmlDoc)
        {
            // General
            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.InitialConditions, "HsnowIni", "SWEIni");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowGSM"), ParameterCategoryEnum.InitialConditions, "HsnowIni", "SWEIni");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.InitialConditions, "HsnowIni", "SWEIni");
            ReplaceParameterName(xmlDoc.SelectNodes(".//HBV92"), ParameterCategoryEnum.InitialConditions, "HsnowIni", "SWEIni");

            // Models
            TransformInitialConditionsVersion206(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.InitialConditions, "SWEIni", "ThetaIni");
            TransformInitialConditionsVersion206(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.InitialConditions, "SWEIni", "ThetaIni");
            TransformInitialConditionsVersion206(xmlDoc.SelectNodes(".//SnowGSM"), ParameterCategoryEnum.InitialConditions, "SWEIni", "ThetaIni");
            TransformInitialConditionsVersion206(xmlDoc.SelectNodes(".//HBV92"), ParameterCategoryEnum.InitialConditions, "SWEIni", "WHIni");
        }

        /// <summary>
        /// The object type rename runs before the SnowSD parameter renames, since those select
        /// elements by the new name.
        /// </summary>
        private static void ConvertTo207(XmlDocument xmlDoc)
        {
            // Snow-SD
            ReplaceObjectTypeName(xmlDoc, "SnowGSM", "SnowSD");

            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.Parameters, "Asn", "S");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.Parameters, "AsnInt", "SInt");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.Parameters, "AsnMin", "SMin");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SOCONT"), ParameterCategoryEnum.Parameters, "AsnPh", "SPh");

            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowSD"), ParameterCategoryEnum.Parameters, "Asn", "S");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowSD"), ParameterCategoryEnum.Parameters, "AsnInt", "SInt");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowSD"), ParameterCategoryEnum.Parameters, "AsnMin", "SMin");
            ReplaceParameterName(xmlDoc.SelectNodes(".//SnowSD"), ParameterCategoryEnum.Parameters, "AsnPh", "SPh");

            // GSM
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "Asn", "S");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "AsnInt", "SInt");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "AsnMin", "SMin");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "AsnPh", "SPh");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "Agl", "G");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "AglInt", "GInt");
            ReplaceParameterName(xmlDoc.SelectNodes(".//GSM"), ParameterCategoryEnum.Parameters, "AglMin", "GMin");
        }

        /// <summary>
        /// Has no body, so the 2.8 step in Update leaves the document as it is.
        /// </summary>
        private static void ConvertTo208(XmlDocument xmlDoc)
        {
        }

        /// <summary>
        /// Moves GR4J SIni and RIni initial states from millimetres to metres; ChangeParameterUnit
        /// rewrites both the unit label and the stored value.
        /// </summary>
        private static void ConvertTo209(XmlDocument xmlDoc)
        {
            // GR4J
            ChangeParameterUnit(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.InitialConditions, "SIni", UnitEnum.Millimeters, UnitEnum.Meters);
            ChangeParameterUnit(xmlDoc.SelectNodes(".//GR4J"), ParameterCategoryEnum.InitialConditions, "RIni", UnitEnum.Millimeters, UnitEnum.Meters);
        }

        /// <summary>
        /// Selects containers named oldTypeName plus s at any depth and replaces each with a new
        /// newTypeName plus s container, turning every child, whatever its name, into a newTypeName
        /// element; only inner XML is copied, so attributes on the container and its items are not
        /// carried over.
        /// </summary>
        private static void ReplaceObjectTypeName(XmlDocument xmlDoc, string oldTypeName, string newTypeName)
        {
            var nodes = xmlDoc.SelectNodes(string.Format(".//{0}s", oldTypeName));
            if (nodes == null) return;

            foreach (XmlNode node in nodes)
            {
                XmlNode newNode = xmlDoc.CreateElement(newTypeName + "s");
                if (node.HasChildNodes)
                {
                    foreach (XmlNode item in node.ChildNodes.Cast<XmlNode>().ToArray())
                    {
                        XmlNode newItem = xmlDoc.CreateElement(newTypeName);
                        newItem.InnerXml = item.InnerXml;
                        newNode.AppendChild(newItem);
                    }
                    node.RemoveAll();
                }
                // Replacing through the parent keeps the new container at the old one's position.
                node.ParentNode.ReplaceChild(newNode, node);
            }
        }

        /// <summary>
        /// Replace a parameter name in all nodes.
        /// </summary>
        /// <param name="hydroObjectNodes"></param>
        /// <param name="category">Category name.</param>
        /// <param name="oldName">Old name.</param>
        /// <param name="newName">New name.</param>
        private static void ReplaceParameterName(XmlNodeList hydroObjectNodes, ParameterCategoryEnum category, string oldName, string newName)
        {
            string collection = ParameterCollectionName(category);
            foreach (XmlNode hydroObjectNode in hydroObjectNodes)
            {
                if (!hydroObjectNode.HasChildNodes)
                {
                    continue;
                }
                // Only Name elements under collection/Parameter directly below this object match,
                // compared exactly and case-sensitively on the Name's first child text.
                XmlNodeList nameNodes = hydroObjectNode.SelectNodes(string.Format("./{0}/Parameter/Name", collection));
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == oldName)
                    {
                        nameNode.FirstChild.Value = newName;
                    }
                }
            }
        }

        /// <summary>
        /// For each matching parameter the Unit text is mapped to a UnitEnum by
        /// EnumDescriptionConverter; when it is oldUnit the label becomes newUnit's description and
        /// the value is converted by Units.Instance, when it is another unit the parameter is left
        /// untouched, and when there is no Unit element the value is converted anyway.
        /// </summary>
        private static void ChangeParameterUnit(XmlNodeList hydroObjectNodes, ParameterCategoryEnum category, string parameterName, UnitEnum oldUnit, UnitEnum newUnit)
        {
            string collection = ParameterCollectionName(category);
            foreach (XmlNode hydroObjectNode in hydroObjectNodes)
            {
                if (!hydroObjectNode.HasChildNodes)
                {
                    continue;
                }
                XmlNodeList nameNodes = hydroObjectNode.SelectNodes(string.Format("./{0}/Parameter/Name", collection));
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == parameterName)
                    {
                        var unitNode = nameNode.ParentNode.SelectSingleNode("./Unit");
                        if (unitNode != null)
                        {
                            if (oldUnit == (UnitEnum)EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), unitNode.FirstChild.Value))
                            {
                                unitNode.FirstChild.Value = EnumDescriptionConverter.GetEnumDescription(newUnit);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        var valueNode = nameNode.ParentNode.SelectSingleNode("./Value");
                        if (valueNode != null)
                        {
                            // Unlike TransformParameterValueExpresion, the converted value is not
                            // rounded.
                            valueNode.FirstChild.Value = RSApplication.ToInvariantString(Units.Instance.Convert(RSApplication.DoubleFromInvariantString(valueNode.FirstChild.Value), oldUnit, newUnit));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Change a parameter value in all nodes.
        /// </summary>
        /// <param name="hydroObjectNodes"></param>
        /// <param name="category">Category name.</param>
        /// <param name="parameterName">Parameter name.</param>
        /// <param name="multiplier">Multiplier.</param>
        /// <param name="offset">Offset.</param>
        private static void TransformParameterValue(XmlNodeList hydroObjectNodes, ParameterCategoryEnum category, string parameterName, double multiplier, double offset)
        {
            string collection = ParameterCollectionName(category);
            foreach (XmlNode hydroObjectNode in hydroObjectNodes)
            {
                if (!hydroObjectNode.HasChildNodes)
                {
                    continue;
                }
                XmlNodeList nameNodes = hydroObjectNode.SelectNodes(string.Format("./{0}/Parameter/Name", collection));
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == parameterName)
                    {
                        var valueNode = nameNode.ParentNode.SelectSingleNode("./Value");
                        if (valueNode != null)
                        {
                            // Linear rewrite without rounding: value 2 with multiplier 1000 and
                            // offset 0 becomes 2000.
                            valueNode.FirstChild.Value = RSApplication.ToInvariantString(RSApplication.DoubleFromInvariantString(valueNode.FirstChild.Value) * multiplier + offset);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes Round(expression(value × multiplierB) × multiplierA + offset, 5) for each
        /// matching parameter; with the defaults it reduces to Round(expression(value), 5), e.g.
        /// Sinh(1) gives 1.1752 for X2.
        /// </summary>
        private static void TransformParameterValueExpresion(XmlNodeList hydroObjectNodes, ParameterCategoryEnum category, string parameterName, Func<double, double> expression, double multiplierB = 1, double multiplierA = 1, double offset = 0)
        {
            string collection = ParameterCollectionName(category);
            foreach (XmlNode hydroObjectNode in hydroObjectNodes)
            {
                if (!hydroObjectNode.HasChildNodes)
                {
                    continue;
                }
                XmlNodeList nameNodes = hydroObjectNode.SelectNodes(string.Format("./{0}/Parameter/Name", collection));
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == parameterName)
                    {
                        var valueNode = nameNode.ParentNode.SelectSingleNode("./Value");
                        if (valueNode != null)
                        {
                            valueNode.FirstChild.Value = RSApplication.ToInvariantString(Math.Round(expression(RSApplication.DoubleFromInvariantString(valueNode.FirstChild.Value) * multiplierB) * multiplierA + offset, 5));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works per object in two passes over the same Name list: first it reads parameterB, then
        /// multiplies parameterA by 1 + that value and rounds to 5 decimals, e.g. SWEIni 0.2 with
        /// ThetaIni 0.1 gives 0.22.
        /// </summary>
        private static void TransformInitialConditionsVersion206(XmlNodeList hydroObjectNodes, ParameterCategoryEnum category = ParameterCategoryEnum.InitialConditions, string parameterA = "SWEIni", string parameterB = "ThetaIni")
        {
            string collection = ParameterCollectionName(category);
            // valB is declared outside the object loop and not reset, so an object without
            // parameterB reuses the last value read, or 0 before any; if parameterB appears twice,
            // the later one wins.
            double valB = 0;
            foreach (XmlNode hydroObjectNode in hydroObjectNodes)
            {
                if (!hydroObjectNode.HasChildNodes)
                {
                    continue;
                }
                XmlNodeList nameNodes = hydroObjectNode.SelectNodes(string.Format("./{0}/Parameter/Name", collection));

                // Get max water content (ThetaSat)
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == parameterB)
                    {
                        var valueNode = nameNode.ParentNode.SelectSingleNode("./Value");
                        if (valueNode != null)
                        {
                            valB = Math.Round(RSApplication.DoubleFromInvariantString(valueNode.FirstChild.Value), 5);
                        }

                    }
                }

                // Change the snow water equivalent into snow pack height
                foreach (XmlNode nameNode in nameNodes)
                {
                    if (nameNode.FirstChild.Value == parameterA)
                    {
                        var valueNode = nameNode.ParentNode.SelectSingleNode("./Value");
                        if (valueNode != null)
                        {
                            valueNode.FirstChild.Value = RSApplication.ToInvariantString(Math.Round(RSApplication.DoubleFromInvariantString(valueNode.FirstChild.Value) * (1d + valB), 5));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a category to the XML element holding its parameters: InitialConditions is stored
        /// as InitialStates, every other category under its enum name, such as Parameters.
        /// </summary>
        private static string ParameterCollectionName(ParameterCategoryEnum category)
        {
            switch (category)
            {
                case ParameterCategoryEnum.InitialConditions:
                    return "InitialStates";
            }
            return category.ToString();
        }
    }
}
