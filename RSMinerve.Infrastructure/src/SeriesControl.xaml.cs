/*
 * User control that lets the user pick one DataPoints series from a list, then shows it as an
 * OxyPlot line chart and as an editable two-column grid, both in the parameters' display units. A
 * selection change stores the list's selected item in selectedSeries. UpdateControl then rebuilds
 * the chart, clears the grid's binding and columns, and rebinds the grid to the series' Points
 * with a unit converter per column. Copy, paste and clear menu actions work on that same
 * selectedSeries and end by rebuilding both views.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.Infrastructure;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Interaction logic for SeriesControl.xaml
    /// </summary>
    public partial class SeriesControl : UserControl
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register("Series", typeof(List<DataPoints>), typeof(SeriesControl));
        public static readonly DependencyProperty SelectedSeriesProperty = DependencyProperty.Register("SelectedSeries", typeof(DataPoints), typeof(SeriesControl));
        /// <summary>
        /// Holds the series currently shown, copied from the list's SelectedItem on each selection
        /// change. The chart, the grid and every menu action read it.
        /// </summary>
        private DataPoints selectedSeries;

        public SeriesControl()
        {
            InitializeComponent();

            // Runs the selection handler once with dummy arguments, which the handler ignores.
            // With nothing selected yet, the tabs start collapsed and the chart and grid start
            // empty.
            SeriesList_SelectionChanged(new object(), null);
        }

        /// <summary>
        /// A list of DataPoints
        /// </summary>
        public List<DataPoints> Series
        {
            get
            {
                return (List<DataPoints>)GetValue(SeriesProperty);
            }
            set
            {
                SetValue(SeriesProperty, value);
            }
        }

        public DataPoints SelectedSeries
        {
            get
            {
                return (DataPoints)GetValue(SelectedSeriesProperty);
            }
            set
            {
                SetValue(SelectedSeriesProperty, value);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.SeriesList.Items.Count > 0)
            {
                // Setting SelectedItem raises SelectionChanged, which fills the chart and grid
                // with the first series. An empty list leaves the tabs collapsed.
                this.SeriesList.SelectedItem = this.SeriesList.Items[0];
            }
        }

        private void SeriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.selectedSeries = this.SeriesList.SelectedItem as DataPoints;
            // The tabs are hidden when the selected item is null or not a DataPoints.
            this.MainTabControl.Visibility = this.selectedSeries != null ? Visibility.Visible : Visibility.Collapsed;

            this.UpdateControl();
        }

        /// <summary>
        /// Chart gets focus event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SeriesChart_GotFocus(object sender, RoutedEventArgs e)
        {
            // Rebuilding on focus picks up points changed through the grid's two-way bindings
            // since the chart was last built.
            this.DisplaySeriesChart();
        }

        private void UpdateControl()
        {
            // Order matters: the grid must be cleared before AddSeries, because AddSeries does
            // nothing while ItemsSource is still bound.
            this.DisplaySeriesChart();
            this.ClearSeries();
            this.AddSeries();
        }

        /// <summary>
        /// Displays the series chart
        /// </summary>
        private void DisplaySeriesChart()
        {
            // With no selection, the previous chart model is left on screen unchanged.
            if (this.selectedSeries != null)
            {
                DataPoints dataSeries = this.selectedSeries;

                Parameter parameterX = dataSeries.ParameterX;
                Parameter parameterY = dataSeries.ParameterY;

                // A fresh model is built each time, and assigning it to SeriesChart.Model replaces
                // the whole chart.
                var plot = new PlotModel();

                // Add axes
                var yAxis = new LinearAxis()
                {
                    Position = AxisPosition.Left,
                    Key = "Y1",
                    Title = EnumDescriptionConverter.GetEnumDescription(parameterY.Type),
                    Unit = EnumDescriptionConverter.GetEnumDescription(parameterY.CustomUnit),
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };

                plot.Axes.Add(yAxis);

                // The X axis shows only the parameter's name, with no unit, unlike the Y axis.
                var xAxis = new LinearAxis()
                {
                    Position = AxisPosition.Bottom,
                    Title = parameterX.Name,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };

                plot.Axes.Add(xAxis);

                // Add series
                var series1 = new LineSeries()
                {
                    Title = parameterY.Name,
                    Color = OxyColors.Blue
                };

                // Each point is converted from its stored unit (Unit) to its display unit
                // (CustomUnit) on both axes, the same direction the grid and the clipboard copy
                // use.
                for (int i = 0, loopTo = dataSeries.Points.Count - 1; i <= loopTo; i++)
                    series1.Points.Add(new DataPoint(Units.Instance.Convert(dataSeries.Points[i].X, parameterX.Unit, parameterX.CustomUnit), Units.Instance.Convert(dataSeries.Points[i].Y, parameterY.Unit, parameterY.CustomUnit)));

                plot.Series.Add(series1);

                this.SeriesChart.Model = plot;
            }
        }

        /// <summary>
        /// Clears the selected series
        /// </summary>
        private void ClearSeries()
        {
            // The binding is removed only when it is actually set and ItemsSource is non-null.
            if (this.SeriesGrid.ItemsSource != null && BindingOperations.IsDataBound(this.SeriesGrid, ItemsControl.ItemsSourceProperty))
            {
                BindingOperations.ClearBinding(this.SeriesGrid, ItemsControl.ItemsSourceProperty);
            }

            // Dropping DataContext keeps the grid from still pointing at the previous series.
            this.SeriesGrid.DataContext = null;

            // Columns are rebuilt on every update, because headers and converters depend on the
            // selected series' parameters.
            this.SeriesGrid.Columns.Clear();
        }

        /// <summary>
        /// Add selected series
        /// </summary>
        private void AddSeries()
        {
            // This returns silently while a binding is still present, so ClearSeries must run
            // first.
            if (!BindingOperations.IsDataBound(this.SeriesGrid, ItemsControl.ItemsSourceProperty) && this.selectedSeries != null)
            {
                this.SeriesGrid.DataContext = this.selectedSeries;
                // Grid editing follows the series' own read-only flag.
                this.SeriesGrid.IsReadOnly = this.selectedSeries.IsReadOnly;

                // Set binding to Points
                var itemBinding = new Binding("Points");
                // "Points" resolves against the DataContext set just above.
                BindingOperations.SetBinding(this.SeriesGrid, ItemsControl.ItemsSourceProperty, itemBinding);

                // Add X column
                var xBinding = new Binding("X")
                {
                    Mode = BindingMode.TwoWay
                };

                // Date abscissae are shown as day-first dates through DoubleToDateConverter. All
                // other X values go through unit conversion instead.
                if (this.selectedSeries.XDataFormat == DataPoints.AbscissaType.AODateTime)
                {
                    xBinding.Converter = new DoubleToDateConverter();
                    xBinding.StringFormat = "dd/MM/yyyy HH:mm:ss";
                }
                else
                {
                    // On display the converter turns stored-unit values into display units, and on
                    // edit it turns typed values back into stored units.
                    var converter = new CustomValueConverter()
                    {
                        SourceUnit = this.selectedSeries.ParameterX.Unit,
                        TargetUnit = this.selectedSeries.ParameterX.CustomUnit
                    };

                    // Shows up to 13 decimal places and drops trailing zeros: for example, 1.5
                    // shows as "1.5" and 2.0 as "2".
                    xBinding.StringFormat = "{0:0.#############}";
                    xBinding.Converter = converter;
                }

                var dataGridXParameterColumn = new DataGridTextColumn()
                {
                    Header = new TextBlock(),
                    Binding = xBinding
                };
                ((TextBlock)dataGridXParameterColumn.Header).Text = this.selectedSeries.ParameterX.CustomLongName;
                this.SeriesGrid.Columns.Add(dataGridXParameterColumn);

                // Add Y column
                var yConverter = new CustomValueConverter()
                {
                    SourceUnit = this.selectedSeries.ParameterY.Unit,
                    TargetUnit = this.selectedSeries.ParameterY.CustomUnit
                };

                // Y values always go through unit conversion in both directions and use the same
                // number format as X.
                var yBinding = new Binding("Y")
                {
                    Mode = BindingMode.TwoWay,
                    StringFormat = "{0:0.#############}",
                    Converter = yConverter
                };

                var dataGridYParameterColumn = new DataGridTextColumn()
                {
                    Header = new TextBlock()
                };
                ((TextBlock)dataGridYParameterColumn.Header).Text = this.selectedSeries.ParameterY.CustomLongName;
                dataGridYParameterColumn.Binding = yBinding;
                this.SeriesGrid.Columns.Add(dataGridYParameterColumn);
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.CopyToClipboard();
        }

        private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Parse from excel document
            if (this.selectedSeries != null && Clipboard.ContainsText())
            {
                // Parsed points are gathered here first, so the series only changes after every
                // row has parsed.
                var values = new Points();

                try
                {
                    string clipboardText = Clipboard.GetText();
                    // Rows are split on carriage return only. With CRLF line ends, later rows keep
                    // a leading newline, which number parsing accepts as white space. A trailing
                    // line break leaves an empty last row, which is skipped below because it has
                    // no two cells.
                    string[] rows = clipboardText.Split('\r');

                    int dataCount = rows.GetLength(0);
                    if (dataCount < 1)
                        return;

                    // Try to parse two columns of double precision values (tab or comma separated)
                    char[] separators = new[] { ',', '\t' };

                    // Unit is the stored unit and CustomUnit the display unit. Pasted values are
                    // taken as display units and converted back into stored units.
                    var unitOfX = this.selectedSeries.ParameterX.Unit;
                    var unitOfXToDisplay = this.selectedSeries.ParameterX.CustomUnit;
                    var unitOfY = this.selectedSeries.ParameterY.Unit;
                    var unitOfYToDisplay = this.selectedSeries.ParameterY.CustomUnit;

                    // Try parsing double values from char separated columns
                    string strFirstX = rows[0].Split(separators).FirstOrDefault();
                    // Only the first cell of the first row, parsed in the current culture, picks
                    // the mode. A number means every row is read as numbers; otherwise X is read
                    // as dates, but only if the X parameter is a date-time.
                    bool isDouble = double.TryParse(strFirstX, out _);

                    if (isDouble)
                    {
                        for (int i = 0, loopTo = dataCount - 1; i <= loopTo; i++)
                        {
                            string[] parts = rows[i].Split(separators);
                            // Rows that do not split into exactly two cells, such as an empty row
                            // or a three-column row, are skipped. A cell that is not a number
                            // throws and ends the paste through the catch below.
                            if (parts.Length == 2)
                                values.Add(Units.Instance.Convert(Convert.ToDouble(parts[0]), unitOfXToDisplay, unitOfX), Units.Instance.Convert(Convert.ToDouble(parts[1]), unitOfYToDisplay, unitOfY));
                        }
                    }

                    // Try parsing the x values from dates
                    else if (this.selectedSeries.ParameterX.Type == CategoryEnum.DateTime)
                    {
                        // X becomes the seconds elapsed since the first row's date, so the first
                        // pasted point sits at X = 0 and a row one hour later gets X = 3600. Y is
                        // converted as in the numeric case.
                        var startDate = RSApplication.DateFromInvariantString(strFirstX);
                        for (int i = 0, loopTo = dataCount - 1; i <= loopTo; i++)
                        {
                            string[] parts = rows[i].Split(separators);
                            if (parts.Length == 2)
                                values.Add((RSApplication.DateFromInvariantString(parts[0]) - startDate).TotalSeconds, Units.Instance.Convert(Convert.ToDouble(parts[1]), unitOfYToDisplay, unitOfY));
                        }
                    }
                    else
                    {
                        // After this warning the existing points are kept.
                        MessageBox.Show("Failed to paste values", "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or conversion error is rethrown, wrapped, before the points are
                    // touched, so the series keeps its old values.
                    throw new InvalidOperationException("Failed to paste values.", ex);
                }

                // Set model values
                this.selectedSeries.Points.Clear();
                // The old points are dropped first, so the pasted values replace them rather than
                // being appended.
                this.selectedSeries.Points.AddRange(values);

                this.UpdateControl();
            }
        }

        private void ClearMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Empties the point list in place, then rebuilds the chart and grid from it.
            this.selectedSeries.Points.Clear();
            this.UpdateControl();
        }

        /// <summary>
        /// Copies value from to the clipboard
        /// </summary>
        private void CopyToClipboard()
        {
            if (this.selectedSeries != null)
            {
                DataPoints dataSeries = this.selectedSeries;
                // Each point becomes one line: X, a tab, then Y, both in display units, which is
                // the layout the paste handler reads back. Date X values are copied as plain
                // numbers, not as dates.
                var stringBuilder = new StringBuilder();

                // Copy values to clipboard
                for (int i = 0, loopTo = dataSeries.Points.Count - 1; i <= loopTo; i++)
                    stringBuilder.AppendLine(Units.Instance.Convert(dataSeries.Points[i].X, dataSeries.ParameterX.Unit, dataSeries.ParameterX.CustomUnit) + "\t" + Units.Instance.Convert(dataSeries.Points[i].Y, dataSeries.ParameterY.Unit, dataSeries.ParameterY.CustomUnit));

                // Clearing first means the clipboard holds only this text afterwards.
                Clipboard.Clear();
                Clipboard.SetText(stringBuilder.ToString());
            }
        }
    }
}
