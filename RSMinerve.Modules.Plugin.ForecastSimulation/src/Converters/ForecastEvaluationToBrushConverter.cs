/*
 * Maps a forecast evaluation category to a fixed WPF brush for colouring results in one-way
 * bindings. Hits and misses get distinct tints, while true negatives and unevaluated entries stay
 * transparent.
 */
using RSMinerve.Modules.Plugin.ForecastSimulation.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Converters
{
    public class ForecastEvaluationToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not this enum, null included, gets black rather than an exception.
            if (!(value is ForecastEvaluationEnum e)) return Brushes.Black;

            switch (e)
            {
                case ForecastEvaluationEnum.TruePositive:
                    return Brushes.LightGreen;
                case ForecastEvaluationEnum.FalsePositive:
                    return Brushes.LightSalmon;
                case ForecastEvaluationEnum.FalseNegative:
                    return Brushes.LightCoral;
                case ForecastEvaluationEnum.TrueNegative:
                    // True negatives share the transparent brush with NotEvaluated, so neither
                    // stands out from the background.
                    return Brushes.Transparent;
                case ForecastEvaluationEnum.Lag:
                    return Brushes.LightSteelBlue;
                case ForecastEvaluationEnum.NotEvaluated:
                    return Brushes.Transparent;
                // Only reached by undefined numeric values, e.g. (ForecastEvaluationEnum)9, which
                // show as gray.
                default:
                    return Brushes.Gray;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
