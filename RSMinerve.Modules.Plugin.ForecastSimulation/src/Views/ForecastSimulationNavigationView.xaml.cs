using System;
using System.ComponentModel.Composition;             //Essential for MEF
using Microsoft.Practices.Prism.Regions;             //Essential for PRISM regions
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Views
{
    /// <summary>
    /// Interaction logic for ForecastSimulationNavigationView.xaml
    /// </summary>
    //"Implementing IPartImportsSatisfiedNotification" changes the timing of firing of the RegionManager
    [Export, ViewSortHint("09")]
    public partial class ForecastSimulationNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        //Registering the RegionManaging here is required to discover the currently active region
        //This allows to update the Navigation Frame button down regions or views
        [Import]
        public IRegionManager RegionManager { get; set; }

        private static readonly Uri ToolbarViewUri = new Uri("/ForecastSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        public ForecastSimulationNavigationView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Assignation of the WorkspaceRegionNavigation function with the navigation event in the regions
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Runs after MEF imports are set; the Regions indexer throws if "WorkspaceRegion" does
            // not exist yet.
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            if (workspaceRegion != null && workspaceRegion.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        /// <summary>
        /// Handles every navigation in the workspace region so this item stays in step with the
        /// menu item, which subscribes the same way.
        /// </summary>
        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            UpdateNavigationButtonState(e.Uri);
        }

        /// <summary>
        /// Changes the navigation button state based on the currently active region
        /// </summary>
        /// <param name="uri"></param>
        private void UpdateNavigationButtonState(Uri uri)
        {
            // Checked only when the workspace shows this plugin's view, compared by exact relative
            // URI.
            this.IsChecked = uri == ViewUri;
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Same two navigations as the ribbon menu item, so both entry points open the same
            // shared workspace and toolbar.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
