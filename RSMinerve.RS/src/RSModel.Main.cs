using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Dataset = RSMinerve.DB.Dataset;
using Group = RSMinerve.DB.Group;
using GroupCategoryEnum = RSMinerve.DB.GroupCategoryEnum;
using IDatabaseService = RSMinerve.DB.IDatabaseService;
using StationCollection = RSMinerve.DB.StationCollection;

namespace RSMinerve.RS
{
    /// <summary>
    /// Central part of RSModel: the active project, its database and their events.
    /// </summary>
    public partial class RSModel : BindableBase
    {
        public delegate void ActiveProjectChangedEventHandler(object sender, ActiveProjectChangedEventArgs e);

        public delegate void ZoneChangedEventHandler(object sender, StringChangedEventArgs e);

        public event ActiveProjectChangedEventHandler ActiveProjectChanged;
        public event EventHandler ActiveProjectSaved;
        public event ZoneChangedEventHandler ZoneChanged;
        public event EventHandler DataSourcesUpdated;
        /// <summary>
        /// Raised by SaveModulesData, before a project save: modules hand their data over through SaveModuleData.
        /// </summary>
        public event EventHandler SavingModulesData;
        /// <summary>
        /// Raised before a project save, so that the GIS layers are written first.
        /// </summary>
        public event EventHandler SavingGISLayers;

        private Project activeProject;
        private IDatabaseService databaseService;
        // True while SavingModulesData is raised: module data then only goes to memory, as the project save follows.
        private bool savingModulesData;

        [ImportingConstructor]
        public RSModel(IDatabaseService databaseService)
        {
            DatabaseService = databaseService;
            ConversionModel = new Tools.Conversion.ConversionModel();
            // Module views are composed with a project already active.
            NewProject();
        }

        #region Properties

        public Project ActiveProject
        {
            get { return activeProject; }
        }

        /// <summary>
        /// The database service; its DatabaseChanged event follows the instance that is set.
        /// </summary>
        public IDatabaseService DatabaseService
        {
            get { return databaseService; }
            set
            {
                if (databaseService == value) return;
                if (databaseService != null) databaseService.DatabaseChanged -= OnDatabaseChanged;
                databaseService = value;
                if (databaseService != null) databaseService.DatabaseChanged += OnDatabaseChanged;
                OnPropertyChanged(() => DatabaseService);
            }
        }

        public Tools.Conversion.ConversionModel ConversionModel { get; private set; }

        #endregion

        #region Project

        public void NewProject()
        {
            SetActiveProject(new Project());
            ResetDataSources();
        }

        /// <summary>
        /// Opens a model file, makes it the active project and opens the database it names. Runs on a worker thread.
        /// </summary>
        public void OpenProjectAndDatabase(string filename)
        {
            var project = new Project();
            project.Open(filename);
            SetActiveProject(project);

            // The database that is already open is kept when the project names it, or names none.
            string databaseFilename = project.DatabaseFilename;
            if (!string.IsNullOrEmpty(databaseFilename) && databaseFilename != DatabaseService.DatabaseFileName)
            {
                // DatabaseChanged resets the data sources.
                DatabaseService.OpenDatabase(databaseFilename);
            }
            else
            {
                ResetDataSources();
            }
        }

        public void SaveProject()
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            SavingGISLayers?.Invoke(this, EventArgs.Empty);
            activeProject.SaveAs(activeProject.FileName);
            ActiveProjectSaved?.Invoke(this, EventArgs.Empty);
        }

        public void SaveAsProject(string filename)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            SavingGISLayers?.Invoke(this, EventArgs.Empty);
            activeProject.SaveAs(filename);
            activeProject.FileName = filename;
            ActiveProjectSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the active project; ActiveProject is null afterwards.
        /// </summary>
        public void RemoveProject()
        {
            if (activeProject == null) return;

            activeProject.Close();
            activeProject.Dispose();
            SetActiveProject(null);
        }

