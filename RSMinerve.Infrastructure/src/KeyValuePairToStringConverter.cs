/*
 * One-way converter that shows a string-keyed flag pair as its key, appending " (New)" when the
 * flag is true. Any other value, including null, becomes an empty string.
 */
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    public class KeyValuePairToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value is KeyValuePair<string, bool>)
            {
                KeyValuePair<string, bool> kvp = (KeyValuePair<string, bool>)value;
                // Example: ("Basin", true) gives "Basin (New)" and ("Basin", false) gives "Basin".
                if (kvp.Value) return kvp.Key + " (New)";
                else return kvp.Key;
            }
            else return string.Empty;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Only display is supported, so the result cannot be written back to the source.
            throw new NotImplementedException();
        }

        #endregion
    }
}
