/*
 * Holds one hydro-object parameter for calibration. It copies the parameter's name, range, value
 * and units at construction and exposes them as strings for binding, converting between the
 * parameter unit and the custom unit. Three flags pick the calibration start value: FromModel,
 * IsRandom and IsInitial. Each setter writes the other two flags' fields so that exactly one ends
 * up true, with IsInitial taking over when the other two are cleared. IsSelected gates editing:
 * unselected parameters show "-" for their range and ignore input. EnabledFromModel, recomputed
 * from the selection and zone flags, decides whether FromModel may be chosen.
 */
using RSMinerve.RS.HydroObjects.Base;
using System;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
namespace RSMinerve.RS.Tools.Calibration
{
    public class CalibrationParameter : BindableBase
    {
        public CalibrationParameter()
        {
            Parameter = new Parameter();
            Type = CategoryEnum.Undefined;
        }

        public CalibrationParameter(Parameter parameter, ObjectsType tipo)
        {
            // Every field below is read from parameter, so null is rejected up front.
            if (parameter == null) throw new ArgumentNullException("parameter");

            Parameter = parameter;
            Name = parameter.Name;
            minValue = parameter.Min;
            maxValue = parameter.Max;
            parameterValue = parameter.Value;
            // Both start from the same value, but ValueModel edits parameterValue and InitialValue
            // edits initialValue, so they can diverge.
            initialValue = parameter.Value;
            customUnit = parameter.CustomUnit;
            parameterUnit = parameter.Unit;
            Type = parameter.Type;
            Tipo = tipo;
        }

        public Parameter Parameter { get; private set; }

        public string Name { get; private set; }

        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                SetProperty(ref isSelected, value);
                // Deselecting asks for FromModel. It sticks only if the cached enabledFromModel
                // field is true; otherwise the setter stores false.
                if (!value)
                {
                    FromModel = true;
                }

