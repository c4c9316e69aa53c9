using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RSMinerve.Modules.Database.ViewModels;

namespace RSMinerve.Modules.Database.Views
{
    /// <summary>
    /// Workspace view of the database, navigated to by DatabaseToolbarView. Shared, so one
    /// instance is reused on every navigation.
    /// </summary>
    [Export("DatabaseView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class DatabaseView : UserControl
    {
        public DatabaseView()
        {
            InitializeComponent();
        }

        [Import]
        public DatabaseViewModel ViewModel
        {
            get { return this.DataContext as DatabaseViewModel; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// The tree's selected item cannot be bound, so each change is handed to the view model.
        /// </summary>
        private void DatabaseTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (ViewModel != null && ViewModel.SetSelectedItemCommand.CanExecute(e.NewValue))
            {
                ViewModel.SetSelectedItemCommand.Execute(e.NewValue);
            }
        }

        /// <summary>
        /// Only a found station is passed on: the wait message and a cleared selection are not.
        /// </summary>
        private void SearchedStationsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel != null && e.AddedItems.OfType<ExtendedStation>().FirstOrDefault() is ExtendedStation station)
            {
                ViewModel.SearchedStation = station;
            }
        }
    }
}
