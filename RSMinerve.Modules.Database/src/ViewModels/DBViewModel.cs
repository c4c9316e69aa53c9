using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.Modules.Database.ViewModels
{
    /// <summary>
    /// Root node of the database tree; its children are GroupViewModel items kept in step with the
    /// database's Groups collection.
    /// </summary>
    public class DBViewModel : TreeViewItemViewModel, IDatabaseTreeViewItem
    {
        readonly IEventAggregator eventAggregator;

        readonly RSMinerve.DB.Database database;

        #region Constructors

        public DBViewModel(RSMinerve.DB.Database database, IEventAggregator eventAggregator) : base(null, true)
        {
            this.eventAggregator = eventAggregator;
            this.database = database ?? throw new ArgumentNullException("database");

            // Detached only in DeleteAll, the same as the group node's subscription.
            this.database.Groups.CollectionChanged += OnGroupsCollectionChanged;
            // The tree shows Name, which reads the database's.
            this.database.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") OnPropertyChanged(() => Name); };
        }

        #endregion

        #region Properties

        public string Name => database != null ? database.Name : string.Empty;

        /// <summary>
        /// Unlike Group one level below, reading Database does not reload Children: the station
        /// search reads it off the UI thread.
        /// </summary>
        public RSMinerve.DB.Database Database => database;

        #endregion

        #region Protected methods

        protected override void LoadChildren()
        {
            Children.Clear();
            IEnumerable<GroupViewModel> groups = database.Groups.Select(g => new GroupViewModel(g, this, eventAggregator));
            Children.AddRange(groups);
        }

        #endregion

        #region Public methods

        public void Add()
        {
            database.NewGroup();
        }

        public void Remove(GroupViewModel groupViewModel)
        {
            if (groupViewModel == null)
            {
                throw new ArgumentNullException("groupViewModel");
            }

            database.RemoveGroup(groupViewModel.Group);
        }

        public void Delete(GroupViewModel groupViewModel)
        {
            if (groupViewModel == null)
            {
                throw new ArgumentNullException("groupViewModel");
            }
            // The index is taken before deletion because the change handler removes the child
            // first.
            int index = Children.IndexOf(groupViewModel);
            groupViewModel.DeleteAll();
            database.DeleteGroup(groupViewModel.Group);

            // Selection moves to the previous sibling, otherwise to the first remaining child.
            if (index > 0)
            {
                Children[index - 1].IsSelected = true;
            }
            else if (Children.Any())
            {
                Children.First().IsSelected = true;
            }
        }

        public void DeleteAll()
        {
            // Only real group view models are cascaded to; the dummy child has none.
            if (!HasDummyChild)
            {
                foreach (TreeViewItemViewModel vm in Children)
                {
                    GroupViewModel groupViewModel = (GroupViewModel)vm;
                    groupViewModel.DeleteAll();
                }
            }

            // Unsubscribe before dispose so disposal events do not reach this view model.
            database.Groups.CollectionChanged -= OnGroupsCollectionChanged;
            database.Dispose();
        }

        #endregion

        #region Command implementation

        public bool CanInsertExecute() { return true; }
        public void InsertExecute() { IsExpanded = true; IsSelected = false; Add(); }

        public bool CanDeleteExecute() { return true; }
        /// <summary>
        /// The root has no parent to delete it from; deleting it drops the whole tree.
        /// </summary>
        public void DeleteExecute() { DeleteAll(); }

        /// <summary>
        /// The root cannot be cut or copied: no tree item accepts a database.
        /// </summary>
        public bool CanCut() { return false; }
        public void Cut() { }

        public bool CanCopy() { return false; }
        public void Copy() { }

        /// <summary>
        /// Only a group can be pasted into a database.
        /// </summary>
        public bool CanPaste() { return DatabaseViewModel.ClipBoard is Group; }
        /// <summary>
        /// Cloning after the paste lets repeated pastes add separate groups.
        /// </summary>
        public void Paste() { if (DatabaseViewModel.ClipBoard is Group g) { Database.AddGroup(g); DatabaseViewModel.ClipBoard = g.Clone(); } }

        #endregion

        #region Private methods

        private void OnGroupsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A node still holding the dummy child loads its real children on expand, so the event
            // is not applied.
            if (HasDummyChild)
            {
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
                        var newItems = e.NewItems.OfType<Group>().Select(newItem => new GroupViewModel(newItem, this, eventAggregator) {IsExpanded = false, IsSelected = true});
                        foreach (var newItem in newItems)
                        {
                            Children.Add(newItem);
                        }
                        break;
                    }
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    {
                        var oldItems = e.OldItems.OfType<Group>().Select(oldItem => Children.OfType<GroupViewModel>().FirstOrDefault(x => x.Group == oldItem)).Where(groupViewModel => groupViewModel != null);
                        foreach (var oldItem in oldItems)
                        {
                            Children.Remove(oldItem);
                        }
                        break;
                    }
                    default:
                        LoadChildren();
                        break;
                }
            }
        }

        #endregion
    }
}
