using System;
using System.ComponentModel.Composition;      //Essential for MEF
using Microsoft.Practices.Prism.Regions;      //Essential for PRISM
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using RSMinerve.Modules.Plugin.ForecastSimulation.ViewModels;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Views
{
    /// <summary>
    /// Interaction logic for ForecastSimulationToolbarView.xaml
    /// </summary>
    //"ViewSortHint" control the order of apparition of each views in the ribbon.
    //Possible value are : These orders are made to the left to the right : 1 to 9 then a to z
    //Ex : "01" "02", "03" "04", "05", "06", "07", "08", "09", "a1"...
    [Export("ForecastSimulationToolbarView"), ViewSortHint("09"), PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ForecastSimulationToolbarView : RibbonTab
    {
        /// <summary>
        /// The Shared creation policy makes this tab a single instance, so the close state in
        /// Visibility persists between openings.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// The shared view model is set as DataContext, so the tab and the workspace view bind to
        /// the same instance.
        /// </summary>
        [Import]
        public ForecastSimulationViewModel ViewModel { get => this.DataContext as ForecastSimulationViewModel; set => this.DataContext = value; }

        private static readonly Uri ViewUri = new Uri("/ForecastSimulationView", UriKind.Relative);

        public ForecastSimulationToolbarView()
        {
            this.InitializeComponent();
        }

        //Function which trigger the simulation view when clicking on the module ribbon tab
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // Undoes the collapse done by the close button, so a hidden tab shows again when
            // reselected.
            this.Visibility = Visibility.Visible;

            //When the tabs are hide again and selected again this allows to restore the corresponding view to the front
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        /// <summary>
        /// Collapse the ribbon module when using the close function for tab closing
        /// </summary>
        private void CloseButton_OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only hides the tab; the view, its view model and the region entries stay alive.
            this.Visibility = Visibility.Collapsed;
            this.IsSelected = false;
        }
    }
}
