/*
 * Shared GIS workspace view that hosts the view model's DotGis WinForms control and sizes the
 * grid's right column and bottom row from the view model's panel state. When MEF injects the view
 * model, the control is wrapped in a WindowsFormsHost, both visibility events are subscribed, and
 * the current layout is applied at once. Hidden panels are shrunk to one pixel rather than
 * removed. The size they had is stored in the view model, so reopening restores it. After imports,
 * the solver and report views are registered with their GIS regions.
 */
using RSMinerve.Modules.GIS.ViewModels;
using RSMinerve.Infrastructure;
using Microsoft.Practices.Prism.Regions;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using RSMinerve.Modules.Solver.Views;
using RSMinerve.Modules.EditingTool.Views;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for GisView.xaml
    /// </summary>
    [Export("GISView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class GISView : UserControl, IPartImportsSatisfiedNotification
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public GISViewModel ViewModel {
            get { return this.DataContext as GISViewModel; }
            set
            {
                if(value != null)
                {
                    DotSpatialC.DotGis gis = value.DotGIS;
                    WindowsFormsHost host = new WindowsFormsHost();
                    host.Child = gis;
                    MainGrid.Children.Add(host);                   
                    
                }

                this.DataContext = value;              
                ViewModel.RightVisibilityChanged += RightVisibilityChanged;
                ViewModel.BottomVisibilityChanged += BottomVisibilityChanged;
                RightColumnVisibility();
                BottomRowVisibility();
            }
        }

        private void RightVisibilityChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RightColumnVisibility();
        }
        private void BottomVisibilityChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BottomRowVisibility();
        }

        private void RightColumnVisibility()
        {
            if(ViewModel != null)
            {
                if(ViewModel.RightColumnIsExpanded)
                {
                    // Restores the width saved at the last collapse.
                    MainGrid.ColumnDefinitions[1].Width = new GridLength(ViewModel.RightColumnWidth);
                }
                else
                {
                    // A width of 1 marks the collapsed state, so only a wider width is saved. For
                    // example, 250 is stored and the column set to 1, and a second collapse leaves
                    // 250 untouched.
                    if(MainGrid.ColumnDefinitions[1].Width.Value != 1)
                    {
                        ViewModel.RightColumnWidth = MainGrid.ColumnDefinitions[1].Width.Value;
                        MainGrid.ColumnDefinitions[1].Width = new GridLength(1);
                    }
                   
                }
            }
        }

        private void BottomRowVisibility()
        {
            if (ViewModel != null)
            {
                // The bottom row is open when either the links panel or the model creation panel
                // is shown.
                if (ViewModel.ModelLinksVisibility == true || ViewModel.ModelCreationVisibility == true)
                {
                    // Keeps any resize the user made: a row dragged to 180 stores 180, which the
                    // next line reapplies. A one-pixel row keeps the previously saved height.
                    if (MainGrid.RowDefinitions[1].Height.Value != 1)
                    {
                        ViewModel.BottomRowHeight = MainGrid.RowDefinitions[1].Height.Value;
                    }
                    MainGrid.RowDefinitions[1].Height = new GridLength(ViewModel.BottomRowHeight);
                }
                else
                {
                    // Same capture before collapsing, so reopening returns to the last open
                    // height.
                    if (MainGrid.RowDefinitions[1].Height.Value != 1)
                    {
                        ViewModel.BottomRowHeight = MainGrid.RowDefinitions[1].Height.Value;
                    }
                    MainGrid.RowDefinitions[1].Height = new GridLength(1);
                }
            }
        }



        public GISView()
        {
            InitializeComponent();
        }

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            RegionManager.RegisterViewWithRegion(RegionNames.GISSolverRegion, typeof(SolverView));
            RegionManager.RegisterViewWithRegion(RegionNames.GISReportRegion, typeof(RSMinerve.Modules.Solver.Views.ReportView));
        }
    }
}
