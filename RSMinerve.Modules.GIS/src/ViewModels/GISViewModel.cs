using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.EditingTool;
using RSMinerve.Modules.EditingTool.ViewModels;
using RSMinerve.Modules.GIS.ViewModels;
using RSMinerve.Modules.GIS.Views;
using RSMinerve.Modules.Solver;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Windows.Input;
using RSMinerve.RS.HydroObjects.Base;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Win32;
using RSMinerve.DotSpatialC;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// A single shared MEF instance, so every importer gets the same map state, layer list and tool
    /// flags.
    /// </summary>
    [Export(typeof(GISViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class GISViewModel : BindableBase
    {
        /// <summary>
        /// Name of the attribute column that links a shapefile feature to a model object through
        /// its Guid. It is used both to find features for an object and to find the object for a
        /// clicked feature.
        /// </summary>
        private readonly string rsModelGuid = "ModelGuid";
        private readonly IEventAggregator aggregatorEvent;
        private HydroObject activeObject;
        [Import]
        public IRegionManager RegionManager { get; set; }
        private DotGis dotGis;
        private bool selectSelected = false;
        private bool panSelected = false;
        private bool zoomInSelected = false;
        private bool zoomOutSelected = false;
        private bool infoSelected = false;
        private bool hmvSelected = false;
        private bool rightColumnIsExpanded = false;
        private double rightColumnWidth = 280;
        private double bottomRowHeight = 465;
        private bool modelLinksVisibility = false;
        private bool modelCreationVisibility = false;
        private CompleteModelLinksViewModel completeModelLinksViewModel = null;
        private InfoView InView;
        private Cursor cursor;

        [ImportingConstructor]
        public GISViewModel(RSModel rsmodel, IEventAggregator eventAggregator, EditingToolViewModel editingToolViewModel)
        {
            // Both dependencies are required. The constructor subscribes to their events at once,
            // so a null would fail later in a less obvious place.
            RSModel = rsmodel ?? throw new ArgumentNullException("rsmodel");
            aggregatorEvent = eventAggregator ?? throw new ArgumentNullException("eventAggregator");
            EditingToolViewModel = editingToolViewModel;


            eventAggregator.GetEvent<ObjectSelectionEvent>().Subscribe(this.SelectActiveObject);

            //Subscribe to RS current project changes
            this.RSModel.ActiveProjectChanged += this.ActiveProjectChanged;
            this.RSModel.ActiveProjectSaved += this.ActiveProjectSaved;
            this.RSModel.SavingGISLayers += this.SaveLayersRequiered;
            //Instantiation of DelegateCommands
            this.AddLayerCommand = new DelegateCommand(this.AddLayer, this.CanAddLayer);
            this.SaveLayerCommand = new DelegateCommand(this.SaveLayers, this.CanSaveLayer);
            this.SelectLayerCommand = new DelegateCommand(this.SelectLayer, this.CanOptionsLayer);
            this.PanLayerCommand = new DelegateCommand(this.PanLayer, this.CanOptionsLayer);
            this.ZoomInLayerCommand = new DelegateCommand(this.ZoomInLayer, this.CanOptionsLayer);
            this.ZoomOutLayerCommand = new DelegateCommand(this.ZoomOutLayer, this.CanOptionsLayer);
            this.ZoomExtendLayerCommand = new DelegateCommand(this.ZoomExtendLayer, this.CanOptionsLayer);
            this.ZoomToLayerCommand = new DelegateCommand(this.ZoomToLayer, this.CanOptionsLayer);
            this.InfoLayerCommand = new DelegateCommand(this.InfoLayer, this.CanOptionsLayer);
            this.TableLayerCommand = new DelegateCommand(this.TableLayer, this.CanOptionsLayer);
            this.ModelLinksCommand = new DelegateCommand(this.ModelLinksActive, this.CanLinks);
            this.ModelCreationCommand = new DelegateCommand(this.ModelCreation, this.CanLinks);
            this.HMVCommand = new DelegateCommand(this.HMVisualizate, this.CanLinks);
            this.StationVisualizationCommand = new DelegateCommand(this.StationVisualization, this.CanStationVisualization);
            this.HelpCommand = new DelegateCommand(() => aggregatorEvent.GetEvent<HelpEvent>().Publish(HelpChapters.GIS));
            ShutdownCommand = new DelegateCommand<CancelEventArgs>(OnShutdown, OnCanShutDown);

            // Registering with the host composite commands lets the application-wide shutdown and
            // "open GIS layers" actions reach this view-model as well.
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);
            HostCommands.OpenGISLayersCommand.RegisterCommand(AddLayerCommand);

            // Assigning through the DotGIS property, not the field, hooks the map events and loads
            // the layers of the current project. The commands must already exist at this point,
            // because layer events call UpdateCommands.
            this.DotGIS = new DotGis();
        }

        public RSModel RSModel { get; }
        public EditingToolViewModel EditingToolViewModel { get; private set; }

        public HydroObject ActiveObject
        {
            get
            {
                return activeObject;
            }

            set
            {
                // The field is stored before the view-model is rebuilt, so listeners see the new
                // object first. ActiveObjectViewModel then gets its own change notification,
                // because its setter raises none.
                SetProperty(ref activeObject, value);
                if (activeObject != null)
                {
                    // Ensure validity of the object
                    RSModel.CheckObjectValidity(activeObject);

                    // Create a HydroObjectViewModel
                    ActiveObjectViewModel = new Infrastructure.ViewModels.HydroObjectViewModel(RSModel, activeObject, aggregatorEvent);
                }
                else
                {
                    ActiveObjectViewModel = null;
                }
                OnPropertyChanged(() => ActiveObjectViewModel);
            }
        }

        public Infrastructure.ViewModels.HydroObjectViewModel ActiveObjectViewModel{ get; set; }

        public DotGis DotGIS
        {
            get { return dotGis; }
            // The handlers are attached on every assignment and never detached from the previous
            // instance. This is only balanced while the property is set once, as the constructor
            // does.
            set
            {
                SetProperty<DotGis>(ref dotGis, value);
                dotGis.ClickedEvent += DotGISCliked;           // En este caso clicked es cuando se hace click en el mapa, quiere decir que se parar el layer actual.
                dotGis.LegendClickedEvent += LegendClicked;
                dotGis.LayerChangedEvent += LayersChanged;
                dotGis.LayerDeletedEvent += LayersChanged;
                this.Updatedayers();
            }
        }
        public Cursor Cursor
        {
            get => cursor;
            set => SetProperty(ref cursor, value);
        }
        public string Header { get; set; }
        public bool SelectSelected
        {
            get
            {
                // With no layers open, every tool button reads as off, whatever its backing field
                // holds. This keeps toggles from showing as active on an empty map.
                if (dotGis != null && dotGis.LayerNumber > 0)
                    return selectSelected;
                else
                    return false;

            }
            set => SetProperty(ref selectSelected, value);
        }
        public bool PanSelected
        {
            get
            {
                if (dotGis != null && dotGis.LayerNumber > 0)
                    return panSelected;
                else
                    return false;

            }
            set => SetProperty(ref panSelected, value);
        }
        public bool ZoomInSelected
        {
            get
            {
                if (dotGis != null && dotGis.LayerNumber > 0)
                    return zoomInSelected;
                else
                    return false;

            }
            set => SetProperty(ref zoomInSelected, value);
        }
        public bool ZoomOutSelected
        {
            get
            {
                if (dotGis != null && dotGis.LayerNumber > 0)
                    return zoomOutSelected;
                else
                    return false;

            }
            set => SetProperty(ref zoomOutSelected, value);
        }
        public bool InfoSelected
        {
            get
            {
                if (dotGis != null && dotGis.LayerNumber > 0)
                    return infoSelected;
                else
                    return false;
            }
            set => SetProperty(ref infoSelected, value);
        }
        public CompleteModelLinksViewModel CompleteModelLinksViewModel
        {
            get => completeModelLinksViewModel;
            set => SetProperty(ref completeModelLinksViewModel, value);
        }
        public ModelCreationViewModel ModelCreationViewModel { get; set; }
        public bool HMVSelected
        {
            get => hmvSelected;
            set
            {
                SetProperty(ref hmvSelected, value);
                // Turning the panel on switches every other tool off and enters select mode,
                // because features must be selectable for the panel to work. The panel view-model
                // is created only once and then reused.
                if (value == true)
                {
                    this.ClearAllSelected();
                    this.SelectLayer();
                    if (HMVViewModel == null)
                    {
                        HMVViewModel = new HMVisualizationViewModel(RSModel, dotGis, aggregatorEvent);
                    }
                    OnPropertyChanged(() => HMVViewModel);
                    HMVViewModel.SelectionChanged += this.SelectionLayerChanged;
                    OnPropertyChanged(() => this.SelectedLayer);
                    RightColumnIsExpanded = true;
                    if (HMVViewModel != null)
                    {
                        HMVViewModel.IsVisible = spatialViewSelected;
                    }
                }
                else
                {
                    RightColumnIsExpanded = false;
                    if (HMVViewModel != null)
                    {
                        HMVViewModel.IsVisible = false;
                    }
                }
            }
        }
        bool spatialViewSelected = false;
        public bool SpatialViewSelected
        {
            get => spatialViewSelected;
            set
            {
                // Until the panel view-model exists, the value is dropped and the getter keeps
                // returning the old one.
                if (HMVViewModel != null)
                {
                    this.HMVViewModel.IsVisible = value;
                    this.spatialViewSelected = value;
                }
            }
        }
        public HMVisualizationViewModel HMVViewModel { get; set; }
        public bool RightColumnIsExpanded
        {
            get => rightColumnIsExpanded;
            set
            {
                SetProperty(ref rightColumnIsExpanded, value);
                // Layout listeners are told of the change so the column can resize. This only
                // happens on a foreground thread (see RightVisibilityHasChanged).
                RightVisibilityHasChanged(new object(), new EventArgs());
            }
        }
        public double RightColumnWidth
        {
            get => rightColumnWidth;
            set => SetProperty(ref rightColumnWidth, value);
        }
        public double BottomRowHeight
        {
            get => bottomRowHeight;
            set => SetProperty(ref bottomRowHeight, value);
        }
        public bool ModelLinksVisibility
        {
            get => modelLinksVisibility;
            set
            {
                SetProperty(ref modelLinksVisibility, value);
                dotGis.VisualLinks = value;
                // The links panel and the creation panel share the bottom area and never show
                // together. The other panel's field is cleared directly, so its own setter logic
                // does not run again, and then only a notification is raised.
                modelCreationVisibility = false;      //El set de este componente dispara uno en los otros debido a que no puede estar visible uno cuando el otro esta visible, cambia el valor pero no lanza propertychanged solo quiere decir que internamente cambia de false a true.
                OnPropertyChanged(() => ModelCreationVisibility);
                BottomVisibilityHasChanged(new object(), new EventArgs());
            }
        }
        public bool ModelCreationVisibility
        {
            get => modelCreationVisibility;
            set
            {
                SetProperty(ref modelCreationVisibility, value);
                modelLinksVisibility = false;         //El set de este componente dispara uno en los otros debido a que no puede estar visible uno cuando el otro esta visible, cambia el valor pero no lanza propertychanged solo quiere decir que internamente cambia de false a true.
                OnPropertyChanged(() => ModelLinksVisibility);
                BottomVisibilityHasChanged(new object(), new EventArgs());
            }
        }

        public List<string> Layers
        {
            // Null when no map exists yet, so bindings get null rather than an exception.
            get { return dotGis?.NameOfLayerList; }
        }
        public int SelectedLayer
        {
            // This property assumes the map exists. The map is created in the constructor, so
            // bindings are safe after construction.
            get { return dotGis.SelectedLayerIndex; }
            set
            {
                dotGis.SelectedLayerIndex = value;
                OnPropertyChanged(() => this.SelectedLayer);
            }
        }

        public DelegateCommand AddLayerCommand { get; private set; }
        public DelegateCommand SaveLayerCommand { get; private set; }        
        public DelegateCommand SelectLayerCommand { get; private set; }        
        public DelegateCommand PanLayerCommand { get; private set; }        
        public DelegateCommand ZoomInLayerCommand { get; private set; }        
        public DelegateCommand ZoomOutLayerCommand { get; private set; }        
        public DelegateCommand ZoomToLayerCommand { get; private set; }        
        public DelegateCommand ZoomExtendLayerCommand { get; private set; }        
        public DelegateCommand TableLayerCommand { get; private set; }        
        public DelegateCommand InfoLayerCommand { get; private set; }        
        public DelegateCommand ModelLinksCommand { get; private set; }        
        public DelegateCommand ModelCreationCommand { get; private set; }
        public DelegateCommand HMVCommand { get; private set; }
        public DelegateCommand StationVisualizationCommand { get; private set; }
        public DelegateCommand HelpCommand { get; private set; }
        private void SelectionLayerChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(() => this.SelectedLayer);
        }
        /// <summary>
        /// Selects the object with the active objectGuid
        /// </summary>
        /// <param name="objectGuid">The Guid of the active object</param>
        private void SelectActiveObject(Guid objectGuid)
        {
            ActiveObject = null;            // Deselect the previous active object
            var layersWithObject = string.Empty;
            // Each layer is searched by making it the selected layer in turn. After the loop, the
            // last layer stays selected. A copy of the attribute table is queried, so the live
            // table is not touched.
            for (int shape = 0; shape <= this.dotGis.NameOfLayerList.Count - 1; shape++)     //Con esto se busca en todos los shapes del mapa.
            {
                this.dotGis.SelectedLayerIndex = shape;
                var dt = this.dotGis.SelectedLayerTable?.Copy();
                if (dt != null)
                {
                    if (dt.Columns.Contains(rsModelGuid))
                    {
                        // DataTable.Select filter expression. The Guid is placed in single quotes
                        // because the column holds text, for example ModelGuid = '3f2a…'. Only
                        // layers that have the column are searched.
                        var rows = dt.Select($"{rsModelGuid} = '{objectGuid.ToString()}'");
                        var localGuids = new List<int>();
                        foreach (DataRow dr in rows)
                        {
                            // Feature ids come from the RSFID column and are passed to
                            // SelectFeatures. Every matching row must have a numeric RSFID, or the
                            // conversion throws.
                            localGuids.Add(Convert.ToInt32(dr["RSFID"].ToString()));
                        }
                        if (localGuids.Any())
                        {
                            RSMinerve.RS.HydroObjects.Base.HydroObject ao = RSModel.Find(objectGuid);
                            if (ao != null)
                            {
                                ActiveObject = ao;
                                dotGis.SelectFeatures(localGuids.ToArray());
                                // Each layer that holds the object is added to the list with a ";
                                // " separator for the status message.
                                layersWithObject += $"{dotGis.NameOfLayerList[shape]}; ";
                            }
                        }
                    }
                }
            }
            if (ActiveObject == null)
            {
                RSMinerve.RS.HydroObjects.Base.HydroObject ao = RSModel.Find(objectGuid);
                if (ao != null)
                {
                    aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"Active object ({ao.Description}) was not found in GIS layers."));
                }
            }
            else
            {
                // Removes the final "; " separator. For example, "Rivers; Basins; " becomes
                // "Rivers; Basins". This branch only runs after at least one layer was added, so
                // the string always has those two characters.
                layersWithObject = layersWithObject.Substring(0, layersWithObject.Length - 2);
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"Active object ({ActiveObject.Description}) was found in {layersWithObject}."));
            }
        }
        private bool CanAddLayer()
        {
            return true;
        }
        /// <summary>
        /// This list Add layers manual only ".shp" format
        /// </summary>
        private void AddLayer()
        {
            // The GIS toolbar is shown before the file dialog, so the tools are available once
            // layers load.
            this.RegionManager.RequestNavigate("ToolbarRegion", ModuleUris.GISToolbarViewUri);
            
            try
            {
                dotGis.OpenLayers();
                this.PanLayer();
                this.UpdateHeader();
                dotGis.ZoomToExtent();
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"Layer/s loaded succesfully."));
            }
            catch (Exception e)
            {
                // Any failure while opening, including a very large file, is only reported in the
                // status bar. The map keeps whatever was loaded before the failure.
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"An error has ocurred. May be you are trying to open a large file. Try to open another layer. // " + e.Message));
            }
        }
        //Bouton sauvegarde layer actuel
        private bool CanSaveLayer()
        {
            // Saving is only offered when at least one layer has a file path.
            return dotGis != null && dotGis.GetLayerPaths().Any();
        }
        private void SaveLayers()
        {
            dotGis.SaveShps();
        }
        private void SaveLayersRequiered(object sender, EventArgs e)
        {
            this.SaveLayers();
        }
        //Bouton options layer actuel
        private bool CanOptionsLayer()
        {
            // CanExecute also refreshes the header when no layers remain, so the text clears as
            // soon as the commands are re-evaluated.
            if (dotGis != null)
            {
                if (dotGis.LayerNumber > 0)
                    return true;
                else
                {
                    UpdateHeader();
                    return false;
                }
            }
            else return false;
        }
        private void SelectLayer()
        {
            // The new state is read before ClearAllSelected resets every flag. Without that, the
            // toggle would always turn on, because the flag would already be false.
            bool mode = !SelectSelected;                                // This three first lines are a little bit complicated but it makes the button work as a "on/off" button.
            this.ClearAllSelected();
            SelectSelected = mode;
            dotGis.SelectMode = mode;
        }
        private void PanLayer()
        {
            bool mode = !PanSelected;
            this.ClearAllSelected();
            PanSelected = mode;
            dotGis.PanMode = true;          // It only needs to set the property "true" because the GIS modify this value in the instant the "PanMode" property is read (check the property in the GIS class)  
        }
        private void ZoomInLayer()
        {
            bool mode = !ZoomInSelected;
            this.ClearAllSelected();
            ZoomInSelected = mode;
            // Same rule as PanMode: the map itself resets the mode when it reads it, so only true
            // is ever written.
            dotGis.ZoomInMode = true;
        }
        private void ZoomOutLayer()
        {
            bool mode = !ZoomOutSelected;
            this.ClearAllSelected();
            ZoomOutSelected = mode;
            dotGis.ZoomOutMode = true;
        }
        private void ZoomExtendLayer()
        {
            dotGis.ZoomToExtent();
        }
        private void ZoomToLayer()
        {
            dotGis.ZoomToLayer();       // By this way the "SelectLayer()" can determinate if there is something selected, if not it will not enable the gis "SelectMode"
            // ZoomToLayer acts on the legend selection. An index of -1 means nothing is selected,
            // so the user is told to pick a layer.
            if (dotGis.SelectedLayerIndex == -1)
            {
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"You need to select one layer in the legend."));
            }
        }
        private void InfoLayer()
        {
            bool mode = !InfoSelected;
            this.ClearAllSelected();
            InfoSelected = mode;
            dotGis.SelectMode = true;       //This property is to force 'OnlyInfoMode' to return false, another way clicking in the map after the "Report/Info" doesn't' work .

            if (InfoSelected == true)
            {
                // The first opening creates a fresh InfoViewModel. Later openings wrap the
                // existing view-model in a new window, because a closed WPF window cannot be shown
                // again, while the collected info is kept.
                if (InView == null)                                         // This "if" structure is for when the view is closed and then we open another time, it updates to the next click on the map, the new instance given by the close event for the reasons expressed.
                {
                    InView = new InfoView()
                    {
                        DataContext = new InfoViewModel(this.dotGis)
                    };
                }
                else
                {
                    InfoViewModel infoViewModel = (InfoViewModel)InView.DataContext;
                    InView = new InfoView()
                    {
                        DataContext = infoViewModel
                    };
                }
                // The Closed handler is attached on every opening and removed on both closing
                // paths, so it is never attached twice.
                InView.Closed += InView_Closed;             // This event is to restart the settings when you close the report view. (the "x" in the view)
                InView.Show();
            }
            else
            {
                // Leaving info mode goes back to select mode. The handler is removed before Close,
                // so InView_Closed does not also run.
                SelectSelected = true;
                InView.Closed -= InView_Closed;               // This is to restart the "info" behaviour, so when you open again it has no duplicate events or duplicate usings of the view.
                InView.Close();
            }
        }
        private void InView_Closed(object sender, EventArgs e)
        {
            // Closing with the window's own button goes through this handler. It detaches itself
            // and brings the tools back to select mode, matching the toggle-off path.
            InView.Closed -= InView_Closed;                 // This event is called when you close the view with the cross button in the window, and so some things need to be restarted.
            ClearAllSelected();
            InfoSelected = false;
            SelectSelected = true;
        }
        private void TableLayer()
        {
            // With no legend selection, the table opens for the first layer. With no layers at
            // all, nothing opens.
            if (dotGis.SelectedLayerIndex == -1)
            {
                if (dotGis.LayerNumber > 0 ) { dotGis.SelectedLayerIndex = 0; }
                else { return; }
            }
            // The side and bottom panels are closed before the modal attribute table opens, so
            // they do not keep acting on the selection while it is shown.
            this.ModelCreationVisibility = false;
            this.ModelLinksVisibility = false;
            this.HMVSelected = false;
            aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Empty));   //Para eliminar las pestaøas de Flow que se queda cuando se abre esta y no esta el cursor encima.
            // ShowDialog blocks until the table is closed.
            AttributeTableView AToV = new AttributeTableView() { DataContext = new AttributeTableViewModel(dotGis) };
            AToV.ShowDialog();
        }
        private bool CanLinks()
        {
            return dotGis != null && dotGis.LayerNumber > 0 && RSModel != null;
        }
        private void ModelLinksActive()
        {
            // The command only reacts to the current panel state, which is toggled through the
            // bound ModelLinksVisibility property. The panel view-model is created once and then
            // reused.
            if (ModelLinksVisibility == true)                               // First, it checks if the "ModelLinkView" is showed or not to turn off or on the links
            {
                this.ClearAllSelected();
                this.SelectLayer();
                if (dotGis.FirstLegendLayer == -1) //This is to avoid the name of the layer when we only has one ".shp" opened
                {
                    dotGis.SelectedLayerIndex = 0;           // Is to select the first shapefile layer when the program open, because sometimes when the catchment is open, it select the catchment and "currentsahpeTable" give the catchment table and give an error. mostly to unkown reasons it doesn't works to force the selection in next opening.
                }
                if (this.CompleteModelLinksViewModel == null)                 // Check if the instance is already created to avoid duplication and errors in the reference of the open window
                {
                    // The panel starts on the first layer shown in the legend.
                    this.CompleteModelLinksViewModel = new CompleteModelLinksViewModel(RSModel, dotGis, aggregatorEvent, dotGis.FirstLegendLayer);
                }
                LegendClicked();            // We put in this way because the view need to be renew with the ActiveLayer from bothe points of view 
            }

            // Runs in both states, so the links view and the active object follow the current map
            // selection whether the panel was opened or closed.
            DotGISCliked();        //To put active the the active object when the link view is open and when it's closed
        }
        private void ModelCreation()
        {
            if (ModelCreationVisibility == true)
            {
                if (this.ModelCreationViewModel == null) 
                {
                    this.ModelCreationViewModel = new ModelCreationViewModel(RSModel, dotGis, aggregatorEvent);
                }
                // An index outside 0 to LayerNumber - 1 is reset to the first layer before its
                // table is read.
                if (dotGis.SelectedLayerIndex == -1 || dotGis.SelectedLayerIndex > dotGis.LayerNumber - 1)
                {
                    dotGis.SelectedLayerIndex = 0;
                }
                this.ModelCreationViewModel.CurrentShapeTable = dotGis.SelectedLayerTable;
                OnPropertyChanged(() => ModelCreationViewModel);
            }
        }
        private void HMVisualizate()
        {
            // The toggle has already set HMVSelected; the HM visualisation panel follows it.
            SpatialViewSelected = HMVSelected;
        }
        private bool CanStationVisualization()
        {
            return true;
        }
        /// <summary>
        /// Reads the station names and their X/Y/Z coordinates from a dataset or database file and
        /// plots them as a new point layer named after the file.
        /// </summary>
        private void StationVisualization()
        {
            var openFileDialog = new OpenFileDialog()
            {
                AddExtension = true,
                Filter = "RS Dataset (*.dsx)|*.dsx|RS Database (*.dbx)|*.dbx", // Only Datasets
                FilterIndex = 0,
                Title = "RS - Open Database",
                Multiselect = true,
            };
            if (openFileDialog.ShowDialog() == true)
            {
                // Declared dynamic, so SelectNodes and Load are bound at run time. xmlNList is
                // still typed as XmlNodeList.
                dynamic xmlDataSet = new XmlDocument();
                try
                {
                    xmlDataSet.Load(openFileDialog.FileName);
                }
                catch
                {
                    aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"Some error occurred while loading " + openFileDialog.FileName +"."));
                    // The user is notified first, then the load error is rethrown to the caller.
                    throw;
                }
                string XMLPathElement;

                // Inside a database file, datasets are nested under groups, while a dataset file
                // has DataSet at the root. Any other extension ends the method without plotting.
                switch (Path.GetExtension(openFileDialog.FileName))
                {
                    case ".dbx":
                        XMLPathElement = "/DataBase/Groups/Group/DataSets/";
                        break;
                    case ".dsx":
                        XMLPathElement = "/";
                        break;
                    default:
                        // The match is case-sensitive, so ".DSX" also lands here.
                        return;
                }
                string elementPath = XMLPathElement + "DataSet/Stations/Station";
                XmlNodeList xmlNList = xmlDataSet.SelectNodes(elementPath);
                int num = xmlNList.Count;
                if (num != 0)
                {
                    // Rows hold 0 = Name, 1 = X, 2 = Y, 3 = Z, and there is one column per
                    // station. For example, 3 stations give a 4 x 3 array. A field that a station
                    // lacks leaves its entry null.
                    string[,] data = new string[4, num];
                    string[] fields = { "Name", "X", "Y", "Z" };
                    for (int i = 0; i <= num - 1; i++)
                    {
                        // Each field is read from the station's own element, so a station that
                        // lacks one does not shift the values of the stations after it.
                        XmlNode station = xmlNList.Item(i);
                        for (int f = 0; f < fields.Length; f++)
                        {
                            data[f, i] = station.SelectSingleNode(fields[f])?.InnerText;
                        }
                    }
                    // Only FileName is used, so with several files chosen, only that one is
                    // plotted.
                    dotGis.CreateStationPoints(data, Path.GetFileNameWithoutExtension(openFileDialog.FileName));
                }
            }
        }
        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }

        #region Shutdown commands

        private bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        private void OnShutdown(CancelEventArgs args)
        {
        }

        #endregion

        #region GIS Functions
        /// <summary>
        /// Info mode is not cleared here. It is handled on its own in InfoLayer and InView_Closed.
        /// </summary>
        private void ClearAllSelected()
        {
            SelectSelected = false;
            PanSelected = false;
            ZoomInSelected = false;
            ZoomOutSelected = false;
        }
        private void ActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // Project events can be raised off the UI thread, while loading layers touches the map
            // control, so that part runs on the dispatcher. The three properties below are then
            // reset synchronously.
            Application.Current.Dispatcher.Invoke(new Action(Updatedayers));
            this.ModelLinksVisibility = false;
            this.ModelCreationVisibility = false;
            this.HMVSelected = false;
        }
        /// <summary>
        /// Reloads layers from the project's stored GIS XML. A saved map configuration takes
        /// priority and returns early. The plain list of ShapeFile paths is the fallback. In that
        /// list, missing files are counted and skipped.
        /// </summary>
        private void Updatedayers()
        {
            if (RSModel != null)
            {
                if (RSModel.ActiveProject != null)
                {
                    List<string> illayers = new List<string>();
                    if (!string.IsNullOrEmpty(RSModel.GetGISData()))
                    {
                        int c = 0;
                        var gisdata = new XmlDocument();
                        gisdata.LoadXml(RSModel.GetGISData());
                        var elements = gisdata.SelectNodes("/ShapeFiles/Configuration");
                        if (elements.Count != 0)
                        {
                            var cfg = elements.Item(0).InnerXml;
                            if (!(cfg == string.Empty))
                            {
                                if (dotGis != null)
                                {
                                    // After loading the configuration, layers whose file path is
                                    // null could not be resolved. Their indices are collected and
                                    // then removed.
                                    dotGis.LoadConfiguration(cfg);
                                    dotGis.ZoomToExtent();
                                    List<int> indexToRemove = new List<int>();
                                    int index = 0;
                                    foreach (string path in dotGis.GetLayerPaths())
                                    {
                                        if (path == null)
                                        {
                                            indexToRemove.Add(index);
                                        }
                                        index++;
                                    }
                                    // Removing from the highest index down keeps the lower indices
                                    // valid. For example, with indices 1 and 3, layer 3 is removed
                                    // before layer 1.
                                    indexToRemove.Reverse();
                                    foreach (var item in indexToRemove)
                                    {
                                        dotGis.RemoveLayer(item);
                                        c++;
                                    }
                                }

                                // The configuration path returns before the missing-layer count is
                                // reported. Only the ShapeFile-list path publishes that message.
                                this.UpdateHeader();
                                return;
                            }
                        }
                        elements = gisdata.SelectNodes("/ShapeFiles/ShapeFile");
                        if (elements.Count != 0)
                        {
                            for (int i = 0; i <= elements.Count - 1; i++)
                            {
                                var filePath = elements.Item(i).InnerXml;
                                if (System.IO.File.Exists(filePath))
                                {
                                    illayers.Add(filePath);
                                }
                                else
                                {
                                    c++;
                                }
                            }
                        }
                        if (c > 0)
                        {
                            //there are some layer non loaded.
                            this.aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"There are {c} layers not founded in the specific path."));
                        }
                    }
                    if (dotGis != null)
                    {
                        // Called even with an empty list when the project has no GIS data or no
                        // file was found.
                        dotGis.OpenLayers(illayers.ToArray());
                        dotGis.ZoomToExtent();
                    }
                }
            }
            this.UpdateHeader();
        }
        private void ActiveProjectSaved(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// This list save the XML
        /// </summary>
        private void SaveGISData()
        {
            // Writes <ShapeFiles><Configuration>…</Configuration></ShapeFiles>. This is the same
            // path Updatedayers reads first, so saving and reloading round-trip.
            if (this.dotGis != null && this.dotGis.GetLayerPaths().Any())
            {
                var gisdata = string.Empty;
                using (var stringWriter = new StringWriter())
                {
                    var settings = new XmlWriterSettings
                    {
                        Indent = true,
                        OmitXmlDeclaration = true
                    };

                    using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                    {
                        xmlWriter.WriteStartElement("ShapeFiles");
                        xmlWriter.WriteStartElement("Configuration");
                        XmlReaderSettings Reader_settings = new XmlReaderSettings
                        {
                            IgnoreWhitespace = true
                        };
                        // The map's configuration XML is copied in as nodes rather than text, so
                        // it stays XML inside Configuration and is not escaped.
                        XmlReader reader = XmlReader.Create(new StringReader(dotGis.SaveConfiguration()), Reader_settings);
                        xmlWriter.WriteNode(reader, true);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }
                    gisdata += stringWriter.ToString();
                }
                RSModel.SetGISData(gisdata);
            }
            else if (this.dotGis != null && this.dotGis.GetLayerPaths().Count() == 0)
            {
                // With no layer paths left, the stored GIS data is cleared, so the project reopens
                // with an empty map.
                RSModel.SetGISData(string.Empty); 
            }
        }
        private void UpdateHeader()
        {
            // For example, 3 layers give "(3 layers opened)". With none, the header is empty.
            Header = (dotGis != null && dotGis.LayerNumber > 0) ? string.Format("({0} layers opened)", dotGis.LayerNumber) : string.Empty;
            OnPropertyChanged(() => this.Header);
        }   
        private void ClearViews()
        {
            this.HMVSelected = false;
            this.ModelLinksVisibility = false;
            this.ModelLinksVisibility = false;
        }
        /// <summary>
        /// Called after layers change, so every button re-evaluates whether it can run, based on
        /// LayerNumber.
        /// </summary>
        void UpdateCommands()
        {
            AddLayerCommand.RaiseCanExecuteChanged();
            SaveLayerCommand.RaiseCanExecuteChanged();
            SelectLayerCommand.RaiseCanExecuteChanged();
            PanLayerCommand.RaiseCanExecuteChanged();
            ZoomInLayerCommand.RaiseCanExecuteChanged();
            ZoomOutLayerCommand.RaiseCanExecuteChanged();
            ZoomExtendLayerCommand.RaiseCanExecuteChanged();
            ZoomToLayerCommand.RaiseCanExecuteChanged();
            InfoLayerCommand.RaiseCanExecuteChanged();
            TableLayerCommand.RaiseCanExecuteChanged();
            ModelLinksCommand.RaiseCanExecuteChanged();
            ModelCreationCommand.RaiseCanExecuteChanged();
            HMVCommand.RaiseCanExecuteChanged();
            StationVisualizationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Get a HydroObject from the string representing the identifier of a task in the model data
        /// </summary>
        /// <param name="localGuid">A string representing the identifier of a task</param>
        /// <returns>A HydroObject</returns>
        HydroObject GetHydroObjectFromStringGuid(string localGuid)
        {
            HydroObject ho = null;
            try
            {
                // A malformed Guid string throws inside the Guid constructor. That case is
                // returned as null, like an object that is not found.
                ho = RSModel.Find(new Guid(localGuid));
            }
            catch
            {
                ho = null;
            }
            return ho;
        }
        #endregion

        #region Both interfaces left and right
        private void DotGISCliked(object sender, EventArgs e)
        {
            this.DotGISCliked();            // This "e" is not used, it's to receive de "EventHandler" from the variable delegate of the GIS class.
        }
        private void DotGISCliked()
        {
            // The links view is refreshed only when a layer is selected and the links panel is
            // open. The active object is updated on every click.
            if (dotGis.SelectedLayerIndex > -1 && ModelLinksVisibility)      // It will get inside if there is a layer selected.
            {
                    this.VisualLinkClicked();
            }
            this.ActivedObject();                                // It will get inside to put the activate object 
        }
        private void VisualLinkClicked()
        {
            // While Ctrl is held, the user is adding to a multi-selection, so the list is not
            // reset to select-all on each added feature.
            if (!dotGis.IsControlDown)       //This IF is to avoid the behaviour when you want to select multiple features, because the first selection set to default in the view the "selectall" option and when you add with ctrl for more things, it only shows and send the concatenated string of the selected items.
            {
                var dt = dotGis.SelectedLayerItemsList;
                completeModelLinksViewModel.CurrentShapeTable = dt;      // Here we send the selected layer whit the items
                completeModelLinksViewModel.ModelLinksViewModel.SelectAllItems();
                if (dotGis.SelectedLayerIndex == -1)
                {
                    aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification($"Please, you need to select a specific layer in the legend."));
                }
            }
        }
        /// <summary>
        /// Select an object if there is only one item selected in a HydroObject Shapefile
        /// </summary>
        private void ActivedObject()
        {
            // An object becomes active only while the spatial panel is on and exactly one selected
            // feature carries a ModelGuid that resolves. Every other case clears the active
            // object.
            if (hmvSelected && dotGis.SelectedLayerIndex > -1)
            {
                DataTable dt = dotGis.SelectedLayerItemsList;
                if (dt != null)
                {
                    if (dt.Rows.Count == 1)
                    {
                        if (dt.Columns.Contains(rsModelGuid))
                        {
                            HydroObject ho = this.GetHydroObjectFromStringGuid(dt.Rows[0][rsModelGuid].ToString());
                            if (ho != null)
                            {
                                ActiveObject = ho;
                                return;
                            }
                        }
                    }
                }
            }
            ActiveObject = null;
        }
        #endregion
        #region Left side interface
        private void LegendClicked(object sender, EventArgs e)
        {
            LegendClicked();
        }
        private void LegendClicked()
        {
            if (ModelLinksVisibility == true)
            {
                // No legend selection yet, so the panel defaults to the first layer.
                if (dotGis.SelectedLayerIndex == -1) // Check if we are at the begining 
                {
                    dotGis.SelectedLayerIndex = 0;
                }
                completeModelLinksViewModel.CurrentShape = dotGis.SelectedLayerIndex;
            }

            if(this.ModelCreationVisibility == true)
            {
                if (dotGis.SelectedLayerIndex == -1) // Check if we are at the begining 
                {
                    dotGis.SelectedLayerIndex = 0;
                }
                this.ModelCreationViewModel.CurrentShapeTable = dotGis.SelectedLayerTable;
            }
            this.UpdateHeader();            // Don't know why but it is force to recall the "Layers" list in the left view. (because of the beginning with not layers and the EvenHandler)
            OnPropertyChanged(() => this.SelectedLayer);             // To update the active layer

        }
        #endregion

        #region LayerEvents
        /// <summary>
        /// This method is called when a layer is added or deleted
        /// </summary>
        private void LayersChanged(object sender, EventArgs e)
        {
            // When the last layer is removed, the selection, the tools and the panels are all
            // reset, so nothing keeps pointing at a layer that is gone.
            if (dotGis.NameOfLayerList.Count == 0)
            {
                SelectedLayer = -1;
                ClearAllSelected();
                ClearViews();
            }
            OnPropertyChanged(() => this.SelectedLayer);
            OnPropertyChanged(() => this.Layers);         // This is to update the list of the layer in the legend
            this.UpdateHeader();
            this.UpdateCommands();
            // The project's GIS data is rewritten on every add or delete, so the stored setup
            // matches the map without a separate save step.
            this.SaveGISData();
        }
        #endregion

        public event NotifyCollectionChangedEventHandler RightVisibilityChanged;
        private void RightVisibilityHasChanged(object sender, EventArgs e)
        {
            var handler = RightVisibilityChanged;
            // Layout handlers are skipped on background threads, because they touch UI elements.
            // The Add action is only a signal and carries no collection items.
            if (handler != null && !Thread.CurrentThread.IsBackground)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }
        public event NotifyCollectionChangedEventHandler BottomVisibilityChanged;
        private void BottomVisibilityHasChanged(object sender, EventArgs e)
        {
            var handler = BottomVisibilityChanged;
            if (handler != null && !Thread.CurrentThread.IsBackground)
            {
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
    }
}
