/*
 * Binding converter that maps a category value to whatever CategoryUnits.Units returns for it. It
 * works one way only, because ConvertBack throws.
 */
using RSMinerve.Base;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Infrastructure
{
    public class CategoryToUnitsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // A null value, or any value that is not a CategoryEnum, is treated as Flow, so
            // CategoryUnits.Units never receives null.
            return CategoryUnits.Units(value as CategoryEnum? ?? CategoryEnum.Flow);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
