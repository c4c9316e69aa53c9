/*
 * DataGrid whose selection can be bound through SelectedItemsList. The first change of that
 * property copies the bound items into the grid's selection and only then subscribes to
 * SelectionChanged. After that, the grid writes SelectedItems back to the property, and later
 * changes coming from the binding are ignored.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Modules.GIS.ViewModels
{
    public class CustomDataGrid : DataGrid
    {
        private bool initialized;
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(CustomDataGrid),
                new PropertyMetadata(OnSelectedItemsListChanged));
        private void CustomDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedItemsList = SelectedItems;
        }

        public IList SelectedItemsList
        {
            get => (IList)GetValue(SelectedItemsListProperty);
            set
            {
                SetValue(SelectedItemsListProperty, value);
                Focus();
            }
        }

        private static void OnSelectedItemsListChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is CustomDataGrid myDataGridControl)
                myDataGridControl.OnSelectedItemsListChanged();
        }

        private void OnSelectedItemsListChanged()
        {
            if (!initialized)
            {
                // The flag limits the copy to a single run, so writes made by
                // CustomDataGrid_SelectionChanged don't add the items again.
                initialized = true;
                foreach (var item in SelectedItemsList)
                {
                    SelectedItems.Add(item);
                }
                // Subscribing after the copy means the items added above don't trigger an
                // immediate write back to SelectedItemsList.
                SelectionChanged += CustomDataGrid_SelectionChanged;
                Focus();
                if (SelectedItem != null)
                    ScrollIntoView(SelectedItem);
            }
        }
    }
}
