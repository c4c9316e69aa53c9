/*
 * Holds the optimization settings for one planner's rule output: which parameters are enabled and
 * their min/max bounds. The Spec and B bounds are stored in the output's base unit and exposed
 * again through "Custom" properties converted to its custom unit. The A bounds have no converted
 * form.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Text;

namespace RSMinerve.RS.Tools.Optimization
{
    public class OutputOpt : BindableBase
    {

        /// <summary>
        /// Rule must not be null, because IsSpecValueEnabled and every Custom getter read
        /// Rule.FromValue or Rule.Output. The minimum bounds keep their default of 0, so the
        /// initial ranges are 0–100, 0–1 and 0–50.
        /// </summary>
        public OutputOpt(string plannerName, Guid plannerGuid, Rule rul)
        {
            Rule = rul;

            PlannerName = plannerName;

            PlannerGuid = plannerGuid;

            MaxSpecValue = 100;

            MaxAValue = 1;

            MaxBValue = 50;
        }

        #region Properties

        public string PlannerName { get; private set; }

        public Guid PlannerGuid { get; private set; }

        public Rule Rule { get; private set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                SetProperty(ref _isChecked, value); 
                // IsSpecValueEnabled is computed from IsChecked and has no setter, so bound views
                // refresh it only through this explicit notification.
                OnPropertyChanged(() => IsSpecValueEnabled);
            }
        }

        public bool IsSpecValueChecked { get; set; }

        public bool IsSpecValueEnabled 
        {
            get { return IsChecked && Rule.FromValue; }
        }

        public double MinSpecValue { get; set; }

        /// <summary>
        /// Reads convert the stored base-unit value to the custom unit. Writes convert back before
        /// storing, so MinSpecValue always stays in Rule.Output.Unit.
        /// </summary>
        public double MinCustomSpecValue
        {
            get { return Units.Instance.Convert(MinSpecValue, Rule.Output.Unit, Rule.Output.CustomUnit); }
            set 
            {
                try
                {
                    var val = Convert.ToDouble(value);
                    MinSpecValue = Units.Instance.Convert(val, Rule.Output.CustomUnit, Rule.Output.Unit);
                }
                catch { MinSpecValue = 0; }
                // Only the Custom property is announced here; MinSpecValue is an auto-property and
                // raises no change of its own.
                OnPropertyChanged(() => MinCustomSpecValue);
            }
        }

        public double MaxSpecValue { get; set; }

        public double MaxCustomSpecValue
        {
            get { return Units.Instance.Convert(MaxSpecValue, Rule.Output.Unit, Rule.Output.CustomUnit); }
            set
            {
                try
                {
                    var val = Convert.ToDouble(value);
                    MaxSpecValue = Units.Instance.Convert(val, Rule.Output.CustomUnit, Rule.Output.Unit);
                }
                catch { MaxSpecValue = 0; }
                OnPropertyChanged(() => MaxCustomSpecValue);
            }
        }

        public bool IsAChecked { get; set; }

        /// <summary>
        /// The A bounds are stored and bound exactly as entered, with no unit conversion.
        /// </summary>
        public double MinAValue { get; set; }

        public double MaxAValue { get; set; }

        public bool IsBChecked { get; set; }

        public double MinBValue { get; set; }

        /// <summary>
        /// Uses the same convert-on-read, convert-back-on-write pattern as MinCustomSpecValue, with
        /// a reset to 0 on failure.
        /// </summary>
        public double MinCustomBValue
        {
            get { return Units.Instance.Convert(MinBValue, Rule.Output.Unit, Rule.Output.CustomUnit); }
            set
            {
                try
                {
                    var val = Convert.ToDouble(value);
                    MinBValue = Units.Instance.Convert(val, Rule.Output.CustomUnit, Rule.Output.Unit);
                }
                catch { MinBValue = 0; }
                OnPropertyChanged(() => MinCustomBValue);
            }
        }

        public double MaxBValue { get; set; }

        public double MaxCustomBValue
        {
            get { return Units.Instance.Convert(MaxBValue, Rule.Output.Unit, Rule.Output.CustomUnit); }
            set
            {
                try
                {
                    var val = Convert.ToDouble(value);
                    MaxBValue = Units.Instance.Convert(val, Rule.Output.CustomUnit, Rule.Output.Unit);
                }
                catch { MaxBValue = 0; }
                OnPropertyChanged(() => MaxCustomBValue);
            }
        }
        #endregion

    }
}
