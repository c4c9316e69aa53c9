/*
 * Builds the model links user control from its XAML, with no further code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for ModelLinksView.xaml
    /// </summary>
    public partial class ModelLinksView : UserControl
    {
        public ModelLinksView()
        {
            InitializeComponent();
        }
    }
}
