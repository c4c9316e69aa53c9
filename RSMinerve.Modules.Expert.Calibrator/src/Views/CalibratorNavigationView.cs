/*
 * Offers the same calibrator entry as the ribbon menu item, here as an item of the ribbon
 * application menu. Clicking it switches both the workspace and toolbar regions to the calibrator.
 * Once imports are satisfied, it listens to workspace navigation and stays checked only while the
 * calibrator view is the navigated target.
 */
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Expert.Calibrator.ViewModels;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.Calibrator.Views
{
    [Export]
    [ViewSortHint("05")]
    public partial class CalibratorNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ToolbarViewUri = new Uri("/CalibratorToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/CalibratorView", UriKind.Relative);

        public CalibratorNavigationView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        public void OnImportsSatisfied()
        {
            // If this lookup yields null, or the region has no navigation service, the item is
            // left without a handler and its check state stays unchanged.
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            if (workspaceRegion != null && workspaceRegion.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if(e == null)
            {
                throw new ArgumentNullException("e");
            }
            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // For example, navigating to /CalibratorView sets the check, and navigating to any
            // other path clears it.
            IsChecked = uri == ViewUri;
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The workspace gets the main view and the toolbar gets the matching tab, so the two
            // open as a pair.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
