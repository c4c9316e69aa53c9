namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Markup;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    
    /// <summary>
    /// Routing System ribbon tab with tools for building operations on the editing environment.
    /// </summary>
    [Export]
    [ViewSortHint("01")]
    public class RoutingSystemToolbarView : RibbonTab, IPartImportsSatisfiedNotification, IComponentConnector {

        private static readonly Uri ViewUri = new Uri("RoutingSystemView", UriKind.Relative);

        internal RoutingSystemToolbarView RoutingSystemRibbonTab;

        internal System.Windows.Controls.Ribbon.RibbonGroup Model;

        internal System.Windows.Controls.Ribbon.RibbonButton NewButton;

        internal System.Windows.Controls.Ribbon.RibbonButton SaveButton;

        internal System.Windows.Controls.Ribbon.RibbonButton SaveAsButton;

        internal System.Windows.Controls.Ribbon.RibbonToggleButton EditBackgroundButton;

        internal System.Windows.Controls.Ribbon.RibbonButton ImportModelButton;

        internal System.Windows.Controls.Ribbon.RibbonButton ExportModelButton;

        internal System.Windows.Controls.Ribbon.RibbonButton PrintScreenButton;

        internal System.Windows.Controls.Ribbon.RibbonButton PreviousModelButton;

        internal System.Windows.Controls.Ribbon.RibbonGroup Editing;

        internal System.Windows.Controls.Ribbon.RibbonButton ObjectButton;

        internal System.Windows.Controls.Ribbon.RibbonButton LinkButton;

        internal System.Windows.Controls.Ribbon.RibbonButton TransitionButton;

        internal System.Windows.Controls.Ribbon.RibbonButton DeleteObjectButton;

        internal System.Windows.Controls.Ribbon.RibbonButton CutObjectsButton;

        internal System.Windows.Controls.Ribbon.RibbonButton CopyObjectsButton;

        internal System.Windows.Controls.Ribbon.RibbonButton PasteObjectsButton;

        internal System.Windows.Controls.Ribbon.RibbonGroup Database;

        internal System.Windows.Controls.Ribbon.RibbonButton OpenDatabaseButton;

        internal System.Windows.Controls.Ribbon.RibbonButton ImportDatasetButton;

        internal System.Windows.Controls.Ribbon.RibbonButton ExportDatasetButton;

        internal System.Windows.Controls.Ribbon.RibbonGroup GIS;

        internal System.Windows.Controls.Ribbon.RibbonButton AddLayersButton;

        internal System.Windows.Controls.Ribbon.RibbonButton SelectGISObjectButton;

        internal System.Windows.Controls.Ribbon.RibbonGroup Modules;

        internal System.Windows.Controls.Ribbon.RibbonButton SelectionButton;

        internal System.Windows.Controls.Ribbon.RibbonMenuButton ExpertButton;

        internal System.Windows.Controls.Ribbon.RibbonMenuButton PluginButton;

        internal System.Windows.Controls.Ribbon.RibbonGroup Settings;

        internal System.Windows.Controls.Ribbon.RibbonButton SettingsButton;

        private bool _contentLoaded;

        /// <summary>
        /// Initializes a new instance of the <see cref="RoutingSystemToolbarView"/> class.
        /// And build Ribbon contents.
        /// </summary>
        public RoutingSystemToolbarView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets Region manager obj.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Gets or sets Region view model.
        /// </summary>
        [Import]
        public RoutingSystemViewModel ViewModel
        {
            get
            {
                return this.DataContext as RoutingSystemViewModel;
            }

            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        ///  Signal that Region Manager has complite construction of region.
        /// </summary>
        public void OnImportsSatisfied()
        {
            var region = this.RegionManager.Regions["WorkspaceRegion"];

            if (region != null && region.NavigationService != null)
            {
                region.NavigationService.Navigated += this.WorkspaceRegionNavigated;
            }
        }

        /// <summary>
        ///  WorkspaceRegionNavigated.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">RegionNavigation event.</param>
        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            this.UpdateNavigationButtonState(e.Uri);
        }

        /// <summary>
        /// OnSelected event implementation.
        /// </summary>
        /// <param name="e">Event argument.</param>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            IRegionManager regionManager = this.RegionManager;
            regionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// Update navigation button state function.
        /// </summary>
        /// <param name="uri">Uri obj.</param>
        private void UpdateNavigationButtonState(Uri uri)
        {
            this.IsSelected = uri == ViewUri;
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/routingsystemtoolbarview.xaml" +
                    "", System.UriKind.Relative);

#line 1 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
            #line hidden
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 8 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.RoutingSystemRibbonTab = ((RoutingSystemToolbarView)(target));
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 9 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.Model = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 3:
            
            #line 10 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.NewButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 11 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.SaveButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 12 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.SaveAsButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 13 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.EditBackgroundButton = ((System.Windows.Controls.Ribbon.RibbonToggleButton)(target));
            
            #line default
            #line hidden
            return;
            case 7:
            
            #line 14 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ImportModelButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 8:
            
            #line 15 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ExportModelButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 16 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.PrintScreenButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 10:
            
            #line 17 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.PreviousModelButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 11:
            
            #line 21 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.Editing = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 12:
            
            #line 23 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ObjectButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 24 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.LinkButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 14:
            
            #line 25 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.TransitionButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 15:
            
            #line 26 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.DeleteObjectButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 27 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.CutObjectsButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 28 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.CopyObjectsButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 18:
            
            #line 29 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.PasteObjectsButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 19:
            
            #line 31 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.Database = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 20:
            
            #line 33 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.OpenDatabaseButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 21:
            
            #line 34 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ImportDatasetButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 22:
            
            #line 35 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ExportDatasetButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 23:
            
            #line 38 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.GIS = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 24:
            
            #line 40 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.AddLayersButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 25:
            
            #line 41 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.SelectGISObjectButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 26:
            
            #line 43 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.Modules = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 27:
            
            #line 46 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.SelectionButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            case 28:
            
            #line 47 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.ExpertButton = ((System.Windows.Controls.Ribbon.RibbonMenuButton)(target));
            
            #line default
            #line hidden
            return;
            case 29:
            
            #line 48 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.PluginButton = ((System.Windows.Controls.Ribbon.RibbonMenuButton)(target));
            
            #line default
            #line hidden
            return;
            case 30:
            
            #line 51 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.Settings = ((System.Windows.Controls.Ribbon.RibbonGroup)(target));
            
            #line default
            #line hidden
            return;
            case 31:
            
            #line 53 "..\..\..\Views\RoutingSystemToolbarView.xaml"
            this.SettingsButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
