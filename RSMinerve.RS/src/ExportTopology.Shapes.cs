using System;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS
{
    public static partial class ExportTopology
    {
        /// <summary>
        /// Radius of the circle drawn for an object; links stop at its edge.
        /// </summary>
        private const float ObjectRadius = 12;

        /// <summary>
        /// Draws an object as a circle centred on (x, y), coloured by its family, with its
        /// description written below it.
        /// </summary>
        private static void CreateObject(ObjectsType type, string description, float x, float y, XmlWriter file)
        {
            string fill;
            if (HydroObjectFactory.HydrologyObjects.Contains(type))
                fill = "rgb(0,160,0)";
            else if (HydroObjectFactory.RiverObjects.Contains(type))
                fill = "rgb(0,0,255)";
            else if (HydroObjectFactory.InfrastructureObjects.Contains(type))
                fill = "rgb(200,100,0)";
            else if (HydroObjectFactory.RegulationObjects.Contains(type))
                fill = "rgb(215,0,0)";
            else
                fill = "rgb(128,128,128)";

            file.WriteStartElement("g");

            file.WriteStartElement("circle");
            file.WriteAttributeString("cx", x.ToInvariantString());
            file.WriteAttributeString("cy", y.ToInvariantString());
            file.WriteAttributeString("r", ObjectRadius.ToInvariantString());
            file.WriteAttributeString("style", "fill:" + fill + ";stroke:rgb(0,0,0);stroke-width:1");
            file.WriteElementString("title", type.ToString());
            file.WriteEndElement();

            file.WriteStartElement("text");
            file.WriteAttributeString("x", x.ToInvariantString());
            file.WriteAttributeString("y", (y + ObjectRadius + 12).ToInvariantString());
            file.WriteAttributeString("style", "font-family:Arial;font-size:10px;text-anchor:middle");
            file.WriteString(description);
            file.WriteEndElement();

            file.WriteEndElement();
        }

        /// <summary>
        /// Returns the segment from (x1, y1) to (x2, y2) shortened at both ends by the object
        /// radius, so that the arrow ends at the edge of the downstream circle: {x1, y1, x2, y2}.
        /// Objects that overlap give the unshortened segment.
        /// </summary>
        private static float[] CreateCoordinatesLinks(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length <= 2 * ObjectRadius)
                return new[] { x1, y1, x2, y2 };

            float ux = dx / length * ObjectRadius;
            float uy = dy / length * ObjectRadius;
            return new[] { x1 + ux, y1 + uy, x2 - ux, y2 - uy };
        }

        /// <summary>
        /// Draws a link as a line with an arrow at its downstream end: blue for water, grey for
        /// the other flows (data, energy, transitions…).
        /// </summary>
        private static void CreateLink(FlowEnum flow, string id, float x1, float y1, float x2, float y2, XmlWriter file)
        {
            string color = flow == FlowEnum.Water ? "0,0,255" : "215,215,215";

            file.WriteStartElement("path");
            file.WriteAttributeString("id", id);
            file.WriteAttributeString("d", string.Format("M {0},{1} L {2},{3}", x1.ToInvariantString(), y1.ToInvariantString(), x2.ToInvariantString(), y2.ToInvariantString()));
            file.WriteAttributeString("style", "fill:none;stroke:rgb(" + color + ");stroke-width:2;marker-end:url(#Arrow_" + color.Replace(',', '_') + ")");
            file.WriteEndElement();
        }
    }
}
