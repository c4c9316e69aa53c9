/*
 * Presents one group as a database tree node whose children are dataset view models. Children are
 * built by LoadChildren and rebuilt by the Group getter when their count differs from the model's
 * datasets. Otherwise the datasets collection handler keeps them in step. Changes are made on the
 * Group model and reach the tree only through that handler. Cut, copy and paste exchange models
 * through DatabaseViewModel.ClipBoard, and only a dataset can be pasted into a group.
 */
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RSMinerve.Modules.Database.ViewModels
{
    public class GroupViewModel : TreeViewItemViewModel, IDatabaseTreeViewItem
    {
        readonly IEventAggregator eventAggregator;

        readonly Group group;

        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException for a null group; all six commands are created once here
        /// rather than on first read.
        /// </summary>
        public GroupViewModel(Group group, DBViewModel parentDatabase, IEventAggregator eventAggregator) : base(parentDatabase, true)
        {
            this.eventAggregator = eventAggregator;
            this.group = group ?? throw new ArgumentNullException("group");

            InsertCommand = new DelegateCommand(InsertExecute, CanInsertExecute);
            DeleteCommand = new DelegateCommand(DeleteExecute, CanDeleteExecute);
            DeleteDatasetsCommand = new DelegateCommand(DeleteDatasetsExecute, CanDeleteDatasetsExecute);
            CutCommand = new DelegateCommand(Cut, CanCut);
            CopyCommand = new DelegateCommand(Copy, CanCopy);
            PasteCommand = new DelegateCommand(Paste, CanPaste);

            this.group.Datasets.CollectionChanged += OnDatasetsCollectionChanged;
            // The tree shows Name, which reads the group's.
            this.group.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") OnPropertyChanged(() => Name); };
        }

        #endregion

        #region Properties

        public string Name => group != null ? group.Name : string.Empty;

        /// <summary>
        /// Reading this rebuilds every child view model whenever the child count differs from the
        /// dataset count.
        /// </summary>
        public Group Group
        {
            get
            {
                if (Children.Count != group.Datasets.Count)
                {
                    LoadChildren();
                }

                return group;
            }
        }

        #endregion

        #region Commands

        public DelegateCommand InsertCommand { get; private set; }

        public DelegateCommand DeleteCommand { get; private set; }

        public DelegateCommand DeleteDatasetsCommand { get; private set; }

        public DelegateCommand CutCommand { get; private set; }

        public DelegateCommand CopyCommand { get; private set; }

        public DelegateCommand PasteCommand { get; private set; }

        #endregion

        #region Protected methods

        /// <summary>
        /// Replaces every child with a new view model per dataset, in the model's order.
        /// </summary>
        protected override void LoadChildren()
        {
            Children.Clear();
            IEnumerable<DatasetViewModel> datasets = group.Datasets.Select(ds => new DatasetViewModel(ds, this, eventAggregator));
            Children.AddRange(datasets);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Only changes the model; the new dataset's view model appears through
        /// OnDatasetsCollectionChanged.
        /// </summary>
        public void Add()
        {
            group.NewDataset();
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Detaches the dataset without calling the view model's DeleteAll, unlike Delete; a
        /// dataset's Cut goes through here, so the cut dataset is not torn down.
        /// </summary>
        public void Remove(DatasetViewModel datasetViewModel)
        {
            if (datasetViewModel == null)
            {
                throw new ArgumentNullException("datasetViewModel");
            }

            group.RemoveDataset(datasetViewModel.Dataset);
        }

        public void Delete(DatasetViewModel datasetViewModel)
        {
            if (datasetViewModel == null)
            {
                throw new ArgumentNullException("datasetViewModel");
            }
            // Read before deletion, since deleting can drop this child through the collection
            // handler; afterwards the previous sibling, or else the first remaining child, is
            // selected.
            int index = Children.IndexOf(datasetViewModel);
            datasetViewModel.DeleteAll();
            group.DeleteDataset(datasetViewModel.Dataset);

            if (index > 0)
            {
                Children[index - 1].IsSelected = true;
            }
            else if (Children.Any())
            {
                Children.First().IsSelected = true;
            }
        }

        /// <summary>
        /// Cascades DeleteAll to each dataset view model only when HasDummyChild is false, then
        /// detaches the handler before disposing the group so changes raised while disposing are
        /// not handled here.
        /// </summary>
        public void DeleteAll()
        {
            if (!HasDummyChild)
            {
                foreach (TreeViewItemViewModel vm in Children)
                {
                    DatasetViewModel datasetViewModel = (DatasetViewModel)vm;
                    datasetViewModel.DeleteAll();
                }
            }

            group.Datasets.CollectionChanged -= OnDatasetsCollectionChanged;
            group.Dispose();
        }

        #endregion

        #region Command implementation

        public bool CanInsertExecute() { return true; }
        public void InsertExecute() { IsExpanded = true; IsSelected = false; Add(); }

        public static bool CanDeleteDatasetsExecute() { return true; }
        /// <summary>
        /// The dataset view models cascade first, then the model's datasets are deleted; the group
        /// itself is kept.
        /// </summary>
        public void DeleteDatasetsExecute() { if (!HasDummyChild) { foreach (DatasetViewModel vm in Children.OfType<DatasetViewModel>().ToList()) { vm.DeleteAll(); } } group.DeleteDatasets(); }

        public bool CanDeleteExecute() { return true; }
        public void DeleteExecute() { ((DBViewModel)Parent).Delete(this); }

        public bool CanCut() { return true; }
        /// <summary>
        /// The group itself goes on the clipboard and is removed, not deleted, from the parent
        /// database view model.
        /// </summary>
        public void Cut() { DatabaseViewModel.ClipBoard = Group; ((DBViewModel)Parent).Remove(this); }

        public bool CanCopy() { return true; }
        /// <summary>
        /// Copy puts a clone on the clipboard and leaves this group in place.
        /// </summary>
        public void Copy() { DatabaseViewModel.ClipBoard = Group.Clone(); }

        public bool CanPaste() { return DatabaseViewModel.ClipBoard is Dataset; }
        /// <summary>
        /// The clipboard dataset instance is added as is, then replaced by a clone so a repeated
        /// paste adds a fresh copy instead of the same instance.
        /// </summary>
        public void Paste() { if (DatabaseViewModel.ClipBoard is Dataset ds) { Group.AddDataset(ds); DatabaseViewModel.ClipBoard = ds.Clone(); } }

        #endregion

        #region Private methods

        /// <summary>
        /// Mirrors the datasets collection into Children and expands this node on every change;
        /// unlike the dataset node's handler there is no chart to refresh.
        /// </summary>
        private void OnDatasetsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (HasDummyChild)
            {
                //Workaround so "dummy node" disappears when Dataset is added to group
                IsExpanded = true;
                if (Children.Any()) Children.Last().IsSelected = true;
            }
            else
            {
                IsExpanded = true;
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    {
                        // Each added dataset gets a new view model, collapsed and marked selected.
                        var newItems = e.NewItems.OfType<Dataset>().Select(newItem => new DatasetViewModel(newItem, this, eventAggregator) {IsExpanded = false, IsSelected = true});
                        foreach (var newItem in newItems)
                        {
                            Children.Add(newItem);
                        }
                            break;
                    }
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    {
                        // Removed datasets are matched to children whose Dataset equals them;
                        // reading Dataset on each candidate can itself reload that child's
                        // stations.
                        var oldItems = e.OldItems.OfType<Dataset>().Select(oldItem => Children.OfType<DatasetViewModel>().FirstOrDefault(x => x.Dataset == oldItem)).Where(datasetViewModel => datasetViewModel != null);
                        foreach (var oldItem in oldItems)
                        {
                            Children.Remove(oldItem);
                        }

                        break;
                    }
                    // Replace, Move, Reset and other actions rebuild every child.
                    default:
                        LoadChildren();
                        break;
                }

            }
        }

        #endregion
    }
}
