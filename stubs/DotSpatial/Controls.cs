// Stands in for DotSpatial.Controls: a Map and a Legend that keep the layers, the view extent, the function mode and the
// selection. No renderer is rebuilt: the map paints a plain placeholder, and the legend lists the layers (and their
// categories) and selects the one clicked.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DotSpatial.Data;
using DotSpatial.Symbology;
using DotSpatial.Topology;

namespace DotSpatial.Controls
{
    public enum FunctionMode { None, Select, Pan, ZoomIn, ZoomOut, Info }

    public enum ActionMode { Prompt }

    public interface IMapLayer : ILegendItem
    {
        IDataSet DataSet { get; }
        string LegendText { get; set; }
        List<string> ContextMenuItems { get; }
    }

    public class MapPointLayer : FeatureLayer
    {
        internal MapPointLayer(IFeatureSet dataSet) : base(dataSet, new PointScheme()) { }

        public new PointScheme Symbology
        {
            get => (PointScheme)base.Symbology;
            set => base.Symbology = value;
        }

        public bool ShowLabels { get; set; }
        public MapLabelLayer LabelLayer { get; set; }
    }

    public class MapLineLayer : LineLayer
    {
        internal MapLineLayer(IFeatureSet dataSet) : base(dataSet) { }
    }

    public class MapPolygonLayer : FeatureLayer
    {
        internal MapPolygonLayer(IFeatureSet dataSet) : base(dataSet, new PolygonScheme()) { }
    }

    public class MapImageLayer : LegendItem, IMapLayer
    {
        internal MapImageLayer(InRamImageData dataSet)
        {
            DataSet = dataSet;
        }

        public IDataSet DataSet { get; }
    }

    public class MapLabelLayer
    {
        public LabelScheme Symbology { get; } = new LabelScheme();
    }

    /// <summary>The map's layers, in drawing order; a change repaints the map and its legend.</summary>
    public class MapLayerCollection : Collection<IMapLayer>
    {
        private readonly Map map;

        internal MapLayerCollection(Map map)
        {
            this.map = map;
        }

        /// <summary>Opens a file as a layer: a shapefile as a point, line or polygon layer, any other file as an image layer.</summary>
        public IMapLayer Add(string fileName)
        {
            IMapLayer layer;
            // Every file that is not a .shp becomes an image layer in this stub, whereas
            // DotSpatial chooses a data provider by extension and opens grids such as .bgd as
            // raster layers.
            if (string.Equals(Path.GetExtension(fileName), ".shp", StringComparison.OrdinalIgnoreCase))
            {
                var fs = FeatureSet.Open(fileName);
                FeatureLayer featureLayer = fs.IsPoint ? new MapPointLayer(fs)
                    : fs.IsLine ? new MapLineLayer(fs)
                    : fs.IsPolygon ? new MapPolygonLayer(fs)
                    : throw new NotSupportedException("Unsupported shape type in " + fileName);
                featureLayer.Map = map;
                layer = featureLayer;
            }
            else
            {
                layer = new MapImageLayer(new InRamImageData(fileName));
            }
            layer.LegendText = Path.GetFileNameWithoutExtension(fileName);
            Add(layer);
            return layer;
        }

        protected override void InsertItem(int index, IMapLayer item)
        {
            base.InsertItem(index, item);
            map.ResetBuffer();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            map.ResetBuffer();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            map.ResetBuffer();
        }
    }

    public class Map : Control
    {
        private Legend legend;
        private Extent view = new Extent(0, 0, 0, 0);

        public Map()
        {
            Layers = new MapLayerCollection(this);
        }

        public MapLayerCollection Layers { get; }

        public Legend Legend
        {
            get => legend;
            set
            {
                legend = value;
                if (value != null)
                    value.Map = this;
            }
        }

        /// <summary>
        /// This stub only stores the mode and its mouse handling never pans, zooms or selects,
        /// whereas in DotSpatial's Map the function mode decides what a click or drag does.
        /// </summary>
        public FunctionMode FunctionMode { get; set; }

        /// <summary>The map units shown; the getter returns a copy, and null is ignored.</summary>
        public Extent ViewExtents
        {
            get => new Extent(view.MinX, view.MinY, view.MaxX, view.MaxY);
            set
            {
                if (value == null)
                    return;
                view = new Extent(value.MinX, value.MinY, value.MaxX, value.MaxY);
                Invalidate();
            }
        }

        public string Projection { get; set; }

        public bool CollectAfterDraw { get; set; }
        public bool CollisionDetection { get; set; }
        public bool ExtendBuffer { get; set; }
        public bool IsBusy { get; set; }
        public bool IsZoomedToMaxExtent { get; set; }
        public object ProgressHandler { get; set; }
        public ActionMode ProjectionModeDefine { get; set; }
        public ActionMode ProjectionModeReproject { get; set; }
        public bool RedrawLayersWhileResizing { get; set; }
        public bool SelectionEnabled { get; set; }
        public bool ZoomOutFartherThanMaxExtent { get; set; }

