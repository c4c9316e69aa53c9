/*
 * Ribbon tab for the forecast simulation, exported under its name as one shared instance and bound
 * to the imported ForecastSimulationViewModel. Selecting the tab shows it and brings the
 * simulation view into WorkspaceRegion, while the close button only collapses it.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Views
{
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Infrastructure;
    using RSMinerve.Modules.Expert.ForecastSimulation.ViewModels;
    using System;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Input;


    [Export("ForecastSimulationToolbarView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ViewSortHint("09")]
    public partial class ForecastSimulationToolbarView : RibbonTab
    {
        #region Fields

        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        #endregion

        public ForecastSimulationToolbarView()
        {
            this.InitializeComponent();
        }
        #region Properties

        [Import]
        public IRegionManager RegionManager;
        [Import]
        public ForecastSimulationViewModel ViewModel
        {
            get { return DataContext as ForecastSimulationViewModel; }
            set { DataContext = value; }
        }

        #endregion

        /// <summary>
        /// Visibility is reset here because the close button collapses the tab, so selecting it
        /// again has to show it before the workspace navigation.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            this.Visibility = Visibility.Visible;
            this.RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// Runs on preview mouse down, ahead of the button's own click handling; it only hides the
        /// tab and requests no region navigation.
        /// </summary>
        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

    }
}
