using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RSMinerve.DB
{
    /// <summary>
    /// Convertisseur de TimeSpan en string
    /// </summary>
    public class TimeSpanToStringConverter : IValueConverter
    {
        /// <summary>
        /// Converti une TimeSpan en string au format UTC +hh:mm
        /// </summary>
        /// <param name="value">Décalage d'un fuseau horaire UTC exprimé en timespan</param>
        /// <param name="targetType">Type de la variable accueillant le résultat de la conversion</param>
        /// <param name="parameter">Paramètre de la conversion</param>
        /// <param name="culture">Conventions culturelles associées à la conversion</param>
        /// <returns>Représentation en string du décalage par rapport au fuseau UTC</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string result = "UTC";
            // Null or the empty string yield an empty string rather than "UTC".
            if (value == null || value == (object)string.Empty)
            {
                return string.Empty;
            }
            // Any other non-TimeSpan value throws an InvalidCastException.
            TimeSpan ts = (TimeSpan)value;

            if (ts > TimeSpan.Zero)
            {
                result += "+";
            }
            else if (ts < TimeSpan.Zero)
            {
                result += "-";
            }
            else
            {
                // The space keeps zero offsets the same width as signed ones, for example "UTC
                // 00:00" and "UTC+05:30".
                result += " ";
            }
            // The hh format has no sign and drops whole days, which is why the sign is added
            // separately. An offset of -05:30 gives "UTC-05:30".
            result += ts.ToString(@"hh\:mm");
            return result;
        }

        /// <summary>
        /// Opération de conversion non prise en charge
        /// </summary>
        /// <param name="value">Valeur à convertir</param>
        /// <param name="targetType">Type à convertir</param>
        /// <param name="parameter">Paramètre de conversion</param>
        /// <param name="culture">Convention culturelle de conversion</param>
        /// <returns>Lève l'exception <see cref="NotSupportedException"/></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way conversion to text is supported.
            throw new NotSupportedException();
        }
    }
}
