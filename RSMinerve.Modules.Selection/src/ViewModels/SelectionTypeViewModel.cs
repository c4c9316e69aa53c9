using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;

namespace RSMinerve.Modules.Selection.ViewModels
{
    /// <summary>
    /// The axis settings of one result category of the plot. Every change is notified, and the
    /// selection view model redraws the plot from it.
    /// </summary>
    public class SelectionTypeViewModel : BindableBase
    {
        private bool isVisible;
        private bool rightAxis;
        private bool reverse;
        private double min;
        private double max;

        public SelectionTypeViewModel(CategoryEnum type)
        {
            Type = type;
        }

        public CategoryEnum Type { get; private set; }

        public bool IsVisible
        {
            get { return isVisible; }
            set { SetProperty(ref isVisible, value); }
        }

        public bool RightAxis
        {
            get { return rightAxis; }
            set { SetProperty(ref rightAxis, value); }
        }

        public bool Reverse
        {
            get { return reverse; }
            set { SetProperty(ref reverse, value); }
        }

        /// <summary>
        /// The preferred unit of the category, as the plotted values are converted to it.
        /// </summary>
        public UnitEnum CustomUnit
        {
            get
            {
                UnitEnum unit;
                return RSMinerve.RS.Settings.PreferenceUnits.TryGetValue(Type, out unit) ? unit : UnitEnum.Undefined;
            }
        }

        /// <summary>
        /// Bounds of the axis. While Max is not above Min (as when both are 0) the bounds are
        /// unset and the plot computes them from the series.
        /// </summary>
        public double Min
        {
            get { return min; }
            set { SetProperty(ref min, value); }
        }

        public double Max
        {
            get { return max; }
            set { SetProperty(ref max, value); }
        }

        /// <summary>
        /// Sets both bounds before notifying, so that a handler of either change never sees the
        /// new minimum with the old maximum.
        /// </summary>
        public void SetMinMax(double min, double max)
        {
            bool minChanged = this.min != min;
            bool maxChanged = this.max != max;
            this.min = min;
            this.max = max;
            if (minChanged) OnPropertyChanged("Min");
            if (maxChanged) OnPropertyChanged("Max");
        }
    }
}
