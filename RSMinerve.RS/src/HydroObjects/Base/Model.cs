/*
 * Model is a hydro object that holds child hydro objects, which may themselves be Models, together
 * with the Links between them, and it passes each computation stage on to its active children. Its
 * zone comes from the children's zones unless one is being assigned, in which case the assigned
 * zone is pushed down to every child, while zone changes in children bubble up through
 * OnZoneChanged. Loading ends in Restore, which resolves each child's link lists against this
 * model's Links and then propagates parameter Flow across links, group interfaces and parent
 * models. PrepareComputation fills Interfaces, which GiveOutput and the text Write depend on.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using RSMinerve.Base;
    using RSMinerve.RS.Events;
    using RSMinerve.RS.HydroObjects;
    using RSMinerve.RS.Comparers;

    /// <summary>
    /// Represents a model consisting of hydro objects and their connections.
    /// </summary>
    public class Model : HydroObject
    {
        #region Fields

        /// <summary>
        /// Zone value last reported by this model; comparing against it stops repeated change
        /// events and lets the setter return early when the value is unchanged.
        /// </summary>
        private string lastZone;
        /// <summary>
        /// Set only while the Zone setter runs, so the getter returns the value being assigned
        /// while children are updated, instead of recomputing it from children that are only partly
        /// updated.
        /// </summary>
        private string assignedZone;

        #endregion

        #region Constructors

        /// <summary>
        /// Child zone changes reach OnZoneChanged through this subscription, which Close removes.
        /// Setting MustBeCreated and MustBeSaved on both parameter lists keeps this model out of a
        /// parent's UpdateParameterNames, which only renames lists where both flags are false.
        /// </summary>
        public Model() : base(ObjectsType.Model)
        {
            this.Interfaces = new List<GroupInterface>();

            this.Objects = new HydroObjectCollection(this);
            this.Links = new Links();
            this.BackgroundImage = new BackgroundImage();

            this.View = new DisplaySettings();

            this.Objects.ZoneChanged += this.OnZoneChanged;

            this.Inputs.MustBeCreated = true;
            this.Inputs.MustBeSaved = true;

            this.Outputs.MustBeCreated = true;
            this.Outputs.MustBeSaved = true;
        }

        /// <summary>
        /// Builds the same containers and subscription as the parameterless constructor, but with a
        /// caller-chosen type; a change to one constructor has to be repeated in the other.
        /// </summary>
        public Model(ObjectsType type) : base(type)
        {
            this.Interfaces = new List<GroupInterface>();

            this.Objects = new HydroObjectCollection(this);
            this.Links = new Links();
            this.BackgroundImage = new BackgroundImage();

            this.View = new DisplaySettings();

            this.Objects.ZoneChanged += this.OnZoneChanged;

            this.Inputs.MustBeCreated = true;
            this.Inputs.MustBeSaved = true;

            this.Outputs.MustBeCreated = true;
            this.Outputs.MustBeSaved = true;
        }

        #endregion

        #region Properties

        public override string Zone
        {
            get
            {
                if (!string.IsNullOrEmpty(this.assignedZone))
                {
                    return this.assignedZone;
                }

                // For example, children in zones "B" and "A" make the getter store the first zone
                // in SemiNumericComparer order through SetZone and return both zones joined as a
                // single "; " string.
                var zones = this.GetZones();
                if (zones.Any())
                {
                    this.SetZone(zones.First());
                    return string.Join("; ", zones);
                }

                // Reached when the model has no children, so it reports its own stored zone.
                return base.Zone;
            }

            set
            {
                // An empty or null assignment falls back to zone "A".
                if (string.IsNullOrEmpty(value)) value = "A";

                if (value == this.lastZone)
                {
                    return;
                }

                // assignedZone must be set before the change event and the child loop, because
                // both can read Zone back through OnZoneChanged.
                this.assignedZone = value;
                this.SetZone(value);
                // Sent with this model as sender, so OnZoneChanged skips its recompute branch and
                // only forwards the event; the old value passed is lastZone before it is updated.
                this.OnZoneChanged(this, new StringChangedEventArgs(this.lastZone, value));
                this.lastZone = value;
                // Each child raises its own ZoneChanged here; since lastZone already equals value,
                // OnZoneChanged does not recompute the zone for these events.
                foreach (HydroObject item in this.Objects)
                {
                    item.Zone = value;
                }

                // Cleared so that later reads derive the zone from the children again.
                this.assignedZone = null;
            }
        }

        /// <summary>
        /// Gets the list of group interfaces in the model.
        /// </summary>
        public List<GroupInterface> Interfaces { get; private set; }

        /// <summary>
        /// Gets or sets the display settings of the model.
        /// </summary>
        public DisplaySettings View { get; set; }

        /// <summary>
        /// Gets the background image settings.
        /// </summary>
        public BackgroundImage BackgroundImage { get; set; }

        /// <summary>
        /// Gets the collection of hydro objects in the model.
        /// </summary>
        public HydroObjectCollection Objects { get; private set; }

        /// <summary>
        /// Gets the collection of links between hydro objects.
        /// </summary>
        public Links Links { get; private set; }

        #endregion

        /// <summary>
        /// Closes this model and all child objects and clears messages
        /// </summary>
        public virtual void Close()
        {
            // Detached before the children are cleared so that nothing from the emptied collection
            // reaches OnZoneChanged; nothing in the class attaches it again.
            this.Objects.ZoneChanged -= this.OnZoneChanged;
            this.Objects.Clear();
            this.Links.Clear();
            this.ModelValidity.Messages.Clear();
            this.ResultValidity.Messages.Clear();

        }

        internal IOrderedEnumerable<string> GetZones()
        {
            var zones = new List<string>();

            foreach (HydroObject ho in this.Objects)
            {
                // A nested Model with children contributes its children's zones rather than its
                // own combined string; an empty nested Model falls through and contributes its own
                // Zone.
                if ((ho is Model model) && model.Objects.Any())
                {
                    zones.AddRange(model.GetZones());
                }
                else if (!zones.Contains(ho.Zone))
                {
                    zones.Add(ho.Zone);
                }
            }

            // Distinct is needed because the nested AddRange skips the Contains check. The ordered
            // sequence is deferred, so each enumeration of it (Any, First and Join in the Zone
            // getter) sorts the list again.
            var orderBy = zones.Distinct().OrderBy(x => x, new SemiNumericComparer());
            return orderBy;
        }

        internal bool HasHydroObjectWithDatabase(ObjectsType dataSource)
        {
            // Searches depth first; an inactive child is skipped together with everything nested
            // inside it.
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                if (ho.Type == dataSource)
                {
                    return true;
                }

                if (ho is Model model && model.HasHydroObjectWithDatabase(dataSource))
                {
                    return true;
                }
            }

            return false;
        }

        internal override void SetIsActiveProperty(bool? thisObjectOnly = false)
        {
            base.SetIsActiveProperty(thisObjectOnly);
            foreach (var ho in this.Objects)
            {
                // Every child receives false, whatever value this model was given.
                ho.SetIsActiveProperty(false);
            }
        }

        /// <summary>
        /// Check model and parameter validity
        /// </summary>
        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();

            // An inactive model validates only itself. When it is active, the messages of each
            // child are copied into this model's list, so a nested model's messages reach the top.
            if (this.IsActive)
            {
                foreach (HydroObject ho in this.Objects)
                {
                    ho.CheckModelValidity();
                    this.ModelValidity.Messages.AddRange(ho.ModelValidity.Messages);
                }

                foreach (Link link in this.Links)
                {
                    // Links record their problems directly in this model's ModelValidity.
                    link.IsReadyToCompute(this.ModelValidity);
                }
            }

            // The change notifications are raised even for an inactive model, so bound views
            // refresh either way.
            this.OnPropertyChanged(() => this.ModelValidity);
            this.OnPropertyChanged(() => this.ModelValidityCategory);
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.PrepareComputation(dt, dtSave, dtCount);
            }

            // Rebuilt on each preparation from all GroupInterface children, inactive ones
            // included. Until this runs the list is empty, and GiveOutput returns 0.0.
            this.Interfaces.Clear();
            this.Interfaces.AddRange(this.Objects.OfType<GroupInterface>());
        }

        /// <summary>
        /// Answers with the first interface whose inputs contain the name, after the model has
        /// gathered its own inputs; when no interface has that input the result is 0.0.
        /// </summary>
        internal override double GiveOutput(string name, UnitEnum unit)
        {
            this.GetInputs();
            var iface = this.Interfaces.FirstOrDefault(i => i.Inputs.Exists(name));
            return iface?.GiveOutput(name, unit) ?? 0.0;
        }

        internal override void ComputeOutput()
        {
            // A model computes nothing itself; its step only makes each active child pull its
            // inputs.
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.GetInputs();
            }
        }

        internal override void AdvanceTime()
        {
            // Children advance before the model's own base state does; ResizeResults keeps the
            // same order.
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.AdvanceTime();
            }

            base.AdvanceTime();
        }

        internal override void SaveStep()
        {
            // Only active children save a step; the model has no step data of its own here.
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.SaveStep();
            }
        }

        internal override void EndComputation()
        {
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.EndComputation();
            }
        }

        internal override void ResizeResults()
        {
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.ResizeResults();
            }

            base.ResizeResults();
        }

        internal override void SetInitialConditionsFromResults(double index)
        {
            foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
            {
                ho.SetInitialConditionsFromResults(index);
            }
        }

        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();

            if (this.IsActive)
            {
                // Only active children are checked, unlike CheckModelValidity, which checks all of
                // them.
                foreach (HydroObject ho in this.Objects.Where(x => x.IsActive))
                {
                    ho.CheckResultValidity();
                    this.ResultValidity.Messages.AddRange(ho.ResultValidity.Messages);
                }
            }

            this.OnPropertyChanged(() => this.ResultValidity);
            this.OnPropertyChanged(() => this.ResultValidityCategory);
        }

        internal override void OnZoneChanged(object sender, StringChangedEventArgs e)
        {
            // Reacts only to changes from children that differ from the cached zone. The zone is
            // recomputed through the getter and a change is reported on this model's behalf only
            // when the combined value really moved.
            if (sender != this && this.lastZone != e.NewValue)
            {
                string newZone = this.Zone;
                if (this.lastZone != newZone)
                {
                    this.lastZone = newZone;
                    base.OnZoneChanged(this, new StringChangedEventArgs(this.lastZone, newZone));
                }
            }

            // The original event is always forwarded, whether or not a recompute happened.
            base.OnZoneChanged(sender, e);
        }

        [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1202", Justification = "This method has to be placed here for testing purposes")]
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            sr.ReadLine(); // Type
            // The stored validity is read into a throwaway object only to advance the stream past
            // it; the model's validity is rebuilt by checking.
            var validity = new Validity();
            validity.Read(sr);
            this.Links.Read(sr);
            this.Objects.Read(sr);
            this.View.Read(sr);
            // These two lines hold the interface IDs written by Write and are discarded on load.
            sr.ReadLine(); // Groupinterface ID
            sr.ReadLine(); // Levelinterface ID

            // A placeholder is inserted at index 0 so that base.Read fills one more initial-state
            // slot than the model keeps; Write inserts the same placeholder, which keeps both
            // layouts aligned.
            var input = new Parameter();
            this.InitialStates.Insert(0, input);
            base.Read(sr);
            this.InitialStates.RemoveAt(0);

            // Runs only after Links and Objects are loaded, because Restore resolves link IDs
            // against them; UpdateParameterNames then relies on the restored link lists.
            this.Restore();
            this.UpdateParameterNames();
            this.lastZone = this.Zone;
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("Model");
            sw.WriteLine("1.1");

            this.ModelValidity.Write(sw);
            this.Links.Write(sw);
            this.Objects.Write(sw);
            this.View.Write(sw);

            // Writes the ID of the first interface with no output at Upstream position, or 0 if
            // there is none; an interface with no outputs matches this test and the next one.
            var upstreamInterface = this.Interfaces.FirstOrDefault(i => i.Outputs.All(p => !(p.Position == ParameterPosition.Upstream)));
            sw.WriteLine(upstreamInterface?.ID ?? 0);

            // Writes the ID of the first interface whose outputs are all at Upstream position, or
            // 0 if there is none.
            var downStreamInterfaces = this.Interfaces.FirstOrDefault(i => i.Outputs.All(p => p.Position == ParameterPosition.Upstream));
            sw.WriteLine(downStreamInterfaces?.ID ?? 0);

            var input = new Parameter();
            this.InitialStates.Insert(0, input);
            base.Write(sw);
            this.InitialStates.RemoveAt(0);
        }

        [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Reviewed.")]
        internal override void ReadElement(XmlReader xmlReader)
        {
            // Only non-empty start elements are handled, so an empty element leaves the defaults
            // in place.
            if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement) return;

            // Element names match those written by Write(XmlWriter); any other element goes to the
            // base class.
            switch (xmlReader.Name)
            {
                case "DisplaySettings":
                    this.View.Read(xmlReader);
                    break;
                case "BackgroundImage":
                    this.BackgroundImage.Read(xmlReader);
                    break;
                case "Objects":
                    this.Objects.Read(xmlReader);
                    break;
                case "Links":
                    this.Links.Read(xmlReader);
                    break;
                default:
                    base.ReadElement(xmlReader);
                    break;
            }
        }

        internal override void OnReadMethod()
        {
            // Restore is skipped for a model with no children, since there would be no links to
            // resolve.
            if (this.Objects.Any())
            {
                this.Restore();
            }

            // Caches the derived zone so that later child events are compared against the value as
            // loaded.
            this.lastZone = this.Zone;
            base.OnReadMethod();
        }

        [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1202:ElementsMustBeOrderedByAccess", Justification = "Reviewed.")]
        public virtual void Restore()
        {
            // Model links are resolved first, because the per-object link lists below look them up
            // in this.Links.
            this.Links.RestoreObjects(this);

            foreach (HydroObject ho in this.Objects)
            {
                ho.UpLinks.RestoreLinks(this);
                ho.DownLinks.RestoreLinks(this);
            }

            // Flow is applied only after every child's link lists are restored, since
            // ApplyParameterFlow walks UpLinks and DownLinks.
            foreach (HydroObject ho in this.Objects)
            {
                ApplyParameterFlow(ho);
            }
        }

        /// <summary>
        /// Copies the Flow of each input parameter onto every data link that targets it. When the
        /// other end is a GroupInterface, the flow also goes to that interface's matching output
        /// and to the parent model's input of the same name. For example, a child input "Qin" fed
        /// from interface output "Qg" updates the link, the "Qg" output and the parent's "Qg"
        /// input, then reapplies this method to the parent.
        /// </summary>
        private static void ApplyParameterFlow(HydroObject hydroObject)
        {
            bool changes = false;
            foreach (Parameter par in hydroObject.Inputs)
            {
                foreach (Link link in hydroObject.UpLinks)
                {
                    foreach (DataLink datalink in link.UpDownDataLinks)
                    {
                        // Links whose flow already matches are left alone, which is what lets the
                        // recursion stop.
                        if (datalink.TargetName == par.Name && datalink.Flow != par.Flow)
                        {
                            datalink.Flow = par.Flow;
                            if (link.UpObject is GroupInterface)
                            {
                                foreach (Parameter ifpar in link.UpObject.Outputs)
                                {
                                    if (ifpar.Name == datalink.SourceName && ifpar.Flow != datalink.Flow)
                                    {
                                        ifpar.Flow = datalink.Flow;
                                        // The change is only recorded when there is a parent model
                                        // to pass it up to.
                                        if (hydroObject.ParentModel != null)
                                        {
                                            changes = true;
                                            foreach (Parameter modpar in hydroObject.ParentModel.Inputs)
                                            {
                                                if (modpar.Name == datalink.SourceName)
                                                {
                                                    modpar.Flow = datalink.Flow;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Same as above for downstream links, using DownUpDataLinks and the link's
                // DownObject.
                foreach (Link link in hydroObject.DownLinks)
                {
                    foreach (DataLink datalink in link.DownUpDataLinks)
                    {
                        if (datalink.TargetName == par.Name && datalink.Flow != par.Flow)
                        {
                            datalink.Flow = par.Flow;
                            if (link.DownObject is GroupInterface)
                            {
                                foreach (Parameter ifpar in link.DownObject.Outputs)
                                {
                                    if (ifpar.Name == datalink.SourceName && ifpar.Flow != datalink.Flow)
                                    {
                                        ifpar.Flow = datalink.Flow;
                                        if (hydroObject.ParentModel != null)
                                        {
                                            changes = true;
                                            foreach (Parameter modpar in hydroObject.ParentModel.Inputs)
                                            {
                                                if (modpar.Name == datalink.SourceName)
                                                {
                                                    modpar.Flow = datalink.Flow;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The recursion climbs one level at a time and ends at a top-level model or when no
            // interface output changed.
            if (changes && (hydroObject.ParentModel != null))
            {
                ApplyParameterFlow(hydroObject.ParentModel);
            }
        }

        /// <summary>
        /// Writes the elements that ReadElement handles, after the base content.
        /// </summary>
        internal override void Write(XmlWriter xmlWriter)
        {
            base.Write(xmlWriter);
            this.View.Write("DisplaySettings", xmlWriter);
            this.BackgroundImage.Write("BackgroundImage", xmlWriter);
            this.Links.Write("Links", xmlWriter);
        }

        /// <summary>
        /// Uses a fresh factory instance of each object type as a reference for names. For direct
        /// children whose parameter lists are neither created nor saved, each parameter is renamed
        /// by position to the reference name, and every data link that names it is renamed first so
        /// links keep matching. Matching is by index, so the reference must have at least as many
        /// parameters as the item.
        /// </summary>
        [Obsolete]
        private void UpdateParameterNames()
        {
            foreach (ObjectsType type in Enum.GetValues(typeof(ObjectsType)))
            {
                var ho = HydroObjectFactory.Create(type);
                foreach (HydroObject item in this.Objects.Where(x => x.Type == type))
                {
                    if (!item.Inputs.MustBeSaved && !item.Inputs.MustBeCreated)
                    {
                        for (int index = 0; index < item.Inputs.Count; index++)
                        {
                            // The old input name is still needed to find the data links, so the
                            // links are renamed before the input itself.
                            if (item.Inputs[index].Name != ho.Inputs[index].Name)
                            {
                                foreach (Link link in item.UpLinks)
                                {
                                    foreach (DataLink datalink in link.UpDownDataLinks)
                                    {
                                        if (datalink.TargetName == item.Inputs[index].Name)
                                        {
                                            datalink.TargetName = ho.Inputs[index].Name;
                                        }
                                    }
                                }

                                foreach (Link link in item.DownLinks)
                                {
                                    foreach (DataLink datalink in link.DownUpDataLinks)
                                    {
                                        if (datalink.TargetName == item.Inputs[index].Name)
                                        {
                                            datalink.TargetName = ho.Inputs[index].Name;
                                        }
                                    }
                                }

                                item.Inputs[index].Name = ho.Inputs[index].Name;
                            }
                        }
                    }

                    if (!item.Outputs.MustBeSaved && !item.Outputs.MustBeCreated)
                    {
                        for (int index = 0; index < item.Outputs.Count; index++)
                        {
                            if (item.Outputs[index].Name != ho.Outputs[index].Name)
                            {
                                foreach (Link link in item.DownLinks)
                                {
                                    foreach (DataLink datalink in link.UpDownDataLinks)
                                    {
                                        if (datalink.SourceName == item.Outputs[index].Name)
                                        {
                                            datalink.SourceName = ho.Outputs[index].Name;
                                        }
                                    }
                                }

                                foreach (Link link in item.UpLinks)
                                {
                                    foreach (DataLink datalink in link.DownUpDataLinks)
                                    {
                                        if (datalink.SourceName == item.Outputs[index].Name)
                                        {
                                            datalink.SourceName = ho.Outputs[index].Name;
                                        }
                                    }
                                }
                            }

                            // Applied at every index, but it only changes the name where it
                            // differed, after the link sources above are renamed.
                            item.Outputs[index].Name = ho.Outputs[index].Name;
                        }
                    }
                }
            }
        }
    }
}
