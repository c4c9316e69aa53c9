// Stands in for DotSpatial.Data: feature sets over shapefiles (read and written through NetTopologySuite.IO.Esri.Shapefile),
// their attribute tables as System.Data tables, image data sets by file name, extents and the open-dialog filters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DotSpatial.Topology;
using Envelope = NetTopologySuite.Geometries.Envelope;
using Geometry = NetTopologySuite.Geometries.Geometry;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace DotSpatial.Data
{
    public enum FeatureType { Point, Line, Polygon }

    public class Extent
    {
        public Extent(double minX, double minY, double maxX, double maxY)
        {
            SetValues(minX, minY, maxX, maxY);
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        public void SetValues(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }

        internal static Extent Of(Envelope envelope) =>
            envelope.IsNull ? null : new Extent(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY);
    }

    public interface IDataSet
    {
        /// <summary>The data's bounds, null when unknown or empty.</summary>
        Extent Extent { get; }
    }

    public interface IFeatureSet : IDataSet
    {
        string Filename { get; }
        DataTable DataTable { get; set; }
        FeatureList Features { get; }
        string Projection { get; set; }
        IFeature AddFeature(IBasicGeometry geometry);
        void Save();
        void SaveAs(string fileName, bool overwrite);
    }

    public interface IFeature
    {
        IList<Coordinate> Coordinates { get; }
        IBasicGeometry BasicGeometry { get; }
        IFeature Centroid();
        DataRow DataRow { get; }
        ShapeRange ShapeIndex { get; }
        int RecordNumber { get; }
    }

    /// <summary>Features here carry no shape index (ShapeIndex is null): RecordNumber is their row.</summary>
    public class ShapeRange
    {
        public int RecordNumber { get; }
    }

    public class FeatureList : List<IFeature> { }

    public class Feature : IFeature
    {
        internal readonly Geometry Geometry;
        private readonly FeatureSet featureSet;

        internal Feature(Geometry geometry, FeatureSet featureSet, int recordNumber)
        {
            Geometry = geometry;
            this.featureSet = featureSet;
            RecordNumber = recordNumber;
        }

        public IList<Coordinate> Coordinates => BasicGeometry.Coordinates;

        public IBasicGeometry BasicGeometry => Shape.Wrap(Geometry);

        public IFeature Centroid() => new Feature(Geometry.Centroid, null, RecordNumber);

        /// <summary>The row of the set's current attribute table at this feature's position.</summary>
        public DataRow DataRow => featureSet?.DataTable.Rows[RecordNumber];

        /// <summary>
        /// This stub always gives null, whereas DotSpatial gives each feature of an indexed set its
        /// ShapeRange.
        /// </summary>
        public ShapeRange ShapeIndex => null;

        public int RecordNumber { get; }
    }

    public class FeatureSet : IFeatureSet
    {
        private ShapeType shapeType;
        private System.Text.Encoding encoding;

        public FeatureSet(FeatureType featureType)
        {
            shapeType = featureType switch
            {
                FeatureType.Point => ShapeType.PointZM,
                FeatureType.Line => ShapeType.PolyLine,
                _ => ShapeType.Polygon,
            };
        }

        public string Filename { get; private set; }

        public DataTable DataTable { get; set; } = new DataTable();

        public FeatureList Features { get; } = new FeatureList();

        /// <summary>The projection as WKT (the .prj text), or null.</summary>
        public string Projection { get; set; }

        public Extent Extent
        {
            get
            {
                var envelope = new Envelope();
                foreach (Feature f in Features)
                    envelope.ExpandToInclude(f.Geometry.EnvelopeInternal);
                return Extent.Of(envelope);
            }
        }

        internal bool IsPoint => shapeType is ShapeType.Point or ShapeType.PointM or ShapeType.PointZM
            or ShapeType.MultiPoint or ShapeType.MultiPointM or ShapeType.MultiPointZM;

        internal bool IsLine => shapeType is ShapeType.PolyLine or ShapeType.PolyLineM or ShapeType.PolyLineZM;

        internal bool IsPolygon => shapeType is ShapeType.Polygon or ShapeType.PolygonM or ShapeType.PolygonZM;

        /// <summary>Reads a shapefile (.shp, .shx, .dbf, .prj) into memory.</summary>
        internal static FeatureSet Open(string fileName)
        {
            using var reader = Shapefile.OpenRead(fileName);
            var fs = new FeatureSet(FeatureType.Point)
            {
                Filename = fileName,
                Projection = reader.Projection,
                shapeType = reader.ShapeType,
                encoding = reader.Encoding,
            };
            foreach (var field in reader.Fields)
                fs.DataTable.Columns.Add(field.Name, TypeOf(field));
            while (reader.Read(out bool deleted))
            {
                if (deleted)
                    continue;
                fs.Features.Add(new Feature(reader.Geometry, fs, fs.Features.Count));
                fs.DataTable.Rows.Add(reader.Fields.Select(f => f.Value ?? DBNull.Value).ToArray());
            }
            fs.DataTable.AcceptChanges();
            return fs;
        }

        public IFeature AddFeature(IBasicGeometry geometry)
        {
            DataTable.Rows.Add(DataTable.NewRow());
            var feature = new Feature(Shape.GeometryOf(geometry), this, Features.Count);
            Features.Add(feature);
            return feature;
        }

        /// <summary>Writes the features with the current attribute table back to the file they came from.</summary>
        public void Save()
        {
            Write(Filename);
        }

        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName))
                throw new IOException("The file " + fileName + " already exists.");
            Filename = fileName;
            Write(fileName);
        }

        private void Write(string fileName)
        {
            var columns = DataTable.Columns.Cast<DataColumn>().ToList();
            var types = columns.Select(c => DbfTypeOf(c.DataType)).ToList();
            // dBASE field names hold at most 10 characters.
            var fields = columns.Select((c, i) => DbfField.Create(c.ColumnName.Length > 10 ? c.ColumnName.Substring(0, 10) : c.ColumnName, types[i])).ToArray();
            var options = new ShapefileWriterOptions(shapeType, fields) { Projection = Projection };
            if (encoding != null)
                options.Encoding = encoding;

            using var writer = Shapefile.OpenWrite(fileName, options);
            for (int i = 0; i < Features.Count; i++)
            {
                writer.Geometry = ((Feature)Features[i]).Geometry;
                var row = DataTable.Rows[i];
                for (int j = 0; j < columns.Count; j++)
                {
                    var value = row[columns[j]];
                    writer.Fields[j].Value = value is DBNull ? null
                        : types[j] == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture)
                        : Convert.ChangeType(value, types[j], CultureInfo.InvariantCulture);
                }
                writer.Write();
            }
        }

        private static Type TypeOf(DbfField field) => field switch
        {
            DbfNumericInt32Field => typeof(int),
            DbfNumericInt64Field => typeof(long),
            DbfNumericDecimalField => typeof(decimal),
            DbfNumericDoubleField or DbfFloatField => typeof(double),
            DbfLogicalField => typeof(bool),
            DbfDateField => typeof(DateTime),
            _ => typeof(string),
        };

        private static Type DbfTypeOf(Type type) =>
            type == typeof(int) || type == typeof(short) || type == typeof(byte) ? typeof(int)
            : type == typeof(long) ? typeof(long)
            : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? typeof(double)
            : type == typeof(bool) || type == typeof(DateTime) ? type
            : typeof(string);
    }

    /// <summary>An image or grid layer's data: only its file, and its bounds from a world file when there is one.</summary>
    public class InRamImageData : IDataSet
    {
        internal InRamImageData(string fileName)
        {
            Filename = fileName;
        }

        public string Filename { get; }

        public Extent Extent
        {
            get
            {
                var ext = Path.GetExtension(Filename);
                var world = ext.Length < 3 ? null : Path.ChangeExtension(Filename, ext.Substring(1, 1) + ext.Substring(ext.Length - 1) + "w");
                if (world == null || !File.Exists(world))
                    world = Path.ChangeExtension(Filename, "wld");
                try
                {
                    // A world file holds the pixel width, two rotations, the pixel height (negative) and the upper-left pixel centre.
                    var w = File.ReadAllLines(world).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    using var image = System.Drawing.Image.FromFile(Filename);
                    double left = w[4] - w[0] / 2, top = w[5] - w[3] / 2;
                    return new Extent(left, top + w[3] * image.Height, left + w[0] * image.Width, top);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }

    public interface IDataProvider
    {
        string DialogReadFilter { get; }
    }

    public interface IVectorProvider : IDataProvider { }

    public interface IRasterProvider : IDataProvider { }

    public interface IImageDataProvider : IDataProvider { }

    /// <summary>The formats the stand-in map opens: shapefiles as feature layers, images and grids by file name.</summary>
    public class DataManager
    {
        public static DataManager DefaultDataManager { get; set; } = new DataManager();

        public DataManager()
        {
            DialogReadFilter = string.Join("|", DataProviders.Select(p => p.DialogReadFilter));
        }

        /// <summary>
        /// Nothing in this stub reads this dictionary, whereas DotSpatial's DataManager uses it to
        /// pick the provider for a file extension.
        /// </summary>
        public Dictionary<string, IDataProvider> PreferredProviders { get; } = new Dictionary<string, IDataProvider>();

        public List<IDataProvider> DataProviders { get; } = new List<IDataProvider>
        {
            new ShapefileProvider(), new ImageProvider(), new GridProvider(),
        };

        public string DialogReadFilter { get; set; }

        private sealed class ShapefileProvider : IVectorProvider
        {
            public string DialogReadFilter => "Shapefiles|*.shp";
        }

        private sealed class ImageProvider : IImageDataProvider
        {
            public string DialogReadFilter => "Images|*.bmp;*.gif;*.jpg;*.png;*.tif";
        }

        private sealed class GridProvider : IRasterProvider
        {
            public string DialogReadFilter => "Binary Grids|*.bgd";
        }
    }
}
