using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;

namespace RSMinerve.Modules.Selection.ViewModels
{
    /// <summary>
    /// A node of the database tree: a group, a dataset, a station or a sensor. The children (the
    /// items one level down) are made on the first read of Children, so the tree is built only as
    /// far as it is shown or searched.
    /// </summary>
    public class DatabaseItemViewModel : BindableBase
    {
        private ObservableCollection<DatabaseItemViewModel> children;
        private bool isExpanded;
        private bool isSelected;
        private bool isChecked;

        public DatabaseItemViewModel(object item, DatabaseItemViewModel parent)
        {
            Item = item;
            Parent = parent;
        }

        public object Item { get; private set; }

        public DatabaseItemViewModel Parent { get; private set; }

        public ObservableCollection<DatabaseItemViewModel> Children
        {
            get
            {
                if (children == null)
                {
                    children = new ObservableCollection<DatabaseItemViewModel>();
                    foreach (var child in ChildItems())
                    {
                        children.Add(new DatabaseItemViewModel(child, this));
                    }
                }
                return children;
            }
        }

        private IEnumerable ChildItems()
        {
            if (Item is Group group) return group.Datasets;
            if (Item is Dataset dataset) return dataset.Stations;
            if (Item is Station station) return station.Sensors;
            return new object[0];
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { SetProperty(ref isExpanded, value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set { SetProperty(ref isChecked, value); }
        }
    }
}