        private void SetActiveProject(Project project)
        {
            Project oldProject = activeProject;
            if (oldProject != null) oldProject.Model.ZoneChanged -= OnZoneChanged;

            activeProject = project;
            if (project != null) project.Model.ZoneChanged += OnZoneChanged;

            OnPropertyChanged(() => ActiveProject);
            ActiveProjectChanged?.Invoke(this, new ActiveProjectChangedEventArgs(oldProject, project));
        }

        #endregion

        #region Database

        public void OpenDatabase(string filename)
        {
            DatabaseService.OpenDatabase(filename);
        }

        public void SaveDatabase()
        {
            DatabaseService.SaveDatabase();
        }

        public void SaveAsDatabase(string filename, bool asText)
        {
            DatabaseService.SaveAsDatabase(filename, asText);
        }

        public void CloseDatabase()
        {
            DatabaseService.CloseDatabase();
        }

        /// <summary>
        /// Opens dataset files into a new database, without merging the series.
        /// </summary>
        public void OpenDatasets(string[] filenames)
        {
            DatabaseService.OpenDatasets(filenames, false);
        }

        /// <summary>
        /// Gives the dataset to every data source of the active project.
        /// </summary>
        public void ApplyDataSources(Dataset dataset)
        {
            if (activeProject == null) return;

            foreach (HydroObject hydroObject in activeProject.Model.Objects.GetAllObjects())
            {
                AddDataSource(hydroObject);
            }
            foreach (DataSource source in activeProject.Solver.Inputs)
            {
                source.Dataset = dataset;
            }
            DataSourcesUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the data sources from the object types in the model: sources of types no longer used are removed,
        /// a group or dataset that is not in the current database is let go, and one read by name is found in it.
        /// </summary>
        private void ResetDataSources()
        {
            if (activeProject == null) return;

            activeProject.DataSourcesString.Clear();
            foreach (HydroObject hydroObject in activeProject.Model.Objects.GetAllObjects())
            {
                AddDataSource(hydroObject);
            }

            var groups = DatabaseService?.Database == null ? new List<Group>() : DatabaseService.Database.Groups.ToList();
            var datasets = groups.SelectMany(g => g.Datasets).ToList();
            foreach (DataSource source in activeProject.Solver.Inputs.ToList())
            {
                if (!activeProject.DataSourcesString.Contains(source.Name))
                {
                    activeProject.Solver.Inputs.Remove(source);
                    continue;
                }
                if (source.Group != null && !groups.Contains(source.Group))
                    source.Group = null;
                if (source.Dataset != null && !datasets.Contains(source.Dataset))
                    source.Dataset = null;
                // A source read from a model file takes the group and dataset of the open database that bear the names it read.
                if (source.Group == null) source.Group = groups.FirstOrDefault(g => g.Name == source.GroupName);
                if (source.Dataset == null) source.Dataset = (source.Group?.Datasets ?? (IEnumerable<Dataset>)datasets).FirstOrDefault(d => d.Name == source.DatasetName);
            }
            DataSourcesUpdated?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Objects

        /// <summary>
        /// HydroObjectFactory.Create is internal to this assembly; modules create objects here.
        /// </summary>
        public static HydroObject CreateObject(ObjectsType type)
        {
            return HydroObjectFactory.Create(type);
        }

        public void AddObject(HydroObject hydroObject, Model model, System.Windows.Point point)
        {
            if (hydroObject == null) throw new ArgumentNullException("hydroObject");
            if (model == null) throw new ArgumentNullException("model");

            hydroObject.X = (float)point.X;
            hydroObject.Y = (float)point.Y;
            model.Objects.Add(hydroObject, true);
            // A regulation's states are also listed in its States, as Regulation.Restore does on reading.
            if (model is Regulation regulation && hydroObject is State state) regulation.States.Add(state);
            ResetDataSources();
        }

        public void AddObjects(List<HydroObject> hydroObjects, Model model, bool checkName)
        {
            if (hydroObjects == null) throw new ArgumentNullException("hydroObjects");
            if (model == null) throw new ArgumentNullException("model");

            model.Objects.Add(hydroObjects, checkName);
            ResetDataSources();
        }

        /// <summary>
        /// Removes the object and every link that touches it.
        /// </summary>
        public void RemoveObject(HydroObject hydroObject, Model model)
        {
            if (hydroObject == null) throw new ArgumentNullException("hydroObject");
            if (model == null) throw new ArgumentNullException("model");

            model.Objects.Remove(hydroObject);
            RemoveDeletedObjectsFromPlanners();
            ResetDataSources();
        }

        /// <summary>
        /// Pastes copies of the objects into the model, moved by (dx, dy), with copies of the links between them.
        /// A sub-model is copied with its content; transition criteria of a regulation are not copied.
        /// </summary>
        public void CopyPasteObjectsAndLinks(List<HydroObject> hydroObjects, Model model, float dx, float dy)
        {
            if (hydroObjects == null) throw new ArgumentNullException("hydroObjects");
            if (model == null) throw new ArgumentNullException("model");
            if (!hydroObjects.Any()) return;

            var copies = new Dictionary<HydroObject, HydroObject>();
            List<Link> links = CopyObjectsAndLinks(hydroObjects, hydroObjects[0].ParentModel?.Links ?? model.Links, copies);

            List<HydroObject> pasted = hydroObjects.Select(ho => copies[ho]).ToList();
            foreach (HydroObject copy in pasted)
            {
                copy.X += dx;
                copy.Y += dy;
            }
            model.Objects.Add(pasted, true);
            // Pasted states join the regulation's States, as AddObject adds a state.
            (model as Regulation)?.States.Add(pasted.OfType<State>().ToList());
            model.Links.Add(links);

            // Planner rules that point to a copied object are pointed to its copy.
            if (activeProject != null)
            {
                var oldNewGuids = copies.ToDictionary(pair => pair.Key.Guid, pair => pair.Value.Guid);
                activeProject.UpadateLinksInPlanners(copies.Values.ToList(), oldNewGuids);
            }
            ResetDataSources();
        }

        /// <summary>
        /// Moves the objects into the model by (dx, dy), keeping the links between them; links to other objects are removed.
        /// </summary>
        public void CutPasteObjectsAndLinks(List<HydroObject> hydroObjects, Model model, float dx, float dy)
        {
            if (hydroObjects == null) throw new ArgumentNullException("hydroObjects");
            if (model == null) throw new ArgumentNullException("model");
            if (!hydroObjects.Any()) return;

            foreach (HydroObject hydroObject in hydroObjects)
            {
                hydroObject.X += dx;
                hydroObject.Y += dy;
            }

            Model source = hydroObjects[0].ParentModel;
            if (source == null || source == model) return;

            List<Link> links = source.Links.Where(l => hydroObjects.Contains(l.UpObject) && hydroObjects.Contains(l.DownObject)).ToList();
            // Cut states leave their regulation's States (and its transitions) and join the target's.
            (source as Regulation)?.States.Remove(hydroObjects.OfType<State>().ToList());
            source.Objects.Remove(hydroObjects);
            model.Objects.Add(hydroObjects, true);
            (model as Regulation)?.States.Add(hydroObjects.OfType<State>().ToList());
            model.Links.Add(links);
            RemoveDeletedObjectsFromPlanners();
            ResetDataSources();
        }

        /// <summary>
        /// Copies the objects (a sub-model with its objects and links) into <paramref name="copies"/> and returns copies of
        /// the links of <paramref name="links"/> whose both ends were copied.
        /// </summary>
        private static List<Link> CopyObjectsAndLinks(IEnumerable<HydroObject> hydroObjects, IEnumerable<Link> links, Dictionary<HydroObject, HydroObject> copies)
        {
            foreach (HydroObject hydroObject in hydroObjects)
            {
                HydroObject copy = hydroObject.Copy();
                copies.Add(hydroObject, copy);

                if (hydroObject is Model subModel && copy is Model subCopy)
                {
                    List<HydroObject> children = subModel.Objects.ToList();
                    List<Link> subLinks = CopyObjectsAndLinks(children, subModel.Links, copies);
                    subCopy.Objects.Add(children.Select(ho => copies[ho]).ToList(), false);
                    subCopy.Links.Add(subLinks);

                    if (subModel is Regulation regulation && subCopy is Regulation regulationCopy)
                    {
                        regulationCopy.States.Add(regulation.States.Select(s => (State)copies[s]).ToList());
                        foreach (Transition transition in regulation.Transitions)
                        {
                            regulationCopy.Transitions.Add((State)copies[transition.UpObject], (State)copies[transition.DownObject]);
                        }
                    }
                }
            }

            var newLinks = new List<Link>();
            foreach (Link link in links.Where(l => l.UpObject != null && l.DownObject != null && copies.ContainsKey(l.UpObject) && copies.ContainsKey(l.DownObject)))
            {
                Link newLink = link.Copy();
                newLink.UpObject = copies[link.UpObject];
                newLink.DownObject = copies[link.DownObject];
                newLinks.Add(newLink);
            }
            return newLinks;
        }

        public static void DeselectObjects(Model model)
        {
            if (model == null) throw new ArgumentNullException("model");

            foreach (HydroObject hydroObject in model.Objects)
            {
                hydroObject.Selected = false;
            }
        }

        public static void DeselectLinks(Model model)
        {
            if (model == null) throw new ArgumentNullException("model");

            foreach (Link link in model.Links)
            {
                link.Selected = false;
            }
        }

        public static void DeselectTransitions(Regulation regulation)
        {
            if (regulation == null) throw new ArgumentNullException("regulation");

            foreach (Transition transition in regulation.Transitions)
            {
                transition.Selected = false;
            }
        }

        /// <summary>
        /// Reads a sub-model file; the caller places the object with AddObject.
        /// </summary>
        public HydroObject ImportSubModel(string filename)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");
            return activeProject.ImportSubModel(filename);
        }

        public void ExportSubModel(string filename, Model model)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");
            activeProject.ExportSubModel(filename, model);
        }