                // Several of these getters depend on isSelected, so bound views must re-read them
                // to switch between values and "-".
                OnPropertyChanged(() => CustomMinValue);
                OnPropertyChanged(() => CustomMaxValue);
                OnPropertyChanged(() => IsRandom);
                OnPropertyChanged(() => FromModel);
                OnPropertyChanged(() => EnabledFromModel);
                OnPropertyChanged(() => ExistsDifferentZones);
            }
        }

        private bool randomInitialValue;

        public bool IsRandom
        {
            get { return randomInitialValue; }
            set
            {
                // An unselected parameter cannot be random; any request is stored as false.
                if (isSelected)
                {

                    SetProperty(ref randomInitialValue, value);

                }
                else
                {
                    SetProperty(ref randomInitialValue, false);

                }



                // Fields are written directly rather than through the other setters, to avoid
                // their cascades. Random on clears the other two choices; random off falls back to
                // IsInitial unless FromModel is already set.
                if (randomInitialValue)
                {
                    fromModel = false;
                    isInitial = false;
                }
                else
                {
                    if (!fromModel)
                    {
                        isInitial = true;
                    }
                }

                OnPropertyChanged(() => FromModel);
                OnPropertyChanged(() => InitialValue);
                OnPropertyChanged(() => IsInitial);
            }
        }

        private bool fromModel = true;

        public bool FromModel
        {
            get { return fromModel; }
            set
            {
                // If the model value is not allowed, per the field cached by the EnabledFromModel
                // getter, the request is stored as false.
                if (enabledFromModel)
                {
                    SetProperty(ref fromModel, value);
                }
                else
                {
                    SetProperty(ref fromModel, false);
                }

                // Mirrors IsRandom: FromModel on clears the others, and off falls back to
                // IsInitial when random is also off.
                if (fromModel)
                {
                    randomInitialValue = false;
                    isInitial = false;
                }
                else
                {
                    if (!randomInitialValue)
                    {
                        isInitial = true;
                    }
                }

                OnPropertyChanged(() => IsRandom);
                OnPropertyChanged(() => InitialValue);
                OnPropertyChanged(() => IsInitial);
            }
        }

        private bool isInitial;

        public bool IsInitial
        {
            get { return isInitial; }
            set
            {
                SetProperty(ref isInitial, value);

                // Choosing IsInitial clears the others through their setters. Clearing it while
                // neither of them is set is undone, so IsInitial can only be left by picking
                // FromModel or IsRandom.
                if (isInitial)
                {
                    FromModel = false;
                    IsRandom = false;
                }
                else if (!fromModel & !randomInitialValue)
                {
                    SetProperty(ref isInitial, true);
                }


                OnPropertyChanged(() => FromModel);
                OnPropertyChanged(() => IsRandom);
                OnPropertyChanged(() => InitialValue);

            }
        }

        /// <summary>
        /// When true and the parameter is selected, EnabledFromModel depends on both zone flags
        /// instead of being simply allowed.
        /// </summary>
        private bool neverEnabledFromModel;

        public bool NeverEnabledFromModel
        {
            get { return neverEnabledFromModel; }
            set { SetProperty(ref neverEnabledFromModel, value); }
        }

        private bool enabledFromModel = true;

        public bool EnabledFromModel
        {
            get
            {
                // Each read recomputes and caches enabledFromModel. Example: neverEnabled and
                // selected, differentZones true, sameValueDZones false: FromModel is forced off,
                // which moves the choice to IsInitial or IsRandom, and false is returned.
                if (neverEnabledFromModel & isSelected)
                {
                    if (sameValueDZones & differentZones)
                    {
                        enabledFromModel = true;
                        return enabledFromModel;
                    }
                    else
                    {
                        FromModel = false;
                        enabledFromModel = false;
                        return enabledFromModel;
                    }
                }
                else
                {
                    enabledFromModel = true;

                    // Without the never flag, the model value is allowed exactly while the
                    // parameter is selected.
                    if (!isSelected) enabledFromModel = false;

                    return enabledFromModel;
                }
            }
            // A stored value only lasts until the getter is read again and recomputes it.
            set { SetProperty(ref enabledFromModel, value); }
        }

        private double minValue;

        public string CustomMinValue
        {
            get
            {
                // minValue is kept in the parameter unit and converted to the custom unit only for
                // display.
                return isSelected ? RSApplication.ToInvariantString(Units.Instance.Convert(minValue, parameterUnit, customUnit)) : "-";
            }
            set
            {
                if (isSelected)
                {
                    double b;

                    // Input is parsed as invariant text and converted back to the parameter unit.
                    // If parsing or conversion fails, 0 is stored and the view is refreshed. Valid
                    // input raises no notification.
                    try
                    {
                        b = RSApplication.DoubleFromInvariantString(value);
                        minValue = Units.Instance.Convert(b, customUnit, parameterUnit);
                    }
                    catch
                    {
                        minValue = 0;
                        OnPropertyChanged(() => CustomMinValue);
                    }
                }
                else
                {
                    // Unselected: input is discarded and the view is refreshed back to "-".
                    OnPropertyChanged(() => CustomMinValue);
                }
            }
        }

        private double maxValue;

        public string CustomMaxValue
        {
            get
            {
                return isSelected ? RSApplication.ToInvariantString(Units.Instance.Convert(maxValue, parameterUnit, customUnit)) : "-";
            }
            set
            {
                if (isSelected)
                {
                    try
                    {
                        double b;
                        b = RSApplication.DoubleFromInvariantString(value);
                        maxValue = Units.Instance.Convert(b, customUnit, parameterUnit);
                    }
                    catch
                    {
                        maxValue = 0;
                        OnPropertyChanged(() => CustomMaxValue);
                    }
                }
                else
                {
                    OnPropertyChanged(() => CustomMaxValue);
                }
            }
        }

        /// <summary>
        /// Same rules as CustomMinValue but without unit conversion: it reads and writes minValue
        /// in the parameter unit, and its notifications name CustomMinValue, which shares that
        /// field.
        /// </summary>
        public string MinValue
        {
            get
            {
                return isSelected ? RSApplication.ToInvariantString(minValue) : "-";
            }
            set
            {
                if (isSelected)
                {
                    double b;

                    try
                    {
                        b = RSApplication.DoubleFromInvariantString(value);
                        minValue = b;
                    }
                    catch
                    {
                        minValue = 0;
                        OnPropertyChanged(() => CustomMinValue);
                    }
                }
                else
                {
                    OnPropertyChanged(() => CustomMinValue);
                }
            }
        }

        /// <summary>
        /// The unconverted counterpart of CustomMaxValue over the same maxValue field.
        /// </summary>
        public string MaxValue
        {
            get
            {
                return isSelected ? RSApplication.ToInvariantString(maxValue) : "-";
            }
            set
            {
                if (isSelected)
                {
                    double d;

                    try
                    {
                        d = RSApplication.DoubleFromInvariantString(value);
                        maxValue = d;
                    }
                    catch
                    {
                        maxValue = 0;
                        OnPropertyChanged(() => CustomMaxValue);
                    }
                }
                else
                {
                    OnPropertyChanged(() => CustomMaxValue);
                }
            }
        }

        /// <summary>
        /// Both are captured once in the constructor; the parameterless constructor leaves them
        /// Undefined.
        /// </summary>
        private readonly UnitEnum customUnit = UnitEnum.Undefined;
        private readonly UnitEnum parameterUnit = UnitEnum.Undefined;

        private double parameterValue;

        private double initialValue;

        public string InitialValue
        {
            // Shown and accepted only while neither FromModel nor IsRandom is set, which by the
            // flag rules means IsInitial is chosen; otherwise it reads "-" and input is ignored.
            get { return randomInitialValue | fromModel ? "-" : RSApplication.ToInvariantString(Units.Instance.Convert(initialValue, parameterUnit, customUnit)); }
            set
            {
                if (!(randomInitialValue | fromModel))
                {
                    double d;

                    try
                    {
                        d = RSApplication.DoubleFromInvariantString(value);
                        initialValue = Units.Instance.Convert(d, customUnit, parameterUnit);
                    }
                    catch
                    {
                        initialValue = 0;
                        OnPropertyChanged(() => InitialValue);
                    }
                }
                else
                {
                    OnPropertyChanged(() => InitialValue);
                }
            }
        }

        /// <summary>
        /// Presented in the custom unit, stored in the parameter unit; the setter converts back
        /// before storing and notifying.
        /// </summary>
        public double ValueModel
        {
            get { return Units.Instance.Convert(parameterValue, parameterUnit, customUnit); }
            set { SetProperty(ref parameterValue, Units.Instance.Convert(value, customUnit, parameterUnit)); }
        }

        public UnitEnum CustomUnit
        {
            get
            {
                UnitEnum u;

                // A preferred unit for this category in Settings.PreferenceUnits takes precedence
                // over the unit captured from the parameter. The conversions in this class still
                // use the captured customUnit field.
                if (Settings.PreferenceUnits.TryGetValue(Type, out u))
                {
                    return u;
                }
                else
                {
                    return customUnit;
                }
            }
        }

        public CategoryEnum Type { get; private set; }

        public ObjectsType Tipo { get; private set; }

        private bool differentZones;

        public bool DifferentZones
        {
            get { return differentZones; }
            set
            {
                SetProperty(ref differentZones, value);
                // The EnabledFromModel getter reads differentZones, so bound views are told to
                // re-query it.
                OnPropertyChanged(() => EnabledFromModel);
            }
        }

        private bool existsDifferentZones;

        public bool ExistsDifferentZones
        {
            // Reads false whenever the parameter is unselected, whatever was stored; the
            // IsSelected setter re-notifies it.
            get { return IsSelected && existsDifferentZones; }
            set { SetProperty(ref existsDifferentZones, value); }
        }

        private bool sameValueDZones;

        public bool SameValueDZones
        {
            get { return sameValueDZones; }
            set { SetProperty(ref sameValueDZones, value); }
        }
    }
}
