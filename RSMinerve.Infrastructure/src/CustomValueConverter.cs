/*
 * Two-way binding converter that rescales a number between two units held in dependency
 * properties, so SourceUnit and TargetUnit can be set in XAML or code before the binding uses it.
 * Convert goes from source to target unit and ConvertBack from target to source, both through
 * Units.Instance.Convert. A value that cannot be read as a double gives 0 instead of an exception.
 */
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    public class CustomValueConverter : DependencyObject, IValueConverter
    {
        /// <summary>
        /// Both properties are registered as UnitEnum with no metadata, so WPF checks each assigned
        /// value against that type.
        /// </summary>
        private static DependencyProperty SourceUnitProperty = DependencyProperty.Register("SourceUnit", typeof(UnitEnum), typeof(CustomValueConverter));
        private static DependencyProperty TargetUnitProperty = DependencyProperty.Register("TargetUnit", typeof(UnitEnum), typeof(CustomValueConverter));

        /// <summary>
        /// The wrapper is typed object, but SetValue rejects anything that is not a UnitEnum with
        /// an exception.
        /// </summary>
        public object SourceUnit
        {
            get
            {
                return GetValue(SourceUnitProperty);
            }
            set
            {
                SetValue(SourceUnitProperty, value);
            }
        }

        public object TargetUnit
        {
            get
            {
                return GetValue(TargetUnitProperty);
            }
            set
            {
                SetValue(TargetUnitProperty, value);
            }
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                double val = System.Convert.ToDouble(value);
                // A null value converts to 0.0 without an exception, so null shows as zero after
                // conversion.
                return this.TargetUnit == this.SourceUnit ? val : Units.Instance.Convert(val, (UnitEnum)this.SourceUnit, (UnitEnum)this.TargetUnit);
            }
            catch (FormatException)
            {
                // The result is a boxed int, not a double. A string that is not a number lands
                // here.
                return 0;
            }
            catch (InvalidCastException)
            {
                // Reached for values that do not implement IConvertible, and for a unit property
                // whose content cannot be cast to UnitEnum.
                return 0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                double val = System.Convert.ToDouble(value);
                // The units are swapped relative to Convert, so a value edited in the target unit
                // is stored back in the source unit.
                return this.TargetUnit == this.SourceUnit ? val : Units.Instance.Convert(val, (UnitEnum)this.TargetUnit, (UnitEnum)this.SourceUnit);
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
        }
        #endregion
    }
}
