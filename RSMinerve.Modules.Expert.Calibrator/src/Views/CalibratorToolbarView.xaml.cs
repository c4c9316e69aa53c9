/*
 * Defines the calibrator ribbon tab that is shown in the toolbar region as one shared MEF part.
 * Selecting the tab makes it visible and navigates the workspace back to the calibrator view. The
 * close button hides and deselects it. Its help button publishes the calibrator help chapter
 * through the event aggregator, and its data context is the imported calibrator view model.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using RSMinerve.Modules.Expert.Calibrator.ViewModels;
using System;

namespace RSMinerve.Modules.Expert.Calibrator.Views
{
    /// <summary>
    /// Interaction logic for CalibratorToolbarView.xaml
    /// </summary>
    [Export("CalibratorToolbarView")]
    [ViewSortHint("05")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class CalibratorToolbarView : RibbonTab
    {
        private static readonly Uri ViewUri = new Uri("/CalibratorView", UriKind.Relative);

        public CalibratorToolbarView()
        {
            InitializeComponent();
            // The lambda reads EventAggregator only when the button is used, so it works even
            // though MEF sets that import after the constructor has run.
            HelpButton.Command = new DelegateCommand(() => EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.Calibrator));
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        [Import]
        public CalibratorViewModel ViewModel
        {
            // Returns null whenever the data context is not a CalibratorViewModel.
            get { return DataContext as CalibratorViewModel; }
            set { DataContext = value; }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // Undoes the collapse done by the close button, so a hidden tab shows again once it is
            // selected.
            Visibility = Visibility.Visible;
            // Only the workspace is navigated here, because the tab itself is already the selected
            // toolbar content.
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Deselecting as well as collapsing means that a later selection runs OnSelected again
            // and restores the tab.
            Visibility = Visibility.Collapsed;
            IsSelected = false;
        }
    }
}
