/*
 * Picks the template for entries of a station search list. It returns null when the container is
 * not a FrameworkElement or the item is null, WaitTemplate for any string item, and
 * SearchedStationTemplate for every other item, whatever its type.
 */
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.Database.Selectors
{
    public class SearchedStationTemplateSelector : DataTemplateSelector
    {
        public DataTemplate WaitTemplate { get; set; }

        public DataTemplate SearchedStationTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            if (element == null || item == null)
            {
                return null;
            }
            else if (item is string)
            {
                return this.WaitTemplate;
            }
            else
            {
                return this.SearchedStationTemplate;
            }
        }
    }
}
