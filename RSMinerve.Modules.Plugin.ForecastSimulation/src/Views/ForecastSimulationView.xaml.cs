/*
 * Code-behind for the forecast simulation workspace view, a shared MEF part whose DataContext is
 * the imported view model. When the comparator results grid loads, its columns are rebuilt from
 * the view model: start and end dates, one column per indicator, then the threshold evaluation. If
 * no comparator model is selected, the first one is picked. Changing the grid selection scrolls
 * the selected row into view.
 */
using System.Linq;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RSMinerve.Modules.Plugin.ForecastSimulation.ViewModels;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Views
{
    /// <summary>
    /// Interaction logic for ForecastSimulationView.xaml
    /// </summary>
    [Export("ForecastSimulationView"), PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ForecastSimulationView : UserControl
    {
        [Import]
        public ForecastSimulationViewModel ViewModel { get => this.DataContext as ForecastSimulationViewModel; set => this.DataContext = value; }

        public ForecastSimulationView()
        {
            this.InitializeComponent();
        }

        private void DgComparatorResults_Loaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var viewModel = (ForecastSimulationViewModel)dataGrid.DataContext;

            // Clearing first stops the columns from doubling when Loaded fires again, for example
            // after navigating away and back.
            dataGrid.Columns.Clear();

            var columnStart = new DataGridTextColumn { Header = "Start", Binding = new Binding("DateStart") { StringFormat = "dd.MM.yyyy HH:mm:ss" } };
            dataGrid.Columns.Add(columnStart);

            var columnEnd = new DataGridTextColumn { Header = "End", Binding = new Binding("DateEnd") { StringFormat = "dd.MM.yyyy HH:mm:ss" } };
            dataGrid.Columns.Add(columnEnd);

            for (var i = 0; i <= viewModel.IndicatorViewModels.Count - 1; i++)
            {
                // Column i binds by position to IndicatorResults[i], so each row's results must
                // follow the order of IndicatorViewModels; the third indicator reads
                // IndicatorResults[2].
                var column = new DataGridTextColumn { Header = viewModel.IndicatorViewModels[i].ShortName, Binding = new Binding("IndicatorResults[" + i + "]") { Mode=BindingMode.OneWay, StringFormat="{0:0.#####}"} };
                dataGrid.Columns.Add(column);
            }

            var column2 = new DataGridTextColumn { Header = "Threshold", Binding = new Binding("Evaluation") };
            dataGrid.Columns.Add(column2);

            if (viewModel.CurrentComparatorsModel == null)
            {
                // FirstOrDefault leaves this null when ComparatorOverview is empty.
                viewModel.CurrentComparatorsModel = viewModel.Model.ComparatorOverview.FirstOrDefault();
            }
        }

        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            if (DgComparatorResults.SelectedItem != null)
            {
                DgComparatorResults.ScrollIntoView(DgComparatorResults.SelectedItem);
            }
        }

    }
}
