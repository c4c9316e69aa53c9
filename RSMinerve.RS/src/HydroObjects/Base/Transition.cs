/*
 * Holds a regulation's transitions as directed links from an up state to a down state, each with a
 * delay in hours and a Criteria object. Transitions are loaded from a line-based text stream or
 * from XML carrying only the numeric ids or Guids of their ends. Transitions.Restore must run
 * afterwards to resolve the end objects through the parent regulation and to register each
 * transition in its up state's Transitions list. The object-model Add and Remove methods keep
 * those per-state lists in step with the collection and raise CollectionChanged, while the plain
 * list Add used during reading raises nothing. Find(x, y) hit-tests the links between object
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class Transition : IConnection
    {
        #region Persistent paroperties ...............................................
        /// <summary>
        /// Format version; the text reader overwrites it and reads a selection line only when it is
        /// below 4.
        /// </summary>
        double version = RSMinerve.Base.RSApplication.DoubleFromInvariantString("4.001");
        [Obsolete("Replaced by lastStateGuid")]
        int lastStateId;
        /// <summary>
        /// End Guids filled by the XML reader; when both are set, Restore resolves by Guid,
        /// otherwise by the obsolete numeric ids.
        /// </summary>
        Guid lastStateGuid;
        [Obsolete("Replaced by newStateGuid")]
        int newStateId;
        Guid newStateGuid;
        #endregion
        #region Properties ...........................................................
        public Regulation ParentRegulation { get; set; }
        [Obsolete("Replaced by Guid")]
        public int ID { get; set; }
        public Guid Guid { get; set; }
        public string Description { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Alias of Selected, so both names read and write the same flag.
        /// </summary>
        public bool IsSelected { get => Selected; set => Selected = value; }
        public Criteria Criteria { get; }
        /// <summary>
        /// [hours]
        /// </summary>
        public double Delay { get; set; }
        public HydroObject UpObject { get; set; }
        public HydroObject DownObject { get; set; }
        public FlowEnum Flow => FlowEnum.Transition;
        #endregion
        public Transition()
        {
            Delay = 0.0;
            Criteria = new Criteria();
            Selected = false;
            // Each new transition gets a fresh Guid; neither reader here replaces it.
            Guid = Guid.NewGuid();
        }
        #region Methods ..............................................................
        internal void Restore()
        {
            // Without a parent regulation there is nothing to resolve against, so the ends stay
            // unset.
            if (ParentRegulation == null) return;
            if (newStateGuid != Guid.Empty && lastStateGuid != Guid.Empty)
            {
                DownObject = ParentRegulation.Objects.Find(newStateGuid);
                UpObject = ParentRegulation.Objects.Find(lastStateGuid);
            }
            else
            {
                // Fallback for data that stored only numeric ids, as the text format does; the
                // Guids of the objects found are recorded so a later XML write can emit them.
                DownObject = ParentRegulation.Objects.Find(newStateId);
                newStateGuid = DownObject.Guid;
                UpObject = ParentRegulation.Objects.Find(lastStateId);
                lastStateGuid = UpObject.Guid;
            }
        }
        [Obsolete]
        internal void RestoreRSIII()
        {
            if (ParentRegulation == null) return;
            // Resolves ends against the regulation's states by numeric id only; the Guid fields
            // stay unset.
            DownObject = ParentRegulation.States.FindRSIII(newStateId);
            UpObject = ParentRegulation.States.FindRSIII(lastStateId);
        }
        #region Read/Write files .............................................
        /// <summary>
        /// Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            // Line order: type tag, version, delay, up id, down id, description, a selection flag
            // only before version 4, then the criteria block.
            sr.ReadLine();
            version = RSMinerve.Base.RSApplication.DoubleFromInvariantString(sr.ReadLine());
            Delay = RSMinerve.Base.RSApplication.DoubleFromInvariantString(sr.ReadLine());
            lastStateId = Convert.ToInt32(sr.ReadLine());
            newStateId = Convert.ToInt32(sr.ReadLine());
            Description = sr.ReadLine();
            if (version < 4)
            {
                Selected = Convert.ToBoolean(sr.ReadLine());
            }
            // Selection is never restored; the older flag line is read only to keep the stream
            // aligned for Criteria.Read.
            Selected = false;
            Criteria.Read(sr);
        }

        /// <summary>
        /// Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Transition");
            // Always stamps version 4.001, so files written here carry no selection line, which
            // matches the reader's version check.
            sw.WriteLine("4.001");
            sw.WriteLine(RSMinerve.Base.RSApplication.ToInvariantString(Delay));
            // Ends are written by numeric ID, which the text reader loads into the id fields that
            // Restore falls back to.
            sw.WriteLine(UpObject.ID);
            sw.WriteLine(DownObject.ID);
            sw.WriteLine(Description);
            Criteria.Write(sw);
        }
        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subtree = xmlReader.ReadSubtree();
            subtree.Read();
            while (subtree.Read())
            {
                // Empty elements are skipped, leaving defaults; for the others Read advances to
                // the text node, whose Value is parsed.
                if (!subtree.IsStartElement() || subtree.IsEmptyElement) continue;
                switch (subtree.Name)
                {
                    case "Description":
                        if (subtree.Read()) Description = subtree.Value;
                        break;
                    case "Id":
                        // Id sets the obsolete numeric ID, not the Guid.
                        if (subtree.Read()) ID = Convert.ToInt32(subtree.Value);
                        break;
                    case "Delay":
                        if (subtree.Read()) Delay = RSMinerve.Base.RSApplication.DoubleFromInvariantString(subtree.Value);
                        break;
                    case "UpObjectId":
                        // The id elements fill the numeric fallback fields, and the Guid elements
                        // below fill the fields Restore prefers.
                        if (subtree.Read()) lastStateId = Convert.ToInt32(subtree.Value);
                        break;
                    case "DownObjectId":
                        if (subtree.Read()) newStateId = Convert.ToInt32(subtree.Value);
                        break;
                    case "UpObjectGuid":
                        if (subtree.Read()) lastStateGuid = new Guid(subtree.Value);
                        break;
                    case "DownObjectGuid":
                        if (subtree.Read()) newStateGuid = new Guid(subtree.Value);
                        break;
                    case "Criteria":
                        // Criteria reads its own element from the current subtree position.
                        Criteria.Read(subtree);
                        break;
                }
            }
            subtree.Close();
        }
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("Description", Description);
            xmlWriter.WriteElementString("Delay", RSMinerve.Base.RSApplication.ToInvariantString(Delay));
            // Only Guids are written for the ends, so a file written here reloads through the Guid
            // path of Restore; both ends must be set because their Guids are read here.
            xmlWriter.WriteElementString("UpObjectGuid", UpObject.Guid.ToString());
            xmlWriter.WriteElementString("DownObjectGuid", DownObject.Guid.ToString());
            Criteria.Write("Criteria", xmlWriter);
            xmlWriter.WriteEndElement();
        }
        #endregion
        #endregion
    }

    public class Transitions : List<Transition>, System.Collections.Specialized.INotifyCollectionChanged
    {
        #region Objects references ...................................................
        /// <summary>
        /// Used by Restore and by Remove to find the states that hold a transition.
        /// </summary>
        readonly Regulation parentRegulation;
        #endregion
        public Transitions(Regulation regulation)
        {
            parentRegulation = regulation;
        }
        #region INotifyCollectionChanged .............................................
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion
        /// <summary>
        /// Call by object model
        /// </summary>
        internal void Add(State lastState, State newState)
        {
            // Rejects null ends, a self-loop and a duplicate in the same direction; the reverse
            // link from the down state to the up state is still allowed.
            if (lastState == null | newState == null)
                throw new InvalidOperationException("Transition states cannot be null");
            if (lastState == newState)
                throw new InvalidOperationException("A transition should connect two different states");
            if (this.Any(x => x.UpObject == lastState && x.DownObject == newState))
                throw new InvalidOperationException($"A transition between {lastState.Description} and {newState.Description} already exists");

            // The description takes the form 'A' To 'B' from the two state descriptions.
            Transition transition = new Transition()
            {
                UpObject = lastState,
                DownObject = newState,
                Description = "'" + lastState.Description + "' To '" + newState.Description + "'",
                ParentRegulation = parentRegulation
            };
            ((State)transition.UpObject).Transitions.Add(transition);
            // Resolves to List.Add because the argument is a Transition; the up state's list was
            // updated just before, so both views agree before listeners are notified.
            Add(transition);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, transition));
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal void Remove(Transition transition)
        {
            // Every state holding the transition drops it before the list removal and the Remove
            // event.
            foreach (State upState in parentRegulation.States.Where(state => state.Transitions.Contains(transition)))
                upState.Transitions.Remove(transition);
            base.Remove(transition);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, transition));
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal void Remove(List<Transition> transitions)
        {
            // Null or empty input returns without an event; otherwise a single Remove event
            // carries the whole list.
            if (transitions == null || transitions.Any() == false) return;
            foreach (Transition transition in transitions)
            {
                foreach (State upState in parentRegulation.States.Where(state => state.Transitions.Contains(transition)))
                    upState.Transitions.Remove(transition);
                base.Remove(transition);
            }

            OnCollectionChanged(new
            NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (System.Collections.IList)transitions));
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal void Remove(State state)
        {
            // Removes every transition that starts or ends at the state, as one batch.
            Remove(this.Where(t => t.UpObject == state | t.DownObject == state).ToList());
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal void Remove(List<State> states)
        {
            // A transition touching any of the given states at either end is removed, as one
            // batch.
            Remove(this.Where(t => states.Contains<HydroObject>(t.UpObject) | states.Contains<HydroObject>(t.DownObject)).ToList());
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal List<Transition> Find(State state)
        {
            return this.Where(t => t.UpObject == state | t.DownObject == state).ToList();
        }
        /// <summary>
        /// Call by object model
        /// </summary>
        internal Transition Find(float x, float y)
        {
            // Tests each transition in list order and returns the first whose adjusted segment
            // passes near (x, y), or null if none does.
            foreach (var transi in this)
            {
                float x1 = transi.UpObject.X;
                float x2 = transi.DownObject.X;
                float y1 = transi.UpObject.Y;
                float y2 = transi.DownObject.Y;
                float dx = x2 - x1;
                float dy = y2 - y1;
                float l = (float)Math.Sqrt(dx * dx + dy * dy);
                x1 -= 8 * dy / l;
                y1 += 8 * dx / l;
                x2 -= 8 * dy / l;
                y2 += 8 * dx / l;
                // Half the diagonal of a 32-unit node, about 22.6, is trimmed from each end
                // through the ratio r.
                float l0 = (float)Math.Sqrt(2) * 32 / 2; // node size /2
                float r = l0 / l;
                float xs = x1 + (r * dx);
                float ys = y1 + (r * dy);
                float xe = x2 - (r * dx);
                float ye = y2 - (r * dy);
                dx = xe - xs;
                dy = ye - ys;
                l = (float)Math.Sqrt(dx * dx + dy * dy);
                dx = x - xs;
                dy = y - ys;
                float la = (float)Math.Sqrt(dx * dx + dy * dy);
                dx = xe - x;
                dy = ye - y;
                float lb = (float)Math.Sqrt(dx * dx + dy * dy);
                // The point is inside an ellipse around the trimmed segment when its distances to
                // both ends sum to less than the length plus 3; for example, states at (0,0) and
                // (100,0) give the segment (22.6,8)-(77.4,8), so (50,8) is hit and (50,20) is not.
                if (la + lb < l + 3) // too close
                {
                    return transi;
                }
            }
            return null;
        }
        internal void Restore()
        {
            if (parentRegulation == null) return;
            foreach (Transition transition in this)
            {
                // Must run after states and transitions are loaded: it resolves each transition's
                // ends and then adds it to its up state's list, which the reading methods do not
                // do.
                transition.Restore();
                ((State)transition.UpObject).Transitions.Add(transition);
            }
        }
        [Obsolete]
        internal void RestoreRSIII()
        {
            if (parentRegulation == null) return;
            foreach (Transition transition in this)
            {
                // Legacy variant that resolves ends by numeric ids only.
                transition.RestoreRSIII();
                ((State)transition.UpObject).Transitions.Add(transition);
            }
        }
        internal void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // No event is raised when nothing is subscribed.
            CollectionChanged?.Invoke(this, e);
        }
        #region Read/Write files .....................................................
        /// <summary>
        /// Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine();
            sr.ReadLine();
            // The first two lines are skipped, and the third gives the count n of transition
            // blocks that follow.
            int n = Convert.ToInt32(sr.ReadLine());
            for (int i = 0; i <= n - 1; i++)
            {
                Transition transition = new Transition();
                transition.Read(sr);
                // The parent is set after reading because only Restore needs it later.
                transition.ParentRegulation = parentRegulation;
                // Plain List.Add: no event and no state registration until Restore.
                Add(transition);
            }
        }
        /// <summary>
        /// Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Transitions");
            sw.WriteLine("4.001");
            sw.WriteLine(Count);
            foreach (Transition transition in this) transition.Write(sw);
        }
        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader reader = xmlReader.ReadSubtree();
            reader.Read();
            while (reader.Read())
            {
                // Only non-empty Transition elements create entries, and each one's Read consumes
                // its own subtree.
                if (reader.IsStartElement() == false || reader.IsEmptyElement) continue;
                if (reader.Name == "Transition")
                {
                    Transition transition = new Transition();
                    transition.Read(reader);
                    transition.ParentRegulation = parentRegulation;
                    Add(transition);
                }
            }
            reader.Close();
        }
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            // Each child is named Transition, the name the XML reader looks for.
            foreach (Transition o in this) o.Write("Transition", xmlWriter);
            xmlWriter.WriteEndElement();
        }
        #endregion
    }
}
