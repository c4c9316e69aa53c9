/*
 * A ribbon menu item that opens the help and stays checked while the workspace shows the help
 * view. Once MEF sets RegionManager, the item listens to workspace navigations; a click navigates
 * both the workspace and toolbar regions.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Help.Views
{
    [Export]
    [ViewSortHint("09")]
    public partial class HelpMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ToolbarViewUri = new Uri("/HelpToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/HelpView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager { get; set; }

        public HelpMenuView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after imports are set, so RegionManager is available here but not in the
        /// constructor. If the workspace region has no navigation service, the checked state is
        /// never updated.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion workspaceRegion = RegionManager.Regions["WorkspaceRegion"];
            if (workspaceRegion?.NavigationService != null)
            {
                workspaceRegion.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            UpdateNavigationButtonState(e.Uri);
        }
        private void UpdateNavigationButtonState(Uri uri)
        {
            // Navigation to any other workspace view unchecks the item.
            IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }

    }
}
