/*
 * The shared workspace view for scenario simulation, bound to the imported view model. When the
 * comparator results grid loads, the grid's columns are rebuilt from the first comparator in the
 * model's overview. That comparator also becomes the view model's current one. Changing the
 * selection in that grid scrolls the selected row into view.
 */
using System.ComponentModel.Composition;
using RSMinerve.Modules.Expert.ScenarioSimulation.ViewModels;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Data;
using System.Windows;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Views
{
    /// <summary>
    /// Interaction logic for ScenarioSimulationView.xaml
    /// </summary>
    [Export("ScenarioSimulationView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ScenarioSimulationView : UserControl
    {
        public ScenarioSimulationView()
        {
            InitializeComponent();
        }
        
        [Import]
        public ScenarioSimulationViewModel ViewModel
        {
            get { return DataContext as ScenarioSimulationViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Runs on every Loaded event. Because the columns are cleared first, reloading the view
        /// does not duplicate them. When ComparatorOverview is empty, the grid keeps whatever
        /// columns it already had.
        /// </summary>
        private void DgComparatorResults_Loaded(object sender, RoutedEventArgs e)
        {
            DataGrid dg = (DataGrid)sender;
            // The cast requires the grid to inherit this view model as its DataContext; any other
            // type throws InvalidCastException.
            ScenarioSimulationViewModel me = (ScenarioSimulationViewModel)dg.DataContext;

            if(me.Model.ComparatorOverview.Count > 0)
            {
                dg.Columns.Clear();
                DataGridTextColumn colName = new DataGridTextColumn { Header = "Scenario", Width = 200, Binding = new Binding("Name") { StringFormat = "dd.MM.yyyy HH:mm:ss" } };
                dg.Columns.Add(colName);
                DataGridTextColumn colDateStart = new DataGridTextColumn { Header = "Start", Binding = new Binding("DateStart") { StringFormat = "dd.MM.yyyy HH:mm:ss" } };
                dg.Columns.Add(colDateStart);
                DataGridTextColumn colDateEnd = new DataGridTextColumn { Header = "End", Binding = new Binding("DateEnd") { StringFormat = "dd.MM.yyyy HH:mm:ss" } };
                dg.Columns.Add(colDateEnd);
                // Making the first comparator current is a side effect of loading the grid, not
                // only of building columns.
                me.CurrentComparatorProxy = me.Model.ComparatorOverview.First();
                // One column per indicator of the current comparator. For example, three
                // indicators give columns bound to IndicatorResults[0], [1] and [2], headed by
                // their short names.
                for(int i=0; i<=me.CurrentComparatorProxy.Comparator.Indicators.Count - 1;i++)
                {
                    DataGridTextColumn col= new DataGridTextColumn { Header = me.CurrentComparatorProxy.Comparator.Indicators[i].ShortName };
                    // The format shows at most five decimals and drops trailing zeros: 1.234567
                    // displays as 1.23457 and 2.0 as 2.
                    Binding b = new Binding($"IndicatorResults[{i}]") { Mode = BindingMode.OneWay, StringFormat = "{0:0.#####}" };
                    col.Binding = b;
                    dg.Columns.Add(col);
                }
            }           
        }

        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            //...Check its not null
            if (DgComparatorResults.SelectedItem != null)
            {
                //...Scroll the item into view
                DgComparatorResults.ScrollIntoView(DgComparatorResults.SelectedItem);
            }
        }
    }    
}