        /// <summary>
        /// Criteria of every regulation that test the removed sensor lose it.
        /// </summary>
        private void UpdateTransition(Model model, Sensor sensor)
        {
            Model root = activeProject?.Model ?? model;
            List<Regulation> regulations = root.Objects.AllChildrenOfType<Regulation>().ToList();
            if (root is Regulation rootRegulation) regulations.Add(rootRegulation);

            foreach (CriteriaElement criteriaElement in regulations.SelectMany(r => r.Transitions).SelectMany(t => t.Criteria).Where(c => c.Sensor == sensor))
            {
                criteriaElement.Sensor = null;
                criteriaElement.SensorGuid = Guid.Empty;
            }
        }

        /// <summary>
        /// Planner rules and conditions that point to an object no longer in the project lose it.
        /// </summary>
        private void RemoveDeletedObjectsFromPlanners()
        {
            if (activeProject == null) return;

            foreach (Planner planner in activeProject.Model.Objects.AllChildrenOfType<Planner>())
            {
                foreach (Rule rule in planner.RuleList)
                {
                    foreach (RuleCondition condition in rule.ConditionList.Where(c => c.HO != null && activeProject.FindObject(c.HO.Guid) == null))
                    {
                        condition.HO = null;
                        condition.Parameter = null;
                    }
                    if (rule.HO != null && activeProject.FindObject(rule.HO.Guid) == null)
                    {
                        rule.HO = null;
                        rule.Parameter = null;
                    }
                }
            }
        }

