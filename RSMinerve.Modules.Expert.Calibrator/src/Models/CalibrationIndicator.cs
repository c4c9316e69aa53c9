/*
 * Exposes an Indicator's Value as a bindable weight. Setting it writes straight into the wrapped
 * indicator, raises a property-change notification, and may raise IsWeightChanged.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Linq.Expressions;
using System.Threading;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    public class CalibrationIndicator : BindableBase
    {
        #region Fields
        private Indicator indicator;
        #endregion

        #region Public properties
        public Indicator Indicator
        {
            get
            {
               return this.indicator;
            }
        }

        public double Weight
        {
            get
            {
                return indicator.Value;
            }
            set
            {
                // The weight lives only in the wrapped indicator, so other holders of that
                // Indicator see the change.
                indicator.Value = value;
                OnPropertyChanged(() => Weight);

                // Sets made on background threads still notify bindings but skip IsWeightChanged
                // subscribers.
                if (IsWeightChanged != null && !Thread.CurrentThread.IsBackground)
                    IsWeightChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        public CalibrationIndicator(Indicator indicator)
        {
            this.indicator = indicator;
        }

        public delegate void EventHandler(object sender, EventArgs e);
        public event EventHandler IsWeightChanged;
    }
}
