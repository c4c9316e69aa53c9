/*
 * Maps a tree item to a data template according to the type of its view model. Database, group,
 * dataset, station and sensor view models each get the matching template property, checked in that
 * order. The method returns null when the container is not a FrameworkElement, when the item is
 * null, or when the item is none of those five types; a template property that was never set also
 * yields null.
 */
using System.Windows;
using System.Windows.Controls;
using RSMinerve.Modules.Database.ViewModels;

namespace RSMinerve.Modules.Database.Selectors
{
    public class DatabaseTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DatabaseTemplate { get; set; }

        public DataTemplate GroupTemplate { get; set; }

        public DataTemplate DatasetTemplate { get; set; }

        public DataTemplate StationTemplate { get; set; }

        public DataTemplate SensorTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            if (element != null && item != null)
            {
                if (item is DBViewModel)
                    return this.DatabaseTemplate;

                if (item is GroupViewModel)
                    return this.GroupTemplate;

                if (item is DatasetViewModel)
                    return this.DatasetTemplate;

                if (item is StationViewModel)
                    return this.StationTemplate;

                if (item is SensorViewModel)
                    return this.SensorTemplate;
            }
            return null;
        }
    }
}
