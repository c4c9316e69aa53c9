/*
 * Holds one hydrological project, a root Model of hydro objects with its Solver, Settings, series
 * selections, zone names and GIS and module XML fragments, and reads and writes it as .rsm files.
 * Open picks the XML reader or the line-based UTF-16 reader and then runs restore passes in a
 * fixed order: guid registry, regulation sensors, planner links, zones and renamed parameters.
 * SaveAs and ExportSubModel both write XML through Write. A private guid set mirrors the objects
 * of the root Model and is kept free of duplicates by handlers on the model's object collection.
 * The same handlers keep Zones and the series selections in step with the model. SaveModuleData
 * and SaveGISData patch an already saved file in place instead of rewriting the whole project.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Events;

namespace RSMinerve.RS
{
    /// <summary>
    /// Bindable so that views are notified through SetProperty when CurrentSeriesSelection changes.
    /// The other collections notify through ObservableCollection or not at all. Model is replaced
    /// only by the readers, which move the two event subscriptions to the new root each time.
    /// </summary>
    public class Project : BindableBase
    {
        #region Private fields

        /// <summary>
        /// Only names whose extension equals this string pass IsValidFilename. The comparison is
        /// ordinal, so "model.RSM" is rejected while "model.rsm" passes.
        /// </summary>
        const string strRsmExtension = ".rsm";

        /// <summary>
        /// The version validation guid is RSProject validation guid prior to version 4.001.
        /// </summary>
        private const string validationGuid = "3B0C99E8-4766-43dd-83DC-0A7D7F12B8BF";

        /// <summary>
        /// Guids of the root Model and of the objects found under it. FindObject(Guid) answers null
        /// for any guid missing here. AddGuid and ResetGuidList give an object a new Guid when its
        /// guid is already present, so two live objects never share an entry.
        /// </summary>
        private readonly HashSet<Guid> guidList = new HashSet<Guid>();
        /// <summary>
        /// Backing field for CurrentSeriesSelection. The StreamReader overload of
        /// OpenSeriesSelection writes it directly through the property, so bindings are notified.
        /// </summary>
        private SeriesSelection currentSeriesSelection;

        # region ILocking objects

        // Some ILocking objects for multithreading access
        private readonly object seriesSelectionsLock = new object();
        /// <summary>
        /// Each lock is handed to WPF with one collection through EnableCollectionSynchronization,
        /// so bound views can read that collection while another thread changes it. The lock
        /// objects must stay paired with their collections for as long as the collections live.
        /// </summary>
        private readonly object zonesLock = new object();
        
        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Builds an empty project around a fresh Model described as "New". The two subscriptions
        /// made at the end are what keep the guid registry, Zones and the series selections in
        /// step. Read and ReadObsolete detach them from the old root and attach them to the new one
        /// whenever Model is replaced, and Close detaches them.
        /// </summary>
        public Project()
        {
            // Local time of construction. The readers shown here never overwrite it.
            DateCreation = DateTime.Now;


            this.Model = new Model();
            this.Solver = new Solver();
            this.Settings = new Settings();

            SeriesSelections = new ObservableCollection<SeriesSelection>();
            // Lets an ItemsControl bound to SeriesSelections observe adds and removes made on a
            // worker thread. WPF takes seriesSelectionsLock while it reads the collection.
            BindingOperations.EnableCollectionSynchronization(SeriesSelections, seriesSelectionsLock);

            Zones = new ObservableCollection<string>();
            // Same arrangement for Zones, which ResetZones clears and refills on every zone or
            // removal change.
            BindingOperations.EnableCollectionSynchronization(Zones, zonesLock);

            // Stays empty here. The legacy reader sends data sources to Solver.Inputs instead.
            DataSourcesString = new List<string>();

            // Keyed by module name. Write encodes each key with XmlConvert.EncodeName and the XML
            // reader decodes it again.
            ModulesData = new Dictionary<string, string>();

            // An empty string means no RSGIS element is written.
            GISData = string.Empty;

            // Open, SaveAs and ExportSubModel's caller replace this placeholder with the file name
            // without extension.
            Model.Description = "New";
            // Subscribed after Model is fully built, so constructing the empty model raises no
            // registry or zone updates.
            Model.Objects.CollectionChanged += OnModelCollectionChanged;
            Model.ZoneChanged += OnZoneChanged;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Replaced only inside Read and ReadObsolete, which move the event handlers along with it.
        /// </summary>
        public Model Model { get; private set; }
        public Solver Solver { get; private set; }
        public Settings Settings { get; private set; }
        public ObservableCollection<string> Zones { get; private set; }
        public DateTime DateCreation { get; set; }
        /// <summary>
        /// Set by Open once a read has fully succeeded. SaveModuleData and SaveGISData load and
        /// overwrite the file at this path.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Written in XML only when non-empty. In the legacy layout it is the line that follows the
        /// model.
        /// </summary>
        public string DatabaseFilename { get; set; }
        public List<string> DataSourcesString { get; private set; }

        /// <summary>
        /// Each value is the inner XML of one child of the Modules element. Write skips any value
        /// that fails IsValidXml.
        /// </summary>
        internal Dictionary<string, string> ModulesData { get; private set; }


        /// <summary>
        /// Inner XML of the RSGIS element, or a ShapeFiles fragment built by the legacy reader.
        /// Only SetGISData and the readers change it.
        /// </summary>
        internal string GISData { get; private set; }

        /// <summary>
        /// The XML reader never sets this property. Only the legacy selection reader points it at
        /// the selection it has just read.
        /// </summary>
        public SeriesSelection CurrentSeriesSelection
        {
            get { return currentSeriesSelection; }
            set
            {
                SetProperty(ref currentSeriesSelection, value);
            }
        }

        /// <summary>
        /// Cleaned by OnModelCollectionChanged when referenced objects are removed from the model.
        /// </summary>
        public ObservableCollection<SeriesSelection> SeriesSelections { get; private set; }

        #endregion

        #region Project methods

        /// <summary>
        /// Checks the registry before searching, so a guid that was never registered, or was
        /// removed with its object, returns null without walking the model. For a registered guid
        /// the actual lookup is delegated to Model.Objects.Find.
        /// </summary>
        internal HydroObject FindObject(Guid guid)
        {
            if (!guidList.Contains(guid))
                return null;

            return Model.Objects.Find(guid);
        }

        [Obsolete("Replace by FindObject(Guid guid)")]
        internal HydroObject FindObject(string fullPath)
        {
            if (!string.IsNullOrEmpty(fullPath))
            {
                char[] MyChar = { '\\' };
                HydroObject myHO;
                // maxIter is the index of the last segment. A path of a single ID gives 0, so the
                // loop runs once and takes the else branch.
                string[] finalPath = fullPath.Split(MyChar);
                int maxIter = finalPath.Length - 1;

                Model myModel = Model;
                int i = 0;

                do
                {
                    // Convert.ToInt32 throws FormatException for a segment that is not an integer,
                    // including the empty segment left by a trailing backslash.
                    int Id = Convert.ToInt32(finalPath[i]);

                    // While more segments follow, a found object becomes the model to search next.
                    // The cast throws if it is not a Model. A missing object leaves the search in
                    // the same model.
                    if (maxIter - i > 0)
                    {
                        myHO = myModel.Objects.Find(Id);
                        if (myHO != null)
                            myModel = ((Model)myHO);
                        i++;
                    }
                    else
                    {
                        myHO = myModel.Objects.Find(Id);
                        i++;
                    }
                }
                while (!(i > maxIter));

                return myHO;
            }
            else
                return null;

        }

        #region **************VERY IMPORTANT COMMENTS**********************
        /*
         * InvariantCulture : sometimes, the Tostring() method use a culture info that depends on
         * Windows regional settings. Example: 30766.45 will be written as 30766,45 in French
         * provinces.
         * To avoid this problem, we should always use Tostring(CultureInfo.InvariantCulture.NumberFormat), in 
         * all the used methods.
         */
        #endregion

        internal void Open(string filename)
        {
            // Name and existence are checked before RSApplication.Folder is touched, so a rejected
            // path leaves the application folder unchanged.
            if (!IsValidFilename(filename))
            {
                throw new InvalidOperationException(string.Format("Model filename is not valid '{0}'", filename));
            }

            var fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                throw new InvalidOperationException(string.Format("File '{0}' not found", filename));
            }

            // Set before reading and left in place even when the read then fails.
            RSApplication.Folder = Path.GetDirectoryName(filename);

            // Is it a xml file
            if (FileVersion.IsXml(filename))
            {
                // Everything raised while updating or reading, including exceptions from Read, is
                // rethrown as InvalidOperationException with the cause kept as the inner
                // exception.
                try
                {
                    // When FileVersion reports that the file needs updating, it is updated in
                    // place on disk before the XmlReader opens it.
                    if (FileVersion.CheckForUpdate(filename))
                        FileVersion.Update(filename);

                    using (XmlReader xmlReader = XmlReader.Create(filename))
                    {
                        Read(xmlReader);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file '{0}'", filename), ex);
                }
            }
            else
            {
                try
                {
                    // The legacy format is a UTF-16 text file whose first line must equal
                    // validationGuid. Any other first line stops the read before anything is
                    // parsed.
                    using (var sr = new StreamReader(filename, new UnicodeEncoding()))
                    {
                        string part = sr.ReadLine();
                        if (part != validationGuid)
                        {
                            // Thrown inside the try block, so the caller sees it as the inner
                            // exception of "Failed to open file".
                            throw new InvalidOperationException("Version of RS Model file is not valid");
                        }
                        Read(sr);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file '{0}'", filename), ex);
                }
            }
            
            // The restore passes run only after a read that did not throw, and in this order. The
            // registry comes first because RestoreCriteriaSensors resolves sensors through
            // FindObject(Guid), which answers null for unregistered guids. Planner links, zones
            // and renamed parameters follow.
            ResetGuidList();

            RestoreCriteriaSensors(Model);
            RestoreDataInPlanners(Model);
            ResetZones(Model);
            RestoreParameters();

            // Set only after every step has succeeded, so a failed open leaves the previous
            // FileName in place.
            FileName = filename;
            Model.Description = Path.GetFileNameWithoutExtension(filename);
        }
        
        internal void SaveAs(string filename)
        {
            // The name is checked before anything else. The root is then written with an empty
            // export level on every regulation criterion, and the model is renamed after the file.
            // The new description stays even if the write fails. FileName itself is not changed by
            // this method.
            if (!IsValidFilename(filename))
            {
                throw new InvalidOperationException(string.Format("Model filename is not valid '{0}'", filename));
            }

            SetCriteriaExportLevel(string.Empty, Model);

            Model.Description = Path.GetFileNameWithoutExtension(filename);

            try
            {
                // This local named Settings hides the project's Settings property for the rest of
                // this block. Write reads the property, not this variable.
                var Settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
                using (var xmlWriter = XmlWriter.Create(filename, Settings))
                {
                    Write(Model, xmlWriter);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Failed to save file '{0}'", filename), ex);
            }
        }
        
        internal void Close()
        {
            // The handlers are detached before Model.Close, so whatever Close does to the object
            // collection no longer touches the guid registry, Zones or the selections.
            FileName = "";
            Model.Objects.CollectionChanged -= OnModelCollectionChanged;
            Model.ZoneChanged -= OnZoneChanged;

            Model.Close();
        }

        internal void RestoreCriteriaSensors(Model model)
        {
            // Resolves each criterion's sensor in two passes over every Regulation returned by
            // AllChildrenOfType. The first pass uses the stored path and copies the found sensor's
            // Guid back. The second pass uses the Guid for every criterion that has one, so a guid
            // found by the path pass is resolved again and its result wins.
            foreach (Regulation regul in model.Objects.AllChildrenOfType<Regulation>())
            {
                foreach (var critEl in regul.Transitions.SelectMany(trans => trans.Criteria, (trans, critEl) => new { trans, critEl })
                                                        .Where(a => a.critEl.SensorFullPath != string.Empty)
                                                        .Select(a => a.critEl))
                {
                    // Uses the path lookup. The cast throws InvalidCastException if the object
                    // found at that path is not a Sensor.
                    critEl.Sensor = (Sensor)FindObject(critEl.SensorFullPath);
                    if (critEl.Sensor != null)
                        critEl.SensorGuid = critEl.Sensor.Guid;
                }

                foreach (var critEl in regul.Transitions.SelectMany(trans => trans.Criteria, (trans, critEl) => new { trans, critEl })
                                                        .Where(a => a.critEl.SensorGuid != Guid.Empty)
                                                        .Select(a => a.critEl))
                {
                    // Replaces whatever the path pass found. If the guid is not in the registry,
                    // Sensor becomes null.
                    critEl.Sensor = (Sensor)FindObject(critEl.SensorGuid);
                }
               
            }
        }
       
        internal void RestoreDataInPlanners(Model model)
        {
            // Re-links every rule and condition of each planner after loading. The object is
            // looked up by its stored guid in the given model's objects, and the parameter by name
            // among that object's results. When the object is not found, HO becomes null and
            // Parameter keeps the value it had. When no result matches the name, FirstOrDefault
            // sets Parameter to null.
            foreach (var ho in model.Objects.FindByType(ObjectsType.Planner))
            {
                Planner planner = (Planner)ho;

                foreach (Rule rr in planner.RuleList)
                {
                    foreach (RuleCondition rc in rr.ConditionList)
                    {
                        rc.HO = model.Objects.Find(rc.HOGuid);
                        if (rc.HO != null)
                            rc.Parameter = rc.HO.Results.FirstOrDefault(pp => pp.Parameter.Name == rc.ParameterName);

                        // SelectedRuleState refers to another rule of the same planner, matched on
                        // GuiD. An empty guid means no rule is selected, and the field is left as
                        // it was.
                        if (rc.SelectedRuleStateGuid != Guid.Empty)
                            rc.SelectedRuleState = planner.RuleList.FirstOrDefault(r => r.GuiD == rc.SelectedRuleStateGuid);

                    }
                    // The rule's own target is restored after its conditions, the same way: by
                    // guid, then by parameter name.
                    rr.HO = model.Objects.Find(rr.HOGuid);
                    if (rr.HO != null)
                        rr.Parameter = rr.HO.Results.FirstOrDefault(pp => pp.Parameter.Name == rr.ParameterName);
                }
            }
        }

        internal void UpadateLinksInPlanners(List<HydroObject> objectsPasted, Dictionary<Guid, Guid> oldNewGuids)
        {
            // After objects are pasted, conditions of pasted planners that refer to another pasted
            // object are moved to that object's copy. oldNewGuids maps each original guid to its
            // copy's guid. Example: a condition on object A, whose copy received guid G', is
            // pointed at the object found under G' and at the result of the same parameter name.
            // Conditions on objects outside the paste keep their link.
            foreach (var hydroObject in objectsPasted)
            {
                Planner planner = hydroObject as Planner;
                if (planner != null)
                {

                    //Update old links with new guids
                    foreach (var rule in planner.RuleList)
                    {
                        foreach (RuleCondition cond in rule.ConditionList)
                        {
                            if (cond.HO != null && oldNewGuids.ContainsKey(cond.HO.Guid))
                            {
                                // The parameter name is captured before HO is replaced, because
                                // the lookup on the copy matches by name. The condition must
                                // already have a Parameter for this to work.
                                string paName = cond.Parameter.Parameter.Name;
                                cond.HO = Model.Objects.Find(oldNewGuids[cond.HO.Guid]);
                                cond.Parameter = cond.HO.Results.FirstOrDefault(r => r.Parameter.Name == paName);
                            }
                        }
                    }
                    //If no longer links, update new to false
                    if (!planner.UpLinks.Any())
                        planner.ResetVariable();
                }
            }

        }

        private void SetCriteriaExportLevel(string path, Model model)
        {
            // Walks model and every Model nested under it through Objects.OfType<Model>(),
            // stamping path on each criterion of every Regulation met. Regulation and State are
            // Models too, so they are visited and their children are searched as well.
            Regulation regul = model as Regulation;
            if (regul != null)
            {
                foreach (CriteriaElement crit in regul.Transitions.SelectMany(trans => trans.Criteria))
                {
                    crit.ExportLevel = path;
                }
            }

            foreach (Model object_model in model.Objects.OfType<Model>())
            {
                SetCriteriaExportLevel(path, object_model);
            }
        }

        private void ClearCriteriaExportLevel(Model model)
        {
            // Performs the same walk as SetCriteriaExportLevel but always writes an empty level.
            // ExportSubModel calls it in finally, so a failed export does not leave paths behind.
            Regulation regul = model as Regulation;
            if (regul != null)
            {
                foreach (CriteriaElement crit in regul.Transitions.SelectMany(trans => trans.Criteria))
                {
                    crit.ExportLevel = string.Empty;
                }
            }

            foreach (Model object_model in model.Objects.OfType<Model>())
            {
                ClearCriteriaExportLevel(object_model);
            }
        }

        /// <summary>
        /// Repairs objects whose stored parameters did not all match by name. The match is made
        /// only when exactly one output (or input) parameter stayed unread and exactly one stored
        /// name was not recognised. The stored value is copied into the parameter, and every data
        /// link that still uses the old name is renamed. Example: an unread output "Qout" with the
        /// unknown pair ("Q", 5.0) gives Qout the value 5.0, and links with SourceName "Q" become
        /// "Qout". With two or more unmatched entries on either side nothing changes.
        /// </summary>
        private void RestoreParameters()
        {
            //From old version 1.4.2
            foreach (HydroObject hydroObject in Model.Objects.GetAllIncompleteObjects())
            {
                if (hydroObject.Outputs.UnreadParameters.Count == 1 && hydroObject.Outputs.NotFoundParameters.Count == 1)
                {
                    Parameter parameter = hydroObject.Outputs.UnreadParameters.First();
                    var parameterValue = hydroObject.Outputs.NotFoundParameters.First();
                    parameter.Value = parameterValue.Item2;

                    // For an output, this object is the source both in UpDownDataLinks of its
                    // downstream links and in DownUpDataLinks of its upstream links, so both sets
                    // are renamed.
                    foreach (var dataLink in hydroObject.DownLinks.SelectMany(link => link.UpDownDataLinks, (link, dataLink) => new { link, dataLink })
                                                                  .Where(a => a.dataLink.SourceName == parameterValue.Item1)
                                                                  .Select(a => a.dataLink))
                    {
                        dataLink.SourceName = parameter.Name;
                    }
                    
                    foreach (var dataLink in hydroObject.UpLinks.SelectMany(link => link.DownUpDataLinks, (link, dataLink) => new { link, dataLink })
                                                                .Where(a => a.dataLink.SourceName == parameterValue.Item1)
                                                                .Select(a => a.dataLink))
                    {
                        dataLink.SourceName = parameter.Name;
                    }
                }

                if (hydroObject.Inputs.UnreadParameters.Count == 1 && hydroObject.Inputs.NotFoundParameters.Count == 1)
                {
                    Parameter parameter = hydroObject.Inputs.UnreadParameters.First();
                    var parameterValue = hydroObject.Inputs.NotFoundParameters.First();
                    parameter.Value = parameterValue.Item2;

                    // For an input the object is the target, so TargetName is renamed in the
                    // opposite link directions from the output case.
                    foreach (var dataLink in hydroObject.DownLinks.SelectMany(link => link.DownUpDataLinks, (link, dataLink) => new { link, dataLink })
                                                                  .Where(a => a.dataLink.TargetName == parameterValue.Item1)
                                                                  .Select(a => a.dataLink))
                    {
                        dataLink.TargetName = parameter.Name;
                    }
                   
                    foreach (var dataLink in hydroObject.UpLinks.SelectMany(link => link.UpDownDataLinks, (link, dataLink) => new { link, dataLink })
                                                                .Where(a => a.dataLink.TargetName == parameterValue.Item1)
                                                                .Select(a => a.dataLink))
                    {
                        dataLink.TargetName = parameter.Name;
                    }
                }
            }
        }

        internal void ResetZones(Model model)
        {
            // Rebuilds Zones from scratch, so bound views see one clear followed by one add per
            // zone that model.GetZones returns.
            Zones.Clear();

            foreach (var z in model.GetZones())
            {
                Zones.Add(z);
            }
        }

        [Obsolete]
        internal void OpenSeriesSelection(StreamReader sr)
        {
            // Reads one legacy block: a name line, a count line, then that many path lines. Paths
            // that do not resolve are dropped. A null line at the end of the stream is skipped but
            // still counted, so the loop always ends after count steps. The new selection becomes
            // CurrentSeriesSelection.
            var line = sr.ReadLine();

            var newSeries = new SeriesSelection(line);

            var seriesCount = Convert.ToInt32(sr.ReadLine());

            SeriesSelections.Add(newSeries);
            CurrentSeriesSelection = newSeries;

            var i = 0;

            while (i <= seriesCount - 1)
            {
                line = sr.ReadLine();

                if (line != null)
                {
                    //ser reference
                    var seriesReference = GetSeriesReferenceFromPath(line);

                    if (seriesReference != null) currentSeriesSelection.Add(seriesReference);
                }

                i++;
            }
        }

        [Obsolete]
        internal void SaveSeriesSelection(SeriesSelection selection, StreamWriter sw)
        {
            // Writes the same name, count and paths layout that the StreamReader overload reads
            // back. A null or empty selection writes nothing.
            if (selection == null || !selection.Any())
                return;

            sw.WriteLine(selection.Name);
            sw.WriteLine(selection.Count);
            foreach (SeriesReference seriesReference in selection)
            {
                sw.WriteLine(GetPathFromSeriesReference(seriesReference));
            }
        }

        internal void OpenSeriesSelection(XmlReader xmlReader)
        {
            // Reads a Selection element through a subtree reader and appends the result to
            // SeriesSelections. The Name and Path children are read from inside it.
            // CurrentSeriesSelection is not changed. An empty Selection element, on the outer or
            // the inner reader, adds nothing.
            if (xmlReader.IsEmptyElement)
                return;

            SeriesSelection newSelection = new SeriesSelection();

            XmlReader innerReader = xmlReader.ReadSubtree();
            // The subtree reader starts before the element, so the first Read lands on Selection
            // itself, and the loop below then sees only its children.
            innerReader.Read(); // Skip this element (Selection)
            if (innerReader.IsEmptyElement)
            {
                return;
            }
            while (innerReader.Read())
            {
                // Empty children carry no text, so they are passed over instead of reading past
                // their end.
                if (!innerReader.IsStartElement() || innerReader.IsEmptyElement)
                    continue;

                switch (innerReader.Name)
                {
                    case "Name":
                        // Read moves to the text node, whose Value is the content. Leading and
                        // trailing newlines are trimmed, but other whitespace is kept.
                        if (innerReader.Read())
                        {
                            newSelection.Name = innerReader.Value.Trim('\n');
                        }
                        break;
                    case "Path":
                        if (innerReader.Read())
                        {
                            // Paths that no longer resolve in the current model are dropped
                            // silently.
                            SeriesReference seriesReference = GetSeriesReferenceFromPath(innerReader.Value.Trim('\n'));
                            if (seriesReference != null)
                                newSelection.Add(seriesReference);
                        }
                        break;
                }
            }
            // Closing the subtree reader moves the outer reader to the end of Selection, so the
            // caller continues with the next sibling.
            innerReader.Close();

            SeriesSelections.Add(newSelection);
        }

        internal void SaveSeriesSelection(SeriesSelection selection, XmlWriter xmlWriter)
        {
            // Mirrors the XML reader. An empty or null selection writes no element at all, so it
            // does not come back on the next open.
            if (selection == null || !selection.Any())
                return;

            xmlWriter.WriteStartElement("Selection");

            xmlWriter.WriteElementString("Name", selection.Name);

            foreach (SeriesReference seriesReference in selection)
            {
                xmlWriter.WriteElementString("Path", GetPathFromSeriesReference(seriesReference));
            }
            xmlWriter.WriteEndElement(); // Selection
        }

        private string GetPathFromSeriesReference(SeriesReference seriesReference)
        {
            // Builds a backslash path from the root model down to the referenced object, writing
            // each level as "Type Description". The parameter's LongName follows, then the
            // threshold in invariant culture when it is positive. Example: root "Basin" and
            // sub-model "Upper" (both of type Model), an object of type T named "S1", parameter
            // "Q" and threshold 2.5 give "Model Basin\Model Upper\T S1\Q\2.5".
            Model model = seriesReference.HydroObject.ParentModel;
            List<HydroObject> pathList = new List<HydroObject> { seriesReference.HydroObject };

            // Each ancestor is inserted at the front, so the list runs from the root down to the
            // object.
            for (; model != null; model = model.ParentModel)
            {
                pathList.Insert(0, model);
            }

            StringBuilder stringBuilder = new StringBuilder();
            foreach (HydroObject hydroObject in pathList)
            {
                stringBuilder.Append(hydroObject.Type)
                             .Append(" ")
                             .Append(hydroObject.Description)
                             .Append("\\");
            }

            stringBuilder.Append(seriesReference.Parameter.LongName);

            // A threshold of zero or below is omitted, so the reader restores the reference
            // without one.
            if (seriesReference.Threshold > 0)
            {
                stringBuilder.Append("\\")
                             .Append(seriesReference.Threshold.ToString(CultureInfo.InvariantCulture));
            }

            return stringBuilder.ToString();
        }

        private SeriesReference GetSeriesReferenceFromPath(string path)
        {
            // Reverses GetPathFromSeriesReference. The first segment, the root model, is skipped.
            // Middle segments select sub-models, the second-to-last selects a real object by type
            // and description, and the last selects a result by parameter LongName. Any miss ends
            // the walk and returns null.
            if (string.IsNullOrEmpty(path)) return null;

            HydroObject hydroObject = null;
            Parameter parameter = null;
            Model model = Model;
            var pathFromImported = path.Split(@"\".ToCharArray());

            bool b;
            double d;
            // A numeric last segment is treated as the threshold and removed. Invariant culture is
            // tried first and then the current culture. Example: "2,5" fails under invariant rules
            // but parses as 2.5 under a culture that uses a decimal comma.
            b = Double.TryParse(pathFromImported.Last(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                || Double.TryParse(pathFromImported.Last(), out d);
            if (b)
                Array.Resize(ref pathFromImported, pathFromImported.Length - 1);

            // After the threshold is removed, at least root, object and parameter are needed.
            // "Model Basin\T S1\Q" has three segments: index 1 is taken as the object and index 2
            // as the parameter.
            if (pathFromImported.Length <= 2)
                return null;

            for (int i = 0; i <= pathFromImported.Length - 1; i++)
            {
                if (i == 0)
                {
                    //just for first
                    continue;
                }

                if (i == pathFromImported.Length - 1)
                {
                    // Runs only when the object segment matched. An unknown LongName leaves
                    // parameter null and ends the walk.
                    if (hydroObject != null)
                        foreach (Result result in hydroObject.Results)
                        {
                            if (result.Parameter.LongName == pathFromImported[i])
                            {
                                parameter = result.Parameter;
                                break;
                            }
                        }

                    if (parameter == null)
                        break;
                }
                else if (i == pathFromImported.Length - 2)
                {
                    // The type is the text before the first space and the description is
                    // everything after it, so descriptions may contain spaces and types may not. A
                    // segment with no space makes Remove throw ArgumentOutOfRangeException.
                    var type = pathFromImported[i].Split(" ".ToArray()).First();
                    var desc = pathFromImported[i].Remove(0, type.Length + 1);

                    // Only the real objects of the model reached so far are searched, matched on
                    // both description and type name.
                    foreach (var pathHydroObject in model.Objects.RealObjects)
                    {
                        if (pathHydroObject.Description == desc && pathHydroObject.Type.ToString() == type)
                        {
                            hydroObject = pathHydroObject;
                            break;
                        }
                    }

                    if (hydroObject == null)
                        break;
                }
                else
                {
                    bool found = false;
                    // Sub-models are matched on description alone. The type parsed here is not
                    // compared.
                    foreach (Model subModel in model.Objects.SubModels)
                    {
                        var type = pathFromImported[i].Split(" ".ToArray()).First();
                        var desc = pathFromImported[i].Remove(0, type.Length + 1);

                        if (subModel.Description == desc)
                        {
                            model = subModel;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        break;
                    }
                }
            }

            // parameter is non-null only when every segment matched, because each miss breaks out
            // before the last segment is reached.
            if (parameter != null)
            {
                var sr = new SeriesReference(hydroObject, parameter);
                if (b)
                {
                    sr.Threshold = d;
                }
                return sr;
            }

            return null;
        }

        internal HydroObject ImportSubModel(string filename)
        {
            // Loads a model from another .rsm file and returns it without adding it to this
            // project. Only the XML branch runs the guid and link passes below. The legacy branch
            // returns the model exactly as it was read.
            if (!IsValidFilename(filename))
            {
                throw new InvalidOperationException(string.Format("Model filename is not valid '{0}'", filename));
            }
            var fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                throw new InvalidOperationException(string.Format("File '{0}' not found", filename));
            }

            // Is it a xml file
            Model importedSubModel;
            if (FileVersion.IsXml(filename))
            {
                try
                {
                    using (XmlReader xmlReader = XmlReader.Create(filename))
                    {
                        importedSubModel = LoadImportedSubModel(xmlReader);
                    }

                    // A root guid already used in this project is replaced. ResetGuidList then
                    // rebuilds the registry from the current Model and gives a new Guid to each
                    // imported object whose guid is already registered.
                    if (guidList.Contains(importedSubModel.Guid))
                        importedSubModel.Guid = Guid.NewGuid();
                    
                    ResetGuidList(importedSubModel);
                    // Sensors are re-resolved across the whole current Model. Planner links are
                    // restored within the imported model only, because its objects are not yet
                    // part of Model.
                    RestoreCriteriaSensors(Model);
                    RestoreDataInPlanners(importedSubModel);
                    ResetZones(Model);
                    RestoreParameters();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file '{0}'", filename), ex);
                }
            }
            else
            {
                try
                {
                    using (var sr = new StreamReader(filename, new UnicodeEncoding()))
                    {
                        string part = sr.ReadLine();
                        if (part != validationGuid)
                        {
                            throw new InvalidOperationException("Version of RS Model file is not valid");
                        }
                        // The line after the validation guid is skipped, and the third line holds
                        // the file version as an invariant number.
                        sr.ReadLine();
                        double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
                        // How many header lines come before the model type depends on the version.
                        // Versions below 3.004 skip three lines, those below 3.007 skip none, and
                        // later ones skip one, plus four more above 4.0. Example: a 4.001 header
                        // from WriteHeader has description, two dates and two time steps after the
                        // version, which are the five lines skipped.
                        if (version < 3.004) 
                        {
                            sr.ReadLine();
                            sr.ReadLine();
                            sr.ReadLine();
                            importedSubModel = LoadImportedSubModel(sr);
                        }
                        else if (version < 3.007)
                        {
                            importedSubModel = LoadImportedSubModel(sr);
                        }
                        else
                        {
                            sr.ReadLine();
                            if (version > 4.0)
                            {
                                sr.ReadLine();
                                sr.ReadLine();
                                sr.ReadLine();
                                sr.ReadLine();
                            }
                            importedSubModel = LoadImportedSubModel(sr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file '{0}'", filename), ex);
                }
            }

            return importedSubModel;
        }

        internal void ExportSubModel(string filename, Model model)
        {
            // Writes one sub-model as a standalone project file. The criteria export level is the
            // chain of IDs from the model up to, but excluding, the root. Example: model 7 inside
            // model 3 inside the root gives "3\7\". ParentModel is set to null while writing, and
            // the finally block restores it and clears the export levels even when writing fails.
            if (!IsValidFilename(filename))
            {
                throw new InvalidOperationException(string.Format("Model filename is not valid '{0}'", filename));
            }
            
            if (model == null)
                throw new ArgumentNullException("model");

            // Captured before writing so the failure message can name the model.
            var desc = model.Description;
            var path = string.Empty;

            if (model.ParentModel != null)
            {
                for (Model parentModel = model; parentModel.ParentModel != null; parentModel = parentModel.ParentModel)
                {
                    path = parentModel.ID + @"\" + path;
                }
            }

            SetCriteriaExportLevel(path, model);

            var parent = model.ParentModel;
            model.ParentModel = null;

            try
            {
                var Settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
                using (var xmlWriter = XmlWriter.Create(filename, Settings))
                {
                    try
                    {
                        Write(model, xmlWriter);
                    }
                    catch (Exception ex)
                    {
                        // Wrapped here with the model's description. The exception then leaves
                        // through the using and the finally block.
                        throw new InvalidOperationException(string.Format("Failed to export {0}", desc), ex);
                    }
                }
            }
            finally
            {
                model.ParentModel = parent;
                ClearCriteriaExportLevel(model);
            }
        }

        [Obsolete("LoadImportedSubModel(StreamReader sr) is obsolete, please use LoadImportedSubModel(XmlReader xmlReader) instead.", false)]
        internal Model LoadImportedSubModel(StreamReader sr)
        {
            // The current line names the model type. Only Regulation, State and Model are accepted
            // and anything else throws. The rest of the block is read by the model itself.
            Model model;
            string modelType = sr.ReadLine();
            if (modelType == "Regulation")
            {
                model = new Regulation();
            }
            else if (modelType == "State")
            {
                model = new State();
            }
            else if (modelType == "Model")
            {
                model = new Model();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Unknown model type '{0}'", modelType));
            }
            model.Read(sr);

            return model;
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        private void Read(StreamReader sr)
        {
            // Reads the legacy layout that follows the validation line. First come a line, the
            // version, the description line and four Solver values in the order WriteHeader writes
            // them, DtSave before Dt. Then one skipped line, the model, the database filename, a
            // skipped line and the selection count with that many selections.
            sr.ReadLine(); // readerVersion ?
            var ver = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Stored in RSApplication.ReaderVersion before the model is read.
            RSApplication.ReaderVersion = ver;

            sr.ReadLine();
            Solver.DateStart = RSApplication.DateFromInvariantString(sr.ReadLine());
            Solver.DateEnd = RSApplication.DateFromInvariantString(sr.ReadLine());
            Solver.DtSave = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            Solver.Dt = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // Called only once all four solver values are set.
            Solver.UpdateSolver(null, false);

            sr.ReadLine();
            Model.Read(sr);

            DatabaseFilename = sr.ReadLine();

            //Series Selection
            sr.ReadLine();
            int count = Convert.ToInt32(sr.ReadLine());
            for (int i = 0; i <= count - 1; i++)
            {
                //Open Selection
                OpenSeriesSelection(sr);
            }

            //GIS
            if (ver > 4.001) 
            {
                // Only files newer than 4.001 carry this block: a skipped line, a count, then that
                // many shape-file paths. Paths missing on disk are dropped. The rest are turned
                // into a ShapeFiles fragment stored in GISData, so the next XML save writes them
                // under RSGIS. A count of zero leaves GISData unchanged.
                sr.ReadLine();
                count = Convert.ToInt32(sr.ReadLine());
                if (count > 0) 
                {
                    List<string> shapes = new List<string>(); 
                    for (int i = 0; i <= count - 1; i++)
                    {
                        string path = sr.ReadLine();
                        if (File.Exists(path)) shapes.Add(path);
                    }
                    //Convert to xml
                    string xmlString = string.Empty;
                    using (StringWriter stringWriter = new StringWriter())
                    {
                        var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                        using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                        {
                            xmlWriter.WriteStartElement("ShapeFiles");
                            foreach (string shapePath in shapes)
                            {
                                xmlWriter.WriteElementString("ShapeFile", shapePath);
                            }
                            xmlWriter.WriteEndElement();
                        }
                        // Appended after the inner XmlWriter has been disposed, which flushes it
                        // into the StringWriter. The StringWriter's ToString gives the fragment
                        // text.
                        xmlString += stringWriter;
                    }
                       
                    GISData = xmlString;
                }
            }
        }

        [Obsolete]
        private void WriteHeader(Model model, StreamWriter sw, string stringVersion = "4.001")
        {
            // Writes the eight-line legacy header that Read(StreamReader) and ImportSubModel step
            // through line by line. Numbers and dates go through RSApplication.ToInvariantString,
            // so they read back under any regional settings.
            sw.WriteLine(RSApplication.Guid);
            sw.WriteLine("RSProject");
            sw.WriteLine(stringVersion);
            sw.WriteLine(model.Description);
            sw.WriteLine(RSApplication.ToInvariantString(Solver.DateStart));
            sw.WriteLine(RSApplication.ToInvariantString(Solver.DateEnd));
            sw.WriteLine(RSApplication.ToInvariantString(Solver.DtSave));
            sw.WriteLine(RSApplication.ToInvariantString(Solver.Dt));
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        private void Write(Model model, StreamWriter sw)
        {
            // Series selections are written only for the project's own root. An exported sub-model
            // gets a count of 0, so its reader finds no selections.
            bool isUniqueModel = (model == Model);

            WriteHeader(model, sw);
            model.Write(sw);

            sw.WriteLine(DatabaseFilename);

            //All the series selection
            sw.WriteLine("SeriesSelections");

            if (isUniqueModel)
            {
                sw.WriteLine(SeriesSelections.Count);
                foreach (SeriesSelection selection in SeriesSelections)
                {
                    SaveSeriesSelection(selection, sw);
                }
            }
            else
            {
                sw.WriteLine(0);
            }
        }

        internal HydroObject LoadImportedSubModelObsolete(XmlReader xmlReader, Version readerVersion)
        {
            HydroObject hydroObject = null;

            while (xmlReader.Read())
            {
                if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement)
                    continue;

                if (xmlReader.Name == "Model"
                    | xmlReader.Name == "State"
                    | xmlReader.Name == "Regulation")
                {
                    ObjectsType type;
                    if (Enum.TryParse(xmlReader.Name, out type))
                    {
                        hydroObject = HydroObjectFactory.Create(type);
                        hydroObject.Read(xmlReader);
                    }
                    break;
                }

            }
            return hydroObject;
        }

        internal Model LoadImportedSubModel(XmlReader xmlReader)
        {
            // Reads the flat object list of a current-format file and rebuilds the tree. Every
            // object carries its parent's guid, and each Model loads the objects whose
            // ParentModelGuid equals its Guid. The model with an empty parent guid is returned. If
            // several have one, the last one wins, and if none does, the result is null.
            Model importedSubModel = null;

            var importedObjectsList = new List<HydroObject>();

            while (xmlReader.Read())
            {
                if (!xmlReader.IsStartElement())
                    continue;

                switch (xmlReader.Name)
                {
                    case "RSMProject":
                        xmlReader.Read();
                        break;
                    case "Version":
                        if (xmlReader.Read())
                        {
                            var readerVersion = new Version(xmlReader.Value);

                            // Older files are handed to the nested-element reader with the same
                            // XmlReader, and its result is returned at once.
                            if (readerVersion < new Version("2.2.0.0"))
                            {
                                importedSubModel = (Model)LoadImportedSubModelObsolete(xmlReader, readerVersion);
                                return importedSubModel;
                            }
                        }
                        break;
                    case "Objects":
                        // An empty Objects element ends the read at once with null.
                        if (xmlReader.IsEmptyElement)
                            return null;

                        var innerReader = xmlReader.ReadSubtree();
                        innerReader.Read(); // Skip this element (Objects)

                        while (innerReader.Read())
                        {
                            if (!innerReader.IsStartElement() || innerReader.IsEmptyElement)
                                continue;

                            ObjectsType type;
                            // Elements whose names do not parse as ObjectsType, such as the plural
                            // group elements Write emits, are passed over, but their children are
                            // still visited.
                            if (Enum.TryParse(innerReader.Name, out type))
                            {
                                var newObject = HydroObjectFactory.Create(type);
                                newObject.Read(innerReader);
                                importedObjectsList.Add(newObject);
                            }
                        }
                        innerReader.Close();

                        break;
                }
            }

            foreach (Model hoModel in importedObjectsList.OfType<Model>())
            {
                if (hoModel.ParentModelGuid == Guid.Empty)
                {
                    importedSubModel = hoModel;
                }
                hoModel.Objects.Load(importedObjectsList.Where(ho => ho.ParentModelGuid == hoModel.Guid).ToList());
                // Restore runs on each model right after its children are loaded.
                hoModel.Restore();
            }
            
            return importedSubModel;
        }

        private void Read(XmlReader xmlReader)
        {
            // Dispatches on each start element of the project file, so sections may come in any
            // order. An empty Objects element returns at once, so sections after it in the file
            // are not read.
            var hydroObjectsList = new List<HydroObject>();
            
            while (xmlReader.Read())
            {
                if (!xmlReader.IsStartElement())
                    continue;

                switch (xmlReader.Name)
                {
                    // Both root names are accepted. Read only moves inside the element.
                    case "RSM":
                        xmlReader.Read();
                        break;
                    case "RSMProject":
                        xmlReader.Read();
                        break;
                    case "Version":
                        if (xmlReader.Read())
                        {
                            var readerVersion = new Version(xmlReader.Value);

                            if (readerVersion < new Version("2.2.0.0"))
                            {
                                ReadObsolete(xmlReader, readerVersion);
                                return;
                            }
                        }
                        break;
                    case "Solver":
                        Solver.Read(xmlReader);
                        break;
                    case "DatabaseFilename":
                        // An empty element has no text node, so Read would land on the next
                        // element instead.
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                            DatabaseFilename = xmlReader.Value;
                        break;
                    case "SeriesSelections":
                        if (xmlReader.IsEmptyElement)
                            break;

                        // Each Selection child is handed to OpenSeriesSelection, which appends it
                        // to SeriesSelections.
                        var innerReaderSeries = xmlReader.ReadSubtree();

                        while (innerReaderSeries.Read())
                        {
                            if (!innerReaderSeries.IsStartElement() || innerReaderSeries.IsEmptyElement)
                                continue;

                            if (innerReaderSeries.Name == "Selection")
                                OpenSeriesSelection(innerReaderSeries);
                        }
                        innerReaderSeries.Close();

                        break;
                    case "RSGIS":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReaderGIS = xmlReader.ReadSubtree();

                        while (innerReaderGIS.Read())
                        {
                            if (!innerReaderGIS.IsStartElement() || innerReaderGIS.IsEmptyElement)
                                continue;

                            // The first start element the subtree reader meets is RSGIS itself, so
                            // GISData receives everything inside it. ReadInnerXml then moves past
                            // its end, which ends the loop.
                            if (innerReaderGIS.MoveToContent() == XmlNodeType.Element)
                            {
                                string innerString = innerReaderGIS.ReadInnerXml();
                                GISData = innerString;
                            }

                        }
                        innerReaderGIS.Close();
                        break;
                    case "Modules":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReaderGeoMod = xmlReader.ReadSubtree();
                        // Skips the Modules element itself, so each child met afterwards is one
                        // module.
                        innerReaderGeoMod.Read();

                        while (innerReaderGeoMod.Read())
                        {
                            if (!innerReaderGeoMod.IsStartElement() || innerReaderGeoMod.IsEmptyElement)
                                continue;

                            // Write encodes keys with XmlConvert.EncodeName, so names containing
                            // spaces or other characters not allowed in XML names round-trip. A
                            // repeated module name makes Dictionary.Add throw ArgumentException.
                            var key = XmlConvert.DecodeName(innerReaderGeoMod.Name);
                            if (innerReaderGeoMod.MoveToContent() == XmlNodeType.Element & !string.IsNullOrWhiteSpace(key))
                            {
                                string value = innerReaderGeoMod.ReadInnerXml();
                                ModulesData.Add(key, value);
                            }
                        }
                        innerReaderGeoMod.Close();
                        break;

                    case "Settings":
                        Settings.Read(xmlReader);
                        break;
                    case "Objects":
                        if (xmlReader.IsEmptyElement)
                            return;

                        var innerReader = xmlReader.ReadSubtree();
                        innerReader.Read(); // Skip this element (Objects)

                        while (innerReader.Read())
                        {
                            if (!innerReader.IsStartElement() || innerReader.IsEmptyElement)
                                continue;
                            
                            ObjectsType type;
                            if (Enum.TryParse(innerReader.Name, out type))
                            {
                                var newObject = HydroObjectFactory.Create(type);
                                newObject.Read(innerReader);
                                hydroObjectsList.Add(newObject);
                            }
                        }
                        innerReader.Close();

                        // The model with no parent guid becomes the project root. The collection
                        // and zone handlers are moved from the old root to it, so the registry
                        // keeps following the current Model. Every model, the root included, then
                        // loads its children by ParentModelGuid and restores.
                        foreach (Model hoModel in hydroObjectsList.OfType<Model>())
                        {
                            if (hoModel.ParentModelGuid == Guid.Empty)
                            {
                                Model.Objects.CollectionChanged -= OnModelCollectionChanged;
                                Model.ZoneChanged -= OnZoneChanged;

                                Model = hoModel;

                                Model.Objects.CollectionChanged += OnModelCollectionChanged;
                                Model.ZoneChanged += OnZoneChanged;
                            }

                            hoModel.Objects.Load(hydroObjectsList.Where(ho => ho.ParentModelGuid == hoModel.Guid).ToList());
                            hoModel.Restore();
                        }
                        break;
                }
            }
        }

        private void ReadObsolete(XmlReader xmlReader, Version readerVersion)
        {
            // Reads the layout older than 2.2.0.0. Solver values are separate elements, the whole
            // model tree is one nested element that reads itself, and data sources are added to
            // Solver.Inputs.
            while (xmlReader.Read())
            {
                if (!xmlReader.IsStartElement())
                    continue;

                switch (xmlReader.Name)
                {
                    case "DateStart":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                        {
                            Solver.DateStart = RSApplication.DateFromInvariantString(xmlReader.Value);
                        }
                        break;
                    case "DateEnd":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                        {
                            Solver.DateEnd = RSApplication.DateFromInvariantString(xmlReader.Value);
                        }
                        break;
                    case "dt":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                        {
                            Solver.Dt = RSApplication.DoubleFromInvariantString(xmlReader.Value);
                        }
                        break;
                    case "dtSave":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                        {
                            Solver.DtSave = RSApplication.DoubleFromInvariantString(xmlReader.Value);
                        }
                        break;
                    case "DatabaseFilename":
                        if (!xmlReader.IsEmptyElement && xmlReader.Read())
                        {
                            DatabaseFilename = xmlReader.Value;
                        }
                        break;
                    case "Model":
                    case "State":
                    case "Regulation":
                        ObjectsType type;
                        if (Enum.TryParse(xmlReader.Name, out type))
                        {
                            // The handlers are moved from the old root to the new one, so later
                            // collection and zone changes reach the registry.
                            Model.Objects.CollectionChanged -= OnModelCollectionChanged;
                            Model.ZoneChanged -= OnZoneChanged;
                            Model = (Model)HydroObjectFactory.Create(type);
                            Model.Read(xmlReader);
                            Model.Objects.CollectionChanged += OnModelCollectionChanged;
                            Model.ZoneChanged += OnZoneChanged;
                        }
                        break;
                    case "DataSources":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReader = xmlReader.ReadSubtree();

                        while (innerReader.Read())
                        {
                            // Only DataSource elements are read. Other children of DataSources are
                            // skipped.
                            if (!innerReader.IsStartElement() || innerReader.Name != "DataSource")
                                continue;

                            var dataSource = new DataSource();
                            dataSource.Read(innerReader);
                            Solver.Inputs.Add(dataSource);
                        }
                        innerReader.Close();

                        break;
                    case "SeriesSelections":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReaderSeries = xmlReader.ReadSubtree();

                        while (innerReaderSeries.Read())
                        {
                            if (!innerReaderSeries.IsStartElement() || innerReaderSeries.IsEmptyElement)
                                continue;

                            if (innerReaderSeries.Name == "Selection")
                                OpenSeriesSelection(innerReaderSeries);
                        }
                        innerReaderSeries.Close();

                        break;
                    case "RSGIS":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReaderGIS = xmlReader.ReadSubtree();

                        while (innerReaderGIS.Read())
                        {
                            if (!innerReaderGIS.IsStartElement() || innerReaderGIS.IsEmptyElement)
                                continue;

                            if (innerReaderGIS.MoveToContent() == XmlNodeType.Element)
                            {
                                string innerString = innerReaderGIS.ReadInnerXml();
                                GISData = innerString;
                            }

                        }
                        innerReaderGIS.Close();
                        break;
                    case "Modules":
                        if (xmlReader.IsEmptyElement)
                            break;

                        var innerReaderGeoMod = xmlReader.ReadSubtree();
                        innerReaderGeoMod.Read();

                        while (innerReaderGeoMod.Read())
                        {
                            if (!innerReaderGeoMod.IsStartElement() || innerReaderGeoMod.IsEmptyElement)
                                continue;

                            var key = XmlConvert.DecodeName(innerReaderGeoMod.Name);
                            if (innerReaderGeoMod.MoveToContent() == XmlNodeType.Element & !string.IsNullOrWhiteSpace(key))
                            {
                                string value = innerReaderGeoMod.ReadInnerXml();
                                ModulesData.Add(key, value);
                            }
                        }
                        innerReaderGeoMod.Close();
                        break;

                    case "Settings":
                        Settings.Read(xmlReader);
                        break;
                }
            }
        }

        private void Write(Model model, XmlWriter xmlWriter)
        {
            // Selections, GIS and module data belong to the whole project, so they are written
            // only when saving the root itself. Solver and Settings are written in both cases.
            bool isUniqueModel = (model == Model);
            
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("RSM");
            // The version attribute is the major.minor part of the calling assembly's version.
            xmlWriter.WriteAttributeString("version", Assembly.GetCallingAssembly().GetName().Version.ToString(2));

            if (!string.IsNullOrEmpty(DatabaseFilename))
                xmlWriter.WriteElementString("DatabaseFilename", DatabaseFilename);

            xmlWriter.WriteStartElement("Objects");
            // Objects are grouped by ObjectsType in enum order. Each group is an element named
            // after the type plus "s", holding one element per object. The written model is put
            // first in the group of its own type, so the reader can find it by its empty parent
            // guid.
            foreach (ObjectsType type in (ObjectsType[]) Enum.GetValues(typeof (ObjectsType)))
            {
                var hydroObjects = new List<HydroObject>();
                if (type == model.Type)
                {
                    hydroObjects.Add(model);
                }
                // Types for which FindByType returns nothing, and which differ from model.Type,
                // produce no group element.
                hydroObjects.AddRange(model.Objects.FindByType(type).ToList());

                if (hydroObjects.Any())
                {
                    xmlWriter.WriteStartElement(type + "s");

                    foreach (HydroObject ho in hydroObjects)
                    {
                        xmlWriter.WriteStartElement(type.ToString());
                        ho.Write(xmlWriter);
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                }
            }
            xmlWriter.WriteEndElement();

            Solver.Write("Solver", xmlWriter);

            if (isUniqueModel)
            {
                // Add SeriesSelections
                if (SeriesSelections.Any())
                {
                    xmlWriter.WriteStartElement("SeriesSelections");
                    foreach (SeriesSelection selection in SeriesSelections)
                    {
                        SaveSeriesSelection(selection, xmlWriter);
                    }
                    xmlWriter.WriteEndElement();
                }

                // Add RSGIS data
                if (GISData != string.Empty)
                {
                    // A fragment is written only when it parses as a complete XML document with a
                    // single root element. Anything else is left out without raising an error.
                    if (IsValidXml(GISData))
                    {
                        xmlWriter.WriteStartElement("RSGIS");
                        XmlReaderSettings settings = new XmlReaderSettings()
                        {
                            IgnoreWhitespace = true
                        };
                        // WriteNode copies the fragment node by node into the open RSGIS element,
                        // ignoring whitespace.
                        var gisReader = XmlReader.Create(new StringReader(GISData), settings);
                        xmlWriter.WriteNode(gisReader, true);
                        xmlWriter.WriteEndElement();
                    }
                }
                //Add geomod
                if (ModulesData.Any())
                {
                    xmlWriter.WriteStartElement("Modules");
                    foreach (var pair in ModulesData)
                    {
                        // Each module is checked on its own, so one bad fragment drops only that
                        // module.
                        if (IsValidXml(pair.Value))
                        {
                            // The key is encoded so any string can serve as an element name. The
                            // XML reader decodes it with XmlConvert.DecodeName.
                            xmlWriter.WriteStartElement(XmlConvert.EncodeName(pair.Key));

                            XmlReaderSettings settings = new XmlReaderSettings()
                            {
                                IgnoreWhitespace = true
                            };
                            var moduleReader = XmlReader.Create(new StringReader(pair.Value), settings);
                            xmlWriter.WriteNode(moduleReader, true);
                            xmlWriter.WriteEndElement();
                        }
                    }
                    xmlWriter.WriteEndElement();
                }

            }

            Settings.Write("Settings", xmlWriter);

            xmlWriter.WriteEndElement(); // RSM
            xmlWriter.WriteEndDocument();
        }

        internal void SetModuleData(string moduleKey, string xmlString)
        {
            // Adds or replaces the module data in memory only. It reaches disk with the next full
            // save.
            if (ModulesData.ContainsKey(moduleKey))
                ModulesData[moduleKey] = xmlString;
            else
                ModulesData.Add(moduleKey, xmlString);
        }
        internal void SaveModuleData(string moduleKey, string xmlString)
        {
            //Exception will be catched in the View
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Patches the saved file at FileName instead of rewriting the project. If that
                    // file cannot be loaded, the user is asked to save first. ModulesData is not
                    // updated by this method.
                    doc.Load(FileName);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        string.Format("You need to save the model before saving the {0} data", moduleKey), ex);
                }

                XmlDocument geomodData = new XmlDocument();
                // LoadXml throws for text that is not well-formed, and the exception reaches the
                // caller unwrapped.
                geomodData.LoadXml(xmlString);

                // A parsed fragment without a root element leaves the file unchanged.
                if (geomodData.DocumentElement == null)
                    return;

                //Repare in 2.1.1, to be able to read both 2.0.0 and 2.1.0 rsm files
                XmlNode model = doc.SelectSingleNode("RSMProject") ?? doc.SelectSingleNode("RSM");

                if (model == null)
                {
                    throw new InvalidOperationException("Problem with the RSM file.");
                }

                // The Modules element and the module's element are created when missing. An
                // existing module element is emptied before the new content is added.
                XmlNode modules = model.SelectSingleNode("Modules");

                if (modules == null)
                {
                    modules = doc.CreateNode(XmlNodeType.Element, "Modules", string.Empty);
                    model.AppendChild(modules);
                }

                // Here moduleKey is used directly as the XPath and the element name, so it must
                // already be a valid XML name. Write encodes keys with XmlConvert.EncodeName
                // instead.
                XmlNode modulesData = modules.SelectSingleNode(moduleKey);
                if (modulesData == null)
                {
                    modulesData = doc.CreateNode(XmlNodeType.Element, moduleKey, string.Empty);
                    modules.AppendChild(modulesData);
                }
                else
                    modulesData.RemoveAll();

                // ImportNode copies the fragment's root element into doc, since a node owned by
                // another XmlDocument cannot be appended directly.
                XmlNode innerGeoMod = doc.ImportNode(geomodData.DocumentElement, true);
                modulesData.AppendChild(innerGeoMod);
                doc.Save(FileName);

        }
        internal void SaveGISData(string xmlString)
        {
            //Exception will be catched in the View
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Mirrors SaveModuleData for the RSGIS element. Any existing content is
                    // replaced by the fragment's root element. GISData in memory is not updated.
                    doc.Load(FileName);
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(
                        string.Format("You need to save the model before saving the {0} data", "RSGIS"));
                }

                XmlDocument gisData = new XmlDocument();
                gisData.LoadXml(xmlString);

                if (gisData.DocumentElement == null)
                    return;
                
                XmlNode model = doc.SelectSingleNode("RSMProject") ?? doc.SelectSingleNode("RSM");

                if (model == null)
                {
                    throw new InvalidOperationException("Problem with the RSM file.");
                }

                XmlNode rsgis = model.SelectSingleNode("RSGIS");

                if (rsgis == null)
                {
                    rsgis = doc.CreateNode(XmlNodeType.Element, "RSGIS", string.Empty);
                    model.AppendChild(rsgis);
                }
                else
                    rsgis.RemoveAll();

                XmlNode innerGeoMod = doc.ImportNode(gisData.DocumentElement, true);
                rsgis.AppendChild(innerGeoMod);
                doc.Save(FileName);
            
        }

        internal void SetGISData(string xmlString)
        {
            // Memory only. It is written on the next save of the root model, if it passes
            // IsValidXml.
            GISData = xmlString;
        }
        
        #endregion

        #region Private methods

        private static bool IsValidFilename(string filename)
        {
            // Accepts a non-empty name that contains no character from Path.GetInvalidPathChars
            // and has the .rsm extension. Example: "a.rsm" passes, while "a.xml" and "" fail.
            if (string.IsNullOrEmpty(filename))
            {
                return false;
            }

            // The invalid characters are escaped and wrapped in a regex character class, so a
            // match means at least one is present.
            var r = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");
            if (r.IsMatch(filename))
            {
                return false;
            }

            if (Path.GetExtension(filename) != strRsmExtension)
            {
                return false;
            }

            return true;
        }
        private bool IsValidXml(string value)
        {
            //check not null
            try
            {
                // Returns true only when the text parses as a complete XmlDocument. Null, empty
                // and any parse failure give false.
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(value);

                return true;
            }
            catch
            {
                return false;
            }

        }
        
        private void ResetGuidList(Model importedModel = null)
        {
            // Rebuilds the registry from the root Model and every object GetAllObjects returns. Of
            // two objects sharing a guid, the first one met keeps it and the other gets a new one.
            // With importedModel, its objects are checked against the rebuilt set and renamed on a
            // collision, but their guids are not added.
            guidList.Clear();
            guidList.Add(Model.Guid);
            
            foreach (HydroObject hydroObject in Model.Objects.GetAllObjects())
            {
                if (guidList.Contains(hydroObject.Guid))
                    hydroObject.Guid = Guid.NewGuid();

                guidList.Add(hydroObject.Guid);
            }

            if (importedModel != null)
            {
                foreach (HydroObject hydroObject in importedModel.Objects.GetAllObjects())
                {
                    if (guidList.Contains(hydroObject.Guid))
                            hydroObject.Guid = Guid.NewGuid();
                }
            }
        }

        private void OnModelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps the registry, Zones and the selections in step with Model.Objects. Added
            // objects are registered, renamed if their guid is taken, and their zone is added if
            // new. Removed objects are unregistered along with their children and dropped from the
            // selections, and Zones is rebuilt. A Reset rebuilds the registry and Zones from
            // scratch.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newHo in e.NewItems)
                    {
                        var ho = newHo as HydroObject;
                        if (ho != null)
                        {
                            AddGuid(ho);
                            if (!Zones.Contains(ho.Zone))
                            {
                                Zones.Add(ho.Zone);
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldHo in e.OldItems)
                    {
                        var ho = oldHo as HydroObject;
                        if (ho != null)
                        {
                            RemoveGuid(ho);
                        }
                        
                        //Search if hydroobject is reference in an exisitng series selection, and remove it
                        foreach (SeriesSelection sel in SeriesSelections)
                        {
                            // Only the first reference to the removed object in each selection is
                            // taken out.
                            var sr = sel.FirstOrDefault(s => s.HydroObject == ho);
                            if (sr != null)
                            {
                                sel.Remove(sr);
                            }
                        }
                    }
                    // Zones is rebuilt instead of removing the zone of the removed object, because
                    // other objects may still use that zone.
                    ResetZones(Model);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Only one-for-one replacements are handled. Each new object takes the old
                    // object's guid and zone, so the registry needs no change.
                    if (e.OldItems.Count == e.NewItems.Count)
                    {
                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            var newItem = (HydroObject)e.NewItems[i];
                            var oldItem = (HydroObject)e.OldItems[i];
                            newItem.Guid = oldItem.Guid;
                            newItem.SetZone(oldItem.Zone);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    ResetGuidList();
                    ResetZones(Model);
                    break;
            }
        }
        
        private void AddGuid(HydroObject hydroObject)
        {
            var guid = hydroObject.Guid;

            // Example: pasting a copy that still carries the source's guid gives the copy a fresh
            // Guid, and the fresh value is the one registered.
            if (guidList.Contains(guid))
            {
                hydroObject.Guid = Guid.NewGuid();
                guid = hydroObject.Guid;
            }

            guidList.Add(guid);
        }

        private void RemoveGuid(HydroObject hydroObject)
        {
            // Removing a model also unregisters every object under it, recursively through nested
            // models.
            var guid = hydroObject.Guid;
            if (guidList.Contains(guid))
            {
                guidList.Remove(guid);
            }
            var model = hydroObject as Model;
            if (model == null)
                return;

            foreach (var ho in model.Objects)
                RemoveGuid(ho);
        }

        private void OnZoneChanged(object sender, StringChangedEventArgs e)
        {
            // Any zone change anywhere rebuilds the whole list from the root, because GetZones is
            // asked again from scratch.
            ResetZones(Model);
        }

        #endregion

        #region Dispose Implementation
        /// <summary>
        /// Dispose pattern from http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
        /// </summary>

        private bool disposedValue;

        // Clean up the disposable object
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                }
            }
            this.disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
