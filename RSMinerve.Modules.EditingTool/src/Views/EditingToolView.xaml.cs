/*
 * User control exported as a fresh instance per import; MEF sets its view model, which is stored
 * as the data context so its XAML bindings resolve against it.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using RSMinerve.Modules.EditingTool.ViewModels;

namespace RSMinerve.Modules.EditingTool.Views
{
   [Export]
   [PartCreationPolicy(CreationPolicy.NonShared)]   
    public partial class EditingToolView : UserControl
    {
        public EditingToolView()
        {
            InitializeComponent();
        }

        [Import]
        public EditingToolViewModel ViewModel
        {
            get { return DataContext as EditingToolViewModel; }
            set { DataContext = value; }
        }
    }
}
