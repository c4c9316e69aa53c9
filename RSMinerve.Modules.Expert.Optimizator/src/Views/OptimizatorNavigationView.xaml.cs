/*
 * Application-menu item that opens the optimizator. Choosing it sends the workspace region to the
 * optimizator view and the toolbar region to the optimizator tab. It watches every navigation of
 * the workspace region and marks itself checked only when the target is the optimizator view, so
 * it unchecks when another view takes the workspace.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using RSMinerve.Infrastructure;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.Optimizator.Views
{
    [ViewSortHint("05")]
    [Export]
    public partial class OptimizatorNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ViewUri = new Uri("/OptimizatorView", UriKind.Relative);
        private static readonly Uri ToolbarViewUri = new Uri("/OptimizatorToolbarView", UriKind.Relative);

        public OptimizatorNavigationView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Gets or sets the region manager.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void OnImportsSatisfied()
        {
            IRegion navigationContentRegion = RegionManager.Regions["WorkspaceRegion"];
            // With no workspace region or navigation service, no handler is attached and the check
            // state never updates.
            if (navigationContentRegion != null && navigationContentRegion.NavigationService != null)
                navigationContentRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null) throw new ArgumentNullException("e");
            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // Uses Uri equality on the relative URI, so only an exact match with ViewUri checks
            // the item.
            IsChecked = (uri == ViewUri);
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
