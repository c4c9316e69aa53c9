/*
 * The application-menu counterpart of HelpMenuView. It uses the same navigation targets and the
 * same rule: the item is checked only while the workspace's last navigation went to /HelpView.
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
    public partial class HelpNavigationView : RibbonApplicationMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ToolbarViewUri = new Uri("/HelpToolbarView", UriKind.Relative);
        private static readonly Uri ViewUri = new Uri("/HelpView", UriKind.Relative);

        public HelpNavigationView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// The handler is hooked here because imports are set only after construction; the null
        /// checks leave the item unhooked rather than failing.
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
            // Compares the navigated address with /HelpView, so navigation to any other view
            // clears the check.
            IsChecked = uri == ViewUri;
        }

        private void RibbonApplicationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Navigates the workspace first, then the toolbar tab, matching what the module does
            // when a HelpEvent arrives.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
