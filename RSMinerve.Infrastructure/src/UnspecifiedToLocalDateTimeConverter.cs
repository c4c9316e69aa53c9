/*
 * Converts nullable DateTime values for WPF bindings: only Local-kind dates pass through to the
 * view, and dates coming back with an unspecified kind are relabelled as Local.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    public class UnspecifiedToLocalDateTimeConverter : System.Windows.Data.IValueConverter
    {

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {

            DateTime? d = (DateTime?)value;
            if (d.HasValue && (d.Value.Kind == DateTimeKind.Local))
            {
                
                return d.Value;
            }
            // Null, Utc and Unspecified values all fall through to this placeholder text instead
            // of a date.
            return "Select Date";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {

            try
            {
                DateTime? d = (DateTime?)value;
                // SpecifyKind keeps the clock time and only changes the kind, so 10:00 Unspecified
                // becomes 10:00 Local.
                if (d.HasValue && (d.Value.Kind == DateTimeKind.Unspecified))
                    return DateTime.SpecifyKind(d.Value, DateTimeKind.Local);
                if (d.HasValue && (d.Value.Kind == DateTimeKind.Local))
                    return d;
                return null;
            }
            catch
            {
                // UnsetValue tells the binding that no value was produced, as when the cast above
                // meets something that is not a DateTime.
                return System.Windows.DependencyProperty.UnsetValue;
            }

        }

    }
}
