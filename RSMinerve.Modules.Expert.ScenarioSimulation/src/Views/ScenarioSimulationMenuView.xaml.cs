/*
 * A ribbon menu item that opens the scenario simulation workspace and keeps its checked state in
 * step with workspace navigation. A click asks the region manager to show the simulation view in
 * the workspace region and its toolbar tab in the toolbar region. After composition it subscribes
 * to the workspace region's Navigated event. As a result, every navigation there, from this item
 * or from anywhere else, sets or clears IsChecked.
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
    [ViewSortHint("02")]
    public partial class ScenarioSimulationMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// These relative paths match the contract names under which the toolbar tab and the
        /// workspace view are exported.
        /// </summary>
        static readonly Uri ToolbarViewUri = new Uri("/ScenarioSimulationToolbarView", UriKind.Relative);
        static readonly Uri ViewUri = new Uri("/ScenarioSimulationView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager { get; set; }
        public ScenarioSimulationMenuView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The subscription happens here rather than in the constructor because RegionManager is an
        /// import and is still null while the constructor runs.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            // If the region or its navigation service is missing, no handler is attached and
            // IsChecked is never updated.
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
            // Only a navigation to "/ScenarioSimulationView" checks the item; any other URI
            // unchecks it.
            IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Both regions navigate, so the workspace view and its ribbon tab appear together.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
