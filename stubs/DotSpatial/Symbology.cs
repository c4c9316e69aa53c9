// Stands in for DotSpatial.Symbology: feature layers with their selection by index, and the symbology schemes whose
// categories are the class breaks (unique values, equal interval or quantile) of an attribute column. Nothing is drawn from them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using DotSpatial.Controls;
using DotSpatial.Data;

namespace DotSpatial.Symbology
{
    public interface ILegendItem
    {
        bool IsSelected { get; set; }
        IEnumerable<ILegendItem> LegendItems { get; }
    }

    public class LegendItem : ILegendItem
    {
        public bool IsSelected { get; set; }
        public virtual IEnumerable<ILegendItem> LegendItems => Array.Empty<ILegendItem>();
        public string LegendText { get; set; }
        /// <summary>
        /// These are only names here and this stub's legend never shows them, whereas DotSpatial's
        /// legend opens a layer's context menu on a right click.
        /// </summary>
        public List<string> ContextMenuItems { get; } = new List<string> { "Remove Layer", "Zoom to Layer", "Properties" };
    }

    public interface ISelection
    {
        int Count { get; }
        void Clear();
        List<IFeature> ToFeatureList();
    }

    public interface IFeatureLayer : IMapLayer
    {
        new IFeatureSet DataSet { get; }
        ISelection Selection { get; }
        IFeatureScheme Symbology { get; set; }
        void Select(int[] indices);
        void SelectAll();
        void ZoomToSelectedFeatures();
    }

    public class FeatureLayer : LegendItem, IFeatureLayer
    {
        private readonly FeatureSelection selection = new FeatureSelection();
        internal Map Map;

        internal FeatureLayer(IFeatureSet dataSet, IFeatureScheme symbology)
        {
            DataSet = dataSet;
            Symbology = symbology;
        }

        public IFeatureSet DataSet { get; }

        IDataSet IMapLayer.DataSet => DataSet;

        public ISelection Selection => selection;

        public IFeatureScheme Symbology { get; set; }

        public override IEnumerable<ILegendItem> LegendItems => Symbology.LegendItems;

        /// <summary>Adds the features at these positions to the selection, in the order given.</summary>
        public void Select(int[] indices)
        {
            selection.AddRange(indices.Select(i => DataSet.Features[i]));
        }

        public void SelectAll()
        {
            selection.Clear();
            selection.AddRange(DataSet.Features);
        }

        public void ZoomToSelectedFeatures()
        {
            var envelope = new NetTopologySuite.Geometries.Envelope();
            foreach (Feature f in selection)
                envelope.ExpandToInclude(f.Geometry.EnvelopeInternal);
            if (Map != null && !envelope.IsNull)
                Map.ViewExtents = new Extent(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY);
        }

        private sealed class FeatureSelection : List<IFeature>, ISelection
        {
            public List<IFeature> ToFeatureList() => new List<IFeature>(this);
        }
    }

    public class LineLayer : FeatureLayer
    {
        internal LineLayer(IFeatureSet dataSet) : base(dataSet, new LineScheme()) { }

        public new LineScheme Symbology
        {
            get => (LineScheme)base.Symbology;
            set => base.Symbology = value;
        }
    }

    public enum ClassificationType { UniqueValues, Quantities }

    public enum IntervalSnapMethod { None, DataValue }

    public class FeatureEditorSettings
    {
        public ClassificationType ClassificationType { get; set; }
        public string FieldName { get; set; }

        /// <summary>The caller's own enum: its value 5 means quantile breaks, any other value equal intervals.</summary>
        public Enum IntervalMethod { get; set; }

        public int NumBreaks { get; set; } = 5;
        public IntervalSnapMethod IntervalSnapMethod { get; set; }
        public bool UseGradient { get; set; }
        public Color StartColor { get; set; } = Color.LightGreen;
        public Color EndColor { get; set; } = Color.DarkGreen;
    }

    public interface IFeatureScheme : ILegendItem, ICloneable
    {
        FeatureEditorSettings EditorSettings { get; }
        bool IsExpanded { get; set; }
        bool AppearsInLegend { get; set; }
        void CreateCategories(DataTable table);
    }

    public class FeatureScheme<TCategory> : LegendItem, IFeatureScheme where TCategory : FeatureCategory, new()
    {
        public FeatureEditorSettings EditorSettings { get; private set; } = new FeatureEditorSettings();
        /// <summary>
        /// Both are only stored, because this stub's legend lists a layer's categories whenever it
        /// has more than one, whereas DotSpatial's legend uses them to show the scheme's items and
        /// to collapse them.
        /// </summary>
        public bool IsExpanded { get; set; }
        public bool AppearsInLegend { get; set; }
        public List<TCategory> Categories { get; private set; } = new List<TCategory> { new TCategory() };

        public override IEnumerable<ILegendItem> LegendItems => Categories;

        public object Clone()
        {
            var copy = (FeatureScheme<TCategory>)MemberwiseClone();
            copy.Categories = new List<TCategory>(Categories);
            return copy;
        }

