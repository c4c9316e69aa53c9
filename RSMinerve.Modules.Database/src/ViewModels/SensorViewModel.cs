/*
 * Wraps one Sensor as a leaf node in the database tree, offering delete, cut and copy commands and
 * a time-series chart of its points. Delete and cut are forwarded to the parent StationViewModel,
 * which changes the model. Cut and copy put their result on the shared static
 * DatabaseViewModel.ClipBoard. The chart is rebuilt on every read of SensorPlotModel, and any
 * sensor property change raises a change notification for it so the view re-reads it.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;
using System;
using System.ComponentModel;
using System.Linq;

namespace RSMinerve.Modules.Database.ViewModels
{
    public class SensorViewModel : TreeViewItemViewModel, IDatabaseTreeViewItem

    {
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// The sensor must not be null; the PropertyChanged subscription made here stays until
        /// DeleteAll removes it.
        /// </summary>
        public SensorViewModel(Sensor sensor, StationViewModel parentStation, IEventAggregator eventAggregator)
            : base(parentStation, true)
        {
            Sensor = sensor ?? throw new ArgumentNullException("sensor");
            this.eventAggregator = eventAggregator;
            sensor.PropertyChanged += OnSensorChanged;
        }
        public string Name => Sensor != null ? Sensor.Name : string.Empty;

        public Sensor Sensor { get; private set; }

        public new bool IsSelected
        {
            get { return base.IsSelected; }
            set { base.IsSelected = value; }
        }

        /// <summary>
        /// Builds a new PlotModel on each get, so it always reflects the sensor's current points
        /// and settings.
        /// </summary>
        public PlotModel SensorPlotModel => GeneratePlotModel();

        private DelegateCommand deleteCommand;
        /// <summary>
        /// Created on first access and reused afterwards; the same lazy pattern is used for the cut
        /// and copy commands.
        /// </summary>
        public DelegateCommand DeleteCommand =>
            deleteCommand ?? (deleteCommand = new DelegateCommand(DeleteExecute, CanDeleteExecute));

        private DelegateCommand cutCommand;
        public DelegateCommand CutCommand =>
            cutCommand ?? (cutCommand = new DelegateCommand(Cut, CanCut));

        private DelegateCommand copyCommand;
        public DelegateCommand CopyCommand =>
            copyCommand ?? (copyCommand = new DelegateCommand(Copy, CanCopy));

        /// <summary>
        /// A sensor has no children, so insert and paste are never offered on this node.
        /// </summary>
        public bool CanInsertExecute()
        {
            return false;
        }

        public void InsertExecute()
        {

        }

        public bool CanDeleteExecute()
        {
            return true;
        }

        public void DeleteExecute()
        {
            ((StationViewModel)Parent).Delete(this);
        }

        public bool CanCut()
        {
            return true;
        }

        /// <summary>
        /// The live sensor object, not a copy, goes on the clipboard before it is removed from its
        /// station.
        /// </summary>
        public void Cut()
        {
            DatabaseViewModel.ClipBoard = Sensor;
            ((StationViewModel)Parent).Remove(this);
        }

        public bool CanCopy()
        {
            return true;
        }

        /// <summary>
        /// Copy stores a clone rather than the live sensor, unlike Cut.
        /// </summary>
        public void Copy()
        {
            DatabaseViewModel.ClipBoard = Sensor.Clone();
        }

        public bool CanPaste()
        {
            return false;

        }

        public void Paste()
        {

        }

        /// <summary>
        /// Draws one line series whose shape depends on the interpolation mode; any other mode adds
        /// no series, leaving only the axes.
        /// </summary>
        private PlotModel GeneratePlotModel()
        {
            var plotModel1 = new PlotModel
            {
                Title = Sensor.Category.GetEnumDescription()
            };

            switch(Sensor.InterpolationMode)
            {
                case InterpolationModeEnum.Linear:
                    var lineSerie1 = new LineSeries
                    {
                        Title = Sensor.Name,
                        TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                    };

                    foreach(var keyValue in Sensor.Points)
                    {
                        lineSerie1.Points.Add(new DataPoint(DateTimeAxis.ToDouble(keyValue.Key), keyValue.Value));
                    }

                    plotModel1.Series.Add(lineSerie1);
                    break;

                case InterpolationModeEnum.ConstantAfter:
                    var lineSerie = new LineSeries
                    {
                        Title = Sensor.Name,
                        TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                    };

                    if(Sensor.Points.Any())
                    {
                        lineSerie.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[0]), Sensor.Points.Values[0]));
                        // Draws each value held from its date to the next one: for
                        // (t0,5),(t1,7),(t2,9) it adds (t0,5),(t0,5),(t1,5),(t1,7),(t2,7).
                        for(int i = 0; i <= Sensor.Points.Count - 2; i++)
                        {
                            lineSerie.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[i]), Sensor.Points.Values[i]));
                            lineSerie.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[i + 1]), Sensor.Points.Values[i]));
                        }
                    }

                    plotModel1.Series.Add(lineSerie);
                    break;

                case InterpolationModeEnum.ConstantBefore:
                    var lineSerie2 = new LineSeries
                    {
                        Title = Sensor.Name,
                        TrackerFormatString = "{0}\n{1}: {2:dd.MM.yyyy HH:mm:ss}\n{3}: {4:0.###}"
                    };

                    if(Sensor.Points.Any())
                    {
                        lineSerie2.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[0]), Sensor.Points.Values[0]));
                        // Draws each value over the interval ending at its own date: for
                        // (t0,5),(t1,7),(t2,9) it adds (t0,5),(t0,7),(t1,7),(t1,9),(t2,9).
                        for(int i = 1; i <= Sensor.Points.Count - 1; i++)
                        {
                            lineSerie2.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[i - 1]), Sensor.Points.Values[i]));
                            lineSerie2.Points.Add(new DataPoint(DateTimeAxis.ToDouble(Sensor.Points.Dates[i]), Sensor.Points.Values[i]));
                        }
                    }

                    plotModel1.Series.Add(lineSerie2);
                    break;
            }            

            var linearAxis1 = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Sensor.Category.GetEnumDescription(),
                Unit = Sensor.Unit.GetEnumDescription()
            };

            plotModel1.Axes.Add(linearAxis1);

            var dateTimeAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time"                
            };

            plotModel1.Axes.Add(dateTimeAxis);
            return plotModel1;
        }

        public void DeleteAll()
        {
           // The handler is detached before disposal so that changes raised during or after
           // Dispose no longer reach this view model.
           Sensor.PropertyChanged -= OnSensorChanged;
            Sensor.Dispose();
        }

        private void OnSensorChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every sensor property change can alter the chart, so the plot is always
            // re-announced.
            OnPropertyChanged(() => SensorPlotModel);
            // The tree shows Name, which reads the sensor's.
            if (e.PropertyName == "Name") OnPropertyChanged(() => Name);
        }
    }
}
