/*
 * Keeps an ordered list of Sensor objects behind ICollection<Sensor> and reports additions,
 * removals and clears through CollectionChanged so bound views can follow. Lookups search that
 * list in insertion order and return the first match or null. The two FindOrCreate methods append
 * a freshly built sensor, raising an Add event, when no match exists. Assigning through the
 * indexer replaces an element without raising any event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

using RSMinerve.Base;


namespace RSMinerve.DB
{
    public class SensorCollection : ICollection<Sensor>, INotifyCollectionChanged
    { 
        /// <summary>
        /// Backing store that every member reads or writes; its order is the order that searches
        /// and enumeration see.
        /// </summary>
        readonly List<Sensor> list = new List<Sensor>();

        #region Indexer 

        public Sensor this[int index]
        {
            get { return list[index]; }
            set { list[index] = value; }
        }
        #endregion 
        #region Find

        public Sensor FindOrCreate(Sensor sensor)
        {
            // A null argument fails at once, before any search or insertion happens.
            if (sensor == null) throw new ArgumentNullException("sensor");

            // Matches on Name alone, so a sensor with the same name but another category or unit
            // is returned as it is.
            Sensor sen = this.ToList().Find(s => s.Name == sensor.Name);
            if (sen == null)
            {
                // On a miss the argument itself is not stored: a new Sensor copying only Name,
                // Category, InterpolationMode and Unit is added and returned.
                sen = new Sensor() 
                { 
                    Name = sensor.Name,
                    Category = sensor.Category,
                    InterpolationMode = sensor.InterpolationMode,
                    Unit = sensor.Unit
                };
                Add(sen);
            }
            return sen;
        }

        public Sensor FindOrCreate(string name, CategoryEnum category, UnitEnum unit)
        {
            // Unlike the overload above, name, category and unit must all match; the single &
            // evaluates every comparison, which has no side effects here.
            Sensor sen = this.ToList().Find(s => s.Name == name & s.Category == category & s.Unit == unit);
            if (sen == null)
            {
                // InterpolationMode is not set, so the new sensor keeps whatever default Sensor
                // gives it.
                sen = new Sensor()
                {
                    Name = name,
                    Category = category,
                    Unit = unit
                };
                Add(sen);
            }
            return sen;
        }

        public Sensor Find(CategoryEnum category)
        {
            // Returns the first sensor of the category in list order, or null; later sensors of
            // the same category are never reached.
            return this.FirstOrDefault(sensor => sensor.Category == category);
        }

        public Sensor Find(CategoryEnum category, UnitEnum unit)
        {
            return this.FirstOrDefault(sensor => sensor.Category == category && sensor.Unit == unit);
        }

        public Sensor Find(string name, CategoryEnum category, UnitEnum unit)
        {
            return this.FirstOrDefault(sensor => sensor.Name == name && sensor.Category == category && sensor.Unit == unit);
        }

        public Sensor Find(Predicate<Sensor> match)
        {
            // ToList copies the list, so the predicate runs over a snapshot; the result is the
            // first match or null.
            return this.ToList().Find(match);
        }

        #endregion
        #region ICollection<Sensor> Members

        public int Count
        {
            get { return list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public IEnumerator<Sensor> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public int IndexOf(Sensor item)
        {
            return list.IndexOf(item);
        }

        public void Add(Sensor item)
        {           
            list.Add(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }

        public void Add(object item)
        {
            // Anything that is not a Sensor, null included, is ignored without an error or an
            // event.
            if (item is Sensor) Add(item as Sensor);
        }

        public void Clear()
        {
            list.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(Sensor item)
        {
            return list.Contains(item);
        }

        public void CopyTo(Sensor[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public bool Remove(Sensor item)
        {
            bool removed = list.Remove(item);
            // The event is raised only when an item was actually found and removed.
            if (removed)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
            return removed;
        }

        #endregion

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Nothing is raised while no handler is subscribed; handlers run synchronously on the
            // caller's thread.
            if (CollectionChanged != null) this.CollectionChanged(this, e);
        }

    }

}
