using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.ViewModels;

namespace RSMinerve.Modules.Database.Views
{
    /// <summary>
    /// Exported by type, which RegisterViewWithRegion resolves; navigating the toolbar region to
    /// ModuleUris.DatabaseToolbarViewUri finds this instance there by its type name.
    /// </summary>
    [Export]
    [ViewSortHint("02")]
    public partial class DatabaseToolbarView : RibbonTab, IPartImportsSatisfiedNotification
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Must match the "DatabaseView" export name, or navigation and the tab's selected state
        /// stop lining up.
        /// </summary>
        private static readonly Uri ViewUri = new Uri("DatabaseView", UriKind.Relative);

        public DatabaseToolbarView()
        {
            InitializeComponent();
        }

        [Import]
        public DatabaseViewModel ViewModel
        {
            get { return this.DataContext as DatabaseViewModel; }
            set { this.DataContext = value; }
        }

        public void OnImportsSatisfied()
        {
            IRegion region = this.RegionManager.Regions[RegionNames.WorkspaceRegion];
            if (region != null && region.NavigationService != null)
            {
                region.NavigationService.Navigated += this.WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // Keeps the tab in step with the workspace: navigating to any other view deselects it.
            this.IsSelected = e.Uri == ViewUri;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            RegionManager.RequestNavigate(RegionNames.WorkspaceRegion, ViewUri);
        }
    }
}
