/*
 * Base of every element in the hydrological network. It holds the element's parameter,
 * initial-state, input and output sets, its results and its up and down links, and runs the
 * per-step simulation contract. Inputs are pulled as sums of the outputs that linked neighbours
 * name. Subclasses compute their outputs and then call the base ComputeOutput, which adds each
 * result to a running mean that SaveStep records and resets. The class also copies itself, checks
 * values against their ranges, and reads and writes two formats: XML, read element by element, and
 * an older line format whose read and write orders must match exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.RS.Events;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Base of every hydro object. Per simulation the solver calls PrepareComputation once, then
    /// per step GetInputs and ComputeOutput (upstream objects first), SaveStep every DtSave and
    /// AdvanceTime, and finally EndComputation and ResizeResults.
    /// </summary>
    public abstract class HydroObject : BindableBase
    {
        /// <summary>
        /// Shared by all instances and advanced with Interlocked.Increment, so objects built on
        /// different threads still get distinct IDs; the first object of a session gets 1.
        /// </summary>
        private static int lastId;

        private string description;
        /// <summary>
        /// New objects start in zone "A".
        /// </summary>
        private string zone = "A";
        private bool isActive = true;
        private bool selected;
        private float x;
        private float y;
        /// <summary>
        /// Holds the GUID read from a file only until ParentModel is set; after that the getter
        /// ignores it.
        /// </summary>
        private Guid parentModelGuid;

        // Typed loosely and filled on first use: DataPoints holds a WPF Color, so only objects
        // that use curves load WPF.
        private System.Collections.IList series;

        protected HydroObject(ObjectsType type)
        {
            // Type must be assigned before description, because TypeDescription reads Type; in the
            // other order every new object would take the description of the enum's default value.
            Type = type;
            description = TypeDescription;
            Guid = Guid.NewGuid();
            ID = Interlocked.Increment(ref lastId);
            Parameters = new Parameters();
            InitialStates = new Parameters();
            Inputs = new Parameters();
            Outputs = new Parameters();
            Results = new Results();
            UpLinks = new ObjectLinks();
            DownLinks = new ObjectLinks();
            ModelValidity = new ModelValidity();
            ResultValidity = new ResultValidity();
        }

        /// <summary>
        /// Raised only through the Zone setter; SetZone, reading and copying change the zone
        /// silently.
        /// </summary>
        public event EventHandler<StringChangedEventArgs> ZoneChanged;

        #region Properties

        public ObjectsType Type { get; private set; }

        public string TypeDescription => EnumDescriptionConverter.GetEnumDescription(Type);

        public string Description
        {
            get { return description; }
            set { SetProperty(ref description, value); }
        }

        /// <summary>
        /// Messages that format an object (e.g. a regulation's invalid transition) show its name.
        /// </summary>
        public override string ToString() => Description;

        /// <summary>
        /// IDs of the parent models below the root and of this object, joined by "\" (the path
        /// Project.FindObject(string) resolves).
        /// </summary>
        public string FullName => ParentModel?.ParentModel == null ? ID.ToString() : ParentModel.FullName + "\\" + ID;

        public Guid Guid { get; set; }

        /// <summary>
        /// Unique in a session; objects read from old text files take the ID stored there.
        /// </summary>
        public int ID { get; set; }

        public Model ParentModel { get; set; }

        /// <summary>
        /// The parent's Guid once attached; the value read from the file before that.
        /// </summary>
        public Guid ParentModelGuid
        {
            get { return ParentModel?.Guid ?? parentModelGuid; }
            set { parentModelGuid = value; }
        }

        public Parameters Parameters { get; }
        public Parameters InitialStates { get; }
        public Parameters Inputs { get; }
        public Parameters Outputs { get; }
        /// <summary>
        /// Reading this property creates the list, so code that only needs to know whether series
        /// exist (Copy, both Write methods) tests the field instead.
        /// </summary>
        public List<DataPoints> Series => (List<DataPoints>)(series ??= new List<DataPoints>());
        public Results Results { get; }
        public ObjectLinks UpLinks { get; }
        public ObjectLinks DownLinks { get; }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                // SetProperty is not used, so the notification below is raised even when the value
                // does not change.
                isActive = value;
                // Passes true; the base ignores the argument and only raises PropertyChanged for
                // IsActive, while overrides receive it.
                SetIsActiveProperty(true);
            }
        }

        public bool Selected
        {
            get { return selected; }
            set { SetProperty(ref selected, value); }
        }

        public float X
        {
            get { return x; }
            set { SetProperty(ref x, value); }
        }

        public float Y
        {
            get { return y; }
            set { SetProperty(ref y, value); }
        }

        public virtual double XCoordinate { get; set; }
        public virtual double YCoordinate { get; set; }
        public virtual double ZCoordinate { get; set; }

        /// <summary>
        /// Setting a different zone raises ZoneChanged(old, new).
        /// </summary>
        public virtual string Zone
        {
            get { return zone; }
            set
            {
                // An equal value returns early, so setting the same zone raises neither
                // PropertyChanged nor ZoneChanged.
                if (zone == value) return;
                // The previous zone is captured before SetZone overwrites the field, so the event
                // can report both values.
                var old = zone;
                SetZone(value);
                OnPropertyChanged(() => Zone);
                OnZoneChanged(this, new StringChangedEventArgs(old, value));
            }
        }

        public bool IsStateDependent { get; set; }
        public bool IsConvertible { get; protected set; }

        public ModelValidity ModelValidity { get; private set; }
        public ResultValidity ResultValidity { get; private set; }
        public ValidMessage.MessageCategoryEnum ModelValidityCategory => ModelValidity.Status;
        public ValidMessage.MessageCategoryEnum ResultValidityCategory => ResultValidity.Status;

        /// <summary>
        /// Time step and recording step of the running simulation, in seconds.
        /// </summary>
        protected double Dt { get; private set; }
        protected double DtSave { get; private set; }

        #endregion

        /// <summary>
        /// Sets the zone without raising any event.
        /// </summary>
        public void SetZone(string value)
        {
            zone = value;
        }

        internal virtual void OnZoneChanged(object sender, StringChangedEventArgs e)
        {
            ZoneChanged?.Invoke(sender, e);
        }

        internal virtual void SetIsActiveProperty(bool? thisObjectOnly = false)
        {
            OnPropertyChanged(() => IsActive);
        }

        internal bool IsInput(Parameter parameter) => Inputs.Contains(parameter);

        /// <summary>
        /// Matching is by parameter name only: any data link on an up link, or any reverse link on
        /// a down link, whose target is this name counts.
        /// </summary>
        internal bool IsInputConnected(Parameter parameter)
        {
            return UpLinks.Any(l => l.UpDownDataLinks.Any(d => d.TargetName == parameter.Name)) ||
                   DownLinks.Any(l => l.DownUpDataLinks.Any(d => d.TargetName == parameter.Name));
        }

        #region Computation

        /// <summary>
        /// Called once per run before any step. It passes dtCount to each result's Init and clears
        /// the running sums, so no mean carries over from an earlier run.
        /// </summary>
        internal virtual void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            Dt = dt;
            DtSave = dtSave;
            foreach (var result in Results)
            {
                result.Init(dtCount);
                result.AverageSum = 0;
                result.AverageCount = 0;
            }
        }

        /// <summary>
        /// Each connected input becomes the sum of the outputs its data links name. Values pass
        /// unconverted: objects compute in SI (m/s, m3/s) whatever unit their parameters show.
        /// </summary>
        internal virtual void GetInputs()
        {
            // Only connected inputs are overwritten; an unconnected input keeps the value set on
            // it.
            foreach (var input in Inputs.Where(IsInputConnected))
            {
                // Example: two up links each have a data link to "Qin", and their sources give 2
                // and 3, so Qin becomes 5. A source name the neighbour lacks gives 0 from the base
                // GiveOutput. The base GiveOutput does not use the unit.
                input.Value = UpLinks.Sum(l => l.UpDownDataLinks.Where(d => d.TargetName == input.Name).Sum(d => l.UpObject.GiveOutput(d.SourceName, input.Unit))) +
                              DownLinks.Sum(l => l.DownUpDataLinks.Where(d => d.TargetName == input.Name).Sum(d => l.DownObject.GiveOutput(d.SourceName, input.Unit)));
            }
        }

        /// <summary>
        /// Subclasses compute their outputs first; this adds the step to the recording averages.
        /// </summary>
        internal virtual void ComputeOutput()
        {
            // Reads Parameter.Value as it is now, so overrides must call this only after writing
            // their outputs; otherwise the mean would mix in the previous step's value.
            foreach (var result in Results)
            {
                result.AverageSum += result.Parameter.Value;
                result.AverageCount++;
            }
        }

        internal virtual double GiveOutput(string name, UnitEnum unit)
        {
            // A name not in Outputs gives 0, not an exception.
            var output = Outputs.Find(name);
            return output?.Value ?? 0;
        }

        internal virtual void AdvanceTime()
        {
        }

        /// <summary>
        /// Records the current value, or the mean since the last record when
        /// Settings.AverageOverRecordingTimeStep is on and the result may be averaged.
        /// </summary>
        internal virtual void SaveStep()
        {
            foreach (var result in Results)
            {
                // Example: with averaging on, values 1, 2 and 3 over three steps record 2; with it
                // off, or for a CannotAverage result, 3 is recorded. The AverageCount check avoids
                // dividing by zero when no step has been computed since the last record.
                result.Add(Settings.AverageOverRecordingTimeStep && !result.CannotAverage && result.AverageCount > 0
                    ? result.AverageSum / result.AverageCount
                    : result.Parameter.Value);
                // Clearing the sums after each record makes every mean cover only the steps since
                // the previous record.
                result.AverageSum = 0;
                result.AverageCount = 0;
            }
        }

        internal virtual void EndComputation()
        {
        }

        internal virtual void ResizeResults()
        {
            foreach (var result in Results)
            {
                result.ResizeToContent();
            }
        }

        /// <summary>
        /// Each result tied to an initial condition gives it its value at the save index.
        /// </summary>
        internal virtual void SetInitialConditionsFromResults(double index)
        {
            // Counter > 0 skips results with nothing recorded; on an empty array the index would
            // clamp to 0 and values[0] would throw.
            foreach (var result in Results.Where(r => r.InitializationParameter != null && r.Counter > 0))
            {
                // State results keep the recorded value at the floor of the index; all other
                // results are interpolated between neighbouring records.
                result.InitializationParameter.Value = result.Parameter.Type == CategoryEnum.State
                    ? ConstantAfterInterpolatationFromResult(result, index)
                    : LinearInterpolatationFromResult(result, index);
            }
        }

        internal double LinearInterpolatationFromResult(Result result, double index)
        {
            var values = result.GetValues();
            // Example: values [10, 20, 30] and index 1.25 give i = 1 and 20 + (30 - 20) * 0.25 =
            // 22.5. Index 5 clamps to i = 2, and with no next value it returns 30.
            int i = Math.Max(0, Math.Min((int)Math.Floor(index), values.Length - 1));
            return i + 1 < values.Length ? values[i] + (values[i + 1] - values[i]) * (index - i) : values[i];
        }

        internal double ConstantAfterInterpolatationFromResult(Result result, double index)
        {
            var values = result.GetValues();
            // With values [10, 20, 30], index 1.9 gives values[1] = 20, and any index past the end
            // gives 30.
            return values[Math.Max(0, Math.Min((int)Math.Floor(index), values.Length - 1))];
        }

        #endregion

        #region Validity

        /// <summary>
        /// An active object warns for parameters or initial conditions outside their registered
        /// range and for fixed inputs that no data link feeds.
        /// </summary>
        internal virtual void CheckModelValidity()
        {
            // Messages are cleared before the IsActive test, so an inactive object ends up with
            // none.
            ModelValidity.Messages.Clear();
            if (!IsActive) return;

            // The bounds are inclusive: a value equal to Min or Max gives no warning.
            foreach (var p in Parameters.Concat(InitialStates).Where(p => p.Value < p.Min || p.Value > p.Max))
            {
                AddMessage(ModelValidity, ValidMessage.MessageCategoryEnum.Warning,
                    $"{Description} ({TypeDescription}): {p.Name} = {p.Value} {EnumDescriptionConverter.GetEnumDescription(p.Unit)} is outside the range [{p.Min}, {p.Max}]");
            }

            // When Inputs.MustBeSaved is set, the connection check below is skipped; range
            // warnings already added stay.
            if (Inputs.MustBeSaved) return;
            // Inputs marked ValueNotRequired never warn, even when unlinked.
            foreach (var p in Inputs.Where(p => !p.ValueNotRequired && !IsInputConnected(p)))
            {
                AddMessage(ModelValidity, ValidMessage.MessageCategoryEnum.Warning,
                    $"{Description} ({TypeDescription}): input {p.Name} is not connected");
            }
        }

        internal virtual void CheckResultValidity()
        {
            ResultValidity.Messages.Clear();
        }

        private static void AddMessage(Validity validity, ValidMessage.MessageCategoryEnum category, string text)
        {
            validity.Messages.Add(new ValidMessage { Category = category, Message = text });
        }

        #endregion

        #region Copy

        /// <summary>
        /// A new object of the same type (new Guid) with the name, zone, position, parameter and
        /// initial condition values and series points of this one.
        /// </summary>
        internal virtual HydroObject Copy()
        {
            // The factory gives the copy its type's default parameter lists. Values are then
            // copied by position, and Math.Min stops at the shorter list when the counts differ.
            var copy = HydroObjectFactory.Create(Type);
            copy.Description = Description;
            copy.SetZone(Zone);
            copy.X = X;
            copy.Y = Y;
            copy.XCoordinate = XCoordinate;
            copy.YCoordinate = YCoordinate;
            copy.ZCoordinate = ZCoordinate;
            // The field is set directly, so the new object raises no IsActive notification and
            // calls no SetIsActiveProperty override.
            copy.isActive = isActive;
            copy.IsStateDependent = IsStateDependent;
            for (int i = 0; i < Math.Min(Parameters.Count, copy.Parameters.Count); i++) copy.Parameters[i].Value = Parameters[i].Value;
            for (int i = 0; i < Math.Min(InitialStates.Count, copy.InitialStates.Count); i++) copy.InitialStates[i].Value = InitialStates[i].Value;
            // The field is tested so that copying an object that never used curves does not create
            // an empty series list on the original or the copy.
            if (series != null) CopySeries(copy);
            return copy;
        }

        /// <summary>
        /// Keeping the DataPoints and Point code in a method that is never inlined keeps those
        /// types out of the caller's compiled body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CopySeries(HydroObject copy)
        {
            // Series are paired by index up to the shorter list. Each point is rebuilt as a new
            // Point, so the copy's lists do not hold the original's point objects.
            for (int i = 0; i < Math.Min(Series.Count, copy.Series.Count); i++)
            {
                copy.Series[i].Points.Clear();
                foreach (var point in Series[i].Points) copy.Series[i].Points.Add(new Point(point.X, point.Y));
            }
        }

        #endregion

        #region XML

        /// <summary>
        /// Reads the object element: ReadElement for each child element, then OnReadMethod.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            // An empty element has no children to read, but OnReadMethod still runs.
            if (!xmlReader.IsEmptyElement)
            {
                // The subtree reader stops at this element's end. Its first Read lands on the
                // element itself (depth 0), so Depth == 1 selects only direct children.
                var reader = xmlReader.ReadSubtree();
                reader.Read();
                while (reader.Read())
                {
                    if (reader.Depth == 1) ReadElement(reader);
                }

                // Closing the subtree moves the outer reader past the end of this element, ready
                // for its next sibling.
                reader.Close();
            }

            OnReadMethod();
        }

        internal virtual void ReadElement(XmlReader xmlReader)
        {
            // Empty elements are skipped, so for example an empty Description keeps the type's
            // default name.
            if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement) return;

            switch (xmlReader.Name)
            {
                // Collection elements go to their own readers and return before the text handling
                // below.
                case "Parameters": Parameters.Read(xmlReader); return;
                case "InitialStates": InitialStates.Read(xmlReader); return;
                case "Inputs": Inputs.Read(xmlReader); return;
                case "Outputs": Outputs.Read(xmlReader); return;
                case "UpLinks": UpLinks.Read(xmlReader); return;
                case "DownLinks": DownLinks.Read(xmlReader); return;
                case "Series": ReadSeries(xmlReader); return;
            }

            var element = xmlReader.Name;
            // Moves onto the element's text node, whose Value is the stored string.
            if (!xmlReader.Read()) return;
            var value = xmlReader.Value;
            switch (element)
            {
                case "Description": Description = value; break;
                case "Guid": Guid = new Guid(value); break;
                case "ParentModelGuid": ParentModelGuid = new Guid(value); break;
                case "Id": ID = Convert.ToInt32(value); break;
                case "Zone": SetZone(value); break;
                // Invariant parsing matches the invariant strings Write produces, so files read
                // back the same whatever the machine's culture.
                case "X": X = RSApplication.SingleFromInvariantString(value); break;
                case "Y": Y = RSApplication.SingleFromInvariantString(value); break;
                case "XCoordinate": XCoordinate = RSApplication.DoubleFromInvariantString(value); break;
                case "YCoordinate": YCoordinate = RSApplication.DoubleFromInvariantString(value); break;
                case "ZCoordinate": ZCoordinate = RSApplication.DoubleFromInvariantString(value); break;
                // The field is set directly, so loading raises no IsActive notification.
                case "IsActive": isActive = Convert.ToBoolean(value); break;
                case "IsStateDependent": IsStateDependent = Convert.ToBoolean(value); break;
            }
        }

        /// <summary>
        /// Each child element, named after a series description, fills that series.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSeries(XmlReader xmlReader)
        {
            var reader = xmlReader.ReadSubtree();
            reader.Read();
            while (reader.Read())
            {
                // Only start elements that are direct children name a series; their content is
                // left to DataPoints.Read.
                if (reader.Depth != 1 || !reader.IsStartElement()) continue;
                // DecodeName undoes the EncodeLocalName used by WriteSeries. A name that matches
                // no series is skipped.
                var name = XmlConvert.DecodeName(reader.Name);
                Series.FirstOrDefault(s => s.Description == name)?.Read(reader);
            }

            reader.Close();
        }

        internal virtual void OnReadMethod()
        {
        }

        internal virtual void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteElementString("Description", Description);
            xmlWriter.WriteElementString("Guid", Guid.ToString());
            xmlWriter.WriteElementString("ParentModelGuid", ParentModelGuid.ToString());
            // Writes the field rather than the virtual Zone, so any override of Zone does not
            // change what is stored.
            xmlWriter.WriteElementString("Zone", zone);
            xmlWriter.WriteElementString("X", RSApplication.ToInvariantString(X));
            xmlWriter.WriteElementString("Y", RSApplication.ToInvariantString(Y));
            xmlWriter.WriteElementString("XCoordinate", RSApplication.ToInvariantString(XCoordinate));
            xmlWriter.WriteElementString("YCoordinate", RSApplication.ToInvariantString(YCoordinate));
            xmlWriter.WriteElementString("ZCoordinate", RSApplication.ToInvariantString(ZCoordinate));
            xmlWriter.WriteElementString("IsActive", isActive.ToString());
            xmlWriter.WriteElementString("IsStateDependent", IsStateDependent.ToString());
            Parameters.Write("Parameters", xmlWriter);
            InitialStates.Write("InitialStates", xmlWriter);
            Inputs.Write("Inputs", xmlWriter);
            Outputs.Write("Outputs", xmlWriter);
            // No Series element is written when the list was never created or is empty, so reading
            // such a file leaves series untouched.
            if (series != null && series.Count > 0) WriteSeries(xmlWriter);
            UpLinks.Write("UpLinks", xmlWriter);
            DownLinks.Write("DownLinks", xmlWriter);
        }

        /// <summary>
        /// Element names are the series descriptions, encoded where XML needs it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteSeries(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Series");
            foreach (var s in Series) s.Write(XmlConvert.EncodeLocalName(s.Description), xmlWriter);
            xmlWriter.WriteEndElement();
        }

        #endregion

        #region Text format (before 2.2)

        /// <summary>
        /// Layout after the subclass's own lines: tag, version, ID, description, X, Y, zone, the
        /// four parameter blocks, the series count and series, then the up and down link IDs.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal virtual void Read(StreamReader sr)
        {
            // Lines must be read in exactly the order Write(StreamWriter) writes them; the tag and
            // version lines are read and discarded.
            sr.ReadLine(); // HydroObject
            sr.ReadLine(); // Version
            ID = Convert.ToInt32(sr.ReadLine());
            Description = sr.ReadLine();
            X = RSApplication.SingleFromInvariantString(sr.ReadLine());
            Y = RSApplication.SingleFromInvariantString(sr.ReadLine());
            SetZone(sr.ReadLine());
            Parameters.Read(sr);
            InitialStates.Read(sr);
            Inputs.Read(sr);
            Outputs.Read(sr);
            // The count line is always present because Write writes 0 when no series list exists.
            int count = Convert.ToInt32(sr.ReadLine());
            // A count of 0 skips ReadSeries, so no series list is created.
            if (count > 0) ReadSeries(sr, count);
            UpLinks.Read(sr);
            DownLinks.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal virtual void Write(StreamWriter sw)
        {
            sw.WriteLine("HydroObject");
            // The version line is written but not checked by Read(StreamReader).
            sw.WriteLine("4.001");
            sw.WriteLine(ID);
            sw.WriteLine(Description);
            sw.WriteLine(RSApplication.ToInvariantString(X));
            sw.WriteLine(RSApplication.ToInvariantString(Y));
            sw.WriteLine(zone);
            Parameters.Write(sw);
            InitialStates.Write(sw);
            Inputs.Write(sw);
            Outputs.Write(sw);
            // Writing 0 for an uncreated list keeps the line layout that Read(StreamReader)
            // expects.
            sw.WriteLine(series?.Count ?? 0);
            if (series != null) WriteSeries(sw);
            UpLinks.Write(sw);
            DownLinks.Write(sw);
        }

        [Obsolete]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSeries(StreamReader sr, int count)
        {
            // When the file holds more series than the object has, the extra ones are read into
            // throwaway DataPoints, so the reader stays aligned for the link blocks that follow.
            for (int i = 0; i < count; i++) (i < Series.Count ? Series[i] : new DataPoints()).Read(sr);
        }

        [Obsolete]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteSeries(StreamWriter sw)
        {
            foreach (var s in Series) s.Write(sw);
        }

        #endregion
    }
}
