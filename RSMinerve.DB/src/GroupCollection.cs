/*
 * Keeps an ordered list of Group objects behind the ICollection interface and reports changes
 * through INotifyCollectionChanged. Add, Remove and Clear change the private list and then raise
 * CollectionChanged with Add, Remove or Reset arguments. A Remove that finds nothing raises no
 * event. FindOrCreate works through the same Add and Remove, so its insertions and deletions are
 * reported too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace RSMinerve.DB
{
    public class GroupCollection : ICollection<Group>, INotifyCollectionChanged
    {
        // *** Events
        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        // *** Attributes and indexers
        private readonly List<Group> list = new List<Group>();

        /// <summary>
        /// Replacing an entry through the setter changes the list without raising
        /// CollectionChanged.
        /// </summary>
        public Group this[int index]
        {
            get { return list[index]; }
            set { list[index] = value; }
        }

        /// <summary>
        /// Returns the first group whose Name equals name by ordinal comparison, or the default
        /// value when none matches; the search runs over a copy of the list.
        /// </summary>
        public Group Find(string name)
        {
            return list.ToList().Find(g => g.Name == name);
        }

        /// <summary>
        /// Ensures a group with this name and category exists. With no match a new Group is added,
        /// and timeOffset is used only for it. With one match nothing changes. With several,
        /// matches holding no datasets are removed, but at least one match always stays. Example:
        /// three matches, all empty, lose two and keep one; three matches with one empty lose that
        /// one and keep two.
        /// </summary>
        public void FindOrCreate(string name, TimeSpan timeOffset, GroupCategoryEnum category)
        {
            var groups = this.Where(item => ((item.Name == name) & (item.Category == category)));
            // This local shadows the list field and is a materialized snapshot, so later removals
            // from the collection do not disturb it.
            var list = groups as IList<Group> ?? groups.ToList();

            if (!list.Any()) this.Add(new Group(name, timeOffset, category));
            else if (list.Count > 1)
            {
                var groupsWithoutData = list.Where(item => item.Datasets.Count == 0);
                var ls = groupsWithoutData as IList<Group> ?? groupsWithoutData.ToList();

                if (ls.Any())
                    for (var i = 0; i <= list.Count - 1; i++)
                    {
                        // Removes ls[i] only while i stays below both list.Count - 1 and ls.Count,
                        // so at most min(list.Count - 1, ls.Count) groups go.
                        if (i < list.Count - 1 && i < ls.Count)
                            this.Remove(ls.ElementAt(i));
                    }
            }
        }



        // *** Collection methods

        public int Count => list.Count;

        public bool IsReadOnly => false;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public IEnumerator<Group> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public int IndexOf(Group item)
        {
            return list.IndexOf(item);
        }

        public void Add(Group item)
        {
            list.Add(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        /// <summary>
        /// Arguments that are not a Group are ignored without an error or an event.
        /// </summary>
        public void Add(Object item)
        {
            if (item is Group)
            {
                Add((Group)item);
            }
        }

        public void Clear()
        {
            list.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(Group item)
        {
            return list.Contains(item);
        }

        public void CopyTo(Group[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public bool Remove(Group item)
        {
            var isDone = list.Remove(item);
            if (isDone)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
            return isDone;

        }


    }


}
