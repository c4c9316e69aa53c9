/*
 * Holds the settings of a map colouring by simulation result and runs it through DotGis. Showing
 * the panel reads the solver's saved times, clamps the chosen period into them and lists the
 * result names that have one value per saved time. VisualizeCommand is enabled once a result and
 * an ordered period are set. It averages each object's values inside the period, keys the means by
 * object Guid, and hands them to DotGis to load and then colour. The outcome is published as a
 * status notification. ClearCommand undoes the colouring, and both commands raise
 * SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.DotSpatialC;
using RSMinerve.Infrastructure;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// Behind the HM visualisation panel: colours the linked shapes of the layer selected in the
    /// legend with the mean of a simulation result between two dates.
    /// </summary>
    public class HMVisualizationViewModel : BindableBase
    {
        private readonly RSModel rsModel;
        private readonly DotGis dotGis;
        private readonly IEventAggregator aggregatorEvent;
        private bool isVisible;
        private DateTime? minDate;
        private DateTime? maxDate;
        private DateTime? startDate;
        private DateTime? endDate;
        private string selectedResult;
        /// <summary>
        /// Number of classes passed to HydroModelDataLoad; unlike the dates and the result,
        /// changing it does not re-check VisualizeCommand.
        /// </summary>
        private int intervals = 5;
        private InterpolationMethod interpolationMethod = InterpolationMethod.EqualInterval;

        public HMVisualizationViewModel(RSModel rsmodel, DotGis dots, IEventAggregator eventAggregator)
        {
            rsModel = rsmodel ?? throw new ArgumentNullException("rsmodel");
            dotGis = dots ?? throw new ArgumentNullException("dots");
            aggregatorEvent = eventAggregator ?? throw new ArgumentNullException("eventAggregator");
            VisualizeCommand = new DelegateCommand(Visualize, CanVisualize);
            ClearCommand = new DelegateCommand(Clear);
        }

        /// <summary>
        /// Raised after the map colours change, since DotGis then selects the legend's layer.
        /// </summary>
        public event EventHandler SelectionChanged;

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                SetProperty(ref isVisible, value);
                // The results may have changed since the panel was last shown.
                if (value) UpdateResults();
            }
        }

        public DateTime? MinDate { get => minDate; private set => SetProperty(ref minDate, value); }
        public DateTime? MaxDate { get => maxDate; private set => SetProperty(ref maxDate, value); }
        /// <summary>
        /// Each setter that feeds CanVisualize raises CanExecuteChanged, so the Visualize button
        /// follows the period and the result.
        /// </summary>
        public DateTime? StartDate { get => startDate; set { SetProperty(ref startDate, value); VisualizeCommand.RaiseCanExecuteChanged(); } }
        public DateTime? EndDate { get => endDate; set { SetProperty(ref endDate, value); VisualizeCommand.RaiseCanExecuteChanged(); } }
        public ObservableCollection<string> ResultNames { get; } = new ObservableCollection<string>();
        public string SelectedResult { get => selectedResult; set { SetProperty(ref selectedResult, value); VisualizeCommand.RaiseCanExecuteChanged(); } }
        public int Intervals { get => intervals; set => SetProperty(ref intervals, value); }
        public InterpolationMethod InterpolationMethod { get => interpolationMethod; set => SetProperty(ref interpolationMethod, value); }
        public IEnumerable<InterpolationMethod> InterpolationMethods => Enum.GetValues(typeof(InterpolationMethod)).Cast<InterpolationMethod>();

        /// <summary>
        /// Colours of the lowest and highest class, ARGB separated by semicolons.
        /// </summary>
        public string StartColor { get; set; } = "255;255;255;204";
        public string EndColor { get; set; } = "255;8;48;107";

        public DelegateCommand VisualizeCommand { get; }
        public DelegateCommand ClearCommand { get; }

        /// <summary>
        /// Takes the recorded period of the last simulation and the names of the results that
        /// cover it.
        /// </summary>
        private void UpdateResults()
        {
            // With no active project or no saved times, times is empty and both bounds become
            // null.
            DateTime[] times = rsModel.ActiveProject?.Solver.SavedTimes?.GetDateTimes() ?? new DateTime[0];
            MinDate = times.Length > 0 ? times.First() : (DateTime?)null;
            MaxDate = times.Length > 0 ? times.Last() : (DateTime?)null;
            // Out-of-range dates snap to the bounds: saved times from 1 to 31 January and a
            // StartDate of 15 December give 1 January. With no times MinDate is null, the lifted
            // comparisons are false, and a non-null StartDate is kept.
            if (StartDate == null || StartDate < MinDate || StartDate > MaxDate) StartDate = MinDate;
            if (EndDate == null || EndDate < MinDate || EndDate > MaxDate) EndDate = MaxDate;

            string previous = SelectedResult;
            ResultNames.Clear();
            if (times.Length > 0)
            {
                // A result qualifies only if it holds exactly one value per saved time, so
                // Visualize can read value i against times[i]; names repeated across objects are
                // listed once, in order.
                foreach (string name in rsModel.ActiveProject.Model.Objects.GetAllObjects()
                    .SelectMany(ho => ho.Results).Where(r => r.Count == times.Length)
                    .Select(r => r.Parameter.Name).Distinct().OrderBy(n => n))
                {
                    ResultNames.Add(name);
                }
            }
            // The earlier choice survives a refresh while it is still listed; otherwise the first
            // name is taken, or null when the list is empty, which disables Visualize.
            SelectedResult = ResultNames.Contains(previous) ? previous : ResultNames.FirstOrDefault();
        }

        private bool CanVisualize()
        {
            return SelectedResult != null && StartDate != null && EndDate != null && StartDate <= EndDate;
        }

        private void Visualize()
        {
            // Times are read again when the command runs rather than kept from UpdateResults.
            DateTime[] times = rsModel.ActiveProject?.Solver.SavedTimes?.GetDateTimes() ?? new DateTime[0];
            var values = new Dictionary<Guid, double>();
            foreach (HydroObject ho in rsModel.ActiveProject?.Model.Objects.GetAllObjects() ?? Enumerable.Empty<HydroObject>())
            {
                // Only the first result with the chosen name and the full length is used; objects
                // without one get no value.
                Result result = ho.Results.FirstOrDefault(r => r.Parameter.Name == SelectedResult && r.Count == times.Length);
                if (result == null) continue;
                float[] y = result.GetValues();
                // Average over the saved times inside the inclusive period: values 2, 4, 6, 8, 10
                // with the period covering times 1 to 3 give (4 + 6 + 8) / 3 = 6.
                var inPeriod = Enumerable.Range(0, times.Length).Where(i => times[i] >= StartDate && times[i] <= EndDate).Select(i => (double)y[i]).ToList();
                if (inPeriod.Any()) values[ho.Guid] = inPeriod.Average();
            }

            // A shapefile field name holds at most 10 characters.
            string column = SelectedResult.Length > 10 ? SelectedResult.Substring(0, 10) : SelectedResult;
            string message = dotGis.HydroModelDataLoad(column, values, Intervals);
            // An empty message means the data loaded; any other text from HydroModelDataLoad
            // becomes the status and the colouring is skipped.
            if (message == string.Empty)
            {
                dotGis.HydroModelVisualization(column, StartColor, EndColor, InterpolationMethod, 0, 0);
                message = $"{SelectedResult} from {StartDate} to {EndDate} is shown on the map.";
            }
            // Published on success and on failure alike, as is SelectionChanged below.
            aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(message));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Clear()
        {
            // Gives back the layer's symbology from before it was coloured.
            dotGis.ClearScheme();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
