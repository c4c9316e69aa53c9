/*
 * User control code-behind that adds no logic beyond loading its XAML-defined layout in the
 * constructor.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace RSMinerve.Modules.EditingTool.Views
{
    /// <summary>
    /// Logique d'interaction pour ParametersView.xaml
    /// </summary>
    public partial class ParametersView : UserControl
    {
        public ParametersView()
        {
            InitializeComponent();
        }
    }
}