        /// <summary>
        /// Replaces the categories with the classes of the column EditorSettings.FieldName: one per distinct value (after
        /// one for empty values, if any), or NumBreaks ranges between the smallest and largest value, cut at equal
        /// intervals or at quantiles and, with IntervalSnapMethod.DataValue, moved to the nearest value. The colours run
        /// from StartColor to EndColor.
        /// </summary>
        public void CreateCategories(DataTable table)
        {
            var s = EditorSettings;
            var rows = table.Rows.Cast<DataRow>().ToList();
            var filled = rows.Where(r => !r.IsNull(s.FieldName)).Select(r => r[s.FieldName]).ToList();
            var labels = new List<string>();
            if (s.ClassificationType == ClassificationType.UniqueValues)
            {
                if (filled.Count < rows.Count)
                    labels.Add("[empty]");
                labels.AddRange(filled.Distinct().OrderBy(v => v).Select(v => Convert.ToString(v, CultureInfo.CurrentCulture)));
            }
            else if (filled.Count > 0)
            {
                var values = filled.Select(v => Convert.ToDouble(v, CultureInfo.CurrentCulture)).OrderBy(v => v).ToList();
                var n = Math.Max(1, s.NumBreaks);
                var quantile = s.IntervalMethod != null && Convert.ToInt32(s.IntervalMethod) == 5;
                var bounds = new List<double> { values[0] };
                for (int k = 1; k < n; k++)
                {
                    var b = quantile ? values[k * values.Count / n] : values[0] + k * (values[^1] - values[0]) / n;
                    if (s.IntervalSnapMethod == IntervalSnapMethod.DataValue)
                        b = values.OrderBy(v => Math.Abs(v - b)).First();
                    if (b > bounds[^1] && b < values[^1])
                        bounds.Add(b);
                }
                bounds.Add(values[^1]);
                for (int i = 1; i < bounds.Count; i++)
                    labels.Add(bounds[i - 1].ToString("G6", CultureInfo.CurrentCulture) + " - " + bounds[i].ToString("G6", CultureInfo.CurrentCulture));
            }

            Categories = labels.Select((label, i) =>
            {
                var c = new TCategory { LegendText = label };
                double t = labels.Count > 1 ? (double)i / (labels.Count - 1) : 1;
                c.BaseSymbolizer.SetFillColor(Color.FromArgb(
                    Mix(s.StartColor.A, s.EndColor.A, t), Mix(s.StartColor.R, s.EndColor.R, t),
                    Mix(s.StartColor.G, s.EndColor.G, t), Mix(s.StartColor.B, s.EndColor.B, t)));
                return c;
            }).ToList();
        }

        private static int Mix(int a, int b, double t) => (int)Math.Round(a + (b - a) * t);
    }

    public class PointScheme : FeatureScheme<PointCategory> { }

    public class LineScheme : FeatureScheme<LineCategory> { }

    public class PolygonScheme : FeatureScheme<PolygonCategory> { }

    public abstract class FeatureCategory : LegendItem
    {
        internal abstract FeatureSymbolizer BaseSymbolizer { get; }
    }

    public class PointCategory : FeatureCategory
    {
        public PointSymbolizer Symbolizer { get; } = new PointSymbolizer();
        internal override FeatureSymbolizer BaseSymbolizer => Symbolizer;
    }

    public interface ILineCategory
    {
        LineSymbolizer Symbolizer { get; }
    }

    public class LineCategory : FeatureCategory, ILineCategory
    {
        public LineSymbolizer Symbolizer { get; } = new LineSymbolizer();
        internal override FeatureSymbolizer BaseSymbolizer => Symbolizer;
    }

    public class PolygonCategory : FeatureCategory
    {
        public PolygonSymbolizer Symbolizer { get; } = new PolygonSymbolizer();
        internal override FeatureSymbolizer BaseSymbolizer => Symbolizer;
    }

    public class FeatureSymbolizer
    {
        internal Color FillColor = Color.SteelBlue;

        public void SetFillColor(Color color)
        {
            FillColor = color;
        }
    }

    public class PointSymbolizer : FeatureSymbolizer
    {
        public List<ISymbol> Symbols { get; } = new List<ISymbol> { new SimpleSymbol() };

        public void SetSize(Size2D size)
        {
            foreach (var symbol in Symbols)
                symbol.Size = size;
        }
    }

    public class LineSymbolizer : FeatureSymbolizer
    {
        public List<IStroke> Strokes { get; } = new List<IStroke> { new SimpleStroke() };
    }

    public class PolygonSymbolizer : FeatureSymbolizer
    {
        internal Color OutlineColor = Color.Black;
        internal double OutlineWidth = 1;

        public void SetOutline(Color color, double width)
        {
            OutlineColor = color;
            OutlineWidth = width;
        }
    }

    public struct Size2D
    {
        public Size2D(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public enum SymbolType { Simple }

    public enum PointShape { Ellipse }

    public interface ISymbol
    {
        Size2D Size { get; set; }
        SymbolType SymbolType { get; }
    }

    public interface ISimpleSymbol : ISymbol
    {
        PointShape PointShape { get; set; }
    }

    public class SimpleSymbol : ISimpleSymbol
    {
        public Size2D Size { get; set; } = new Size2D(4, 4);
        public SymbolType SymbolType => SymbolType.Simple;
        public PointShape PointShape { get; set; }
    }

    public enum StrokeStyle { Simple }

    public interface IStroke
    {
        StrokeStyle StrokeStyle { get; }
    }

    public class SimpleStroke : IStroke
    {
        public StrokeStyle StrokeStyle => StrokeStyle.Simple;
        public double Width { get; set; } = 1;
        public DashStyle DashStyle { get; set; }
    }

    public interface ILabelCategory
    {
        string Expression { get; set; }
        LabelSymbolizer Symbolizer { get; }
    }

    public class LabelSymbolizer
    {
        public ContentAlignment Orientation { get; set; }
    }

    public class LabelScheme
    {
        public List<ILabelCategory> Categories { get; } = new List<ILabelCategory> { new LabelCategory() };

        private sealed class LabelCategory : ILabelCategory
        {
            public string Expression { get; set; }
            public LabelSymbolizer Symbolizer { get; } = new LabelSymbolizer();
        }
    }
}
