/*
 * Picks a text brush for a parameter transfer in a one-way binding: red when it has no target
 * index, green when only the source index is missing, black otherwise.
 */
using RSMinerve.RS.Tools.Conversion;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace RSMinerve.Modules.EditingTool.Converters
{
    public class ParameterTransferToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ParameterTransfer parameterTransfer)
            {
                // Target is checked first, so a transfer missing both indices shows red; values
                // that are not transfers, null included, fall through to black.
                if (parameterTransfer.TargetIndex == null)
                    return Brushes.Red;
                else if (parameterTransfer.SourceIndex == null)
                    return Brushes.Green;
                else
                    return Brushes.Black;
            }
            else
                return Brushes.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
