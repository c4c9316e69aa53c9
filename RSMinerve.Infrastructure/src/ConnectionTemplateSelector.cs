using RSMinerve.RS.HydroObjects.Base;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Enables runtime selection of connection templates based on the underlying
    /// connection type.
    /// </summary>
    public class ConnectionTemplateSelector : DataTemplateSelector
    {
        #region Templates

        /// <summary>
        /// Gets or sets the template to use when the item is a <see cref="Link" />.
        /// </summary>
        public DataTemplate LinkTemplate { get; set; }

        /// <summary>
        /// Gets or sets the template to use when the item is a <see cref="Transition" />.
        /// </summary>
        public DataTemplate TransitionTemplate { get; set; }

        #endregion

        /// <summary>
        /// Chooses a <see cref="DataTemplate" /> depending on the kind of connection the given item is.
        /// </summary>
        /// <param name="item">The data-bound object.</param>
        /// <param name="container">The data-bound UI element.</param>
        /// <returns>
        /// A <see cref="DataTemplate" /> or <c>null</c>, if the default data template should be used.
        /// </returns>
        public override DataTemplate SelectTemplate(object item,DependencyObject container)
        {
            // Check for needed parameters.
            if ((container as FrameworkElement) is null || item is null)
                return null;

            // Return correct template depending on connection type.
            if (item is Link)
                return LinkTemplate;
            // Any other connection type gets null, so the default template is used.
            if (item is Transition)
                return TransitionTemplate;
            return null;
        }
    }
}
