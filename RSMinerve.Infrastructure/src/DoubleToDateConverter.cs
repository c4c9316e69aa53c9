using System;
using System.Globalization;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Shows an OLE Automation date (a double) as a DateTime, and turns an edited DateTime back into that double.
    /// </summary>
    public class DoubleToDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double d ? DateTime.FromOADate(d) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime date) return date.ToOADate();
            return DateTime.TryParse(value as string, culture, DateTimeStyles.None, out date) ? date.ToOADate() : value;
        }
    }
}
