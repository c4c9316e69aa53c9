/*
 * Ribbon group exported as a new instance per import and ordered by its sort hint among views
 * sharing a region; MEF sets its view model, which becomes the data context.
 */
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Regions;
using System.Windows.Controls.Ribbon;
using RSMinerve.Modules.EditingTool.ViewModels;

namespace RSMinerve.Modules.EditingTool.Views
{
    /// <summary>
    /// Logique d'interaction pour EditingToolRibbonGroupView.xaml
    /// </summary>

    [Export]
    [ViewSortHint("03")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class EditingToolRibbonGroupView : RibbonGroup
    {
        public EditingToolRibbonGroupView()
        {
            InitializeComponent();
        }

        [Import]
        public EditingToolViewModel ViewModel
        {
            // Yields null whenever DataContext holds anything other than this view model type.
            get { return DataContext as EditingToolViewModel; }
            set { DataContext = value; }
        }
    }
}
