/*
 * Holds the hydro objects owned directly by one Model, in order, and links each one into the model
 * tree. When an object joins, its ParentModel is set and its ZoneChanged is relayed through this
 * collection's ZoneChanged. When the object is itself a Model, its own collection's
 * CollectionChanged is forwarded upward, so a listener at the top level sees changes at any depth.
 * Add, Remove and Replace raise CollectionChanged, and the Add and Remove item lists also carry
 * every nested object of an added or removed sub-model. Load, Clear and the obsolete readers
 * change the list without raising CollectionChanged. The recursive queries walk sub-models through
 * their Objects collections, some visiting a sub-model before its contents and some after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml;

using RSMinerve.Base;

using RSMinerve.DB;



using RSMinerve.RS.Events;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Enumerating this class yields only the direct children; reaching nested objects needs
    /// GetAllObjects or one of the recursive queries.
    /// </summary>
    public class HydroObjectCollection : IEnumerable<HydroObject>, INotifyCollectionChanged
    {
      

        #region Private Fields

        /// <summary>
        /// The Model that owns this collection; it becomes the ParentModel of every attached object
        /// and supplies the zones and links used when objects are added or removed.
        /// </summary>
        private readonly Model parentModel;
        /// <summary>
        /// Direct children only; IndexOf, Replace and Find(x, y) depend on its order.
        /// </summary>
        private readonly List<HydroObject> list;

        #endregion Private Fields

        #region Public Events

        /// <summary>
        /// Raised with this collection as sender for its own changes, and with the nested
        /// collection as sender when forwarded from a sub-model.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Relays a child's ZoneChanged with the child, not this collection, as sender.
        /// </summary>
        public event ZoneChangedEventHandler ZoneChanged;

        #endregion Public Events

        #region Public Constructors

        public HydroObjectCollection(Model model)
        {
            this.parentModel = model;
            this.list = new List<HydroObject>();
        }

        #endregion Public Constructors

        #region Public Delegates

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

        /// <summary>
        /// Signature of the relayed ZoneChanged event.
        /// </summary>
        public delegate void ZoneChangedEventHandler(object sender, StringChangedEventArgs e);

        #endregion Public Delegates

        #region Public Properties

        /// <summary>
        /// Counts direct children only; objects inside sub-models are not included.
        /// </summary>
        public int Count
        {
            get { return this.list.Count; }
        }

        /// <summary>
        /// Builds a new list on each call, holding the direct children that are not sub-models.
        /// </summary>
        public List<HydroObject> RealObjects
        {
            get { return (from ho in this where !(ho is Model) select ho).ToList(); }
        }

        /// <summary>
        /// Builds a new list on each call, holding only the direct children that are sub-models.
        /// </summary>
        public List<Model> SubModels
        {
            get { return (from ho in this where (ho is Model) select ho).Cast<Model>().ToList(); }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Depth-first and lazy, and a sub-model comes after its contents: for [A, M(B, C)] the
        /// order is A, B, C, M.
        /// </summary>
        public IEnumerable<HydroObject> GetAllObjects()
        {
            foreach (HydroObject ho in this)
            {
                if (ho is Model model)
                    foreach (var childHo in model.Objects.GetAllObjects())
                        yield return childHo;

                yield return ho;
            }

            yield break;
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Attaches one object and raises a single Add event; a null object is ignored and raises
        /// nothing.
        /// </summary>
        internal void Add(HydroObject hydroObject, bool checkName)
        {
            if (hydroObject == null) return;

            // Naming runs before the object is stored, so it is compared only with existing
            // siblings.
            if (checkName)
            {
                this.SetHydroObjectName(hydroObject);
            }

            hydroObject.ParentModel = this.parentModel;

            // Only an empty sub-model gets a zone: the parent's own Zone if the parent reports no
            // zones, the single zone if it reports one (zones {"North"} gives "North"), and an
            // empty string if it reports more.
            if (hydroObject is Model childModel)
            {
                var zones = this.parentModel.GetZones();
                var count = zones.Count();
                if (!childModel.Objects.Any())
                    hydroObject.Zone = count == 0 ? this.parentModel.Zone : count > 1 ? string.Empty : zones.First();
            }

            // Every attached object is subscribed so its zone changes surface at this level.
            hydroObject.ZoneChanged += this.OnZoneChanged;

            // The event list holds the object followed by all its nested objects, so listeners
            // learn about every newly reachable object in one notification.
            List<HydroObject> toAdd = new List<HydroObject> { hydroObject };

            if (hydroObject is Model child)
            {
                // Later changes inside the sub-model bubble up through ForwardCollectionChanged.
                child.Objects.CollectionChanged += this.ForwardCollectionChanged;
                toAdd.AddRange(child.Objects.GetAllObjects());
            }
            // The object is stored before the event is raised, so handlers already find it in the
            // collection.
            this.list.Add(hydroObject);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, toAdd));
        }

        /// <summary>
        /// Batch version raising one Add event for the whole list; a null or empty list does
        /// nothing. Unlike the single Add, the zone is applied to every object, and it overwrites
        /// the object's existing zone.
        /// </summary>
        internal void Add(List<HydroObject> hydroObjects, bool checkName)
        {
            if (hydroObjects == null || !hydroObjects.Any()) return;

            var zones = this.parentModel.GetZones();
            string zone = null;
            // A zone is set only when the parent reports exactly one; otherwise objects keep their
            // own zones.
            if (zones.Count() == 1)
            {
                zone = zones.First();
            }

            var toAdd = new List<HydroObject>();

            foreach (var hydroObject in hydroObjects)
            {
                // Each object is stored before the next one is named, so two objects in the batch
                // with the same description get different numbers.
                if (checkName)
                {
                    this.SetHydroObjectName(hydroObject);
                }

                hydroObject.ParentModel = this.parentModel;
                if (zone != null)
                {
                    hydroObject.Zone = zone;
                }

                hydroObject.ZoneChanged += this.OnZoneChanged;
                this.list.Add(hydroObject);

                // Event order is each object followed by its nested objects.
                toAdd.Add(hydroObject);
                if (hydroObject is Model child)
                {
                    child.Objects.CollectionChanged += this.ForwardCollectionChanged;
                    toAdd.AddRange(child.Objects.GetAllObjects());
                }
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, toAdd));
        }

        /// <summary>
        /// Links touching the object are removed through the parent first; the single Remove event
        /// lists the object and then all of its nested objects.
        /// </summary>
        internal void Remove(HydroObject hydroObject)
        {
            this.parentModel.Links.Remove(hydroObject);
            hydroObject.ZoneChanged -= this.OnZoneChanged;
            List<HydroObject> toRemove = new List<HydroObject> { hydroObject };

            if (hydroObject is Model child)
            {
                child.Objects.CollectionChanged -= this.ForwardCollectionChanged;
                toRemove.AddRange(child.Objects.GetAllObjects());
            }
            // If the object is not in the list, nothing is removed, but the Remove event is still
            // raised.
            this.list.Remove(hydroObject);

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, toRemove));
        }

        /// <summary>
        /// Links for the whole batch are removed in one call; a null or empty list does nothing and
        /// raises no event.
        /// </summary>
        internal void Remove(List<HydroObject> hydroObjects)
        {
            if (hydroObjects == null || !hydroObjects.Any()) return;
            this.parentModel.Links.Remove(hydroObjects);

            List<HydroObject> toRemove = new List<HydroObject>();

            foreach (var hydroObject in hydroObjects)
            {
                hydroObject.ZoneChanged -= this.OnZoneChanged;
                if (hydroObject is Model child)
                {
                    child.Objects.CollectionChanged -= this.ForwardCollectionChanged;
                    toRemove.AddRange(child.Objects.GetAllObjects());
                }
                this.list.Remove(hydroObject);
            }

            // Directly removed objects are appended after all nested ones: removing [A, M(B)]
            // gives B, A, M.
            toRemove.AddRange(hydroObjects);

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, toRemove));
        }

        /// <summary>
        /// Swaps an object in place at its current index; nothing happens if either argument is
        /// null or the old object is not found by reference.
        /// </summary>
        internal void Replace(HydroObject oldHydroObject, HydroObject newHydroObject)
        {
            if (oldHydroObject == null || newHydroObject == null) return;

            int index = this.IndexOf(oldHydroObject);

            if (index < 0)
                return;

            oldHydroObject.ZoneChanged -= this.OnZoneChanged;
            newHydroObject.ZoneChanged += this.OnZoneChanged;

            if (newHydroObject is Model child)
            {
                child.Objects.CollectionChanged += this.ForwardCollectionChanged;
            }

            // The old object is detached from this model and the new one is attached.
            oldHydroObject.ParentModel = null;
            newHydroObject.ParentModel = this.parentModel;
            this.list[index] = newHydroObject;

            // The Replace event carries only the two objects, not the contents of a replaced
            // sub-model.
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newHydroObject, oldHydroObject));
        }

        /// <summary>
        /// Pairs whose old object is not in the list are skipped; the single Replace event has
        /// parallel lists, where position i of the new items pairs with position i of the old
        /// items.
        /// </summary>
        internal void Replace(List<Tuple<HydroObject, HydroObject>> hydroObjectTuples)
        {
            var toAdd = new List<HydroObject>();
            var toRemove = new List<HydroObject>();

            foreach (var tuple in hydroObjectTuples)
            {
                var oldHydroObject = tuple.Item1;
                var newHydroObject = tuple.Item2;
                int index = this.IndexOf(oldHydroObject);

                if (index < 0)
                    continue;

                toRemove.Add(oldHydroObject);
                toAdd.Add(newHydroObject);

                oldHydroObject.ZoneChanged -= this.OnZoneChanged;
                newHydroObject.ZoneChanged += this.OnZoneChanged;

                if (newHydroObject is Model child)
                {
                    child.Objects.CollectionChanged += this.ForwardCollectionChanged;
                }

                oldHydroObject.ParentModel = null;
                newHydroObject.ParentModel = this.parentModel;
                this.list[index] = newHydroObject;
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, toAdd, toRemove));
        }

        /// <summary>
        /// Matches by reference, not Equals, and returns the first position or -1.
        /// </summary>
        internal int IndexOf(HydroObject hydroObject)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (object.ReferenceEquals(this.list[i], hydroObject))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Unsubscribes every child and calls Close on each sub-model before emptying the list; no
        /// CollectionChanged is raised.
        /// </summary>
        internal void Clear()
        {
            foreach (var hydroObject in this.list)
            {
                hydroObject.ZoneChanged -= this.OnZoneChanged;
                if (hydroObject is Model child)
                {
                    child.Objects.CollectionChanged -= this.ForwardCollectionChanged;
                    child.Close();
                }
            }
            this.list.Clear();
        }

        /// <summary>
        /// Depth-first search that stops at the first match, testing a sub-model before its
        /// contents; each level loops over a copy, so the collection can change during the
        /// predicate without breaking the loop.
        /// </summary>
        public bool AnyChildren(Predicate<HydroObject> match)
        {
            foreach (var ho in this.ToList())
            {
                if (match(ho)) return true;

                if (ho is Model mod)
                    if (mod.Objects.AnyChildren(match)) return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy, and a sub-model is tested before its contents, the opposite of GetAllObjects; the
        /// copy of each level is taken when that level is first enumerated.
        /// </summary>
        public IEnumerable<HydroObject> WhereChildren(Predicate<HydroObject> match)
        {
            foreach (var ho in this.ToList())
            {
                if (match(ho))
                    yield return ho;

                if (ho is Model mod)
                    foreach (var modho in mod.Objects.WhereChildren(match))
                        yield return modho;
            }

            yield break;
        }

        /// <summary>
        /// Searches direct children only and returns the first match or null.
        /// </summary>
        internal HydroObject Find(Predicate<HydroObject> match)
        {
            return this.ToList().Find(match);
        }

        /// <summary>
        /// Recursive; a child's own Guid is checked before searching inside it, so the first hit in
        /// depth-first order wins.
        /// </summary>
        internal HydroObject Find(Guid guid)
        {
            for (int i = 0; i <= this.list.Count - 1; i++)
            {
                if (this.list[i].Guid == guid)
                {
                    return this.list[i];
                }
                else if (this.list[i] is Model m)
                {
                    var val = m.Objects.Find(guid);
                    if (val != null)
                        return val;
                }
            }
            return null;
        }

        /// <summary>
        /// Hit test over direct children using an open square of half-width 16 around X and Y: an
        /// object at (100, 50) matches 84 &lt; x &lt; 116 and 34 &lt; y &lt; 66. It scans from last
        /// to first, so when squares overlap the later entry wins.
        /// </summary>
        internal HydroObject Find(float x, float y)
        {
            for (int i = this.Count - 1; i >= 0; i += -1)
            {
                if (x > this.ElementAt(i).X - 16 && x < this.ElementAt(i).X + 16)
                {
                    if (y > this.ElementAt(i).Y - 16 && y < this.ElementAt(i).Y + 16)
                    {
                        return this.ElementAt(i);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on direct children only.
        /// </summary>
        internal HydroObject FindByName(string description)
        {
            for (int i = 0; i <= this.list.Count - 1; i++)
            {
                if (this.list[i].Description == description)
                {
                    return this.list[i];
                }
            }

            return null;
        }

        [Obsolete("Replaced by Find(Guid guid)")]
        internal HydroObject Find(int id)
        {
            return Find(id, list);
        }

        [Obsolete("Only used by Find(in id")]
        internal HydroObject Find(int id, List<HydroObject> hydroObjects)
        {
            for (int i = 0; i <= hydroObjects.Count - 1; i++)
            {
                if (hydroObjects[i].ID == id)
                {
                    return hydroObjects[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Recursive, returning the first object whose type and description both match, in
        /// depth-first order; a sub-model is searched inside only when it does not match itself.
        /// </summary>
        internal HydroObject FindByNameAndType(string name, ObjectsType type)
        {
            for (int i = 0; i <= this.list.Count - 1; i++)
            {
                if (this.list[i].Type == type & this.list[i].Description == name)
                {
                    return this.list[i];
                }
                else
                {
                    Model m;
                    m = this.list[i] as Model;
                    if (m != null)
                    {
                        HydroObject val = m.Objects.FindByNameAndType(name, type);
                        if (val != null)
                            return val;
                    }
                }
            }

            return null;
        }

        internal IEnumerable<HydroObject> FindByNamePart(string description)
        {
            // Case is ignored by upper-casing both sides. An empty search string matches every
            // object, because Contains of an empty string is true.
            string upCaseDescription = description.ToString().ToUpper();
            foreach (var ho in this)
            {
                if (ho.Description.ToString().ToUpper().Contains(upCaseDescription))
                { 
                    yield return ho;
                }

                Model m;
                m = ho as Model;
                if (m != null)
                {
                    // The original text is passed down, and each level upper-cases it again.
                    foreach (var chi in m.Objects.FindByNamePart(description))
                        yield return chi;
                }
            }
            
        }

        /// <summary>
        /// Lazy and recursive, with each sub-model yielded, if its type matches, before its
        /// contents.
        /// </summary>
        internal IEnumerable<HydroObject> FindByType(ObjectsType type)
        {
            foreach (var ho in this)
            {
                if (ho.Type == type)
                {
                    yield return ho;
                }

                if (ho is Model)
                {
                    var subModel = ho as Model;
                    foreach (var subho in subModel.Objects.FindByType(type))
                        yield return subho;                   
                }
            }
        }

        /// <summary>
        /// A sub-model that is itself a TResult is yielded and is also searched for nested matches.
        /// </summary>
        internal IEnumerable<TResult> AllChildrenOfType<TResult>()
        {
            foreach (var ho in this)
            {
                if (ho is TResult cast) { yield return cast; }

                if (ho is Model mod)
                {
                    var val = mod.Objects.AllChildrenOfType<TResult>();
                    foreach (var v in val) { yield return v; }
                }
            }
        }

        /// <summary>
        /// Get all objects with results in the model
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<HydroObject> GetAllObjectsWithResults()
        {
            // A sub-model is always searched inside, then yielded after its contents only if it
            // has results of its own.
            foreach (var ho in this)
            {
                if (ho is Model mod)
                {
                    foreach (var v in mod.Objects.GetAllObjectsWithResults()) { yield return v; }
                }

                if (ho.Results.Count > 0)
                    yield return ho;

            }

        }

        /// <summary>
        /// Get only active objects with results in the model
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<HydroObject> GetAllActiveObjectsWithResults()
        {
            // An inactive sub-model is skipped together with its whole subtree, even if objects
            // inside it are active.
            foreach (var ho in this.Where(x => x.IsActive))
            {
                if (ho is Model mod)
                {
                    foreach (var v in mod.Objects.GetAllActiveObjectsWithResults()) { yield return v; }
                }

                if (ho.Results.Count > 0)
                    yield return ho;
            }
        }

        /// <summary>
        /// Get all incomplete objects in the model
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<HydroObject> GetAllIncompleteObjects()
        {
            foreach (var ho in this)
            {
                if (ho is Model mod)
                {
                    foreach (var v in mod.Objects.GetAllIncompleteObjects()) { yield return v; }
                }

                // The non-short-circuit | checks all four parameter groups; any unread entry marks
                // the object incomplete.
                if (ho.Parameters.UnreadParameters.Any() | ho.InitialStates.UnreadParameters.Any() | ho.Inputs.UnreadParameters.Any() | ho.Outputs.UnreadParameters.Any()) 
                    yield return ho;
            }
        }

        /// <summary>
        /// Get only active objects
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<IHydroObjectWithDatabase> GetAllActiveHydroObjectWithDatabase()
        {
            // An inactive sub-model's subtree is skipped. Because of the else-if, an active
            // sub-model is searched inside but never yielded itself.
            foreach (var ho in this)
            {
                if (ho.IsActive && ho is Model)
                {
                    foreach (var v in ((Model)ho).Objects.GetAllActiveHydroObjectWithDatabase()) 
                        yield return v; 
                }
                else if (ho.IsActive && ho is IHydroObjectWithDatabase)
                {
                    yield return (IHydroObjectWithDatabase)ho;
                }
            }
        }

        /// <summary>
        /// Get only active objects with initial time for convergence and validity control
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<IHydroObjectWithInitialTime> GetAllActiveHydroObjectInitialTimes()
        {
            // Same traversal rules as GetAllActiveHydroObjectWithDatabase: inactive subtrees are
            // skipped and sub-models themselves are not yielded.
            foreach (var ho in this)
            {
                if (ho.IsActive && ho is Model)
                {
                    foreach (var v in ((Model)ho).Objects.GetAllActiveHydroObjectInitialTimes())
                        yield return v;
                }
                else if (ho.IsActive && ho is IHydroObjectWithInitialTime)
                {
                    yield return (IHydroObjectWithInitialTime)ho;
                }
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        /// <summary>
        /// Enumerates the live list, so adding or removing during a foreach throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<HydroObject> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        #endregion Internal Methods

        #region Protected Methods

        /// <summary>
        /// Raised with this collection as sender.
        /// </summary>
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            this.CollectionChanged?.Invoke(this, e);
        }

        #endregion Protected Methods

        #region Internal Methods

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // Unused object section heading
            sr.ReadLine(); // Internal use
            sr.ReadLine(); // Unused count
            // Convert.ToInt32 throws on non-numeric text and returns 0 for null, in which case no
            // objects are read.
            int read = Convert.ToInt32(sr.ReadLine());
            this.Clear();
            for (int i = 0; i <= read - 1; i++)
            {
                HydroObject hydroObj = HydroObjectFactory.Create(sr);
                this.Add(hydroObj);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("HydroObjects");
            sw.WriteLine("4.001");
            sw.WriteLine(this.Count);
            sw.WriteLine(this.Count);
            foreach (HydroObject hydroObj in this)
            {
                hydroObj.Write(sw);
            }
        }

        /// <summary>
        /// Read the element of a collection. The collection name is stripped by the method and only the elements must be in the xmlReader.
        /// </summary>
        /// <param name="xmlReader"></param>
        [Obsolete("Read(XmlReader xmlReader) is obsolete, since version 2.2 the objects are read in the project methods")]
        internal void Read(XmlReader xmlReader)
        {
            // An empty element has no children and no matching end element, so reading a subtree
            // would find nothing.
            if (xmlReader.IsEmptyElement == true) return;

            var rdr = xmlReader.ReadSubtree();
            // Moves onto the collection element itself, so the loop sees only what is inside it.
            rdr.Read();
            while (rdr.Read())
            {
                if (!rdr.IsStartElement() || rdr.IsEmptyElement) continue;

                // The Id element's content is consumed and otherwise ignored.
                if (rdr.Name == "Id") { rdr.Read(); continue; }

                // Elements whose names are not ObjectsType values are passed over.
                if (Enum.TryParse(rdr.Name, out ObjectsType val))
                {
                    HydroObject hydroObj = HydroObjectFactory.Create(val);
                    hydroObj.Read(rdr);
                    this.Add(hydroObj);
                }
            }
            // Closing the subtree reader leaves the outer reader on the collection's end element.
            rdr.Close();
        }

        /// <summary>
        /// Write the collection and the elements with the specified name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="xmlWriter"></param>
        [Obsolete("Write(string name, XmlWriter xmlWriter) is obsolete, since version 2.2 the objects are written in the project methods")]
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            foreach (HydroObject hydroObj in this)
            {
                xmlWriter.WriteStartElement(hydroObj.Type.ToString());
                hydroObj.Write(xmlWriter);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Bulk fill without naming or CollectionChanged. When the parent reports exactly one zone
        /// it is applied to every object, and sub-models are subscribed for forwarding.
        /// </summary>
        internal void Load(List<HydroObject> hydroObjects)
        {
            if (hydroObjects == null || !hydroObjects.Any()) return;

            var zones = this.parentModel.GetZones();
            string zone = null;
            if (zones.Count() == 1)
            {
                zone = zones.First();
            }

            foreach (var hydroObject in hydroObjects)
            {
                hydroObject.ParentModel = this.parentModel;
                if (zone != null)
                {
                    hydroObject.Zone = zone;
                }

                hydroObject.ZoneChanged += this.OnZoneChanged;
                this.list.Add(hydroObject);

                if (hydroObject is Model child)
                {
                    child.Objects.CollectionChanged += this.ForwardCollectionChanged;
                }
            }
        }

        [Obsolete("Add(HydroObject hydroObject) is obsolete, this method was used by the Read method for model version anterior to 2.2")]
        private void Add(HydroObject hydroObject)
        {
            if (hydroObject == null) return;

            hydroObject.ParentModel = this.parentModel;

            hydroObject.ZoneChanged += this.OnZoneChanged;

            if (hydroObject is Model child)
            {
                child.Objects.CollectionChanged += this.ForwardCollectionChanged;
            }

            this.list.Add(hydroObject);
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Keeps the original sender, so a change several levels down reaches the top through each
        /// level with the innermost collection as sender.
        /// </summary>
        private void ForwardCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.CollectionChanged?.Invoke(sender, e);
        }

        private void OnZoneChanged(object sender, StringChangedEventArgs e)
        {
            this.ZoneChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Numbers the description against direct siblings of the same type, matching
        /// case-sensitively. With siblings "Station" and "Station 3", a new "Station" gets count 1
        /// from the exact match and 3 from the parsed suffix, and becomes "Station 4".
        /// </summary>
        private void SetHydroObjectName(HydroObject newHydroObject)
        {
            // Summary:
            //     Check if an object having the same type and short description already exists
            //     in order to get a unique name.

            int count = 0;
            var type = newHydroObject.Type;
            foreach (var item in this.Where(ho => ho.Type == type))
            {
                // If this object has the same type
                {
                    if (item.Description == newHydroObject.Description)
                    {
                        count = Math.Max(count, 1);
                    }
                    else if (item.Description.StartsWith(newHydroObject.Description) && int.TryParse(item.Description.Remove(0, newHydroObject.Description.Length + 1), out int numberInDescription))
                    {
                        count = Math.Max(count, numberInDescription);
                    }
                }
            }

            // A custom description with no clash is kept as it is; a description equal to
            // TypeDescription always gets a number, so the first default-named object becomes "...
            // 1".
            if (newHydroObject.Description != newHydroObject.TypeDescription && count == 0)
                return;

            newHydroObject.Description = newHydroObject.Description + " " + (count + 1);
        }

        #endregion Private Methods

        #region HydroObject with F_ResetOutputs
        /// <summary>
        /// Same traversal rules as the other active-object queries: inactive subtrees are skipped
        /// and sub-models are searched inside but not yielded.
        /// </summary>
        internal IEnumerable<IResetOutputs> GetAllActiveHydroObjectToReset()
        {
            foreach (var ho in this)
            {
                if (ho.IsActive && ho is Model)
                {
                    foreach (var v in ((Model)ho).Objects.GetAllActiveHydroObjectToReset())
                        yield return v;
                }
                else if (ho.IsActive && ho is IResetOutputs)
                {
                    yield return (IResetOutputs)ho;
                }
            }
        }
        #endregion HydroObject with F_ResetOutputs
    }
}
