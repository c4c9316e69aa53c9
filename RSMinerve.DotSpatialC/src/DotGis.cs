/*
 * Wraps a DotSpatial map and legend in a Windows Forms control that loads vector and image layers,
 * exposes the attribute table of one chosen layer, links features to model GUIDs and colors them
 * by model results. Most layer operations first call FirstLegendLayer, which scans the legend for
 * a selected layer or legend item and stores its position in selectedLayerIndex; SelectedLayer
 * then reads Map1.Layers at that position. HydroModelDataLoad writes results into a double column
 * and sets IntervalNumberColor, which HydroModelVisualization then reads to build the color
 * scheme, so the two run in that order. The mode properties share five flags that NoModes clears
 * together, and the mouse and key handlers keep a middle-button pan and a Control-key state that
 * feed ClickedEvent. Layer-count changes are reported through LayerChangedEvent and, from the
 * paint handler, LayerDeletedEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
    /// the DotGis User Control
    /// </summary>
    public partial class DotGis : UserControl
    {
        #region Variables

        // Store the currently selected layer

        private int selectedLayerIndex = -1;
        // Temporary mode booleans

        private bool selectionMode;
        /// <summary>
        /// Each mode property setter calls NoModes first, so at most one of these five flags is
        /// true at a time.
        /// </summary>
        private bool panMode;
        private bool zoomInMode;
        private bool zoomOutMode;
        private bool infoMode;
        /// <summary>
        /// When true, releasing Control raises ClickedEvent and resizing the map zooms to the layer
        /// selected in the legend.
        /// </summary>
        private bool visualLinks;
        /// <summary>
        /// Set to true by FirstLegendLayer when the chosen layer's file is read-only; CreateColumn
        /// then skips AcceptChanges.
        /// </summary>
        private bool isReadOnly;
        /// <summary>
        /// Layer count recorded by ReadOnlyValidation and by the paint handler; Map1_Paint compares
        /// it with the current count to decide whether to raise LayerDeletedEvent.
        /// </summary>
        private int layerNumber;

        // Custom rsminerve column names

        private readonly string rsFid = "RSFID";
        /// <summary>
        /// Column that must already exist in a layer's attribute table for HydroModelDataLoad to
        /// match rows to model GUIDs; AddGuid and ClearGuid write into it.
        /// </summary>
        private readonly string rsModelGuid = "ModelGUID";

        /// <summary>
        /// Keyed by dataset filename, holds a clone of a layer's symbology taken at the first
        /// HydroModelDataLoad on that layer, so ClearScheme can put it back; later loads keep the
        /// first saved clone.
        /// </summary>
        private readonly Dictionary<string, IFeatureScheme> simbologyDict;

        // Image layers whose context menu has already lost its second item
        private readonly HashSet<IMapLayer> rasterMenuTrimmed = new HashSet<IMapLayer>();

        // Variables for mouse info

        private Coordinate previousLocation;
        /// <summary>
        /// Function mode that was active before a middle-button press switched the map to Pan;
        /// Map1_Click restores it.
        /// </summary>
        private FunctionMode previousMode;
        /// <summary>
        /// True from a middle-button press on a non-empty map until the next click; while set,
        /// Map1_MouseMove shifts the view along with the mouse.
        /// </summary>
        private bool isManuallyModePan;

        #endregion Variables

        #region Auto Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public DotGis()
        {
            // The static default data manager is replaced before the controls are built, so it
            // carries the filter string assembled by CustomDataManager from then on.
            DataManager.DefaultDataManager = CustomDataManager();

            InitializeComponent();

            // The same handler is also wired to the legend's KeyDown in InitializeComponent, so
            // Delete is swallowed in both controls.
            Map1.KeyDown += Map1_KeyDown;
            // Removes every context menu entry from the first root node of the legend.
            Map1.Legend.RootNodes[0].ContextMenuItems.Clear();

            simbologyDict = new Dictionary<string, IFeatureScheme>();

            //Viewing Label Coordinates.

            EtiquetaX.Parent = Map1;
            // With both labels made children of the map, they draw on top of it and their anchored
            // positions are measured inside the map; EtiquetaX then shows the cursor coordinates
            // written by Map1_MouseMove.
            Label1.Parent = Map1;
        }

        #endregion Auto Methods

        #region DotGis object manipulation methods

        /// <summary>
        /// this function open layers without remove it older layersReads the data from a file.
        /// </summary>
        /// <param name="layerPath">The fullpath to the layer file or any other container types</param>
        public void OpenLayer(string layerPath)
        {
            // Only null or empty paths are rejected here; any other path is handed to the map as
            // is.
            if (string.IsNullOrEmpty(layerPath))
            {
                throw new System.ArgumentException("Argument is null or empty", nameof(layerPath));
            }

            Map1.AddLayer(layerPath);

            // Runs over all layers loaded so far, not only the new one, so a read-only warning is
            // shown again for earlier layers on every open.
            ReadOnlyValidation();
        }

        /// <summary>
        /// this function open layers without remove it older layersReads the data from a file.
        /// </summary>
        public void OpenLayers()
        {
            Map1.AddLayers();

            // Checks every layer, new and old, for read-only files, records the count and raises
            // LayerChangedEvent.
            ReadOnlyValidation();
        }

        /// <summary>
        /// this function delete all layers and open the layer paths in the strings array
        /// </summary>
        /// <param name="layerPaths">The fullpath array of the layer files</param>
        public void OpenLayers(string[] layerPaths)
        {
            // Existing layers are removed first; with a null array the map is left empty. Each
            // path goes through OpenLayer, so an empty entry throws partway and ReadOnlyValidation
            // runs once per path: with three paths where the first is read-only, its warning
            // appears three times.
            Map1.Layers.Clear();

            if (layerPaths != null)
                foreach (var s in layerPaths)
                    OpenLayer(s);
        }

        /// <summary>
        /// This method search any layer that is a ReadOnly file. If it find a readOnly
        /// file in the map, a warning message is displayed.
        /// </summary>

        private void ReadOnlyValidation()
        {
            // For every layer a FileInfo is built from the dataset filename: image layers are read
            // as InRamImageData, all other layers as feature sets.
            foreach (var ly in Map1.Layers)
            {
                FileInfo fInfo;
                if (ly is MapImageLayer)
                {
                    InRamImageData data = ((MapImageLayer)ly).DataSet as InRamImageData;
                    fInfo = new System.IO.FileInfo(data.Filename);
                    // Image layers lose the second item of their context menu. This runs for every
                    // image layer each time layers are opened, so each layer loses it only once.
                    if (rasterMenuTrimmed.Add(ly) && ly.ContextMenuItems.Count > 1)
                        ly.ContextMenuItems.RemoveAt(1);
                }
                else
                {
                    IFeatureSet featureSet = ly.DataSet as IFeatureSet;
                    fInfo = new FileInfo(featureSet.Filename);
                }

                // The warning is shown for every read-only layer each time this runs, and loading
                // continues either way.
                if (fInfo.IsReadOnly)
                {
                    MessageBox.Show("The layer " + ly.LegendText + " is a ReadOnly file. The changes made in this layer cannot be saved.", "RS GIS");
                }
            }
            // Recording the count here keeps Map1_Paint from treating layers added through the
            // open methods as a change.
            layerNumber = Map1.Layers.Count;
            OnLayersChanged();
        }

        /// <summary>
        /// Get the current selected layer
        /// </summary>
        public IMapLayer SelectedLayer
        {
            get
            {
                // -1 means no layer chosen; any other value is used directly as an index into
                // Map1.Layers and must be within its count.
                if (selectedLayerIndex < 0)
                    return null;

                return Map1.Layers[selectedLayerIndex];
            }
        }

        /// <summary>
        /// Get the total number of layers
        /// </summary>
        public int LayerNumber
        {
            get
            {
                return Map1.Layers.Count;
            }
        }

        /// <summary>
        /// Map image, to be used in the database
        /// </summary>
        public Bitmap MapImage { get; private set; }

        /// <summary>
        /// Legend image, to be used in the database
        /// </summary>
        public Bitmap LegendImage { get; private set; }

        /// <summary>
        /// return string Array with the all files in the Layer list
        /// </summary>
        /// <returns>
        /// return string Array with the all files in the Layer list
        /// </returns>
        public string[] GetLayerPaths()
        {
            // The array lines up with Map1.Layers: entry i is the file of layer i, taken from
            // InRamImageData for image layers and from the feature set otherwise.
            int lNumer = Map1.Layers.Count;
            string[] fullpath = new string[lNumer];

            for (int i = 0; i <= lNumer - 1; i++)
            {
                if (Map1.Layers[i] is MapImageLayer)
                {
                    InRamImageData data = ((MapImageLayer)Map1.Layers[i]).DataSet as InRamImageData;
                    fullpath[i] = data.Filename;
                }
                else
                {
                    IFeatureSet featureSet = Map1.Layers[i].DataSet as IFeatureSet;
                    fullpath[i] = featureSet.Filename;
                }
            }

            return fullpath;
        }

        /// <summary>
        /// get or sel select mode
        /// </summary>
        public bool SelectMode
        {
            get
            {
                return selectionMode;
            }
            set
            {
                // NoModes clears all five flags first, so setting this to false also clears
                // whichever mode was active and puts the map into FunctionMode.None; PanMode =
                // true followed by SelectMode = false leaves no flag set.
                NoModes();

                if (!value)
                {
                    Map1.FunctionMode = FunctionMode.None;
                }
                else
                {
                    selectionMode = true;
                    Map1.FunctionMode = FunctionMode.Select;
                }
            }
        }

        /// <summary>
        /// Get or set the Pan Mode
        /// </summary>
        public bool PanMode
        {
            get
            {
                return panMode;
            }
            set
            {
                // Same pattern as SelectMode: setting false resets the map to None even when a
                // different mode was the active one.
                NoModes();

                if (!value)
                {
                    Map1.FunctionMode = FunctionMode.None;
                }
                else if (value)
                {
                    panMode = true;
                    Map1.FunctionMode = FunctionMode.Pan;
                }
            }
        }

        /// <summary>
        /// Get or set to the Zoom In Mode
        /// </summary>
        public bool ZoomInMode
        {
            get
            {
                return zoomInMode;
            }
            set
            {
                // Same pattern as SelectMode; only the ZoomIn flag and map mode are set on true.
                NoModes();

                if (!value)
                {
                    Map1.FunctionMode = FunctionMode.None;
                }
                else if (value)
                {
                    zoomInMode = true;
                    Map1.FunctionMode = FunctionMode.ZoomIn;
                }
            }
        }

        /// <summary>
        /// Get or set the Zoom Out Mode
        /// </summary>
        public bool ZoomOutMode
        {
            get
            {
                return zoomOutMode;
            }
            set
            {
                // Same pattern as SelectMode; only the ZoomOut flag and map mode are set on true.
                NoModes();

                if (!value)
                {
                    Map1.FunctionMode = FunctionMode.None;
                }
                else if (value)
                {
                    zoomOutMode = true;
                    Map1.FunctionMode = FunctionMode.ZoomOut;
                }
            }
        }

        /// <summary>
        /// Get or set the Info Mode
        /// </summary>
        public bool InfoMode
        {
            get
            {
                return infoMode;
            }
            set
            {
                // Same pattern as SelectMode; only the Info flag and map mode are set on true.
                NoModes();

                if (!value)
                {
                    Map1.FunctionMode = FunctionMode.None;
                }
                else if (value)
                {
                    infoMode = true;
                    Map1.FunctionMode = FunctionMode.Info;
                }
            }
        }

        /// <summary>
        /// this point center the extend to the max extens of all layers loaded
        /// </summary>
        public void ZoomToExtent()
        {
            Map1.ZoomToMaxExtent();
        }

        /// <summary>
        /// this point center the extend to the layer selected.
        /// </summary>
        public void ZoomToLayer()
        {
            // Re-reads the legend selection instead of using the stored index; when nothing is
            // selected in the legend the view stays as it is.
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex > -1)
            {
                // The view is set to the dataset's full extent, not to the extent of selected
                // features.
                Map1.ViewExtents = SelectedLayer.DataSet.Extent;
            }
        }

        /// <summary>
        /// return the first layer selected in the list
        /// </summary>
        public int FirstLegendLayer
        {
            get
            {
                // Reading this property has side effects: it resets selectedLayerIndex to -1 and
                // may set isReadOnly. Layers are scanned from index 0, and the first layer that is
                // itself selected, or has a selected legend item one or two levels down, is
                // returned.
                selectedLayerIndex = -1;

                //Verifying if layer name is select in Legend
                for (int layerIndex = 0; layerIndex <= Map1.Layers.Count - 1; layerIndex++)
                {
                    // A layer selected by its name is found before any of its legend items are
                    // looked at.
                    if (Map1.Layers[layerIndex].IsSelected)
                    {
                        // get all layers selected
                        selectedLayerIndex = layerIndex;

                        // If reading the file information throws, isReadOnly is set to false and
                        // the layer is still returned.
                        try
                        {
                            //Validate if we are able to change the ReadOnly layer
                            FileInfo fInfo;
                            if (this.Map1.Layers[layerIndex] is MapImageLayer)
                            {
                                InRamImageData data =
                                    ((MapImageLayer)this.Map1.Layers[layerIndex]).DataSet as InRamImageData;
                                fInfo = new System.IO.FileInfo(data.Filename);
                            }
                            else
                            {
                                IFeatureSet featureSet = this.Map1.Layers[layerIndex].DataSet as IFeatureSet;
                                fInfo = new FileInfo(featureSet.Filename);
                            }

                            // isReadOnly only becomes true here; a writable file leaves its
                            // earlier value in place.
                            if (fInfo.IsReadOnly)
                            {
                                isReadOnly = true;
                            }
                        }
                        catch
                        {
                            isReadOnly = false;
                        }

                        return selectedLayerIndex;
                    }

                    //verifying if item name is selected in Legend
                    try
                    {
                        // Any exception while scanning this layer's legend items is swallowed by
                        // the empty catch below, and the scan moves on to the next layer.
                        foreach (ILegendItem itemItem in Map1.Layers[layerIndex].LegendItems)
                        {
                            if (itemItem.IsSelected)
                            {
                                //get all layers selected
                                selectedLayerIndex = layerIndex;

                                //Validate if we are able to change the ReadOnly layer
                                FileInfo fInfo;
                                if (this.Map1.Layers[layerIndex] is MapImageLayer)
                                {
                                    InRamImageData data =
                                        ((MapImageLayer)this.Map1.Layers[layerIndex]).DataSet as InRamImageData;
                                    fInfo = new System.IO.FileInfo(data.Filename);
                                }
                                else
                                {
                                    IFeatureSet featureSet = this.Map1.Layers[layerIndex].DataSet as IFeatureSet;
                                    fInfo = new FileInfo(featureSet.Filename);
                                }
                                if (fInfo.IsReadOnly)
                                {
                                    isReadOnly = true;
                                }

                                return selectedLayerIndex;
                            }

                            // Items without children are skipped; levels below the second are not
                            // searched.
                            if (itemItem.LegendItems == null)
                                continue;

                            foreach (ILegendItem itemItem2 in itemItem.LegendItems)
                            {
                                if (itemItem2.IsSelected)
                                {
                                    //get all layers selected
                                    selectedLayerIndex = layerIndex;

                                    //Validate if we are able to change the ReadOnly layer
                                    FileInfo fInfo;
                                    if (this.Map1.Layers[layerIndex] is MapImageLayer)
                                    {
                                        InRamImageData data =
                                            ((MapImageLayer)this.Map1.Layers[layerIndex]).DataSet as InRamImageData;
                                        fInfo = new System.IO.FileInfo(data.Filename);
                                    }
                                    else
                                    {
                                        IFeatureSet featureSet = this.Map1.Layers[layerIndex].DataSet as IFeatureSet;
                                        fInfo = new FileInfo(featureSet.Filename);
                                    }
                                    if (fInfo.IsReadOnly)
                                    {
                                        isReadOnly = true;
                                    }

                                    return selectedLayerIndex;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // -1 when no layer and no item at the first two legend levels is selected.
                return selectedLayerIndex;
            }
        }

        /// <summary>
        /// return a list of all layer names
        /// </summary>
        public List<string> NameOfLayerList
        {
            get
            {
                // Names come from the legend text, in Map1.Layers order.
                return (from x in Map1.Layers select x.LegendText).ToList();
            }
        }

        /// <summary>
        /// get the selected layer index
        /// </summary>
        public int SelectedLayerIndex
        {
            get
            {
                return selectedLayerIndex;
            }
            set
            {
                // The value is stored before any check, so an out-of-range value is kept even
                // though no layer gets marked.
                selectedLayerIndex = value;

                // Both the legend item selection and every layer's IsSelected flag are cleared, so
                // afterwards at most one layer is selected.
                Legend1.ClearSelection();

                for (int layerIndex = 0; layerIndex <= Map1.Layers.Count - 1; layerIndex++)
                {
                    Map1.Layers[layerIndex].IsSelected = false;
                }

                if (selectedLayerIndex == -1)
                    return;

                // With 3 layers, a value of 3 clears the selection and marks nothing.
                if (Map1.Layers.Count > value)
                {
                    SelectedLayer.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Getter: Return the Selected Layer Atributes Table.
        /// The new column RSFID is included in the return datatable.
        /// This column has RS FeatureID number, starting in 0, to validation when the layer id edited.
        ///
        /// Setter: You can edit any value in the datatable and save this in the shapefile
        /// Include a new "selection column" named "RSFID" is not editable.
        /// </summary>
        public DataTable SelectedLayerTable
        {
            get
            {
                DataTable myDataTable = null;
                
                // With no layer chosen, the setter selects layer 0 in the legend, which also
                // clears any other selection.
                if (selectedLayerIndex == -1)
                {
                    SelectedLayerIndex = 0;
                }
                
                // Image layers yield null instead of a table.
                if (!(SelectedLayer is MapImageLayer))
                {
                    IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;
                    // A copy is returned, so edits to it reach the layer only when assigned back
                    // through the setter.
                    myDataTable = featureLayer.DataSet.DataTable.Copy();

                    // add fid column, but this is not editable
                    myDataTable.Columns.Add(rsFid);
                    // RSFID holds each row's 0-based position in the layer table: rows 0, 1, 2 get
                    // 0, 1, 2.
                    for (int i = 0; i < myDataTable.Rows.Count; i++)
                    {
                        myDataTable.Rows[i][rsFid] = i;
                    }
                }

                return myDataTable;
            }
            set
            {
                // Nothing happens while no layer is chosen or when the chosen layer is an image
                // layer; otherwise the layer's table is replaced as a whole, with whatever columns
                // the value carries.
                if (selectedLayerIndex >= 0)
                {
                    if (!(SelectedLayer is MapImageLayer))
                    {
                        IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;
                        featureLayer.DataSet.DataTable = value;
                    }
                }
            }
        }

        /// <summary>
        /// return items from layers selected
        /// </summary>
        public DataTable SelectedLayerItemsList
        {
            get
            {
                // Refreshes the chosen layer from the legend; null is returned when none is
                // selected or it is an image layer.
                selectedLayerIndex = FirstLegendLayer;

                // The non-short-circuit | evaluates SelectedLayer even at index -1, where it
                // returns null and the type test is false.
                if (selectedLayerIndex < 0 | SelectedLayer is MapImageLayer)
                    return null;

                DataTable customDatatable = null;
                IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;

                if (featureLayer != null)
                {
                    var featureLayerSelection = featureLayer.Selection;
                    // With no selected features the result is null, not an empty table.
                    if (featureLayerSelection.Count > 0)
                    {
                        // Copying and then clearing keeps the column layout of the layer table
                        // without its rows.
                        customDatatable = featureLayer.DataSet.DataTable.Copy();
                        customDatatable.Clear();
                        var selectedFeatures = featureLayerSelection.ToFeatureList();

                        List<int> selectedIndex = new List<int>();
                        foreach (var item in selectedFeatures)
                        {
                            // When ShapeIndex is set, its RecordNumber is taken as 1-based and
                            // reduced by 1 to get the table row; otherwise RecordNumber is used as
                            // is. Record numbers 3 and 7 give rows 2 and 6.
                            if (item.ShapeIndex != null)
                                selectedIndex.Add(item.ShapeIndex.RecordNumber - 1);
                            else
                                selectedIndex.Add(item.RecordNumber);
                        }

                        for (int j = 0; j <= selectedIndex.Count - 1; j++)
                        {
                            customDatatable.Rows.Add();

                            for (int i = 0; i <= customDatatable.Columns.Count - 1; i++)
                            {
                                // Each selected row is copied field by field from the layer table
                                // into a new last row, in selection order.
                                customDatatable.Rows[customDatatable.Rows.Count - 1][i] = featureLayer.DataSet.DataTable.Rows[selectedIndex[j]][i];
                            }
                        }

                        // RSFID is added after the copy so the field loop above does not touch it;
                        // it holds the original row index, 2 and 6 in the example above.
                        customDatatable.Columns.Add(rsFid);
                        for (int i = 0; i <= customDatatable.Rows.Count - 1; i++)
                        {
                            customDatatable.Rows[i][rsFid] = selectedIndex[i];
                        }
                    }
                }
                else
                {
                    MessageBox.Show("No layer selected.", "RS GIS");
                    return null;
                }

                return customDatatable;
            }
        }

        /// <summary>
        /// return the name of fields from layer selected.
        /// </summary>
        public List<string> LayerFieldsList(int numLayer)
        {
            List<string> columsNames = new List<string>();

            // numLayer indexes Map1.Layers directly, not the chosen layer; image layers give an
            // empty list.
            if (!(Map1.Layers[numLayer] is MapImageLayer))
            {
                IFeatureSet ifSet = (IFeatureSet) Map1.Layers[numLayer].DataSet;

                foreach (DataColumn column in ifSet.DataTable.Columns)
                {
                    columsNames.Add(column.ColumnName);
                }
            }

            return columsNames;
        }

        /// <summary>
        /// return the coordinate X, Y and Z from the center of an item in a layer.
        /// This function should be used to show Graph in RS2D Observations
        /// </summary>
        public double[] ItemCoordinates(int index)
        {
            double[] coordinates = new double[3];

            // The result is X, Y, Z in that order and stays all zeros for image layers or when the
            // chosen layer is not a feature layer.
            if (SelectedLayer is MapImageLayer)
            {
                return coordinates;
            }

            IFeatureLayer featureLayer;
            if ((featureLayer = SelectedLayer as IFeatureLayer) != null)
            {
                // For points the first coordinate of the feature at position index is used; other
                // geometries use the coordinate of their centroid.
                if (featureLayer is MapPointLayer)
                {
                    var geom = (FeatureList)featureLayer.DataSet.Features;
                    coordinates[0] = geom[index].Coordinates[0].X;
                    coordinates[1] = geom[index].Coordinates[0].Y;
                    coordinates[2] = geom[index].Coordinates[0].Z;
                }
                else
                {
                    var feature = featureLayer.DataSet.Features[index].Centroid();
                    coordinates[0] = feature.BasicGeometry.Coordinates[0].X;
                    coordinates[1] = feature.BasicGeometry.Coordinates[0].Y;
                    coordinates[2] = feature.BasicGeometry.Coordinates[0].Z;
                }
            }

            return coordinates;
        }

        /// <summary>
        /// return the surface value from a polygon selected.
        /// </summary>
        public double ItemSurface(int index)
        {
            double surface = 0;

            if (SelectedLayer is MapImageLayer)
            {
                return surface;
            }

            FeatureList fl;
            MapPolygonLayer mlayer;

            // Only polygon map layers give an area; any other layer returns 0.
            if ((mlayer = SelectedLayer as MapPolygonLayer) != null)
            {
                fl = (FeatureList)mlayer.DataSet.Features;
            }
            else
            {
                return surface;
            }

            // The geometry is first cast to a single polygon; if that cast throws, it is read as a
            // multipolygon and its area is used.
            try
            {
                IPolygon polygon = ((IPolygon)fl[index].BasicGeometry);
                surface = polygon.Area;
            }
            catch
            {
                IMultiPolygon polygon = ((IMultiPolygon)fl[index].BasicGeometry);
                surface = polygon.Area;
            }

            return surface;
        }

        /// <summary>
        /// return the length value from a line selected.
        /// </summary>
        public double RiverLength(int index)
        {
            double lenghtValue = 0;

            if (SelectedLayer is MapImageLayer)
            {
                return lenghtValue;
            }

            FeatureList fl;
            MapLineLayer mlayer;

            // Only line map layers give a length; a geometry that is not a single line string is
            // read in the catch below as a multi-line string and its length is used.
            if ((mlayer = SelectedLayer as MapLineLayer) != null)
            {
                fl = (FeatureList)mlayer.DataSet.Features;
            }
            else
            {
                return lenghtValue;
            }

            try
            {
                ILineString polygon = ((ILineString)fl[index].BasicGeometry);
                lenghtValue = polygon.Length;
            }
            catch
            {
                IMultiLineString polygon = ((IMultiLineString)fl[index].BasicGeometry);
                lenghtValue = polygon.Length;
            }

            return lenghtValue;
        }

        /// <summary>
        /// copy a values list string[] to a field int the layer selected.
        /// The string list must be in the same Row number order that the database row 
        /// order in the selected layer attribute table.
        /// </summary>
        public string CopyValuesInField(string field, string[] values)
        {
            if (values == null)
            {
                throw new System.ArgumentNullException(nameof(values));
            }

            if (SelectedLayer is MapImageLayer)
            {
                return "Selected layer is Raster type. Operation aborted.";
            }

            IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;

            if (featureLayer == null)
            {
                return "Error in selected layer.";
            }
            else
            {
                // The value count must match the row count exactly; values[k] goes to row k.
                if (featureLayer.DataSet.DataTable.Rows.Count != values.Length)
                {
                    return "The values to copy and the row number is not the same.";
                }

                try
                {
                    int counter = 0;
                    foreach (DataRow row in featureLayer.DataSet.DataTable.Rows)
                    {
                        row[field] = Convert.ToDouble(values[counter]);
                        counter++;
                    }
                }
                catch
                {
                    return "The info copied in clipboard cannot be added in this Field.";
                }
                return "Copy process finished.";
            }
        }

        /// <summary>
        /// return the number of intervals used in the fill color method
        /// </summary>
        public int IntervalNumberColor { get; set; }

        /// <summary>
        /// Create a new column and return the attribute table
        /// </summary>
        /// <param name="numColumn">
        /// if numColumn is -1, the new column is empty.
        /// if it has some column number, this column is copied in the new one.
        /// </param>
        public DataTable CreateColumn(string newname, int numColumn = -1)
        {
            // Works on SelectedLayer as stored; the legend selection is not re-read.
            IFeatureLayer featureLayer = SelectedLayer as IFeatureLayer;

            // layer is null or the the layer is a not vector layer (MapImageLayer).
            if (featureLayer == null || featureLayer is MapImageLayer)
                return null;

            if (numColumn == -1)
            {
                // Columns.Add with only a name creates a string column, and it throws when a
                // column of that name already exists.
                featureLayer.DataSet.DataTable.Columns.Add(newname);
            }
            else
            {
                // When copying, an existing column of that name is reused and overwritten.
                if (!featureLayer.DataSet.DataTable.Columns.Contains(newname))
                    featureLayer.DataSet.DataTable.Columns.Add(newname, Type.GetType("System.String"));

                // Each row gets the text of column numColumn; if that throws, for example when
                // numColumn is past the last column, every row gets the text of column 0 instead.
                try
                {
                    foreach (DataRow row in featureLayer.DataSet.DataTable.Rows)
                    {
                        row[newname] = row[numColumn].ToString();
                    }
                }
                catch
                {
                    foreach (DataRow row in featureLayer.DataSet.DataTable.Rows)
                    {
                        row[newname] = row[0].ToString();
                    }
                }
            }

            // Pending changes are committed unless FirstLegendLayer last found a read-only file.
            if (!isReadOnly)
            {
                featureLayer.DataSet.DataTable.AcceptChanges();
            }

            // As in the SelectedLayerTable getter, a copy with 0-based RSFID positions is
            // returned.
            DataTable myDataTable = featureLayer.DataSet.DataTable.Copy();
            // add fid column, but this is not editable
            myDataTable.Columns.Add(rsFid);
            for (int i = 0; i <= myDataTable.Rows.Count - 1; i++)
            {
                myDataTable.Rows[i][rsFid] = i;
            }

            return myDataTable;
        }

        /// <summary>
        /// Create a link between a row (feature) of layer selected with an Guid
        /// </summary>
        public DataTable AddGuid(Guid myGuid, int numRow)
        {
            if (SelectedLayer is MapImageLayer)
            {
                return null;
            }

            IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;

            if (featureLayer == null)
            {
                return null;
            }

            // numRow is a 0-based row of the layer table, as in RSFID, and the ModelGUID column
            // must already exist.
            featureLayer.DataSet.DataTable.Rows[numRow][rsModelGuid] = myGuid;

            DataTable myDataTable = featureLayer.DataSet.DataTable.Copy();
            // add fid column, but this is not editable
            myDataTable.Columns.Add(rsFid);
            for (int i = 0; i <= myDataTable.Rows.Count - 1; i++)
            {
                myDataTable.Rows[i][rsFid] = i;
            }

            return myDataTable;
        }

        /// <summary>
        /// Clear the link between a row of the selected layer with a internal GUID
        /// </summary>
        public DataTable ClearGuid(int numRow)
        {
            if (SelectedLayer is MapImageLayer)
            {
                return null;
            }

            IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;

            if (featureLayer == null)
            {
                return null;
            }

            // The link is cleared by writing an empty string into the row.
            featureLayer.DataSet.DataTable.Rows[numRow][rsModelGuid] = "";

            DataTable myDataTable = featureLayer.DataSet.DataTable.Copy();
            // add fid column, but this is not editable
            myDataTable.Columns.Add(rsFid);
            for (int i = 0; i <= myDataTable.Rows.Count - 1; i++)
            {
                myDataTable.Rows[i][rsFid] = i;
            }

            return myDataTable;
        }

        /// <summary>
        /// Set or Get the VisualLinks Variable
        /// </summary>
        public bool VisualLinks
        {
            get { return visualLinks; }
            set
            {
                visualLinks = value;
                try
                {
                    // Focusing the map lets it receive the Control key events that VisualLinks
                    // reacts to; any focus error is ignored.
                    Map1.Focus();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Controls if the Control key is pressed
        /// </summary>
        public bool IsControlDown { get; private set; }

        /// <summary>
        /// Save all shapes file .shp or .shx
        /// </summary>
        public void SaveShps()
        {
            //Verify every layer in the legend

            int lNumer = Map1.Layers.Count;

            //Verify all layers in the Map
            //Save every layer that is not a MapImageLayer.
            for (int i = 0; i <= lNumer - 1; i++)
            {
                // Image layers are skipped, and feature sets whose file is read-only are left
                // unsaved without a message.
                if (Map1.Layers[i] is MapImageLayer)
                {
                    continue;
                }

                IFeatureSet featureSet = Map1.Layers[i].DataSet as IFeatureSet;
                FileInfo fInfo = new FileInfo(featureSet.Filename);

                if (!fInfo.IsReadOnly)
                {
                    featureSet.Save();
                }
            }

            return;
        }

        /// <summary>
        /// return the map project serialized
        /// </summary>
        public string SaveConfiguration()
        {
            string serializedProject = "";
            // With no layers an empty string is returned.
            if (Map1.Layers.Count > 0)
            {
                XmlSerializer binSerializer = new XmlSerializer();
                serializedProject = binSerializer.Serialize(Map1);
                // The serialized text is split on line feeds and rejoined from the second element,
                // dropping its first line: three lines a, b, c become b and c, and a single-line
                // result becomes empty.
                string[] aux = serializedProject.Split('\n');
                serializedProject = string.Join("\n", aux, 1, aux.Length - 1);
            }

            return serializedProject;
        }

        /// <summary>
        /// send the map project string configuration to be displayed and created
        /// </summary>
        public void LoadConfiguration(string config)
        {
            XmlDeserializer s = new XmlDeserializer();
            try
            {
                // LayerChangedEvent is raised only after a successful load.
                s.Deserialize(Map1, config);
                OnLayersChanged();
            }
            catch
            {
                // On failure, layers whose dataset is null are removed, walking from the last
                // index down so removals do not shift layers still to be checked; each removal
                // raises LayerChangedEvent through RemoveLayer.
                for (int row = Map1.Layers.Count - 1; row >= 0; row += -1)
                    if (Map1.Layers[row].DataSet is null)
                        RemoveLayer(row);
            }
        }

        #endregion DotGis object manipulation methods
     
        #region Private methods

        /// <summary>
        /// Builds a read filter from every data provider's own filter, so file dialogs list all
        /// formats together and also grouped as vectors, rasters and images.
        /// </summary>
        private static DataManager CustomDataManager()
        {
            var dm = new DataManager();

            var vectorFilters = new List<string>();
            var rasterFilters = new List<string>();
            var imageFilters = new List<string>();
            // Starts from the extensions of the preferred providers, so those are listed first and
            // are never put into any group below.
            var allFilters = dm.PreferredProviders.Select(item => item.Key).ToList();

            foreach (IDataProvider dp in dm.DataProviders)
            {
                // A dialog filter alternates descriptions and patterns, so odd positions hold
                // patterns: in "Shapefile|*.shp;*.shx", position 1 is "*.shp;*.shx".
                var filters = dp.DialogReadFilter.Split('|');

                for (int i = 1; i < filters.Length; i += 2)
                {
                    var exts = filters[i].Split(';');
                    foreach (string ext in exts)
                    {
                        // Each extension is taken once, for the first provider that offers it; the
                        // check trims it, but the stored text keeps its spacing.
                        if (!allFilters.Contains(ext.Trim()))
                        {
                            allFilters.Add(ext);

                            if (dp is IRasterProvider)
                                rasterFilters.Add(ext);

                            // The .shx and .dbf side files are kept out of the vector group here
                            // and out of the all-formats list below.
                            if (dp is IVectorProvider && ext != "*.shx" && ext != "*.dbf")
                                vectorFilters.Add(ext);

                            if (dp is IImageDataProvider)
                                imageFilters.Add(ext);
                        }
                    }

                }
            }

            allFilters.Remove("*.dbf");
            allFilters.Remove("*.shx");

            var fs = new StringBuilder("All Supported Formats|" + string.Join(";", allFilters.ToArray()));
            if (vectorFilters.Count > 0)
                fs.Append("|Vectors|" + string.Join(";", vectorFilters.ToArray()));
            if (rasterFilters.Count > 0)
                fs.Append("|Rasters|" + string.Join(";", rasterFilters.ToArray()));
            if (imageFilters.Count > 0)
                fs.Append("|Images|" + string.Join(";", imageFilters.ToArray()));
            // The result reads "All Supported Formats|...|Vectors|...|Rasters|...|Images|...|All
            // Files (*.*) |*.*", with empty groups left out.
            fs.Append("|All Files (*.*) |*.*");

            dm.DialogReadFilter = fs.ToString();

            return dm;
        }

        /// <summary>
        /// Clears only the flags; each caller sets Map1.FunctionMode itself.
        /// </summary>
        private void NoModes()
        {
            infoMode = false;
            zoomOutMode = false;
            zoomInMode = false;
            panMode = false;
            selectionMode = false;
        }

        /// <summary>
        /// this function is used to open layers with internal CustomDataMAnager
        /// </summary>
        private void OpenFiles(string file)
        {
            // The switch compares the extension with exact case, so only lowercase .shp and .bgd
            // are added; every other extension, including .asc and .xyz, shows the same message.
            string sExtension = Path.GetExtension(file);
            switch (sExtension)
            {
                case ".shp":
                    Map1.AddLayer(file);
                    break;
                case ".asc":
                    MessageBox.Show(sExtension + " is not a compatible format.");
                    break;
                case ".xyz":
                    MessageBox.Show(sExtension + " is not a compatible format.");
                    break;

                case ".bgd":
                    Map1.AddLayer(file);
                    break;
                default:
                    MessageBox.Show(sExtension + " is not a compatible format.");
                    break;
            }
        }

        #endregion Private methods

        #region public methods

        /// <summary>
        /// return the shapefile with info about selection
        /// </summary> 
        public void SelectAllFeatures()
        {
            // Like the other selection methods below, the chosen layer is re-read from the legend
            // and image layers are skipped.
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0 | SelectedLayer is MapImageLayer)
            {
                return;
            }

            IFeatureLayer featureLayer;
            if ((featureLayer = SelectedLayer as IFeatureLayer) != null)
            {
                featureLayer.SelectAll();
                // ClickedEvent is raised so listeners can read the new selection.
                OnClicked();
            }
        }

        /// <summary>
        /// return the list of item selected
        /// </summary>  
        public int[] GetSelectedIndexes()
        {
            // Uses the stored layer without re-reading the legend and returns an empty array when
            // it is not a feature layer.
            IFeatureLayer featureLayer = SelectedLayer as IFeatureLayer;

            if (featureLayer == null)
            {
                return new int[] { };
            }

            int[] featurearray = new int[featureLayer.Selection.Count];
            var featureList = featureLayer.Selection.ToFeatureList();
            for (int j = 0; j < featureList.Count; j++)
            {
                // Row indexes are derived as in SelectedLayerItemsList, so they match the RSFID
                // values given there.
                featurearray[j] =
                    featureList[j].ShapeIndex != null ? featureList[j].ShapeIndex.RecordNumber - 1 : featureList[j].RecordNumber;
            }

            return featurearray;
        }

        /// <summary>
        /// select the index of item in the layers features
        /// </summary>
        /// <param name="indexes">
        /// A array containing the index of the features of the shapes in the selected layer
        /// </param>        
        public void SelectFeatures(int[] indexes)
        {
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0 | SelectedLayer is MapImageLayer)
            {
                return;
            }

            IFeatureLayer featureLayer;
            if ((featureLayer = SelectedLayer as IFeatureLayer) != null)
            {
                try
                {
                    // The existing selection is cleared first, ignoring errors, so the layer ends
                    // with only the given features selected.
                    featureLayer.Selection.Clear();
                }
                catch (Exception) { }

                featureLayer.Select(indexes);

                OnClicked();
            }
        }

        /// <summary>
        /// zoom to a selection area of featured selected
        /// </summary>
        public void ZoomToSelectFeatures()
        {
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0 | SelectedLayer is MapImageLayer)
            {
                return;
            }

            IFeatureLayer featureLayer;
            if ((featureLayer = SelectedLayer as IFeatureLayer) != null)
            {
                featureLayer.ZoomToSelectedFeatures();
                OnClicked();
            }
        }

        /// <summary>
        /// delete all symbology of features
        /// </summary>
        public void ClearScheme()
        {
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0 | SelectedLayer is MapImageLayer)
            {
                return;
            }

            IFeatureLayer featureLayer = SelectedLayer as IFeatureLayer;

            // Only point, line and polygon map layers are handled.
            if (!(featureLayer is MapPointLayer) && !(featureLayer is MapLineLayer) &&
                !(featureLayer is MapPolygonLayer))
            {
                return;
            }

            // The saved scheme is restored and forgotten, so a later HydroModelDataLoad saves the
            // layer's scheme afresh; without a saved scheme nothing changes.
            if (simbologyDict.ContainsKey(featureLayer.DataSet.Filename))
            {
                featureLayer.Symbology = simbologyDict[featureLayer.DataSet.Filename];
                simbologyDict.Remove(featureLayer.DataSet.Filename);
            }
        }

        /// <summary>
        /// remove a layer form the loaded list
        /// </summary>
        /// <param name="layerIndex">The position of the layer in the map. Zero is the first one</param>
        public void RemoveLayer(int layerIndex)
        {
            // layerNumber is not updated here, so the next paint also raises LayerDeletedEvent.
            Map1.Layers.RemoveAt(layerIndex);
            OnLayersChanged();
        }

        /// <summary>
        /// Enable the legend to click
        /// </summary>
        public void ActiveLegend(bool active)
        {
            Legend1.Enabled = active;
        }

        /// <summary>
        /// this function load a dictionary with a value in to a layer of the map.
        /// Only Features layers
        /// </summary>
        public string HydroModelDataLoad(string columName, Dictionary<Guid, double> mylist, int intervals)
        {
            if (mylist == null)
            {
                throw new System.ArgumentNullException(nameof(mylist));
            }

            // Returns an empty string on success and a message otherwise; only a null dictionary
            // throws.
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0)
            {
                return "Selected Layer is not correct.";
            }

            if (SelectedLayer is MapImageLayer)
            {
                return "Incorrect layer selected (raster type is not valid).";
            }

            // The cast to FeatureLayer gives null for other layer types, which the type test below
            // rejects.
            IFeatureLayer featureLayer = SelectedLayer as FeatureLayer;

            if (!(featureLayer is MapPointLayer) && !(featureLayer is MapLineLayer) && !(featureLayer is MapPolygonLayer))
            {
                return "Selected Layer is not correct. Please, select the in the Name layer of the legend.";
            }

            // The current scheme is saved before the GUID column is checked, so even a call that
            // stops below leaves a saved copy for ClearScheme.
            if (!simbologyDict.ContainsKey(featureLayer.DataSet.Filename))
            {
                simbologyDict.Add(featureLayer.DataSet.Filename, (IFeatureScheme)featureLayer.Symbology.Clone());
            }

            if (!featureLayer.DataSet.DataTable.Columns.Contains(rsModelGuid))
            {
                return "Selected Layer is not linked with any Model.";
            }

            // An existing column of that name is dropped and added again as double, so values from
            // earlier runs are lost and rows without a matching GUID stay empty.
            if (featureLayer.DataSet.DataTable.Columns.Contains(columName))
            {
                featureLayer.DataSet.DataTable.Columns.Remove(columName);
                featureLayer.DataSet.DataTable.Columns.Add(columName, Type.GetType("System.Double"));
            }
            else
            {
                featureLayer.DataSet.DataTable.Columns.Add(columName, Type.GetType("System.Double"));
            }

            bool oneRow = false;
            List<double> values = new List<double>();
            foreach (KeyValuePair<Guid, double> pair in mylist)
            {
                DataRow[] rows;
                // Rows are found with a DataTable filter of the form ModelGUID = 'guid'; several
                // rows can share one GUID and all get the value.
                rows = featureLayer.DataSet.DataTable.Select(rsModelGuid + " = '" + pair.Key + "'");

                foreach (DataRow row in rows)
                {
                    // Values are rounded to 7 decimals, and the distinct rounded values are
                    // collected to bound the number of intervals.
                    row[columName] = Math.Round(pair.Value, 7);
                    oneRow = true;
                    if (!values.Contains(Math.Round(pair.Value, 7)))
                        values.Add(Math.Round(pair.Value, 7));
                }
            }

            if (!oneRow)
            {
                return "No results to visualize in selected layer.";
            }

            // Intervals are capped at the number of distinct values and raised to at least 3 when
            // there are more than two: 5 values with 10 requested gives 5, 4 values with 2
            // requested gives 3, one value gives 1.
            if (values.Count < intervals)
            {
                intervals = values.Count;
            }
            if (values.Count > 2 && intervals < 3)
            {
                intervals = 3;
            }

            // HydroModelVisualization reads this value, so it must run after this method.
            IntervalNumberColor = intervals;
            return string.Empty;
        }

        /// <summary>
        /// visualize the features of a layer.
        /// </summary>
        /// <param name="columName">Field name to be visualized</param>
        /// <param name="startcolor">Start Color in ARGB format separated by semicolons. i.e: "255; 128; 128; 128"</param>
        /// <param name="finalcolor">Final Color in ARGB format separated by semicolons. i.e: "255; 64; 64; 64"</param>
        /// <param name="interpolationMethod">Interpolation method to be asigned in the colors.</param>
        public void HydroModelVisualization(string columName, string startcolor, string finalcolor, InterpolationMethod interpolationMethod, double minVal, double maxVal)
        {
            if (string.IsNullOrEmpty(startcolor))
            {
                throw new System.ArgumentException("Argument is null or empty", nameof(startcolor));
            }

            if (string.IsNullOrEmpty(finalcolor))
            {
                throw new System.ArgumentException("Argument is null or empty", nameof(finalcolor));
            }

            // Nothing is drawn and the images stay unchanged when no feature layer is selected in
            // the legend.
            selectedLayerIndex = FirstLegendLayer;

            if (selectedLayerIndex < 0)
                return;

            if (SelectedLayer is MapImageLayer)
                return;

            IFeatureLayer featureLayer = (IFeatureLayer)SelectedLayer;
            IFeatureScheme myScheme;

            // Creating a new scheme for the map
            if (featureLayer is MapPointLayer)
            {
                myScheme = new PointScheme();
            }
            else if (featureLayer is MapLineLayer)
            {
                myScheme = new LineScheme();
            }
            else if (featureLayer is MapPolygonLayer)
            {
                myScheme = new PolygonScheme();
            }
            else
                return;

            // Each color is four integers, alpha first; Convert.ToInt32 accepts the spaces after
            // the semicolons, and fewer than four parts throws.
            string[] colorS = startcolor.Split(';');
            string[] colorF = finalcolor.Split(';');

            Color colorStart = Color.FromArgb(Convert.ToInt32(colorS[0]), Convert.ToInt32(colorS[1]),
                Convert.ToInt32(colorS[2]), Convert.ToInt32(colorS[3]));
            Color colorEnd = Color.FromArgb(Convert.ToInt32(colorF[0]), Convert.ToInt32(colorF[1]),
                Convert.ToInt32(colorF[2]), Convert.ToInt32(colorF[3]));

            // Categories are built from a copy, so the extra rows added below never reach the
            // layer's table.
            DataTable customDatatable = featureLayer.DataSet.DataTable.Copy();

            // When either bound is nonzero, two rows carrying minVal and maxVal widen the range
            // the classes are built from; with distinct bounds a single interval is raised to 3.
            if (minVal != 0 || maxVal != 0)
            {
                customDatatable.Rows.Add();
                customDatatable.Rows[customDatatable.Rows.Count - 1][columName] = minVal;
                customDatatable.Rows.Add();
                customDatatable.Rows[customDatatable.Rows.Count - 1][columName] = maxVal;
                if (minVal != maxVal && IntervalNumberColor == 1)
                {
                    IntervalNumberColor = 3;
                }
            }

            // One interval means unique-value coloring on the field; otherwise quantity classes
            // with IntervalNumberColor breaks, edges snapped to data values, and colors running
            // from the start to the end color.
            if (IntervalNumberColor == 1)
            {
                myScheme.EditorSettings.ClassificationType = ClassificationType.UniqueValues;
                myScheme.EditorSettings.FieldName = columName;
            }
            else
            {
                myScheme.EditorSettings.ClassificationType = ClassificationType.Quantities;
                myScheme.EditorSettings.IntervalMethod = interpolationMethod;
                myScheme.EditorSettings.NumBreaks = IntervalNumberColor;

                myScheme.EditorSettings.FieldName = columName;
                myScheme.EditorSettings.IntervalSnapMethod = IntervalSnapMethod.DataValue;

                myScheme.EditorSettings.UseGradient = false;

                myScheme.EditorSettings.StartColor = colorStart;
                myScheme.EditorSettings.EndColor = colorEnd;

                myScheme.IsExpanded = true;
            }

            myScheme.AppearsInLegend = true;
            myScheme.CreateCategories(customDatatable);

            // Ajuste de color
            if (IntervalNumberColor == 1)
            {
                // For polygons with unique values, a single category gets the end color; with
                // more, the first category is painted white with a zero-width white outline and
                // the second gets the end color.
                if (featureLayer is MapPolygonLayer)
                {
                    if (((PolygonScheme)myScheme).Categories.Count == 1)
                    {
                        ((PolygonScheme)myScheme).Categories[0].Symbolizer.SetFillColor(colorEnd);
                    }
                    else
                    {
                        ((PolygonScheme)myScheme).Categories[0].Symbolizer.SetFillColor(Color.White);
                        ((PolygonScheme)myScheme).Categories[0].Symbolizer.SetOutline(Color.White, 0);
                        ((PolygonScheme)myScheme).Categories[1].Symbolizer.SetFillColor(colorEnd);
                    }
                }
            }

            // Ajuste de Estilo de Linea
            if (featureLayer is MapPointLayer)
            {
                // Size and, for simple symbols, shape are read from the first symbol of the
                // layer's current first category before the new scheme is assigned, and applied to
                // every new category.
                double size = ((MapPointLayer)(MapPointLayer)featureLayer).Symbology.Categories[0].Symbolizer.Symbols[0].Size.Height;
                bool isSimple = false;
                ISimpleSymbol feature = null;

                if (((MapPointLayer)(MapPointLayer)featureLayer).Symbology.Categories[0].Symbolizer.Symbols[0].SymbolType == SymbolType.Simple)
                {
                    feature = (ISimpleSymbol)((MapPointLayer)(MapPointLayer)featureLayer).Symbology.Categories[0].Symbolizer.Symbols[0];
                    isSimple = true;
                }

                for (int i = 0; i <= ((PointScheme)myScheme).Categories.Count - 1; i++)
                {
                    ((PointScheme)myScheme).Categories[i].Symbolizer.SetSize(new Size2D(size, size));

                    if (isSimple)
                    {
                        ISimpleSymbol myFeature = (ISimpleSymbol)((PointScheme)myScheme).Categories[i].Symbolizer.Symbols[0];
                        myFeature.PointShape = feature.PointShape;
                    }
                }
            }

            if (featureLayer is MapLineLayer)
            {
                // For simple strokes, width and dash style of the current first category are
                // copied to the first stroke of each new category.
                bool isSimple = ((LineLayer)(MapLineLayer)featureLayer).Symbology.Categories[0].Symbolizer.Strokes[0].StrokeStyle == StrokeStyle.Simple;
                if (isSimple)
                {
                    SimpleStroke feature = (SimpleStroke)((LineLayer)(MapLineLayer)featureLayer).Symbology.Categories[0].Symbolizer.Strokes[0];

                    foreach (ILineCategory category in ((LineScheme)myScheme).Categories)
                    {
                        var feature2 = (SimpleStroke)category.Symbolizer.Strokes[0];
                        feature2.Width = feature.Width;
                        feature2.DashStyle = feature.DashStyle;
                    }
                }
            }

            // set the Symbology
            featureLayer.Symbology = myScheme;

            //forced to save imagen-ajustado: si hubnera error ver contenido de la imagen map1 en la grafica
            int width = Map1.Width;
            int height = Map1.Height;

            // The map is drawn into a bitmap of its current size and kept in MapImage; the legend
            // follows with the legend's width and the map's height and is kept in LegendImage.
            Bitmap img = new Bitmap(width, height);
            Map1.DrawToBitmap(img, new Rectangle(0, 0, width, height));
            this.MapImage = img;

            int widthL = Legend1.Width;
            int heightL = Map1.Height;

            Bitmap img1 = new Bitmap(widthL, heightL);
            Legend1.DrawToBitmap(img1, new Rectangle(0, 0, widthL, heightL));
            this.LegendImage = img1;
        }

        /// <summary>
        /// Create a Map Editor Point Layer used in the database
        /// </summary>
        public void CreateStationPoints(string[,] stations, string databaseName)
        {
            if (stations == null)
            {
                throw new System.ArgumentNullException(nameof(stations));
            }

            // column has 4 elements
            if (stations.GetLength(0) != 4)
            {
                // Any other first dimension returns without adding a layer.
                return;
            }

            // stations is read as 4 rows by N columns: row 0 holds the names and rows 1 to 3 the
            // X, Y and Z of each station.
            int id = 0;
            // The new point set takes the map's projection.
            FeatureSet fs = new FeatureSet(FeatureType.Point) { Projection = Map1.Projection };

            fs.DataTable.Columns.Add(new DataColumn("ID"));
            fs.DataTable.Columns.Add(new DataColumn("Name"));
            fs.DataTable.Columns.Add(new DataColumn("X"));
            fs.DataTable.Columns.Add(new DataColumn("Y"));
            fs.DataTable.Columns.Add(new DataColumn("Z"));

            for (int i = 0; i < stations.GetLength(1); i++)
            {
                
                Coordinate coord = new Coordinate(Convert.ToDouble(stations[1, i]), Convert.ToDouble(stations[2, i]),
                     Convert.ToDouble(stations[3, i]));
                DotSpatial.Topology.Point point = new DotSpatial.Topology.Point(coord);

                IFeature feature = fs.AddFeature(point);
                // IDs start at 1.
                id++;

                feature.DataRow["ID"] = id;
                feature.DataRow["Name"] = stations[0, i];
                feature.DataRow["X"] = stations[1, i];
                feature.DataRow["Y"] = stations[2, i];
                feature.DataRow["Z"] = stations[3, i];
            }

            // The shapefile goes into the temporary folder as databaseName.shp, overwriting a file
            // of that name.
            string fileName = Path.GetTempPath() + databaseName + ".shp";
            fs.SaveAs(fileName, true);

            // delete the projection from the shp witch is not necessary.
            try
            {
                // The .prj file written next to it is deleted right after saving.
                System.IO.File.Delete(Path.GetTempPath() + databaseName + ".prj");
            }
            catch (Exception)
            {
                throw;
            }

            // The layer is added from the saved file, and a label layer shows each station's Name
            // above its point.
            MapPointLayer pointLayer = (MapPointLayer)Map1.Layers.Add(fileName);
            MapLabelLayer stationLabel = new MapLabelLayer();

            ILabelCategory cat1 = stationLabel.Symbology.Categories[0];
            cat1.Expression = "[Name]";
            cat1.Symbolizer.Orientation = ContentAlignment.TopCenter;

            pointLayer.ShowLabels = true;
            pointLayer.LabelLayer = stationLabel;

            Map1.ResetBuffer();
        }

        #endregion public methods

        #region Events

        #region Mouse Info Events

        private void Map1_Click(object sender, EventArgs e)
        {
            // A click after a middle-button pan puts back the mode that was active before the
            // press.
            if (isManuallyModePan)
            {
                this.Map1.FunctionMode = previousMode;
                isManuallyModePan = false;
            }
        }

        private void Map1_MouseUp(object sender, MouseEventArgs e)
        {
            // With Control held, the chosen layer is refreshed from the legend; ClickedEvent is
            // raised on every mouse release either way.
            if (IsControlDown)
            {
                selectedLayerIndex = FirstLegendLayer;
            }

            OnClicked();
        }

        private void Map1_MouseMove(object sender, MouseEventArgs e)
        {
            // The pixel position converted to map units is shown in the coordinate label.
            Coordinate c = Map1.PixelToProj(e.Location);
            this.EtiquetaX.Text = c.X + @" ; " + c.Y;

            if (isManuallyModePan)
            {
                if (this.Map1.Layers.Count > 0)
                {
                    // The map size of one pixel is measured by converting the pixel diagonally
                    // next to the cursor, and the pixel movement since the last event is scaled by
                    // it. Moving 10 pixels right at 2 units per pixel gives diffX = -20, so the
                    // view shifts 20 units left and the content follows the cursor; map Y falls as
                    // pixel rows grow, so delH is negative and the same holds vertically.
                    Coordinate loc2 = this.Map1.PixelToProj(new System.Drawing.Point(e.Location.X + 1, e.Location.Y + 1));
                    Extent ext = this.Map1.ViewExtents;
                    var delW = loc2.X - c.X;
                    var delH = loc2.Y - c.Y;
                    var diffX = -(e.X - previousLocation.X) * delW;
                    var diffY = -(e.Y - previousLocation.Y) * delH;
                    ext.SetValues(ext.MinX + diffX, ext.MinY + diffY, ext.MaxX + diffX, ext.MaxY + diffY);
                    this.Map1.ViewExtents = ext;
                    this.Map1.Refresh();
                }
            }

            // Stored in pixels, not map units, and updated on every move so the next step measures
            // only the new movement.
            previousLocation = new Coordinate(e.X, e.Y);
        }

        private void Map1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Set on the preview stage so the flag is already true when the Control key's own
            // events arrive.
            if (e.KeyCode == Keys.ControlKey)
            {
                this.IsControlDown = true;
            }
        }

        private void Map1_KeyDown(object sender, KeyEventArgs e)
        {
            // Stop the DEL key
            if (e.KeyCode == Keys.Delete)
            {
                // Marking Delete as handled keeps the map and legend from acting on it.
                e.Handled = true;
            }
        }

        private void Map1_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Control ends the multi-select state; with VisualLinks on, listeners get a
            // ClickedEvent to read the final selection.
            if (this.IsControlDown)
            {
                if (e.KeyCode == Keys.ControlKey)
                {
                    this.IsControlDown = false;
                    if (this.VisualLinks)
                    {
                        this.OnClicked();
                    }
                }
            }
        }

        #endregion Mouse Info Events

        /// <summary>
        /// Legend delegate method to defined.
        /// </summary>
        public event EventHandler ClickedEvent;

        /// <summary>
        /// Legend method to linked.
        /// </summary>
        public event EventHandler LegendClickedEvent;

        /// <summary>
        /// Event when a layer is changed. 
        /// </summary>
        public event EventHandler LayerChangedEvent;

        /// <summary>
        /// Event when a layer is deleted.
        /// </summary>
        public event EventHandler LayerDeletedEvent;

        /// <summary>
        /// Event Function to clicke in any thinks in Legend
        /// </summary>
        public void OnClicked()
        {
            // EventHandler here is the delegate declared inside DotGis in the designer part, not
            // System.EventHandler; listeners get this control as sender and empty args.
            if (ClickedEvent != null)
                ClickedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Event Function to clicke in any thinks in Legend
        /// </summary>
        public void OnLegendClicked()
        {
            if (LegendClickedEvent != null)
                LegendClickedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Event Function for when a layer is changed, added or deleted.
        /// </summary>
        public void OnLayersChanged()
        {
            // Raised after layers are opened, removed, reordered in the legend or loaded from a
            // configuration.
            if (LayerChangedEvent != null)
                LayerChangedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Event Function for when a layer is changed, added or deleted.
        /// </summary>
        public void OnLayersDeleted ()
        {
            // Raised from Map1_Paint whenever the layer count differs from the recorded one.
            if (LayerDeletedEvent != null)
                LayerDeletedEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Event caller.
        /// </summary>
        private void Legend1_Click(object sender, EventArgs e)
        {
            // The chosen layer is refreshed before LegendClickedEvent, so listeners see the
            // legend's current selection.
            selectedLayerIndex = FirstLegendLayer;

            OnLegendClicked();
        }

        private void Map1_Resized(object sender, EventArgs e)
        {
            // With VisualLinks on, a resize re-reads the legend selection and zooms to that
            // layer's full extent.
            if (VisualLinks && Map1.Layers.Count > 0)
                ZoomToLayer();
        }

        private void Legend1_OrderChanged(object sender, EventArgs e)
        {
            // Reordering layers in the legend is reported as a layer change.
            OnLayersChanged();
        }

        private void Map1_MouseDown(object sender, MouseEventArgs e)
        {
            if (Map1.Layers.Count > 0)
            {
                if (e.Button == MouseButtons.Middle)
                {
                    // Only the middle button starts a manual pan, and only when layers exist.
                    previousMode = this.Map1.FunctionMode;
                    this.Map1.FunctionMode = FunctionMode.Pan;
                    isManuallyModePan = true;
                }
            }
            else
            {
                // With an empty map any pending manual pan is cancelled.
                isManuallyModePan = false;
            }
        }

        private void Map1_Paint(object sender, PaintEventArgs e)
        {
            // Raises LayerDeletedEvent on any change of the count since the last record, including
            // growth through LoadConfiguration or CreateStationPoints, which do not update
            // layerNumber.
            if (Map1.Layers.Count != layerNumber)
            {
                layerNumber = Map1.Layers.Count;
                OnLayersDeleted();
            }
        }


        #endregion Events
    }
}
