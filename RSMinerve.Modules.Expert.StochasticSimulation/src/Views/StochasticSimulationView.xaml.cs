/*
 * The main stochastic simulation page. MEF creates one shared instance under the export name used
 * as the navigation URI, and the imported view model becomes its DataContext.
 */
using RSMinerve.Modules.Expert.StochasticSimulation.ViewModels;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Views
{
    /// <summary>
    /// Interaction logic for StochasticSimulationView.xaml
    /// </summary>
    [Export("StochasticSimulationView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class StochasticSimulationView : UserControl
    {
        public StochasticSimulationView()
        {
            this.InitializeComponent();
        }

        [Import]
        public StochasticSimulationViewModel ViewModel
        {
            // The getter returns null if the DataContext holds some other type.
            get { return this.DataContext as StochasticSimulationViewModel; }
            set { this.DataContext = value; }
        }
    }
}
