/*
 * Builds the HM visualization user control from its XAML. The code-behind adds nothing beyond
 * that.
 */
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for HMVisualizationView.xaml
    /// </summary>
    public partial class HMVisualizationView : UserControl
    {
        public HMVisualizationView()
        {
            InitializeComponent();
        }
    }
}
