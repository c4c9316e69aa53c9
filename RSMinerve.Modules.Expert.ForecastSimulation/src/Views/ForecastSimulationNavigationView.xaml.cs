/*
 * Application-menu counterpart of ForecastSimulationMenuView with the same behaviour. A click
 * requests the forecast simulation view in WorkspaceRegion and its toolbar tab in ToolbarRegion.
 * IsChecked tracks every WorkspaceRegion navigation through the handler attached in
 * OnImportsSatisfied.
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
    public partial class ForecastSimulationNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ToolbarViewUri = new Uri("/ForecastSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager;

        public ForecastSimulationNavigationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MEF calls this once imports are filled, so RegionManager is usable here but not in the
        /// constructor.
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
            this.IsChecked = uri == ViewUri;
        }

        /// <summary>
        /// Workspace navigation is requested first; its Navigated event then sets IsChecked through
        /// WorkspaceRegion_Navigated.
        /// </summary>
        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            this.RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
