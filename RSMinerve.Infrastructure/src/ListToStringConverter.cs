/*
 * One-way converter that joins a list of Parameter objects into one line of text, writing each one
 * as its type and custom long name and separating entries with slashes.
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
    public class ListToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // This check runs after the null test, so null yields an empty string for any target
            // type. Otherwise a target that is not a string throws.
            if (targetType != typeof(string)) throw new InvalidOperationException("The target must be a string");

            // This is a direct cast: any non-null value that is not a List<Parameter> throws
            // InvalidCastException.
            List<Parameter> parameters = (List<Parameter>)value;
            if (parameters.Count == 0)
            {
                // An empty list gives a placeholder rather than an empty string.
                return "(No data)";
            }
            else
            {
                var text = string.Empty;
                // Example: two parameters of types A and B, with long names x and y, give "A - x /
                // B - y". The " / " separator is only placed before the second and later entries.
                for (int i = 0, loopTo = parameters.Count - 1; i <= loopTo; i++)
                {
                    if (i == 0)
                    {
                        text = text + parameters[i].Type.ToString() + " - " + parameters[i].CustomLongName;
                    }
                    else
                    {
                        text = text + " / " + parameters[i].Type.ToString() + " - " + parameters[i].CustomLongName;
                    }
                }

                return text;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
