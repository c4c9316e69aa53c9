/*
 * User control for the selection workspace, exported under the contract name that navigation
 * targets and shared as a single instance, so every navigation reuses the same view and its
 * MEF-imported SelectionViewModel.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using RSMinerve.DB;
using RSMinerve.Modules.Selection.ViewModels;

namespace RSMinerve.Modules.Selection.Views
{
    [Export("SelectionView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class SelectionView : UserControl
    {

        public SelectionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MEF import ;
        /// initializes the viewmodel of the view
        /// </summary>
        [Import]
        public SelectionViewModel ViewModel
        {
            // Returns null when DataContext is not a SelectionViewModel.
            get { return this.DataContext as SelectionViewModel; }
            set { this.DataContext = value; }
        }

    }
}
