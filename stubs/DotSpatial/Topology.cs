// Stands in for DotSpatial.Topology: the coordinates and geometry measures DotGis reads, handed to NetTopologySuite.
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace DotSpatial.Topology
{
    public class Coordinate : CoordinateZ
    {
        public Coordinate(double x, double y) : base(x, y) { }

        public Coordinate(double x, double y, double z) : base(x, y, z) { }
    }

    public interface IBasicGeometry
    {
        IList<Coordinate> Coordinates { get; }
    }

    public interface IPolygon : IBasicGeometry
    {
        double Area { get; }
    }

    public interface IMultiPolygon : IBasicGeometry
    {
        double Area { get; }
    }

    public interface ILineString : IBasicGeometry
    {
        double Length { get; }
    }

    public interface IMultiLineString : IBasicGeometry
    {
        double Length { get; }
    }

    public class Point : IBasicGeometry
    {
        internal readonly Geometry Geometry;

        public Point(Coordinate coordinate)
        {
            Geometry = new NetTopologySuite.Geometries.Point(new CoordinateZ(coordinate.X, coordinate.Y, coordinate.Z));
        }

        public IList<Coordinate> Coordinates => Shape.CoordinatesOf(Geometry);
    }

    /// <summary>A NetTopologySuite geometry seen through the interface of its kind.</summary>
    internal class Shape : IBasicGeometry
    {
        internal readonly Geometry Geometry;

        private Shape(Geometry geometry)
        {
            Geometry = geometry;
        }

        public IList<Coordinate> Coordinates => CoordinatesOf(Geometry);

        public double Area => Geometry.Area;

        public double Length => Geometry.Length;

        internal static IList<Coordinate> CoordinatesOf(Geometry geometry) =>
            geometry.Coordinates.Select(c => new Coordinate(c.X, c.Y, c.Z)).ToList();

        internal static Geometry GeometryOf(IBasicGeometry geometry) =>
            geometry is Point point ? point.Geometry : ((Shape)geometry).Geometry;

        internal static IBasicGeometry Wrap(Geometry geometry) => geometry switch
        {
            NetTopologySuite.Geometries.Point p => new Point(new Coordinate(p.X, p.Y, p.Coordinate.Z)),
            Polygon => new PolygonShape(geometry),
            MultiPolygon => new MultiPolygonShape(geometry),
            LineString => new LineShape(geometry),
            MultiLineString => new MultiLineShape(geometry),
            _ => new Shape(geometry),
        };

        private sealed class PolygonShape(Geometry g) : Shape(g), IPolygon { }

        private sealed class MultiPolygonShape(Geometry g) : Shape(g), IMultiPolygon { }

        private sealed class LineShape(Geometry g) : Shape(g), ILineString { }

        private sealed class MultiLineShape(Geometry g) : Shape(g), IMultiLineString { }
    }
}
