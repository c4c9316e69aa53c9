/*
 * Code-behind for a user control with no MEF attributes; its constructor only builds the content
 * declared in its XAML.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace RSMinerve.Modules.EditingTool.Views
{
    /// <summary>
    /// Logique d'interaction pour InitialConditionsView.xaml
    /// </summary>
    public partial class InitialConditionsView : UserControl
    {
        public InitialConditionsView()
        {
            InitializeComponent();
        }
    }
}
