/*
 * Wraps an Indicator so a view can edit its Value as a weight; setting Weight writes straight into
 * the wrapped indicator and then notifies listeners.
 */
using RSMinerve.Base;
using System;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
namespace RSMinerve.RS.Tools.Calibration
{
    public class CalibrationIndicator : BindableBase
    {
        private readonly Indicator indicator;

        public delegate void EventHandler(object sender, EventArgs e);

        public CalibrationIndicator(Indicator indicator)
        {
            this.indicator = indicator;
        }

        public Indicator Indicator
        {
            get
            {
                return indicator;
            }
        }

        public double Weight
        {
            get { return indicator.Value; }
            set
            {
                indicator.Value = value;
                OnPropertyChanged(() => Weight);

                // Bindings are always notified, but IsWeightChanged fires only on a non-background
                // thread, so background updates reach the indicator silently.
                if (IsWeightChanged != null && !System.Threading.Thread.CurrentThread.IsBackground) IsWeightChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsWeightChanged;
    }
}
