/*
 * Builds the copy-column-values user control from its XAML and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for CopyColumnValuesView.xaml
    /// </summary>
    public partial class CopyColumnValuesView : UserControl
    {
        public CopyColumnValuesView()
        {
            InitializeComponent();

        }
    }
}
