using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for ModelCreationView.xaml
    /// </summary>
    public partial class ModelCreationView : UserControl
    {
        /// <summary>
        /// Same behaviour as CompleteModelLinksView: cells can't be selected and RSFID is hidden.
        /// </summary>
        public ModelCreationView()
        {
            InitializeComponent();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears the selection straight away, so the grid only shows data.
            mDataGridView.UnselectAllCells();
        }

        //Cette méthode sert à supprimer la colonne du RSFID qui n'est pas nécessaire pour l'utilisateur
        private void mDataGridView_AutoGeneratingColumn(
            object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Cancelling here stops the RSFID column from being generated, while the data in the
            // rows is left unchanged.
            if (e.PropertyName == "RSFID")
            {
                e.Cancel = true;
            }
        }
    }
}
