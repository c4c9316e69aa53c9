/*
 * Ribbon tab serving as the toolbar of the selection workspace, with the imported
 * SelectionViewModel as its data context. Selecting the tab makes it visible and navigates the
 * workspace region to the selection view. Once imports are satisfied, it listens to workspace
 * navigations and selects or deselects itself depending on whether the navigated URI matches
 * ViewUri. The close button collapses the tab and deselects it.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Selection.ViewModels;
using RSMinerve.Infrastructure;

namespace RSMinerve.Modules.Selection.Views
{
    [Export("SelectionToolbarView")]
    [ViewSortHint("04")]
    public partial class SelectionToolbarView : RibbonTab, IPartImportsSatisfiedNotification
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Compared with the URI of each completed workspace navigation and used as the target when
        /// the tab is selected.
        /// </summary>
        private static readonly Uri ViewUri = new Uri("SelectionView", UriKind.Relative);

        public SelectionToolbarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter stores the imported view model as DataContext; the getter returns null if
        /// DataContext holds anything else.
        /// </summary>
        [Import]
        public SelectionViewModel ViewModel
        {
            get { return this.DataContext as SelectionViewModel; }
            set { this.DataContext = value; }
        }

        public void OnImportsSatisfied()
        {
            // Subscribing here, not in the constructor, because RegionManager is only set once MEF
            // has satisfied the imports.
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
            // Deselects the tab whenever the workspace shows a different view.
            this.IsSelected = uri == ViewUri;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            // Makes the tab visible again in case the close button collapsed it earlier.
            this.Visibility = Visibility.Visible;

            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// close button press hides the toolbar
        /// </summary>
        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            // Also clears the selection so the hidden tab no longer counts as the active one.
            this.IsSelected = false;
        }
    }
}
