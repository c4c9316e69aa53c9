/*
 * Ribbon menu item that sends the workspace region to the selection view and the toolbar region to
 * its toolbar when clicked. Its checked state follows the workspace region: after MEF supplies the
 * region manager, OnImportsSatisfied subscribes to the region's navigation events, and each
 * completed navigation compares the new URI with ViewUri to set IsChecked.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;

namespace RSMinerve.Modules.Selection.Views
{
    [Export]
    [ViewSortHint("04")]
    public partial class SelectionNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification {

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Relative URIs whose text is used as navigation targets and, for ViewUri, as the value
        /// compared against completed navigations.
        /// </summary>
        private static readonly Uri ToolbarViewUri = new Uri("/SelectionToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/SelectionView", UriKind.Relative);

        public SelectionNavigationView()
        {
            InitializeComponent();
        }

        public void OnImportsSatisfied()
        {
            // Runs only after MEF has set RegionManager, which is still null in the constructor.
            var region = RegionManager.Regions["WorkspaceRegion"];
            if (region != null && region.NavigationService != null)
            {
                region.NavigationService.Navigated += WorkspaceRegionNavigated;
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
            // Checked only when the workspace navigated to this exact URI; a navigation to any
            // other view unchecks the item.
            this.IsChecked = uri == ViewUri;
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The workspace is navigated first, then the toolbar region is given the matching
            // toolbar.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
