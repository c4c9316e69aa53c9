/*
 * Provides tree view-models for a database group and its datasets: a root node wraps a Group and
 * keeps one child node per Dataset. Children are filled lazily on first expansion through
 * LoadChildren. After that they follow the group's Datasets CollectionChanged event, which adds or
 * removes nodes per changed item and rebuilds on any other action. Add and Remove change both the
 * group and the node list.
 */
namespace RSMinerve.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using RSMinerve.DB;

    /// <summary>
    /// Leaf node for one Dataset. The lazy flag still gives it the placeholder child, which the
    /// base class's no-op LoadChildren replaces with nothing on expansion.
    /// </summary>
    public class InputDatasetViewModel : TreeViewItemViewModel
    {
        public InputDatasetViewModel(Dataset dataset, InputGroupViewModel parentGroup)
            : base(parentGroup, true)
        {
            Dataset = dataset;
        }

        public Dataset Dataset { get; private set; }
    }

    public class InputGroupViewModel : TreeViewItemViewModel
    {
        private readonly Group group;

        public InputGroupViewModel(Group group)
            : base(null, true)
        {
            // Null is rejected before subscribing, so the handler below always has a group to
            // read.
            this.group = group ?? throw new ArgumentNullException("group");
            this.group.Datasets.CollectionChanged += OnDatasetsCollectionChanged;
        }

        public Group Group
        {
            get
            {
                // A count mismatch triggers a full rebuild before the group is returned. For
                // example, the placeholder alone (1) against 3 datasets, or 0 children against 2
                // datasets, causes a reload.
                if (Children.Count != group.Datasets.Count)
                {
                    LoadChildren();
                }

                return group;
            }
        }

        protected override void LoadChildren()
        {
            // Clearing first drops the placeholder and any stale nodes, so exactly one node per
            // dataset remains.
            Children.Clear();

            foreach (Dataset dataset in group.Datasets)
            {
                Children.Add(new InputDatasetViewModel(dataset, this));
            }
        }

        public void Add()
        {
            // The group creates the dataset, and the new node is selected and left collapsed.
            InputDatasetViewModel vm = new InputDatasetViewModel(group.NewDataset(), this) { IsExpanded = false, IsSelected = true };
            Children.Add(vm);
        }

        public void Remove(InputDatasetViewModel vm)
        {
            if (vm == null)
            {
                throw new ArgumentNullException("vm");
            }

            // The dataset leaves the model before its node leaves the tree.
            group.RemoveDataset(vm.Dataset);
            Children.Remove(vm);
        }

        public void RemoveAll()
        {
            Children.Clear();
            group.Datasets.Clear();
        }

        private void OnDatasetsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (object newItem in e.NewItems)
                        {
                            Children.Add(new InputDatasetViewModel((Dataset)newItem, this));
                        }

                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        // Each removed dataset is matched by reference to the first node wrapping
                        // it. Datasets with no node, such as while only the placeholder is
                        // present, are skipped.
                        List<InputDatasetViewModel> deleteItems = e.OldItems
                          .Cast<object>()
                          .Select(item => Children.OfType<InputDatasetViewModel>().FirstOrDefault(x => x.Dataset == item))
                          .Where(deleteItem => deleteItem != null)
                          .ToList();

                        foreach (InputDatasetViewModel vm in deleteItems)
                        {
                            Children.Remove(vm);
                        }

                        break;
                    }

                // Reset, Replace and Move are not tracked item by item, so the whole list is
                // rebuilt from the group.
                default:
                    {
                        LoadChildren();
                        break;
                    }
            }
        }
    }
}
