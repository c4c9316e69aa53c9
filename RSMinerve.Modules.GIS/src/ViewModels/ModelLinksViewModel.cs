/*
 * Links the rows of the GIS layer selected in dotsGis to hydrological objects of the active
 * project, in both directions. The constructor fills the column lists and filter lists from
 * dotsGis and RSModel, and subscribes to project changes and object-collection changes so those
 * lists are rebuilt when the model changes. Each command runs its worker (CreatingModel,
 * RemovingElements, Linking, DesLinking, AutoLinking or ExportingParameters) on a pool thread. A
 * row is linked by writing the object's Guid into the layer's ModelGuid column through dotsGis,
 * and the MinerveLayer items of ItemsLayer mirror that link. Every worker except
 * ExportingParameters ends by calling ExportSelectionChanged, which picks the export object type
 * and rebuilds the parameter rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Infrastructure;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using RSMinerve.Base;
using RSMinerve.DotSpatialC;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// Holds the shared state for three workflows on the selected layer: creating objects from
    /// rows, linking rows to existing objects, and writing row values into object parameters. The
    /// ObservableCollection properties have getters only, so the view always binds the same
    /// instances and the methods refill them in place. Because the instances are never replaced,
    /// the collection synchronization set up in the constructor stays attached to them.
    /// </summary>
    public class ModelLinksViewModel : BindableBase
    {
        #region Private Fields
        /// <summary>
        /// Model RS
        /// </summary>
        private RSModel rsModel;

        /// <summary>
        /// Service to aggregate events between view and view model.
        /// </summary>
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// DotGis
        /// </summary>
        private DotGis dotsGis;

        /// <summary>
        /// Columns Name
        /// </summary>
        private List<string> columnsName;

        /// <summary>
        /// SelectedX
        /// </summary>
        private string selectedX;

        /// <summary>
        /// SelectedY
        /// </summary>
        private string selectedY;

        private string selectedZ;

        /// <summary>
        /// SelectedColumnName
        /// </summary>
        private int selectedColumnName;

        /// <summary>
        /// IsComputing
        /// </summary>
        private bool isComputing;

        /// <summary>
        /// Action Message
        /// </summary>
        private string actionMessageCreate;       
        
        /// <summary>
        /// SelectedHydroObjectFilter
        /// </summary>
        private HydroObject selectedHydroObjectFilterCreate;

        /// <summary>
        /// SelectedSubModel
        /// </summary>
        private HydroObject selectedSubModel;

        /// <summary>
        /// CreateNewSubModel
        /// </summary>
        private bool createNewSubModel;

        /// <summary>
        /// Create Model Command
        /// </summary>
        private ICommand createModelCommand;

        /// <summary>
        /// Remove Elements Command
        /// </summary>
        private ICommand removeElementsCommand;

        /// <summary>
        /// IsHmC
        /// </summary>
        private bool isHydroModelCreate;

        /// <summary>
        /// Hydro Object Selected
        /// </summary>
        private HydroObject hydroObjectSelected;

        /// <summary>
        /// Label de mensajes.
        /// </summary>
        private string actionMessage;

        /// <summary>
        /// SelectedHydroObjectFilter
        /// </summary>
        private HydroObject selectedHydroObjectFilter;

        /// <summary>
        /// Link Command
        /// </summary>
        private ICommand linkCommand;

        /// <summary>
        /// DesLink Command
        /// </summary>
        private ICommand desLinkCommand;

        /// <summary>
        /// AutoLink Command
        /// </summary>
        private ICommand autoLinkCommand;        

        /// <summary>
        /// Label de mensajes.
        /// </summary>
        private string actionMessageExport;

        private bool isHydroModel;
       
        private bool isRiver;

        /// <summary>
        /// Backing field of SelectedHOFilterE. ExportSelectionChanged also writes it directly while
        /// it works out the export type, then passes the result through the property.
        /// </summary>
        private HydroObject selectedHydroObjectFilterExport;

        private bool visibleProperties;

        /// <summary>
        /// Cached instance of ExportSelectionChangedCommand, created on the first read of that
        /// property.
        /// </summary>
        private ICommand selectedChangedCommand;

        private ICommand exportParametersCommand;

        /// <summary>
        /// Each lock object is paired with one collection in
        /// BindingOperations.EnableCollectionSynchronization. WPF takes the paired lock whenever it
        /// reads that collection, so the collection can be bound while the workers refill it from
        /// another thread.
        /// </summary>
        private readonly object subModelLock = new object();
        private readonly object hydroObjectsLock = new object();
        private readonly object hoFilterLock = new object();
        private readonly object parametersToLinkLock = new object();
        private readonly object vsParametersToLinkLock = new object();
        #endregion

        /// <summary>
        /// Constants
        /// </summary>
        private readonly string rsFID = "RSFID";
        /// <summary>
        /// Name of the attribute column that holds the linked object's Guid as text. CreatingModel,
        /// AutoLinking and Linking add this column through dotsGis.CreateColumn when the table
        /// lacks it, and UpdateItemsLayer and NormalizeCoordinates look objects up by its values.
        /// </summary>
        private readonly string rsModelGuid = "ModelGuid";
        /// <summary>
        /// Placeholder meaning "no column". It is the first entry of columnsName, the list that
        /// UpdateParameters hands to each ParametersToLink row. It is also the value that selectedX
        /// and selectedY are reset to, and ExportingParameters skips any row whose SelectedColumn
        /// equals it.
        /// </summary>
        private readonly string noneListItem = "None";

        /// <summary>
        /// Names of the two station parameters that CoordinatesFromS fills from the item's geometry
        /// instead of from a table column.
        /// </summary>
        private readonly string parameterNameX = "X";
        private readonly string parameterNameY = "Y";

        #region Public Properties
        /// <summary>
        /// ModelName
        /// </summary>
        private string modelName = "New Model";

        /// <summary>
        /// ObjectZone
        /// </summary>
        private string objectZone = "A";

        /// <summary>
        /// VirtualStationChecked
        /// </summary>
        private bool virtualStationChecked = true;

        /// <summary>
        /// BasinToJuntion
        /// </summary>
        private bool basinToJuntion = false;

        /// <summary>
        /// Columns name.
        /// </summary>
        public ObservableCollection<string> ColumnsNameList { get; } =
            new ObservableCollection<string>();

        /// <summary>
        /// SubModels.
        /// </summary>
        public ObservableCollection<HydroObject> SubModel { get; } =
            new ObservableCollection<HydroObject>();

        /// <summary>
        /// HydroObjects inside Model
        /// </summary>
        public ObservableCollection<HydroObject> HydroObjects { get; } =
            new ObservableCollection<HydroObject>();

        /// <summary>
        /// HydroObjects Filter
        /// </summary>
        public ObservableCollection<HydroObject> HOFilter { get; } =
            new ObservableCollection<HydroObject>();

        /// <summary>
        /// HydroObjects Filter Export
        /// </summary>
        public ObservableCollection<HydroObject> HOFilterE { get; } =
            new ObservableCollection<HydroObject>();

        /// <summary>
        /// Parameters to Link
        /// </summary>
        public ObservableCollection<ParametersToLink> ParametersToLink { get; } =
            new ObservableCollection<ParametersToLink>();

        /// <summary>
        /// Parameters to Link
        /// </summary>
        public ObservableCollection<ParametersToLink> VSParametersToLink { get; } =
            new ObservableCollection<ParametersToLink>();

        /// <summary>
        /// When set, ExportingParameters writes dotsGis.ItemSurface into the Surface parameters of
        /// hydrological-model objects instead of a column value.
        /// </summary>
        private bool surfaceFromShape = false;

        /// <summary>
        /// When set, ExportingParameters writes dotsGis.RiverLength into the Length parameters of
        /// river objects instead of a column value.
        /// </summary>
        private bool lengthFromShape = false;

        /// <summary>
        /// When set, ExportingParameters writes the item's geometry coordinates into the X and Y
        /// parameters of the upstream station.
        /// </summary>
        private bool coordinatesFromShape = false;
        #endregion

        #region Constructor
        /// <summary>
        /// myshape is the layer index selected in dotsGis. It must be set before the column lists
        /// are read, because UpdateXYcomboboxes takes its names from that layer's table.
        /// </summary>
        public ModelLinksViewModel(RSModel rsmodel, DotGis dots, IEventAggregator eventAggregator, int myshape = 0)
        {
            rsModel = rsmodel ?? throw new ArgumentNullException(nameof(rsmodel));
            dotsGis = dots ?? throw new ArgumentNullException(nameof(dots));
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // The link, creation, removal and export commands run on a pool thread and refill
            // these collections; synchronization lets WPF read them meanwhile.
            BindingOperations.EnableCollectionSynchronization(SubModel, subModelLock);
            BindingOperations.EnableCollectionSynchronization(HydroObjects, hydroObjectsLock);
            BindingOperations.EnableCollectionSynchronization(HOFilter, hoFilterLock);
            BindingOperations.EnableCollectionSynchronization(ParametersToLink, parametersToLinkLock);
            BindingOperations.EnableCollectionSynchronization(VSParametersToLink, vsParametersToLinkLock);

            // Has to come before UpdateXYcomboboxes, which reads dotsGis.SelectedLayerTable for
            // the layer chosen here.
            dotsGis.SelectedLayerIndex = myshape;

            UpdateXYcomboboxes();

            // Without an active project the filter lists stay empty and HOFilterCE is never
            // assigned, so it stays null.
            if (RSModel.ActiveProject != null)
            {
                // UpdataHOFilter ends by selecting the first filter, which fills HydroObjects
                // through UpdateHO. UpdateModelsFilter fills SubModel and selects the project's
                // root model.
                UpdataHOFilter();
                UpdateModelsFilter();
                // Filter combobox
                HOFilterCE = new List<HydroObject>();
                // The loop variable is declared as ObjectsType, so each boxed HydrologicalModels
                // value is unboxed as the ObjectsType that has the same underlying number.
                // CreateObject then builds one sample object of that type for the creation combo.
                // The code here reads only the Type of these samples.
                foreach (ObjectsType type in System.Enum.GetValues(typeof(HydrologicalModels)))
                {
                    {
                        HOFilterCE.Add(RSModel.CreateObject(type));
                    }
                }
                // Junction is added after the hydrological models without a check. Each of the
                // following factory groups adds only types that are not in the list yet, so a type
                // that belongs to several groups appears only once.
                HOFilterCE.Add(RSModel.CreateObject(ObjectsType.Junction));
                foreach (ObjectsType type in HydroObjectFactory.RiverObjects)
                {
                    if (!HOFilterCE.Any(x => x.Type == type))
                    {
                        HOFilterCE.Add(RSModel.CreateObject(type));
                    }
                }
                foreach (ObjectsType type in HydroObjectFactory.StandardObjects)
                {
                    if (!HOFilterCE.Any(x => x.Type == type))
                    {
                        HOFilterCE.Add(RSModel.CreateObject(type));
                    }
                }
                foreach (ObjectsType type in HydroObjectFactory.InfrastructureObjects)
                {
                    if (!HOFilterCE.Any(x => x.Type == type))
                    {
                        HOFilterCE.Add(RSModel.CreateObject(type));
                    }
                }
                foreach (ObjectsType type in HydroObjectFactory.RegulationObjects)
                {
                    if (!HOFilterCE.Any(x => x.Type == type))
                    {
                        HOFilterCE.Add(RSModel.CreateObject(type));
                    }
                }
                // Selecting the first sample goes through the SelectedHOFilterCE setter, which
                // sets IsHmC for that type.
                SelectedHOFilterCE = HOFilterCE.FirstOrDefault();
            }

            // event AciveProjectChanged
            if (RSModel.ActiveProject != null)
            {
                // Adding or removing objects in the current project's model triggers
                // UpdateModelChanges. OnActiveProjectChanged moves this subscription to the new
                // project whenever the active project changes.
                RSModel.ActiveProject.Model.Objects.CollectionChanged += UpdateModelChanges;
            }
            RSModel.ActiveProjectChanged += OnActiveProjectChanged;

            // Collection Items Layer
            ItemsLayer = new ObservableCollection<MinerveLayer>();
            // ItemsLayerCollectionChanged attaches LayerSelectedHasChanged to each MinerveLayer
            // added to ItemsLayer and detaches it from each removed one.
            ItemsLayer.CollectionChanged += ItemsLayerCollectionChanged;
        }
        #endregion

        #region PublicProperties
        /// <summary>
        /// Source of watershed data.
        /// </summary>
        public RSModel RSModel
        {
            get => rsModel;
            set => SetProperty(ref rsModel, value);
        }
        /// <summary>
        /// Layers.
        /// </summary>
        public ObservableCollection<MinerveLayer> ItemsLayer { get; }
        /// <summary>
        /// Clase. Variable de estado. Bloquea los botones para la correcta ejecución
        /// de los comandos.
        /// </summary>
        public bool IsComputing
        {
            // Each worker sets it to true when it starts and back to false when it returns, so the
            // view can lock its buttons meanwhile. None of the commands' can-execute checks read
            // it.
            get => isComputing;
            set
            {
                SetProperty(ref isComputing, value);
            }
        }
        /// <summary>
        /// SelectedLayer changed
        /// </summary>
        public int SelectedColumnName
        {
            get => selectedColumnName;
            set
            {
                // Index of the table column whose value is shown as each item's name.
                // UpdateItemsLayer, UpdateModelChanges and the link workers all read rows with
                // this index.
                SetProperty(ref selectedColumnName, value);
                // Any value of 0 or more rebuilds ItemsLayer through StartLinking, so a new name
                // column takes effect at once. A negative value, meaning no selection, leaves the
                // items as they are.
                if (value > -1)
                {
                    StartLinking();
                }
            }
        }
        /// <summary>
        /// Label de mensajes.
        /// </summary>
        public string ActionMessageCreate
        {
            get => actionMessageCreate;
            set
            {
                SetProperty(ref actionMessageCreate, value);
            }
        }
        /// <summary>
        /// HydroObjects que se puede filtrar
        /// </summary>
        public List<HydroObject> HOFilterCE { get; }
        /// <summary>
        /// Filtro de objeto selecionado.
        /// </summary>
        public HydroObject SelectedHOFilterCE
        {
            get => selectedHydroObjectFilterCreate;
            set
            {
                SetProperty(ref selectedHydroObjectFilterCreate, value);
                // IsHmC is set for the hydrological-model types and also for Junction and Station.
                // CreatingModel adds the virtual stations and the collecting junction only while
                // IsHmC is set. A null selection leaves IsHmC unchanged.
                if (selectedHydroObjectFilterCreate != null)
                {
                    switch (selectedHydroObjectFilterCreate.Type)
                    {
                        case ObjectsType.GR3:
                        case ObjectsType.GR4J:
                        case ObjectsType.GSM:
                        case ObjectsType.HBV92:
                        case ObjectsType.SAC:
                        case ObjectsType.Junction:
                        case ObjectsType.SCS:
                        case ObjectsType.SnowSD:
                        case ObjectsType.Station:
                        case ObjectsType.SOCONT:
                        case ObjectsType.SWMM:
                            IsHmC = true;
                            break;
                        default:
                            IsHmC = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Parent model for the objects that CreatingModel creates; CreatingModel casts it to
        /// Model. UpdateModelsFilter resets it to the project's root model each time it runs.
        /// </summary>
        public HydroObject SelectedSubModel
        {
            get => selectedSubModel;
            set
            {
                SetProperty(ref selectedSubModel, value);
            }
        }
        /// <summary>
        /// When set, CreatingModel first adds a child model named ModelName under SelectedSubModel
        /// and places the new objects in it. NormalizeCoordinates then also lays out all the
        /// sibling models.
        /// </summary>
        public bool CreateNewSubModel
        {
            get => createNewSubModel;
            set
            {
                SetProperty(ref createNewSubModel, value);
            }
        }
        /// <summary>
        /// Description of the child model that CreatingModel creates. CreatingModel requires it
        /// only when CreateNewSubModel is set.
        /// </summary>
        public string ModelName
        {
            get => modelName;
            set
            {
                SetProperty(ref modelName, value);
            }
        }
        /// <summary>
        /// Zone given to every object, station and junction that CreatingModel creates.
        /// CreatingModel stops with a message when it is null or empty.
        /// </summary>
        public string ObjectZone
        {
            get => objectZone;
            set
            {
                SetProperty(ref objectZone, value);
            }
        }
        public bool IsHmC
        {
            get => isHydroModelCreate;
            set
            {
                SetProperty(ref isHydroModelCreate, value);
            }
        }
        /// <summary>
        /// Read together with IsHmC. When both are set, each created object gets its own Station
        /// linked to it.
        /// </summary>
        public bool VWSChecked
        {
            get => virtualStationChecked;
            set
            {
                SetProperty(ref virtualStationChecked, value);
            }
        }
        /// <summary>
        /// Read together with IsHmC. When both are set, one Junction per run is linked below every
        /// created object.
        /// </summary>
        public bool ABBJuntion
        {
            get => basinToJuntion;
            set
            {
                SetProperty(ref basinToJuntion, value);
            }
        }
        /// <summary>
        /// Object Selected
        /// </summary>
        public HydroObject HydroObjectSelected
        {
            get => hydroObjectSelected;
            set => SetProperty(ref hydroObjectSelected, value);
        }

        /// <summary>
        /// Label de mensajes.
        /// </summary>
        public string ActionMessage
        {
            get => actionMessage;
            set
            {
                SetProperty(ref actionMessage, value);
            }
        }
        /// <summary>
        /// Filtro de objeto selecionado.
        /// </summary>
        public HydroObject SelectedHOFilter
        {
            get => selectedHydroObjectFilter;
            set
            {
                // A non-null selection rebuilds HydroObjects through UpdateHO. A filter whose Type
                // is Model lists objects of every type, and any other filter lists only its own
                // type.
                SetProperty(ref selectedHydroObjectFilter, value);
                if (selectedHydroObjectFilter != null)
                {
                    UpdateHO();
                }
            }
        }
        /// <summary>
        /// Label de mensajes.
        /// </summary>
        public string ActionMessageExport
        {
            get => actionMessageExport;
            set
            {
                SetProperty(ref actionMessageExport, value);
            }
        }

        public HydroObject SelectedHOFilterE
        {
            get => selectedHydroObjectFilterExport;
            set
            {
                // Setting the value always rebuilds the parameter rows for the new type, even when
                // the value has not changed.
                SetProperty(ref selectedHydroObjectFilterExport, value);
                UpdateParameters();

                // UpdateParameters has just replaced every row. Assigning SurfaceFromS or
                // LengthFromS again, when it is set, runs its setter over the new rows so they are
                // disabled as well.
                if (SurfaceFromS) { SurfaceFromS = true; }
                if (LengthFromS) { LengthFromS = true; }
            }
        }

        public bool IsHM
        {
            get => isHydroModel;
            set => SetProperty(ref isHydroModel, value);
        }
        public bool IsRV
        {
            get => isRiver;
            set => SetProperty(ref isRiver, value);
        }
        public bool VisibleProperties
        {
            get => visibleProperties;
            set => SetProperty(ref visibleProperties, value);
        }

        public bool SurfaceFromS
        {
            get => surfaceFromShape;
            set {
                // Only Surface rows that exist at this moment are enabled or disabled. Rows
                // created later need this setter to run again, which is what SelectedHOFilterE
                // does.
                SetProperty(ref surfaceFromShape, value);
                foreach (var p in ParametersToLink)
                {
                    if (p.ParameterToLink.Type == CategoryEnum.Surface)
                    {
                        p.EnableRow = value == false;
                    }
                }
            }
        }

        public bool LengthFromS
        {
            get => lengthFromShape;
            set
            {
                // Same rule as SurfaceFromS, applied to Length rows. It has to be re-applied
                // whenever UpdateParameters replaces the rows.
                SetProperty(ref lengthFromShape, value);
                foreach (var p in ParametersToLink)
                {
                    if (p.ParameterToLink.Type == CategoryEnum.Length)
                    {
                        p.EnableRow = value == false;
                    }
                }
            }
        }

        public bool CoordinatesFromS
        {
            get => coordinatesFromShape;
            set
            {
                // Disables the X and Y station rows while their values come from the geometry, and
                // enables them again when it is cleared. The non-short-circuit | evaluates both
                // name checks, which gives the same result as ||.
                SetProperty(ref coordinatesFromShape, value);
                foreach (var p in VSParametersToLink)
                {
                    if (p.ParameterToLink.Name == parameterNameX | p.ParameterToLink.Name == parameterNameY)
                    {
                        p.EnableRow = value == false;
                    }
                }
            }
        }
        #endregion        

        #region hydroObject From LocalGuid in Rows
        /// <summary>
        /// Catch the object if GUID exists in Columns of Layer.
        /// </summary>
        /// <param name="localGuid"></param>
        /// <returns></returns>
        private HydroObject GetHydroObjectFromStringGuid(string localGuid)
        {
            HydroObject ho = null;

            // new Guid throws FormatException for any text that is not a valid Guid. The empty
            // catch turns that and every other failure into null. RSModel.Find can also give null
            // when the Guid no longer belongs to the model, so callers must treat null as "not
            // linked".
            try
            {
                ho = RSModel.Find(new Guid(localGuid));
            }
            catch
            {
                ho = null;
            }

            return ho;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Rebuilds the layer items from the given table, keeping the current selection.
        /// </summary>
        /// <param name="mytable"></param>
        public void UpdateItemsLayer(DataTable mytable)
        {
            // Selected items are identified by Index rather than by reference, because ItemsLayer
            // is cleared and refilled with new MinerveLayer objects. For example, if the items
            // with Index 2 and 5 were selected, the new items with Index 2 and 5 are selected
            // again after the reload.
            List<int> layerSelected = new List<int>();
            foreach (MinerveLayer item in ItemsLayer)
            {
                if (item.IsSelected)
                {
                    layerSelected.Add(item.Index);
                }
            }

            List<MinerveLayer> lstItemsSource = new List<MinerveLayer>();

            if (mytable != null)
            {
                // For each row, the item's name comes from column SelectedColumnName and its Index
                // from column RSFID. When the ModelGuid column exists, the item is also given its
                // linked object, looked up by that Guid. The rest of the class uses Index as the
                // row position in the layer table.
                for (int i = 0; i <= mytable.Rows.Count - 1; i++)
                {
                    if (mytable.Columns.Contains(rsModelGuid))
                    {
                        lstItemsSource.Add(new MinerveLayer(mytable.Rows[i][SelectedColumnName].ToString(), Convert.ToInt32(mytable.Rows[i][rsFID]), GetHydroObjectFromStringGuid(mytable.Rows[i][rsModelGuid].ToString())));
                    }
                    else
                    {
                        lstItemsSource.Add(new MinerveLayer(mytable.Rows[i][SelectedColumnName].ToString(), Convert.ToInt32(mytable.Rows[i][rsFID]), null));
                    }
                }

                foreach (MinerveLayer item in lstItemsSource)
                {
                    if (layerSelected.Contains(item.Index))
                    {
                        item.IsSelected = true;
                    }
                }
            }

            // All items are replaced. The list of selected indices saved above is what carries the
            // selection across the reload.
            ItemsLayer.Clear();
            ItemsLayer.AddRange(lstItemsSource);
        }

        /// <summary>
        /// Seleccionar todos los Items de la Lista
        /// </summary>
        public void SelectAllItems()
        {
            foreach (MinerveLayer item in ItemsLayer)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Reads the selected layer's column names into two lists. columnsName starts with
        /// noneListItem and is used for the X/Y defaults and the parameter rows. ColumnsNameList
        /// goes to the view and does not contain noneListItem. The RSFID column is removed from
        /// both lists. selectedX, selectedY and selectedZ are reset to entry 0, which is
        /// noneListItem.
        /// </summary>
        public void UpdateXYcomboboxes()
        {
            List<string> columnsNames = new List<string>();
            List<string> columnsNamesXY = new List<string>();

            columnsNames.Add(noneListItem);

            DataTable myTable = dotsGis.SelectedLayerTable;
            foreach (DataColumn col in myTable.Columns)
            {
                columnsNames.Add(col.ColumnName);
                columnsNamesXY.Add(col.ColumnName);
            }

            columnsNames.Remove(rsFID);
            columnsNamesXY.Remove(rsFID);

            columnsName = columnsNames;
            selectedX = columnsName[0];
            selectedY = columnsName[0];
            selectedZ = columnsName[0];

            ColumnsNameList.Clear();
            ColumnsNameList.AddRange(columnsNamesXY);
        }

        /// <summary>
        /// Rebuilds the link filter. The first entry is a Model described as "All Existing
        /// Objects". It is followed by one sample object per ObjectsType, taken only when the first
        /// object found of that type has a non-empty Results collection.
        /// </summary>
        private void UpdataHOFilter()
        {
            HOFilter.Clear();
            HOFilter.Add(new Model() { Description = "All Existing Objects" });

            List<HydroObject> ho = new List<HydroObject>();
            foreach (ObjectsType type in System.Enum.GetValues(typeof(ObjectsType)))
            {
                ho = RSModel.FindObjectsByType(type).ToList();
                if (ho.Count > 0 && ho[0].Results.Count > 0)
                {
                    HOFilter.Add(ho.First());
                }
                
            }

            // seleccionar el modelo por defeto.           
            SelectedHOFilter = HOFilter[0];
        }
        #endregion

        /// <summary>
        /// The lists are refreshed for the new project. The CollectionChanged subscription is then
        /// moved from the old project's objects to the new project's objects, so at most one
        /// project's object collection feeds UpdateModelChanges.
        /// </summary>
        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // UpdateModelChanges ignores its sender and arguments, so placeholder values are
            // enough here.
            UpdateModelChanges(new object(), new EventArgs());

            if (e.OldProject != null)
            {
                e.OldProject.Model.Objects.CollectionChanged -= UpdateModelChanges;
            }

            if (e.NewProject != null)
            {
                e.NewProject.Model.Objects.CollectionChanged += UpdateModelChanges;
            }
        }

        /// <summary>
        /// If a HO was deleted from the model, this function check it over the layers and update it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateModelChanges(object sender, EventArgs e)
        {
            // Its (object, EventArgs) signature lets it subscribe to CollectionChanged through
            // delegate contravariance and also be called directly. It rebuilds both filter lists
            // before checking the layer items.
            UpdataHOFilter();
            UpdateModelsFilter();
            // An item whose linked Guid no longer resolves in the model has the Guid cleared from
            // its row. The item drops its object, and its name is re-read from the table that
            // ClearGuid returns, at the row given by item.Index.
            foreach (MinerveLayer item in ItemsLayer)
            {
                if (item.LayerHidroObject != null)
                {
                    if (RSModel.Find(item.LayerHidroObject.Guid) == null)
                    {
                        DataTable myTable = dotsGis.ClearGuid(item.Index);
                        item.LayerHidroObject = null;
                        item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();
                    }
                }
            }
        }

        #region HydroModel
        /// <summary>
        /// Runs on a pool thread when CreateModel is executed. It checks the inputs and makes sure
        /// the layer has the ModelGuid column. It can add a child model first, then creates one
        /// object of the chosen type for each selected item that is not linked yet, and writes the
        /// object's Guid into that row. Depending on the options, it also adds a linked Station per
        /// object and one shared Junction. It adds everything to the target model in one call and
        /// then lays out the coordinates. Every early return resets IsComputing.
        /// </summary>
        private void CreatingModel()
        {
            ActionMessageCreate = string.Empty;
            IsComputing = true;

            if (selectedHydroObjectFilterCreate == null)
            {
                ActionMessageCreate = "You need to select one object type.";
                IsComputing = false;
                return;
            }

            // Counts every selected item, linked ones included. The count drives the "Remaining"
            // message and is not the number of objects created.
            int numberOfObjects = ItemsLayer.Count(ho => ho.IsSelected);
            if (numberOfObjects == 0)
            {
                ActionMessageCreate = "You need to select one or more Layer (left).";
                IsComputing = false;
                return;
            }

            if (string.IsNullOrEmpty(ObjectZone))
            {
                ActionMessageCreate = "You need to specify a zone.";
                IsComputing = false;
                return;
            }

            if (createNewSubModel)
            {
                if (string.IsNullOrEmpty(ModelName))
                {
                    ActionMessageCreate = "You need to specify a model name.";
                    IsComputing = false;
                    return;
                }
            }

            DataTable myTable = dotsGis.SelectedLayerTable;
            // A missing layer table ends the run without a message.
            if (myTable == null)
            {
                IsComputing = false;
                return;
            }
            // CreateColumn returns the updated table, or null when the column could not be added.
            if (myTable.Columns.Contains(rsModelGuid) == false)
            {
                myTable = dotsGis.CreateColumn(rsModelGuid);
                if (myTable == null)
                {
                    ActionMessageCreate = "An error has ocurred while it is creating a new column in the current shape.";
                    IsComputing = false;
                    return;
                }
            }
            List<HydroObject> HydroObjs = new List<HydroObject>();

            // Model Parent for the new objects, by Default is the Active Model.
            Model myActiveModel = (Model)selectedSubModel;

            // Create a new Model if it's check.
            if (createNewSubModel == true)
            {
                // The new child model is placed to the right of its parent's existing children: X
                // is 1.1 times their largest X and Y is their largest Y. For example, children at
                // X 100 and 400 and Y 50 and 200 give (440, 200). A parent with no children gives
                // (550, 350).
                Model newSubModel = new Model
                { Description = ModelName };
                List<double> auxXlist = new List<double>();
                List<double> auxYlist = new List<double>();
                if (myActiveModel.Objects.Any() == false)
                {
                    auxXlist.Add(500);
                    auxYlist.Add(350);
                }
                else
                {
                    foreach (HydroObject objAux in myActiveModel.Objects)
                    {
                        auxXlist.Add(objAux.X);
                        auxYlist.Add(objAux.Y);
                    }
                }

                RSModel.AddObject(newSubModel, myActiveModel, new System.Windows.Point(auxXlist.Max() * 1.1, auxYlist.Max() * 1));
                // From here on, new objects go into the child model. UpdateModelsFilter refreshes
                // SubModel and resets SelectedSubModel to the root model.
                myActiveModel = newSubModel;
                UpdateModelsFilter();
            }

            ActionMessageCreate = "Creation process started.";

            // One junction instance is shared by every object in this run. It is added to
            // HydroObjs only when IsHmC and ABBJuntion are both set; otherwise it is never added
            // to the model.
            Junction junction1 = new Junction();
            if (isHydroModelCreate & ABBJuntion)
            {
                junction1.Description = "Junction";
                junction1.Zone = ObjectZone;
                HydroObjs.Add(junction1);
            }


            List<double> listAuxX = new List<double>();
            List<double> listAuxY = new List<double>();
            int numberOfGoodObjects = 0;
            // Works over a snapshot of the selected items. Items that are already linked are
            // skipped, and so are items for which CreateObject returns null for the chosen type.
            foreach (MinerveLayer item in ItemsLayer.Where(ho => ho.IsSelected).ToList())
            {
                ActionMessageCreate = "Creation process started. Remaining " + numberOfObjects + " objects.";
                numberOfObjects--;

                if (item.LayerHidroObject != null)
                {
                    continue;
                }

                HydroObject obj = RSModel.CreateObject(selectedHydroObjectFilterCreate.Type);
                if (obj == null)
                {
                    continue;
                }

                // name of Layer
                obj.Description = item.LayerName;

                // coordinates
                if (selectedX == noneListItem | selectedY == noneListItem)
                {
                    // When there is not both an X and a Y column, the position comes from
                    // dotsGis.ItemCoordinates for the row at item.Index.
                    double[] auxXY = dotsGis.ItemCoordinates(item.Index);
                    obj.X = (float)auxXY[0];
                    obj.Y = -(float)auxXY[1]; //between rs and dotspatial there is a change of sing for Y coordinate.
                }
                else
                {
                    // The (float) casts unbox the cell values directly, so the chosen X and Y
                    // columns must hold float values. A cell of another numeric type throws
                    // InvalidCastException.
                    myTable = dotsGis.SelectedLayerTable;
                    obj.X = (float)myTable.Rows[item.Index][selectedX];
                    obj.Y = -(float)myTable.Rows[item.Index][selectedY]; //between rs and dotspatial there is a change of sing for Y coordinate.
                }
                // These positions are kept so the shared junction can be placed after the loop.
                listAuxX.Add(obj.X);
                listAuxY.Add(obj.Y);

                obj.Zone = ObjectZone;

                HydroObjs.Add(obj);
                numberOfGoodObjects++;

                // AddGuid writes the object's Guid into the row and returns the table. The item's
                // name is re-read from that table so it shows the row as it is now.
                myTable = dotsGis.AddGuid(obj.Guid, item.Index);
                item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();
                item.LayerHidroObject = obj;

                if (isHydroModelCreate & virtualStationChecked)
                {
                    // The station is offset from its object by 0.1%: X grows by X·0.001 and Y
                    // drops by |Y|·0.001. For example, an object at (2000, -5000) gets a station
                    // at (2002, -5005). The link is made before AddObjects adds both objects to
                    // the model.
                    Station station1 = new Station
                    {
                        X = (float)(obj.X + (obj.X * 0.001)),
                        Y = (float)(obj.Y - Math.Abs(obj.Y * 0.001)),
                        Description = "Station " + obj.Description,
                        Zone = ObjectZone
                    };
                    HydroObjs.Add(station1);
                    RSModel.AddLink(myActiveModel, station1, obj);
                }

                if (isHydroModelCreate & ABBJuntion)
                {
                    // After the object is linked to the junction, entries 2 and 1 of its first
                    // down link's UpDownDataLinks are removed. The higher index goes first so the
                    // first removal does not shift the second. This needs DownLinks[0] to be the
                    // link just made and to carry at least three entries.
                    RSModel.AddLink(myActiveModel, obj, junction1);
                    obj.DownLinks[0].UpDownDataLinks.RemoveAt(2);
                    obj.DownLinks[0].UpDownDataLinks.RemoveAt(1);
                }
            }
            // All created objects, including stations and the junction, are added to the target
            // model in a single call, after their links have been set up.
            rsModel.AddObjects(HydroObjs, myActiveModel, true);

            OnPropertyChanged(() => ItemsLayer);
            if (numberOfGoodObjects > 0)
            {
                if (isHydroModelCreate & ABBJuntion)
                {
                    // The junction goes just past the largest X and Y of the created objects, each
                    // multiplied by 1.001. For example, a largest X of 3000 and a largest Y of
                    // -200 give (3003, -200.2). NormalizeCoordinates may move it afterwards.
                    junction1.X = (float)(listAuxX.Max() * 1.001);
                    junction1.Y = (float)(listAuxY.Max() * 1.001);
                }

                // Rescales the positions in the target model to the drawing area. When a child
                // model was created, it also lays out the sibling models.
                NormalizeCoordinates(myActiveModel);
                ActionMessageCreate = "Updating coordinates...";
            }
            UpdataHOFilter();
            ActionMessageCreate = "Creation process finished.";
            // The new links change which selected items are linked, so the export type and its
            // parameter rows are worked out again.
            ExportSelectionChanged();
            IsComputing = false;
        }

        /// <summary>
        /// Lists the project's root model first, followed by every object of type Model that
        /// RSModel finds. The first entry becomes SelectedSubModel, or null when there is no active
        /// project.
        /// </summary>
        private void UpdateModelsFilter()
        {
            SubModel.Clear();
            if (RSModel.ActiveProject != null)
            {
                SubModel.Add((HydroObject)RSModel.ActiveProject.Model);
                List<HydroObject> subModels = RSModel.FindObjectsByType(ObjectsType.Model).ToList();
                foreach (HydroObject ho in subModels)
                {
                    SubModel.Add(ho);
                }
            }
            SelectedSubModel = SubModel.FirstOrDefault();
        }
        #endregion

        /// <summary>
        /// NormalizeCoordinates
        /// </summary>
        /// <param name="myActiveModel"></param>
        private void NormalizeCoordinates(Model myActiveModel)
        {
            ActionMessageCreate = "Normalizing coordinates...";

            // The drawing area is 1000 by 1000 for up to 25 objects. Above that, each side is
            // sqrt(40000·n), which is 200·sqrt(n); for example, 100 objects give 2000 by 2000.
            double width = 1000;
            double height = 1000;

            int objectCount = myActiveModel.Objects.Count;

            if (objectCount > 25)
            {
                double auxSize = Math.Sqrt(40000 * objectCount);
                width = auxSize;
                height = auxSize;
            }

            // The loops below change SelectedLayerIndex, so the current index is saved here and
            // restored at the end.
            int indexAux = dotsGis.SelectedLayerIndex;

            // normalize recursively into the models
            bool start = true;
            bool repeat = true;

            Dictionary<Model, double[]> modelPositions = new Dictionary<Model, double[]>();

            // Counter for hydroobjects in the model.
            int hoCounter = 0;
            // hoCounter only feeds the "Remaining" message. With a new child model it counts the
            // objects of every sibling model; otherwise it counts the objects of the target model.
            if (createNewSubModel)
            {
                foreach (HydroObject ho in ((HydroObject)myActiveModel).ParentModel.Objects)
                {
                    if (ho.Type == ObjectsType.Model)
                    {
                        hoCounter += ((Model)ho).Objects.Count;
                    }
                }
            }
            else
            {
                hoCounter = myActiveModel.Objects.Count;
            }

            // Every layer's table is copied before the search by switching SelectedLayerIndex to
            // each layer in turn. The search below reads only these copies.
            Dictionary<int, DataTable> mytables = new Dictionary<int, DataTable>();
            for (int i = 0; i <= dotsGis.NameOfLayerList.Count - 1; i++)
            {
                dotsGis.SelectedLayerIndex = i;
                DataTable newTable = dotsGis.SelectedLayerTable.Copy();
                mytables.Add(i, newTable);
            }

            // Each pass handles one model. For each object it looks, in every layer, for a row
            // holding the object's Guid. Failing that, it looks for a row holding the Guid of the
            // object's first downstream object, or of its first upstream object when it has no
            // downstream links. Objects found directly take the geometry coordinates of their row.
            // Objects found through a neighbour are later placed beside that neighbour, and
            // objects not found at all are placed past the others.
            do
            {
                List<double> listXitems = new List<double>();
                List<double> listYitems = new List<double>();
                List<bool> OrderList = new List<bool>(); // For seteate the X and Y in the Model.
                Dictionary<Guid, Guid> connection = new Dictionary<Guid, Guid>();
                foreach (HydroObject simulationObject in myActiveModel.Objects)
                {
                    DataRow[] row = null;
                    bool isUp = false;
                    bool isDown = false;
                    foreach (KeyValuePair<int, DataTable> mt in mytables)
                    {
                        DataTable auxTable = mt.Value;

                        if (auxTable.Columns.Contains(rsModelGuid))
                        {
                            // DataTable.Select takes a filter expression that compares the
                            // ModelGuid text with the Guid string in quotes.
                            row = auxTable.Select(rsModelGuid + " = '" + simulationObject.Guid.ToString() + "'");
                            if (row.Length == 0)
                            {
                                if (simulationObject.DownLinks.Count > 0)
                                {
                                    row = auxTable.Select(rsModelGuid + " = '" + simulationObject.DownLinks[0].DownObject.Guid.ToString() + "'");
                                    if (row.Length != 0)
                                    {
                                        isUp = true;
                                        // connection maps the object to the neighbour it will be
                                        // placed beside after the rescaling.
                                        connection.Add(simulationObject.Guid, simulationObject.DownLinks[0].DownObject.Guid);
                                    }
                                }
                                else if (simulationObject.UpLinks.Count > 0)
                                {
                                    row = auxTable.Select(rsModelGuid + " = '" + simulationObject.UpLinks[0].UpObject.Guid.ToString() + "'");
                                    if (row.Length != 0)
                                    {
                                        isDown = true;
                                        connection.Add(simulationObject.Guid, simulationObject.UpLinks[0].UpObject.Guid);
                                    }
                                }
                            }

                            if (row.Length != 0)
                            {
                                // A match in any layer ends the search for this object. That layer
                                // becomes the selected layer so ItemCoordinates reads geometry
                                // from it.
                                hoCounter--;
                                dotsGis.SelectedLayerIndex = mt.Key;
                                ActionMessageCreate = "Normalizing coordinates... Remaining " + hoCounter + " objects.";
                                break;
                            }
                        }
                    }

                    // Without a row in any layer, the object takes no coordinates from geometry.
                    // Guid.Empty marks it to be placed past the other objects.
                    if (row == null || row.Length == 0)
                    {
                        OrderList.Add(false);
                        connection.Add(simulationObject.Guid, Guid.Empty);
                        continue;
                    }
                    // OrderList has one entry per object, in the model's order, and is true only
                    // for objects positioned from their own row. listXitems and listYitems hold
                    // those objects' coordinates in the same order, which the assignment loop
                    // below relies on.
                    if (isUp | isDown)
                    {
                        OrderList.Add(false);
                    }
                    else
                    {
                        OrderList.Add(true);
                    }

                    if (!(isUp | isDown))
                    {
                        int index = Convert.ToInt32(row[0][rsFID].ToString());
                        double[] xy = dotsGis.ItemCoordinates(index);
                        listXitems.Add(xy[0]);
                        // Y is negated here, as CreatingModel does, to convert between geometry
                        // and model coordinates.
                        listYitems.Add(-xy[1]);
                    }
                }
                double[] xyBase = new double[2];
                // A model with no object in any row takes the average of the models already
                // visited; Max throws on an empty list, so the first model needs such an object.
                xyBase[0] = listXitems.Count > 0 ? listXitems.Average() : modelPositions.Values.Average(v => v[0]);
                xyBase[1] = listYitems.Count > 0 ? listYitems.Average() : modelPositions.Values.Average(v => v[1]);
                // Records each visited model's mean position. This dictionary serves as the
                // visited set for the sibling search and as the source of the model layout at the
                // end.
                modelPositions.Add(myActiveModel, xyBase);

                // Only the first pass, on the target model, rescales object positions. Later
                // passes only record the mean positions of the sibling models.
                if (start)
                {
                    // normalize
                    double widthRW = listXitems.Max() - listXitems.Min();
                    double heightRW = listYitems.Max() - listYitems.Min();
                    double maxRWPos = 0;
                    double minRWPos = 0;

                    // Both axes are divided by the span of the wider axis, which keeps the
                    // geometry's proportions. For example, X from 100 to 500 and Y from 0 to 200
                    // give a span of 400; in a 1000 area, X 500 maps to 1000 and Y 200 maps to
                    // 500.
                    if (widthRW > heightRW)
                    {
                        maxRWPos = listXitems.Max();
                        minRWPos = listXitems.Min();
                    }
                    else if (heightRW > widthRW)
                    {
                        maxRWPos = listYitems.Max();
                        minRWPos = listYitems.Min();
                    }

                    // When the X span is zero, every object goes to the centre of the area.
                    if (widthRW == 0)
                    {
                        for (int i = 0; i <= listXitems.Count - 1; i++)
                        {
                            listXitems[i] = width / 2;
                            listYitems[i] = height / 2;
                        }
                    }
                    else
                    {
                        double minX = listXitems.Min();
                        double minY = listYitems.Min();
                        for (int i = 0; i <= listXitems.Count - 1; i++)
                        {
                            listXitems[i] = ((listXitems[i] - minX) * width) / (maxRWPos - minRWPos);
                            listYitems[i] = ((listYitems[i] - minY) * height) / (maxRWPos - minRWPos);
                        }
                    }

                    int rwXYIndex = 0, n_new = 0;
                    // Only objects flagged in OrderList take the next rescaled pair, so rwXYIndex
                    // advances more slowly than n_new whenever unmatched or neighbour-placed
                    // objects come in between.
                    foreach (HydroObject simulationObject in myActiveModel.Objects)
                    {
                        // ordenar objetos dentro del Model.
                        if (OrderList[n_new])
                        {
                            simulationObject.X = (float)listXitems[rwXYIndex];
                            simulationObject.Y = (float)listYitems[rwXYIndex];
                            rwXYIndex++;
                        }
                        n_new++;
                    }

                    // Neighbour-placed objects take the neighbour's Y; rivers are moved 250 to its
                    // right and junctions 100 to its right, while other types keep their X. An
                    // unmatched object is put 100 past the largest Y in the model. Because the
                    // maximum is taken again each time, successive unmatched objects normally step
                    // by 100; for example, a largest Y of 800 gives 900, then 1000.
                    foreach (KeyValuePair<Guid, Guid> aux in connection)
                    {
                        HydroObject objectToPlace = RSModel.Find(aux.Key);
                        if (aux.Value == Guid.Empty)
                        {
                            objectToPlace.Y = myActiveModel.Objects.Max(ho => ho.Y) + 100;
                        }
                        else
                        {
                            HydroObject neighbour = RSModel.Find(aux.Value);
                            if (HydroObjectFactory.RiverObjects.Contains(objectToPlace.Type))
                            {
                                objectToPlace.X = neighbour.X + 250;
                            }
                            if (objectToPlace.Type == ObjectsType.Junction)
                            {
                                objectToPlace.X = neighbour.X + 100;
                            }
                            objectToPlace.Y = neighbour.Y;
                        }
                    }

                    // Without a new child model, the loop ends after the target model.
                    if (!createNewSubModel)
                    {
                        repeat = false;
                    }
                    start = false;
                }

                if (repeat == true)
                {
                    // Looks for a sibling: the parent's children are scanned for a Model that has
                    // objects and is not yet in modelPositions. When none is left, myActiveModel
                    // goes up one more level, so it ends on the siblings' parent, whose children
                    // the final layout walks.
                    myActiveModel = ((HydroObject)myActiveModel).ParentModel;
                    bool foundNewModel = false;
                    foreach (HydroObject model in myActiveModel.Objects)
                    {
                        if (model.Type == ObjectsType.Model)
                        {
                            myActiveModel = (Model)model;
                            if (myActiveModel.Objects.Any() == true)
                            {
                                // modelPositions holds the visited models, so each is taken only once.
                                if (!modelPositions.ContainsKey((Model)model))
                                {
                                    foundNewModel = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!foundNewModel)
                    {
                        repeat = false;
                        myActiveModel = ((HydroObject)myActiveModel).ParentModel;
                    }
                }
            } while (repeat == true);

            if (createNewSubModel)
            {
                List<double> xlist = new List<double>();
                List<double> ylist = new List<double>();
                // With a new child model, the mean positions of all visited models are rescaled
                // the same way as the objects were. originalOrder records which rescaled pair
                // belongs to which model.
                Dictionary<Model, int> originalOrder = new Dictionary<Model, int>();
                int modelIndex = 0;
                foreach (KeyValuePair<Model, double[]> modelPosition in modelPositions)
                {
                    xlist.Add(modelPosition.Value[0]);
                    ylist.Add(modelPosition.Value[1]);
                    originalOrder.Add(modelPosition.Key, modelIndex);
                    modelIndex++;
                }

                // normalize
                double widthRW = xlist.Max() - xlist.Min();
                double heightRW = ylist.Max() - ylist.Min();
                double maxRWPos = 0;
                double minRWPos = 0;

                if (widthRW > heightRW)
                {
                    maxRWPos = xlist.Max();
                    minRWPos = xlist.Min();
                }
                else if (heightRW > widthRW)
                {
                    maxRWPos = ylist.Max();
                    minRWPos = ylist.Min();
                }

                if (widthRW == 0)
                {
                    for (int i = 0; i <= xlist.Count - 1; i++)
                    {
                        xlist[i] = width / 2;
                        ylist[i] = height / 2;
                    }
                }
                else
                {
                    double minX = xlist.Min();
                    double minY = ylist.Min();
                    for (int i = 0; i <= xlist.Count - 1; i++)
                    {
                        xlist[i] = ((xlist[i] - minX) * width) / (maxRWPos - minRWPos);
                        ylist[i] = ((ylist[i] - minY) * height) / (maxRWPos - minRWPos);
                    }
                }

                // Empty models were never visited and keep their position. Every non-empty sibling
                // has an entry in originalOrder, because the pass loop ran until none was left.
                foreach (HydroObject model in myActiveModel.Objects)
                {
                    if ((model.Type == ObjectsType.Model))
                    {
                        if (((Model)model).Objects.Any() == true)
                        {
                            int orderid = originalOrder[(Model)model];
                            model.X = (float)xlist[orderid];
                            model.Y = (float)ylist[orderid];
                        }
                    }
                }
            }
            // Puts back the layer selection saved at the start.
            dotsGis.SelectedLayerIndex = indexAux;
        }

        #region Remove Elements
        /// <summary>
        /// RemovingElements
        /// </summary>
        private void RemovingElements()
        {
            // Runs on a pool thread when RemoveElements is executed. It needs at least one
            // selected item, and at least one selected item that is linked. DesLinking(true) then
            // clears the rows, deletes the objects and resets IsComputing.
            ActionMessageCreate = string.Empty;
            IsComputing = true;

            if (ItemsLayer.Count(ho => ho.IsSelected) == 0)
            {
                ActionMessageCreate = "You need to select one or more Layer (left).";
                IsComputing = false;
                return;
            }

            if (!ItemsLayer.Any(lay => lay.IsSelected && lay.LayerHidroObject != null))
            {
                ActionMessageCreate = "There are no Layers linked with the model.";
                IsComputing = false;
                return;
            }

            ActionMessageCreate = "Removing process started.";
            DesLinking(true);
            ActionMessageCreate = "Removing process finished.";
            // DesLinking reports into ActionMessage; that message is cleared here because this
            // workflow reports in ActionMessageCreate.
            ActionMessage = "";
            ExportSelectionChanged();
        }
        #endregion

        #region AutoLink
        /// <summary>
        /// AutoLink
        /// </summary>
        private void AutoLinking()
        {
            // Runs on a pool thread when AutoLink is executed. Every item, whether selected or
            // not, is linked to the first object in HydroObjects whose Description equals the
            // item's name; the string comparison is ordinal and case-sensitive. HydroObjects holds
            // only what the current SelectedHOFilter lists. Items that are already linked are
            // relinked without asking.
            ActionMessage = string.Empty;
            IsComputing = true;

            DataTable myTable = dotsGis.SelectedLayerTable;
            if (myTable.Columns.Contains(rsModelGuid) == false)
            {
                myTable = dotsGis.CreateColumn(rsModelGuid);
                if (myTable == null)
                {
                    ActionMessage = "An error has ocurred while it is creating a new column in the current shape.";
                    IsComputing = false;
                    return;
                }
            }

            ActionMessage = "Auto-Linking process started.";

            // Any failure inside the loop, such as ItemsLayer changing while it is enumerated, is
            // reported as a modified selection.
            try
            {
                foreach (MinerveLayer item in ItemsLayer)
                {
                    foreach (HydroObject ho in HydroObjects)
                    {
                        if (item.LayerName.Equals(ho.Description))
                        {
                            myTable = dotsGis.AddGuid(ho.Guid, item.Index);
                            item.LayerHidroObject = ho;
                            item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();
                            break;
                        }
                    }
                }

                ActionMessage = "Auto-Linking process finished.";
            }
            catch
            {
                ActionMessage = "The selection has been modified before the end of the process.";
            }

            OnPropertyChanged(() => ItemsLayer);
            ExportSelectionChanged();
            IsComputing = false;
        }
        #endregion

        #region Linking
        /// <summary>
        /// Linking Process
        /// </summary>
        private void Linking()
        {
            // Runs on a pool thread when Link is executed. Each selected item is linked to
            // HydroObjectSelected. A row that is not linked gets the Guid at once, a row already
            // holding that Guid shows a notice, and a row linked to another object asks the user
            // and is relinked only on Yes.
            ActionMessage = string.Empty;
            IsComputing = true;

            // The non-short-circuit | evaluates both checks; either one stops the run.
            if (ItemsLayer.Count(ho => ho.IsSelected) == 0 | HydroObjectSelected == null)
            {
                ActionMessage = "You need to select one or more Layer (left) and one Object (right).";
                IsComputing = false;
                return;
            }

            DataTable myTable = dotsGis.SelectedLayerTable;
            if (myTable == null)
            {
                IsComputing = false;
                return;
            }

            if (myTable.Columns.Contains(rsModelGuid) == false)
            {
                myTable = dotsGis.CreateColumn(rsModelGuid);
                if (myTable == null)
                {
                    ActionMessage = "An error has ocurred while it is creating a new column in the current shape.";
                    IsComputing = false;
                    return;
                }
            }

            ActionMessage = "Linking process started.";

            try
            {
                foreach (MinerveLayer item in ItemsLayer.Where(ho => ho.IsSelected).ToList())
                {
                    // The item's LayerGuid is compared with Guid.ToString(), which uses the
                    // default hyphenated format.
                    string guidData = item.LayerGuid;
                    if (string.IsNullOrEmpty(guidData))
                    {
                        myTable = dotsGis.AddGuid(HydroObjectSelected.Guid, item.Index);
                        item.LayerHidroObject = HydroObjectSelected;
                        item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();
                    }
                    else if (guidData == HydroObjectSelected.Guid.ToString())
                    {
                        MessageBox.Show("This layer (" + item.LayerName + ") and this Object (" + HydroObjectSelected.Description + ") have already linked.", "RS GIS", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        var result = MessageBox.Show("This layer (" + item.LayerName + ") is linked with another Object. Do you want to remplace the current link?", "RS GIS", MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.Cancel);
                        if (result == MessageBoxResult.Yes)
                        {
                            myTable = dotsGis.AddGuid(HydroObjectSelected.Guid, item.Index);
                            item.LayerHidroObject = HydroObjectSelected;
                            item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();
                        }
                    }
                }

                ActionMessage = "Linking process finished.";
            }
            catch
            {
                ActionMessage = "The selection has been modified before the final of the process.";
            }

            OnPropertyChanged(() => ItemsLayer);
            ExportSelectionChanged();
            IsComputing = false;
        }
        #endregion

        #region DesLinking
        /// <summary>
        /// Un-Linking Process
        /// </summary>
        private void DesLinking(bool remove = false)
        {
            // Runs on a pool thread when DesLink is executed, or from RemovingElements with remove
            // set. For each selected, linked item the Guid is cleared from its row. With remove,
            // the object's upstream objects are also deleted from its parent model, along with the
            // downstream objects that only this object feeds and the object itself.
            ActionMessage = "Un-Linking process started.";
            IsComputing = true;

            try
            {
                foreach (MinerveLayer item in ItemsLayer.Where(ho => ho.IsSelected).ToList())
                {
                    if (item.LayerHidroObject != null)
                    {
                        DataTable myTable = dotsGis.ClearGuid(item.Index);

                        if (remove == true)
                        {
                            Model modelAux = item.LayerHidroObject.ParentModel;
                            // The loop always takes entry 0, so it ends only when RemoveObject has
                            // emptied UpLinks.
                            while (item.LayerHidroObject.UpLinks.Count > 0)
                            {
                                RSModel.RemoveObject(item.LayerHidroObject.UpLinks[0].UpObject, modelAux);
                            }

                            // Downstream objects that only this object feeds are removed.
                            for (int i = item.LayerHidroObject.DownLinks.Count - 1; i > -1; i--)
                            {
                                // The index runs from the end so that removals which shrink
                                // DownLinks do not skip entries. A downstream object is deleted
                                // only when this object is its single upstream link.
                                if (item.LayerHidroObject.DownLinks[i].DownObject.UpLinks.Count == 1)
                                {
                                    RSModel.RemoveObject(item.LayerHidroObject.DownLinks[i].DownObject, modelAux);
                                }
                            }

                            RSModel.RemoveObject(item.LayerHidroObject, modelAux);
                        }

                        // The item drops its object, and its name is re-read from the table that
                        // ClearGuid returned.
                        item.LayerHidroObject = null;
                        item.LayerName = myTable.Rows[item.Index][SelectedColumnName].ToString();

                    }
                }
                ActionMessage = "Un-Linking process finished.";
            }
            catch
            {
                ActionMessage = "The selection has been modified before the final of the process.";
            }

            OnPropertyChanged(() => ItemsLayer);
            ExportSelectionChanged();
            IsComputing = false;
        }
        #endregion

        /// <summary>
        /// Refills the link panel's object list. A Model-typed filter scans every type; any other
        /// filter scans only its own type. A type contributes all of its objects only when the
        /// first one found has results. Without an active project the list is left unchanged.
        /// </summary>
        private void UpdateHO()
        {
            if (RSModel.ActiveProject != null)
            {
                HydroObjects.Clear();

                if (selectedHydroObjectFilter.Type == ObjectsType.Model)
                {
                    foreach (ObjectsType type in System.Enum.GetValues(typeof(ObjectsType)))
                    {
                        List<HydroObject> ho = RSModel.FindObjectsByType(type).ToList();
                        if (ho.Any() == true && ho[0].Results.Count > 0)
                        {
                            foreach (HydroObject aux in ho)
                            {
                                HydroObjects.Add(aux);
                            }
                        }
                    }
                }
                else
                {
                    List<HydroObject> toAdd = RSModel.FindObjectsByType(selectedHydroObjectFilter.Type).ToList();
                    if (toAdd.Any() == true && toAdd[0].Results.Count>0)
                    {
                        foreach (HydroObject aux in toAdd)
                        {
                            HydroObjects.Add(aux);
                        }
                    }
                }
            }
        }

        #region Export Parameters
        /// <summary>
        /// Runs on a pool thread when ExportParameters is executed. It copies values into the
        /// parameters and initial states of the objects linked to the selected items, taking them
        /// from table columns or from shape geometry. For hydrological models it also writes the
        /// station parameter rows into the object's single upstream object.
        /// </summary>
        private void ExportingParameters()
        {
            ActionMessageExport = string.Empty;
            IsComputing = true;

            if (SelectedHOFilterE == null)
            {
                ActionMessageExport = "There are not objects in the model or there are different types of objects selected.";
                IsComputing = false;
                return;
            }

            if (ItemsLayer.Count(ho => ho.IsSelected) == 0)
            {
                ActionMessageExport = "You need to select one or more SubBasins of the left list.";
                IsComputing = false;
                return;
            }

            // The count only decides whether there is anything to export. For example, IsHM with
            // SurfaceFromS set, two rows that have a column and CoordinatesFromS set give 1 + 2 +
            // 1 = 4.
            int numberOfParametersToModify = 0;
            if ((IsHM & SurfaceFromS))
            {
                numberOfParametersToModify = 1; //Catchment - Surface
            }

            numberOfParametersToModify += ParametersToLink.Count(pp => pp.SelectedColumn != noneListItem);

            if (IsHM)
            {
                if (CoordinatesFromS) numberOfParametersToModify++; //Station - X and Y
                numberOfParametersToModify += VSParametersToLink.Count(pp => pp.SelectedColumn != noneListItem); //Station - Parameters, like Projection
            }
            if (IsRV & LengthFromS) numberOfParametersToModify++;
            if (IsRV) numberOfParametersToModify += VSParametersToLink.Count(pp => pp.SelectedColumn != noneListItem);

            if (numberOfParametersToModify == 0)
            {
                ActionMessageExport = "There are no parameters to Export.";
                IsComputing = false;
                return;
            }

            ActionMessageExport = "Export process started.";

            // Column values are read at item.Index from the selected layer's table as it is at
            // this point.
            DataTable myTable = dotsGis.SelectedLayerTable;
            string desOfObjectProblem = "";

            try
            {
                // SelectedHOFilterE is non-null only when ExportSelectionChanged found every
                // selected item linked to objects of a single type, so each item here normally
                // carries an object.
                foreach (MinerveLayer item in ItemsLayer.Where(ho => ho.IsSelected).ToList())
                {
                    // Parameters are written only for objects of the export type, but the station
                    // step further down runs for every selected item.
                    if (item.LayerHidroObject.Type == SelectedHOFilterE.Type)
                    {
                        desOfObjectProblem = item.LayerHidroObject.Description;
                        foreach (ParametersToLink ptl in ParametersToLink)
                        {
                            // With IsHM or IsRV every row is visited, so a Surface or Length
                            // parameter can be taken from the shape even when its row has no
                            // column. Otherwise only rows that have a column are visited.
                            if (IsHM | IsRV | ptl.SelectedColumn != noneListItem)
                            {
                                foreach (Parameter param in item.LayerHidroObject.Parameters)
                                {
                                    if (param.Name == ptl.ParameterToLink.Name)
                                    {
                                        // Shape values take precedence over a chosen column:
                                        // Surface for hydrological models, Length for rivers.
                                        if (IsHM && SurfaceFromS && param.Type == CategoryEnum.Surface)
                                        {
                                            param.CustomValue = dotsGis.ItemSurface(item.Index);
                                        }
                                        else if (IsRV && LengthFromS && param.Type == CategoryEnum.Length)
                                        {
                                            param.CustomValue = dotsGis.RiverLength(item.Index);
                                        }
                                        else
                                        {
                                            if (ptl.SelectedColumn != noneListItem)
                                            {
                                                param.CustomValue = Convert.ToDouble(myTable.Rows[item.Index][ptl.SelectedColumn]);
                                            }
                                        }
                                    }
                                }
                                // Initial states take values from columns only.
                                foreach (Parameter param in item.LayerHidroObject.InitialStates)
                                {
                                    if (param.Name == ptl.ParameterToLink.Name)
                                    {
                                        if (ptl.SelectedColumn != noneListItem)
                                        {
                                            param.CustomValue = Convert.ToDouble(myTable.Rows[item.Index][ptl.SelectedColumn]);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (IsHM)
                    {
                        // The upstream object is looked up again by Guid. With CoordinatesFromS
                        // its X and Y take the item's geometry coordinates, and this Y is not
                        // negated, unlike the object positions set in CreatingModel.
                        if (item.LayerHidroObject.UpLinks.Count == 1)
                        {
                            HydroObject vs = RSModel.Find(item.LayerHidroObject.UpLinks[0].UpObject.Guid);
                            if (vs != null)
                            {
                                foreach (ParametersToLink ptl in VSParametersToLink)
                                {
                                    if (ptl.ParameterToLink.Name == parameterNameX | ptl.ParameterToLink.Name == parameterNameY | ptl.SelectedColumn != noneListItem)
                                    {
                                        foreach (Parameter param in vs.Parameters)
                                        {
                                            if (param.Name == ptl.ParameterToLink.Name)
                                            {
                                                if (param.Name == parameterNameX && CoordinatesFromS)
                                                {
                                                    param.CustomValue = dotsGis.ItemCoordinates(item.Index)[0];
                                                }
                                                else if (param.Name == parameterNameY && CoordinatesFromS)
                                                {
                                                    param.CustomValue = dotsGis.ItemCoordinates(item.Index)[1];
                                                }
                                                else
                                                {
                                                    if (ptl.SelectedColumn != noneListItem)
                                                    {
                                                        param.CustomValue = Convert.ToDouble(myTable.Rows[item.Index][ptl.SelectedColumn]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                ActionMessageExport = "Export process finished.";
            }
            catch
            {
                // desOfObjectProblem holds the description of the last object whose parameters
                // were being written, so the message names that object.
                ActionMessageExport = "There was a problem exporting Parameters/IC of " + desOfObjectProblem + " object. Please, verify if the value exported is right.";
            }

            IsComputing = false;
        }

        /// <summary>
        /// Rebuilds both row lists for the export type. IsHM is set for the hydrological models,
        /// Junction and Station, and IsRV for the four types listed after them. The parameter and
        /// initial-state rows come from the first object of that type found in the model, and with
        /// IsHM the station rows come from a new Station. Each row is given columnsName, which
        /// starts with noneListItem.
        /// </summary>
        private void UpdateParameters()
        {
            ParametersToLink.Clear();
            VSParametersToLink.Clear();
            if (selectedHydroObjectFilterExport != null)
            {
                switch (selectedHydroObjectFilterExport.Type)
                {
                    case ObjectsType.GR3:
                    case ObjectsType.GR4J:
                    case ObjectsType.GSM:
                    case ObjectsType.HBV92:
                    case ObjectsType.SAC:
                    case ObjectsType.Junction:
                    case ObjectsType.SCS:
                    case ObjectsType.SnowSD:
                    case ObjectsType.Station:
                    case ObjectsType.SOCONT:
                    case ObjectsType.SWMM:
                        IsHM = true;
                        IsRV = false;
                        break;
                    case ObjectsType.Kinematic:
                    case ObjectsType.MuskingumCunge:
                    case ObjectsType.StVenant:
                    case ObjectsType.LagTime:
                        IsHM = false;
                        IsRV = true;
                        break;
                    default:
                        IsHM = false;
                        IsRV = false;
                        break;
                }

                // parameters for ho
                List<HydroObject> ho = RSModel.FindObjectsByType(selectedHydroObjectFilterExport.Type).ToList();
                if (ho.Count > 0)
                {
                    if (ho[0].Parameters.Count > 0)
                    {
                        foreach (Parameter parameter in ho[0].Parameters)
                        {
                            ParametersToLink.Add(new ParametersToLink(parameter, columnsName));
                        }
                    }

                    if (ho[0].InitialStates.Count > 0)
                    {
                        foreach (Parameter parameter in ho[0].InitialStates)
                        {
                            ParametersToLink.Add(new ParametersToLink(parameter, columnsName));
                        }
                    }
                }

                if (IsHM)
                {
                    Station sta = new Station();
                    foreach (Parameter parameter in sta.Parameters)
                    {
                        VSParametersToLink.Add(new ParametersToLink(parameter, columnsName));
                    }
                }
            }
            else
            {
                IsHM = false;
                IsRV = false;
            }
        }
        #endregion

        #region Events and Properties

        /// <summary>
        /// Rebuilds ItemsLayer from the selected layer's item table. It runs whenever
        /// SelectedColumnName is set to 0 or more.
        /// </summary>
        private void StartLinking()
        {
            UpdateItemsLayer(dotsGis.SelectedLayerItemsList);
        }

        /// <summary>
        /// Create model, add all the tributaries
        /// </summary>
        public ICommand CreateModelCommand
        {
            get
            {
                
                // Created on first use and cached. It calls CreateModel and is always enabled.
                return createModelCommand ?? (createModelCommand = new RelayCommand(param => CreateModel(), param => CanCreateModelCommand));
            }
        }
        
        /// <summary>
        /// If CreateModelCommand can be execudeted.
        /// </summary>
        private bool CanCreateModelCommand => true;
        
        /// <summary>
        /// CreateModel
        /// </summary>
        private async void CreateModel()
        {
            // async void, so the command returns at once. ConfigureAwait(false) keeps the
            // continuation off the UI context.
            await StartCreateModel().ConfigureAwait(false);
        }
        
        /// <summary>
        /// StartCreateModel async task.
        /// </summary>
        private System.Threading.Tasks.Task StartCreateModel()
        {
            // Task.Run moves CreatingModel off the UI thread, so the view stays responsive while
            // objects are created.
            return (System.Threading.Tasks.Task.Run(() => CreatingModel()));
        }
        
        /// <summary>
        /// Remove the objects linked with the selected layers.
        /// </summary>
        public ICommand RemoveElementsCommand
        {
            get
            {
                // Created on first use and cached. It calls RemoveElements and is always enabled;
                // RemovingElements checks the selection itself.
                return removeElementsCommand ?? (removeElementsCommand = new RelayCommand(param => RemoveElements(), param => CanRemoveElementsCommand));
            }
        }

        /// <summary>
        /// If RemoveElementsCommand can be execudeted.
        /// </summary>
        private bool CanRemoveElementsCommand => true;

        /// <summary>
        /// RemoveElements
        /// </summary>
        private async void RemoveElements()
        {
            await StartRemoveElements().ConfigureAwait(false);
        }

        /// <summary>
        /// StartRemoveElements async task.
        /// </summary>
        private System.Threading.Tasks.Task StartRemoveElements()
        {
            return (System.Threading.Tasks.Task.Run(() => RemovingElements()));
        }

        /// <summary>
        /// Link the selected layers with the selected object.
        /// </summary>
        public ICommand LinkCommand
        {
            get
            {
                // Created on first use and cached. It is enabled only while both ItemsLayer and
                // HydroObjects have entries.
                return linkCommand ?? (linkCommand = new RelayCommand(param => Link(), param => CanLinkCommand));
            }
        }

        /// <summary>
        /// If LinkCommand can be execudeted.
        /// </summary>
        private bool CanLinkCommand => ItemsLayer.Count > 0 & HydroObjects.Count > 0;

        /// <summary>
        /// Link
        /// </summary>
        private async void Link()
        {
            await StartLink().ConfigureAwait(false);
        }
        
        /// <summary>
        /// StartLink async task.
        /// </summary>
        private System.Threading.Tasks.Task StartLink()
        {
            return (System.Threading.Tasks.Task.Run(() => Linking()));
        }

        /// <summary>
        /// Un-link the selected layers.
        /// </summary>
        public ICommand DesLinkCommand
        {
            get
            {
                // Created on first use and cached. It is enabled only when at least one selected
                // item is linked.
                return desLinkCommand ?? (desLinkCommand = new RelayCommand(param => DesLink(), param => CanDesLinkCommand));
            }
        }

        /// <summary>
        /// If DesLinkCommand can be execudeted.
        /// </summary>
        private bool CanDesLinkCommand => ItemsLayer != null ? ItemsLayer.Any(basin => basin.IsSelected && basin.LayerHidroObject != null) : false;

        /// <summary>
        /// DesLink
        /// </summary>
        private async void DesLink()
        {
            await StartDesLink().ConfigureAwait(false);
        }

        /// <summary>
        /// StartDesLink async task.
        /// </summary>
        private System.Threading.Tasks.Task StartDesLink()
        {
            // DesLinking runs with remove false here, so the objects stay in the model and only
            // the row links are cleared.
            return (System.Threading.Tasks.Task.Run(() => DesLinking()));
        }

        /// <summary>
        /// Link the layers with the objects of the same name.
        /// </summary>
        public ICommand AutoLinkCommand
        {
            get
            {
                // Created on first use and cached. It calls AutoLink and is always enabled.
                return autoLinkCommand ?? (autoLinkCommand = new RelayCommand(param => AutoLink(), param => CanAutoLinkCommand));
            }
        }

        /// <summary>
        /// If AutoLinkCommand can be execudeted.
        /// </summary>
        private bool CanAutoLinkCommand => true;

        /// <summary>
        /// AutoLink
        /// </summary>
        private async void AutoLink()
        {
            await StartAutoLink().ConfigureAwait(false);
        }

        /// <summary>
        /// StartAutoLink async task.
        /// </summary>
        private System.Threading.Tasks.Task StartAutoLink()
        {
            return (System.Threading.Tasks.Task.Run(() => AutoLinking()));
        }


        /// <summary>
        /// Export the layer values to the parameters of the linked objects.
        /// </summary>
        public ICommand ExportParametersCommand
        {
            get
            {
                // Created on first use and cached. It is enabled while ItemsLayer has at least one
                // item.
                return exportParametersCommand ?? (exportParametersCommand = new RelayCommand(param => ExportParameters(), param => CanExportParametersCommand));
            }
        }

        /// <summary>
        /// If ExportParametersCommand can be execudeted.
        /// </summary>
        private bool CanExportParametersCommand => ItemsLayer.Count > 0;

        /// <summary>
        /// ExportParameters
        /// </summary>
        private async void ExportParameters()
        {
            await StartExportParameters().ConfigureAwait(false);
        }

        /// <summary>
        /// StartExportParameters async task.
        /// </summary>
        private System.Threading.Tasks.Task StartExportParameters()
        {
            return (System.Threading.Tasks.Task.Run(() => ExportingParameters()));
        }

        /// <summary>
        /// Update the export object type from the selected layers.
        /// </summary>
        public ICommand ExportSelectionChangedCommand
        {
            get
            {
                // Lets the view recompute the export type and its parameter rows whenever the
                // layer selection changes.
                return selectedChangedCommand ?? (selectedChangedCommand = new RelayCommand(param => ExportSelectionChanged(), param => CanExportSelectionChangedCommand));
            }
        }

        /// <summary>
        /// If ExportSelectionChangedCommand can be execudeted.
        /// </summary>
        private bool CanExportSelectionChangedCommand => true;

        /// <summary>
        /// The export type is set only when every selected item is linked and all their objects
        /// share one type; the first linked object then serves as the type sample. For example,
        /// three selected items linked to objects of the same type give that type. One unlinked
        /// item, one item of another type, or an empty selection gives null.
        /// </summary>
        private void ExportSelectionChanged()
        {
            // The backing field is built up directly, so UpdateParameters does not run on every
            // step of the loop.
            selectedHydroObjectFilterExport = null;
            bool first = true;
            foreach (MinerveLayer item in ItemsLayer.Where(ho => ho.IsSelected).ToList())
            {
                if (item.LayerHidroObject != null)
                {
                    if (first)
                    {
                        selectedHydroObjectFilterExport = item.LayerHidroObject;
                        first = false;
                    }
                    else
                    {
                        if (selectedHydroObjectFilterExport.Type != item.LayerHidroObject.Type)
                        {
                            selectedHydroObjectFilterExport = null;
                            break;
                        }
                    }
                }
                else
                {
                    selectedHydroObjectFilterExport = null;
                    break;
                }
            }

            SelectedHOFilterE = selectedHydroObjectFilterExport;
            // SetProperty raises no notification here because the field already holds the value,
            // so the change is announced explicitly. The setter still runs UpdateParameters,
            // because it calls it whether or not the value changed.
            OnPropertyChanged(() => SelectedHOFilterE);

            if (selectedHydroObjectFilterExport == null)
            {
                ActionMessageExport = "There are no layers with object linked or there are more than one type of object.";
                // Hides the parameter panel whenever there is no single export type.
                VisibleProperties = false;
            }
            else
            {
                ActionMessageExport = "";
                VisibleProperties = true;
            }
        }

        #endregion

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
        /// <summary>
        /// Raised with an Add action whose only item is the EventArgs reported by the layer item.
        /// </summary>
        public event NotifyCollectionChangedEventHandler SelectedLayerChanged;

        /// <summary>
        /// Executes Subscribed Methods when the SelectedLayerChange.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void LayerSelectedHasChanged(object sender, EventArgs e)
        {
            if (SelectedLayerChanged != null)
            {
                // Pool threads are background threads, so selection changes made while a worker is
                // running are not forwarded.
                if (!System.Threading.Thread.CurrentThread.IsBackground)
                {
                    SelectedLayerChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
                }
            }
        }

        /// <summary>
        /// Suscribe and Unsuscribe CollectionChanged Event to new and old objects
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        /// <remarks>
        /// This way we know where the collection is changing to identify the new and old objects.
        /// </remarks>
        private void ItemsLayerCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove change subscriptions. Reset, which ItemsLayer.Clear raises,
            // carries a null OldItems, so nothing is detached for it.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // add each new Layer to the lay_SelectedChanged event
                    foreach (MinerveLayer item in e.NewItems)
                    {
                        item.SelectedLayerChanged += LayerSelectedHasChanged;
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // remove each old Layer from the lay_SelectedChanged event
                    foreach (MinerveLayer item in e.OldItems)
                    {
                        item.SelectedLayerChanged -= LayerSelectedHasChanged;
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    break;

                default:
                    break;
            }
        }
    }
}
