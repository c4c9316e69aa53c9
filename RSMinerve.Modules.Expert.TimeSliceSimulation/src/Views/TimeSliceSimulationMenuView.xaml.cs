/*
 * A menu item that opens the time-slice simulation workspace and its toolbar, and keeps its own
 * checked state in line with what the workspace region shows. MEF first injects RegionManager and
 * then calls OnImportsSatisfied, which subscribes to the workspace region's navigation events.
 * After that, every navigation in that region re-evaluates IsChecked from the target URI.
 */
namespace RSMinerve.Modules.Expert.TimeSliceSimulation.Views
{
    using System;
    using System.ComponentModel.Composition;
    using System.Windows;
    using Microsoft.Practices.Prism.Regions;

    [Export]
    [ViewSortHint("04")]
    public partial class TimeSliceSimulationMenuView : IPartImportsSatisfiedNotification
    {
        private static readonly Uri ViewUri = new Uri("/TimeSliceSimulationView", UriKind.Relative);
        private static readonly Uri ToolbarViewUri = new Uri("/TimeSliceSimulationToolbarView", UriKind.Relative);

        public TimeSliceSimulationMenuView()
        {
            InitializeComponent();
        }

        public void OnImportsSatisfied()
        {
            // When the region or its navigation service is null, nothing is subscribed, and the
            // checked state then never follows navigation.
            var region = RegionManager.Regions["WorkspaceRegion"];

            if (region != null && region.NavigationService != null)
            {
                region.NavigationService.Navigated += WorkspaceRegionNavigated;
            }
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            UpdateNavigationButtonState(e.Uri);
        }

        private void UpdateNavigationButtonState(Uri uri)
        {
            // Only navigation to the same URI as ViewUri checks the item; any other workspace
            // target unchecks it.
            this.IsChecked = uri == ViewUri;
        }

        private void RibbonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The workspace request, once completed, raises Navigated, which checks this item; the
            // second request loads the matching toolbar into its own region.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
            RegionManager.RequestNavigate("ToolbarRegion", ToolbarViewUri);
        }
    }
}
