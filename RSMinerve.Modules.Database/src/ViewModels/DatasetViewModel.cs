/*
 * Presents one dataset as a tree node whose children are station view models, and can draw its
 * sensors as a chart. Children are built by LoadChildren and rebuilt by the Dataset getter
 * whenever their count differs from the stations count. Otherwise the stations collection handler
 * keeps them in step, and it also redraws an open chart. Edits go to the model first, and the tree
 * follows through that handler. Cut, copy and paste exchange models through the shared
 * DatabaseViewModel.ClipBoard.
 */
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RSMinerve.Modules.Database.ViewModels
{
    public class DatasetViewModel : TreeViewItemViewModel, IDatabaseTreeViewItem
    {
        #region Fields

        private readonly IEventAggregator eventAggregator;
        private readonly Dataset dataset;
        /// <summary>
        /// Setting either display flag to true clears the other, so at most one stays true.
        /// </summary>
        private bool showGraph;
        private bool showValues;

        #endregion

        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException for a null dataset; DeleteAll later detaches the stations
        /// handler attached here.
        /// </summary>
        public DatasetViewModel(Dataset dataset, GroupViewModel parentGroup, IEventAggregator eventAggregator)
            : base(parentGroup, true)
        {
            this.eventAggregator = eventAggregator;
            this.dataset = dataset ?? throw new ArgumentNullException("dataset");

            this.dataset.Stations.CollectionChanged += OnStationsCollectionChanged;
            // The tree shows Name, which reads the dataset's.
            this.dataset.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") OnPropertyChanged(() => Name); };
        }

        #endregion

        #region Properties

        public string Name => dataset != null ? dataset.Name : string.Empty;

        /// <summary>
        /// Reading this can rebuild the child list: when the child count differs from the station
        /// count, LoadChildren replaces every child with a new view model.
        /// </summary>
        public Dataset Dataset
        {
            get
            {
                if (Children.Count != dataset.Stations.Count)
                {
                    LoadChildren();
                }

                return dataset;
            }
        }

        public bool ShowGraph
        {
            get => showGraph;
            // Turning the graph on clears ShowValues and builds a fresh plot before setting the
            // flag; turning it off changes only the flag and keeps the last plot. The ShowValues
            // call passes false, so it never calls back here.
            set
            {
                if (value)
                {
                    ShowValues = false;
                    DisplayGraph();
                }

                SetProperty(ref showGraph, value);
            }
        }

        public bool ShowValues
        {
            get => showValues;
            // Setting true clears ShowGraph afterwards; that call passes false, so nothing is
            // redrawn.
            set
            {
                SetProperty(ref showValues, value);
                if (showValues) ShowGraph = false;
            }
        }

        /// <summary>
        /// Replaced as a whole by DisplayGraph, which raises the change notification itself.
        /// </summary>
        public PlotModel DatasetPlotModel { get; set; }

        #endregion

        #region Commands

        private DelegateCommand insertCommand;
        /// <summary>
        /// Created on first read and cached, so every read returns the same command.
        /// </summary>
        public DelegateCommand InsertCommand => insertCommand ?? (insertCommand = new DelegateCommand(InsertExecute, CanInsertExecute));

        private DelegateCommand deleteCommand;
        public DelegateCommand DeleteCommand => deleteCommand ?? (deleteCommand = new DelegateCommand(DeleteExecute, CanDeleteExecute));

        private DelegateCommand cutCommand;
        public DelegateCommand CutCommand => cutCommand ?? (cutCommand = new DelegateCommand(Cut, CanCut));

        private DelegateCommand copyCommand;
        public DelegateCommand CopyCommand => copyCommand ?? (copyCommand = new DelegateCommand(Copy, CanCopy));

        private DelegateCommand pasteCommand;
        public DelegateCommand PasteCommand => pasteCommand ?? (pasteCommand = new DelegateCommand(Paste, CanPaste));

        #endregion

        #region Protected methods

        protected override void LoadChildren()
        {
            Children.Clear();
            IEnumerable<StationViewModel> stations = dataset.Stations.Select(st => new StationViewModel(st, this, eventAggregator));
            Children.AddRange(stations);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only changes the model; the station's view model is added by
        /// OnStationsCollectionChanged.
        /// </summary>
        public void Add()
        {
            dataset.NewStation();
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Unlike Delete, detaches the station without calling its view model's DeleteAll.
        /// </summary>
        public void Remove(StationViewModel vm)
        {
            if (vm == null)
            {
                throw new ArgumentNullException("vm");
            }

            dataset.RemoveStation(vm.Station);
        }

        public void Delete(StationViewModel stationViewModel)
        {
            if (stationViewModel == null)
            {
                throw new ArgumentNullException("stationViewModel");
            }

            // Read before deletion, since deleting can remove this child through the collection
            // handler.
            int index = Children.IndexOf(stationViewModel);
            stationViewModel.DeleteAll();
            dataset.DeleteStation(stationViewModel.Station);

            // Example: deleting index 2 selects the child now at index 1, its former predecessor;
            // index 0 or -1 selects the first remaining child, if any.
            if (index > 0)
            {
                Children[index - 1].IsSelected = true;
            }
            else if (Children.Any())
            {
                Children.First().IsSelected = true;
            }
        }

        /// <summary>
        /// Station view models cascade only when HasDummyChild is false; the handler is detached
        /// before Dispose so changes raised while disposing are not handled here.
        /// </summary>
        public void DeleteAll()
        {
            if (!HasDummyChild)
            {
                foreach (TreeViewItemViewModel vm in Children)
                {
                    StationViewModel stationViewModel = (StationViewModel)vm;
                    stationViewModel.DeleteAll();
                }
            }

            dataset.Stations.CollectionChanged -= OnStationsCollectionChanged;
            dataset.Dispose();
        }

        #endregion

        #region Command implementation

        public bool CanInsertExecute() { return true; }
        public void InsertExecute() { IsExpanded = true; IsSelected = false; Add(); }

        public bool CanDeleteExecute() { return true; }
        public void DeleteExecute() { ((GroupViewModel)Parent).Delete(this); }

        public bool CanCut() { return true; }
        /// <summary>
        /// The dataset itself, not a copy, goes on the clipboard and is removed, not deleted, from
        /// the parent group.
        /// </summary>
        public void Cut() { DatabaseViewModel.ClipBoard = Dataset; ((GroupViewModel)Parent).Remove(this); }

        public bool CanCopy() { return true; }
        public void Copy() { DatabaseViewModel.ClipBoard = Dataset.Clone(); }

        public bool CanPaste() { return DatabaseViewModel.ClipBoard is Station || DatabaseViewModel.ClipBoard is IEnumerable<Station> || DatabaseViewModel.ClipBoard is Dataset; }
        public void Paste()
        {
            // A single station is added as the clipboard instance itself, which is then replaced
            // by a clone so a repeat paste adds a new copy.
            if (DatabaseViewModel.ClipBoard is Station sta)
            {
                Dataset.AddStation(sta);
                DatabaseViewModel.ClipBoard = sta.Clone();
            }

            // A clipboard dataset supplies its stations only when its TimeOffset equals this
            // dataset's; otherwise the clipboard is used only if it is itself a sequence of
            // stations, and stas stays null if neither holds.
            IEnumerable<Station> stas = (DatabaseViewModel.ClipBoard as Dataset)?.TimeOffset == dataset.TimeOffset ? (DatabaseViewModel.ClipBoard as Dataset)?.Stations : (DatabaseViewModel.ClipBoard as IEnumerable<Station>);

            if (stas != null)
            {
                foreach (Station station in stas)
                {
                    // Cloning each station leaves the clipboard contents unattached, so they can
                    // be pasted again.
                    Dataset.AddStation((Station)station.Clone());
                }
            }
        }

        #endregion

        #region Private methods

        private void OnStationsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Before children are loaded no view model is built here; the node is only expanded
            // and its last child, if any, selected.
            if (HasDummyChild)
            {
                //Workaround so "dummy node" disappears when Station is added to dataset
                IsExpanded = true;
                if (Children.Any()) Children.Last().IsSelected = true;
            }
            else
            {
                IsExpanded = true;
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    {
                        var newItems = e.NewItems.OfType<Station>().Select(newItem => new StationViewModel(newItem, this, eventAggregator) {IsExpanded = false, IsSelected = true});
                        foreach (var newItem in newItems)
                        {
                            Children.Add(newItem);
                        }
                            break;
                    }
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    {
                        // Removed stations are matched to children whose Station equals them;
                        // stations without a child are skipped.
                        var oldItems = e.OldItems.OfType<Station>().Select(oldItem => Children.OfType<StationViewModel>().FirstOrDefault(x => x.Station == oldItem)).Where(stationViewModel => stationViewModel != null);
                        foreach (var oldItem in oldItems)
                        {
                            Children.Remove(oldItem);
                        }

                        break;
                    }
                    // Replace, Move, Reset and other actions rebuild every child.
                    default:
                        LoadChildren();
                        break;
                }

                if (ShowGraph) DisplayGraph();

            }
        }

        /// <summary>
        /// Builds a new plot with a time axis at the bottom and one line series per sensor, in
        /// station and sensor order, then publishes it. Reading Dataset can also rebuild the
        /// children, as its getter does.
        /// </summary>
        private void DisplayGraph()
        {
            var plotModel = new PlotModel();
            plotModel.Axes.Add(new DateTimeAxis { Position = OxyPlot.Axes.AxisPosition.Bottom, Title = "Time" });

            plotModel.IsLegendVisible = false;

            if (Dataset != null)
            {
                // At most two value axes exist: the first unit met gets left axis Y1, the next
                // different unit right axis Y2. Example: units A, B, A, C map to Y1, Y2, Y1, and C
                // is drawn grey with no points.
                UnitEnum? firstUnit = null;
                UnitEnum? secondUnit = null;

                foreach (Station station in Dataset.Stations)
                {
                    foreach (Sensor sensor in station.Sensors)
                    {
                        var series = new LineSeries
                        {
                            Title = $"{station.Name} - {sensor.Name} ({EnumDescriptionConverter.GetEnumDescription(sensor.Unit)})",
                            TrackerFormatString = $"{{0}}\n{{1}}: {{2:dd.MM.yyyy HH:mm:ss}}\n{{3}}: {{4:0.###}}"
                        };

                        if (!firstUnit.HasValue)
                        {
                            firstUnit = sensor.Unit;
                            var axis = new LinearAxis()
                            {
                                Key = "Y1",
                                Position = AxisPosition.Left,
                                Unit = EnumDescriptionConverter.GetEnumDescription(sensor.Unit)
                            };
                            plotModel.Axes.Add(axis);
                            series.YAxisKey = "Y1";
                        }
                        else if (firstUnit == sensor.Unit)
                        {
                            series.YAxisKey = "Y1";
                        }
                        else if (!secondUnit.HasValue)
                        {
                            secondUnit = sensor.Unit;
                            var axis = new LinearAxis()
                            {
                                Key = "Y2",
                                Position = AxisPosition.Right,
                                Unit = EnumDescriptionConverter.GetEnumDescription(sensor.Unit)
                            };
                            plotModel.Axes.Add(axis);
                            series.YAxisKey = "Y2";
                        }
                        else if (secondUnit == sensor.Unit)
                        {
                            series.YAxisKey = "Y2";
                        }
                        else
                        {
                            // A third distinct unit has no axis, so its series is added grey and
                            // empty and the loop moves on.
                            series.Color = OxyColors.Gray;
                            plotModel.Series.Add(series);
                            continue;
                        }

                        // Other interpolation modes add no points, but the series is still added.
                        switch (sensor.InterpolationMode)
                        {
                            case InterpolationModeEnum.Linear:
                                foreach (var point in sensor.Points)
                                {
                                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(point.Key), point.Value));
                                }
                                break;
                            // Each value but the last is held flat from its date to the next date.
                            // Example: dates 0, 1, 2 with values 5, 7, 9 give (0,5), (0,5), (1,5),
                            // (1,7), (2,7).
                            case InterpolationModeEnum.ConstantAfter:
                                if (sensor.Points.Any())
                                {
                                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[0]), sensor.Points.Values[0]));
                                    for (int i = 0; i <= sensor.Points.Count - 2; i++)
                                    {
                                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[i]), sensor.Points.Values[i]));
                                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[i + 1]), sensor.Points.Values[i]));
                                    }
                                }
                                break;
                            // Each value after the first is held over the interval ending at its
                            // date; the same example gives (0,5), (0,7), (1,7), (1,9), (2,9).
                            case InterpolationModeEnum.ConstantBefore:
                                if (sensor.Points.Any())
                                {
                                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[0]), sensor.Points.Values[0]));
                                    for (int i = 1; i <= sensor.Points.Count - 1; i++)
                                    {
                                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[i - 1]), sensor.Points.Values[i]));
                                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(sensor.Points.Dates[i]), sensor.Points.Values[i]));
                                    }
                                }
                                break;
                        }
                        plotModel.Series.Add(series);
                    }
                }
            }

            DatasetPlotModel = plotModel;
            OnPropertyChanged(() => DatasetPlotModel);
        }

        #endregion
    }
}
