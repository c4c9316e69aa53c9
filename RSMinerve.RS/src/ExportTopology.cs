/*
 * Writes a model's hydro objects and links to an SVG file. ExportToSVG sizes the canvas from the
 * object coordinates and writes arrowhead marker definitions when links exist. It then writes one
 * group of object shapes and one group of link lines, passing the open XmlWriter to helpers that
 * write inside whatever element is current. Start and end calls must therefore stay balanced
 * around each helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS
{
    public static partial class ExportTopology
    {
        public static void ExportToSVG(Model activeModel, string path)
        {
            // A null model throws before any file is created.
            if (activeModel == null)
            {
                throw new ArgumentNullException(nameof(activeModel));
            }

            // An empty model writes no file at all, which also keeps the Max calls below from
            // throwing on an empty sequence.
            if (!activeModel.Objects.Any())
            {
                return;
            }

            var setting = new XmlWriterSettings { Indent = true };

            using (var file = XmlWriter.Create(path, setting))
            {
                file.WriteStartDocument();

                file.WriteStartElement("svg", "http://www.w3.org/2000/svg");
                // Canvas size is the largest coordinate plus a 50-unit margin, so objects at X 120
                // and 400 give a width of 450.
                file.WriteAttributeString("width", (activeModel.Objects.Max(ho => ho.X) + 50).ToString());
                file.WriteAttributeString("height", (activeModel.Objects.Max(ho => ho.Y) + 50).ToString());
                // Declares the xlink and inkscape prefixes on the root so attributes in those
                // namespaces resolve.
                file.WriteAttributeString("xmlns", "xlink", "", "http://www.w3.org/1999/xlink");
                file.WriteAttributeString("xmlns", "inkscape", null, "http://www.inkscape.org/namespaces/inkscape");

                // The arrowhead markers are only needed when there are lines to draw.
                if (activeModel.Links.Any())
                {
                    CreateDefinitios(file);
                }

                // SVG paints later elements over earlier ones, so links written after objects are
                // drawn on top of them.
                file.WriteStartElement("g");
                file.WriteAttributeString("id", "Objects");

                foreach (var ho in activeModel.Objects)
                {
                    CreateObject(ho.Type, ho.Description, ho.X, ho.Y, file);
                }

                file.WriteEndElement();
                file.WriteStartElement("g");
                file.WriteAttributeString("id", "Links");

                foreach (var l in activeModel.Links)
                {
                    // The four returned values are used, in order, as the line's start X, start Y,
                    // end X and end Y.
                    float[] point = CreateCoordinatesLinks(l.UpObject.X, l.UpObject.Y, l.DownObject.X, l.DownObject.Y);
                    // The link's identifying text is the upstream and downstream descriptions
                    // joined with no separator.
                    CreateLink(l.Flow, l.UpObject.Description + l.DownObject.Description, point[0], point[1], point[2], point[3], file);
                }

                file.WriteEndElement();
                // Closes the svg root after the Links group.
                file.WriteEndElement();

                file.WriteEndDocument();
            }
        }

        /// <summary>
        /// Writes two defs blocks, each with one arrowhead marker of identical shape, differing
        /// only in fill colour (blue and light grey).
        /// </summary>
        private static void CreateDefinitios(XmlWriter file)
        {
            file.WriteStartElement("defs");
            file.WriteAttributeString("id", "defs5894");

            file.WriteStartElement("marker");
            file.WriteAttributeString("stockid", "Arrow_0_0_255");
            // With orient auto the arrow turns to follow the line direction, and refX and refY of
            // 0 anchor the path origin at the line end.
            file.WriteAttributeString("orient", "auto");
            file.WriteAttributeString("refY", "0");
            file.WriteAttributeString("refX", "0");
            file.WriteAttributeString("id", "Arrow_0_0_255");
            file.WriteAttributeString("style", "overflow:visible");

            file.WriteStartElement("path");
            file.WriteAttributeString("connector-curvature", "0");
            file.WriteAttributeString("id", "path4184");
            file.WriteAttributeString("style", "fill:rgb(0,0,255);fill-rule:evenodd;stroke-width:1.3;stroke-linejoin:round");
            file.WriteAttributeString("d", "M 8.7185878,4.0337352 -2.2072895,0.01601326 8.7185884,-4.0017078 c -1.7454984,2.3720609 -1.7354408,5.6174519 -6e-7,8.035443 z");
            // The negative scale flips the arrow to point the other way and shrinks it to 60
            // percent.
            file.WriteAttributeString("transform", "scale(-0.6,-0.6)");
            file.WriteEndElement();

            file.WriteEndElement();
            // Closes the marker, then its defs block.
            file.WriteEndElement();

            file.WriteStartElement("defs");
            file.WriteAttributeString("id", "defs5895");

            file.WriteStartElement("marker");
            file.WriteAttributeString("stockid", "Arrow_215_215_215");
            file.WriteAttributeString("orient", "auto");
            file.WriteAttributeString("refY", "0");
            file.WriteAttributeString("refX", "0");
            file.WriteAttributeString("id", "Arrow_215_215_215");
            file.WriteAttributeString("style", "overflow:visible");

            file.WriteStartElement("path");
            file.WriteAttributeString("connector-curvature", "0");
            file.WriteAttributeString("id", "path4184");
            file.WriteAttributeString("style", "fill:rgb(215,215,215);fill-rule:evenodd;stroke-width:1.3;stroke-linejoin:round");
            file.WriteAttributeString("d", "M 8.7185878,4.0337352 -2.2072895,0.01601326 8.7185884,-4.0017078 c -1.7454984,2.3720609 -1.7354408,5.6174519 -6e-7,8.035443 z");
            file.WriteAttributeString("transform", "scale(-0.6,-0.6)");
            file.WriteEndElement();

            file.WriteEndElement();
            file.WriteEndElement();
        }
    }
}
