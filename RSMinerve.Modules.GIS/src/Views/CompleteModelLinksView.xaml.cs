using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for CompleteModelLinksView.xaml
    /// </summary>
    public partial class CompleteModelLinksView : UserControl
    {
        /// <summary>
        /// Selection is cleared on every change and the RSFID column is dropped, so this grid is
        /// display only.
        /// </summary>
        public CompleteModelLinksView()
        {
            InitializeComponent();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears any selection right after it happens, so the user never keeps a highlighted
            // cell.
            mDataGridView.UnselectAllCells();
        }

        //Cette méthode sert à supprimer la colonne du RSFID qui n'est pas nécessaire pour l'utilisateur
        private void mDataGridView_AutoGeneratingColumn(
            object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Matches the property name exactly and case-sensitively, so a renamed RSFID property
            // would show up again.
            if (e.PropertyName == "RSFID")
            {
                e.Cancel = true;
            }
        }
    }
}
