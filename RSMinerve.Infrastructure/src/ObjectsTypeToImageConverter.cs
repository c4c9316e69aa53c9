using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Gives the image of an object type: the application's DataTemplate under the key "Xaml" + the type's name
    /// (see ObjectImages.xaml).
    /// </summary>
    public class ObjectsTypeToImageConverter : IValueConverter
    {
        public static DataTemplate GetImage(ObjectsType type)
        {
            return Application.Current?.TryFindResource("Xaml" + type) as DataTemplate;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is ObjectsType type ? GetImage(type) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
