/*
 * The toolbar for the time-slice simulation, exported as a shared part, so one instance is reused
 * on every navigation. Selecting it makes it visible and navigates the workspace to the simulation
 * view. Its close button collapses and deselects it, and its help button publishes the time-slice
 * help chapter through the event aggregator. The imported view model serves as its DataContext.
 */
namespace RSMinerve.Modules.Expert.TimeSliceSimulation.Views
{
    using System;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Input;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Infrastructure;
    using RSMinerve.Modules.Expert.TimeSliceSimulation.ViewModels;

    /// <summary>
    /// Interaction logic for TimeSliceSimulationToolbarView.xaml
    /// </summary>
    [Export("TimeSliceSimulationToolbarView")]
    [ViewSortHint("07")]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class TimeSliceSimulationToolbarView
    {
        private static readonly Uri ViewUri = new Uri("/TimeSliceSimulationView", UriKind.Relative);

        public TimeSliceSimulationToolbarView()
        {
            this.InitializeComponent();
            // The lambda reads EventAggregator only when clicked, so it works even though MEF sets
            // that import after the constructor returns.
            this.HelpButton.Command = new DelegateCommand(() => this.EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.TimeSlice));
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }
        
        [Import]
        public TimeSliceSimulationViewModel ViewModel
        {
            // The as cast yields null when the DataContext holds any other object.
            get { return DataContext as TimeSliceSimulationViewModel; }
            set { DataContext = value; }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // Reverses the collapse done by the close button, so selecting the toolbar again shows
            // it.
            this.Visibility = Visibility.Visible;
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Visibility is collapsed first; clearing IsSelected alone would leave the toolbar on
            // screen.
            this.Visibility = Visibility.Collapsed;
            this.IsSelected = false;
        }
    }
}
