/*
 * Provides the ribbon group whose toggle button opens the settings tab and reflects whether the
 * settings workspace is shown. Checking the button asks the region manager to navigate the toolbar
 * region to the settings toolbar view. Once MEF has supplied the region manager, each navigation
 * of the workspace region sets the button's checked state by comparing the reported URI with the
 * settings view URI. Only Checked is handled, so unchecking the button navigates nowhere.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.Regions;

namespace RSMinerve.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for SettingsRibbonGroupView view.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared), ViewSortHint("07")]
    public partial class SettingsRibbonGroupView : RibbonGroup, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// The ToolbarRegion target.
        /// </summary>
        private static readonly Uri ViewUri = new Uri("/SettingsToolbarView", UriKind.Relative);
        /// <summary>
        /// The URI that the workspace reports while SettingsView is shown; it keeps the button checked.
        /// </summary>
        private static readonly Uri WorkspaceViewUri = new Uri("SettingsView", UriKind.Relative);

        public SettingsRibbonGroupView()
        {
            InitializeComponent();
            SettingsButton.Checked += OnSettingsButtonChecked;
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        public void OnImportsSatisfied()
        {
            IRegion region = RegionManager.Regions["WorkspaceRegion"];

            if (region != null && region.NavigationService != null)
                region.NavigationService.Navigated += WorkspaceRegionNavigated;
        }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // Relative Uri equality compares the strings, so only a navigation reported as exactly
            // "SettingsView" keeps the button checked; setting IsChecked to true here also raises
            // Checked.
            SettingsButton.IsChecked = uri == WorkspaceViewUri;
        }

        private void OnSettingsButtonChecked(object sender, RoutedEventArgs e)
        {
            if (SettingsButton.IsChecked == true)
                RegionManager.RequestNavigate("ToolbarRegion", ViewUri);
        }
    }
}
