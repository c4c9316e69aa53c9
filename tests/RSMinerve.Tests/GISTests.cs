using System.Data;
using System.IO;
using DotSpatial.Data;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The attribute tables that DotGis saves with the layers (SaveShps calls FeatureSet.Save).
    /// </summary>
    public class GISTests
    {
        [Fact]
        public void WideNumericFieldSavesAndReadsBack()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(dir, "basins.shp");
            var field = new DbfNumericDecimalField("AREA", 24, 15);
            using (var writer = Shapefile.OpenWrite(file, new ShapefileWriterOptions(ShapeType.Point, field)))
            {
                writer.Geometry = new Point(1, 2);
                field.NumericValue = 1234.56789m;
                writer.Write();
            }

            FeatureSet.Open(file).Save();
            DataTable table = FeatureSet.Open(file).DataTable;

            Assert.Equal(1234.56789, (double)table.Rows[0]["AREA"]);
        }
    }
}
