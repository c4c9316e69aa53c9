/*
 * Code-behind for a user control that only builds its XAML-defined content and declares no MEF
 * export.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace RSMinerve.Modules.EditingTool.Views
{
    /// <summary>
    /// Logique d'interaction pour ConverterView.xaml
    /// </summary>
    public partial class ConverterView : UserControl
    {
        public ConverterView()
        {
            InitializeComponent();
        }
    }
}
