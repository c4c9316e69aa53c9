/*
 * Provides a ribbon menu item that opens the calibrator. Clicking it navigates the workspace
 * region to the calibrator view and the toolbar region to the calibrator tab. After MEF has set
 * the region manager, the item subscribes to workspace navigation so that its check mark follows
 * whichever view is shown.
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
    [ViewSortHint("01")]
    public partial class CalibratorMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// The path matches the export name of the calibrator toolbar tab, which lets navigation
        /// find that tab.
        /// </summary>
        private static readonly Uri ToolbarViewUri = new Uri("/CalibratorToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/CalibratorView", UriKind.Relative);

        public CalibratorMenuView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        public void OnImportsSatisfied()
        {
            // If the region or its navigation service is null, no handler is attached and
            // IsChecked is never updated afterwards.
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
            // For example, navigating to /CalibratorView checks the item, and navigating to any
            // other view clears it again.
            IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Both regions are requested so that the workspace view and its ribbon tab appear
            // together.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
