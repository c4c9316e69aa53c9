/*
 * Hosts the forecast simulation workspace, with its DataContext set from the imported view model.
 * When the comparator results grid loads, its columns are rebuilt from the view model: start and
 * end dates, one column per indicator, and the evaluation. If no comparator is current yet, the
 * first one is picked. A selection change scrolls the selected row into view.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Views
{
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Controls;
    using RSMinerve.Infrastructure;
    using ViewModels;

    /// <summary>
    /// Interaction logic for ForecastSimulationView.xaml
    /// </summary>
    [Export("ForecastSimulationView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ForecastSimulationView : UserControl
    {
        [Import]
        public ForecastSimulationViewModel ViewModel
        {
            get { return DataContext as ForecastSimulationViewModel; }
            set { DataContext = value; }
        }

        public ForecastSimulationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Attach the selection indicators to the list headers
        /// </summary>
        private void DgComparatorResults_Loaded(object sender, RoutedEventArgs e)
        {
            // Both casts throw if the sender or its DataContext has another type. Columns are
            // cleared first because Loaded can fire again when the grid is reloaded into the
            // visual tree, and the columns would otherwise be added twice.
            var dataGrid = (DataGrid)sender;
            var dataContext = (ForecastSimulationViewModel)dataGrid.DataContext;

            // start fresh
            dataGrid.Columns.Clear();

            var startCol = new DataGridTextColumn()
            {
                Header = "Start",
                Binding = new System.Windows.Data.Binding("DateStart") { StringFormat = "dd.MM.yyyy HH:mm:ss" }
            };
            dataGrid.Columns.Add(startCol);

            var endCol = new DataGridTextColumn()
            {
                Header = "End",
                Binding = new System.Windows.Data.Binding("DateEnd") { StringFormat = "dd.MM.yyyy HH:mm:ss" }
            };
            dataGrid.Columns.Add(endCol);
            
            // Column i binds IndicatorResults[i], so each row's results must follow the order of
            // IndicatorViewModels; with three indicators the grid gets Start, End, three indicator
            // columns and Threshold.
            for (var i = 0; i <= dataContext.IndicatorViewModels.Count-1; i++)
            {
                var newCol = new DataGridTextColumn
                {
                    Header = dataContext.IndicatorViewModels[i].ShortName
                };
                // Shows at most five decimals and drops trailing zeros: 1.234567 displays as
                // 1.23457 and 2.0 as 2.
                var newBind = new System.Windows.Data.Binding($"IndicatorResults[{i}]")
                {
                    Mode = System.Windows.Data.BindingMode.OneWay,
                    StringFormat = "{0:0.#####}"
                };
                newCol.Binding = newBind;
                dataGrid.Columns.Add(newCol);
            }
            
            var thresholdCol = new DataGridTextColumn
            {
                Header = "Threshold",
                Binding = new System.Windows.Data.Binding("Evaluation")
            };
            dataGrid.Columns.Add(thresholdCol);
            
            // FirstOrDefault leaves it null when ComparatorOverview is empty.
            if (dataContext.CurrentComparatorsModel == null)
                dataContext.CurrentComparatorsModel = dataContext.Model.ComparatorOverview.FirstOrDefault();
        }

        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            // Skipped when the selection is cleared.
            if (DgComparatorResults.SelectedItem!=null)
            {
                DgComparatorResults.ScrollIntoView(DgComparatorResults.SelectedItem);
            }
           
        }
    }
}
