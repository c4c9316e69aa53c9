/*
 * A ribbon menu item that opens the stochastic simulation workspace and shows whether that
 * workspace is active. After MEF sets the region manager, OnImportsSatisfied subscribes to
 * navigation in the workspace region. The item is checked only while that region shows the
 * stochastic simulation view.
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
    /// Interaction logic for StochasticSimulationMenuView.xaml
    /// </summary>
    [Export]
    [ViewSortHint("03")]
    public partial class StochasticSimulationMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// This relative URI is the toolbar tab's MEF export name, which Prism uses to find the
        /// target view.
        /// </summary>
        private static readonly Uri ToolbarViewUri = new Uri("/StochasticSimulationToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/StochasticSimulationView", UriKind.Relative);

        public StochasticSimulationMenuView()
        {
            this.InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Runs after RegionManager is set. The constructor cannot subscribe because the import is
        /// not yet available then.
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
            // Any other workspace view unchecks the item, so only the active page looks selected.
            this.IsChecked = (uri == ViewUri);
        }

        /// <summary>
        /// Navigates both regions, so the workspace and its matching toolbar tab appear together.
        /// </summary>
        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            this.RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
