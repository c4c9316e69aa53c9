/*
 * Shows a Dataset as one table: a Date column plus one numeric column for each sensor of each
 * station, with one row per distinct timestamp found in the dataset. Setting Dataset moves event
 * subscriptions from the old dataset to the new one at three levels: the station collection, each
 * station's sensor collection, and each sensor's PropertyChanged. Any of these events rebuilds the
 * whole table through UpdateDatagridValues, and the rebuilt table replaces ItemsSource. Cells stay
 * empty where a sensor has no point at a row's date. Ctrl+X and Ctrl+V are marked handled before
 * the base key handling runs, and the generated Date column gets a fixed display format.
 */
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace RSMinerve.Modules.Database.Controls
{
    public class DatasetDatagrid : DataGrid
    {

        #region Dependency properties

        /// <summary>
        /// Changes arrive in the static OnDatasetChanged callback, which forwards them to the
        /// instance method of the same name.
        /// </summary>
        public static readonly DependencyProperty DatasetProperty = DependencyProperty.Register(
            "Dataset", typeof(Dataset), typeof(DatasetDatagrid), new FrameworkPropertyMetadata(OnDatasetChanged));

        public Dataset Dataset
        {
            get { return (Dataset)GetValue(DatasetProperty); }
            set { SetValue(DatasetProperty, value); }
        }

        #endregion

        #region Private methods

        private static void OnDatasetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is DatasetDatagrid grid) grid.OnDatasetChanged(e);
        }

        /// <summary>
        /// Detaching from the old value before attaching to the new one keeps a replaced Dataset
        /// from still triggering rebuilds of this grid. The three nested loops match the three
        /// levels that the collection handlers below maintain.
        /// </summary>
        private void OnDatasetChanged(DependencyPropertyChangedEventArgs e)
        {
            // manage collection events
            if (e.OldValue is Dataset oldSet)
            {
                oldSet.Stations.CollectionChanged -= OnStationsCollectionChanged;
                foreach (Station station in oldSet.Stations)
                {
                    station.Sensors.CollectionChanged -= OnSensorsCollectionChanged;
                    foreach (Sensor sensor in station.Sensors)
                    {
                        sensor.PropertyChanged -= OnSensorPropertyChanged;
                    }

                }
            }
            if (e.NewValue is Dataset newSet)
            {
                newSet.Stations.CollectionChanged += OnStationsCollectionChanged;
                foreach (Station station in newSet.Stations)
                {
                    station.Sensors.CollectionChanged += OnSensorsCollectionChanged;
                    foreach (Sensor sensor in station.Sensors)
                    {
                        sensor.PropertyChanged += OnSensorPropertyChanged;
                    }

                }
            }

            // The rebuild also runs when the new value is null, and in that case it clears
            // ItemsSource.
            UpdateDatagridValues();
        }

        private void UpdateDatagridValues()
        {
            if (Dataset == null)
            {
                ItemsSource = null;
                return;
            }
            // Only Item1, the date lists, is read here. Columns are built from Dataset.Stations
            // instead of the station and sensor pairs in Item2.
            List<Tuple<List<DateTime>, List<Tuple<Station, Sensor>>>> collections = Dataset.GetSortedSensors();

            List<DateTime> dateTimes = new List<DateTime>();
            foreach (Tuple<List<DateTime>, List<Tuple<Station, Sensor>>> collection in collections)
            {
                dateTimes.AddRange(collection.Item1);
            }
            // The date lists are merged, then deduplicated and sorted. For example, {01:00, 02:00}
            // from one sensor and {02:00, 03:00} from another give the rows 01:00, 02:00 and
            // 03:00.
            dateTimes = dateTimes.Distinct().ToList();
            dateTimes.Sort();

            DataTable dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn("Date", typeof(DateTime)));

            // The sensor at index i in this list owns DataTable column i + 1, because column 0 is
            // Date. The row fill below relies on this order matching the column order.
            List<Sensor> sensors = new List<Sensor>();
            foreach (Station station in Dataset.Stations)
            {
                foreach (Sensor sensor in station.Sensors)
                {
                    sensors.Add(sensor);
                    // DataTable column names must be unique, so GetColumnName adds a numeric
                    // suffix when two sensors would get the same title.
                    dataTable.Columns.Add(new DataColumn(GetColumnName(dataTable, station, sensor), typeof(double)));
                }
            }


            foreach (DateTime dateTime in dateTimes)
            {
                DataRow row = dataTable.NewRow();
                row[0] = dateTime;
                for (int count = 0; count < sensors.Count; count++)
                {
                    Sensor sensor = sensors[count];
                    // When a sensor has no point at this date, the cell keeps its DBNull default
                    // and shows blank.
                    if (sensor.Points.ContainsKey(dateTime)) row[count + 1] = sensor.Points[dateTime];
                }
                dataTable.Rows.Add(row);

            }
            ItemsSource = dataTable.AsDataView();

        }
        /// <summary>
        /// Builds "station - sensor (unit)" and retries with a higher index while the name is
        /// taken. For example, with station S1, sensor Q and unit description U, the first name is
        /// "S1 - Q (U)", then "S1 - Q (1) (U)", then "S1 - Q (2) (U)". Placeholder {3} puts the
        /// suffix between the sensor name and the unit.
        /// </summary>
        private string GetColumnName(DataTable datatable, Station station, Sensor sensor, int index = 0)
        {
            string sensortitle = string.Format(
                "{0} - {1}{3} ({2})",
                station.Name,
                sensor.Name,
                EnumDescriptionConverter.GetEnumDescription(sensor.Unit),
                index > 0 ? string.Format(" ({0})", index) : string.Empty);

            return datatable.Columns.Contains(sensortitle) ? GetColumnName(datatable, station, sensor, index + 1) : sensortitle;
        }

        /// <summary>
        /// Any property change on any sensor rebuilds the full table; the handler does not look at
        /// which property changed.
        /// </summary>
        private void OnSensorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is Sensor)) return;
            UpdateDatagridValues();
        }

        /// <summary>
        /// Only Add and Remove adjust the per-sensor subscriptions. Every action, Move included,
        /// ends in a full rebuild.
        /// </summary>
        private void OnSensorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    {
                        // OfType skips old items that are not Sensor instances.
                        foreach (Sensor sensor in e.OldItems.OfType<Sensor>())
                        {
                            sensor.PropertyChanged -= OnSensorPropertyChanged;
                        }
                        break;

                    }
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (Sensor sensor in e.NewItems.OfType<Sensor>())
                        {
                            sensor.PropertyChanged += OnSensorPropertyChanged;
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    break;
            }
            UpdateDatagridValues();
        }

        /// <summary>
        /// Works like the sensor handler one level up. A removed station is detached from its
        /// sensor collection and from each of its sensors, and an added station is attached to
        /// both.
        /// </summary>
        private void OnStationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    {
                        foreach (Station station in e.OldItems.OfType<Station>())
                        {
                            station.Sensors.CollectionChanged -= OnSensorsCollectionChanged;
                            foreach (Sensor sensor in station.Sensors)
                            {
                                sensor.PropertyChanged -= OnSensorPropertyChanged;
                            }


                        }
                        break;

                    }
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (Station station in e.NewItems.OfType<Station>())
                        {
                            station.Sensors.CollectionChanged += OnSensorsCollectionChanged;
                            foreach (Sensor sensor in station.Sensors)
                            {
                                sensor.PropertyChanged += OnSensorPropertyChanged;
                            }
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    break;
            }
            UpdateDatagridValues();
        }

        #endregion

        #region Override methods
        /// <summary>
        /// The argument check runs before the base call, which raises the AutoGeneratingColumn
        /// event.
        /// </summary>
        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e is null) {
                throw new ArgumentNullException("e");
            }

            base.OnAutoGeneratingColumn(e);

            // The format is applied after the base call, so it covers the column that event
            // handlers leave in place. If a handler swaps in a column that is not a text column
            // with a Binding, the pattern checks skip it.
            if (e.PropertyName == "Date" && e.Column is DataGridTextColumn column &&
                column.Binding is Binding binding)
            {
                // Day.month.four-digit year, then time in 24-hour form with seconds.
                binding.StringFormat = "dd.MM.yyyy HH:mm:ss";
            }


        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e is null) {
                throw new ArgumentNullException("e");
            }

            // Ctrl+X and Ctrl+V are marked handled before the base call; Ctrl+C is passed on
            // unchanged.
            if (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
            }
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
            }
            
            base.OnKeyDown(e);
        }
        #endregion

    }


}
