/*
 * The application-menu version of the stochastic simulation entry, with the same behaviour as the
 * ribbon menu item. It subscribes to workspace navigation once its imports are set. It stays
 * checked only while the workspace shows the stochastic simulation view. A click navigates both
 * the workspace and the toolbar region.
 */
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Expert.StochasticSimulation.ViewModels;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Views
{
    /// <summary>
    /// Interaction logic for StochasticSimulationNavigationView.xaml
    /// </summary>
    [Export]
    [ViewSortHint("08")]
    public partial class StochasticSimulationNavigationView :  RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// The relative URIs match the export names of the toolbar tab and the main view, which is
        /// how Prism region navigation finds them.
        /// </summary>
        private static readonly Uri ToolbarViewUri = new Uri("/StochasticSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/StochasticSimulationView", UriKind.Relative);

        public StochasticSimulationNavigationView()
        {
            this.InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Subscribes here and not in the constructor, because RegionManager is only set after
        /// construction.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion workspaceRegion = this.RegionManager.Regions["WorkspaceRegion"];
            if (workspaceRegion != null && workspaceRegion.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += this.WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            this.UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // The URI comparison is exact, so the check only matches this exact relative path.
            this.IsChecked = (uri == ViewUri);
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The workspace is navigated first and the toolbar second, which brings up the page
            // and its tab in one click.
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            this.RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
