/*
 * Holds an ordered list of (X, Y) points and answers lookups on it: linear or step interpolation
 * of Y from X, linear reverse lookup of X from Y, and range queries. Each lookup scans from the
 * first point and assumes X (or Y for the reverse lookup) rises with the index. Before the first
 * point the lookups return the first point's value; past the end the linear ones extrapolate from
 * the last two points. Points come in through the array constructors, Add or the readers, and each
 * Write is read back by the matching Read, in both the line-based text format and the XML layout.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using RSMinerve.Base;

    /// <summary>
    /// Collection of Points
    /// </summary>
    public class Points : BindingList<Point>
    {
        private readonly object pointsLock = new object();

        public Points()
        {
        }

        /// <summary>
        /// Pairs xVector[i] with yVector[i] up to the shorter array's length, so extra values in
        /// the longer one are dropped; if either array is null the collection stays empty.
        /// </summary>
        public Points(double[] xVector, float[] yVector)
        {
            if (xVector != null & yVector != null)
            {
                int size = Math.Min(xVector.GetLength(0), yVector.GetLength(0));
                for (int i = 0; i <= size - 1; i++)
                {
                    this.Add(new Point(xVector[i], yVector[i]));
                }
            }
        }

        /// <summary>
        /// Same pairing as the numeric constructor, with each DateTime turned into an OLE
        /// Automation date (days as a double) so time series share the plain numeric X axis.
        /// </summary>
        public Points(DateTime[] xVector, float[] yVector)
        {
            if (xVector != null & yVector != null)
            {
                int size = Math.Min(xVector.GetLength(0), yVector.GetLength(0));
                for (int i = 0; i <= size - 1; i++)
                {
                    this.Add(new Point(xVector[i].ToOADate(), yVector[i]));
                }
            }
        }

        /// <summary>
        /// Returns Y at x by linear interpolation between the two points around x. With points (0,
        /// 0) and (10, 100), x = 4 gives 40. Before the first point, or with a single point, the
        /// first Y is returned unchanged; an empty list gives 0.
        /// </summary>
        internal double InterpolateLinear(double x)
        {
            int nbPts = this.Count;

            if (nbPts == 0)
            {
                return 0d;
            }
            else
            {
                var pt1 = this[0]; // first point
                if (nbPts == 1 | x < pt1.X)
                {
                    // x is before the first point or there is only one point: return pt1.Y
                    return pt1.Y;
                }
                else
                {
                    var pt2 = this[nbPts - 1];
                    // At or past the last X the line through the last two points is extended: with
                    // the points above, x = 15 gives 150. At least two points exist here because
                    // the single-point case returned earlier.
                    if (x >= pt2.X)
                    {
                        // last point
                        var pt0 = this[nbPts - 2];
                        return this.Interpolate(x, pt0.X, pt2.X, pt0.Y, pt2.Y);
                    }
                    else
                    {
                        var index = 0;
                        // Walks segments left to right with pt1 trailing pt2, so the first point
                        // whose X exceeds x closes the segment that contains x.
                        while (index <= nbPts - 2)
                        {
                            pt2 = this[index + 1];
                            if (x < pt2.X)
                            {
                                return this.Interpolate(x, pt1.X, pt2.X, pt1.Y, pt2.Y);
                            }

                            pt1 = pt2;
                            index++;
                        }
                        return 0d;
                    }
                }
            }
        }

        /// <summary>
        /// Step lookup that returns the Y of the last point whose X is not above x. With points (0,
        /// 5) and (10, 7), x = 4 gives 5 and x = 10 gives 7. An empty list gives 0; before the
        /// first X, or with one point, the first Y comes back.
        /// </summary>
        internal double InterpolateConstant(double x)
        {
            int nbPts = this.Count;

            if (nbPts == 0)
            {
                return 0d;
            }
            else
            {
                var pt1 = this[0]; // first point
                if (nbPts == 1 | x < pt1.X)
                {
                    // x is before the first point or there is only one point: return pt1.Y
                    return pt1.Y;
                }
                else
                {
                    var pt2 = this[nbPts - 1];
                    if (x >= pt2.X)
                    {
                        // last point
                        return pt2.Y;
                    }
                    else
                    {
                        var index = 0;
                        while (index <= nbPts - 2)
                        {
                            pt2 = this[index + 1];
                            if (x < pt2.X)
                            {
                                return pt1.Y;
                            }

                            pt1 = pt2;
                            index++;
                        }
                        return 0d;
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of InterpolateLinear: finds X for a given y by scanning Y values, which only
        /// gives a meaningful answer when Y rises with the index. With points (0, 0) and (10, 100),
        /// y = 40 gives 4 and y = 150 is extrapolated to 15; y below the first Y returns the first
        /// X.
        /// </summary>
        internal double InverseInterpolate(double y)
        {
            int nbPts = this.Count;

            if (nbPts == 0)
            {
                return 0d;
            }
            else
            {
                var pt1 = this[0]; // first point

                if (nbPts == 1 | y < pt1.Y)
                {
                    // y is before the first point or there is only one point: return pt1.X
                    return pt1.X;
                }
                else
                {
                    var pt2 = this[nbPts - 1];
                    // Strictly greater, so y equal to the last Y goes into the loop and hits the
                    // exact-match branch, returning the last X rather than extrapolating.
                    if (y > pt2.Y)
                    {
                        // last point
                        var pt0 = this[nbPts - 2];
                        return this.Interpolate(y, pt0.Y, pt2.Y, pt0.X, pt2.X);
                    }
                    else
                    {
                        var index = 0;
                        while (index <= nbPts - 2)
                        {
                            pt2 = this[index + 1];
                            if (y < pt2.Y)
                            {
                                return this.Interpolate(y, pt1.Y, pt2.Y, pt1.X, pt2.X);
                            }
                            else if (y == pt2.Y)
                            {
                                // An exact hit on a point's Y returns that point's X directly.
                                return pt2.X;
                            }

                            pt1 = pt2;
                            index++;
                        }
                        return 0d;
                    }
                }
            }
        }

        /// <summary>
        /// A NaN in either coordinate adds (0, 0) instead of skipping the call, so the point count
        /// still matches the number of calls.
        /// </summary>
        public void Add(double x, double y)
        {
            if (!double.IsNaN(x) & !double.IsNaN(y))
            {
                this.Add(new Point(x, y));
            }
            else
            {
                this.Add(new Point(0.0, 0.0));
            }
        }

        public void Add(Point pt)
        {
            base.Add(pt);
        }

        public void AddRange(Points pts)
        {
            // The source is copied into a list first, then each point goes through Add(Point).
            pts.ToList().ForEach(this.Add);
        }

        public void Remove(Point pt)
        {
            base.Remove(pt);
        }

        /// <summary>
        /// Only widens the bounds passed in, so the caller must seed them (for example xMin with
        /// double.MaxValue); an empty collection leaves them untouched.
        /// </summary>
        public void MinMax(ref double xMin, ref double yMin, ref double xMax, ref double yMax)
        {
            for (int i = 0; i < this.Count; i++)
            {
                var pt = this[i];
                xMin = Math.Min(xMin, pt.X);
                yMin = Math.Min(yMin, pt.Y);
                xMax = Math.Max(xMax, pt.X);
                yMax = Math.Max(yMax, pt.Y);
            }
        }

        public void MinMaxValueInInterval(double xMin, double xMax, out double yMin, out double yMax)
        {
            // Bounds are inclusive. If no point's X falls in [xMin, xMax], Min on the empty list
            // throws InvalidOperationException.
            var listYValues = this.Where(pt => pt.X >= xMin && pt.X <= xMax).Select(pt => pt.Y).ToList();
            yMin = listYValues.Min();
            yMax = listYValues.Max();
        }

        /// <summary>
        /// Straight line through (x1, y1) and (x2, y2) evaluated at x; f is 0 at x1, 1 at x2, and
        /// outside that range when extrapolating.
        /// </summary>
        private double Interpolate(double x, double x1, double x2, double y1, double y2)
        {
            double f = (x - x1) / (x2 - x1);
            return y1 + f * (y2 - y1);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            // Layout written by Write(StreamWriter): header, version, count, then X and Y on
            // alternating lines.
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version

            int count = Convert.ToInt32(sr.ReadLine());
            // Existing points are cleared only after the count line has been parsed, so a bad
            // count throws before anything is lost.
            this.Clear();
            for (int i = 0; i <= count - 1; i++)
            {
                this.Add(new Point(RSApplication.DoubleFromInvariantString(sr.ReadLine()), RSApplication.DoubleFromInvariantString(sr.ReadLine())));
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Points");
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(this.Count);

            foreach (Point pt in this)
            {
                sw.WriteLine(RSApplication.ToInvariantString(pt.X));
                sw.WriteLine(RSApplication.ToInvariantString(pt.Y));
            }
        }

        /// <summary>
        /// Expects the container written by Write(string, XmlWriter), with one Point element
        /// holding X and Y children per point. Any exception ends reading quietly, keeping the
        /// points added so far.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            try
            {
                this.Clear();

                // An empty container element leaves the collection cleared and empty.
                if (xmlReader.IsEmptyElement)
                {
                    return;
                }

                xmlReader.Read();

                while (xmlReader.Read())
                {
                    if (xmlReader.IsStartElement() && (xmlReader.Name == "Point"))
                    {
                        // ReadSubtree confines the X/Y parsing to this one Point; closing it moves
                        // the outer reader to the Point's end tag.
                        var subTree = xmlReader.ReadSubtree();
                        var pt = new Point();

                        subTree.Read();
                        while (subTree.Read())
                        {
                            // Empty X or Y elements are skipped, so that coordinate keeps the
                            // value given by the parameterless Point constructor.
                            if (subTree.IsStartElement() && !subTree.IsEmptyElement)
                            {
                                switch (subTree.Name)
                                {
                                    case "X":
                                        if (subTree.Read()) pt.X = RSApplication.DoubleFromInvariantString(subTree.Value);
                                        break;

                                    case "Y":
                                        if (subTree.Read()) pt.Y = RSApplication.DoubleFromInvariantString(subTree.Value);
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        subTree.Close();

                        this.Add(pt);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes one element called name, with a Point child holding invariant-culture X and Y for
        /// each point, which Read(XmlReader) reads back.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);

            foreach (Point pt in this)
            {
                xmlWriter.WriteStartElement("Point");
                xmlWriter.WriteElementString("X", RSApplication.ToInvariantString(pt.X));
                xmlWriter.WriteElementString("Y", RSApplication.ToInvariantString(pt.Y));
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }
    }
}
