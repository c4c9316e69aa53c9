using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Base;
using RSMinerve.Controls;
using RSMinerve.DB;
using RSMinerve.Diagram;
using RSMinerve.Infrastructure;
using RSMinerve.Infrastructure.ViewModels;
using RSMinerve.Modules.EditingTool.ViewModels;
using RSMinerve.Modules.RoutingSystem.Helpers;
using RSMinerve.Modules.RoutingSystem.Notifications;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects.Base;
using Point = System.Windows.Point;
using Sensor = RSMinerve.RS.HydroObjects.Base.Sensor;

namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    /// <summary>
    /// MEF exports one shared instance, so every importer of RoutingSystemViewModel receives the
    /// same object and therefore the same diagram, selection and navigation state.
    /// </summary>
    [Export(typeof (RoutingSystemViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RoutingSystemViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Used to publish status notifications, lock changes and GIS selections, and to receive
        /// solver-validation and lock events.
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Starts as ToolSelect. Assign through the Tool property rather than this field so that
        /// the LockEvent, property-changed notifications and can-execute refreshes all happen.
        /// </summary>
        private MapToolEnum tool = MapToolEnum.ToolSelect;
        /// <summary>
        /// ModeModel shows the active model's objects and links; ModeRegulation shows the States
        /// and Transitions of a Regulation. ChangeMode switches between the two and swaps the map
        /// collections to match.
        /// </summary>
        private MapModeEnum mode = MapModeEnum.ModeModel;
        private Cursor cursor;
        /// <summary>
        /// Bound to the diagram; holds activeModel.Objects in model mode or regulation.States in
        /// regulation mode.
        /// </summary>
        private IEnumerable mapObjects;
        /// <summary>
        /// Bound to the diagram; holds activeModel.Links in model mode or regulation.Transitions in
        /// regulation mode.
        /// </summary>
        private IEnumerable mapConnections;
        private IConnection activeConnection;
        /// <summary>
        /// Model whose contents are on the map; LoadModel pushes the previous one onto StackModel
        /// before replacing it.
        /// </summary>
        private Model activeModel;
        private HydroObject activeObject;
        private bool isEditBackground;
        private bool isLocked;
        /// <summary>
        /// Object waiting to be placed, created by AddObject or loaded by ImportModel. DropObject
        /// clears it after adding it to the model, and Cancel clears it after abandoning the
        /// placement.
        /// </summary>
        private HydroObject newObject;
        private string report;
        private HydroObject newLinkDown;
        /// <summary>
        /// Last object passed to LoadedObject; only a Model value causes navigation.
        /// </summary>
        private HydroObject loadedObject;
        /// <summary>
        /// Cached search result: QueryText resets it to null, and QueryModel refills it only for
        /// search terms of two or more characters.
        /// </summary>
        private IEnumerable queryCollection;
        private HydroObject searchedObject;
        private string queryText;
        /// <summary>
        /// Set by CopySelection from its parameter; decides whether PasteSelection moves the
        /// captured objects or duplicates them.
        /// </summary>
        private bool cutModeOn;
        /// <summary>
        /// Diagram capture assigned through DiagramPrintScreen; Print and PrintScreen do nothing
        /// while it is null.
        /// </summary>
        private RenderTargetBitmap diagramPrintScreen;
        /// <summary>
        /// Backing list for WaitMessage; the constructor adds its single entry.
        /// </summary>
        private readonly List<string> waitMessage = new List<string>();

        /// <summary>
        /// Ancestors of the active model, with the project root at the bottom and the direct parent
        /// on top. It is a non-generic Stack, so popped items are cast back to Model.
        /// </summary>
        public Stack StackModel { get; } = new Stack();

        #endregion

        #region Constructors

        /// <summary>
        /// MEF supplies all four arguments; eventAggregator and rsmodel are checked for null before
        /// they are used.
        /// </summary>
        [ImportingConstructor]
        public RoutingSystemViewModel(RSModel rsmodel, IDatabaseService databaseService, IEventAggregator eventAggregator, EditingToolViewModel editingToolViewModel)
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException("eventAggregator");
            // Both handlers change bound properties and command states, so they are subscribed to
            // run on the UI thread.
            eventAggregator.GetEvent<SolverValidationEvent>().Subscribe(this.OnSolverValidationChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<LockEvent>().Subscribe(OnLockChanged, ThreadOption.UIThread);

            this.RSModel = rsmodel ?? throw new ArgumentNullException("rsmodel");
            // When a project already exists at construction time, its root model is shown at once;
            // otherwise OnActiveProjectChanged fills these fields later.
            if (RSModel.ActiveProject != null)
            {
                activeModel = RSModel.ActiveProject.Model;
                mapObjects = activeModel.Objects;
                mapConnections = activeModel.Links;
            }
            EditingToolViewModel = editingToolViewModel;
            // Must be assigned before the DatabaseChanged subscription below, because that line
            // reaches the service through RSModel.DatabaseService.
            rsmodel.DatabaseService = databaseService;

            // These handlers keep the view in step when RSModel switches projects or the database
            // service changes its database.
            RSModel.ActiveProjectChanged += OnActiveProjectChanged;
            RSModel.DatabaseService.DatabaseChanged += OnDatabaseChanged;

            // Each request is raised by a method below with a notification and a callback; the
            // view's triggers show the matching dialog and then run the callback with the returned
            // notification.
            this.ConfirmationRequest = new InteractionRequest<IConfirmation>();
            this.LinkSelectionRequest = new InteractionRequest<LinkSelectionNotification>();
            this.GIUpVariableSelectionRequest = new InteractionRequest<GIVariableSelectionNotification>();
            this.GIDownVariableSelectionRequest = new InteractionRequest<GIVariableSelectionNotification>();
            this.StateGIDownVariableSelectionRequest = new InteractionRequest<GIVariableSelectionNotification>();
            this.ImportDatasetRequest = new InteractionRequest<ImportDatasetNotification>();
            this.ExportDatasetRequest = new InteractionRequest<ExportDatasetNotification>();
            // The single entry exposed through WaitMessage.
            waitMessage.Add("Please wait...");

            //Build the Commands
            //File Menu
            OpenRecentProjectCommand = new DelegateCommand<Object>(OpenRecentProject, CanOpenRecentProject);
            // Each command pairs an action with a CanX predicate that reads isLocked, tool, mode
            // or project state. Prism re-queries a predicate only when RaiseCanExecuteChanged is
            // called, which UpdateCommandsCanExecute and several setters do.
            NewProjectCommand = new DelegateCommand(AddProject, CanAddProject);
            OpenProjectCommand = new DelegateCommand(OpenProject, CanOpenProject);
            SaveProjectCommand = new DelegateCommand(SaveProject, CanSaveProject);
            SaveAsProjectCommand = new DelegateCommand(SaveAsProject, CanSaveAsProject);
            CloseProjectCommand = new DelegateCommand(CloseProject, CanCloseProject);
            PrintCommand = new DelegateCommand(Print, CanPrint);
            //Tools Menu
            SelectionCommand = new DelegateCommand(Selection, CanSelection);
            LinkCommand = new DelegateCommand(Link, CanLink);
            TransitionCommand = new DelegateCommand(Transition, CanTransition);
            DeleteObjectCommand = new DelegateCommand(DeleteObject, CanDeleteObject);
            ChangeToolCommand = new DelegateCommand(ChangeTool, CanChangeTool);
            ChangeModeCommand = new DelegateCommand(ChangeMode, CanChangeMode);
            ImportModelCommand = new DelegateCommand(ImportModel, CanImportModel);
            ExportModelCommand = new DelegateCommand(ExportModel, CanExportModel);
            EditBackgroundCommand = new DelegateCommand(EditBackground, CanEditBackground);
            PreviousModelCommand = new DelegateCommand(PreviousModel, CanPreviousModel);
            //Dataset Menu
            OpenDatabaseCommand = new DelegateCommand(OpenDatabase, CanOpenDatabase);
            ImportDatasetCommand = new DelegateCommand(ImportDataset, CanImportDataset);
            ExportDatasetCommand = new DelegateCommand(ExportDataset, CanExportDataset);
            SelectionPlotCommand = new DelegateCommand(SelectionPlot, CanSelectionPlot);
            //Edit popup
            CopySelectionCommand = new DelegateCommand<Object>(CopySelection, CanCopySelection);
            PasteSelectionCommand = new DelegateCommand<Object>(PasteSelection, CanPasteSelection);

            ChangeBackgroundCommand = new DelegateCommand<Object>(ChangeBackground, CanChangeBackground);
            SelectGISObjectCommand = new DelegateCommand(SelectGISObject, CanSelectGISObject);
            DisplaySettingsCommand = new DelegateCommand(DisplaySettings, CanDisplaySettings);
            CancelCommand = new DelegateCommand(Cancel, CanCancel);
            AddObjectCommand = new DelegateCommand<object>(AddObject, CanAddObject);
            DropObjectCommand = new DelegateCommand<object>(DropObject, CanDropObject);

            // Registering with the host's composite ShutdownCommand makes application shutdown run
            // OnShutdown, which can cancel it through the CancelEventArgs.
            ShutdownCommand = new DelegateCommand<CancelEventArgs>(this.OnShutdown, this.OnCanShutDown);
            Infrastructure.HostCommands.ShutdownCommand.RegisterCommand(this.ShutdownCommand);

            //Print
            PrintScreenCommand = new DelegateCommand(PrintScreen, CanPrintScreen);
            //Zoom
            ZoomInCommand = new DelegateCommand(ZoomIn, CanZoomIn);
            ZoomOutCommand = new DelegateCommand(ZoomOut, CanZoomOut);
            //Scroll
            ArrowKeyCommand = new DelegateCommand<object>(ArrowKey, CanArrowKey);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Property import, so it is only available after construction; SelectionPlot,
        /// DisplaySettings and SelectGISObject use it to navigate ToolbarRegion.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        public InteractionRequest<IConfirmation> ConfirmationRequest { get; private set; }
        public InteractionRequest<LinkSelectionNotification> LinkSelectionRequest { get; private set; }
        public InteractionRequest<GIVariableSelectionNotification> GIUpVariableSelectionRequest { get; private set; }
        public InteractionRequest<GIVariableSelectionNotification> GIDownVariableSelectionRequest { get; private set; }
        public InteractionRequest<GIVariableSelectionNotification> StateGIDownVariableSelectionRequest { get; private set; }
        public InteractionRequest<ImportDatasetNotification> ImportDatasetRequest { get; private set; }
        public InteractionRequest<ExportDatasetNotification> ExportDatasetRequest { get; private set; }

        /// <summary>
        /// Model layer used for all project, database, object and link changes; set once in the
        /// constructor.
        /// </summary>
        public RSModel RSModel { get; private set; }

        public Model ActiveModel
        {
            get { return activeModel; }
            // Only stores and notifies; callers assign MapObjects and MapConnections themselves
            // after changing the model.
            set { SetProperty(ref activeModel, value, nameof(ActiveModel)); }
        }

        public HydroObject ActiveObject
        {
            get { return activeObject; }
            set
            {
                // Selection changes coming from the diagram are ignored while the background is
                // being edited.
                if (isEditBackground)
                    return;
                // Re-selecting the same object returns early, so no new property view model is
                // built and no notification is raised.
                if (activeObject == value)
                    return;
                activeObject = value;
                OnPropertyChanged(nameof(ActiveObject));
                if (activeObject != null)
                {
                    // Validity is checked before the property panel's view model is built, and a
                    // new HydroObjectViewModel is created on every change of selection.
                    RSModel.CheckObjectValidity(activeObject);
                    ActiveObjectViewModel = new HydroObjectViewModel(RSModel, activeObject, eventAggregator);
                }
                else
                {
                    // On deselection the panel's view model is dropped so the property panel
                    // empties; the notification below runs in both branches.
                    if (ActiveObjectViewModel != null)
                        ActiveObjectViewModel = null;
                }
                OnPropertyChanged("ActiveObjectViewModel");

                // Both command predicates depend on the selection, so they are refreshed here.
                DeleteObjectCommand.RaiseCanExecuteChanged();
                SelectGISObjectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the view model for the selected element.
        /// </summary>
        /// <value>The view model for the selected element.</value>
        public HydroObjectViewModel ActiveObjectViewModel { get; set; }

        public IConnection ActiveConnection
        {
            get { return activeConnection; }
            set
            {
                // Follows the same background-editing rule as ActiveObject; SetProperty notifies
                // only when the value changes.
                if (isEditBackground)
                    return;
                SetProperty(ref activeConnection, value, nameof(ActiveConnection));
                DeleteObjectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Raises DiagramPrintScreenHeight as well, because that value is derived from the capture.
        /// </summary>
        public RenderTargetBitmap DiagramPrintScreen
        {
            get { return diagramPrintScreen; }
            set
            {
                diagramPrintScreen = value;
                OnPropertyChanged("DiagramPrintScreen");
                OnPropertyChanged("DiagramPrintScreenHeight");
            }
        }

        /// <summary>
        /// Read straight from the capture, with no null handling of its own.
        /// </summary>
        public double DiagramPrintScreenWidth => diagramPrintScreen.Width;

        /// <summary>
        /// Height of the capture when scaled to a width of 200, keeping its aspect ratio; returns
        /// 100 when there is no capture.
        /// </summary>
        public double DiagramPrintScreenHeight
        {
            get
            {
                if (diagramPrintScreen == null)
                {
                    return 100;
                }
                // Example: an 800 by 600 capture gives 600*200/800 = 150.
                return (diagramPrintScreen.Height*200/diagramPrintScreen.Width);
            }
        }

        public Cursor Cursor
        {
            get { return cursor; }
            set { SetProperty(ref cursor, value, nameof(Cursor)); }
        }

        public bool IsEditBackground
        {
            get { return isEditBackground; }
            set
            {
                // Background editing switches to ToolSelection and ordinary editing returns to
                // ToolSelect; the Tool setter publishes the lock state and refreshes commands.
                Tool = value ? MapToolEnum.ToolSelection : MapToolEnum.ToolSelect;
                // These run before isEditBackground changes. When editing starts the old flag is
                // false, so the selection is cleared; when editing ends the old flag is still
                // true, so both setters return at once and the selection stays cleared from the
                // start of the edit.
                ActiveObject = null;
                ActiveConnection = null;

                SetProperty(ref isEditBackground, value, nameof(IsEditBackground));
                // Called again after the flag changes, because CanEditBackground and
                // CanChangeBackground read isEditBackground.
                UpdateCommandsCanExecute();
            }
        }

        public bool IsLocked
        {
            get { return isLocked; }
            set { SetProperty(ref isLocked, value, nameof(IsLocked)); }
        }

        public string Report
        {
            get { return report; }
            set { SetProperty(ref report, value, nameof(Report)); }
        }

        /// <summary>
        /// Gets or sets the tool.
        /// </summary>
        /// <value>The tool.</value>
        public MapToolEnum Tool
        {
            get { return tool; }
            set
            {
                // Equals check: setting the same tool publishes nothing and refreshes nothing.
                if (!Equals(tool, value))
                {
                    tool = value;
                    // Publishes true only for ToolOther. This class's own OnLockChanged receives
                    // the event and sets IsLocked, so choosing a placement locks most commands and
                    // choosing any other tool publishes false and unlocks them.
                    eventAggregator.GetEvent<LockEvent>().Publish(tool == MapToolEnum.ToolOther);
                    OnPropertyChanged(nameof(Tool));
                    // IsEnabled depends on the tool, so it is notified along with Tool.
                    OnPropertyChanged(nameof(IsEnabled));
                    UpdateCommandsCanExecute();
                }
            }
        }

        /// <summary>
        /// False only while an object is being placed (ToolOther).
        /// </summary>
        public bool IsEnabled
        {
            get { return !Equals(tool, MapToolEnum.ToolOther); }
        }

        /// <summary>
        /// Changing Mode does not swap the map collections; ChangeMode does that.
        /// </summary>
        public MapModeEnum Mode
        {
            get { return mode; }
            set
            {
                if (!Equals(mode, value))
                {
                    mode = value;
                    OnPropertyChanged(nameof(Mode));
                    UpdateCommandsCanExecute();
                }
            }
        }

        /// <summary>
        /// SetProperty notifies the diagram only when a different collection instance is assigned.
        /// </summary>
        public IEnumerable MapObjects
        {
            get { return mapObjects; }
            set { SetProperty(ref mapObjects, value, nameof(MapObjects)); }
        }

        public IEnumerable MapConnections
        {
            get { return mapConnections; }
            set { SetProperty(ref mapConnections, value, nameof(MapConnections)); }
        }

        /// <summary>
        /// Null until LoadViewContent or CopySelection assigns it; holds the objects captured by
        /// the last copy or cut.
        /// </summary>
        private List<HydroObject> ObjectsToCopy { get; set; }

        /// <summary>
        /// Opens the value as a sub-model when it is a Model; other object types are stored but
        /// cause no navigation.
        /// </summary>
        public HydroObject LoadedObject
        {
            get { return loadedObject; }
            set
            {
                loadedObject = value;
                LoadModel(loadedObject as Model);
            }
        }

        /// <summary>
        /// Upstream end of a pending link. The view sets it first, and the link attempt happens
        /// when NewLinkDown is assigned.
        /// </summary>
        public HydroObject NewLinkUp { get; set; }

        public HydroObject NewLinkDown
        {
            get { return newLinkDown; }
            set
            {
                newLinkDown = value;
                // A link or transition is attempted only when both ends are set and CanAddLink
                // allows the pair; otherwise the ends are left as they are.
                if (newLinkDown != null & NewLinkUp != null & CanAddLink())
                {
                    if (mode == MapModeEnum.ModeModel)
                    {
                        AddLink();
                    }
                    else if (mode == MapModeEnum.ModeRegulation && activeModel is Regulation)
                    {
                        // In regulation mode the map shows the regulation's States, so both ends
                        // are cast to State.
                        RSModel.AddTransition((Regulation) activeModel, (State) NewLinkUp, (State) newLinkDown);
                    }

                    // Clears both ends so the next pair starts over; assigning null through the
                    // property re-enters this setter, where the null check stops any further
                    // action.
                    NewLinkUp = null;
                    NewLinkDown = null;
                }
            }
        }

        #region Edition of Background

        /// <summary>
        /// Property used to access the ViewModel of edition of the Background.
        /// </summary>
        public EditingToolViewModel EditingToolViewModel { get; private set; }

        #endregion

        /// <summary>
        /// Builds a new list on every read by walking the whole project from the root model; it
        /// reads RSModel.ActiveProject.Model, so an active project is needed.
        /// </summary>
        public List<Sensor> Sensors
        {
            get { return GetSensors(new List<Sensor>(), RSModel.ActiveProject.Model); }
        }

        /// <summary>
        /// Depth-first walk in object order. Sensors are added to the list, nested Models are
        /// walked recursively, and every other object is skipped. Example: root [S1, M] with M
        /// holding [S2] gives [S1, S2].
        /// </summary>
        private List<Sensor> GetSensors(List<Sensor> list, Model model)
        {
            foreach (HydroObject hydroObject in model.Objects)
            {
                var sensor = hydroObject as Sensor;
                if (sensor != null)
                {
                    list.Add(sensor);
                }
                else
                {
                    var model1 = hydroObject as Model;
                    if (model1 != null)
                    {
                        GetSensors(list, model1);
                    }
                }
            }

            return list;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns false only when the user presses Cancel, so callers can stop what they were
        /// doing; otherwise the project is removed and true is returned.
        /// </summary>
        private bool SaveAndCloseProject()
        {
            // A missing project or one with no objects needs no prompt: true is returned and the
            // project stays in place.
            if (RSModel.ActiveProject != null && RSModel.ActiveProject.Model.Objects.Any())
            {
                MessageBoxResult result = MessageBox.Show("Save current RS Model?", "RS MINERVE",
                                                          MessageBoxButton.YesNoCancel, MessageBoxImage.None,
                                                          MessageBoxResult.Cancel);
                if (result == MessageBoxResult.Cancel)
                {
                    return false;
                }
                if (result == MessageBoxResult.Yes)
                {
                    // Yes saves first; No skips saving. In both cases the project is removed next.
                    SaveProjectOrElseSaveAs();
                }
                RSModel.RemoveProject();
            }
            return true;
        }

        /// <summary>
        /// Tries a plain save to the project's current file; when that throws, the error is
        /// published and the user is offered a Save As dialog instead.
        /// </summary>
        private void SaveProjectOrElseSaveAs()
        {
            try
            {
                // Module data is saved before the project file itself.
                RSModel.SaveModulesData();
                RSModel.SaveProject();
                eventAggregator.GetEvent<StatusNotificationEvent>()
                               .Publish(new StatusNotification(
                                                               string.Format("Project saved {0}",
                                                                             RSModel.ActiveProject.FileName)));
                // Returning here on success is what skips the Save As fallback.
                return;
            }
            catch (Exception ex)
            {
                // The exception is reported as a failed status and not rethrown, so control falls
                // through to the Save As dialog.
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
            }
            try
            {
                string description = RSModel.ActiveProject.Model.Description;
                // The suggested file name is the model description after
                // RSApplication.CleanUpPath.
                var sfd = new Microsoft.Win32.SaveFileDialog
                              {
                                  AddExtension = true,
                                  DefaultExt = "rsm",
                                  Filter = "RS Model file (*.rsm)|*.rsm|All files (*.*)|*.*",
                                  FilterIndex = 0,
                                  Title = "RS MINERVE - Save " + description,
                                  FileName = RSApplication.CleanUpPath(description)
                              };
                bool? result = sfd.ShowDialog();
                if (result == true)
                {
                    // The project's file name is updated before SaveAsProject, so later plain
                    // saves go to the chosen file.
                    RSModel.ActiveProject.FileName = sfd.FileName;
                    RSModel.SaveAsProject(sfd.FileName);

                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(
                                            new StatusNotification(string.Format("Project saved {0}", sfd.FileName)));
                }
            }
            catch (Exception ex)
            {
                // Failures in the Save As stage are shown, published and then rethrown to the
                // caller.
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                throw;
            }
        }

        /// <summary>
        /// Checks whether the pending NewLinkUp to NewLinkDown pair may be connected: it needs an
        /// active project and an unlocked diagram, and no existing connection may have exactly the
        /// same up and down ends.
        /// </summary>
        private bool CanAddLink()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            if (isLocked) //checks if the diagram is locked
            {
                return false;
            }
            // Model mode checks the active model's links. Example: with A to B present, A to B
            // again is refused but B to A is allowed, because direction is part of the comparison.
            if (mode != MapModeEnum.ModeRegulation)
            {
                return
                    activeModel.Links.Cast<IConnection>()
                               .All(link => link.DownObject != newLinkDown || link.UpObject != NewLinkUp);
            }
            // Regulation mode checks the Regulation's transitions instead; any other model type
            // refuses the link.
            var regulation = activeModel as Regulation;
            if (regulation != null)
            {
                return regulation.Transitions.Cast<IConnection>()
                                 .All(link => link.DownObject != newLinkDown || link.UpObject != NewLinkUp);
            }
            return false;
        }

        /// <summary>
        /// Chooses how to create the link from which ends are group interfaces. Despite its name,
        /// downGi holds the upstream end when that end is a GroupInterface.
        /// </summary>
        private void AddLink()
        {
            var downGi = NewLinkUp as GroupInterface;
            if (downGi != null)
            {
                if (newLinkDown is GroupInterface)
                {
                    // Two group interfaces are never linked directly; the request is dropped
                    // without a message.
                    return;
                }
                // Group interface upstream: the user maps the downstream object's upstream
                // variables onto the interface.
                ShowGIUpVariableSelectionView(newLinkDown, downGi);
            }
            else
            {
                var upGi = newLinkDown as GroupInterface;
                if (upGi != null)
                {
                    // Group interface downstream: a State upstream uses its own request; any other
                    // object uses the general downstream selection.
                    if (NewLinkUp is State)
                    {
                        ShowStateGIDownVariableSelectionView(NewLinkUp, upGi);
                    }
                    else
                    {
                        ShowGIDownVariableSelectionView(NewLinkUp, upGi);
                    }
                }
                else
                {
                    // Neither end is a group interface: ordinary data links are offered.
                    ShowLinks(NewLinkUp, newLinkDown);
                }
            }
        }

        /// <summary>
        /// Collects the data links possible in each direction between two objects and adds the link
        /// at once when neither direction has a choice. Otherwise a LinkSelectionRequest lets the
        /// user pick, and the link is added only if the dialog is confirmed.
        /// </summary>
        private void ShowLinks(HydroObject upObject, HydroObject downObject)
        {
            List<DataLink> allUpDataLinks = RSModel.GetUpDownDataLinks(upObject, downObject);
            List<DataLink> allDownDataLinks = RSModel.GetDownUpDataLinks(upObject, downObject);
            // Both counts must be 0 or 1 to skip the dialog. Example: 1 up-down and 1 down-up link
            // are added directly, while 2 up-down links and 0 down-up links open the dialog.
            if (allUpDataLinks.Count < 2 & allDownDataLinks.Count < 2)
            {
                RSModel.AddLink(upObject.ParentModel, upObject, downObject, allUpDataLinks, allDownDataLinks);
            }
            else
            {
                var notification = new LinkSelectionNotification(upObject, downObject, allUpDataLinks, allDownDataLinks)
                                       {
                                           Title = string.Format("{0} -> {1}", upObject.Description, downObject.Description)
                                       };
                // The callback uses the ends and links carried back in the notification, not the
                // method's parameters.
                LinkSelectionRequest.Raise(notification, returned =>
                    {
                        if (returned != null && returned.Confirmed)
                        {
                            RSModel.AddLink(returned.UpObject.ParentModel, returned.UpObject, returned.DownObject,
                                            returned.SelectedUpDownLinks, returned.SelectedDownUpLinks);
                        }
                    });
            }
        }

        /// <summary>
        /// Builds one VariableConnector per variable of the object that faces upstream, each
        /// listing the group interface variables it may connect to, then raises
        /// GIUpVariableSelectionRequest. On confirmation the link is added through
        /// AddLinkToUpInterface in the interface's parent model.
        /// </summary>
        private void ShowGIUpVariableSelectionView(HydroObject hydroObject, GroupInterface groupInterface)
        {
            // Upstream inputs are matched with the interface's outputs; outputs positioned
            // Upstream or EveryWhere are matched with the interface's inputs.
            Parameters upInputDataLinks = hydroObject.Inputs.GetByPosition(ParameterPosition.Upstream);
            Parameters upOutputDataLinks = hydroObject.Outputs.GetByPosition(ParameterPosition.Upstream,
                                                                             ParameterPosition.EveryWhere);

            var upDownVariables = new List<VariableConnector>();
            var downUpVariables = new List<VariableConnector>();

            foreach (Parameter parameter in upInputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI outputs

                // Existing interface variables of the same type are offered with a false flag; the
                // flag is true only for the proposed new variable added below.
                foreach (Parameter dl in groupInterface.Outputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(dl.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    name = GetUniqueGIVariableName(parameter.Name + " up of " + hydroObject.Description,
                                                   groupInterface.Outputs);
                }

                // The proposed name is added only when no existing variable already has it, so the
                // list never holds the same key twice.
                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                if (state != null)
                {
                    // For a State the default is the first entry, which is the first existing
                    // same-type variable or, when none exists, the proposed one.
                    variableConnector.SelectedGIVariable = variableConnector.GIVariables[0];
                }
                else
                {
                    // Always finds an entry, because the name was either already present or has
                    // just been added.
                    variableConnector.SelectedGIVariable = variableConnector.GIVariables.Find(o => o.Key == name);
                }

                #endregion

                upDownVariables.Add(variableConnector);
            }

            foreach (Parameter parameter in upOutputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI inputs

                // Object outputs are matched with the interface's inputs of the same type.
                foreach (Parameter dl in groupInterface.Inputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(dl.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    // Uniqueness is checked against the interface inputs, since that is where a
                    // new variable would be created.
                    name = GetUniqueGIVariableName(parameter.Name + " up of " + hydroObject.Description,
                                                   groupInterface.Inputs);
                }

                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                // The default choice here is always the first entry, whether it is an existing
                // variable or the proposed one.
                variableConnector.SelectedGIVariable = variableConnector.GIVariables[0];

                #endregion

                downUpVariables.Add(variableConnector);
            }

            // With exactly one variable in total, it is pre-ticked so the user only confirms.
            // Example: one matching input and no outputs ticks upDownVariables[0].
            if (downUpVariables.Count + upDownVariables.Count == 1)
            {
                if (upDownVariables.Count > 0)
                {
                    upDownVariables[0].IsSelected = true;
                }
                else
                {
                    downUpVariables[0].IsSelected = true;
                }
            }

            var notification = new GIVariableSelectionNotification(hydroObject, groupInterface, upDownVariables,
                                                                   downUpVariables)
                                   {
                                       Title =
                                           string.Format("{0} -> {1}", groupInterface.Description,
                                                         hydroObject.Description)
                                   };

            // The notification comes back with the user's choices, and AddLinkToUpInterface
            // receives the interface's parent model together with both connector lists.
            GIUpVariableSelectionRequest.Raise(notification, returned =>
                {
                    if (returned != null && returned.Confirmed)
                    {
                        RSModel.AddLinkToUpInterface(returned.GroupInterface.ParentModel, returned.GroupInterface,
                                                     returned.HydroObject, returned.UpDownVariables,
                                                     returned.DownUpVariables);
                    }
                });
        }

        /// <summary>
        /// Mirror of the upstream case for an object linked into a group interface: it builds
        /// connectors for the object's downstream variables, raises GIDownVariableSelectionRequest
        /// and adds the link through AddLinkToDownInterface on confirmation.
        /// </summary>
        private void ShowGIDownVariableSelectionView(HydroObject hydroObject, GroupInterface groupInterface)
        {
            // Downstream inputs are matched with the interface's outputs; outputs positioned
            // Downstream or EveryWhere are matched with the interface's inputs.
            Parameters downInputDataLinks = hydroObject.Inputs.GetByPosition(ParameterPosition.Downstream);
            Parameters downOutputDataLinks = hydroObject.Outputs.GetByPosition(ParameterPosition.Downstream,
                                                                               ParameterPosition.EveryWhere);

            var upDownVariables = new List<VariableConnector>();
            var downUpVariables = new List<VariableConnector>();

            // Object outputs fill the up-down list here, the reverse of the upstream case, because
            // data flows from the object into the interface.
            foreach (Parameter parameter in downOutputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI inputs

                foreach (Parameter dl in groupInterface.Inputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(dl.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    name = GetUniqueGIVariableName(parameter.Name + " down of " + hydroObject.Description,
                                                   groupInterface.Inputs);
                }

                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                // Outputs default to the first entry, an existing variable when one of the same
                // type exists.
                variableConnector.SelectedGIVariable = variableConnector.GIVariables[0];

                #endregion

                upDownVariables.Add(variableConnector);
            }

            foreach (Parameter parameter in downInputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI outputs

                foreach (Parameter dl in groupInterface.Outputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(dl.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    name = GetUniqueGIVariableName(parameter.Name + " down of " + hydroObject.Description,
                                                   groupInterface.Outputs);
                }

                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                // Inputs default to the proposed name, which is always present in the list at this
                // point.
                variableConnector.SelectedGIVariable = variableConnector.GIVariables.Find(o => o.Key == name);

                #endregion

                downUpVariables.Add(variableConnector);
            }

            // A single variable in total is pre-ticked, as in the upstream case.
            if (downUpVariables.Count + upDownVariables.Count == 1)
            {
                if (upDownVariables.Count > 0)
                {
                    upDownVariables[0].IsSelected = true;
                }
                else
                {
                    downUpVariables[0].IsSelected = true;
                }
            }

            var notification = new GIVariableSelectionNotification(hydroObject, groupInterface, upDownVariables,
                                                                   downUpVariables)
                                   {
                                       Title =
                                           string.Format("{0} -> {1}", hydroObject.Description,
                                                         groupInterface.Description)
                                   };

            // Confirmation adds the link with the user's choices; a null or unconfirmed
            // notification changes nothing.
            GIDownVariableSelectionRequest.Raise(notification, returned =>
                {
                    if (returned != null && returned.Confirmed)
                    {
                        RSModel.AddLinkToDownInterface(returned.GroupInterface.ParentModel, returned.GroupInterface,
                                                       returned.HydroObject, returned.UpDownVariables,
                                                       returned.DownUpVariables);
                    }
                });
        }

        /// <summary>
        /// Builds the same connector lists as ShowGIDownVariableSelectionView but raises them
        /// through StateGIDownVariableSelectionRequest, which lets the view attach a different
        /// dialog. AddLink calls it only with a State upstream, so proposed names are the parameter
        /// names themselves.
        /// </summary>
        private void ShowStateGIDownVariableSelectionView(HydroObject hydroObject, GroupInterface groupInterface)
        {
            Parameters downInputDataLinks = hydroObject.Inputs.GetByPosition(ParameterPosition.Downstream);
            Parameters downOutputDataLinks = hydroObject.Outputs.GetByPosition(ParameterPosition.Downstream,
                                                                               ParameterPosition.EveryWhere);

            var upDownVariables = new List<VariableConnector>();
            var downUpVariables = new List<VariableConnector>();

            foreach (Parameter parameter in downOutputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI inputs

                // Same-type interface inputs are offered for each downstream output of the State.
                foreach (Parameter parameter1 in groupInterface.Inputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(parameter1.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    name = GetUniqueGIVariableName(parameter.Name + " down of " + hydroObject.Description,
                                                   groupInterface.Inputs);
                }

                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                // Outputs default to the first entry.
                variableConnector.SelectedGIVariable = variableConnector.GIVariables[0];

                #endregion

                upDownVariables.Add(variableConnector);
            }

            foreach (Parameter parameter in downInputDataLinks)
            {
                var variableConnector = new VariableConnector {ObjectVariable = parameter};

                #region Check GI outputs

                foreach (Parameter dl in groupInterface.Outputs.Where(x => x.Type == parameter.Type))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(dl.Name, false));
                }

                //find name
                string name;
                var state = hydroObject as State;
                if (state != null)
                {
                    name = parameter.Name;
                }
                else
                {
                    name = GetUniqueGIVariableName(parameter.Name + " down of " + hydroObject.Description,
                                                   groupInterface.Outputs);
                }

                if (
                    !variableConnector.GIVariables.ToLookup(o => o.Key)
                                      .Contains(name))
                {
                    variableConnector.GIVariables.Add(new KeyValuePair<string, bool>(name, true));
                }
                // Inputs default to the proposed name, which is guaranteed to be in the list.
                variableConnector.SelectedGIVariable = variableConnector.GIVariables.Find(o => o.Key == name);

                #endregion

                downUpVariables.Add(variableConnector);
            }

            // A single variable in total is pre-ticked.
            if (downUpVariables.Count + upDownVariables.Count == 1)
            {
                if (upDownVariables.Count > 0)
                {
                    upDownVariables[0].IsSelected = true;
                }
                else
                {
                    downUpVariables[0].IsSelected = true;
                }
            }

            var notification = new GIVariableSelectionNotification(hydroObject, groupInterface, upDownVariables,
                                                                   downUpVariables)
                                   {
                                       Title =
                                           string.Format("{0} -> {1}", hydroObject.Description,
                                                         groupInterface.Description)
                                   };

            StateGIDownVariableSelectionRequest.Raise(notification, returned =>
                {
                    if (returned != null && returned.Confirmed)
                    {
                        // Confirmation uses the same AddLinkToDownInterface call as the general
                        // downstream case.
                        RSModel.AddLinkToDownInterface(returned.GroupInterface.ParentModel, returned.GroupInterface,
                                                       returned.HydroObject, returned.UpDownVariables,
                                                       returned.DownUpVariables);
                    }
                });
        }

        /// <summary>
        /// Resets the view to the active project's root model: it empties the navigation stack,
        /// rebinds the map and clears the search. Commands are refreshed and the copy buffer is
        /// emptied even when there is no project.
        /// </summary>
        private void LoadViewContent()
        {
            if (RSModel != null && RSModel.ActiveProject != null)
            {
                // Clearing the stack first means PreviousModel cannot return into a model of an
                // earlier project.
                StackModel.Clear();
                ActiveModel = RSModel.ActiveProject.Model;
                MapObjects = activeModel.Objects;
                MapConnections = activeModel.Links;

                SearchedObject = null;
                QueryText = string.Empty;
            }
            UpdateCommandsCanExecute();
            // A new list replaces the copy buffer, so copied objects do not carry over to another
            // project.
            ObjectsToCopy = new List<HydroObject>();
        }

        /// <summary>
        /// Opens a sub-model: the current model is pushed for PreviousModel, then the map is
        /// rebound and the selection cleared. Nothing happens when either model is null.
        /// </summary>
        private void LoadModel(Model subModel)
        {
            if (subModel != null && activeModel != null)
            {
                StackModel.Push(activeModel);
                ActiveModel = subModel;
                ActiveObject = null;
                MapObjects = activeModel.Objects;
                MapConnections = activeModel.Links;
                UpdateCommandsCanExecute();
            }
        }

        /// <summary>
        /// Returns the name unchanged when no parameter uses it; otherwise it appends " 1", " 2"
        /// and so on until a free name is found. Example: with "Q" and "Q 1" taken, "Q" gives "Q
        /// 2".
        /// </summary>
        private string GetUniqueGIVariableName(string name, Parameters parameters)
        {
            bool found = false;
            int i = 1;
            string tmpName = name;
            do
            {
                // Each check scans the whole parameter collection for an exact, case-sensitive
                // name match.
                if (parameters.Count(x => x.Name == tmpName) == 0)
                {
                    found = true;
                }
                else
                {
                    tmpName = name + " " + i;
                }
                i++;
            } while (!found);
            return tmpName;
        }

        /// <summary>
        /// Offers to save the current database. Returns false only when the user cancels here or in
        /// the Save As dialog, so callers abort; it also returns true when there is no database or
        /// the user answers No.
        /// </summary>
        private bool SaveDatabaseRequest()
        {
            if (RSModel.DatabaseService.Database == null)
                return true;

            MessageBoxResult result = MessageBox.Show("Save current database?", "RS MINERVE", MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.Cancel);
            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (result == MessageBoxResult.Yes)
            {
                // A database whose file exists is saved in place; otherwise Save As is offered so
                // a file can be chosen.
                if (File.Exists(RSModel.DatabaseService.Database.FileName))
                {
                    try
                    {
                        RSModel.SaveDatabase();
                        eventAggregator.GetEvent<StatusNotificationEvent>()
                                               .Publish(
                                                        new StatusNotification(
                                                                               string.Format("Database saved {0}",
                                                                                             RSModel.DatabaseService
                                                                                                    .Database.FileName)));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning,
                                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        eventAggregator.GetEvent<StatusNotificationEvent>()
                                              .Publish(new StatusNotification(ex.Message, false, ex));
                        // Save failures are shown, published and then rethrown to the caller.
                        throw;
                    }
                }
                return SaveAsDatabaseRequest();
            }
            return true;
        }

        /// <summary>
        /// Lets the user choose a file and storage variant for the current database; returns true
        /// after saving or when there is no database, and false when the dialog is cancelled.
        /// </summary>
        private bool SaveAsDatabaseRequest()
        {
            if (RSModel.DatabaseService.Database == null)
                return true;

            var sfd = new Microsoft.Win32.SaveFileDialog
                          {
                              AddExtension = true,
                              DefaultExt = "dbx",
                              Filter = "RS Database (*.dbx) + binary file (*.dbb)|*.dbx|RS Database (*.dbx) + text file (*.dbt)|*.dbx",
                              FilterIndex = 0,
                              Title = "RS - Save Database as"
                          };
            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                try
                {
                    // FilterIndex counts from 1: the first entry (.dbb binary file) passes false
                    // and the second (.dbt text file) passes true.
                    if (sfd.FilterIndex == 1)
                    {
                        RSModel.SaveAsDatabase(sfd.FileName, false);
                    }
                    else if (sfd.FilterIndex == 2)
                    {
                        RSModel.SaveAsDatabase(sfd.FileName, true);
                    }
                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                           .Publish(new StatusNotification(string.Format("Database saved {0}", sfd.FileName)));
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                           .Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
            // A cancelled dialog returns false so the calling operation stops.
            return false;
        }

        public IEnumerable WaitMessage
        {
            get { return waitMessage; }
        }

        /// <summary>
        /// Changing the text empties the cached result and notifies QueryCollection, so the binding
        /// reads it again and the search runs on the new text.
        /// </summary>
        public string QueryText
        {
            get { return queryText; }
            set
            {
                if (queryText != value)
                {
                    queryText = value;
                    OnPropertyChanged(nameof(QueryText));
                    queryCollection = null;
                    OnPropertyChanged("QueryCollection");
                }
            }
        }

        /// <summary>
        /// Gets the query collection of the <see>
        ///         <cref>HydroObject</cref>
        ///     </see>
        ///     relative to a hydrological model.
        /// </summary>
        /// <value>The query collection of the hydrological model.</value>
        public IEnumerable QueryCollection
        {
            // Each read runs QueryModel first, so the result follows the current text.
            get
            {
                QueryModel(QueryText);
                return queryCollection;
            }
        }

        private void QueryModel(string searchTerm)
        {
            // Terms shorter than two characters leave the collection at the null set by QueryText.
            // Example: "Q" shows nothing while "Qa" searches by name part.
            if (searchTerm != null && searchTerm.Length > 1 && RSModel.ActiveProject != null)
            {
                queryCollection = RSModel.FindObjectsByNamePart(searchTerm);
            }
        }

        /// <summary>
        /// Gets or sets the handle of the searched object
        /// </summary>
        /// <value>The handle of the searched object.</value>
        public HydroObject SearchedObject
        {
            // Navigates to the chosen search result and selects it, unless there is no project or
            // the result is already the active object.
            get { return searchedObject; }
            set
            {
                searchedObject = value;
                if (RSModel != null && RSModel.ActiveProject != null && searchedObject != null &&
                    (searchedObject != activeObject))
                {
                    SearchObject(searchedObject);
                }
            }
        }

        /// <summary>
        /// Switches the map to the object's parent model when it is not already shown, then selects
        /// the object.
        /// </summary>
        private void SearchObject(HydroObject ho)
        {
            if (ho.ParentModel != activeModel)
            {
                SetParentModelAsActiveModel(ho);

                MapObjects = activeModel.Objects;
                MapConnections = activeModel.Links;
            }
            ActiveObject = ho;
        }

        /// <summary>
        /// Rebuilds StackModel so that PreviousModel climbs back from the object's parent to the
        /// root. Example: object in C, C in B, B in root R: the loop collects [B, R], reverses it
        /// to [R, B] and pushes both, so B is on top and C becomes active.
        /// </summary>
        private void SetParentModelAsActiveModel(HydroObject ho)
        {
            var list = new List<Model>();
            Model parent = ho.ParentModel;
            // The immediate parent is not added to the list because it becomes the active model;
            // the root is added last, as the final parent reached.
            while (parent != RSModel.ActiveProject.Model)
            {
                parent = parent.ParentModel;
                list.Add(parent);
            }
            StackModel.Clear();
            list.Reverse();
            foreach (Model model in list)
            {
                StackModel.Push(model);
            }
            ActiveModel = ho.ParentModel;
            // PreviousModel's state depends on the rebuilt stack, so it is refreshed here.
            PreviousModelCommand.RaiseCanExecuteChanged();
        }

        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; set; }

        /// <summary>
        /// Cancels shutdown when the user presses Cancel in the project save prompt.
        /// </summary>
        private void OnShutdown(CancelEventArgs args)
        {
            if (!SaveAndCloseProject()) args.Cancel = true;
        }

        /// <summary>
        /// Shutdown is never blocked at this stage; the only veto happens in OnShutdown.
        /// </summary>
        private bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        #endregion


        #region Implementation of Commands

        /// <summary>
        /// File Menu -> Open Recent Project
        /// </summary>
        public DelegateCommand<object> OpenRecentProjectCommand { get; private set; }

        private bool CanOpenRecentProject(object param)
        {
            return !isLocked;
        }

        /// <summary>
        /// The parameter's text is used as the file path; a non-empty path skips the open dialog.
        /// </summary>
        private void OpenRecentProject(object param)
        {
            OpenProject(param.ToString());
        }

        /// <summary>
        /// File Menu -> New Project
        /// </summary>
        /// <value>The new project command.</value>
        public DelegateCommand NewProjectCommand { get; private set; }

        private bool CanAddProject()
        {
            return !isLocked;
        }

        /// <remarks>Keep this method in ViewModel because we need to save database (which is done here instead of model).</remarks>
        private void AddProject()
        {
            // The database is handled first; cancelling its prompt stops the new project before
            // the project prompt appears.
            if (RSModel.DatabaseService.CanSaveDatabase)
            {
                if (!SaveDatabaseRequest())
                    return;
            }
            // Cancelling the project save prompt leaves both project and database untouched.
            if (!SaveAndCloseProject())
            {
                return;
            }
            if (RSModel.DatabaseService.Database != null)
            {
                // The old database is closed so the new project starts without one.
                RSModel.CloseDatabase();
            }
            RSModel.NewProject();

            // Resets the map, stack and copy buffer to the new project's root model before the
            // tool and search are reset.
            LoadViewContent();
            Tool = MapToolEnum.ToolSelect;
            SearchedObject = null;
            QueryText = string.Empty;

            eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(
                                            new StatusNotification("New model created"));
        }

        /// <summary>
        /// Gets the open project command.
        /// </summary>
        /// <value>The open project command.</value>
        public DelegateCommand OpenProjectCommand { get; private set; }

        private bool CanOpenProject()
        {
            return !isLocked;
        }

        /// <summary>
        /// An empty name makes OpenProject show the open dialog.
        /// </summary>
        private void OpenProject()
        {
            OpenProject(string.Empty);
        }

        /// <summary>
        /// Async so that loading runs off the UI thread. It prompts to save and removes the current
        /// project, picks a file when none is given, confirms older file versions, then loads. The
        /// finally block makes sure a project exists and the view is reloaded.
        /// </summary>
        private async void OpenProject(string filename)
        {
            // As in SaveAndCloseProject, an empty or missing project skips the prompt; Cancel
            // returns before anything is removed.
            if (RSModel.ActiveProject != null && RSModel.ActiveProject.Model.Objects.Any())
            {
                MessageBoxResult rep = MessageBox.Show("Save current project?", "RS MINERVE",
                                                       MessageBoxButton.YesNoCancel, MessageBoxImage.None,
                                                       MessageBoxResult.Cancel);

                switch (rep)
                {
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.Yes:
                        SaveProjectOrElseSaveAs();
                        break;
                }
                RSModel.RemoveProject();
                // The view's selection is cleared right after the project is removed.
                ActiveModel = null;
                ActiveObject = null;
                ActiveConnection = null;
            }

            // Pop up the dialog if filename not defined
            // ----------------------------
            bool? result;
            // Only a missing name triggers the dialog; a given name is treated as already
            // accepted.
            if (string.IsNullOrEmpty(filename))
            {
                // Create an instance of the open file dialog box.
                var ofd = new Microsoft.Win32.OpenFileDialog
                              {
                                  AddExtension = true,
                                  Filter = "RS Model file (*.rsm)|*.rsm|RS3.0 or RSII file (*.sim)|*.sim|All files (*.*)|*.*",
                                  FilterIndex = 0,
                                  Title = "RS MINERVE - Open RS Model"
                              };

                // Call the ShowDialog method to show the dialog box.
                result = ofd.ShowDialog();
                // The chosen name is taken before result is checked; a cancelled dialog returns at
                // the check below.
                filename = ofd.FileName;
            }
            else
            {
                result = true;
            }

            // Process input if the user clicked OK.
            if (result != true)
                return;

            // Check version
            try
            {
                // XML model files that need an update open only after the user accepts the update;
                // answering No is reported as a cancelled update.
                if (FileVersion.IsXml(filename))
                {
                    if (FileVersion.CheckForUpdate(filename))
                    {
                        MessageBoxResult res = MessageBox.Show(string.Format("The model file has been created by an earlier version of the application.{0}Click 'Yes' to update and open the model.", Environment.NewLine), "RS MINERVE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                        if (res != MessageBoxResult.Yes)
                        {
                            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Update of '{0}' canceled", filename)));
                            return;
                        }
                    }
                }
                else
                {
                    // Files that are not XML open only after the user accepts the compatibility
                    // warning.
                    MessageBoxResult rep = MessageBox.Show(string.Format("The model file has been created by an earlier version of the application and its compatîbility is no longer guaranteed after the version 2.0.{0}Some data may be altered by the operation. Click 'Yes' to try open.", Environment.NewLine), "RS MINERVE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (rep != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while checking the version are shown, published and rethrown before any
                // loading starts.
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                throw;
            }

            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Loading model file '{0}' ...", filename), true));
            try
            {
                // Loading runs on a thread-pool task; the await resumes on the calling context, so
                // the code after it runs on the UI thread.
                await Task.Factory.StartNew(() => RSModel.OpenProjectAndDatabase(filename));

                if (RSModel.ActiveProject != null)
                {
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Model '{0}' is loaded", RSModel.ActiveProject.Model.Description)));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                throw;
            }
            finally
            {
                // Whether loading succeeded or failed, an empty project is created when none is
                // active, so the view always ends with a project to show.
                if (RSModel.ActiveProject == null)
                {
                    RSModel.NewProject();
                }
                // The view is rebuilt from whatever project is now active, and the tool returns to
                // selection.
                LoadViewContent();
                Tool = MapToolEnum.ToolSelect;
            }
        }

        /// <summary>
        /// Gets the save project command.
        /// </summary>
        /// <value>The save project command.</value>
        public DelegateCommand SaveProjectCommand { get; private set; }

        private bool CanSaveProject()
        {
            return RSModel.ActiveProject != null && !isLocked;
        }

        /// <summary>
        /// Tries a plain save and falls back to Save As when that fails.
        /// </summary>
        private void SaveProject()
        {
            if (RSModel.ActiveProject != null)
            {
                SaveProjectOrElseSaveAs();
            }
        }

        /// <summary>
        /// Gets the property for project saving with new name.
        /// </summary>
        /// <value>The property for project saving with new name.</value>
        public DelegateCommand SaveAsProjectCommand { get; private set; }

        private bool CanSaveAsProject()
        {
            return RSModel.ActiveProject != null && !isLocked;
        }

        /// <summary>
        /// Always asks for a file. The dialog starts in the current file's folder with its name,
        /// or, for a never-saved project, suggests a name built from the model description.
        /// </summary>
        private void SaveAsProject()
        {
            string description = RSModel.ActiveProject.Model.Description;
            var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    AddExtension = true,
                    DefaultExt = "rsm",
                    Filter = "RS Model file (*.rsm)|*.rsm|All files (*.*)|*.*",
                    FilterIndex = 0,
                    Title = "RS MINERVE - Save " + description
                };
                             
            if (string.IsNullOrEmpty(RSModel.ActiveProject.FileName))
            {
                sfd.FileName = RSApplication.CleanUpPath(description);
            }
            else
            {
                var fi = new FileInfo(RSModel.ActiveProject.FileName);
                sfd.InitialDirectory = fi.DirectoryName;
                sfd.FileName = fi.Name;
            }

            bool? result = sfd.ShowDialog();

            if (result == true)
            {
                // The file name is updated before saving, and module data is saved before the
                // project.
                RSModel.ActiveProject.FileName = sfd.FileName;
                try
                {
                    RSModel.SaveModulesData();
                    RSModel.SaveAsProject(sfd.FileName);
                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(
                                            new StatusNotification(string.Format("Project saved as {0}", sfd.FileName)));
                }
                catch (Exception ex)
                {
                    // Save failures are published as a failed status and rethrown.
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the close project command.
        /// </summary>
        /// <value>The close project command.</value>
        public DelegateCommand CloseProjectCommand { get; private set; }

        private bool CanCloseProject()
        {
            return RSModel.ActiveProject != null && !isLocked;
        }

        /// <summary>
        /// Handles the database prompt and then the project prompt; a Cancel in either stops the
        /// close. Otherwise the database is closed and an empty new project is shown.
        /// </summary>
        private void CloseProject()
        {
            if (RSModel.DatabaseService.CanSaveDatabase)
            {
                if (!SaveDatabaseRequest())
                    return;
            }

            if (!SaveAndCloseProject())
                return;

            if (RSModel.DatabaseService.Database != null)
            {
                RSModel.CloseDatabase();
            }
            // A fresh project is created, which is why the status message below reads the new
            // project's model description.
            RSModel.NewProject();
            LoadViewContent();

            eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(
                                            new StatusNotification(string.Format("Model '{0}' is closed",
                                                                                 RSModel.ActiveProject.Model.Description)));
        }

        /// <summary>
        /// Gets the print command.
        /// </summary>
        /// <value>The print command.</value>
        public DelegateCommand PrintCommand { get; private set; }

        private bool CanPrint()
        {
            return !isLocked;
        }

        /// <summary>
        /// Prints the capture that the image export saves, shrunk to the printable area when larger.
        /// </summary>
        private void Print()
        {
            if (DiagramPrintScreen == null)
                return;

            var printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // Scale never exceeds 1, so small captures print at full size. Example: a 1536 by
                // 800 capture on a 768 by 1056 printable area gives min(1, min(0.5, 1.32)) = 0.5.
                double scale = Math.Min(1, Math.Min(printDialog.PrintableAreaWidth / DiagramPrintScreen.Width, printDialog.PrintableAreaHeight / DiagramPrintScreen.Height));
                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawImage(DiagramPrintScreen, new Rect(0, 0, DiagramPrintScreen.Width * scale, DiagramPrintScreen.Height * scale));
                }
                // The print job's name carries the active model's description.
                printDialog.PrintVisual(visual, "RS MINERVE - " + activeModel.Description);
            }
        }

        /// <summary>
        /// Gets the property for importing model.
        /// </summary>
        /// <value>The property for importing model.</value>
        public DelegateCommand ImportModelCommand { get; private set; }

        /// <summary>
        /// Requires an active project, a shown model and an unlocked diagram.
        /// </summary>
        private bool CanImportModel()
        {
            if (RSModel.ActiveProject == null)
                return false;
            if (activeModel == null)
                return false;
            return !isLocked;
        }

        /// <summary>
        /// Loads a sub-model file and hands it to the drop mechanism: on success newObject holds
        /// the imported model and the cursor shows its icon until DropObject places it.
        /// </summary>
        private void ImportModel()
        {
            // The current tool is kept so it can be restored when nothing is imported.
            MapToolEnum ctool = tool;
            // Switching to ToolOther publishes a lock while the dialog is open.
            Tool = MapToolEnum.ToolOther;

            var ofd = new Microsoft.Win32.OpenFileDialog
                          {
                              AddExtension = true,
                              Filter = "RS Model file (*.rsm)|*.rsm|All files (*.*)|*.*",
                              FilterIndex = 0,
                              Title = "RS MINERVE - Open RS Sub-model",
                              FileName = String.Empty
                          };
            bool? result = ofd.ShowDialog();
            try
            {
                if (result == true)
                {
                    // The imported sub-model becomes the pending object; it is placed later by
                    // DropObject.
                    newObject = RSModel.ImportSubModel(ofd.FileName);
                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                           .Publish(
                                                    new StatusNotification(string.Format("Model {0} imported",
                                                                                         activeModel.Description)));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                throw;
            }
            finally
            {
                // Runs even when an exception is rethrown: a pending object gets its cursor,
                // otherwise the saved tool is restored, which also publishes the unlock.
                if (newObject != null)
                {
                    Cursor = CreateCursor(newObject);
                }
                else
                {
                    Tool = ctool;
                }
            }
        }

        /// <summary>
        /// Gets the property for exporting the model.
        /// </summary>
        /// <value>The property for exporting the model.</value>
        public DelegateCommand ExportModelCommand { get; private set; }

        private bool CanExportModel()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return activeModel != null && !isLocked;
        }

        /// <summary>
        /// Writes the model currently shown, which may be a sub-model rather than the project root,
        /// to a new .rsm file.
        /// </summary>
        private void ExportModel()
        {
            if (activeModel == null)
                return;

            var sfd = new Microsoft.Win32.SaveFileDialog
                          {
                              AddExtension = true,
                              DefaultExt = "rsm",
                              Filter = "RS Model file (*.rsm)|*.rsm|All files (*.*)|*.*",
                              FilterIndex = 0,
                              Title = "RS MINERVE - Export " + activeModel.Description,
                              FileName =
                                  RSApplication.CleanUpPath(activeModel.Description)
                          };
            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                try
                {
                    // Failures are shown, published and rethrown.
                    RSModel.ExportSubModel(sfd.FileName, activeModel);
                    eventAggregator.GetEvent<StatusNotificationEvent>()
                                           .Publish(
                                                    new StatusNotification(string.Format("Model {0} exported",
                                                                                         activeModel.Description)));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning,
                                    MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the property to initiate background manipulation
        /// </summary>
        /// <value>The property to initiate background manipulation.</value>
        public DelegateCommand EditBackgroundCommand { get; private set; }

        /// <summary>
        /// While editing, the lock check is bypassed so an active background edit can always be
        /// ended.
        /// </summary>
        private bool CanEditBackground()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return (isEditBackground || !isLocked);
        }

        /// <summary>
        /// Toggles background editing through IsEditBackground, which switches the tool, clears the
        /// selection and refreshes commands, then notifies BackgroundImageMissed because it depends
        /// on the editing flag.
        /// </summary>
        private void EditBackground()
        {
            IsEditBackground = !isEditBackground;
            OnPropertyChanged(nameof(BackgroundImageMissed));            
            this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(IsEditBackground ? "Editing background" : "Background saved"));
        }

        /// <summary>
        /// Gets the property for background manipulation
        /// </summary>
        /// <value>The property for background manipulation</value>
        public DelegateCommand<object> ChangeBackgroundCommand { get; private set; }

        private bool CanChangeBackground(object param)
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return (isEditBackground || !isLocked);
        }

        /// <summary>
        /// The parameter's text is parsed as a Boolean: "True" opens a file dialog and stores the
        /// chosen image path, and "False" removes the background image.
        /// </summary>
        private void ChangeBackground(object param)
        {
            bool load = Convert.ToBoolean(param.ToString());
            if (load)
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                              {
                                  AddExtension = true,
                                  Title = "RS - Load Background Image"
                              };
                bool? result = ofd.ShowDialog();
                if (result == true)
                {
                    // Only the path is stored; the file's existence is checked later by
                    // BackgroundImageMissed.
                    ActiveModel.BackgroundImage.Image = ofd.FileName;
                }
            }
            else
            {
                ActiveModel.BackgroundImage.Image = null;
            }
        }
        /// <summary>
        /// True only while editing, when a background path is set but no file exists at that path.
        /// </summary>
        public bool BackgroundImageMissed
        {
            get { return isEditBackground && ActiveModel.BackgroundImage.Image != null && !File.Exists(ActiveModel.BackgroundImage.Image); }
        }

        /// <summary>
        /// Gets the property for printing diagram
        /// </summary>
        /// <value>The property for printing diagram.</value>
        public DelegateCommand PrintScreenCommand { get; private set; }

        private bool CanPrintScreen()
        {
            return !isLocked;
        }

        /// <summary>
        /// Saves either an SVG generated from the model or the bitmap capture, choosing the encoder
        /// from the file extension the user typed or picked.
        /// </summary>
        private void PrintScreen()
        {
            if (DiagramPrintScreen == null)
                return;

            var sfd = new Microsoft.Win32.SaveFileDialog
                          {
                              AddExtension = true,
                              DefaultExt = "svg",
                              Filter = "Vectorial Image (.svg)|*.svg|Bitmap Image (.bmp)|*.bmp|Gif Image (.gif)|*.gif|JPEG Image (.jpg)|*.jpg|Png Image (.png)|*.png|Tiff Image (.tif)|*.tif",
                              FilterIndex = 0,
                              Title = "RS MINERVE - Save Image of " + activeModel.Description,
                              FileName = RSApplication.CleanUpPath(activeModel.Description)
                          };
            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                string extension = Path.GetExtension(sfd.FileName);

                BitmapEncoder bmpEncoder;
                // Extensions are compared exactly as written; anything not listed falls to the PNG
                // encoder.
                switch (extension)
                {
                    case ".svg":
                        // SVG output is generated from the model's topology, not from the capture,
                        // and the method returns without writing a bitmap.
                        ExportTopology.ExportToSVG(activeModel, sfd.FileName);
                        return;
                    case ".bmp":
                        bmpEncoder = new BmpBitmapEncoder();
                        break;
                    case ".gif":
                        bmpEncoder = new GifBitmapEncoder();
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bmpEncoder = new JpegBitmapEncoder();
                        break;
                    case ".tif":
                    case ".tiff":
                        bmpEncoder = new TiffBitmapEncoder();
                        break;
                    default:
                        bmpEncoder = new PngBitmapEncoder();
                        break;
                }
                // FileMode.Create overwrites an existing file of the same name.
                using (var fs = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The capture becomes the single frame of the encoded image.
                    bmpEncoder.Frames.Add(BitmapFrame.Create(DiagramPrintScreen));
                    bmpEncoder.Save(fs);
                }
            }
        }

        /// <summary>
        /// Gets the property for zooming in diagram
        /// </summary>
        /// <value>The property for zooming in diagram.</value>
        public DelegateCommand ZoomInCommand { get; private set; }

        private bool CanZoomIn()
        {
            return !isLocked;
        }

        /// <summary>
        /// Each step multiplies the scale by 1.2. Example: 1.0 becomes 1.2 and then 1.44.
        /// </summary>
        private void ZoomIn()
        {
            ActiveModel.View.Scale = ActiveModel.View.Scale * 1.2;
        }

        /// <summary>
        /// Gets the ZoomOut command.
        /// </summary>
        /// <value>The Zoomout -.</value>
        public DelegateCommand ZoomOutCommand { get; private set; }

        private bool CanZoomOut()
        {
            return !isLocked;
        }

        private void ZoomOut()
        {
            // Dividing by the same factor reverses ZoomIn. Example: 1.44 becomes 1.2.
            ActiveModel.View.Scale = ActiveModel.View.Scale / 1.2;
        }

        /// <summary>
        /// Gets the property for giving the focus to the diagram scroll viewer
        /// </summary>
        /// <value>The property for giving the focus to the diagram scroll viewer.</value>
        public DelegateCommand<object> ArrowKeyCommand { get; private set; }

        private bool CanArrowKey(object param)
        {
            return !isLocked;
        }

        /// <summary>
        /// The parameter must be the diagram's RSScrollViewer; giving it focus sends arrow keys to
        /// the scroll viewer. A null parameter is ignored.
        /// </summary>
        private void ArrowKey(object param)
        {
            if (param == null)
                return;
            var scrollViewer = (RSScrollViewer) param;
            scrollViewer.Focus();
        }

        /// <summary>
        /// Gets the property for previous model command.
        /// </summary>
        /// <value>The property for previous model command.</value>
        public DelegateCommand PreviousModelCommand { get; private set; }

        /// <summary>
        /// Enabled whenever the stack holds a parent model, regardless of the lock.
        /// </summary>
        private bool CanPreviousModel()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return StackModel.Count > 0;
        }

        /// <summary>
        /// Returns to the parent model: the objects, links and (for a regulation) transitions of
        /// the model being left are deselected, then the parent is popped, model mode and the
        /// selection tool are restored, and the map is rebound.
        /// </summary>
        private void PreviousModel()
        {
            RSModel.DeselectObjects(activeModel);
            RSModel.DeselectLinks(activeModel);
            var regulation = activeModel as Regulation;
            if (regulation != null)
            {
                ActiveConnection = null;
                RSModel.DeselectTransitions(regulation);
            }
            // The Stack is non-generic, so the popped item is cast back to Model.
            ActiveModel = (Model) StackModel.Pop();
            Mode = MapModeEnum.ModeModel;
            Tool = MapToolEnum.ToolSelect;
            MapObjects = activeModel.Objects;
            MapConnections = activeModel.Links;
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Gets the property for adding object.
        /// </summary>
        /// <value>The property for adding object.</value>
        public DelegateCommand<object> AddObjectCommand { get; private set; }

        /// <summary>
        /// Decides which object types may be added. A Regulation accepts only State and
        /// GroupInterface, and only outside regulation mode; every other model accepts any type
        /// except State. Example: State in a Regulation in model mode is allowed, but State in a
        /// plain model is not.
        /// </summary>
        private bool CanAddObject(object param)
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            if (isLocked)
            {
                return false;
            }
            if (activeModel is Regulation && param is ObjectsType)
            {
                return ((ObjectsType) param == ObjectsType.State | (ObjectsType) param == ObjectsType.GroupInterface) &
                       !Equals(mode, MapModeEnum.ModeRegulation);
            }
            // A parameter that is not an ObjectsType becomes null here, so it is allowed.
            return !Equals(param as ObjectsType?, ObjectsType.State);
        }

        /// <summary>
        /// Starts placing a new object: the tool becomes ToolOther, which locks the diagram, and
        /// the object is created now and waits in newObject until DropObject places it or Cancel
        /// discards it.
        /// </summary>
        private void AddObject(object param)
        {
            if (param == null)
                return;

            Tool = MapToolEnum.ToolOther;

            newObject = RSModel.CreateObject((ObjectsType) param);
            // The cursor shows the new object's type image while it is being placed.
            Cursor = CreateCursor(newObject);
        }

        /// <summary>
        /// Gets the property for dropping object into diagram.
        /// </summary>
        /// <value>The property for dropping object into diagram.</value>
        public DelegateCommand<object> DropObjectCommand { get; private set; }

        /// <summary>
        /// Enabled only while an object is being placed.
        /// </summary>
        private bool CanDropObject(object param)
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return Equals(tool, MapToolEnum.ToolOther);
        }

        /// <summary>
        /// Places the pending object at the mouse position relative to the element passed as the
        /// parameter, adds it to the shown model and returns to the selection tool, which publishes
        /// the unlock.
        /// </summary>
        private void DropObject(object param)
        {
            if (newObject == null)
                return;

            Tool = MapToolEnum.ToolSelect;
            Cursor = null;
            // The parameter must be an IInputElement, normally the diagram surface, so that the
            // position is in its coordinates.
            var pt = Mouse.GetPosition((IInputElement) param);
            RSModel.AddObject(newObject, activeModel, pt);

            newObject = null;
        }

        /// <summary>
        /// Gets the property for selection object in diagram
        /// </summary>
        /// <value>The property for selection object in diagram.</value>
        public DelegateCommand SelectionCommand { get; private set; }

        private bool CanSelection()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            // Disabled when the selection tool is already active.
            return !isLocked && !Equals(tool, MapToolEnum.ToolSelect);
        }

        /// <summary>
        /// Returns to the selection tool; in regulation mode ChangeMode also brings the map back to
        /// model mode.
        /// </summary>
        private void Selection()
        {
            Tool = MapToolEnum.ToolSelect;
            if (mode == MapModeEnum.ModeRegulation)
                ChangeMode();
        }

        /// <summary>
        /// Gets the property for linking object in diagram
        /// </summary>
        /// <value>The property for linking object in diagram.</value>
        public DelegateCommand LinkCommand { get; private set; }

        /// <summary>
        /// In regulation mode it stays enabled so the user can leave that mode; in model mode it is
        /// disabled while the link tool is already active.
        /// </summary>
        private bool CanLink()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            if (isLocked)
            {
                return false;
            }
            if (mode == MapModeEnum.ModeRegulation)
            {
                return true;
            }
            return !Equals(tool, MapToolEnum.ToolLink);
        }

        /// <summary>
        /// Selects the link tool; from regulation mode, ChangeMode also returns the map to model
        /// objects and links.
        /// </summary>
        private void Link()
        {
            Tool = MapToolEnum.ToolLink;
            if (mode == MapModeEnum.ModeRegulation)
                ChangeMode();
        }

        /// <summary>
        /// Gets the property for creating transition in diagram.
        /// </summary>
        /// <value>The property for creating transition in diagram.</value>
        public DelegateCommand TransitionCommand { get; private set; }

        /// <summary>
        /// Available only for a Regulation, while unlocked and when the transition tool is not
        /// already active.
        /// </summary>
        private bool CanTransition()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            if (isLocked)
            {
                return false;
            }
            if (Equals(tool, MapToolEnum.ToolTransition))
            {
                return false;
            }
            if (activeModel is Regulation)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the transition tool and toggles the mode; from model mode, ChangeMode switches
        /// the map to the regulation's states and transitions.
        /// </summary>
        private void Transition()
        {
            Tool = MapToolEnum.ToolTransition;
            ChangeMode();
        }

        /// <summary>
        /// Gets the property for deleting objects from diagram
        /// </summary>
        /// <value>The property for deleting objects from diagram.</value>
        public DelegateCommand DeleteObjectCommand { get; private set; }

        private bool CanDeleteObject()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Deletes the current selection after confirmation. For a Regulation, selected transitions
        /// get their own prompt first; then selected objects and links share a second prompt. The
        /// selection is cleared at the end whatever the answers were.
        /// </summary>
        private void DeleteObject()
        {
            var sb = new StringBuilder("Do you really want to delete ");

            var regulation = activeModel as Regulation;
            if (regulation != null)
            {
                // Transitions are counted only in a Regulation; the message is built for singular
                // or plural.
                List<Transition> listTransition = regulation.Transitions.Where(transition => transition.Selected).ToList();
                int transitionCount = listTransition.Count;

                if (transitionCount > 0)
                {
                    sb.Clear();
                    sb.Append("Do you really want to delete");
                    sb.Append(transitionCount > 1
                                  ? string.Format(" {0} transitions?", transitionCount)
                                  : string.Format(" {0} transition?", transitionCount));
                    MessageBoxResult dr = MessageBox.Show(sb.ToString(), "RS MINERVE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (dr == MessageBoxResult.Yes)
                    {
                        // Deletes the selected transitions of this regulation only.
                        RSModel.DeleteSelectedTransitions(regulation);
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Item(s) deleted"));
                    }
                    else
                    {
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Suppression canceled"));
                    }
                }
            }

            // Example message: 2 selected objects and 1 selected link give "Do you really want to
            // delete 2 objects and 1 link?".
            List<Link> listLink = activeModel.Links.Where(link => link.Selected).ToList();
            int linkCount = listLink.Count;
            int objCount = activeModel.Objects.Count(ho => ho.Selected);
            sb.Clear();
            sb.Append("Do you really want to delete");
            // With nothing selected there is no prompt and no status message.
            if (objCount + linkCount > 0)
            {
                if (objCount > 0)
                {
                    sb.Append(objCount > 1 ? string.Format(" {0} objects", objCount) : string.Format(" {0} object", objCount));
                }
                if (linkCount > 0)
                {
                    sb.Append((objCount > 0 ? " and" : "") + (linkCount > 1
                                                                  ? string.Format(" {0} links", linkCount)
                                                                  : string.Format(" {0} link", linkCount)));
                }
                sb.Append("?");

                MessageBoxResult dr = MessageBox.Show(sb.ToString(), "RS MINERVE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                if (dr == MessageBoxResult.Yes)
                {
                    // One call covers the confirmed objects and links of the shown model.
                    RSModel.DeleteSelectedObjects(activeModel);
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Item(s) deleted"));
                }
                else
                {
                    eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Suppression canceled"));
                }
            }
            // Clearing both selections empties the property panel and refreshes the delete
            // command.
            ActiveConnection = null;
            ActiveObject = null;
        }

        /// <summary>
        /// Gets the property for changing model mode.
        /// </summary>
        /// <value>The property for changing model mode.</value>
        public DelegateCommand ChangeModeCommand { get; private set; }

        /// <summary>
        /// Only a Regulation has a regulation mode to switch to.
        /// </summary>
        private bool CanChangeMode()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked && activeModel is Regulation;
        }

        /// <summary>
        /// Toggles between model mode and regulation mode, swapping the map collections and
        /// clearing the selections of the mode being left.
        /// </summary>
        private void ChangeMode()
        {
            var regulation = activeModel as Regulation;

            if (mode == MapModeEnum.ModeModel)
            {
                // Entering regulation mode deselects model objects and links first, so nothing
                // stays selected behind the states view.
                RSModel.DeselectLinks(activeModel);
                ActiveConnection = null;
                RSModel.DeselectObjects(activeModel);
                ActiveObject = null;
                Mode = MapModeEnum.ModeRegulation;
                // Regulation mode starts with the transition tool; the map switches only when the
                // active model is a Regulation.
                Tool = MapToolEnum.ToolTransition;
                if (regulation != null)
                {
                    MapObjects = regulation.States;
                    MapConnections = regulation.Transitions;
                }
            }
            else if (mode == MapModeEnum.ModeRegulation)
            {
                // Leaving regulation mode restores the model's objects and links, the selection
                // tool and model mode, then deselects the regulation's transitions.
                ActiveConnection = null;
                MapObjects = activeModel.Objects;
                MapConnections = activeModel.Links;
                Tool = MapToolEnum.ToolSelect;
                Mode = MapModeEnum.ModeModel;
                if (regulation != null)
                {
                    RSModel.DeselectTransitions(regulation);
                }
            }
        }

        /// <summary>
        /// Gets the property for changing program tool.
        /// </summary>
        /// <value>The property for changing program tool.</value>
        public DelegateCommand ChangeToolCommand { get; private set; }

        private bool CanChangeTool()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// In model mode it toggles between selection and linking; any tool other than selection
        /// becomes selection. In regulation mode it returns to selection and model mode.
        /// </summary>
        private void ChangeTool()
        {
            if (mode == MapModeEnum.ModeModel)
            {
                Tool = Tool == MapToolEnum.ToolSelect ? MapToolEnum.ToolLink : MapToolEnum.ToolSelect;
            }
            else if (mode == MapModeEnum.ModeRegulation)
            {
                Tool = MapToolEnum.ToolSelect;
                ChangeMode();
            }
        }

        /// <summary>
        /// Gets the property for canceling operation.
        /// </summary>
        /// <value>The property for canceling operation.</value>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Mirrors the order in Cancel: a pending placement, then regulation mode, then a parent
        /// model to return to. A placement is cancellable even while locked.
        /// </summary>
        private bool CanCancel()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            if (Equals(tool, MapToolEnum.ToolOther))
            {
                return true;
            }
            if (!isLocked & mode == MapModeEnum.ModeRegulation)
            {
                return true;
            }
            return StackModel.Count > 0;
        }

        /// <summary>
        /// Undoes the most specific state first: it abandons a placement, else leaves regulation
        /// mode, else climbs to the parent model, else empties the copy buffer.
        /// </summary>
        private void Cancel()
        {
            if (Equals(tool, MapToolEnum.ToolOther))
            {
                // Dropping the pending object and returning to the selection tool also publishes
                // the unlock.
                newObject = null;
                Tool = MapToolEnum.ToolSelect;
                Cursor = null;
            }
            else if (!isLocked & mode == MapModeEnum.ModeRegulation)
            {
                ChangeMode();
                Cursor = null;
            }
            else if (StackModel.Count > 0)
            {
                // PreviousModel already restores model mode and the map; the lines that follow
                // assign the same values again.
                PreviousModel();
                Mode = MapModeEnum.ModeModel;
                MapObjects = activeModel.Objects;
                MapConnections = activeModel.Links;
            }
            else if (ObjectsToCopy != null && ObjectsToCopy.Any())
            {
                // Only reached when there is nothing else to cancel.
                ObjectsToCopy.Clear();
                eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Copy canceled"));
            }
        }

        /// <summary>
        /// Gets the property for copying object.
        /// </summary>
        /// <value>The property for copying object.</value>
        public DelegateCommand<object> CopySelectionCommand { get; private set; }

        private bool CanCopySelection(object param)
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Records the objects selected in the shown model for a later paste. The parameter's text
        /// is parsed as a Boolean: "True" means cut and "False" means copy.
        /// </summary>
        private void CopySelection(object param)
        {
            cutModeOn = Convert.ToBoolean(param.ToString());
            // The list is taken at copy time, so later selection changes do not affect what is
            // pasted.
            ObjectsToCopy = (from ho in activeModel.Objects where ho.Selected select ho).ToList();
            eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(
                                            new StatusNotification(cutModeOn
                                                                       ? string.Format("{0} item(s) cut",
                                                                                       ObjectsToCopy.Count)
                                                                       : string.Format("{0} item(s) copied",
                                                                                       ObjectsToCopy.Count)));
        }

        /// <summary>
        /// Gets the property for pasting object.
        /// </summary>
        /// <value>The property for pasting object.</value>
        public DelegateCommand<object> PasteSelectionCommand { get; private set; }

        private bool CanPasteSelection(object param)
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Pastes at the mouse position when the parameter is the DiagramCanvas. With no parameter
        /// it pastes at X 100, 100 units below the lowest object, or at (100, 100) in an empty
        /// model.
        /// </summary>
        private void PasteSelection(object param)
        {
            if (ObjectsToCopy == null || !ObjectsToCopy.Any())
                return;

            var pt = new Point(0, 0);
            if (param != null)
            {
                pt = Mouse.GetPosition((DiagramCanvas) param);
            }
            else
            {
                pt.X = 100;
                // Example: objects whose largest Y is 350 give a paste point of (100, 450).
                pt.Y = ActiveModel.Objects.Any() ? ActiveModel.Objects.Max(ho => ho.Y) + 100 : 100;
            }

            PasteSelection(pt);
        }

        /// <summary>
        /// Computes the shift that moves the copied group's smallest X and Y onto the target point,
        /// then asks RSModel to move (cut) or duplicate (copy) the objects and their links into the
        /// shown model.
        /// </summary>
        private void PasteSelection(Point pt)
        {
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Pasting objects", true));

            var x = (float) pt.X;
            var y = (float) pt.Y;
            var xmin = ObjectsToCopy.Min(ho => ho.X);
            var ymin = ObjectsToCopy.Min(ho => ho.Y);
            // Example: copied objects at (50, 80) and (120, 200) pasted at (300, 400) give dx =
            // 250 and dy = 320, so the first object lands on (300, 400).
            float dx = x - xmin;
            float dy = y - ymin;
            if (cutModeOn)
            {
                RSModel.CutPasteObjectsAndLinks(ObjectsToCopy, ActiveModel, dx, dy);
            }
            else
            {
                RSModel.CopyPasteObjectsAndLinks(ObjectsToCopy, ActiveModel, dx, dy);
            }

            eventAggregator.GetEvent<StatusNotificationEvent>()
                                   .Publish(new StatusNotification(string.Format("{0} item(s) pasted", ObjectsToCopy.Count)));
        }

        /// <summary>
        /// Gets the OpenDatabase command.
        /// </summary>
        /// <value>The OpenDatabase command.</value>
        public DelegateCommand OpenDatabaseCommand { get; private set; }

        private bool CanOpenDatabase()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Offers to save a modified database, then opens either dataset files or a database file
        /// chosen by the user.
        /// </summary>
        private void OpenDatabase()
        {
            if (RSModel.DatabaseService.CanSaveDatabase)
            {
                switch (MessageBox.Show("Save current database?", "Database", MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.Cancel))
                {
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.Yes:
                        // An existing file is saved in place; otherwise the user picks a file and
                        // variant, and cancelling that dialog stops the whole open.
                        if (File.Exists(RSModel.DatabaseService.Database.FileName))
                        {
                            RSModel.SaveDatabase();
                        }
                        else
                        {
                            var sfd = new Microsoft.Win32.SaveFileDialog
                                          {
                                              AddExtension = true,
                                              DefaultExt = "dbx",
                                              Filter = "RS Database (*.dbx) + binary file (*.dbb)|*.dbx|RS Database (*.dbx) + text file (*.dbt)|*.dbx",
                                              FilterIndex = 0,
                                              Title = "RS - Save Database as"
                                          };
                            bool? result = sfd.ShowDialog();
                            if (result == true)
                            {
                                // The database's file name is set to the chosen path before
                                // saving.
                                RSModel.DatabaseService.Database.FileName = sfd.FileName;
                            }
                            else
                            {
                                return;
                            }

                            // FilterIndex counts from 1: the first entry passes false (.dbb binary
                            // file) and the second passes true (.dbt text file).
                            if (sfd.FilterIndex == 1)
                            {
                                RSModel.SaveAsDatabase(sfd.FileName, false);
                            }
                            else if (sfd.FilterIndex == 2)
                            {
                                RSModel.SaveAsDatabase(sfd.FileName, true);
                            }
                        }
                        break;
                }
            }

            // Several files may be selected, but the branch below is decided by the first file's
            // extension.
            var ofd = new Microsoft.Win32.OpenFileDialog
                          {
                              AddExtension = true,
                              DefaultExt = "dbx",
                              Filter = "RS Database (*.dbx)|*.dbx|RS Dataset (*.dsx)|*.dsx|All Files (*.*)|*.*",
                              FilterIndex = 0,
                              Title = "RS - Open Database",
                              Multiselect = true
                          };
            bool? result2 = ofd.ShowDialog();
            if (result2 == true)
            {
                // Dataset files are all opened together; for a database, only the first selected
                // file is opened.
                if (ofd.FileName.EndsWith("dsx"))
                {
                    RSModel.OpenDatasets(ofd.FileNames);
                }
                else if (ofd.FileName.EndsWith("dbx"))
                {
                    RSModel.OpenDatabase(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// Shows a Yes/No merge question whose title depends on the option (1 for one file, 2 for
        /// several files, anything else generic) and returns true only for Yes.
        /// </summary>
        private bool AskMergeQuestion(int optionSelect = 0)
        {
            switch (optionSelect)
            {
                case 1: //in one file
                    return MessageBox.Show("Would you like merge series? (for all the duplicated information)", "Same name sensor in the same station [In one file]", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                case 2: //between different files
                    return MessageBox.Show("Would you like merge series? (for all the duplicated information)", "Same name sensor in the same station [In one file or between different files] ", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                default:
                    return MessageBox.Show("Would you like merge series?", "Same name sensor in the same station", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

            }
        }

        /// <summary>
        /// File Menu -> Import Dataset From Database
        /// </summary>
        /// <value>Import Dataset command.</value>
        public DelegateCommand ImportDatasetCommand { get; private set; }

        private bool CanImportDataset()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked && RSModel.DatabaseService.Database != null;
        }

        /// <summary>
        /// Lets the user pick a dataset from the current database and loads its results into the
        /// model, asking first when the dataset is incomplete.
        /// </summary>
        private void ImportDataset()
        {
            var notification = new ImportDatasetNotification(RSModel.DatabaseService.Database)
                                   {
                                       Title = "Import a dataset to the hydrological model"
                                   };  
            ImportDatasetRequest.Raise(notification, returned =>
                {
                    // Nothing happens when the dialog is dismissed, unconfirmed or left without a
                    // selected dataset.
                    if (returned == null || !returned.Confirmed || returned.SelectedDataset == null)
                        return;
                    if (RSModel.AreResultsFromDatasetIncomplete(returned.SelectedDataset))
                    {
                        MessageBoxResult result = MessageBox.Show("Dataset is incomplete, import results anyway?",
                                                                  "RS MINERVE", MessageBoxButton.YesNoCancel,
                                                                  MessageBoxImage.None, MessageBoxResult.Cancel);
                        // Any answer other than Yes, including Cancel, stops the import and
                        // reports it as cancelled.
                        if (result != MessageBoxResult.Yes)
                        {
                            MessageBox.Show("Import canceled", "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Asterisk,
                                            MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                            eventAggregator.GetEvent<StatusNotificationEvent>()
                                                   .Publish(new StatusNotification("Import canceled"));
                            return;
                        }
                    }
                    try
                    {
                        RSModel.LoadResultsFromDataset(returned.SelectedDataset, true, true);

                        MessageBox.Show("Import completed", "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Asterisk,
                                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        eventAggregator.GetEvent<StatusNotificationEvent>()
                                               .Publish(new StatusNotification("Import completed"));
                    }
                    catch (Exception ex)
                    {
                        // Load failures are shown, published and rethrown.
                        MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning,
                                        MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                        throw;
                    }
                });
        }

        /// <summary>
        /// File Menu -> Export Results As Dataset To Database
        /// </summary>
        /// <value>Export Dataset command.</value>
        public DelegateCommand ExportDatasetCommand { get; private set; }

        private bool CanExportDataset()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked && RSModel.DatabaseService.Database != null;
        }

        /// <summary>
        /// Offers to export the current results as a dataset. The default name is built from the
        /// current local time as a 12-digit year-month-day-hour-minute stamp, and the project's
        /// series selections are offered as filters.
        /// </summary>
        private void ExportDataset()
        {
            var notification = new ExportDatasetNotification(RSModel.DatabaseService.Database,
                                                             RSModel.ActiveProject.SeriesSelections.ToList(),
                                                             "Simulation exported on " + DateTime.Now.ToString("yyyyMMddHHmm"))
                                   {
                                       Title = "Export results to a dataset"
                                   };
            ExportDatasetRequest.Raise(notification, returned =>
                {
                    if (returned != null && returned.Confirmed)
                    {
                        // The user either exports only the chosen series selection or all results;
                        // both calls also receive the group choice from the dialog.
                        if (returned.ExportOnlySeriesSelection)
                        {
                            RSModel.ExportResultsAsDataset(returned.DatasetName, returned.SelectedSeriesSelection,
                                                           returned.CreateNewGroup, returned.GroupName,
                                                           returned.SelectedGroup);
                        }
                        else
                        {
                            RSModel.ExportResultsAsDataset(returned.DatasetName, returned.CreateNewGroup,
                                                           returned.GroupName, returned.SelectedGroup);
                        }
                    }
                });
        }

        /// <summary>
        /// Gets the SelectionPlot command.
        /// </summary>
        /// <value>The SelectionPlot command.</value>
        public DelegateCommand SelectionPlotCommand { get; private set; }

        private bool CanSelectionPlot()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Shows the selection toolbar in the toolbar region.
        /// </summary>
        private void SelectionPlot()
        {
            RegionManager.RequestNavigate("ToolbarRegion", ModuleUris.SelectionToolbarViewUri);
        }

        /// <summary>
        /// Gets the DisplaySettings command.
        /// </summary>
        /// <value>The DisplaySettings command.</value>
        public DelegateCommand DisplaySettingsCommand { get; private set; }

        private bool CanDisplaySettings()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked;
        }

        /// <summary>
        /// Shows the settings view in the toolbar region.
        /// </summary>
        private void DisplaySettings()
        {
            RegionManager.RequestNavigate("ToolbarRegion", ModuleUris.SettingsViewUri);
        }

        /// <summary>
        /// Gets the SelectGISObject command.
        /// </summary>
        /// <value>The SelectGISObject command.</value>
        public DelegateCommand SelectGISObjectCommand { get; private set; }

        private bool CanSelectGISObject()
        {
            if (RSModel.ActiveProject == null)
            {
                return false;
            }
            return !isLocked && ActiveObject != null;
        }

        /// <summary>
        /// Shows the GIS toolbar and then publishes the selected object's Guid so GIS listeners can
        /// select the matching feature.
        /// </summary>
        private void SelectGISObject()
        {
            if (ActiveObject != null)
            {
                RegionManager.RequestNavigate("ToolbarRegion", ModuleUris.GISToolbarViewUri);
                eventAggregator.GetEvent<ObjectSelectionEvent>().Publish(ActiveObject.Guid);
            }
        }

        /// <summary>
        /// Builds a cursor from the image registered for the object's type; a null object throws,
        /// and any failure while building the cursor falls back to the pen cursor.
        /// </summary>
        public static Cursor CreateCursor(HydroObject ho)
        {
            if (ho == null)
            {
                throw new ArgumentNullException(nameof(ho));
            }

            try
            {
                var source = ObjectsTypeToImageConverter.GetImage(ho.Type).LoadContent() as UIElement;
                // Passes 5, 5 as the position arguments along with the type image.
                return CursorHelper.CreateCursor(source, 5, 5);
            }
            catch (Exception)
            {
                return Cursors.Pen;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Clears both selections whenever solver validation is published, whatever the value.
        /// </summary>
        private void OnSolverValidationChanged(bool obj)
        {
            ActiveObject = null;
            ActiveConnection = null;
        }

        /// <summary>
        /// Both dataset commands depend on whether a database is open.
        /// </summary>
        private void OnDatabaseChanged(object sender, EventArgs e)
        {
            ImportDatasetCommand.RaiseCanExecuteChanged();
            ExportDatasetCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// When RSModel switches to a non-null project, the selection, map, navigation stack, tool
        /// and search are reset to the new project; commands are refreshed in every case.
        /// </summary>
        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            if (RSModel.ActiveProject != null)
            {
                // ActiveModel is nulled before LoadViewContent assigns the new root, so the
                // property notifies even when the same model instance comes back.
                ActiveModel = null;
                ActiveObject = null;
                ActiveConnection = null;
                LoadViewContent();
                Tool = MapToolEnum.ToolSelect;
                SearchedObject = null;
                QueryText = string.Empty;
            }
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Receives lock changes from any publisher, including this class's own Tool setter, and
        /// refreshes every command that checks isLocked.
        /// </summary>
        private void OnLockChanged(bool obj)
        {
            IsLocked = obj;
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Re-queries the enabled state of the listed commands after lock, tool, mode, project or
        /// background-editing changes. The zoom, arrow-key, change-background, display-settings and
        /// shutdown commands are not listed here.
        /// </summary>
        private void UpdateCommandsCanExecute()
        {
            //File Commands
            OpenRecentProjectCommand.RaiseCanExecuteChanged();
            NewProjectCommand.RaiseCanExecuteChanged();
            OpenProjectCommand.RaiseCanExecuteChanged();
            SaveProjectCommand.RaiseCanExecuteChanged();
            SaveAsProjectCommand.RaiseCanExecuteChanged();
            CloseProjectCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
            //Tools Commands
            SelectionCommand.RaiseCanExecuteChanged();
            LinkCommand.RaiseCanExecuteChanged();
            TransitionCommand.RaiseCanExecuteChanged();
            DeleteObjectCommand.RaiseCanExecuteChanged();
            ChangeToolCommand.RaiseCanExecuteChanged();
            ChangeModeCommand.RaiseCanExecuteChanged();
            ImportModelCommand.RaiseCanExecuteChanged();
            ExportModelCommand.RaiseCanExecuteChanged();
            EditBackgroundCommand.RaiseCanExecuteChanged();
            PrintScreenCommand.RaiseCanExecuteChanged();
            PreviousModelCommand.RaiseCanExecuteChanged();
            //Dataset Menu
            OpenDatabaseCommand.RaiseCanExecuteChanged();
            ImportDatasetCommand.RaiseCanExecuteChanged();
            ExportDatasetCommand.RaiseCanExecuteChanged();
            SelectionPlotCommand.RaiseCanExecuteChanged();
            SelectGISObjectCommand.RaiseCanExecuteChanged();
            //Edit Menu
            CancelCommand.RaiseCanExecuteChanged();
            AddObjectCommand.RaiseCanExecuteChanged();
            DropObjectCommand.RaiseCanExecuteChanged();
            CopySelectionCommand.RaiseCanExecuteChanged();
            PasteSelectionCommand.RaiseCanExecuteChanged();
        }

        #endregion

    }
}
