using System.Windows.Controls;

namespace RSMinerve.Controls
{
    /// <summary>
    /// The scroll viewer around the model diagram; the routing system view gives it the focus for
    /// the arrow keys.
    /// </summary>
    public class RSScrollViewer : ScrollViewer
    {
    }
}
