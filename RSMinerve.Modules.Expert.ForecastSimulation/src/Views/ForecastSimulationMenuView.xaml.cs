/*
 * Ribbon menu item that opens the forecast simulation view in WorkspaceRegion and its toolbar tab
 * in ToolbarRegion. It stays checked while the workspace shows that view. MEF supplies
 * RegionManager, then OnImportsSatisfied subscribes to WorkspaceRegion navigation, so IsChecked
 * follows every navigation of that region, not just clicks on this item.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Views
{
    using Microsoft.Practices.Prism.Regions;
    using Infrastructure;
    using System;
    using System.Windows;
    using System.Windows.Controls.Ribbon;
    using System.ComponentModel.Composition;

    [Export]
    [ViewSortHint("09")]
    public partial class ForecastSimulationMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ToolbarViewUri = new Uri("/ForecastSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager;

        public ForecastSimulationMenuView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after MEF has set RegionManager, which is still null inside the constructor; no
        /// handler is attached when the region has no navigation service.
        /// </summary>
        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            IRegion workspace = this.RegionManager.Regions["WorkspaceRegion"];

            if (workspace != null && workspace.NavigationService != null)
            {
                workspace.NavigationService.Navigated += WorkspaceRegion_Navigated;
            }
        }

        public void WorkspaceRegion_Navigated(object sender, RegionNavigationEventArgs e)
        {
            this.UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // Any other navigation target unchecks the item.
            this.IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            this.RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
