using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// One term of the objective function: a value taken from a result series (min, max, average
    /// or the value at the Kth date), converted through ConverterPoints when Convert is set, and
    /// weighted.
    /// </summary>
    public class SerieToObjFunct : BindableBase
    {

        public SerieToObjFunct(SeriesReference seriesReference, DateTime kthDate)
        {
            SeriesReference = seriesReference;

            // Matched by this name when a saved configuration is read.
            ResultName = seriesReference.HydroObject.Description + " - " + seriesReference.Parameter.LongName;

            KthDate = kthDate;

            Weight = 1;

            // The abscissa of the conversion is the series' own value.
            ConverterPoints = new DataPoints();
            ConverterPoints.ParameterX.Initialize(seriesReference.Parameter.Name, seriesReference.Parameter.Type, seriesReference.Parameter.Unit);
        }

        #region Properties

        public SeriesReference SeriesReference { get; private set; }

        public string ResultName { get; private set; }

        public bool Checked { get; set; }

        public double Weight { get; set; }

        public ObjFuncModeEnum SelectedMode { get; set; }

        private ValuesFunctionTypeEnum _selectedValue;
        public ValuesFunctionTypeEnum SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                SetProperty(ref _selectedValue, value);
                OnPropertyChanged(() => IsThDate);
            }
        }

        public bool IsThDate => SelectedValue == ValuesFunctionTypeEnum.Date;

        public DateTime KthDate { get; set; }

        public bool Convert { get; set; }

        public DataPoints ConverterPoints { get; private set; }

        /// <summary>
        /// The term's value from the last run, before weighting.
        /// </summary>
        public double ObjectiveFunction { get; set; }
        #endregion

    }
}
