using RSMinerve.Base;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Xml;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Serie: Class used to store a data series.
    /// It can be read from file and/or used during the computation.
    /// </summary>
    public class DataPoints
    {

        #region Enumerators ..........................................................
        /// <summary>
        /// Format of the x axis
        /// </summary>
        public enum AbscissaType
        {
            /// <summary>
            /// x axis is a normal linear value
            /// </summary>
            Number = 0,
            /// <summary>
            /// x axis is a date time value stored as OADate value.
            /// </summary>
            AODateTime = 1
        }

        /// <summary>
        /// Interpolation type when series is used as a function
        /// </summary>
        public enum InterpolationModeEnum
        {
            /// <summary>
            /// Linear interpolation between point
            /// </summary>
            Linear = 0,
            /// <summary>
            /// Y value is given the value of the closest point
            /// </summary>
            Constant = 1
        }
        #endregion

        #region Properties ...........................................................

        /// <summary>
        /// The reference is fixed, but its contents are not. The XML Read and FromString clear it
        /// and refill it in place.
        /// </summary>
        public Points Points { get; }
        /// <summary>
        /// Type of data on x axis
        /// </summary>
        public AbscissaType XDataFormat { get; set; }
        /// <summary>
        /// True if the serie is a source data coming from file
        /// </summary>
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Description of the data series
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// The curve color
        /// </summary>
        public Color Color { get; set; }
        /// <summary>
        /// The parameters used to define the x axis
        /// </summary>
        public Parameter ParameterX { get; private set; }
        /// <summary>
        /// The parameters used to define the y axis
        /// </summary>
        public Parameter ParameterY { get; private set; }
        /// <summary>
        /// Interpolation type when series is used as a function
        /// </summary>
        public InterpolationModeEnum InterpolationMode { get; set; }

        #endregion

        #region Constructors .........................................................
        public DataPoints()
        {
            Description = "Series";
            Points = new Points();
            XDataFormat = AbscissaType.Number;
            ParameterY = new Parameter();
            ParameterX = new Parameter();
        }
        public DataPoints(double[] x, float[] y)
        {
            Description = "Series";
            XDataFormat = AbscissaType.Number;
            ParameterY = new Parameter();
            ParameterX = new Parameter();
            Points = new Points(x, y);
        }
        public DataPoints(DateTime[] x, float[] y)
        {
            Description = "Series";
            XDataFormat = AbscissaType.AODateTime;
            ParameterY = new Parameter();
            ParameterX = new Parameter();
            Points = new Points(x, y);
        }
        #endregion

        #region Methods ..............................................................
        /// <summary>
        /// Interpolate the value y of a given abscissa x 
        /// </summary>
        /// <param name="x">Abscissa</param>
        /// <returns>The interpolated value y</returns>
        public double Interpolate(double x)
        {
            // Any mode other than Linear uses constant interpolation.
            return InterpolationMode == InterpolationModeEnum.Linear
                       ? Points.InterpolateLinear(x)
                       : Points.InterpolateConstant(x);
        }
        /// <summary>
        /// Reverse interpolation : Find X value with a known Y, or vice versa
        /// </summary>
        /// <param name="y">Known Y</param>
        /// <returns>Corresponding called x value on the graph</returns>
        public double InverseInterpolate(double y)
        {
            return Points.InverseInterpolate(y);
        }
        /// <summary>
        /// Compute the integral of the serie
        /// </summary>
        /// <returns>The integral value</returns>
        public double Integral()
        {
            // Trapezoid rule in the stored point order. With fewer than two points the result is
            // 0. For example, (0,1) and (2,3) give 2·(1+3)/2 = 4. For AODateTime, X is in days, so
            // the result is in y·days.
            double result = 0.0;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                result += (Points[i + 1].X - Points[i].X) * (Points[i + 1].Y + Points[i].Y) / 2.0;
            }

            return result;
        }

        /// <summary>
        /// Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            // Skips the header, version and description lines; the description already in memory
            // is kept. The mode is parsed case-insensitively from the enum name that Write stores.
            // Unknown text leaves the mode unchanged.
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            IsReadOnly = Convert.ToBoolean(sr.ReadLine());
            if (Enum.TryParse<InterpolationModeEnum>(sr.ReadLine(), true, out var modeEnum))
                InterpolationMode = modeEnum;

            ParameterX.Read(sr, true);
            ParameterY.Read(sr, true);

            Points.Read(sr);
        }

        /// <summary>
        /// Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Serie");
            sw.WriteLine("4.001");
            sw.WriteLine(Description);
            // Written as True or False, which Convert.ToBoolean reads back.
            sw.WriteLine(IsReadOnly);
            sw.WriteLine(InterpolationMode);

            ParameterX.Write(sw);
            ParameterY.Write(sw);

            Points.Write(sw);
        }
        internal void Read(XmlReader xmlReader)
        {
            // The XML form holds only the points. Description, mode and parameters keep their
            // values in memory. Points are cleared first, so a file with no Points element leaves
            // the series empty.
            if (xmlReader.IsEmptyElement) return;
            Points.Clear();
            XmlReader subtree = xmlReader.ReadSubtree();
            subtree.Read();
            while (subtree.Read())
            {
                if (!subtree.IsStartElement() || subtree.Name != "Points") continue;
                Points.Read(subtree);
            }
            subtree.Close();
        }
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            Points.Write("Points", xmlWriter);
            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Format is "[x y;x y;…]", with numbers in the current culture. FromString reads it back
        /// with the same culture.
        /// </summary>
        public override string ToString()
        {
            string[] pairs = new string[Points.Count];
            for (int i = 0; i < Points.Count; i++)
            {
                pairs[i] = Points[i].X + " " + Points[i].Y;
            }
            return "[" + String.Join(";", pairs) + "]";
        }
        public void FromString(string values)
        {
            // A parse error throws after the points already parsed have been added. "[]" and a
            // trailing ';' each produce a token that is not a pair, so they throw. Each token is
            // split on spaces, so an x value such as a date must not contain a space.
            if (string.IsNullOrWhiteSpace(values))
                throw new ArgumentException("the string is not a valid series", nameof(values));
            Points.Clear();
            values = values.Trim(new char[] { '[', ']' });
            var pairs = values.Split(';');
            for (int i = 0; i < pairs.Length; i++)
            {
                var point = pairs[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (point.Length != 2)
                {
                    throw new InvalidDataException($"series contains invalid data");
                }
                switch (XDataFormat)
                {
                    case AbscissaType.Number:
                        Points.Add(Convert.ToDouble(point[0]), Convert.ToDouble(point[1]));
                        break;
                    // Any format other than Number takes an OADate number, as ToString writes it,
                    // or a date, which is stored as an OADate.
                    default:
                    case AbscissaType.AODateTime:
                        Points.Add(double.TryParse(point[0], NumberStyles.Float, CultureInfo.CurrentCulture, out var oaDate)
                                       ? oaDate
                                       : Convert.ToDateTime(point[0]).ToOADate(),
                                   Convert.ToDouble(point[1]));
                        break;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Structure that stores a unit conversion parameters (gain and offset)
    /// </summary>
    public struct UnitConversion
    {
        /// <summary>
        /// The unit abbreviation name
        /// </summary>
        public string Abbreviation { get; set; }
        /// <summary>
        /// The unit factor with respect to the unit base
        /// </summary>
        public double Scale { get; set; }
        /// <summary>
        /// The unit offset with respect to the unit base
        /// </summary>
        public double Shift { get; set; }
        /// <summary>
        /// The unit type (Flow, Discharge, etc...)
        /// </summary>
        public UnitEnum Unit { get; set; }
        /// <summary>
        /// The quantity type (type of unit: Intensity, Time, Position, etc...)
        /// </summary>
        public QuantityEnum Type { get; set; }

        public UnitConversion(string abbreviation, double scale, double shift, UnitEnum unit, QuantityEnum type)
        {
            // Assigning the whole of this sets every backing field before any auto-property setter
            // runs. Struct constructors need this in this C# version.
            this = new UnitConversion
            {
                Abbreviation = abbreviation,
                Unit = unit,
                Scale = scale,
                Shift = shift,
                Type = type
            };
        }
    }
}
