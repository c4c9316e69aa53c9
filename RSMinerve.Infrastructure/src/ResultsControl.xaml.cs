/*
 * Shows a set of results as an OxyPlot chart and a date/value grid, both driven by the list
 * selection. Setting Results fills the list and preselects items. Each selection change updates
 * selectedResults, recomputes the first selection's series, rebuilds the chart, and rebuilds the
 * grid columns. The chart plots the first selected result on a left axis and adds each later one
 * only if its display unit matches the left axis or a single right axis. Time supplies the shared
 * timestamps, and every plotted or listed range is cut to its length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Infrastructure
{
    public partial class ResultsControl
    {
        #region Private Fields

        /// <summary>
        /// Changes go through the static callback, which forwards to the instance method so the
        /// list is refilled and preselected.
        /// </summary>
        public static readonly DependencyProperty ResultsProperty = DependencyProperty.Register(
            nameof(Results), typeof(Results), typeof(ResultsControl),
            new PropertyMetadata(OnResultsPropertyChanged));

        /// <summary>
        /// Time has no change callback, so setting it alone does not redraw; the chart updates on
        /// the next selection change or chart focus.
        /// </summary>
        public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
            nameof(Time), typeof(DateTimes), typeof(ResultsControl));

        /// <summary>
        /// Mirrors the list selection in the order items were added. Its first entry drives the
        /// left axis, the grid and the clipboard text.
        /// </summary>
        private readonly List<Result> selectedResults = new();
        /// <summary>
        /// Holds the first selected result's converted series from the last selection change; only
        /// CopyToClipboard reads it.
        /// </summary>
        private List<KeyValuePair<DateTime, double>> series = new();

        #endregion

        #region Constructors

        public ResultsControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Properties

        public Results Results
        {
            get => (Results) GetValue(ResultsProperty);
            set => SetValue(ResultsProperty, value);
        }

        public DateTimes Time
        {
            get => (DateTimes) GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        #endregion

        #region Private Methods

        private static void OnResultsPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is ResultsControl resultsControl) resultsControl.OnResultsPropertyChanged();
        }

        private void OnResultsPropertyChanged()
        {
            ResultsList.ItemsSource = Results;

            // With exactly two items both are selected; with any other nonzero count only the
            // first is. For example, three items select only item 0. Either case raises
            // SelectionChanged, which draws the chart and grid.
            switch (ResultsList.Items.Count)
            {
                case 2:
                    ResultsList.SelectAll();
                    break;
                case > 0:
                    ResultsList.SelectedItem = ResultsList.Items[0];
                    break;
            }
        }

        #endregion

        #region Controls Events

        private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (Result result in e.AddedItems) selectedResults.Add(result);

            // Remove takes out only the first matching entry, so the list stays in step with one
            // removal per removed item.
            foreach (Result result in e.RemovedItems) selectedResults.Remove(result);

            // Order matters: series is refreshed before the chart, and the grid columns are
            // cleared before AddSeries adds them back, so columns never pile up.
            series = GetSeriesFromResult();

            DisplayResultsChart();

            ClearSeries();

            AddSeries();
        }

        private void ResultsChart_GotFocus(object sender, RoutedEventArgs e)
        {
            DisplayResultsChart();
        }

        #endregion

        #region Results Charts

        private void DisplayResultsChart()
        {
            // Skips drawing when there is no time axis or selection, or when the tracked selection
            // holds more entries than the list has items.
            if (Time == null || !selectedResults.Any() || selectedResults.Count > ResultsList.Items.Count) return;

            var key = "Y1";

            Result selectedResult = selectedResults.First();
            Parameter timeParameter = Time.Parameter;
            Parameter selectedParameter = selectedResult.Parameter;

            var plotModel = new PlotModel();

            UnitEnum resultUnit = selectedParameter.CustomUnit;
            Axis resultAxis;
            // Parameters whose type reads "No category" get an untitled left axis; the branches
            // differ only in Title.
            if (selectedParameter.Type.GetEnumDescription() == "No category")
                resultAxis = new LinearAxis
                {
                    Position = AxisPosition.Left,
                    Unit = resultUnit.GetEnumDescription(),
                    Key = key,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
            else
                resultAxis = new LinearAxis
                {
                    Title = selectedParameter.Type.GetEnumDescription(),
                    Position = AxisPosition.Left,
                    Unit = resultUnit.GetEnumDescription(),
                    Key = key,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };

            plotModel.Axes.Add(resultAxis);

            // Undefined here means "no right axis yet". The first series in a unit other than the
            // left one replaces it and claims the right axis.
            UnitEnum timeUnit = UnitEnum.Undefined;

            var timeAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = timeParameter.Name,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            };

            plotModel.Axes.Add(timeAxis);

            var timeResultSerie = new LineSeries
            {
                Title = selectedParameter.Name,
                Color = OxyColors.Blue,
                TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
            };
            
            // Points are capped by the shorter of the two series. For example, 100 timestamps and
            // 80 values give 80 points.
            int n = Math.Min(Time.Counter, selectedResult.Counter);

            DateTime[] dateTimes = Time.GetDateTimes();
            // Stored values are converted from the parameter's Unit to its display CustomUnit,
            // which also labels the axis.
            float[] values = Units.Instance.Convert(selectedResult.GetValues(), selectedParameter.Unit, resultUnit);

            for (int i = 0; i < n ; i++)
            {
                timeResultSerie.Points.Add(new DataPoint(DateTimeAxis.ToDouble(dateTimes[i]), values[i]));
            }

            plotModel.Series.Add(timeResultSerie);

            // Starts at index 1 because the first selected result is already plotted on Y1.
            for (int i = 1; i <= selectedResults.Count - 1; i++)
            {
                selectedResult = selectedResults.ElementAt(i);
                selectedParameter = selectedResult.Parameter;

                bool isValid;
                // Picks the axis by display unit. For example, with left unit A, a second result
                // in B claims Y2, a third in A joins Y1, and a fourth in C is skipped.
                if (selectedParameter.CustomUnit.Equals(resultUnit))
                {
                    key = "Y1";
                    isValid = true;
                }
                else if (selectedParameter.CustomUnit.Equals(timeUnit))
                {
                    key = "Y2";
                    isValid = true;
                }
                else if (timeUnit.Equals(UnitEnum.Undefined))
                {
                    timeUnit = selectedParameter.CustomUnit;
                    key = "Y2";
                    isValid = true;

                    var anotherResultAxis = new LinearAxis
                    {
                        Position = AxisPosition.Right,
                        Title = selectedParameter.Type.GetEnumDescription(),
                        Unit = selectedParameter.CustomUnit.GetEnumDescription(),
                        Key = key
                    };

                    plotModel.Axes.Add(anotherResultAxis);
                }
                else
                {
                    isValid = false;
                }

                if (!isValid) continue;

                var anotherSerie = new LineSeries
                {
                    Title = selectedParameter.Name,
                    YAxisKey = key,
                    TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                };

                values = Units.Instance.Convert(selectedResult.GetValues(), selectedParameter.Unit, selectedParameter.CustomUnit);

                // Bounded by both n and this result's own Counter, so neither dateTimes nor values
                // is read past its end.
                for (int t = 0; t < Math.Min(n, selectedResult.Counter); t++)
                {
                    anotherSerie.Points.Add(new DataPoint(DateTimeAxis.ToDouble(dateTimes[t]), values[t]));
                }

                plotModel.Series.Add(anotherSerie);
            }
            
            // A new model is built on every call and replaces the previous chart completely.
            ResultsChart.Model = plotModel;
        }

        #endregion Results Charts

        #region Results Grid

        private void ClearSeries()
        {
            // Clears an ItemsSource binding on the control only when the grid already has items
            // and such a binding exists.
            if (ResultsGrid.ItemsSource != null && BindingOperations.IsDataBound(this, ItemsControl.ItemsSourceProperty))
                BindingOperations.ClearBinding(this, ItemsControl.ItemsSourceProperty);

            // Removing the columns lets AddSeries rebuild them for the new first selection.
            ResultsGrid.Columns.Clear();
        }

        private void AddSeries()
        {
            // With no time or no selection, the grid is left without columns after ClearSeries.
            if (BindingOperations.IsDataBound(this, ItemsControl.ItemsSourceProperty) || Time == null ||
                !selectedResults.Any()) return;

            var result = selectedResults.First();

            // Gets a fresh list rather than the cached series field, computed the same way.
            ResultsGrid.ItemsSource = GetSeriesFromResult();

            #region Date Column

            // Key and Value bind to the KeyValuePair properties of each series entry.
            var dateBinding = new Binding("Key")
            {
                Mode = BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                StringFormat = "dd/MM/yyyy HH:mm:ss"
            };

            var dateTimeColumn = new DataGridTextColumn
            {
                Header = new TextBlock {Text = Time.Parameter.CustomLongName},
                Binding = dateBinding
            };

            ResultsGrid.Columns.Add(dateTimeColumn);

            #endregion

            #region Result Column

            // Shows up to eleven decimal places and drops trailing zeros.
            var valueBinding = new Binding("Value")
            {
                Mode = BindingMode.OneWay,
                StringFormat = "{0:0.###########}"
            };

            var valueColumn = new DataGridTextColumn
                {Header = new TextBlock(), Binding = valueBinding};

            ((TextBlock) valueColumn.Header).Text = result.Parameter.CustomLongName;

            ResultsGrid.Columns.Add(valueColumn);

            #endregion
        }

        private List<KeyValuePair<DateTime, double>> GetSeriesFromResult()
        {
            var serie = new List<KeyValuePair<DateTime, double>>();

            if (Time == null || !selectedResults.Any()) return serie;

            var result = selectedResults.First();
            // Same length rule as the chart: the shorter of the time and value counts.
            var n = Math.Min(Time.Counter, result.Counter);

            DateTime[] dateTimes = Time.GetDateTimes();
            float[] values = result.GetValues();

            // Each value is converted from Unit to CustomUnit, matching the chart's first series.
            for (var i = 0; i < n; i++)
                serie.Add(new KeyValuePair<DateTime, double>(dateTimes[i],
                    Units.Instance.Convert((double) values[i], result.Parameter.Unit, result.Parameter.CustomUnit)));

            return serie;
        }

        #endregion

        #region Context Menu

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard();
        }

        private void CopyToClipboard()
        {
            // Does nothing unless something is selected and the cached series has points.
            if (selectedResults.Any() && series.Any())
            {
                var sb = new StringBuilder();

                for (var i = 0; i <= series.Count - 1; i++)
                {
                    // Writes one line per point, with the date text from ToInvariantString, a tab,
                    // then the value in default number formatting.
                    sb.AppendLine(series[i].Key.ToInvariantString() + "\t" + series[i].Value);
                }

                // Clearing first means the clipboard ends up holding only this text.
                Clipboard.Clear();
                Clipboard.SetText(sb.ToString());
            }
        }

        #endregion
    }
}
