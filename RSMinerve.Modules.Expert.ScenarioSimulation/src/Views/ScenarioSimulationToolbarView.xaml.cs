/*
 * A single shared ribbon tab that holds the scenario simulation toolbar. Its DataContext is the
 * imported view model. Selecting the tab makes it visible and navigates the workspace to the
 * simulation view. Its close button hides and deselects it. Its help button publishes a HelpEvent
 * carrying the scenario simulation chapter through the event aggregator.
 */
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.ScenarioSimulation.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Views
{
    [Export("ScenarioSimulationToolbarView")]
    [ViewSortHint("06")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ScenarioSimulationToolbarView : RibbonTab
    {
        static readonly Uri ViewUri = new Uri("/ScenarioSimulationView", UriKind.Relative);

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        public ScenarioSimulationToolbarView()
        {
            InitializeComponent();
            // The lambda reads EventAggregator when clicked, not now, so it works even though the
            // import is set only after this constructor finishes.
            HelpButton.Command = new DelegateCommand(() => EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.ScenarioSim));
        }

        [Import]
        public ScenarioSimulationViewModel ViewModel
        {
            // Returns null if the DataContext holds anything other than this view model.
            get { return DataContext as ScenarioSimulationViewModel; }
            set { DataContext = value; }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // Selection restores visibility, so a tab collapsed by the close button reappears when
            // it is selected again.
            this.Visibility = Visibility.Visible;
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing IsSelected together with collapsing ensures the hidden tab does not stay
            // active.
            this.Visibility = Visibility.Collapsed;
            this.IsSelected = false;
        }
    }
}
