/*
 * Ribbon tab for the optimizator, held as one shared instance. Selecting the tab shows it and
 * sends the workspace to the optimizator view. Its close button hides and deselects it, and its
 * help button publishes the optimizator help chapter. The imported view model becomes the tab's
 * DataContext.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RSMinerve.Modules.Expert.Optimizator.ViewModels;
using System;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.Optimizator.Views
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ViewSortHint("05")]
    [Export("OptimizatorToolbarView")]
    public partial class OptimizatorToolbarView : RibbonTab
    {
        private static readonly Uri ViewUri = new Uri("/OptimizatorView", UriKind.Relative);

        public OptimizatorToolbarView()
        {
            InitializeComponent();
            // The lambda reads EventAggregator when the button is pressed rather than now, because
            // MEF sets that import only after the constructor returns.
            HelpButton.Command = new DelegateCommand(() => EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.Optimizator));
        }
        
        /// <summary>
        /// Gets or sets the region manager.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        [Import]
        public OptimizatorViewModel ViewModel
        {
            get { return DataContext as OptimizatorViewModel; }
            set { DataContext = value; }
        }
        
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            Visibility = Visibility.Visible;
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// Clears IsSelected as well as hiding the tab, so a later selection raises OnSelected
        /// again and makes the tab visible.
        /// </summary>
        private void CloseButton_OnPreviewMouseDown(object Sender, MouseButtonEventArgs e)
        {
            Visibility = Visibility.Collapsed;
            IsSelected = false;
        }
    }
}
