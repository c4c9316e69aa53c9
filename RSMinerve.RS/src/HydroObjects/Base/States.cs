/*
 * Ordered list of one regulation's states that reports adds and removes through CollectionChanged,
 * which the regulation uses to keep its initial state index valid. Adding sets each state's
 * ParentModel to the owning regulation, and removing passes the states to the regulation's
 * Transitions.Remove before they leave the list.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;

    public class States : IEnumerable<State>, INotifyCollectionChanged
    {
        private readonly Regulation parentRegulation;
        private readonly List<State> stateList = new List<State>();

        public States(Regulation regulation)
        {
            this.parentRegulation = regulation;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public IEnumerator<State> GetEnumerator()
        {
            return this.stateList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.stateList.GetEnumerator();
        }

        /// <summary>
        /// Position found by == comparison in list order, -1 when absent; Regulation stores its
        /// initial and active states as these positions.
        /// </summary>
        internal int IndexOf(State state)
        {
            var count = 0;
            foreach (var item in this)
            {
                if (item == state)
                {
                    return count;
                }

                count++;
            }
            return -1;
        }

        internal void Add(State state)
        {
            state.ParentModel = this.parentRegulation;
            this.stateList.Add(state);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, state));
        }

        /// <summary>
        /// Raises one Add event carrying the whole list, not one event per state.
        /// </summary>
        internal void Add(List<State> states)
        {
            foreach (var state in states)
            {
                state.ParentModel = this.parentRegulation;
                this.stateList.Add(state);
            }
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, states));
        }

        internal void Remove(State state)
        {
            // Transitions.Remove is called before the list changes, and the old index is taken
            // before removal so the event can report where the state was.
            this.parentRegulation.Transitions.Remove(state);
            var oldIndex = this.stateList.IndexOf(state);
            this.stateList.Remove(state);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, state, oldIndex));
        }

        internal void Remove(List<State> states)
        {
            if (states == null || !states.Any())
            {
                return;
            }

            this.parentRegulation.Transitions.Remove(states);
            // The event reports only the first listed state's former position, even when the
            // removed states were not next to each other.
            var oldIndex = this.stateList.IndexOf(states.First());

            foreach (var state in states)
            {
                this.stateList.Remove(state);
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, states, oldIndex));
        }

        public State Find(System.Guid guid)
        {
            // Returns null when no state has the Guid.
            return this.FirstOrDefault(s => s.Guid == guid);
        }

        public State FindRSIII(int id)
        {
            return this.FirstOrDefault(s => s.IdRSIII == id);
        }

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            this.CollectionChanged?.Invoke(this, e);
        }
    }
}
