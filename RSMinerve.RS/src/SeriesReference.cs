using System;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS
{
    /// <summary>
    /// One result series of a selection: an object and one of its result parameters, with the
    /// values loaded for it.
    /// </summary>
    public class SeriesReference : BindableBase, ITimeSeries
    {
        private bool isVisible = true;

        public SeriesReference(HydroObject hydroObject, Parameter parameter)
        {
            HydroObject = hydroObject;
            Parameter = parameter;
            Values = new float[0];
        }

        public SeriesReference(HydroObject hydroObject, Result result) : this(hydroObject, result.Parameter)
        {
        }

        public event EventHandler IsVisibleChanged;

        public event EventHandler OnIsVisibleChanged
        {
            add { IsVisibleChanged += value; }
            remove { IsVisibleChanged -= value; }
        }

        public HydroObject HydroObject { get; private set; }

        public Parameter Parameter { get; private set; }

        /// <summary>
        /// Alert level of the series, in the parameter's unit; 0 when none is set.
        /// </summary>
        public double Threshold { get; set; }

        /// <summary>
        /// Values paired by index with the selection's saved times; empty until loaded, and null
        /// when a dataset holds no data for the series.
        /// </summary>
        public float[] Values { get; set; }

        public string ObjectName { get { return HydroObject == null ? string.Empty : HydroObject.Description; } }

        public string Name { get { return Parameter.Name; } }

        /// <summary>
        /// The name of the variable the series holds.
        /// </summary>
        public string Data { get { return Parameter.Name; } }

        public CategoryEnum Type { get { return Parameter.Type; } }

        public UnitEnum Unit { get { return Parameter.Unit; } }

        public int Count { get { return Values == null ? 0 : Values.Length; } }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (SetProperty(ref isVisible, value))
                {
                    IsVisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