        public event EventHandler Resized;

        public IMapLayer AddLayer(string path) => Layers.Add(path);

        /// <summary>Asks for files with the default data manager's filter and opens each as a layer.</summary>
        public void AddLayers()
        {
            using var dialog = new OpenFileDialog { Filter = DataManager.DefaultDataManager.DialogReadFilter, Multiselect = true };
            if (dialog.ShowDialog() == DialogResult.OK)
                foreach (var file in dialog.FileNames)
                    AddLayer(file);
        }

        /// <summary>Shows the union of all layers' extents.</summary>
        public void ZoomToMaxExtent()
        {
            var extents = Layers.Select(l => l.DataSet?.Extent).Where(e => e != null).ToList();
            if (extents.Count > 0)
                ViewExtents = new Extent(extents.Min(e => e.MinX), extents.Min(e => e.MinY), extents.Max(e => e.MaxX), extents.Max(e => e.MaxY));
        }

        /// <summary>The map coordinate under a pixel of this control.</summary>
        public Coordinate PixelToProj(System.Drawing.Point position) => new Coordinate(
            view.MinX + position.X * (view.MaxX - view.MinX) / Math.Max(1, Width),
            view.MaxY - position.Y * (view.MaxY - view.MinY) / Math.Max(1, Height));

        public void ResetBuffer()
        {
            Invalidate();
            legend?.Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Resized?.Invoke(this, e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // This stub paints only a layer count in grey, whereas DotSpatial's Map renders each
            // layer's features or image with its symbology.
            e.Graphics.DrawString(Layers.Count + " layer(s) - map drawing not available", Font, Brushes.Gray, 4, 4);
        }
    }

    public class Legend : Control
    {
        internal Map Map;

        public Legend()
        {
            RootNodes.Add(new LegendItem { LegendText = "Map Layers" });
        }

        public List<LegendItem> RootNodes { get; } = new List<LegendItem>();

        public Rectangle ControlRectangle { get; set; }
        public Rectangle DocumentRectangle { get; set; }
        public bool HorizontalScrollEnabled { get; set; }
        public int Indentation { get; set; } = 30;
        public bool IsInitialized { get; set; }
        public object ProgressHandler { get; set; }
        public bool ResetOnResize { get; set; }
        public Color SelectionFontColor { get; set; } = Color.Black;
        public Color SelectionHighlight { get; set; } = Color.LightBlue;
        public bool VerticalScrollEnabled { get; set; }

        /// <summary>
        /// Nothing in this stub raises OrderChanged, whereas DotSpatial's Legend raises it when a
        /// user drags a layer to a new position.
        /// </summary>
        public event EventHandler OrderChanged;

        public void ClearSelection()
        {
            foreach (var item in Rows())
                item.IsSelected = false;
            Invalidate();
        }

        /// <summary>One row per layer, followed by its categories when it has more than one.</summary>
        private List<ILegendItem> Rows()
        {
            var rows = new List<ILegendItem>();
            foreach (var layer in Map?.Layers ?? Enumerable.Empty<IMapLayer>())
            {
                rows.Add(layer);
                var items = layer.LegendItems.ToList();
                if (items.Count > 1)
                    rows.AddRange(items);
            }
            return rows;
        }

        private int RowHeight => Font.Height + 4;

        /// <summary>
        /// A click here only selects the row under the pointer, whereas DotSpatial's Legend also
        /// toggles layer visibility with check boxes, expands and collapses nodes and lets rows be
        /// dragged.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            var rows = Rows();
            int index = e.Y / RowHeight;
            if (index < rows.Count)
            {
                ClearSelection();
                rows[index].IsSelected = true;
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int y = 0;
            foreach (var row in Rows())
            {
                int x = row is FeatureCategory ? Indentation : 4;
                if (row.IsSelected)
                    using (var highlight = new SolidBrush(SelectionHighlight))
                        e.Graphics.FillRectangle(highlight, 0, y, Width, RowHeight);
                if (row is FeatureCategory category)
                {
                    using (var fill = new SolidBrush(category.BaseSymbolizer.FillColor))
                        e.Graphics.FillRectangle(fill, x, y + 2, RowHeight - 4, RowHeight - 4);
                    x += RowHeight;
                }
                using (var text = new SolidBrush(row.IsSelected ? SelectionFontColor : ForeColor))
                    e.Graphics.DrawString(((LegendItem)row).LegendText, Font, text, x, y + 2);
                y += RowHeight;
            }
        }
    }
}
