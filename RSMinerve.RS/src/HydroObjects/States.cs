/*
 * Keeps the ordered list of State objects that belong to one Regulation, with enumeration and
 * collection-change events. Adding a state sets its ParentModel to that regulation before storing
 * it and raises an Add event. Removing a state first deletes every link and transition the
 * regulation's Find calls return for it, then drops the state and raises a Remove event. Lookups
 * scan the list by ID or by IdRSIII.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class States : IEnumerable<State>, INotifyCollectionChanged
    {
        #region Constructeurs

        //Constructeur
        public States(Regulation regulation)
        {
            parentRegulation = regulation;
        }

        #endregion

        #region CollectioChanged

        //Implements INotifycollectionChanged
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion

        #region IEnumerable

        public IEnumerator<State> GetEnumerator()
        {
            return stateList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return stateList.GetEnumerator();
        }

        #endregion

        #region Méthodes

        /// <summary>
        /// Méthode permettant l'ajout d'un état à la liste
        /// </summary>
        /// <param name="state"></param>
        public void Add(State state)
        {
            state.ParentModel = parentRegulation;
            stateList.Add(state);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, state));
        }

        /// <summary>
        /// Sets the parent and stores each state in list order, then raises one Add event for the
        /// whole list rather than one event per state.
        /// </summary>
        public void Add(List<State> states)
        {
            foreach (var state in states)
            {
                state.ParentModel = parentRegulation;
                stateList.Add(state);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, states));
        }

        /// <summary>
        /// Méthode assurant la supression d'un état dans la liste
        /// </summary>
        /// <param name="state"></param>
        public void Remove(State state)
        {

            // Links.Find returns one match per call, so the loop keeps removing until Find returns
            // null.
            Link nodeOut;
            do
            {
                nodeOut = parentRegulation.Links.Find(state);
                if (nodeOut != null)
                    parentRegulation.Links.Remove(nodeOut);
            } while (nodeOut != null);

            // Transitions are cleared the same way and before the state leaves the list, so the
            // regulation keeps nothing that Find still matches to it.
            do
            {
                var trans = parentRegulation.Transitions.Find(state);
                if (trans != null)
                    parentRegulation.Transitions.Remove(trans);
                else
                    break;
            } while (true);
            // List.Remove drops only the first occurrence; if the state is absent nothing is
            // removed, yet the Remove event below still fires.
            stateList.Remove(state);

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, state));
        }

        public State Find(int id)
        {
            // Returns the first state in list order with this ID, or null when none matches.
            return stateList.FirstOrDefault(s => s.ID == id);
        }   
        
        public State FindRSIII(int id)
        {
            return stateList.FirstOrDefault(s => s.IdRSIII == id);
        }

        #endregion


        #region Properties
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Skips raising the event when no handler is subscribed.
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }
        #endregion

        #region Fields

        //liste privée des états
        private readonly List<State> stateList = new List<State>();
        /// <summary>
        /// Set once by the constructor; Add uses it as each state's ParentModel and Remove uses its
        /// Links and Transitions.
        /// </summary>
        private readonly Regulation parentRegulation;    // modele parent 
    #endregion
    }
}
