/*
 * Turns GIS shape layers into hydrological model objects. The user picks a sub-basin layer and,
 * optionally, junction and river layers, then chooses the attribute fields for names, IDs,
 * downstream links, zones and grouping, and assigns an object type to each sub-basin and river row
 * through the allocate commands. CreateModel runs two validation passes, creates sub-basins with
 * one station each (optionally grouped into per-value sub-models), then junctions and rivers,
 * rescales the diagram coordinates and finally links objects by matching downstream ID fields.
 * Each created object's GUID is written back to its row in a ModelGuid column, and every later
 * step finds objects only through that column. All layer reads go through dotGis, whose
 * SelectedLayerIndex is shared state that each method sets before it reads SelectedLayerTable.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Input;

using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;

using RSMinerve.Base;
using RSMinerve.Infrastructure;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.DotSpatialC;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// Setters built on SetProperty raise change notifications for the bindings. Several setters go
    /// on to rebuild dependent collections and default fields, so assigning one property can
    /// cascade into assignments to others.
    /// </summary>
    public class ModelCreationViewModel : BindableBase
    {
        #region variables
        /// <summary>
        /// The model receives every created object. The dotGis field holds the loaded layers and
        /// the selected-layer index shared by all methods below.
        /// </summary>
        private RSMinerve.RS.RSModel rsModel;
        private RSMinerve.DotSpatialC.DotGis dotGis;
        private readonly IEventAggregator aggregatorEvent;
        /// <summary>
        /// Lower-cased copy of ShapeList used by DefaultNames. An index found in it is used
        /// directly as a layer index, so it must stay aligned with ShapeList and with the layer
        /// order in dotGis.
        /// </summary>
        private List<string> shapeListLowerCase;

        /// <summary>
        /// Candidate layer names for auto-selection. They are compared with lower-cased layer
        /// names, so every entry must itself be lower case to ever match.
        /// </summary>
        private readonly List<string> subBasinsDefLayerList = new List<string>() { "subbasins", "subassins", "subbasin", "basins", "basin", "subcuencas", "subcuenca", "cuencas", "cuenca" };
        /// <summary>
        /// Field names chosen automatically when the selected layer has a field with exactly this
        /// name. The comparison is case-sensitive, because it uses Contains on the field list.
        /// </summary>
        private readonly string subBasinsDefName = "name";
        private readonly string subBasinsDefJunct = "junct_down";

        /// <summary>
        /// -1 means no layer is chosen. Assigning -1 through the property clears the dependent
        /// field choices and items.
        /// </summary>
        private int subBasinsSelected = -1;
        private string subBasinsNameSelected;
        private string subBasinsJunctionSelected;
        private string subBasinsModelSelected;
        private bool subBasinsCheckedMdel;
        /// <summary>
        /// File path of the chosen layer. The setter records it, and LayersChanged compares it with
        /// the current paths to find the layer's new index.
        /// </summary>
        private string subBasinPathSelected;

        private readonly List<string> junctionDefLayerList = new List<string>() { "junctions", "junction", "jonctions", "jonction", "uniones", "intersecciones" };
        private readonly string junctionDefName = "name";
        private readonly string junctionDefRiver = "river_down";

        private int junctionsSelected = -1;
        private string junctionsNameSelected;
        private string junctionsRiverSelected;
        private string junctionsIDSelected;
        private string junctionPathSelected;

        private readonly List<string> riversDefLayerList = new List<string>() { "rivers", "river", "rio", "rios", "rivière", "riviere", "rivières" };
        private readonly string riversDefName = "name";
        private readonly string riversDefJunct = "junct_down";

        private int riversSelected = -1;
        private string riversNameSelected;
        private string riversJunctionsSelected;
        private string riversIDSelected;
        private string riverPathSelected;

        /// <summary>
        /// Commands are created on first access by their property getters.
        /// </summary>
        private ICommand createModelCommand;
        private ICommand allocateSubBasinCommand;
        private ICommand allocateRiverCommand;

        private string messageInfo;
        private bool isComputing;
        /// <summary>
        /// Name of the attribute column that stores the text GUID of the object created from each
        /// row. IDValidations, CreateLinks and NormalizeCoordinates all resolve rows to objects
        /// through this column.
        /// </summary>
        private readonly string rsModelGuid = "ModelGuid";

        private bool subModelChecked;
        private string subModelName;

        /// <summary>
        /// Station parameter names, matched with case-sensitive equality against Parameter.Name
        /// when the station's X, Y and Z values are filled in.
        /// </summary>
        private readonly string parameterNameX = "X";
        private readonly string parameterNameY = "Y";
        private readonly string parameterNameZ = "Z";

        private bool subBasinsZChecked;
        private string subBasinZSelected;

        private bool subBasinsZoneChecked;
        private string subBasinZoneSelected;

        private bool junctionsZoneChecked;
        private string junctionZoneSelected;

        private bool riversZoneChecked;
        private string riversZoneSelected;

        /// <summary>
        /// When set, one shared outlet junction is created. Each sub-basin (or, with grouping, each
        /// sub-model) is linked to it.
        /// </summary>
        private bool joinToJunction;

        /// <summary>
        /// Target model for creation. CreateSubbasins replaces it with the new sub-model when
        /// SubModelChecked is on, and later steps read it again.
        /// </summary>
        private RSMinerve.RS.HydroObjects.Base.Model subModelSelected;

        /// <summary>
        /// Both start true. OnlySubBasins is true only when both are false.
        /// </summary>
        private bool checkedRivers = true;
        private bool checkedJunctions = true;

        private DataTable currentShapeTable;

        /// <summary>
        /// Lock object handed to WPF binding for SubModels in the constructor.
        /// </summary>
        private readonly object subModelsLock = new object();

        #endregion

        /// <summary>
        /// Field names of the chosen layer for each role. The setters of the matching Selected
        /// properties fill them, and the field pickers bind to them.
        /// </summary>
        public ObservableCollection<string> SubBasinsFields { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> JunctionsFields { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> RiversFields { get; } = new ObservableCollection<string>();

        /// <summary>
        /// One MinerveLayer per row of the chosen layer. Its Index is the row position, which is
        /// also looked up as the RSFID value. Its LayerHidroObject holds the allocated type.
        /// </summary>
        public ObservableCollection<MinerveLayer> SubBasinItemsLayer { get; } = new ObservableCollection<MinerveLayer>();
        public ObservableCollection<MinerveLayer> RiverItemsLayer { get; } = new ObservableCollection<MinerveLayer>();

        /// <summary>
        /// The active project's main model comes first, followed by each Model object found in the
        /// project. Selection starts at the first entry.
        /// </summary>
        public ObservableCollection<RSMinerve.RS.HydroObjects.Base.Model> SubModels { get; } = new ObservableCollection<RSMinerve.RS.HydroObjects.Base.Model>();

        /// <summary>
        /// Order matters here: ShapeList must exist before DefaultNames reads it, and the type
        /// lists are filled before their first entries are selected. DefaultNames runs last because
        /// it assigns layer indexes through setters that call into dotGis.
        /// </summary>
        public ModelCreationViewModel(RSMinerve.RS.RSModel rsmodel, RSMinerve.DotSpatialC.DotGis dots, IEventAggregator eventAggregator)
        {
            rsModel = rsmodel ?? throw new ArgumentNullException(nameof(rsmodel));
            rsModel.ActiveProjectChanged += ActiveProjectChanged;
            dotGis = dots ?? throw new ArgumentNullException(nameof(dots));
            dotGis.LayerChangedEvent += LayersChanged;
            dotGis.LayerDeletedEvent += LayersChanged;
            aggregatorEvent = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // Creating with a sub-model refills SubModels from a pool thread.
            BindingOperations.EnableCollectionSynchronization(SubModels, subModelsLock);

            RiverParameterChecked = true;
            SubBasinParametersChecked = true;

            // A copy of the layer names taken now. LayersChanged clears and refills it when dotGis
            // reports a change.
            ShapeList = new ObservableCollection<string>(dotGis.NameOfLayerList);

            HMTypes = new List<HydroObject>();
            // The values of the HydrologicalModels enum are cast to ObjectsType, so they must
            // share numbering with it.
            foreach (ObjectsType item in Enum.GetValues(typeof(HydrologicalModels)))
            {
                //Remark: ignore ASSE for the moment although it is not calculated by HM (but by the Modular solver).
                {
                    // These objects are only templates. Allocation stores a template on an item,
                    // and creation uses only its Type to build a new object.
                    HMTypes.Add(RSModel.CreateObject(item));
                }
            }

            RiverTypes = new List<HydroObject>();
            // River types are built the same way, from the values of the Rivers enum cast to
            // ObjectsType.
            foreach (ObjectsType item in Enum.GetValues(typeof(Rivers)))
            {
                RiverTypes.Add(RSModel.CreateObject(item));
            }

            UpdateSubModels();

            // FirstOrDefault leaves the selection null when an enum has no values.
            SelectedHMType = HMTypes.FirstOrDefault();
            SelectedRiverType = RiverTypes.FirstOrDefault();

            DefaultNames();
        }

        public ObservableCollection<string> ShapeList { get; private set; }

        /// <summary>
        /// SetProperty's result is ignored, so the rest of the setter runs even when the index is
        /// unchanged. LayersChanged relies on this when it reassigns the same index to rebuild
        /// items and fields. Fields are cleared first in every case.
        /// </summary>
        public int SubBasinsSelected
        {
            get => subBasinsSelected;
            set
            {
                SetProperty(ref subBasinsSelected, value);
                SubBasinsFields.Clear();
                if (value == -1)
                {
                    SubBasinsNameSelected = null;
                    SubBasinItemsLayer.Clear();
                    SubBasinsCheckedMdel = false;
                    SubBasinsModelSelected = null;
                    SubBasinsJunctionSelected = null;
                }
                else
                {
                    // The path is kept so LayersChanged can find this layer again after the list
                    // is reordered.
                    subBasinPathSelected = dotGis.GetLayerPaths()[subBasinsSelected];
                    // Items are built before the name field is set. Setting SubBasinsNameSelected
                    // below calls UpdateSubBasinList, which fills the names of the existing items.
                    CreateSubBasinList();
                    // LayerFieldsList is asked by index. GetLayerPaths above is also indexed by
                    // position, so both rely on the same layer order.
                    SubBasinsFields.AddRange(dotGis.LayerFieldsList(subBasinsSelected));
                    if (SubBasinsFields.Contains(subBasinsDefName))
                    {
                        SubBasinsNameSelected = subBasinsDefName;
                    }
                    if (SubBasinsFields.Contains(subBasinsDefJunct))
                    {
                        // If the layer has no junct_down field, the previous downstream field
                        // choice is left as it was.
                        SubBasinsJunctionSelected = subBasinsDefJunct;
                    }
                }

            }
        }

        /// <summary>
        /// Junctions have no item list and no type allocation. CreateJunctions turns every row of
        /// the layer into a Junction.
        /// </summary>
        public int JunctionsSelected
        {
            get => junctionsSelected;
            set
            {
                SetProperty(ref junctionsSelected, value);
                JunctionsFields.Clear();
                if (value == -1)
                {
                    JunctionsNameSelected = null;
                    JunctionsIDSelected = null;
                    JunctionsRiverSelected = null;
                }
                else
                {
                    junctionPathSelected = dotGis.GetLayerPaths()[junctionsSelected];
                    JunctionsFields.AddRange(dotGis.LayerFieldsList(junctionsSelected));
                    if (JunctionsFields.Contains(junctionDefName))
                    {
                        // The same field serves by default as both the ID that links look up and
                        // the display name.
                        JunctionsIDSelected = junctionDefName;
                        JunctionsNameSelected = junctionDefName;
                    }
                    if (JunctionsFields.Contains(junctionDefRiver))
                    {
                        JunctionsRiverSelected = junctionDefRiver;
                    }
                }
            }
        }

        /// <summary>
        /// Rivers follow the sub-basin pattern: placeholder items first, then fields, then default
        /// field names, which fill the item names.
        /// </summary>
        public int RiversSelected
        {
            get => riversSelected;
            set
            {
                SetProperty(ref riversSelected, value);
                RiversFields.Clear();
                if (value == -1)
                {
                    RiversNameSelected = null;
                    RiverItemsLayer.Clear();
                    RiverIDSelected = null;
                    RiverJunctionSelected = null;
                }
                else
                {
                    riverPathSelected = dotGis.GetLayerPaths()[riversSelected];
                    CreateRiverList();
                    RiversFields.AddRange(dotGis.LayerFieldsList(riversSelected));
                    if (RiversFields.Contains(riversDefName))
                    {
                        RiverIDSelected = riversDefName;
                        RiversNameSelected = riversDefName;
                    }
                    // Unlike the sub-basin setter, the downstream field is set to null when the
                    // layer has no junct_down field.
                    RiverJunctionSelected = RiversFields.Contains(riversDefJunct) ? riversDefJunct : null;
                }
            }
        }

        /// <summary>
        /// A null value skips the refresh, so clearing the name field leaves the item names already
        /// shown.
        /// </summary>
        public string SubBasinsNameSelected
        {
            get => subBasinsNameSelected;
            set
            {
                SetProperty(ref subBasinsNameSelected, value);
                if (value != null)
                {
                    UpdateSubBasinList();
                }
            }
        }

        public string SubBasinsJunctionSelected
        {
            get => subBasinsJunctionSelected;
            set => SetProperty(ref subBasinsJunctionSelected, value);
        }

        public string SubBasinsModelSelected
        {
            get => subBasinsModelSelected;
            set => SetProperty(ref subBasinsModelSelected, value);
        }

        public bool SubBasinsCheckedMdel
        {
            get => subBasinsCheckedMdel;
            set => SetProperty(ref subBasinsCheckedMdel, value);
        }

        public string JunctionsNameSelected
        {
            get => junctionsNameSelected;
            set => SetProperty(ref junctionsNameSelected, value);
        }

        public string JunctionsRiverSelected
        {
            get => junctionsRiverSelected;
            set => SetProperty(ref junctionsRiverSelected, value);
        }

        public string JunctionsIDSelected
        {
            get => junctionsIDSelected;
            set => SetProperty(ref junctionsIDSelected, value);
        }

        /// <summary>
        /// Setting a river name field writes that field's value into every river item through
        /// UpdateRiverList.
        /// </summary>
        public string RiversNameSelected
        {
            get => riversNameSelected;
            set
            {
                SetProperty(ref riversNameSelected, value);
                if (value != null)
                {
                    UpdateRiverList();
                }
            }
        }

        public string RiverJunctionSelected
        {
            get => riversJunctionsSelected;
            set => SetProperty(ref riversJunctionsSelected, value);
        }

        public string RiverIDSelected
        {
            get => riversIDSelected;
            set => SetProperty(ref riversIDSelected, value);
        }

        /// <summary>
        /// Template objects, one per HydrologicalModels value. SelectedHMType is what
        /// AllocateSubBasin assigns to selected items.
        /// </summary>
        public List<HydroObject> HMTypes { get; }

        public HydroObject SelectedHMType { get; set; }

        public List<HydroObject> RiverTypes { get; }

        public HydroObject SelectedRiverType { get; set; }

        /// <summary>
        /// Plain auto-properties that raise no notification. ActiveProjectChanged raises the
        /// notifications for them by hand after resetting them.
        /// </summary>
        public bool RiverParameterChecked { get; set; }

        public bool SubBasinParametersChecked { get; set; }

        /// <summary>
        /// Each creation step sets this to the table of the layer it is processing, so the bound
        /// view shows the rows being worked on.
        /// </summary>
        public DataTable CurrentShapeTable
        {
            get => currentShapeTable;
            set => SetProperty(ref currentShapeTable, value);
        }

        /// <summary>
        /// OnlySubBasins is derived from both check flags, so its notification is raised here as
        /// well.
        /// </summary>
        public bool CheckedRivers
        {
            get => checkedRivers;
            set
            {
                SetProperty(ref checkedRivers, value);
                OnPropertyChanged(() => OnlySubBasins);
            }
        }

        public bool CheckedJunctions
        {
            get => checkedJunctions;
            set
            {
                SetProperty(ref checkedJunctions, value);
                OnPropertyChanged(() => OnlySubBasins);
            }
        }

        /// <summary>
        /// When true, CreateModel skips CreateLinks, and Validations does not require a downstream
        /// field on the sub-basins.
        /// </summary>
        public bool OnlySubBasins
        {
            get => !checkedJunctions && !checkedRivers;
        }

        public bool JoinToJunction
        {
            get => joinToJunction;
            set => SetProperty(ref joinToJunction, value);
        }

        public string MessageInfo
        {
            get => messageInfo;
            set => SetProperty(ref messageInfo, value);
        }

        /// <summary>
        /// CreateModel sets this to true at the start. Every failing validation and every failed
        /// step that reports an error sets it back to false.
        /// </summary>
        public bool IsComputing
        {
            get => isComputing;
            set => SetProperty(ref isComputing, value);
        }

        public bool SubModelChecked
        {
            get => subModelChecked;
            set => SetProperty(ref subModelChecked, value);
        } 

        public string SubModelName
        {
            get => subModelName;
            set => SetProperty(ref subModelName, value);
        } 

        public RSMinerve.RS.HydroObjects.Base.Model SubModelSelected
        {
            get => subModelSelected;
            set => SetProperty(ref subModelSelected, value);
        }

        public bool SubBasinsZChecked
        {
            get => subBasinsZChecked;
            set => SetProperty(ref subBasinsZChecked, value);
        }

        public string SubBasinZSelected
        {
            get => subBasinZSelected;
            set => SetProperty(ref subBasinZSelected, value);
        }

        public bool SubBasinsZoneChecked
        {
            get => subBasinsZoneChecked;
            set => SetProperty(ref subBasinsZoneChecked, value);
        }

        public string SubBasinZoneSelected
        {
            get => subBasinZoneSelected;
            set => SetProperty(ref subBasinZoneSelected, value);
        }

        public bool JunctionsZoneChecked
        {
            get => junctionsZoneChecked;
            set => SetProperty(ref junctionsZoneChecked, value);
        }

        public string JunctionZoneSelected
        {
            get => junctionZoneSelected;
            set => SetProperty(ref junctionZoneSelected, value);
        }

        public bool RiversZoneChecked
        {
            get => riversZoneChecked;
            set => SetProperty(ref riversZoneChecked, value);
        }

        public string RiversZoneSelected
        {
            get => riversZoneSelected;
            set => SetProperty(ref riversZoneSelected, value);
        }

        #region functions

        /// <summary>
        /// Used on the ID values compared in CreateLinks. Example: a value a'b becomes a''b inside
        /// the quoted filter. A null value returns null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Single quotes are doubled, as DataTable.Select filter strings require.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns the object whose GUID is in the given text, or null when the text does not parse
        /// or no object has that GUID. All row-to-object lookups go through this method.
        /// </summary>
        private HydroObject GetHydroObjectFromStringGuid(string localGuid)
        {
            HydroObject localHydroObject = null;
            try
            {
                // A malformed GUID string throws in the Guid constructor and is treated as "not
                // found".
                localHydroObject = rsModel.Find(new Guid(localGuid));
            }
            catch
            {
                localHydroObject = null;
            }
            return localHydroObject;
        }

        /// <summary>
        /// Rebuilds the sub-basin items as empty-named placeholders with no type. Example: a table
        /// with 3 rows gives items with indexes 0, 1 and 2. If the table is null, the method
        /// returns before clearing, so the existing items stay.
        /// </summary>
        private void CreateSubBasinList()
        {
            List<MinerveLayer> list = new List<MinerveLayer>();
            // Setting SelectedLayerIndex is what makes SelectedLayerTable return this layer. Every
            // method here sets it before reading the table.
            dotGis.SelectedLayerIndex = subBasinsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return;
            }
            // One placeholder is created per row. Names are filled in later by UpdateSubBasinList,
            // once a name field is chosen.
            for (int i = 0; i <= dataTable.Rows.Count - 1; i++)
            {
                list.Add(new MinerveLayer("", i, null));
            }
            SubBasinItemsLayer.Clear();
            SubBasinItemsLayer.AddRange(list);
        }

        /// <summary>
        /// Gives each sub-basin item the value of the chosen name field from the row whose RSFID
        /// equals the item's index. Values are converted to text with ToString.
        /// </summary>
        private void UpdateSubBasinList()
        {
            if (subBasinsNameSelected == null)
            {
                return;
            }
            dotGis.SelectedLayerIndex = subBasinsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return;
            }
            foreach (MinerveLayer item in SubBasinItemsLayer)
            {
                // Each item index is used as an RSFID. array[0] assumes every index has a matching
                // row, and throws otherwise.
                DataRow[] array = dataTable.Select("RSFID = '" + item.Index + "'");
                item.LayerName = array[0][subBasinsNameSelected].ToString();
            }
        }

        /// <summary>
        /// Fills in a default layer only for roles still at -1, so choices the user already made
        /// are kept. Example: with layers Basin and SubBasins, subbasins matches first (index 1),
        /// then basin matches later in the list and replaces it (index 0).
        /// </summary>
        private void DefaultNames()
        {
            shapeListLowerCase = new List<string>();
            // IndexOf returns the first position, so if two layer names differ only by case, the
            // first one in the list is chosen.
            shapeListLowerCase = ShapeList.ToList().ConvertAll(d => d.ToLower()).ToList();
            // Each matching default name overwrites the one before, so the last match in the list
            // wins.
            if (subBasinsSelected == -1)
            {
                foreach (string item in subBasinsDefLayerList)
                {
                    if (shapeListLowerCase.Contains(item))
                    {
                        SubBasinsSelected = shapeListLowerCase.IndexOf(item);
                    }
                }
            }
            if (junctionsSelected == -1)
            {
                foreach (string item in junctionDefLayerList)
                {
                    if (shapeListLowerCase.Contains(item))
                    {
                        JunctionsSelected = shapeListLowerCase.IndexOf(item);
                        // Finding a junction or river layer switches that role back on, even if it
                        // was off before.
                        CheckedJunctions = true;
                    }
                }
            }
            if (riversSelected == -1)
            {
                foreach (string item in riversDefLayerList)
                {
                    if (shapeListLowerCase.Contains(item))
                    {
                        RiversSelected = shapeListLowerCase.IndexOf(item);
                        CheckedRivers = true;
                    }
                }
            }
            // With only a sub-basin layer, the tool defaults to sub-basins only. With just one of
            // junctions or rivers, the other is switched off.
            if (subBasinsSelected != -1 && junctionsSelected == -1 && riversSelected == -1)
            {
                CheckedRivers = false;
                CheckedJunctions = false;
            }
            if (subBasinsSelected != -1 && junctionsSelected != -1 && riversSelected == -1)
            {
                CheckedRivers = false;
                // With no river layer, junctions point to the next junction downstream, so the
                // downstream field name of the sub-basins is reused.
                JunctionsRiverSelected = subBasinsDefJunct;
            }
            if (subBasinsSelected != -1 && junctionsSelected == -1 && riversSelected != -1)
            {
                CheckedJunctions = false;
                // With no junction layer, rivers point to the next river downstream, so the
                // junction layer's river field name is reused.
                RiverJunctionSelected = junctionDefRiver;
            }
        }

        /// <summary>
        /// Same as CreateSubBasinList, but for the river layer and RiverItemsLayer.
        /// </summary>
        private void CreateRiverList()
        {
            List<MinerveLayer> list = new List<MinerveLayer>();
            dotGis.SelectedLayerIndex = riversSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return;
            }
            for (int i = 0; i <= dataTable.Rows.Count - 1; i++)
            {
                list.Add(new MinerveLayer("", i, null));
            }
            RiverItemsLayer.Clear();
            RiverItemsLayer.AddRange(list);
        }

        /// <summary>
        /// Same as UpdateSubBasinList, but for river items. Here too, each item index must have a
        /// row with a matching RSFID.
        /// </summary>
        private void UpdateRiverList()
        {
            if (riversNameSelected == null)
            {
                return;
            }
            dotGis.SelectedLayerIndex = riversSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return;
            }
            foreach (MinerveLayer item in RiverItemsLayer)
            {
                DataRow[] array = dataTable.Select("RSFID = '" + item.Index + "'");
                item.LayerName = array[0][riversNameSelected].ToString();
            }
        }

        /// <summary>
        /// Called from the constructor, on project change, and from CreateSubbasins on a pool
        /// thread. Each call resets SubModelSelected to the first entry, the main model.
        /// </summary>
        private void UpdateSubModels()
        {
            SubModels.Clear();
            SubModels.Add(rsModel.ActiveProject.Model);
            List<HydroObject> localList = rsModel.FindObjectsByType(ObjectsType.Model).ToList();
            foreach (Model model in localList.OfType<Model>())
            {
                SubModels.Add(model);
            }
            SubModelSelected = SubModels.FirstOrDefault();
        }

        /// <summary>
        /// The first gate before creation. The checks run in a fixed order, and the first failure
        /// sets MessageInfo, clears IsComputing and returns false. They cover layer choice,
        /// distinct layers, required fields for each role in use, allocation of every item, and the
        /// optional Z, zone and sub-model name fields.
        /// </summary>
        private bool Validations()
        {
            if (subBasinsSelected == -1)
            {
                MessageInfo = "You need to select one layer for subbasins.";
                IsComputing = false;
                return false;
            }
            if (CheckedJunctions && junctionsSelected == -1)
            {
                MessageInfo = "You need to select one layer for junctions.";
                IsComputing = false;
                return false;
            }
            if (CheckedRivers && riversSelected == -1)
            {
                MessageInfo = "You need to select one layer for rivers.";
                IsComputing = false;
                return false;
            }
            // && binds tighter than ||, so each pair is compared only when both of its layers are
            // in use.
            if (checkedJunctions && subBasinsSelected == junctionsSelected || checkedRivers && subBasinsSelected == riversSelected || checkedJunctions && checkedRivers && junctionsSelected == riversSelected)
            {
                MessageInfo = "You cannot select the same layer for different objects.";
                IsComputing = false;
                return false;
            }
            if (subBasinsNameSelected == null)
            {
                MessageInfo = "You need to select a field to create the name of the subbasins.";
                IsComputing = false;
                return false;
            }
            if (CheckedJunctions && junctionsNameSelected == null)
            {
                MessageInfo = "You need to select a field to create the name of the junctions.";
                IsComputing = false;
                return false;
            }
            if (CheckedRivers && riversNameSelected == null)
            {
                MessageInfo = "You need to select a field to create the name of the rivers.";
                IsComputing = false;
                return false;
            }
            // Sub-basins need a downstream ID field whenever junctions or rivers are used.
            if (!OnlySubBasins)
            {
                if (subBasinsJunctionSelected == null)
                {
                    MessageInfo = "You need to select a field to identify the Junctions ID downstream of the subbasins.";
                    IsComputing = false;
                    return false;
                }
            }
            if (CheckedJunctions)
            {
                if (junctionsIDSelected == null)
                {
                    MessageInfo = "You need to select a field to identify the Junctions ID.";
                    IsComputing = false;
                    return false;
                }
                if (junctionsRiverSelected == null)
                {
                    MessageInfo = CheckedRivers ? "You need to select a field to identify the Rivers ID downstream of the junctions." : "You need to select a field to identify the Junction ID downstream of the junctions.";
                    IsComputing = false;
                    return false;
                }
            }
            if (CheckedRivers)
            {
                if (riversIDSelected == null)
                {
                    MessageInfo = "You need to select a field to identify the Rivers ID.";
                    IsComputing = false;
                    return false;
                }
                if (riversJunctionsSelected == null)
                {
                    MessageInfo = CheckedJunctions ? "You need to select a field to identify the Juntions ID downstream of the rivers." : "You need to select a field to identify the Rivers ID downstream of the rivers.";
                    IsComputing = false;
                    return false;
                }
            }
            if (subBasinsCheckedMdel)
            {
                if (subBasinsModelSelected == null)
                {
                    MessageInfo = "You need to select a field to identify the name of the submodel.";
                    IsComputing = false;
                    return false;
                }
            }
            // Each sub-basin item needs a type, whether or not it is selected in the view. River
            // items are checked only when rivers are in use.
            foreach (MinerveLayer item in SubBasinItemsLayer)
            {
                if (item.LayerHidroObject == null)
                {
                    MessageInfo = "All the subbasins needs an allocation object type.";
                    IsComputing = false;
                    return false;
                }
            }
            if (CheckedRivers)
            {
                foreach (MinerveLayer item2 in RiverItemsLayer)
                {
                    if (item2.LayerHidroObject == null)
                    {
                        MessageInfo = "All the rivers needs an allocation object type.";
                        IsComputing = false;
                        return false;
                    }
                }
            }
            // These optional fields are tested with IsNullOrEmpty, while the earlier field checks
            // test only for null.
            if (subBasinsZChecked && string.IsNullOrEmpty(subBasinZSelected))
            {
                MessageInfo = "You need to specify a valid field to the Z parameter (subBasins).";
                IsComputing = false;
                return false;
            }
            if (subBasinsZoneChecked && string.IsNullOrEmpty(subBasinZoneSelected))
            {
                MessageInfo = "You need to specify a valid field to the Zone (subBasins).";
                IsComputing = false;
                return false;
            }
            if (subModelChecked && String.IsNullOrEmpty(subModelName))
            {
                MessageInfo = "You need to specify a valid name to the new subModel.";
                IsComputing = false;
                return false;
            }
            if (CheckedJunctions && junctionsZoneChecked && string.IsNullOrEmpty(junctionZoneSelected))
            {
                MessageInfo = "You need to specify a valid field to the Zone (junctions).";
                IsComputing = false;
                return false;
            }
            if (CheckedRivers && riversZoneChecked && string.IsNullOrEmpty(riversZoneSelected))
            {
                MessageInfo = "You need to specify a valid field to the Zone (rivers).";
                IsComputing = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The second gate, run after Validations. It rejects a non-empty target model and any
        /// layer already tied to live objects, and it requires unique junction and river ID values.
        /// Tables are read through dotGis, so this method leaves SelectedLayerIndex on the last
        /// layer it checked.
        /// </summary>
        private bool IDValidations()
        {
            // A model with existing objects is rejected, unless a new sub-model is being created
            // inside it.
            if (subModelSelected.Objects.Count > 0 && !subModelChecked)
            {
                MessageInfo = $"You cannot create a new model into the selected model (it contains objects).";
                IsComputing = false;
                return false;
            }
            dotGis.SelectedLayerIndex = subBasinsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            if (dataTable == null)
            {
                MessageInfo = $"Subbasins layer is not valid.";
                IsComputing = false;
                return false;
            }
            // A row whose GUID still resolves to a live object means the layer has already been
            // turned into a model. Unparsable or stale GUIDs count as unlinked.
            if (dataTable.Columns.Contains(rsModelGuid))
            {
                foreach (DataRow item in dataTable.Rows)
                {
                    if (GetHydroObjectFromStringGuid(item[rsModelGuid].ToString()) != null)
                    {
                        MessageInfo = $"Some item of the Subbasins layer is already linked. The process cannot be continued.";
                        IsComputing = false;
                        return false;
                    }
                }
            }
            // The same list collects junction IDs here, and it is replaced by a new list before
            // the river IDs are gathered.
            List<string> list = new List<string>();
            if (CheckedJunctions)
            {
                dotGis.SelectedLayerIndex = junctionsSelected;
                dataTable = dotGis.SelectedLayerTable;
                if (dataTable == null)
                {
                    MessageInfo = $"Junctions layer is not valid.";
                    IsComputing = false;
                    return false;
                }
                if (dataTable.Columns.Contains(rsModelGuid))
                {
                    foreach (DataRow item2 in dataTable.Rows)
                    {
                        if (GetHydroObjectFromStringGuid(item2[rsModelGuid].ToString()) != null)
                        {
                            MessageInfo = $"Some item of the Junctions layer is already linked. The process cannot be continued.";
                            IsComputing = false;
                            return false;
                        }
                    }
                }
                // The IDs must be unique, compared as text, because links take the first matching
                // row. Duplicates, including duplicate empty values, fail the check.
                list.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => row[junctionsIDSelected].ToString()));
                List<string> list2 = new List<string>();
                list2 = list.Distinct().ToList();
                if (list2.Count != list.Count)
                {
                    MessageInfo = $"The {junctionsIDSelected} field is not valid as ID on Junctions layer.";
                    IsComputing = false;
                    return false;
                }
            }
            if (CheckedRivers)
            {
                list = new List<string>();
                dotGis.SelectedLayerIndex = riversSelected;
                dataTable = dotGis.SelectedLayerTable;
                if (dataTable == null)
                {
                    MessageInfo = $"Rivers layer is not valid.";
                    IsComputing = false;
                    return false;
                }
                if (dataTable.Columns.Contains(rsModelGuid))
                {
                    foreach (DataRow item3 in dataTable.Rows)
                    {
                        if (GetHydroObjectFromStringGuid(item3[rsModelGuid].ToString()) != null)
                        {
                            MessageInfo = $"Some item of the Rivers layer is already linked. The process cannot be continued.";
                            IsComputing = false;
                            return false;
                        }
                    }
                }
                list.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => row[riversIDSelected].ToString()));
                List<string> list3 = new List<string>();
                list3 = list.Distinct().ToList();
                if (list3.Count != list.Count)
                {
                    MessageInfo = $"The {riversIDSelected} field is not valid as ID on Rivers layer.";
                    IsComputing = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the objects for the sub-basin layer. The order is: make sure the GUID column
        /// exists, optionally create the new target sub-model, optionally create one sub-model per
        /// group value with its own junction and interface, then build each sub-basin with a
        /// station, link it, add it and write its GUID back. Finally, it adds the outlet junction
        /// and centres the group sub-models on their sub-basins. It returns false only when the
        /// table or the new column is null.
        /// </summary>
        private bool CreateSubbasins()
        {
            dotGis.SelectedLayerIndex = subBasinsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return false;
            }
            if (!dataTable.Columns.Contains(rsModelGuid))
            {
                // The GUID column is created on first use. AddGuid below returns the refreshed
                // table, which replaces the local reference.
                dataTable = dotGis.CreateColumn(rsModelGuid);
                if (dataTable == null)
                {
                    MessageInfo = "An error has ocurred when creating a new column in the Subbasins layer.";
                    IsComputing = false;
                    return false;
                }
            }
            // The shared outlet junction is created on every call, but it is used only when
            // JoinToJunction is on.
            HydroObject item = RSModel.CreateObject(ObjectsType.Junction);
            List<HydroObject> hoList = new List<HydroObject>();
            RSMinerve.RS.HydroObjects.Base.Model localModel = subModelSelected;

            if (subModelChecked)
            {
                var newSubModel = (RSMinerve.RS.HydroObjects.Base.Model)RSModel.CreateObject(ObjectsType.Model);
                newSubModel.Description = subModelName;
                newSubModel.X = 500;
                newSubModel.Y = 500;
                hoList.Add(newSubModel);
                // The new sub-model is added to the chosen parent, and then becomes the target for
                // everything else. UpdateSubModels rebuilds the list, so the selection is set
                // again afterwards.
                rsModel.AddObjects(hoList, localModel, true);
                hoList = new List<HydroObject>();
                localModel = newSubModel;
                UpdateSubModels();
                SubModelSelected = newSubModel;
            }

            // All five dictionaries are keyed by the text of the group field, for the sub-model,
            // the X and Y coordinates of its sub-basins, its junction and its interface.
            var localDic = new Dictionary<string, HydroObject>();
            var localXDic = new Dictionary<string, List<double>>();
            var localYDic = new Dictionary<string, List<double>>();
            var localJDic = new Dictionary<string, HydroObject>();
            var localIDic = new Dictionary<string, HydroObject>();
            
            if (joinToJunction)
            {
                // The shared outlet junction is added before the grouping branch. With grouping it
                // goes in with the sub-models, and without grouping it is added again at the end.
                hoList.Add(item);
            }
                                    
            if (subBasinsCheckedMdel)
            {
                // There is one sub-model per distinct text of the model field. The key is the
                // value's text, so values with the same text share one sub-model.
                var subModelNameList = (from s in dataTable.AsEnumerable() select new { id = s[subBasinsModelSelected].ToString() }).Distinct().ToList();
                foreach (var subModelName in subModelNameList)
                {
                    // Example: group values A, B, A give two sub-models, A and B, each with its
                    // own junction and interface. Dictionary.Add would throw on a repeated key,
                    // which Distinct rules out.
                    var tempModel = RSModel.CreateObject(ObjectsType.Model);
                    tempModel.Description = subModelName.id.ToString();
                    hoList.Add(tempModel);
                    localDic.Add(subModelName.id.ToString(), tempModel);
                    localXDic.Add(subModelName.id.ToString(), new List<double>());
                    localYDic.Add(subModelName.id.ToString(), new List<double>());

                    var newJunction = RSModel.CreateObject(ObjectsType.Junction);
                    newJunction.X = 500;
                    newJunction.Y = 500;
                    newJunction.Description = "Junction " + tempModel.Description;
                    newJunction.Zone = "A";
                    localJDic.Add(subModelName.id.ToString(), newJunction);

                    var newInterface = RSModel.CreateObject(ObjectsType.GroupInterface);
                    newInterface.X = 550;
                    newInterface.Y = 500;
                    newInterface.Description = "GroupInterface " + tempModel.Description;
                    newInterface.Zone = "A";
                    localIDic.Add(subModelName.id.ToString(), newInterface);

                    if (subBasinsZoneChecked){
                        // The zone of the group junction and interface is taken from the first row
                        // of that group, matched on the same text as the group key.
                        DataRow[] rows = dataTable.AsEnumerable().Where(s => s[subBasinsModelSelected].ToString() == subModelName.id).ToArray();
                        if (rows.Length > 0)
                        {
                            newJunction.Zone = rows[0][subBasinZoneSelected].ToString();
                            newInterface.Zone = rows[0][subBasinZoneSelected].ToString();
                        }
                    }
                }
                // The group sub-models go into the target model. Their junctions and interfaces go
                // into the matching sub-model in the loop below.
                rsModel.AddObjects(hoList, localModel, true);

                foreach (var subModel in localDic.Values.OfType<RSMinerve.RS.HydroObjects.Base.Model>())
                {
                    // The group junction and interface are looked up by Description, which was set
                    // to the key string above, so the two must stay equal.
                    hoList = new List<HydroObject>() { localJDic[subModel.Description], localIDic[subModel.Description] };
                    rsModel.AddObjects(hoList, subModel, true);
                }
            }

            int num = 0;
            // A countdown for the progress message. Example: with 3 items the messages read
            // Remaining 3, then 2, then 1.
            int item2 = SubBasinItemsLayer.Count;
            foreach (MinerveLayer subBasinItemsLayer in SubBasinItemsLayer)
            {
                hoList = new List<HydroObject>();
                MessageInfo = "Subbasins creation process started. Remaining " + item2 + " objects.";
                item2--;
                // Validations ensured every item has a type. The type entry is only a template; a
                // new object is created here.
                HydroObject item3 = RSModel.CreateObject(subBasinItemsLayer.LayerHidroObject.Type);
                if (item3 != null)
                {
                    item3.Description = subBasinItemsLayer.LayerName;
                    // Index 0 is the map X and index 1 the map Y, as read throughout this class.
                    double[] array = dotGis.ItemCoordinates(subBasinItemsLayer.Index);
                    item3.X = (float)array[0];
                    // The map Y is negated because the diagram Y axis points down.
                    item3.Y = 0f - (float)array[1];
                    item3.Zone = "A";
                    // When no row has this RSFID, the object keeps the target model, gets no
                    // surface value and no Z value, and the zone step below has no row to read.
                    DataRow[] array2 = dataTable.Select("RSFID = '" + subBasinItemsLayer.Index + "'");
                    if (array2.Length > 0)
                    {
                        if (subBasinsCheckedMdel) {
                            // For grouped rows, localModel is switched to the row's sub-model, and
                            // the station, the links and the AddObjects call below go there. The
                            // coordinates are collected to centre that sub-model later.
                            localModel = (RSMinerve.RS.HydroObjects.Base.Model)localDic[array2[0][subBasinsModelSelected].ToString()];
                            localXDic[array2[0][subBasinsModelSelected].ToString()].Add((double)item3.X);
                            localYDic[array2[0][subBasinsModelSelected].ToString()].Add((double)item3.Y);
                        }

                        // Only the first Surface parameter receives the layer surface, because of
                        // the break.
                        foreach (Parameter parameter in item3.Parameters)
                        {
                            if (parameter.Type == CategoryEnum.Surface && SubBasinParametersChecked)
                            {
                                parameter.CustomValue = dotGis.ItemSurface(subBasinItemsLayer.Index);
                                break;
                            }
                        }
                    }
                    hoList.Add(item3);
                    num++;
                    // The returned table replaces the local reference, so later lookups in this
                    // loop use the table that AddGuid returns.
                    dataTable = dotGis.AddGuid(item3.Guid, subBasinItemsLayer.Index);
                    // The item's template is replaced by the real object, so the item now refers
                    // to the object in the model.
                    subBasinItemsLayer.LayerHidroObject = item3;
                    // The station sits just right of and above its sub-basin. Example: a sub-basin
                    // at (1000, -2000) gives a station at (1001, -2002).
                    Station station = new Station
                    {
                        X = (float)(item3.X + item3.X * 0.001),
                        Y = (float)(item3.Y - Math.Abs(item3.Y * 0.001)),
                        Description = "Station " + item3.Description,
                        Zone = "A"
                    };
                    // X and Y take the raw map coordinates without negation. Z comes from the
                    // chosen field.
                    foreach (Parameter parameter2 in station.Parameters)
                    {
                        if (parameter2.Name == parameterNameX && SubBasinParametersChecked)
                        {
                            parameter2.CustomValue = (double)dotGis.ItemCoordinates(subBasinItemsLayer.Index)[0];
                        }
                        if (parameter2.Name == parameterNameY && SubBasinParametersChecked)
                        {
                            parameter2.CustomValue = (double)dotGis.ItemCoordinates(subBasinItemsLayer.Index)[1];
                        }
                        if (parameter2.Name == parameterNameZ && array2.Length > 0 && subBasinsZChecked)
                        {
                            try
                            {
                                // A Z value that cannot be converted leaves the parameter as it
                                // was, because the exception is swallowed.
                                parameter2.CustomValue = Convert.ToDouble(array2[0][subBasinZSelected]);
                            }
                            catch
                            {
                            }
                        }
                    }
                    hoList.Add(station);
                    // The link goes into localModel, which for grouped rows was switched above to
                    // that row's sub-model.
                    RSModel.AddLink(localModel, station, item3);
                    // With grouping, the sub-model rather than each sub-basin is linked to the
                    // outlet, further down.
                    if (joinToJunction && !subBasinsCheckedMdel)
                    {
                        RSModel.AddLink(localModel, item3, item);
                    }
                    rsModel.AddObjects(hoList, localModel, true);
                    // The zone comes from the row only after AddObjects, and it overwrites the
                    // default "A" on both the sub-basin and its station. This reads array2[0], so
                    // it needs the RSFID lookup to have found a row.
                    if (subBasinsZoneChecked)
                    {
                        foreach (HydroObject item4 in hoList)
                        {
                            item4.Zone = array2[0][subBasinZoneSelected].ToString();
                        }
                    }
                    if (subBasinsCheckedMdel)
                    {
                        // The group junction is found through the sub-model's Description, which
                        // was set to the group key.
                        RSModel.AddLink(localModel, item3, localJDic[localModel.Description]);
                        // Only one data link from the sub-basin to its group junction is kept:
                        // entries 2 and then 1 are removed, highest index first so the lower index
                        // is not shifted. This assumes AddLink created at least three entries;
                        // with fewer, RemoveAt throws.
                        item3.DownLinks[0].UpDownDataLinks.RemoveAt(2);
                        item3.DownLinks[0].UpDownDataLinks.RemoveAt(1);
                    }
                }
            }
            // Without grouping the outlet junction is added after the sub-basins that link to it.
            if (joinToJunction && !subBasinsCheckedMdel)
            {
                hoList.Clear();
                hoList.Add(item);
                rsModel.AddObjects(hoList, localModel, true);
            }
            if (subBasinsCheckedMdel)
            {
                foreach (RSMinerve.RS.HydroObjects.Base.Model subModel in localDic.Values.OfType<RSMinerve.RS.HydroObjects.Base.Model>())
                {
                    // Average throws on a group with no sub-basins, but every group key comes from
                    // a row, so each list has at least one entry.
                    subModel.X = (float)localXDic[subModel.Description].Average();
                    subModel.Y = (float)localYDic[subModel.Description].Average();
                    var localJunction = localJDic[subModel.Description];
                    // The output entry pairs a display name, made of the output name, " down of "
                    // and the junction description, with the junction's first output parameter.
                    var localOutput = new Tuple<string, Parameter, bool>(localJunction.Outputs[0].Name + " down of " + localJunction.Description, localJunction.Outputs[0], true);
                    // The group junction output is exposed through the interface, so the sub-model
                    // has a downstream connection for CreateLinks.
                    RSModel.AddLinkToDownInterface(subModel, (GroupInterface)localIDic[subModel.Description], localJDic[subModel.Description], new List<Tuple<string, Parameter, bool>>() { localOutput }, new List<Tuple<string, Parameter, bool>>());
                    if (joinToJunction)
                    {
                        // The link is added in the sub-model's parent model, which holds both the
                        // sub-model and the outlet junction.
                        RSModel.AddLink(subModel.ParentModel, subModel, item);
                    }
                }

            }
            if (num > 0)
            {
                MessageInfo = num + " Subbasins created.";
            }
            // Returns true even when no sub-basin was created.
            return true;
        }

        /// <summary>
        /// Turns every row of the junction layer into a Junction, with no allocation step.
        /// Coordinates come from the row's RSFID value, converted with Convert.ToInt32. All the
        /// junctions are added in one AddObjects call after the loop.
        /// </summary>
        private bool CreateJunctions()
        {
            dotGis.SelectedLayerIndex = junctionsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return false;
            }
            if (!dataTable.Columns.Contains(rsModelGuid))
            {
                dataTable = dotGis.CreateColumn(rsModelGuid);
                if (dataTable == null)
                {
                    MessageInfo = "An error has ocurred when creating a new column in the Junctions layer.";
                    IsComputing = false;
                    return false;
                }
            }
            List<HydroObject> list = new List<HydroObject>();
            RSMinerve.RS.HydroObjects.Base.Model localModel = subModelSelected;
            int num = 0;
            int num2 = dataTable.Rows.Count;
            // foreach evaluates dataTable.Rows once, so reassigning dataTable inside the loop does
            // not change which rows are enumerated.
            foreach (DataRow item in dataTable.Rows)
            {
                MessageInfo = "Junctions creation process started. Remaining " + num2 + " objects.";
                num2--;
                HydroObject item2 = RSModel.CreateObject(ObjectsType.Junction);
                if (item2 != null)
                {
                    item2.Description = item[junctionsNameSelected].ToString();
                    double[] array = dotGis.ItemCoordinates(Convert.ToInt32(item["RSFID"]));
                    item2.X = (float)array[0];
                    item2.Y = 0f - (float)array[1];
                    item2.Zone = "A";
                    if (junctionsZoneChecked)
                    {
                        item2.Zone = item[junctionZoneSelected].ToString();
                    }
                    list.Add(item2);
                    num++;
                    dataTable = dotGis.AddGuid(item2.Guid, Convert.ToInt32(item["RSFID"]));
                }
            }
            rsModel.AddObjects(list, localModel, true);
            if (num > 0)
            {
                MessageInfo = num + " Juntions created.";
            }
            return true;
        }

        /// <summary>
        /// Creates one object per river item, using the item's allocated type. When the RSFID row
        /// is found, the zone and the first Length parameter, set from the layer's river length,
        /// are filled in from it. All the rivers are added in one AddObjects call.
        /// </summary>
        private bool CreateRivers()
        {
            dotGis.SelectedLayerIndex = riversSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            CurrentShapeTable = dataTable;
            if (dataTable == null)
            {
                return false;
            }
            if (!dataTable.Columns.Contains(rsModelGuid))
            {
                dataTable = dotGis.CreateColumn(rsModelGuid);
                if (dataTable == null)
                {
                    MessageInfo = "An error has ocurred when creating a new column in the Rivers layer.";
                    IsComputing = false;
                    return false;
                }
            }
            List<HydroObject> list = new List<HydroObject>();
            RSMinerve.RS.HydroObjects.Base.Model localModel = subModelSelected;
            int num = 0;
            // The countdown starts from the row count, which equals the item count because items
            // are built one per row.
            int num2 = dataTable.Rows.Count;
            foreach (MinerveLayer riverItemsLayer in RiverItemsLayer)
            {
                MessageInfo = "Rivers creation process started. Remaining " + num2 + " objects.";
                num2--;
                HydroObject item = RSModel.CreateObject(riverItemsLayer.LayerHidroObject.Type);
                if (item != null)
                {
                    item.Description = riverItemsLayer.LayerName;
                    double[] array = dotGis.ItemCoordinates(riverItemsLayer.Index);
                    item.X = (float)array[0];
                    item.Y = 0f - (float)array[1];
                    item.Zone = "A";
                    DataRow[] array2 = dataTable.Select("RSFID = '" + riverItemsLayer.Index + "'");
                    if (array2.Length > 0)
                    {
                        if (riversZoneChecked)
                            item.Zone = array2[0][riversZoneSelected].ToString();
                        foreach (Parameter parameter in item.Parameters)
                        {
                            if (parameter.Type == CategoryEnum.Length && RiverParameterChecked)
                            {
                                parameter.CustomValue = dotGis.RiverLength(riverItemsLayer.Index);
                                break;
                            }
                        }
                    }
                    list.Add(item);
                    num++;
                    dataTable = dotGis.AddGuid(item.Guid, riverItemsLayer.Index);
                }
            }
            rsModel.AddObjects(list, localModel, true);
            if (num > 0)
            {
                MessageInfo = num + " Rivers created.";
            }
            return true;
        }

        /// <summary>
        /// Makes the links in three passes: sub-basins to their downstream junction or river,
        /// junctions to their downstream river or junction, and rivers to their downstream junction
        /// or river. Both ends are resolved through the ModelGuid column. Every link is added in
        /// SubModelSelected.
        /// </summary>
        private bool CreateLinks()
        {
            dotGis.SelectedLayerIndex = subBasinsSelected;
            DataTable dataTable = dotGis.SelectedLayerTable;
            DataTable dataTable2 = null;
            if (CheckedJunctions) {
                dotGis.SelectedLayerIndex = junctionsSelected;
                dataTable2 = dotGis.SelectedLayerTable;
                // When both layers are in use, CurrentShapeTable ends on the rivers table.
                CurrentShapeTable = dataTable2;
            }
            DataTable dataTable3 = null;
            if (CheckedRivers) { 
                dotGis.SelectedLayerIndex = riversSelected;
                dataTable3 = dotGis.SelectedLayerTable;
                CurrentShapeTable = dataTable3;
            }
            RSMinerve.RS.HydroObjects.Base.Model localModel = subModelSelected;
            // The sub-basin table has a ModelGuid column here, because CreateSubbasins creates it
            // when it is missing.
            foreach (DataRow row in dataTable.Rows)
            {
                HydroObject fromStringGuid = GetHydroObjectFromStringGuid(row[rsModelGuid].ToString());
                if (fromStringGuid != null)
                {
                    if (subBasinsCheckedMdel)
                    {
                        // With grouping on, the link is made from the sub-model rather than the
                        // sub-basin. Once one row has linked its sub-model, the other rows of the
                        // same group are skipped, so a sub-model only follows the first of its
                        // rows that reaches this point.
                        fromStringGuid = fromStringGuid.ParentModel;
                        if (fromStringGuid.DownLinks.Count > 0) {
                            continue;
                        }
                    }
                    // The junction ID field of the sub-basin is looked up in the junctions layer
                    // when junctions are on, and otherwise in the rivers layer by river ID. Only
                    // the first match is used, which is why IDValidations requires the IDs to be
                    // unique.
                    DataRow[] array = CheckedJunctions ? dataTable2.Select(junctionsIDSelected + " = '" + EscapeFilterValue(row[subBasinsJunctionSelected].ToString()) + "'") : dataTable3.Select(riversIDSelected + " = '" + EscapeFilterValue(row[subBasinsJunctionSelected].ToString()) + "'");
                    if (array.Length > 0)
                    {
                        HydroObject fromStringGuid2 = GetHydroObjectFromStringGuid(array[0][rsModelGuid].ToString());
                        if (fromStringGuid2 != null)
                        {
                            // Example: a sub-basin row whose downstream field holds J1 links to
                            // the object whose GUID is stored on the junction row with ID J1.
                            RSModel.AddLink(localModel, fromStringGuid, fromStringGuid2);

                            if (!subBasinsCheckedMdel)
                            {
                                // The count is taken after AddLink, which creates this
                                // DownLinks[0] entry.
                                int num = fromStringGuid.DownLinks[0].UpDownDataLinks.Count;
                                // Every data link after index 0 is removed, walking down from the
                                // end so indices stay valid. Example: with 3 entries, indices 2
                                // and 1 are removed and only entry 0 remains.
                                for (int i = num - 1; i > 0; i--)
                                {
                                    fromStringGuid.DownLinks[0].UpDownDataLinks.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
            }
            if (CheckedJunctions) { 
                foreach (DataRow row2 in dataTable2.Rows)
                {
                    HydroObject fromStringGuid3 = GetHydroObjectFromStringGuid(row2[rsModelGuid].ToString());
                    if (fromStringGuid3 != null)
                    {
                        // The downstream ID is read as text and compared as quoted text in the
                        // filter, like the sub-basin lookup.
                        string text = row2[junctionsRiverSelected].ToString();
                        // An empty downstream field marks an outlet, so the row is skipped rather
                        // than matched against an ID.
                        if (text.Equals(string.Empty))
                        {
                            continue;
                        }
                        DataRow[] array2 = CheckedRivers ? dataTable3.Select(riversIDSelected + " = '" + EscapeFilterValue(text) + "'") : dataTable2.Select(junctionsIDSelected + " = '" + EscapeFilterValue(text) + "'");
                        if (array2.Length > 0)
                        {
                            HydroObject fromStringGuid4 = GetHydroObjectFromStringGuid(array2[0][rsModelGuid].ToString());
                            // A junction whose downstream ID points to itself is not linked to
                            // itself.
                            if (fromStringGuid4 != null && fromStringGuid3 != fromStringGuid4)
                            {
                                RSModel.AddLink(localModel, fromStringGuid3, fromStringGuid4);
                            }
                        }
                    }
                }
            }
            if (CheckedRivers) { 
                foreach (DataRow row3 in dataTable3.Rows)
                {
                    HydroObject fromStringGuid5 = GetHydroObjectFromStringGuid(row3[rsModelGuid].ToString());
                    if (fromStringGuid5 != null)
                    {
                        string text2 = row3[riversJunctionsSelected].ToString();
                        // An empty downstream field marks an outlet, so the row is skipped rather
                        // than matched against an ID.
                        if (text2.Equals(string.Empty))
                        {
                            continue;
                        }
                        DataRow[] array3 = CheckedJunctions ? dataTable2.Select(junctionsIDSelected + " = '" + EscapeFilterValue(text2) + "'") : dataTable3.Select(riversIDSelected + " = '" + EscapeFilterValue(text2) + "'");
                        if (array3.Length > 0)
                        {
                            HydroObject fromStringGuid6 = GetHydroObjectFromStringGuid(array3[0][rsModelGuid].ToString());
                            // A river whose downstream ID is its own ID is not linked to itself.
                            if (fromStringGuid6 != null && fromStringGuid6 != fromStringGuid5)
                            {
                                RSModel.AddLink(localModel, fromStringGuid5, fromStringGuid6);
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rescales the diagram positions of the target model's objects. Objects found directly in
        /// a layer take their map position scaled into a square of side localXDisp. Stations and
        /// junctions without their own row are offset from the object they are tied to. With
        /// grouping, the same runs for each sub-model, and then the sub-models are placed by their
        /// scaled centroids. The selected layer is restored at the end.
        /// </summary>
        private void NormalizeCoordinates()
        {
            this.MessageInfo = "Normalizing coordinates...";
            RSMinerve.RS.HydroObjects.Base.Model localModel = subModelSelected;

            double localXDisp = 1000;
            double localYDisp = 1000;

            // Counts only the top-level objects of the target model, so grouped sub-basins do not
            // enlarge the drawing area.
            int numObj = localModel.Objects.Count;

            if (numObj > 25)
            {
                // Above 25 objects the drawing area grows with the square root of the count.
                // Example: 100 objects gives sqrt(40000*100) = 2000 units a side, against the
                // fixed 1000 for 25 or fewer.
                double localSurface = System.Math.Sqrt(40000 * numObj);

                localXDisp = localSurface;
                localYDisp = localSurface;
            }

            int currentLayer = this.dotGis.SelectedLayerIndex;
            bool localCic = true;
            Dictionary<RSMinerve.RS.HydroObjects.Base.Model, double[]> localCalcuDic = new Dictionary<RSMinerve.RS.HydroObjects.Base.Model, double[]>();
            // Used only for the progress message. With grouping it also counts the contents of
            // each sub-model.
            var localObj = numObj;
            if (subBasinsCheckedMdel){
                foreach (RSMinerve.RS.HydroObjects.Base.HydroObject obj in localModel.Objects)
                {
                    if (obj.Type == ObjectsType.Model){
                        localObj = localObj + ((RSMinerve.RS.HydroObjects.Base.Model)obj).Objects.Count;
                    }
                }
            }

            var localTableDic = new Dictionary<int, DataTable>();
            // One copy per layer index. An object may be found in any layer that has a ModelGuid
            // column.
            for (int i = 0; i <= this.dotGis.NameOfLayerList.Count - 1; i++)
            {
                this.dotGis.SelectedLayerIndex = i;
                // Copies of the layer tables are taken, so the lookups inside the loop work on a
                // snapshot while SelectedLayerIndex is being switched.
                DataTable dataTable = this.dotGis.SelectedLayerTable.Copy();

                localTableDic.Add(i, dataTable);
            }
            // The first pass lays out the selected model. With grouping on, each later pass picks
            // a non-empty sub-model that has no centroid yet in localCalcuDic, and the loop ends
            // when none is left.
            do
            {
                List<double> localXList = new List<double>();
                List<double> localYList = new List<double>();
                List<bool> localBList = new List<bool>();
                var localIDList = new Dictionary<Guid, Guid>();
                foreach (HydroObject hydroObject in localModel.Objects)
                {                     
                    DataRow[] selectedRows = null;
                    bool localBool = false;
                    bool localBool2 = false;
                    bool localBool3 = false;
                    // The first layer with a match wins. Its index is selected before breaking, so
                    // ItemCoordinates below is called with that layer selected.
                    foreach (KeyValuePair<int, DataTable> localDic in localTableDic)
                    {
                        DataTable localDataTable = localDic.Value;
                        if (localDataTable.Columns.Contains(rsModelGuid))
                        {
                            selectedRows = localDataTable.Select(rsModelGuid + " = '" + hydroObject.Guid.ToString() + "'");
                            // Each localBool flag marks an object placed through another object (a
                            // station, an interface or a junction) instead of by its own row.
                            if (selectedRows.Length == 0 && (hydroObject.Type == ObjectsType.GroupInterface))
                            {
                                // A group interface has no row of its own, so it is placed by the
                                // object two links upstream: interface, then the group junction,
                                // then one of the sub-basins feeding it. This needs UpLinks[0] on
                                // both the interface and that junction, or the indexer throws.
                                selectedRows = localDataTable.Select(rsModelGuid + " = '" + hydroObject.UpLinks[0].UpObject.UpLinks[0].UpObject.Guid.ToString() + "'");
                                if (selectedRows.Length > 0)
                                {
                                    localBool2 = true;
                                    localIDList.Add(hydroObject.Guid, hydroObject.UpLinks[0].UpObject.UpLinks[0].UpObject.Guid);
                                }
                            }
                            else if (selectedRows.Length == 0 && hydroObject.Type == ObjectsType.Station && hydroObject.DownLinks.Count > 0)
                            {
                                selectedRows = localDataTable.Select(rsModelGuid + " = '" + hydroObject.DownLinks[0].DownObject.Guid.ToString() + "'");
                                if (selectedRows.Length > 0)
                                {
                                    localBool = true;
                                    localIDList.Add(hydroObject.Guid, hydroObject.DownLinks[0].DownObject.Guid);
                                }
                            }
                            else if (selectedRows.Length == 0 && hydroObject.Type == ObjectsType.Junction && hydroObject.UpLinks.Count > 0)
                            {
                                selectedRows = localDataTable.Select(rsModelGuid + " = '" + hydroObject.UpLinks[0].UpObject.Guid.ToString() + "'");
                                if (selectedRows.Length > 0)
                                {
                                    localBool3 = true;
                                    localIDList.Add(hydroObject.Guid, hydroObject.UpLinks[0].UpObject.Guid);
                                }
                            }
                            if (selectedRows.Length > 0)
                            {
                                localObj--;
                                this.dotGis.SelectedLayerIndex = localDic.Key;
                                this.MessageInfo = "Normalizing coordinates... Remaining " + localObj + " objects.";
                                break;
                            }
                            else
                            {
                                // The flags are reset so that a partial match in one layer does
                                // not carry over to the next one.
                                localBool = false;
                                localBool2 = false;
                                localBool3 = false;
                            }
                        }
                    }
                    // An object found in no layer gets no scaled position. Its Guid.Empty entry
                    // has it moved below the others afterwards.
                    if (selectedRows == null || selectedRows.Length == 0)
                    {
                        localBList.Add(false);
                        localIDList.Add(hydroObject.Guid, Guid.Empty);
                    }
                    else
                    {
                        if (localBool || localBool2 || localBool3)
                        {
                            localBList.Add(false);
                        }
                        else
                        {
                            localBList.Add(true);
                        }
                        if (!localBool && !localBool2 && !localBool3)
                        {
                            // Only objects found by their own GUID add coordinates. The Y is
                            // negated as at creation, so the ranges below are in diagram
                            // orientation.
                            int num = Convert.ToInt32(selectedRows[0]["RSFID"].ToString());
                            double[] array = dotGis.ItemCoordinates(num);
                            localXList.Add(array[0]);
                            localYList.Add(-array[1]);
                        }
                    }
                }
                if (localXList.Any())
                {
                    double[] localCalcu = new double[2];
                    localCalcu[0] = localXList.Average();
                    localCalcu[1] = localYList.Average();
                    // The centroid of the unscaled coordinates is stored for each laid-out model
                    // and used at the end to place sub-models against each other.
                    localCalcuDic.Add(localModel, localCalcu);
                    double localDelX = localXList.Max() - localXList.Min();
                    double localDelY = localYList.Max() - localYList.Min();
                    double localMax = 0;
                    double localMin = 0;
                    // localMax and localMin are only set when one range is strictly larger than
                    // the other.
                    if (localDelX > localDelY)
                    {
                        localMax = localXList.Max();
                        localMin = localXList.Min();
                    }
                    else if (localDelY > localDelX)
                    {
                        localMax = localYList.Max();
                        localMin = localYList.Min();
                    }
                    // When every X is the same, all objects are put at the centre of the span.
                    // When the X range is non-zero but equals the Y range, localMax and localMin
                    // both stay 0 and the division below is by zero.
                    if (localDelX == 0)
                    {
                        for (int i = 0; i <= localXList.Count - 1; i++)
                        {
                            localXList[i] = localXDisp / 2;
                            localYList[i] = localYDisp / 2;
                        }
                    }
                    else
                    {
                        double localMinX = localXList.Min();
                        double localMinY = localYList.Min();
                        for (int i = 0; i <= localXList.Count - 1; i++)
                        {
                            // Both axes are divided by the range of the wider axis, so the aspect
                            // ratio is kept. Example: an X range of 0..200 and a Y range of 0..50
                            // with a 1000 span map to 0..1000 and 0..250.
                            localXList[i] = (localXList[i] - localMinX) * localXDisp / (localMax - localMin);
                            localYList[i] = (localYList[i] - localMinY) * localYDisp / (localMax - localMin);
                        }
                    }
                    int localInt = 0;
                    int localInt2 = 0;
                    foreach (RSMinerve.RS.HydroObjects.Base.HydroObject hydroObject2 in localModel.Objects)
                    {
                        // localBList runs in step with localModel.Objects, so the n-th flagged
                        // object takes the n-th scaled coordinate. Objects placed through a linked
                        // object, or not found at all, are skipped here and positioned afterwards.
                        if (localBList[localInt2])
                        {
                            hydroObject2.X = (float)localXList[localInt];
                            hydroObject2.Y = (float)localYList[localInt];
                            localInt++;
                        }
                        localInt2++;
                    }
                }
                // Dependent objects are placed after the scaled positions are written, so they
                // take offsets from final coordinates. Objects with their own row have no entry
                // here.
                foreach (var localDic2 in localIDList)
                {
                    var localHydroObject = rsModel.Find(localDic2.Key);
                    // An object found in no layer is moved 100 units below the lowest object
                    // currently in the model.
                    if (localDic2.Value == System.Guid.Empty)
                    {
                        // Example: if the largest Y in the model is 800, the object goes to Y 900
                        // and its X is left unchanged.
                        localHydroObject.Y = localModel.Objects.Max(ho => ho.Y) + 100;
                    }
                    else
                    {
                        var localHydroObjectToGetCoord = rsModel.Find(localDic2.Value);
                        if (localHydroObject.Type == ObjectsType.Junction)
                        {
                            // A junction is placed 250 units to the right of the object upstream
                            // of it, and a station 100 units to the right of its sub-basin, at the
                            // same height.
                            localHydroObject.X = localHydroObjectToGetCoord.X + 250;
                        }
                        if (localHydroObject.Type == ObjectsType.Station)
                        {
                            localHydroObject.X = localHydroObjectToGetCoord.X + 100;
                        }
                        localHydroObject.Y = localHydroObjectToGetCoord.Y;
                    }
                }
                // Without grouping a single pass is made.
                if (!subBasinsCheckedMdel)
                {
                    localCic = false;
                }
                if (localCic)
                {
                    // Each search starts again from the target model and takes the first sub-model
                    // that is not empty and not yet laid out.
                    localModel = subModelSelected;
                    bool localBool = false;
                    foreach (RSMinerve.RS.HydroObjects.Base.HydroObject hydroObject3 in localModel.Objects)
                    {
                        if (hydroObject3.Type == ObjectsType.Model)
                        {
                            localModel = (RSMinerve.RS.HydroObjects.Base.Model)hydroObject3;
                            if (localModel.Objects.Any())
                            {
                                if (!localCalcuDic.ContainsKey((RSMinerve.RS.HydroObjects.Base.Model)hydroObject3))
                                {
                                    localBool = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!localBool)
                    {
                        localCic = false;
                        localModel = subModelSelected;
                    }
                }
            } while (localCic);

            // Each sub-model is then placed in its parent at the scaled centroid of its own
            // contents, using the same scaling rule as above. This block does not check that
            // localCalcuDic has any entries, and Max on an empty list throws.
            if (subBasinsCheckedMdel)
            {
                var localXlist = new List<double>();
                var localYlist = new List<double>();
                var localRefList = new Dictionary<RSMinerve.RS.HydroObjects.Base.Model, int>();
                int localInt = 0;
                // Every laid-out model, including the target model from the first pass, adds its
                // centroid. localRefList maps each model to its position in the two lists.
                foreach (var localResult in localCalcuDic)
                {
                    localXlist.Add(localResult.Value[0]);
                    localYlist.Add(localResult.Value[1]);
                    localRefList.Add(localResult.Key, localInt);
                    localInt += 1;
                }
                double localDelX = localXlist.Max() - localXlist.Min();
                double localDelY = localYlist.Max() - localYlist.Min();
                double localMax = 0;
                double localMin = 0;
                if (localDelX > localDelY)
                {
                    localMax = localXlist.Max();
                    localMin = localXlist.Min();
                }
                else if (localDelY > localDelX)
                {
                    localMax = localYlist.Max();
                    localMin = localYlist.Min();
                }
                if (localDelX == 0)
                {
                    for (int i = 0; i <= localXlist.Count - 1; i++)
                    {
                        localXlist[i] = localXDisp / 2;
                        localYlist[i] = localYDisp / 2;
                    }
                }
                else
                {
                    double localMinX = localXlist.Min();
                    double localMinY = localYlist.Min();
                    for (int i = 0; i <= localXlist.Count - 1; i++)
                    {
                        localXlist[i] = (localXlist[i] - localMinX) * localXDisp / (localMax - localMin);
                        localYlist[i] = (localYlist[i] - localMinY) * localYDisp / (localMax - localMin);
                    }
                }
                // localModel is the target model again here, so only its direct sub-models are
                // moved. The target model's own centroid is part of the scaling but is not
                // assigned.
                foreach (var localHydroObject in localModel.Objects)
                {
                    if (localHydroObject.Type == ObjectsType.Model && ((RSMinerve.RS.HydroObjects.Base.Model)localHydroObject).Objects.Any())
                    {
                        var localInt2 = localRefList[(RSMinerve.RS.HydroObjects.Base.Model)localHydroObject];
                        localHydroObject.X = (float)localXlist[localInt2];
                        localHydroObject.Y = (float)localYlist[localInt2];
                    }
                }
            }
            // The layer selected before this method ran is selected again, and its table is shown.
            if (currentLayer != -1)
            {
                this.dotGis.SelectedLayerIndex = currentLayer;
            }
            var newTable = this.dotGis.SelectedLayerTable;
            CurrentShapeTable = newTable;
        }

        #endregion

        /// <summary>
        /// Handles both layer-change and layer-deletion events. It saves every role's choices,
        /// refreshes ShapeList, finds each chosen layer again by path and reassigns it, which
        /// rebuilds items and fields, and then restores the saved fields and item types. Roles
        /// whose layer is gone go to -1, and DefaultNames may then fill them.
        /// </summary>
        private void LayersChanged(object sender, EventArgs e)
        {
            int layerSelected = dotGis.SelectedLayerIndex;

            // The choices are saved before ShapeList is rebuilt, because the reselection below
            // runs the setters that clear fields and items.
            int localSubBasinsSelected = subBasinsSelected;
            string localSubBasinsNameSelected = subBasinsNameSelected;
            string localSubBasinsJunctionSelected = subBasinsJunctionSelected;
            bool localSubBasinsChecked = subBasinsCheckedMdel;
            string localSubBasinsModelSelected = subBasinsModelSelected;
            // Runs in step with SubBasinItemsLayer. A value of -1 cast to ObjectsType marks an
            // item without an allocated type.
            List<ObjectsType> localSubBasinsTypeList = new List<ObjectsType>();
            foreach (MinerveLayer subBasinItemsLayer in SubBasinItemsLayer)
            {
                if (subBasinItemsLayer.LayerHidroObject != null)
                {
                    localSubBasinsTypeList.Add(subBasinItemsLayer.LayerHidroObject.Type);
                }
                else
                {
                    localSubBasinsTypeList.Add((ObjectsType)(-1));

                }
            }

            int localJunctionsSelected = junctionsSelected;
            string localJunctionsNameSelected = junctionsNameSelected;
            string localJunctionsRiversSelected = junctionsRiverSelected;
            string localJunctionIDSelected = junctionsIDSelected;

            int localRiversSelected = riversSelected;
            string localRiversNameSelected = riversNameSelected;
            string localRiversJunctionSelected = riversJunctionsSelected;
            string localRiversIDSelected = riversIDSelected;
            List<ObjectsType> localRiverTypeList = new List<ObjectsType>();
            foreach (MinerveLayer riverItemsLayer in RiverItemsLayer)
            {
                if (riverItemsLayer.LayerHidroObject != null)
                {
                    localRiverTypeList.Add(riverItemsLayer.LayerHidroObject.Type);
                }
                else
                {
                    localRiverTypeList.Add((ObjectsType)(-1));
                }
            }

            ShapeList.Clear();
            ShapeList.AddRange(dotGis.NameOfLayerList);

            string[] paths = dotGis.GetLayerPaths();
            if (localSubBasinsSelected != -1)
            {
                bool localBool = false;
                for (int i = 0; i < paths.Count(); i++)
                {
                    // The layer is matched by file path, because its index can change after layers
                    // are added or removed.
                    if (subBasinPathSelected == paths[i])
                    {
                        localBool = true;
                        // Reassigning the index reruns the setter, which builds new placeholder
                        // items and default fields. The saved choices then overwrite those
                        // defaults.
                        SubBasinsSelected = i;
                        SubBasinsNameSelected = localSubBasinsNameSelected;
                        SubBasinsJunctionSelected = localSubBasinsJunctionSelected;
                        if (localSubBasinsChecked)
                        {
                            // Only a true value needs restoring, because the setter changes this
                            // flag only when the index is -1.
                            SubBasinsCheckedMdel = localSubBasinsChecked;
                        }
                        int localInt = 0;
                        foreach (MinerveLayer subBasinItemsLayer in SubBasinItemsLayer)
                        {
                            if (localSubBasinsTypeList.ElementAt(localInt) != (ObjectsType)(-1))
                            {
                                // A new object of the saved type is created for each item. This
                                // assumes the item count did not change.
                                subBasinItemsLayer.LayerHidroObject = RSModel.CreateObject(localSubBasinsTypeList.ElementAt(localInt));
                            }
                            localInt++;
                        }
                    }
                }
                if (!localBool)
                {
                    // The layer no longer exists, so the role is cleared through the setter.
                    // DefaultNames at the end may pick another layer for it.
                    SubBasinsSelected = -1;
                }
            }
            if (localJunctionsSelected != -1)
            {
                bool localBool = false;
                for (int i = 0; i < paths.Count(); i++)
                {
                    if (junctionPathSelected == paths[i])
                    {
                        localBool = true;
                        JunctionsSelected = i;
                        JunctionsNameSelected = localJunctionsNameSelected;
                        JunctionsIDSelected = localJunctionIDSelected;
                        JunctionsRiverSelected = localJunctionsRiversSelected;
                    }
                }
                if (!localBool)
                {
                    JunctionsSelected = -1;
                }
            }
            if (localRiversSelected != -1)
            {
                bool localBool = false;
                for (int i = 0; i < paths.Count(); i++)
                {
                    if (riverPathSelected == paths[i])
                    {
                        localBool = true;
                        RiversSelected = i;
                        RiversNameSelected = localRiversNameSelected;
                        RiverIDSelected = localRiversIDSelected;
                        RiverJunctionSelected = localRiversJunctionSelected;
                        if (RiverItemsLayer != null)
                        {
                            int localInt = 0;
                            foreach (MinerveLayer riverItemsLayer in RiverItemsLayer)
                            {
                                if (localRiverTypeList.ElementAt(localInt) != (ObjectsType)(-1))
                                {
                                    riverItemsLayer.LayerHidroObject = RSModel.CreateObject(localRiverTypeList.ElementAt(localInt));
                                }
                                localInt++;
                            }
                        }
                    }
                }
                if (!localBool)
                {
                    RiversSelected = -1;
                }
            }
            // The setters above changed dotGis's selection, so the layer that was selected before
            // is selected again. With none, the first layer is selected when any exist.
            if (layerSelected != -1)
            {
                dotGis.SelectedLayerIndex = layerSelected;

            }
            else
            {
                if (dotGis.LayerNumber > 0)
                {
                    dotGis.SelectedLayerIndex = 0;
                }
            }
            DefaultNames();

        }

        /// <summary>
        /// Resets the creation options to their defaults when a new project becomes active. Layer
        /// and field choices are left as they are, while the sub-model list is rebuilt from the new
        /// project.
        /// </summary>
        private void ActiveProjectChanged(object sender, RSMinerve.RS.Events.ActiveProjectChangedEventArgs e)
        {
            if (e.NewProject != null)
            {
                UpdateSubModels();
                CheckedJunctions = true;
                CheckedRivers = true;
                // The auto-properties raise no notification themselves, so these explicit raises
                // update their bindings.
                OnPropertyChanged(() => CheckedJunctions);
                OnPropertyChanged(() => CheckedRivers);
                RiverParameterChecked = true;
                SubBasinParametersChecked = true;
                OnPropertyChanged(() => RiverParameterChecked);
                OnPropertyChanged(() => SubBasinParametersChecked);
                JunctionsZoneChecked = false;
                RiversZoneChecked = false;
                SubBasinsZoneChecked = false;
                OnPropertyChanged(() => JunctionsZoneChecked);
                OnPropertyChanged(() => RiversZoneChecked);
                OnPropertyChanged(() => SubBasinsZoneChecked);
                SubBasinsZChecked = false;
                SubBasinsCheckedMdel = false;
                OnPropertyChanged(() => SubBasinsZChecked);
                OnPropertyChanged(() => SubBasinsCheckedMdel);
                SelectedHMType = HMTypes.FirstOrDefault();
                SelectedRiverType = RiverTypes.FirstOrDefault();
                OnPropertyChanged(() => SelectedHMType);
                OnPropertyChanged(() => SelectedRiverType);
            }
        }

        #region Ribbon buttons

        #region Create Model

        /// <summary>
        /// CanExecute is always true, so the command is always enabled. Missing input is reported
        /// through MessageInfo by Validations.
        /// </summary>
        public ICommand CreateModelCommand
        {
            get
            {
                if (createModelCommand == null)
                {
                    createModelCommand = new RelayCommand((param) => AsyncCreateModel(),
                                                  (param) => CanCreateModelCommand);
                }
                return createModelCommand;
            }
        }

        private bool CanCreateModelCommand
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// After ConfigureAwait(false), the continuation may run on a pool thread, so the status
        /// event and IsComputing can be raised off the UI thread. The finished notice is also
        /// published when a validation stops CreateModel, because that path returns normally and
        /// leaves its reason in MessageInfo.
        /// </summary>
        private async void AsyncCreateModel()
        {
            try
            {
                // The work runs off the UI thread, so property changes are raised from a
                // background thread. IsComputing is reset after the work, whether or not it fails.
                await Task.Run(() => CreateModel()).ConfigureAwait(false);
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Creation model finished."));
            }
            catch (Exception ex)
            {
                MessageInfo = "";
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Some error creating model has occurred. Maybe the ID link is badly assigned. " + ex.Message.ToString()));
                IsComputing = false;
                // The exception is rethrown from an async void method, so it goes to the
                // synchronization context rather than to a caller.
                throw;
            }
            IsComputing = false;
        }

        /// <summary>
        /// Each step returns false to stop the sequence. Objects created by earlier steps are not
        /// removed when a later step stops it.
        /// </summary>
        private void CreateModel()
        {
            // IsComputing is set here, inside the background task, before any check runs.
            IsComputing = true;
            if (!Validations())
                return;
            if (!IDValidations())
                return;
            if (!CreateSubbasins())
                return;
            if (CheckedJunctions && !CreateJunctions())
                return;
            if (CheckedRivers && !CreateRivers())
                return;
            // Coordinates are normalized before the links are made, so the layout is based on map
            // positions, and stations and junctions take their offsets from the object they are
            // tied to.
            NormalizeCoordinates();

            // Links are only made when junctions or rivers exist.
            if (!OnlySubBasins)
                if (!CreateLinks())
                    return;

            MessageInfo = "";
        }

        #endregion

        #region Allocate Subbasin

        public ICommand AllocateSubBasinCommand
        {
            get
            {
                if (allocateSubBasinCommand == null)
                {
                    allocateSubBasinCommand = new RelayCommand((param) => AllocateSubBasin(),
                                                  (param) => CanAllocateSubBasinCommand);
                }
                return allocateSubBasinCommand;
            }
        }

        private bool CanAllocateSubBasinCommand
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gives every selected sub-basin item the current SelectedHMType. An empty item list means
        /// no sub-basin layer is chosen, or its table was null.
        /// </summary>
        private void AllocateSubBasin()
        {
            if (!SubBasinItemsLayer.Any())
            {
                MessageInfo = "You need to select one layer for subbasins.";
            }
            else
            {
                var local = 0;
                foreach (MinerveLayer item in SubBasinItemsLayer)
                {
                    if (item.IsSelected)
                    {
                        // Items share the selected template instance; it is only used for its
                        // Type.
                        item.LayerHidroObject = this.SelectedHMType;
                        local++;
                    }
                }
                // The message is cleared when at least one item was allocated. Otherwise the user
                // is told to select items first.
                MessageInfo = local > 0 ? "" : "You need to select the subbasins to allocate before clicking on the Allocate button.";
            }
        }
        #endregion

        #region Allocate Rivers

        public ICommand AllocateRiverCommand
        {
            get
            {
                if (allocateRiverCommand == null)
                {
                    allocateRiverCommand = new RelayCommand((param) => AllocateRiver(),
                                                  (param) => CanAllocateRiverCommand);
                }
                return allocateRiverCommand;
            }
        }

        private bool CanAllocateRiverCommand
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Same as AllocateSubBasin, but for river items with SelectedRiverType.
        /// </summary>
        private void AllocateRiver()
        {
            if (!RiverItemsLayer.Any())
            {
                MessageInfo = "You need to select one layer for rivers.";
            }
            else
            {
                var local = 0;
                foreach (MinerveLayer item in RiverItemsLayer)
                {
                    if (item.IsSelected)
                    {
                        item.LayerHidroObject = this.SelectedRiverType;
                        local++;
                    }
                }
                MessageInfo = local > 0 ? "" : "You need to select the rivers to allocate before clicking on the Allocate button.";
            }
        }
        #endregion
        #endregion      
    }
}
