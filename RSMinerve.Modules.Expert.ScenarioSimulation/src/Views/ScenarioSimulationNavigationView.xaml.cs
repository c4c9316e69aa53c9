/*
 * An application-menu entry for scenario simulation, with the same navigation and checked-state
 * logic as the ribbon menu item. A click navigates the workspace region to the simulation view and
 * the toolbar region to its tab. Once MEF has filled RegionManager, the entry listens to the
 * workspace region's Navigated event. It stays checked only while the workspace shows the
 * simulation view. Its sort hint "06" orders it among the other entries in its region.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Practices.Prism.Regions;
using System.Windows.Controls.Ribbon;
using System.Windows.Navigation;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Views
{   
    [Export]
    [ViewSortHint("06")]
    public partial class ScenarioSimulationNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        static readonly Uri ToolbarViewUri = new Uri("/ScenarioSimulationToolbarView", UriKind.Relative);
        static readonly Uri ViewUri = new Uri("/ScenarioSimulationView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager { get; set; }

        public ScenarioSimulationNavigationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// RegionManager is injected after construction, so the workspace lookup can only happen
        /// once imports are satisfied.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            // Without a region or navigation service, nothing subscribes and the checked state
            // stays at its initial value.
            if (workspaceRegion != null && workspaceRegion.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // For example, after navigating to "/ScenarioSimulationView" IsChecked becomes true,
            // and after any other view it becomes false.
            IsChecked = uri == ViewUri;
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
