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
    public partial class RoutingSystemToolbarView : RibbonTab, IPartImportsSatisfiedNotification {

        private static readonly Uri ViewUri = new Uri("RoutingSystemView", UriKind.Relative);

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
    }
}
