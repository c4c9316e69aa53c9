/*
 * The main time-slice simulation workspace, shared through MEF, with the imported view model as
 * its DataContext. When the comparator results grid loads, it rebuilds that grid's columns: two
 * date columns and one column per indicator of the first comparator in the model's overview. That
 * comparator also becomes the view model's current one. On each selection change, the selected row
 * is scrolled into view.
 */
namespace RSMinerve.Modules.Expert.TimeSliceSimulation.Views
{
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using RSMinerve.Modules.Expert.TimeSliceSimulation.ViewModels;

    /// <summary>
    /// Interaction logic for TimeSliceSimulationView.xaml
    /// </summary>
    [Export("TimeSliceSimulationView")]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class TimeSliceSimulationView
    {
        public TimeSliceSimulationView()
        {
            InitializeComponent();
        }

        [Import]
        public TimeSliceSimulationViewModel ViewModel
        {
            get { return DataContext as TimeSliceSimulationViewModel; }
            set { DataContext = value; }
        }

        private void DgComparatorResults_Loaded(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = (DataGrid)sender;
            // The grid inherits its DataContext from this view; any other object there makes the
            // cast throw.
            TimeSliceSimulationViewModel vm = (TimeSliceSimulationViewModel)dataGrid.DataContext;

            // With an empty overview, the existing columns stay as they are and no current
            // comparator is set.
            if (vm.Model.ComparatorOverview.Count > 0)
            {
                dataGrid.Columns.Clear();

                DataGridTextColumn DateCol = new DataGridTextColumn();
                DateCol.Header = "Start";
                DateCol.Binding = new Binding("DateStart") { StringFormat = "dd.MM.yyyy HH:mm:ss" };
                dataGrid.Columns.Add(DateCol);

                DataGridTextColumn DateColEnd = new DataGridTextColumn();
                DateColEnd.Header = "End";
                DateColEnd.Binding = new Binding("DateEnd") { StringFormat = "dd.MM.yyyy HH:mm:ss" };
                dataGrid.Columns.Add(DateColEnd);

                // Indicator columns follow this first comparator only; each row's IndicatorResults
                // is read by the same index position.
                vm.CurrentComparatorProxy = vm.Model.ComparatorOverview.First();

                for (int i = 0; i <= vm.CurrentComparatorProxy.Comparator.Indicators.Count - 1; i++)
                {
                    DataGridTextColumn Col = new DataGridTextColumn();
                    Col.Header = vm.CurrentComparatorProxy.Comparator.Indicators[i].ShortName;
                    // With three indicators, the columns bind IndicatorResults[0], [1] and [2]
                    // under each ShortName; the format keeps up to five decimals, so 1.234567
                    // shows as 1.23457 and 2 shows as 2.
                    Binding IndBinding = new Binding("IndicatorResults[" + i + "]") { Mode = BindingMode.OneWay, StringFormat = "{0:0.#####}" };
                    Col.Binding = IndBinding;
                    dataGrid.Columns.Add(Col);
                }
            }
        }

        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and then there is nothing to
            // scroll to.
            if (DgComparatorResults.SelectedItem != null)
            {
                DgComparatorResults.ScrollIntoView(DgComparatorResults.SelectedItem);
            }
        }
    }
}
