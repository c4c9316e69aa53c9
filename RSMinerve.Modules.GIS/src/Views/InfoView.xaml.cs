/*
 * Builds the info window from its XAML markup. The code-behind holds no behavior beyond
 * initialization.
 */
using RSMinerve.Modules.GIS.ViewModels;
using System.Windows;
using System.Windows.Controls;


namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for InfoView.xaml
    /// </summary>
    public partial class InfoView : Window
    {
        public InfoView()
        {
            InitializeComponent();
            
        }
    }
}
