/*
 * Window code-behind for an attribute table. When the grid loads, it hides the grid's last column,
 * and it hides it again each time the view model raises DataTableChanged.
 */
using RSMinerve.Modules.GIS.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.Views
{
    /// <summary>
    /// Interaction logic for AttributeTableView.xaml
    /// </summary>
    public partial class AttributeTableView : Window
    {
        public AttributeTableView()
        {
            InitializeComponent();
        }

        private void MyDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The column of the table already bound is hidden first, then later changes are
            // subscribed. The cast requires an AttributeTableViewModel as DataContext.
            MyDataGrid_DataTableChanged(new object(), new EventArgs());
            ((AttributeTableViewModel)DataContext).DataTableChanged += MyDataGrid_DataTableChanged;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // CloseCommand, run by the same click, hands the edited table back to the layer.
            Close();
        }

        private void MyDataGrid_DataTableChanged(object sender, System.EventArgs e)
        {
            var column = MyDataGrid.Columns.Last();
            column.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
