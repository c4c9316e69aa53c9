/*
 * Provides the settings ribbon tab, bound to the shared settings view model and visible only while
 * selected. Selecting the tab navigates the workspace region to the settings view and makes the
 * tab visible, while unselecting it or the view model's SettingsClosed event collapses it. After
 * MEF imports are satisfied, each workspace navigation selects the tab when the reported URI is
 * the settings view and deselects it otherwise.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Settings.ViewModels;

namespace RSMinerve.Modules.Settings.Views
{
    /// <summary>
    /// Represents the settings ribbon tab.
    /// </summary>
    [Export("SettingsToolbarView")]
    [ViewSortHint("05")]
    public partial class SettingsToolbarView : RibbonTab, IPartImportsSatisfiedNotification
    {
        private static readonly Uri ViewUri = new Uri("SettingsView", UriKind.Relative);
        public SettingsToolbarView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public SettingsViewModel ViewModel
        {
            get { return DataContext as SettingsViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// The view model must already be imported when this runs, since the close handler is
        /// attached to it.
        /// </summary>
        public void OnImportsSatisfied()
        {
            IRegion region = RegionManager.Regions["WorkspaceRegion"];

            if (region != null && region.NavigationService != null)
                region.NavigationService.Navigated += WorkspaceRegionNavigated;

            // CloseSettingsCommand hides the tab, as OnUnselected does.
            ViewModel.SettingsClosed += (sender, e) => Visibility = Visibility.Collapsed;
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            IsSelected = uri == ViewUri;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            Visibility = Visibility.Visible;
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            this.Visibility = Visibility.Collapsed;
        }

    }
}
