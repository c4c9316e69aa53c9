/*
 * Hosts a DotSpatial map next to its legend as a WinForms control, and exposes layer loading, tool
 * modes, attribute-table access, feature geometry queries and result coloring to the host
 * application. Most operations act on a "selected layer". FirstLegendLayer recomputes that layer's
 * index from the legend's selection state and caches it in selectedLayerIndex, so callers usually
 * need a legend selection before calling table or symbology members. Attribute tables are handed
 * out as copies with an added rsFID column that holds each row's position in the layer table.
 * HydroModelDataLoad fills a value column and sets IntervalNumberColor, which
 * HydroModelVisualization then reads to build a color scheme and render snapshot images. Three
 * events tell the host about clicks, legend clicks and layer-set changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Serialization;
using DotSpatial.Symbology;
using DotSpatial.Topology;

namespace RSMinerve.DotSpatialC
{
	/// <summary>
	/// Lays out a split container with the legend in the fixed-width left panel and the map filling
	/// the right panel. Two labels overlay the map to show the cursor's projected coordinates.
	/// </summary>
	public class DotGIS : UserControl
	{       
        /// <summary>
        /// Index into Map1.Layers, where -1 means no layer. FirstLegendLayer and the
        /// SelectedLayerIndex setter overwrite it. SelectedLayer rejects only negative values, so
        /// an index at or past the layer count makes the list indexer throw.
        /// </summary>
        int selectedLayerIndex = -1;

        /// <summary>
        /// Each mode setter calls NoModes before setting its own flag, so at most one of these
        /// flags is true. They track only changes made through the mode properties. The
        /// middle-button pan and Map1_Click change Map1.FunctionMode without touching them.
        /// </summary>
        bool selectionMode, panMode, zoomInMode, zoomOutMode, infoMode;
        /// <summary>
        /// Gates two behaviors: releasing Ctrl raises ClickedEvent, and resizing the map re-zooms
        /// to the selected layer.
        /// </summary>
        bool visualLinks = false; //Draw the Links.
        /// <summary>
        /// FirstLegendLayer sets this to true when the matched layer's file is read-only. Only the
        /// exception path in that getter sets it back to false. CreateColumn skips AcceptChanges
        /// while it is true.
        /// </summary>
        bool isReadOnly = false;
        /// <summary>
        /// Last layer count seen. Map1_Paint compares it with the live count to raise
        /// LayerChangedEvent when layers were added or removed by any route. ReadOnlyValidation
        /// also syncs it.
        /// </summary>
        int layerNumber =0;

        /// <summary>
        /// Column name appended to every table copy this control returns. It holds the row's
        /// position in the layer's own table.
        /// </summary>
        private string rsFID = "RSFID";
        /// <summary>
        /// Column that links features to model elements. HydroModelDataLoad matches result keys
        /// against it, and AddGuid and ClearGuid write it directly.
        /// </summary>
        private string rsModelGuid = "ModelGUID";

        /// <summary>
        /// Keyed by data set filename, each entry holds a clone of a layer's symbology.
        /// HydroModelDataLoad stores it on first use for that file, and ClearScheme puts it back
        /// and removes the entry. Layers backed by the same file name therefore share one saved
        /// scheme.
        /// </summary>
        readonly Dictionary<string, IFeatureScheme> simbologyDict;

        /// <summary>
        /// Raster layers whose context menu item has already been removed.
        /// </summary>
        private readonly HashSet<IMapLayer> rasterMenuTrimmed = new HashSet<IMapLayer>();

        //Necesario para polygon layers - no funciona
        Coordinate previousLocation = null;
        /// <summary>
        /// The function mode that was active when the middle button went down. Map1_Click restores
        /// it.
        /// </summary>
        FunctionMode previousMode = FunctionMode.None;
        /// <summary>
        /// True from a middle-button press until the next map click. While it is set,
        /// Map1_MouseMove shifts the view extents itself.
        /// </summary>
        bool isManuallyModePan = false;

        /// <summary>
        /// Declared inside the class with the same signature as System.EventHandler, so the three
        /// events below use this nested type.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised through OnClicked after mouse-up, after selection changes made by this control,
        /// and on Ctrl release while visual links are on.
        /// </summary>
        public event EventHandler ClickedEvent;
        /// <summary>
        /// Raised by Legend1_Click after the selected layer index has been refreshed from the
        /// legend.
        /// </summary>
        public event EventHandler LegendClickedEvent;
        /// <summary>
        /// Raised when layers are added, removed, reordered, loaded from configuration, or found to
        /// have changed in number during a paint.
        /// </summary>
        public event EventHandler LayerChangedEvent;

        private SplitContainer splitContainer1;
        private Map Map1;
        private Legend Legend1;
        
        /// <summary>
        /// Internal rather than private. The constructor reparents both labels onto Map1.
        /// </summary>
        internal Label Label1;
        internal Label EtiquetaX;

        /// <summary>
        /// InitializeComponent never assigns this container, so Dispose passes straight through to
        /// base.Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// DataManager.DefaultDataManager is a shared default, so every DotGIS that is constructed
        /// replaces it with a freshly built manager. It is set before InitializeComponent creates
        /// the map.
        /// </summary>
        public DotGIS()
		{
            //Necesario para poder cargar los archivos en los layer de la legenda
            DataManager.DefaultDataManager = CustomDataManager();
			// Map1 and Legend1 exist only after this call, so the KeyDown hookup and the legend
			// root access below must stay after it.
			InitializeComponent();

            ((Control)Map1).KeyDown += new KeyEventHandler(Map1_KeyDown);
            // Expects the legend to have at least one root node once the map is linked to it. The
            // indexer throws otherwise.
            Map1.Legend.RootNodes[0].ContextMenuItems.Clear();
            simbologyDict = new Dictionary<string, IFeatureScheme>();

            // Moving the labels from Panel2 onto Map1 makes them draw over the map surface. They
            // keep their bottom-left anchors from InitializeComponent.
            EtiquetaX.Parent = Map1;
            Label1.Parent = Map1;
		}
        /// <summary>
        /// Write-only. ReadOnlyValidation checks every loaded layer, not just the new one, so each
        /// read-only layer raises its warning again whenever another file is opened.
        /// </summary>
        public string OpenLayer
        {
            set
            {
                Map1.AddLayer(value);
                ReadOnlyValidation();
            }
        }
        /// <summary>
        /// Map1.AddLayers lets the user pick files through the data manager's open dialog, whose
        /// filter CustomDataManager built. Validation then runs over all layers.
        /// </summary>
        public void OpenLayers()
        {
            Map1.AddLayers();
            ReadOnlyValidation();          
        }
        /// <summary>
        /// Resolves each layer's backing file. Image layers cast their DataSet to InRamImageData
        /// and all other layers to IFeatureSet, so a layer whose DataSet is neither makes the cast
        /// throw. It then raises LayerChangedEvent once.
        /// </summary>
        private void ReadOnlyValidation()
        {
            FileInfo SelectedFile;
            foreach (IMapLayer layer in Map1.Layers)
            {
                // rasterMenuTrimmed.Add returns false for a layer it already holds. The second
                // context menu item is therefore removed only once per raster layer, even though
                // this method runs on every open.
                if (layer is MapImageLayer)
                {
                    InRamImageData imageData = (InRamImageData)(layer).DataSet;
                    SelectedFile = new FileInfo(imageData.Filename);

                    //Mientras no se puedan hacer cambios al Raster, le remuevo el keyvalue para q no me llame el evento
                    if (rasterMenuTrimmed.Add(layer))
                        (layer).ContextMenuItems.RemoveAt(1);
                }
                else
                {
                     IFeatureSet shp = (IFeatureSet)(layer).DataSet;
                     SelectedFile = new FileInfo(shp.Filename);
                }

                // Shows one modal message for each read-only layer file. Loading continues either
                // way.
                if (SelectedFile.IsReadOnly)
                    MessageBox.Show("The layer "
                                    + (layer).LegendText + " is a ReadOnly file. The changes made in this layer can not be saved.", "RS GIS");
            }

            // Syncing the count before raising the event keeps the next Map1_Paint from raising
            // LayerChangedEvent a second time for the same change.
            this.layerNumber = Map1.Layers.Count;
            OnLayersChanged();
        }
        /// <summary>
        /// Reads the cached index without refreshing it. Members that need the legend's current
        /// state call FirstLegendLayer first.
        /// </summary>
        public IMapLayer SelectedLayer
        {
            get { return selectedLayerIndex < 0 ? null : Map1.Layers[selectedLayerIndex]; }
        }
        /// <summary>
        /// Reads the live layer count, not the layerNumber field.
        /// </summary>
        public int LayerNumber
        {
            get { return Map1.Layers.Count; }
        }
        /// <summary>
        /// Set only by HydroModelVisualization, so it is null until that method has run. Each run
        /// replaces it with a new bitmap of the map's size.
        /// </summary>
        public Bitmap MapImage { get; private set; }
        /// <summary>
        /// Set alongside MapImage. Its width is the legend's and its height is the map's.
        /// </summary>
        public Bitmap LegendImage { get; private set; }
        /// <summary>
        /// The getter lists file paths in layer order, using the same raster/feature split as
        /// ReadOnlyValidation. The setter clears all layers and re-adds each path through
        /// OpenLayer. Validation and LayerChangedEvent therefore run once per path; for example,
        /// three paths give three validation passes.
        /// </summary>
        public List<string> LayerPathList
        {
            get
            {
                List<string> list = new List<string>();
                for (int i = 0; i <= Map1.Layers.Count - 1; i++)
                {
                    if (Map1.Layers[i] is MapImageLayer)
                    {
                        InRamImageData imageData = (InRamImageData)Map1.Layers[i].DataSet;
                        list.Add(imageData.Filename);
                    }
                    else
                    {
                        IFeatureSet shp = (IFeatureSet)(Map1.Layers[i]).DataSet;
                        list.Add(shp.Filename);
                    }
                }
                return list;
            }
            set
            {
                Map1.Layers.Clear();
                foreach (string item in value)
                    OpenLayer = item;
            }
        }
        /// <summary>
        /// Every mode setter starts with NoModes. Setting any mode to false therefore also clears
        /// whatever other mode was on and sets FunctionMode.None.
        /// </summary>
        public bool SelectMode
        {
            get { return selectionMode; }
            set 
            {
                this.NoModes();
                if (value == false)
                    Map1.FunctionMode = FunctionMode.None;
                else
                {
                    selectionMode = true;
                    this.Map1.FunctionMode = FunctionMode.Select;
                }
            }
        }
        /// <summary>
        /// Same pattern as SelectMode. True switches the map to Pan and clears the other flags.
        /// </summary>
        public bool PanMode
        {
            get { return panMode; }
            set
            {
                this.NoModes();
                if (!value) 
                    this.Map1.FunctionMode = FunctionMode.None;
                else if (value)
                {
                    this.panMode = true;
                    this.Map1.FunctionMode = FunctionMode.Pan;
                }
            }
        }
        /// <summary>
        /// Same pattern as SelectMode, for ZoomIn.
        /// </summary>
        public bool ZoomInMode
        {
            get { return zoomInMode; }
            set
            {
                this.NoModes();
                if (!value) 
                    this.Map1.FunctionMode = FunctionMode.None;
                else if (value)
                {
                    this.zoomInMode = true; 
                    this.Map1.FunctionMode = FunctionMode.ZoomIn;
                }
            }
        }
        /// <summary>
        /// Same pattern as SelectMode, for ZoomOut.
        /// </summary>
        public bool ZoomOutMode
        {
            get { return zoomOutMode; }
            set
            {
                this.NoModes();
                if (!value) 
                    this.Map1.FunctionMode = FunctionMode.None;
                else if (value)
                {
                    this.zoomOutMode = true;
                    this.Map1.FunctionMode = FunctionMode.ZoomOut;
                }
            }
        }
        /// <summary>
        /// Same pattern as SelectMode, for Info.
        /// </summary>
        public bool InfoMode
        {
            get { return infoMode; }
            set
            {
                this.NoModes();
                if (!value) 
                    this.Map1.FunctionMode = FunctionMode.None;
                else if (value)
                {
                    this.infoMode = true;
                    this.Map1.FunctionMode = FunctionMode.Info; 
                }
            }
        }
        public void ZoomToExtent()
        {
            this.Map1.ZoomToMaxExtent();
        }
        /// <summary>
        /// Writes the value straight to Legend1.Enabled, so true leaves the legend enabled. This is
        /// the same effect as ActiveLegend.
        /// </summary>
        public bool NoLegend
        {
            set { this.Legend1.Enabled = value; }
        }
        /// <summary>
        /// Refreshes the selection from the legend, then sets the view to the selected layer's data
        /// set extent. If no layer is selected, it does nothing.
        /// </summary>
        public void ZoomToLayer()
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
                this.Map1.ViewExtents = this.SelectedLayer.DataSet.Extent;
        }
        /// <summary>
        /// A getter with side effects. It resets selectedLayerIndex, then walks the layers in order
        /// and stops at the first one that is selected itself or has a selected legend item or
        /// sub-item, two levels deep. For example, if layers 0 and 2 are both selected, it returns
        /// 0. It returns -1 when nothing is selected. On a match it also sets isReadOnly when the
        /// layer's file is read-only.
        /// </summary>
        public int FirstLegendLayer
        {
            get
            {
                // The reset makes each call start from "none", so a layer that is no longer
                // selected is dropped from the cache.
                this.selectedLayerIndex = -1;
                for (int i = 0; i <= Map1.Layers.Count - 1; i++)
                {
                    //check parent node is selected
                    if (Map1.Layers[i].IsSelected)
                    {
                        this.selectedLayerIndex = i;
                        // If the read-only check throws here, isReadOnly is cleared, but the match
                        // still stands and index i is returned.
                        try
                        {
                            //verify if the layer is ReadOnly
                            FileInfo SelectedFile;                            
                            
                            if (Map1.Layers[i] is MapImageLayer)
                            {
                                InRamImageData imageData = (InRamImageData)(Map1.Layers[i]).DataSet;
                                SelectedFile = new FileInfo(imageData.Filename);
                            }
                            else
                            {
                                IFeatureSet shp = (IFeatureSet)(Map1.Layers[i]).DataSet;
                                SelectedFile = new FileInfo(shp.Filename);                               
                            }
                            if (SelectedFile.IsReadOnly)
                                this.isReadOnly = true;
                        }
                        catch
                        {
                            this.isReadOnly = false;
                        }
                        
                        //Then exit for
                        return this.selectedLayerIndex;
                    }
                    //check sub-node selected
                    try
                    {
                        // Any exception while scanning this layer's legend items is swallowed and
                        // the scan moves on to the next layer. An index set by a match before the
                        // throw stays in place unless a later layer matches.
                        foreach (ILegendItem item in Map1.Layers[i].LegendItems)
                        {
                            if (item.IsSelected)
                            {
                                this.selectedLayerIndex = i;
                                
                                //verify if the layer is ReadOnly
                                FileInfo SelectedFile;
                                if (Map1.Layers[i] is MapImageLayer)
                                {
                                    InRamImageData imageData = (InRamImageData)(Map1.Layers[i]).DataSet;
                                    SelectedFile = new FileInfo(imageData.Filename);
                                    
                                }
                                else
                                {
                                    IFeatureSet shp = (IFeatureSet)(Map1.Layers[i]).DataSet;
                                    SelectedFile = new FileInfo(shp.Filename);
                                }
                                if (SelectedFile.IsReadOnly)
                                    this.isReadOnly = true;
                                
                                //Then exit for
                                return this.selectedLayerIndex;
                            }
                            // Sub-items may be null for some legend items, so they are checked
                            // before the nested scan.
                            if (item.LegendItems != null)
                            {
                                foreach (ILegendItem subitem in item.LegendItems)
                                {
                                    if (subitem.IsSelected)
                                    {
                                        this.selectedLayerIndex = i;
                                        //verify if the layer is ReadOnly
                                        FileInfo SelectedFile;
                                        if (Map1.Layers[i] is MapImageLayer)
                                        {
                                            InRamImageData imageData = (InRamImageData)(Map1.Layers[i]).DataSet;
                                            SelectedFile = new FileInfo(imageData.Filename);
                                        }
                                        else
                                        {
                                            IFeatureSet shp = (IFeatureSet)(Map1.Layers[i]).DataSet;
                                            SelectedFile = new FileInfo(shp.Filename);
                                        }
                                        if (SelectedFile.IsReadOnly)
                                            this.isReadOnly = true;

                                        return this.selectedLayerIndex;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                return this.selectedLayerIndex;
            }
        }
        /// <summary>
        /// Legend text of each layer, in the same order as Map1.Layers.
        /// </summary>
        public List<string> NameOfLayerList
        {
            get
            {
                List<string> list = new List<string>();
                for (int i = 0; i <= Map1.Layers.Count - 1; i++)
                    list.Add(Map1.Layers[i].LegendText);
                return list;
            }
        }
        /// <summary>
        /// The setter stores the value, clears the legend selection and every layer's IsSelected
        /// flag, then marks only layer value as selected. Passing -1 leaves nothing selected. An
        /// index at or past the count is stored but selects nothing.
        /// </summary>
        public int SelectedLayerIndex
        {
            get { return this.selectedLayerIndex; }
            set 
            { 
                this.selectedLayerIndex = value;
                this.Legend1.ClearSelection();
                for (int i = 0; i <= Map1.Layers.Count - 1; i++)
                    Map1.Layers[i].IsSelected = false;
                if (this.selectedLayerIndex != -1)
                    if (Map1.Layers.Count > value)
                        this.SelectedLayer.IsSelected = true;
            }
        }
        /// <summary>
        /// With no cached selection, the getter selects layer 0 through the setter, which clears
        /// any legend selection. It returns null for an image layer. Otherwise it returns a copy
        /// whose rsFID column numbers rows 0 to n-1. Edits to the copy do not reach the layer.
        /// </summary>
        public DataTable SelectedLayerTable
        {
            get 
            {
                DataTable dt = null; 
                if (selectedLayerIndex == -1)
                {
                    SelectedLayerIndex = 0;
                }
                if (!(this.SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;

                    dt = layer.DataSet.DataTable.Copy();
                    dt.Columns.Add(rsFID);
                    for (int i = 0; i < dt.Rows.Count; i++)
                        dt.Rows[i][rsFID] = i;
                }

                return dt;

            }
            // Replaces the layer's table with the given object as is. It uses the cached index and
            // does nothing when that index is -1 or the layer is an image layer.
            set
            {
                if (selectedLayerIndex > -1) 
                    if (!(this.SelectedLayer is MapImageLayer))
                    {
                        IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                        layer.DataSet.DataTable = value;
                    }
            }
        }
        /// <summary>
        /// Refreshes the selection from the legend. It returns null for no selected layer, an image
        /// layer or an empty feature selection. Otherwise it returns a table with the layer's
        /// columns and only the selected rows, in selection order, plus rsFID holding each row's
        /// position in the layer table.
        /// </summary>
        public DataTable SelectedLayerItemsList
        {
            get
            {
                selectedLayerIndex = FirstLegendLayer;

                if (this.selectedLayerIndex < 0)
                    return null;

                if (this.SelectedLayer is MapImageLayer)
                    return null;
                                
                DataTable dt = null;
                IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;

                if (layer != null)
                {
                    int selectedCount = layer.Selection.Count;
                    if (selectedCount > 0)
                    {
                        
                        dt = layer.DataSet.DataTable.Copy();
                        // Clearing the copy keeps the column schema and drops the rows, so
                        // selected rows can be refilled by column index.
                        dt.Clear();

                        ISelection selection = layer.Selection;

                        List<int> featureIndexes = new List<int>();
                        foreach (IFeature feature in selection.ToFeatureList())
                        {
                            // Shape-index record numbers are treated as one-based. For example,
                            // RecordNumber 5 maps to table row 4. Features without a shape index
                            // use RecordNumber unchanged. GetSelectedIndexes applies the same
                            // rule.
                            if (feature.ShapeIndex != null)
                                featureIndexes.Add(feature.ShapeIndex.RecordNumber - 1);
                            else
                                featureIndexes.Add(feature.RecordNumber);
                        }

                        // Each new row is filled column by column from the live layer table at the
                        // feature's row position.
                        for (int i = 0; i <= featureIndexes.Count - 1; i++)
                        {
                            dt.Rows.Add();
                            for (int j = 0; j <= dt.Columns.Count -1; j++)
                                dt.Rows[dt.Rows.Count - 1][j] = layer.DataSet.DataTable.Rows[featureIndexes[i]][j];
                        }

                        //Añade las posiciones en ShapeFile
                        //----------------------------------
                        dt.Columns.Add(this.rsFID);
                        // featureIndexes and dt.Rows are built in the same order, so position i in
                        // both refers to the same feature.
                        for (int i = 0; i <= dt.Rows.Count - 1; i++)
                            dt.Rows[i][this.rsFID] = featureIndexes[i];
   
                    }
                }
                else
                {
                    MessageBox.Show("No layer selected.", "RS GIS");
                    return null;
                }
                return dt;
            }
        }
        /// <summary>
        /// Reads layer numLayer directly, ignoring the selection. It returns an empty list for
        /// image layers.
        /// </summary>
        public List<string> LayerFieldsList(int numLayer)
        {
            List<string> list = new List<string>();
            if (!(Map1.Layers[numLayer] is MapImageLayer))
            {
                IFeatureSet shp = (IFeatureSet)(Map1.Layers[numLayer]).DataSet;
                foreach (DataColumn column in shp.DataTable.Columns)
                    list.Add(column.ColumnName);
            }
            return list;
        }
        /// <summary>
        /// Returns X, Y and Z for feature index in the selected layer. Point layers use the
        /// feature's first coordinate. Other feature layers use the first coordinate of the
        /// feature's centroid. The array stays all zeros for image layers or when the selected
        /// layer is not a feature layer.
        /// </summary>
        public double[] ItemCoordinates(int index)
        {
            double[] coords = new double[3];
            if (this.SelectedLayer is MapImageLayer) return coords;
            IFeatureLayer layer = this.SelectedLayer as IFeatureLayer;
            if (layer != null)
            {
                if (layer is MapPointLayer)
                {
                    FeatureList shp = (FeatureList)layer.DataSet.Features;
                    coords[0] = shp[index].Coordinates[0].X;
                    coords[1] = shp[index].Coordinates[0].Y;
                    coords[2] = shp[index].Coordinates[0].Z;
                }
                else
                {
                    IFeature feature = ((FeatureList)layer.DataSet.Features)[index].Centroid();
                    coords[0] = feature.BasicGeometry.Coordinates[0].X;
                    coords[1] = feature.BasicGeometry.Coordinates[0].Y;
                    coords[2] = feature.BasicGeometry.Coordinates[0].Z;
                }
            }
            return coords;
        }
        /// <summary>
        /// Area of one polygon feature in the selected layer, in the layer's coordinate units. It
        /// is 0 when the selected layer is an image or not a polygon layer. The first cast handles
        /// single polygons. If that cast throws, the multipolygon cast is tried, and any other
        /// geometry type makes that second cast throw.
        /// </summary>
        public double ItemSurface(int index)
        {
            double surface = 0.0;
            if (this.SelectedLayer is MapImageLayer) return surface;           
            FeatureList shp;
            MapPolygonLayer layer = this.SelectedLayer as MapPolygonLayer;
            if (layer != null)
                shp = (FeatureList)layer.DataSet.Features;
            else
                return surface;
            try
            {
                IPolygon pp = (IPolygon)shp[index].BasicGeometry;
                surface = pp.Area;
            }
            catch
            {
                IMultiPolygon mpp = (IMultiPolygon)shp[index].BasicGeometry;
                surface = mpp.Area;
            }                                          
            return surface;
        }
        /// <summary>
        /// Length of one line feature in the selected layer, in the layer's coordinate units. It is
        /// 0 for images and non-line layers. Single line strings are tried first, then multi line
        /// strings; other geometry types throw from the second cast.
        /// </summary>
        public double RiverLength(int index)
        {
            double length = 0.0;
            if (this.SelectedLayer is MapImageLayer) return length;
            FeatureList shp;
            MapLineLayer layer = this.SelectedLayer as MapLineLayer;
            if (layer != null)
                shp = (FeatureList)layer.DataSet.Features;
            else
                return length;
            try
            {
                ILineString pl = (ILineString)shp[index].BasicGeometry;
                length = pl.Length;
            }
            catch
            {
                IMultiLineString mpl = (IMultiLineString)shp[index].BasicGeometry;
                length = mpl.Length;
            }
            return length;
        }
        /// <summary>
        /// Writes values, parsed as doubles, into field for every row in table order, and returns a
        /// status message. The number of values must equal the row count. Rows written before a
        /// failure keep their new values. For example, with three rows and values "1.5", "2", "x",
        /// rows 0 and 1 are updated and then the error message is returned.
        /// </summary>
        public string CopyValuesInField(string field, string[] values)
        {
            if (this.SelectedLayer is MapImageLayer) return "Selected layer is Raster type. Operation aborted.";
            IFeatureLayer selectedLayer = (IFeatureLayer)this.SelectedLayer;
            if (selectedLayer == null) return "Error in selected layer.";
            if (selectedLayer.DataSet.DataTable.Rows.Count != values.Length)
                return "The values to copy and the row number is not the same.";
            try
            {
                int itemValue = 0;
                foreach (DataRow drow in selectedLayer.DataSet.DataTable.Rows)
                {
                    drow[field] = Convert.ToDouble(values[itemValue]);
                    itemValue++;
                }
            }
            catch
            {
                return "The info copied in clipboard can not be added in this Field.";
            }
            return "Copy process finished.";
        }
        /// <summary>
        /// Number of color classes. HydroModelDataLoad sets it, and HydroModelVisualization reads
        /// it and may raise it from 1 to 3.
        /// </summary>
        private int intervalNumberColor;
        public int IntervalNumberColor
        {
            get { return this.intervalNumberColor; }
            set { this.intervalNumberColor = value; }
        }
        /// <summary>
        /// With numColumn at -1, adds a plain column named newname; DataColumnCollection.Add throws
        /// if that name already exists. Otherwise it adds newname as a string column if it is
        /// missing and fills each row with the text of column numColumn. If that fails, for example
        /// because numColumn is out of range, every row takes column 0's text instead. It returns
        /// an rsFID-numbered copy.
        /// </summary>
        public DataTable CreateColumn(string newname, int numColumn = -1)
        {
            if (this.SelectedLayer is MapImageLayer) return null;
            IFeatureLayer selectedLayer = (IFeatureLayer)this.SelectedLayer;
            if (selectedLayer == null) return null;
            
            if(numColumn == -1)
            {
                selectedLayer.DataSet.DataTable.Columns.Add(newname);
            }
            else
            {
                if(!selectedLayer.DataSet.DataTable.Columns.Contains(newname))
                    selectedLayer.DataSet.DataTable.Columns.Add(newname, System.Type.GetType("System.String"));
                try
                {
                    foreach(DataRow item in selectedLayer.DataSet.DataTable.Rows)
                        item[newname] = item[numColumn].ToString();                       
                }
                catch
                {
                    foreach (DataRow item in selectedLayer.DataSet.DataTable.Rows)
                        item[newname] = item[0].ToString(); 
                }
            }
            
            // AcceptChanges marks the current values as the table's original state. It is skipped
            // while the last legend lookup found a read-only file.
            if (!this.isReadOnly)
            {
                selectedLayer.DataSet.DataTable.AcceptChanges();
            }
               
                        
            System.Data.DataTable dt;
            dt = selectedLayer.DataSet.DataTable.Copy();
            dt.Columns.Add(rsFID);
            for (int i = 0; i <= dt.Rows.Count - 1; i++)
                dt.Rows[i][rsFID] = i;

            return dt;
        }
        /// <summary>
        /// Stores myGuid in the rsModelGuid cell of row numRow. That column must already exist, or
        /// the indexer throws. It returns an rsFID-numbered copy reflecting the change.
        /// </summary>
        public DataTable AddGuid(Guid myGuid, int numRow)
        {
            if (this.SelectedLayer is MapImageLayer) return null;
            IFeatureLayer selectedLayer = (IFeatureLayer)this.SelectedLayer;
            if (selectedLayer == null) return null;

            selectedLayer.DataSet.DataTable.Rows[numRow][rsModelGuid] = myGuid;

            System.Data.DataTable dt;
            dt = selectedLayer.DataSet.DataTable.Copy();
            dt.Columns.Add(rsFID);
            for (int i = 0; i <= dt.Rows.Count - 1; i++)
                dt.Rows[i][rsFID] = i;

            return dt;
        }
        /// <summary>
        /// Sets the rsModelGuid cell of row numRow to an empty string and returns an rsFID-numbered
        /// copy.
        /// </summary>
        public DataTable ClearGuid(int numRow, bool lastItem)
        {
            if (this.SelectedLayer is MapImageLayer) return null;
            IFeatureLayer selectedLayer = (IFeatureLayer)this.SelectedLayer;
            if (selectedLayer == null) return null;

            selectedLayer.DataSet.DataTable.Rows[numRow][rsModelGuid] = "";

            System.Data.DataTable dt;
            dt = selectedLayer.DataSet.DataTable.Copy();
            dt.Columns.Add(rsFID);
            for (int i = 0; i <= dt.Rows.Count - 1; i++)
                dt.Rows[i][rsFID] = i;

            return dt;
        }
        /// <summary>
        /// Focus is requested so the map receives PreviewKeyDown, which drives IsControlDown. Focus
        /// failures are ignored because the flag is stored either way.
        /// </summary>
        public bool VisualLinks
        {
            get { return this.visualLinks; }
            set 
            {
                this.visualLinks = value;
                
                //Focus de nuevo lastmap, esto es para q el CtrlDown funcione
                try
                {
                    this.Map1.Focus();
                }
                catch (Exception) { }

            }
        }
        /// <summary>
        /// Set on a Ctrl PreviewKeyDown on the map and cleared on the matching KeyUp.
        /// </summary>
        public bool IsControlDown { get; private set; }
        /// <summary>
        /// Saves every feature layer to its own file unless that file is read-only. Image layers
        /// are skipped.
        /// </summary>
        public void SaveShps()
        {
            for ( int item=0; item <= Map1.Layers.Count - 1; item++ )
            {
                if (Map1.Layers[item] is MapImageLayer)
                {
                }                
                else
                {
                    IFeatureSet shp = (IFeatureSet)(Map1.Layers[item]).DataSet;
                    FileInfo info = new FileInfo(shp.Filename);
                    if (!info.IsReadOnly)
                        shp.Save();
                }
            }
        }
        /// <summary>
        /// Returns an empty string when there are no layers. Otherwise it serializes the whole map
        /// with DotSpatial's XmlSerializer and drops everything up to and including the first
        /// newline. For example, "A\nB\nC" becomes "B\nC".
        /// </summary>
        public string SaveConfiguration()
        {
            string configFile = "";
            if (Map1.Layers.Count > 0)
            {
                XmlSerializer xmlser = new XmlSerializer();
                configFile = xmlser.Serialize(Map1);
                string[] configM = configFile.Split('\n');
                configFile = string.Join("\n", configM, 1, (configM.Length - 1));
            }
            return configFile;
        }
        /// <summary>
        /// Deserializes into the existing Map1. If that throws, layers left without a DataSet are
        /// removed from the end backwards, so each removal does not shift indexes that are still to
        /// be visited. RemoveLayer raises LayerChangedEvent once per removed layer.
        /// </summary>
        public void LoadConfiguration(string config)
        {
            XmlDeserializer xmser = new XmlDeserializer();
            try
            {
                xmser.Deserialize(Map1, config);
                OnLayersChanged();
            }
            catch
            {
                int num = this.Map1.Layers.Count - 1;
                for (int item = num; item >= 0; item += -1)              
                    if (Map1.Layers[item].DataSet == null)
                        this.RemoveLayer(item);                                
            }
        }

        #region Private functions

        /// <summary>
        /// Create a datamanager compatible with symbology controls
        /// </summary>
        /// <returns></returns>
        private static DataManager CustomDataManager()
        {
            // Builds the open-dialog filter. Each provider's DialogReadFilter alternates
            // description and pattern list, separated by "|", so odd indexes hold ";"-separated
            // patterns. For example, "Shapefiles|*.shp;*.shx" gives "*.shp" and "*.shx" at index
            // 1.
            DataManager dataManager = new DataManager();

            // Create list of formats
            List<string> rasterFormats = new List<string>();
            List<string> vectorFormats = new List<string>();
            List<string> imageFormats = new List<string>();
            // Seeding the list with preferred-provider extensions means the Contains check below
            // skips them. Those extensions then appear only in the combined group and in no
            // Vectors, Rasters or Images group.
            List<string> allFormats = dataManager.PreferredProviders.Select(item => item.Key).ToList();

            // Create list of formats to selectable file extensions in kind of a group for example supported Vectors, Rasters and Images are grouped
            foreach (IDataProvider provider in dataManager.DataProviders)
            {
                string[] filters = provider.DialogReadFilter.Split('|');
                for (int i = 1; i < filters.Length; i += 2)
                {
                    string[] items = filters[i].Split(';');
                    foreach (string item in items)
                    {
                        // The first provider to list an extension decides its group, so later
                        // duplicates are skipped. The check trims the pattern, but the untrimmed
                        // pattern is what gets added.
                        if (allFormats.Contains(item.Trim()))
                            continue;

                        allFormats.Add(item);
                        if (provider is IRasterProvider)
                            rasterFormats.Add(item);
                        if (provider is IVectorProvider)
                            if (item != "*.shx" && item != "*.dbf")
                                vectorFormats.Add(item);
                        if (provider is IImageDataProvider)
                            imageFormats.Add(item);
                    }
                }
            }
            //Remove the aditional shapefile formats
            allFormats.Remove("*.dbf");
            // List.Remove drops only the first occurrence of each companion shapefile pattern.
            // They are already kept out of the Vectors group above.
            allFormats.Remove("*.shx");

            // Define string for selectable filters in openfiledialog
            StringBuilder newFormats = new StringBuilder("All Supported Formats|" + string.Join(";", allFormats.ToArray()));

            if (vectorFormats.Count > 0)
                newFormats.Append("|Vectors|" + string.Join(";", vectorFormats.ToArray()));
            if (rasterFormats.Count > 0)
                newFormats.Append("|Rasters|" + string.Join(";", rasterFormats.ToArray()));
            if (imageFormats.Count > 0)
                newFormats.Append("|Images|" + string.Join(";", imageFormats.ToArray()));
            newFormats.Append("|All Files (*.*) |*.*");

            // The result reads "All Supported Formats|…" followed by each non-empty group, then
            // the catch-all pair, as alternating description and pattern entries.
            dataManager.DialogReadFilter = newFormats.ToString();

            return dataManager;
        }

        /// <summary>
        /// Clears the flags only. Each caller sets Map1.FunctionMode itself.
        /// </summary>
        private void NoModes()
        {
            this.infoMode = false;
            this.zoomOutMode = false;
            this.zoomInMode = false;
            this.panMode = false;
            this.selectionMode = false;
        }
        /// <summary>
        /// Routes on the extension exactly as Path.GetExtension returns it. ".shp" and ".bgd" are
        /// added as layers, and every other extension gets a message.
        /// </summary>
        private void OpenFiles(string file)
        {
            string fileExtension = Path.GetExtension(file);
            switch (fileExtension)
            {
                case ".shp":
                    Map1.AddLayer(file);
                     break;
                case ".asc":
                    MessageBox.Show(fileExtension + " is not a compatible format.");
                    break;
                case ".xyz":
                    MessageBox.Show(fileExtension + " is not a compatible format.");
                    break;
                case ".bgd":
                    Map1.AddLayer(file);
                    break;
                default:
                    MessageBox.Show(fileExtension + " is not a compatible format.");
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Refreshes the selection from the legend, selects every feature of a feature layer, then
        /// raises ClickedEvent so the host can react.
        /// </summary>
        public void SelectAllFeatures()
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
                if (!(this.SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                    if (layer != null)
                    {
                        layer.SelectAll();
                        OnClicked();
                    }
                }
        }
        /// <summary>
        /// Uses the cached index without refreshing it. It returns table row positions of the
        /// current selection using the same shape-index rule as SelectedLayerItemsList, or an empty
        /// array when the selected layer is not a feature layer.
        /// </summary>
        public int[] GetSelectedIndexes()
        {
            IFeatureLayer layer = this.SelectedLayer as IFeatureLayer;
            if (layer != null)
            {

                int[] getIndex = new int[layer.Selection.Count];
                List<IFeature> sel = layer.Selection.ToFeatureList();

                for (int i = 0; i < sel.Count; i++)
                {
                    getIndex[i] = sel[i].ShapeIndex != null ? sel[i].ShapeIndex.RecordNumber - 1 : sel[i].RecordNumber;
                }

                return getIndex;
            }
            else
                return new int[0];
        }
        /// <summary>
        /// Replaces the selection in the legend-selected feature layer with the given feature
        /// indexes, then raises ClickedEvent. Errors while clearing the old selection are ignored
        /// so the new selection is still applied.
        /// </summary>
        public void SelectFeatures(int[] indexes)
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
                if (!(this.SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                    if (layer != null)
                    {
                        try
                        {
                            layer.Selection.Clear();
                        }
                        catch (Exception) { }
                        layer.Select(indexes);
                        OnClicked();
                    }
                }
        }
        /// <summary>
        /// Refreshes the selection, zooms to the selected features of a feature layer, and raises
        /// ClickedEvent.
        /// </summary>
        public void ZoomToSelectFeatures()
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
                if (!(this.SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                    if (layer != null)
                    {                        
                        layer.ZoomToSelectedFeatures();
                        OnClicked();
                    }
                }
        }
        /// <summary>
        /// Restores the symbology that HydroModelDataLoad saved for the selected layer's file and
        /// forgets it. If nothing was saved, the current scheme stays.
        /// </summary>
        public void ClearScheme()
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
                if (!(this.SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                    if (layer is MapPointLayer || layer is MapLineLayer || layer is MapPolygonLayer)
                    {
                        if (this.simbologyDict.ContainsKey(layer.DataSet.Filename))
                        {
                            layer.Symbology = this.simbologyDict[layer.DataSet.Filename];
                            this.simbologyDict.Remove(layer.DataSet.Filename);
                        }
                    }
                }
        }
        /// <summary>
        /// Raises LayerChangedEvent after the removal. An out-of-range index throws from RemoveAt.
        /// </summary>
        public void RemoveLayer(int layerIndex)
        {
            Map1.Layers.RemoveAt(layerIndex);
            OnLayersChanged();
        }
        public void ActiveLegend(bool active)
        {this.Legend1.Enabled = active;}
        /// <summary>
        /// Prepares result values for coloring. It returns an empty string on success and a message
        /// otherwise. mylist maps model GUIDs to values; intervals is the requested number of color
        /// classes, which ends up in IntervalNumberColor.
        /// </summary>
        public string HydroModelDataLoad(string columName, Dictionary<Guid, double> mylist, int intervals)
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1) 
            {
                if (this.SelectedLayer is MapImageLayer) return "Incorrect layer selected (raster type is not valid).";

                IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;

                if (!(layer is MapPointLayer || layer is MapLineLayer || layer is MapPolygonLayer)) //!iscorrect
                    return "Selected Layer is not correct. Please, select the in the Name layer of the legend.";
                // The scheme is saved before the link check, so even a layer rejected just below
                // keeps a saved copy for ClearScheme. Only the first call per file saves, so later
                // runs do not overwrite the scheme from before any coloring.
                if (!this.simbologyDict.ContainsKey(layer.DataSet.Filename))
                    this.simbologyDict.Add(layer.DataSet.Filename, (IFeatureScheme)((ICloneable)layer.Symbology).Clone());
                if(!layer.DataSet.DataTable.Columns.Contains(rsModelGuid)) //No contains rsModelGuid
                    return "Selected Layer is not linked with any Model.";
                
                #region Add Values

                //Delete column
                if(layer.DataSet.DataTable.Columns.Contains(columName))
                {
                    layer.DataSet.DataTable.Columns.Remove(columName);
                    layer.DataSet.DataTable.Columns.Add(columName, System.Type.GetType("System.Double"));
                }
                else
                {
                    layer.DataSet.DataTable.Columns.Add(columName, System.Type.GetType("System.Double"));
                }

                bool boolResults = false;
                List<double> uniqueVals = new List<double>();
                foreach (KeyValuePair<Guid, double> item in mylist)
                {
                    // Matches rows whose rsModelGuid value equals the GUID's default string form.
                    // A single GUID can hit several rows, and each gets the same value.
                    DataRow[] resultados = layer.DataSet.DataTable.Select(rsModelGuid + " = '" + item.Key + "'");//Busca resultados del modelo
                    foreach (DataRow dr in resultados)//Itera con cada resultado (si hay)
                    {
                        // Values are rounded to 7 decimals both when stored and when collected as
                        // distinct values, so classes are counted on the rounded figures.
                        dr[columName] = Math.Round(item.Value, 7);//Agregamos a la columna correspondiente, el valor de location
                        boolResults = true;
                        if (!uniqueVals.Contains(Math.Round(item.Value, 7)))
                            uniqueVals.Add(Math.Round(item.Value, 7));
                    }
                }

                #endregion
                
                if (!boolResults) return "No results to visualize in selected layer.";

                #region Check intervals number number
                // Caps the class count at the number of distinct values, then raises it to at
                // least 3 when there are more than 2 values. For example, 2 values with 5
                // requested gives 2; 4 values with 2 requested gives 3; 1 value gives 1.
                if (uniqueVals.Count < intervals)
                    intervals = uniqueVals.Count;
                
                if (uniqueVals.Count > 2 & intervals < 3)
                    intervals = 3;
                #endregion

                this.IntervalNumberColor = intervals;
                
                return "";

            }
            else return "Selected Layer is not correct.";
        }
        /// <summary>
        /// Builds a new point, line or polygon scheme on columName, applies it to the
        /// legend-selected layer, then renders the map and legend into MapImage and LegendImage. It
        /// relies on HydroModelDataLoad having set IntervalNumberColor and filled the column.
        /// </summary>
        public void HydroModelVisualization(string columName, string startcolor, string finalcolor, 
            InterpolationMethod interpolationMethod, double minVal, double maxVal)
        {
            this.selectedLayerIndex = FirstLegendLayer;
            if (selectedLayerIndex > -1)
            {
                if (this.SelectedLayer is MapImageLayer) return;
                IFeatureLayer layer = (IFeatureLayer)this.SelectedLayer;
                IFeatureScheme fs;
                if (layer is MapPointLayer)
                    fs = new PointScheme();
                else if (layer is MapLineLayer)
                    fs = new LineScheme();
                else if (layer is MapPolygonLayer)
                    fs = new PolygonScheme();
                else
                    return;

                // Colors arrive as "A;R;G;B" text and are passed to Color.FromArgb with alpha
                // first. For example, "255;0;0;255" is opaque blue. Each part must be an integer
                // from 0 to 255, or the conversion or FromArgb throws.
                string[] startcol = startcolor.Split(';');
                string[] fincol = finalcolor.Split(';');
                Color startcolorfs = Color.FromArgb(Convert.ToInt32(startcol[0]), Convert.ToInt32(startcol[1]), Convert.ToInt32(startcol[2]), Convert.ToInt32(startcol[3]));
                Color endcolorfs = Color.FromArgb(Convert.ToInt32(fincol[0]), Convert.ToInt32(fincol[1]), Convert.ToInt32(fincol[2]), Convert.ToInt32(fincol[3]));

                //Copy the layer's dataTable and change some values.
                DataTable dt1 = layer.DataSet.DataTable.Copy();

                // When either bound is nonzero, two extra rows holding minVal and maxVal are added
                // to the copy only. The class breaks then span that range even when the data does
                // not reach it. The layer's own table is left unchanged.
                if (minVal != 0 | maxVal !=0)
                {
                    dt1.Rows.Add();
                    dt1.Rows[dt1.Rows.Count-1][columName] = minVal;
                    dt1.Rows.Add();
                    dt1.Rows[dt1.Rows.Count - 1][columName] = maxVal;
                    // The adjustment is stored in IntervalNumberColor, so it persists into later
                    // calls. A single class over distinct bounds becomes 3 quantity classes.
                    if(minVal != maxVal && this.IntervalNumberColor == 1)
                        this.IntervalNumberColor = 3;
                }

                // One class uses unique-value categories. Any other count uses quantity breaks
                // with plain start-to-end colors and no snapping.
                if (this.IntervalNumberColor == 1)
                {
                    fs.EditorSettings.ClassificationType = ClassificationType.UniqueValues;
                    fs.EditorSettings.FieldName = columName;
                }
                else
                {
                    
                    fs.EditorSettings.ClassificationType = ClassificationType.Quantities;
                    ((EditorSettings)fs.EditorSettings).IntervalMethod = interpolationMethod;
                    ((EditorSettings)fs.EditorSettings).NumBreaks = this.IntervalNumberColor;
                    fs.EditorSettings.FieldName = columName;
                    ((EditorSettings)fs.EditorSettings).IntervalSnapMethod = IntervalSnapMethod.None;
                    fs.EditorSettings.UseGradient = false;
                    ((EditorSettings)fs.EditorSettings).StartColor = startcolorfs;
                    ((EditorSettings)fs.EditorSettings).EndColor = endcolorfs;
                    ((ILegendItem)fs).IsExpanded = true;
                }

                fs.AppearsInLegend = true;

                // Categories are computed from the augmented copy, not from the layer's live
                // table.
                fs.CreateCategories(dt1);
                
                // sets the first polygon to have no outline
                if (this.IntervalNumberColor == 1)
                {
                    // Unique-value polygons: with one category it gets the end color. Otherwise
                    // the first category is drawn white with a zero-width outline and the second
                    // gets the end color; any further categories keep their generated colors.
                    if (layer is MapPolygonLayer)
                        if (((PolygonScheme)fs).Categories.Count == 1)
                        {                            
                            ((PolygonScheme)fs).Categories[0].Symbolizer.SetFillColor(endcolorfs);
                        }
                        else
                        {
                            ((PolygonScheme)fs).Categories[0].Symbolizer.SetFillColor(Color.White);
                            ((PolygonScheme)fs).Categories[0].Symbolizer.SetOutline(Color.White, 0);
                            ((PolygonScheme)fs).Categories[1].Symbolizer.SetFillColor(endcolorfs);
                        }
                }

                //Resize the point.
                if(layer is MapPointLayer)
                {
                    #region Resize the point
                    // This reads the layer's current first symbol before the new scheme replaces
                    // it below, which is why the replacement waits until after these copies. Each
                    // new category takes that size, and that point shape too when the symbol is
                    // simple.
                    double sizevalue = ((MapPointLayer)layer).Symbology.Categories[0].Symbolizer.Symbols[0].Size.Height;
                        
                    bool boolSymbolShape = false;
                    ISimpleSymbol symbolPointShape = null;
                    if (((MapPointLayer)layer).Symbology.Categories[0].Symbolizer.Symbols[0].SymbolType == SymbolType.Simple)
                    {
                        symbolPointShape = (ISimpleSymbol)((MapPointLayer)layer).Symbology.Categories[0].Symbolizer.Symbols[0];
                        boolSymbolShape = true;
                    }

                    for (int i = 0; i <= ((PointScheme)fs).Categories.Count - 1; i++)
                    {
                        ((PointScheme)fs).Categories[i].Symbolizer.SetSize(new DotSpatial.Symbology.Size2D(sizevalue, sizevalue));

                        if (boolSymbolShape)
                        {
                            ISimpleSymbol symbolNew = (ISimpleSymbol)((PointScheme)fs).Categories[i].Symbolizer.Symbols[0];
                            symbolNew.PointShape = symbolPointShape.PointShape;
                        }
                    }
                    #endregion
                }
                    
                else if(layer is MapLineLayer)//LineWidth and DashStyle
                {
                    #region Resize the line and dashStyle
                    // When the current first stroke is simple, every new category copies its width
                    // and dash style, so coloring does not change line appearance.
                    bool boolStroke = ((MapLineLayer)layer).Symbology.Categories[0].Symbolizer.Strokes[0].StrokeStyle == StrokeStyle.Simple;
                    if(boolStroke)
                    {
                        SimpleStroke currentStroke = (SimpleStroke)((MapLineLayer)layer).Symbology.Categories[0].Symbolizer.Strokes[0];
                        foreach (LineCategory item in ((LineScheme)fs).Categories)
                        {
                            SimpleStroke newStroke = (SimpleStroke)item.Symbolizer.Strokes[0];
                            newStroke.Width = currentStroke.Width;
                            newStroke.DashStyle = currentStroke.DashStyle;
                        }
                            
                    }
                    #endregion
                }
                else if (layer is MapPolygonLayer)
                {
                }

                // Assigning the scheme is what makes the new categories visible in the map and
                // legend.
                layer.Symbology = fs;
                       
                int width = Map1.Width;
                int height = Map1.Height;
                            
                Bitmap bmp = new Bitmap(width, height);
                Map1.DrawToBitmap(bmp, new Rectangle(0, 0, width, height));
                this.MapImage = bmp;


                int width2 = Legend1.Width;
                // The legend snapshot uses the map's height, so both images have the same height.
                int height2 = Map1.Height;
                Bitmap bmp2 = new Bitmap(width2, height2);
                Legend1.DrawToBitmap(bmp2, new Rectangle(0, 0, width2, height2));
                this.LegendImage = bmp2;
            }
        }

        /// <summary>
        /// Create a shape file with the stations info
        /// </summary>
        public void CreateStationPoints(string[,] stations, string databaseName)
        {
            // stations holds one column per station. Row 0 is the name and rows 1 to 3 are X, Y
            // and Z as text. Any other first dimension returns without doing anything.
            if (stations.GetLength(0) != 4) return;

            int rows = 0;

            //Table columns
            //"ID", "Name", "X", "Y" and "Z"

            //Station and filter
            FeatureSet fs = new FeatureSet(FeatureType.Point);
            // The point set takes the map's current projection.
            fs.Projection = this.Map1.Projection;

            #region Adding Columns
            fs.DataTable.Columns.Add(new DataColumn("ID"));
            fs.DataTable.Columns.Add(new DataColumn("Name"));
            fs.DataTable.Columns.Add(new DataColumn("X"));
            fs.DataTable.Columns.Add(new DataColumn("Y"));
            fs.DataTable.Columns.Add(new DataColumn("Z"));
            #endregion
            
            for (int i = 0; i <= stations.GetLength(1) - 1; i++)
            {
                Coordinate coord = new Coordinate(Convert.ToDouble(stations[1, i]), Convert.ToDouble(stations[2, i]), Convert.ToDouble(stations[3, i]));
                DotSpatial.Topology.Point point = new DotSpatial.Topology.Point(coord);
                IFeature item = fs.AddFeature(point);
                rows++;

                item.DataRow["ID"] = rows;
                item.DataRow["Name"] = stations[0, i];
                item.DataRow["X"] = stations[1, i];
                item.DataRow["Y"] = stations[2, i];
                item.DataRow["Z"] = stations[3, i];

            }

            //Save new layer
            string saveFileName = Path.GetTempPath() + databaseName + ".shp";

            // Writes to the temp folder under databaseName and overwrites existing files.
            fs.SaveAs(saveFileName, true);

            try
            {
                // The projection file written beside the shapefile is deleted. Failures of the
                // delete are ignored.
                File.Delete(Path.GetTempPath() + databaseName + ".prj");
            }
            catch (Exception) { }

            //Add the new point
            MapPointLayer pointLayer = (MapPointLayer)Map1.Layers.Add(saveFileName);

            // Add station labels
            MapLabelLayer labelLayer = new MapLabelLayer();
            // A new label layer's first category labels each point with its Name attribute, placed
            // at top center.
            ILabelCategory labelCat = labelLayer.Symbology.Categories[0];
            labelCat.Expression = "[Name]";
            labelCat.Symbolizer.Orientation = ContentAlignment.TopCenter;

            // Add label layer to point layer
            pointLayer.ShowLabels = true;
            pointLayer.LabelLayer = labelLayer;

            // The buffer is reset so the new layer and its labels are drawn.
            this.Map1.ResetBuffer();

        }

        /// <summary>
        /// A click after a middle-button press ends the temporary pan and restores the earlier
        /// mode.
        /// </summary>
        private void Map1_Click(object sender, EventArgs e)
        {
            if (isManuallyModePan)
            {
                Map1.FunctionMode = previousMode;
                isManuallyModePan = false;
            }
        }
        /// <summary>
        /// Both branches raise ClickedEvent. Holding Ctrl also refreshes the selected layer index
        /// from the legend first.
        /// </summary>
        private void Map1_MouseUp(object sender, MouseEventArgs e)
        {
            if (IsControlDown)
            {
                this.selectedLayerIndex  = FirstLegendLayer;
                OnClicked();
            }
            else
                OnClicked();
        }
        /// <summary>
        /// Updates the coordinate label on every move. During a middle-button pan it shifts the
        /// view by the mouse's pixel movement.
        /// </summary>
        private void Map1_MouseMove(object sender, MouseEventArgs e)
        {
            Coordinate coord = Map1.PixelToProj(e.Location);
            EtiquetaX.Text = coord.X + " ; " + coord.Y;

            //Move the map
            if (isManuallyModePan)
                if (Map1.Layers.Count > 0)
                {
                    Coordinate newC;
                    // Projecting the pixel one step right and down gives map units per pixel on
                    // each axis.
                    newC = Map1.PixelToProj(new System.Drawing.Point(e.Location.X + 1, e.Location.Y + 1));

                    Extent cur = Map1.ViewExtents;
                    double dx = newC.X - coord.X;
                    double dy = newC.Y - coord.Y;
                    // The view shifts opposite to the mouse movement. For example, at 2 units per
                    // pixel and 5 pixels to the right, tx is -10. The sign of dy already accounts
                    // for screen Y growing downward.
                    double tx = -(e.X - previousLocation.X) * dx;
                    double ty = -(e.Y - previousLocation.Y) * dy;

                    cur.SetValues(cur.MinX + tx, cur.MinY + ty, cur.MaxX + tx, cur.MaxY + ty);
                    Map1.ViewExtents = cur;
                    Map1.Refresh();
                }
            // Stored on every move, so the next pan step measures from here.
            previousLocation = new Coordinate(e.X, e.Y);
        }
        private void Map1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {//Used only for the visual links
            // PreviewKeyDown is used because the map has to see Ctrl before any other key
            // handling.
            if (e.KeyCode == Keys.ControlKey)
                IsControlDown = true;
        }
        private void Map1_KeyDown(object sender, KeyEventArgs e)
        {
            // The same handler is attached to the map in the constructor and to the legend in
            // InitializeComponent.
            if (e.KeyCode == Keys.Delete)
                e.Handled = true;//Delete layer only when legend selected
        }
        private void Map1_KeyUp(object sender, KeyEventArgs e)
        {
            // Only a Ctrl release clears the flag. With visual links on, it raises ClickedEvent so
            // the host can update.
            if (IsControlDown)
            {
                if (e.KeyCode == Keys.ControlKey)
                {
                    IsControlDown = false;
                    if (this.VisualLinks) OnClicked();
                }
            }
        }
        private void Legend1_Click(object sender, EventArgs e)
        {
            // The selected index is refreshed before the event, so handlers can read SelectedLayer
            // or SelectedLayerIndex.
            this.selectedLayerIndex = FirstLegendLayer;
            OnLegendClicked();
        }
        private void Map1_Resized(object sender, EventArgs e)
        {
            // Only while visual links are on. ZoomToLayer does nothing when no layer is selected.
            if (this.visualLinks & Map1.Layers.Count > 0)
                this.ZoomToLayer();
        }
        private void Legend1_OrderChanged(object sender, EventArgs e)
        {
            OnLayersChanged();
        }
        /// <summary>
        /// A middle-button press with layers present remembers the current mode and switches to
        /// Pan. Without layers the manual pan flag is cleared.
        /// </summary>
        private void Map1_MouseDown(object sender, MouseEventArgs e)
        {
            if (Map1.Layers.Count > 0)
            {
                if (e.Button == MouseButtons.Middle)
                {
                    previousMode = Map1.FunctionMode;
                    Map1.FunctionMode = FunctionMode.Pan;
                    isManuallyModePan = true;
                }
            }
            else isManuallyModePan = false;
        }
        /// <summary>
        /// Catches layer additions and removals that bypassed the other notifiers by comparing
        /// counts. Reordering alone does not change the count; Legend1_OrderChanged covers that.
        /// </summary>
        private void Map1_Paint(object sender, PaintEventArgs e)
        {
            if (this.Map1.Layers.Count != this.layerNumber)
            {
                this.layerNumber = this.Map1.Layers.Count;
                OnLayersChanged();
            }
        }

        /// <summary>
        /// Besides layout, it links Map1.Legend to Legend1 and wires all map and legend handlers.
        /// Panel1 is fixed, so the legend keeps its width when the control is resized.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.Legend1 = new DotSpatial.Controls.Legend();
            this.EtiquetaX = new System.Windows.Forms.Label();
            this.Label1 = new System.Windows.Forms.Label();
            this.Map1 = new DotSpatial.Controls.Map();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.Legend1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.EtiquetaX);
            this.splitContainer1.Panel2.Controls.Add(this.Label1);
            this.splitContainer1.Panel2.Controls.Add(this.Map1);
            this.splitContainer1.Size = new System.Drawing.Size(800, 380);
            this.splitContainer1.SplitterDistance = 300;
            this.splitContainer1.SplitterWidth = 2;
            this.splitContainer1.TabIndex = 0;
            // 
            // Legend1
            // 
            this.Legend1.BackColor = System.Drawing.Color.White;
            this.Legend1.ControlRectangle = new System.Drawing.Rectangle(0, 0, 300, 380);
            this.Legend1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Legend1.DocumentRectangle = new System.Drawing.Rectangle(0, 0, 187, 428);
            this.Legend1.HorizontalScrollEnabled = true;
            this.Legend1.Indentation = 30;
            this.Legend1.IsInitialized = false;
            this.Legend1.Location = new System.Drawing.Point(0, 0);
            this.Legend1.MinimumSize = new System.Drawing.Size(5, 5);
            this.Legend1.Name = "Legend1";
            this.Legend1.ProgressHandler = null;
            this.Legend1.ResetOnResize = false;
            this.Legend1.SelectionFontColor = System.Drawing.Color.Black;
            this.Legend1.SelectionHighlight = System.Drawing.Color.FromArgb(((int)(((byte)(215)))), ((int)(((byte)(238)))), ((int)(((byte)(252)))));
            this.Legend1.Size = new System.Drawing.Size(300, 380);
            this.Legend1.TabIndex = 0;
            this.Legend1.Text = "Legend1";
            this.Legend1.VerticalScrollEnabled = true;
            this.Legend1.OrderChanged += new System.EventHandler(this.Legend1_OrderChanged);
            this.Legend1.Click += new System.EventHandler(this.Legend1_Click);
            this.Legend1.KeyDown += new KeyEventHandler(Map1_KeyDown);
            // 
            // EtiquetaX
            // 
            this.EtiquetaX.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.EtiquetaX.AutoSize = true;
            this.EtiquetaX.BackColor = System.Drawing.Color.Transparent;
            this.EtiquetaX.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EtiquetaX.Location = new System.Drawing.Point(86, 363);
            this.EtiquetaX.Name = "EtiquetaX";
            this.EtiquetaX.Size = new System.Drawing.Size(19, 13);
            this.EtiquetaX.TabIndex = 7;
            this.EtiquetaX.Text = "...";
            // 
            // Label1
            // 
            this.Label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.Label1.AutoSize = true;
            this.Label1.BackColor = System.Drawing.Color.Transparent;
            this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Label1.Location = new System.Drawing.Point(5, 363);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(78, 13);
            this.Label1.TabIndex = 6;
            this.Label1.Text = "Coordinates:";
            // 
            // Map1
            // 
            this.Map1.AllowDrop = true;
            this.Map1.BackColor = System.Drawing.Color.White;
            this.Map1.CollectAfterDraw = false;
            this.Map1.CollisionDetection = false;
            this.Map1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Map1.ExtendBuffer = false;
            this.Map1.FunctionMode = DotSpatial.Controls.FunctionMode.None;
            this.Map1.IsBusy = false;
            this.Map1.IsZoomedToMaxExtent = false;
            this.Map1.Legend = this.Legend1;
            this.Map1.Location = new System.Drawing.Point(0, 0);
            this.Map1.Name = "Map1";
            this.Map1.ProgressHandler = null;
            this.Map1.ProjectionModeDefine = DotSpatial.Controls.ActionMode.Prompt;
            this.Map1.ProjectionModeReproject = DotSpatial.Controls.ActionMode.Prompt;
            this.Map1.RedrawLayersWhileResizing = false;
            this.Map1.SelectionEnabled = true;
            this.Map1.Size = new System.Drawing.Size(498, 380);
            this.Map1.TabIndex = 0;
            this.Map1.ZoomOutFartherThanMaxExtent = false;
            this.Map1.Resized += new System.EventHandler(this.Map1_Resized);
            this.Map1.Click += new System.EventHandler(this.Map1_Click);
            this.Map1.Paint += new System.Windows.Forms.PaintEventHandler(this.Map1_Paint);
            this.Map1.KeyUp += new KeyEventHandler(Map1_KeyUp);
            this.Map1.MouseDown += new MouseEventHandler(Map1_MouseDown);
            this.Map1.MouseMove += new MouseEventHandler(Map1_MouseMove);
            this.Map1.MouseUp += new MouseEventHandler(Map1_MouseUp);
            this.Map1.PreviewKeyDown += new PreviewKeyDownEventHandler(Map1_PreviewKeyDown);
            
            // 
            // DotGIS
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "DotGIS";
            this.Size = new System.Drawing.Size(800, 380);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            
		}

        /// <summary>
        /// Raises ClickedEvent only when there are subscribers.
        /// </summary>
        public void OnClicked()
        {
            if (ClickedEvent != null)
                    ClickedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises LegendClickedEvent only when there are subscribers.
        /// </summary>
        public void OnLegendClicked()
        {
            if (LegendClickedEvent != null)
                LegendClickedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises LayerChangedEvent only when there are subscribers.
        /// </summary>
        public void OnLayersChanged()
        {
            if (LayerChangedEvent != null)
                LayerChangedEvent(this, EventArgs.Empty);
        }

		/// <summary>
		/// Disposes the components container when present, then lets the base class dispose its
		/// child controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
        
    }
}
