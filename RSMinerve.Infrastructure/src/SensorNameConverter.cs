/*
 * One-way converter that describes a Station by its first sensor: category description, sensor
 * name and unit description. It returns "(No data)" when the value is not a Station or the station
 * has no sensors.
 */
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    public class SensorNameConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)   {
            if (value is Station)
            {
                Station currentStation = value as Station;
                // Only Sensors[0] is read, so any other sensors never appear in the text.
                if (currentStation.Sensors.Count == 0)
                {
                    return "(No data)";
                }
                else
                {
                    // Example: a first sensor named S, whose category and unit descriptions are C
                    // and U, gives "C / S (U)".
                    return EnumDescriptionConverter.GetEnumDescription(currentStation.Sensors[0].Category) + " / " + currentStation.Sensors[0].Name + " (" + EnumDescriptionConverter.GetEnumDescription(currentStation.Sensors[0].Unit) + ")";
                }
            }
            else
                return "(No data)";
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