        #endregion

        #region Series selections and results

        public void AddNewSeriesSelection()
        {
            if (activeProject == null) return;

            var selection = new SeriesSelection("Selection " + (activeProject.SeriesSelections.Count + 1));
            activeProject.SeriesSelections.Add(selection);
            activeProject.CurrentSeriesSelection = selection;
        }

        /// <summary>
        /// Writes the current series selection as a .chk file: its name, the number of series, then one path per line
        /// (the path format of the project file).
        /// </summary>
        public void ExportChkFile(string filename)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            using (var writer = new StreamWriter(filename))
            {
#pragma warning disable 612, 618
                activeProject.SaveSeriesSelection(activeProject.CurrentSeriesSelection, writer);
#pragma warning restore 612, 618
            }
        }

        /// <summary>
        /// Reads a .chk file (see ExportChkFile) as a new series selection, which becomes the current one.
        /// Paths that match nothing in the model are dropped.
        /// </summary>
        public void ImportChkFile(string filename)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            using (var reader = new StreamReader(filename))
            {
#pragma warning disable 612, 618
                activeProject.OpenSeriesSelection(reader);
#pragma warning restore 612, 618
            }
        }

        /// <summary>
        /// Fills every series selection with the times and values of the last simulation.
        /// </summary>
        public void LoadResultsFromActiveModel()
        {
            if (activeProject == null) return;

            DateTime[] times = activeProject.Solver.SavedTimes?.GetDateTimes();
            foreach (SeriesSelection selection in activeProject.SeriesSelections)
            {
                selection.SavedTimes = times;
                foreach (SeriesReference seriesReference in selection)
                {
                    Result result = seriesReference.HydroObject.Results.FirstOrDefault(r => r.Parameter == seriesReference.Parameter)
                                    ?? seriesReference.HydroObject.Results.FirstOrDefault(r => r.Parameter != null && r.Parameter.Name == seriesReference.Parameter.Name);
                    seriesReference.Values = result == null ? new float[0] : result.GetValues();
                }
            }
        }

        /// <summary>
        /// Fills the selection with the values a dataset holds for its series (found as MakeStations writes them), at the
        /// dates of the dataset. A series the dataset lacks gets no values.
        /// </summary>
        public static void LoadValuesFromDataset(ref SeriesSelection selection, Dataset dataset)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            if (dataset == null) throw new ArgumentNullException("dataset");

            DateTime[] times = GetDatasetTimes(dataset);
            foreach (SeriesReference seriesReference in selection)
            {
                RSMinerve.DB.Sensor sensor = FindResultSensor(dataset, seriesReference.HydroObject, seriesReference.Parameter);
                seriesReference.Values = sensor == null ? new float[0] : times.Select(t => sensor.Interpolate(t)).ToArray();
            }
            selection.SavedTimes = times;
        }

        /// <summary>
        /// True when a result of the active model has no series in the dataset.
        /// </summary>
        public bool AreResultsFromDatasetIncomplete(Dataset dataset)
        {
            if (dataset == null) throw new ArgumentNullException("dataset");
            if (activeProject == null) return false;

            return activeProject.Model.Objects.GetAllObjects()
                                .Any(ho => ho.Results.Any(r => r.Parameter != null && FindResultSensor(dataset, ho, r.Parameter) == null));
        }

        /// <summary>
        /// Loads the results of the active model from a dataset (as MakeStations writes them), at the dates of the dataset.
        /// </summary>
        /// <param name="dataset">Dataset holding the results.</param>
        /// <param name="setSimulationPeriod">The solver period becomes the period of the dataset.</param>
        /// <param name="loadSeriesSelections">The series selections are filled from the dataset too.</param>
        public void LoadResultsFromDataset(Dataset dataset, bool setSimulationPeriod = false, bool loadSeriesSelections = false)
        {
            if (dataset == null) throw new ArgumentNullException("dataset");
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            DateTime[] times = GetDatasetTimes(dataset);
            foreach (HydroObject hydroObject in activeProject.Model.Objects.GetAllObjects())
            {
                foreach (Result result in hydroObject.Results.Where(r => r.Parameter != null))
                {
                    RSMinerve.DB.Sensor sensor = FindResultSensor(dataset, hydroObject, result.Parameter);
                    if (sensor == null) continue;

                    result.Init(times.Length);
                    foreach (DateTime time in times)
                    {
                        result.Add(sensor.Interpolate(time));
                    }
                }
            }

            // The results are read against the solver's saved times, as after a simulation.
            activeProject.Solver.SetLoadedResults(times);

            if (setSimulationPeriod && times.Any())
            {
                activeProject.Solver.DateStart = times.First();
                activeProject.Solver.DateEnd = times.Last();
            }

            if (loadSeriesSelections)
            {
                foreach (SeriesSelection selection in activeProject.SeriesSelections.ToList())
                {
                    SeriesSelection s = selection;
                    LoadValuesFromDataset(ref s, dataset);
                }
            }
        }

        /// <summary>
        /// Writes the results of the selection as a new dataset of the database, in a new group or in the given one.
        /// </summary>
        public void ExportResultsAsDataset(string datasetName, SeriesSelection selection, bool createNewGroup, string groupName, Group selectedGroup)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            var dataset = new Dataset { Name = datasetName };
            StationCollection stations = dataset.Stations;
            MakeStations(ref stations, selection.ToList(), activeProject.Solver.SavedTimes.GetDateTimes());
            AddResultsDataset(dataset, createNewGroup, groupName, selectedGroup);
        }

        /// <summary>
        /// Writes all results of the active model as a new dataset of the database, in a new group or in the given one.
        /// </summary>
        public void ExportResultsAsDataset(string datasetName, bool createNewGroup, string groupName, Group selectedGroup)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            var dataset = new Dataset { Name = datasetName };
            StationCollection stations = dataset.Stations;
            MakeStations(ref stations, activeProject.Model, activeProject.Solver.SavedTimes.GetDateTimes());
            AddResultsDataset(dataset, createNewGroup, groupName, selectedGroup);
        }

        private void AddResultsDataset(Dataset dataset, bool createNewGroup, string groupName, Group selectedGroup)
        {
            var database = DatabaseService.Database;
            if (database == null) throw new InvalidOperationException("No database is open");

            Group group = selectedGroup;
            if (createNewGroup)
            {
                group = new Group(groupName, database.TimeOffset, GroupCategoryEnum.Outputs) { Key = Guid.NewGuid().ToString() };
                database.AddGroup(group);
            }
            if (group == null) throw new ArgumentNullException("selectedGroup");

            dataset.Key = Guid.NewGuid().ToString();
            dataset.TimeOffset = group.TimeOffset;
            dataset.CreationDate = DateTime.Now;
            dataset.RefreshDataInput();
            group.AddDataset(dataset);
        }

        /// <summary>
        /// The station of an object is found by the object Guid (its key), else by the name "Description|Type"; the sensor
        /// by the parameter name, category and unit.
        /// </summary>
        private static RSMinerve.DB.Sensor FindResultSensor(Dataset dataset, HydroObject hydroObject, Parameter parameter)
        {
            RSMinerve.DB.Station station = dataset.Stations.FirstOrDefault(s => s.Key == hydroObject.Guid.ToString())
                                           ?? dataset.Stations.Find(hydroObject.Description + "|" + hydroObject.Type);
            return station?.Sensors.Find(parameter.Name, parameter.Type, parameter.Unit);
        }

        private static DateTime[] GetDatasetTimes(Dataset dataset)
        {
            return dataset.Stations.SelectMany(s => s.Sensors).SelectMany(s => s.Points.Keys).Distinct().OrderBy(t => t).ToArray();
        }

        #endregion

        #region Module and GIS data

        public string GetModuleData(string key)
        {
            if (activeProject == null) return null;
            return activeProject.ModulesData.TryGetValue(key, out string xmlString) ? xmlString : null;
        }

        /// <summary>
        /// Keeps the module data in the project and, outside a project save, also writes it into the saved model file.
        /// </summary>
        public void SaveModuleData(string key, string xmlString)
        {
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            activeProject.SetModuleData(key, xmlString);
            if (!savingModulesData)
            {
                activeProject.SaveModuleData(key, xmlString);
            }
        }

        /// <summary>
        /// Asks the modules for their data; called before the project is saved.
        /// </summary>
        public void SaveModulesData()
        {
            savingModulesData = true;
            try
            {
                SavingModulesData?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                savingModulesData = false;
            }
        }

        /// <summary>
        /// Null when the project holds no GIS data.
        /// </summary>
        public string GetGISData()
        {
            return string.IsNullOrEmpty(activeProject?.GISData) ? null : activeProject.GISData;
        }

        public void SetGISData(string xmlString)
        {
            activeProject?.SetGISData(xmlString);
        }

        #endregion
    }
}
