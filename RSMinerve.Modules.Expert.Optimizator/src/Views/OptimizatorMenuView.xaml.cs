/*
 * Ribbon menu item that opens the optimizator. A click sends the workspace region to the
 * optimizator view and the toolbar region to the optimizator tab, and the item stays checked while
 * the workspace shows that view. MEF supplies the region manager. Only once imports are satisfied
 * does the item subscribe to workspace navigation, which keeps its check state right even when
 * navigation is started from elsewhere.
 */
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Expert.Optimizator.ViewModels;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using RSMinerve.Infrastructure;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.Optimizator.Views
{
    [ViewSortHint("05")]
    [Export]
    public partial class OptimizatorMenuView : RibbonMenuItem, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ViewUri = new Uri("/OptimizatorView", UriKind.Relative);
        private static readonly Uri ToolbarViewUri = new Uri("/OptimizatorToolbarView", UriKind.Relative);
        
        public OptimizatorMenuView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Subscribes here rather than in the constructor, because RegionManager is still unset
        /// while InitializeComponent runs.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion navigationContentRegion = RegionManager.Regions["WorkspaceRegion"];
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
            IsChecked = (uri == ViewUri);
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
