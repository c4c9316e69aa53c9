using System;
using System.ComponentModel.Composition;             //Essential for MEF
using Microsoft.Practices.Prism.Regions;             //Essential for PRISM regions
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Views
{
    /// <summary>
    /// Interaction logic for ForecastSimulationMenuView.xaml
    /// </summary>
    //"Implementing IPartImportsSatisfiedNotification" changes the timing of firing of the RegionManager
    [Export, ViewSortHint("09")]
    public partial class ForecastSimulationMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        //Registering the RegionManaging here is required to discover the currently active region
        //This allows to update the Navigation Frame button down regions or views
        [Import]
        public IRegionManager RegionManager { get; set; }

        private static readonly Uri ToolbarViewUri = new Uri("/ForecastSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        public ForecastSimulationMenuView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs after MEF has set RegionManager, so the region lookup cannot happen in the
        /// constructor.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // The Regions indexer throws if the workspace region is not yet registered when the
            // imports are filled.
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            if (workspaceRegion != null && workspaceRegion.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // Every workspace navigation, including those started by other plugins, refreshes the
            // checked state.
            UpdateNavigationButtonState(e.Uri);
        }

        /// <summary>
        /// Changes the navigation button state based on the currently active region
        /// </summary>
        /// <param name="uri"></param>
        private void UpdateNavigationButtonState(Uri uri)
        {
            // Compares the whole relative URI, so a navigation that adds a query string to the
            // same view leaves the item unchecked.
            this.IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The workspace and toolbar regions are navigated separately; if one navigation fails,
            // the other is not undone.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
