/*
 * Keeps Dataset objects in a private list and raises CollectionChanged on Add, Clear and any
 * Remove that succeeds. Owners such as Group subscribe to that event to mark themselves dirty.
 * Writing through the indexer and CopyTo raise no event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace RSMinerve.DB
{
    /// <summary>
    /// A collection of datasets
    /// </summary>
    [XmlType(TypeName = "DataSets")]
    public class DatasetCollection :
        ICollection<Dataset>,
        INotifyCollectionChanged
    {
        public delegate void CollectionChangedEventHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);

        #region Fields

        private readonly List<Dataset> list = new List<Dataset>();

        #endregion
        #region Indexers

        public Dataset this[int index]
        {
            get => list[index];
            // Replacing an item here raises no CollectionChanged, so a subscribed Group is not
            // marked dirty.
            set => list[index] = value;
        }

        public Dataset Find(string name)
        {
            // Returns the first dataset whose Name matches exactly, or null if none does; with
            // duplicate names the earliest added wins.
            return list.Find(ds => ds.Name == name);
        }

        public Dataset Find(Predicate<Dataset> match)
        {
            return list.Find(match);
        }

        public int Count => list.Count;

        public bool IsReadOnly => false;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        #endregion

        #region ICollection

        public IEnumerator<Dataset> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public int IndexOf(Dataset item)
        {
            return list.IndexOf(item);
        }

        public void Add(Dataset item)
        {
            list.Add(item);
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        /// <summary>
        /// Anything that is not a Dataset, null included, is ignored without an error or an event.
        /// </summary>
        public void Add(object item)
        {
            if(item is Dataset)
                Add((Dataset)item);
        }

        public void Clear()
        {
            list.Clear();
            // A Reset event names no items, so listeners cannot tell which datasets left;
            // Group.DeleteDatasets disposes them before calling Clear.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(Dataset item)
        {
            return list.Contains(item);
        }

        public void CopyTo(Dataset[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public bool Remove(Dataset item)
        {
            bool removed = list.Remove(item);
            // Removing a dataset that is not present returns false and raises nothing.
            if(removed)
            {
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
            return removed;
        }

        #endregion

        #region INotifyCollectionChanged

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Handlers run synchronously after the list has already changed.
            CollectionChanged?.Invoke(this, e);
        }

        #endregion
    }
}
