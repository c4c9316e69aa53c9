/*
 * A single shared ribbon tab that holds the commands of the stochastic simulation page. Selecting
 * the tab makes it visible and switches the workspace to the simulation view. The close button
 * hides the tab again. The imported view model becomes the DataContext for its bindings, and the
 * help button sends the stochastic help chapter through the event aggregator.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.StochasticSimulation.ViewModels;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Views
{
    /// <summary>
    /// Interaction logic for StochasticSimulationToolbarView.xaml
    /// </summary>
    [Export("StochasticSimulationToolbarView")]
    [ViewSortHint("08")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class StochasticSimulationToolbarView : RibbonTab
    {
        private static readonly Uri ViewUri = new Uri("/StochasticSimulationView", UriKind.Relative);

        public StochasticSimulationToolbarView()
        {
            this.InitializeComponent();
            // EventAggregator is read inside the lambda when the button is clicked. It is still
            // unset during construction and is only filled in later by the MEF import.
            this.HelpButton.Command = new DelegateCommand(() => this.EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.Stochastic));
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        [Import]
        public StochasticSimulationViewModel ViewModel
        {
            // Stores the view model as the DataContext, so the XAML bindings use it directly.
            get { return this.DataContext as StochasticSimulationViewModel; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// Selecting the tab again later also restores visibility and the workspace page, even
        /// after the tab was closed.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            this.Visibility = Visibility.Visible;
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// Handled on preview mouse down, before the ribbon processes the click. The tab is hidden
        /// and deselected, but it is kept as the shared instance.
        /// </summary>
        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            this.IsSelected = false;
        }
    }
}
