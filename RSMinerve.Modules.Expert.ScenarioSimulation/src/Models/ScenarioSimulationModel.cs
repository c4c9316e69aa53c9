/*
 * Builds a list of simulation scenarios and runs them one after another through the active
 * project's solver. Each scenario combines one dataset from every non-empty input series
 * collection, one initial-condition file and one parameter file. CreateScenarios multiplies the
 * scenario list by each of these dimensions in turn. StartSimulation then wires each scenario's
 * datasets into the solver inputs and runs the model. It saves result datasets and one row of
 * comparator indicator values per scenario into a fresh folder, then writes a tab-separated
 * summary. The solver progress and status handlers update whichever scenario the currentScenario
 * field points to, and project, data-source and model-object events rebuild the comparator list
 * and scenarios.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.RS.Tools.Calibration;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;
using System.IO;
using System.Reflection;
using System.Text;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Models
{
    public class ScenarioSimulationModel : BindableBase
    {
        public delegate void ScenariosUpdatedEventHandler(object sender, EventArgs e);

        public delegate void CurrentScenarioChangedEventHandler(object sender, EventArgs e);

        public delegate void InputDatasetsChangedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Lock handed to WPF collection synchronization so bound views can read ComparatorOverview
        /// while it is changed from another thread.
        /// </summary>
        private readonly object comparatorOverviewLock = new object();

        /// <summary>
        /// Record mode of this output decides in SaveResults whether a dataset built from the whole
        /// model is saved per scenario; the constructor and LoadScenarios both reset it to Nothing.
        /// </summary>
        private readonly ScenarioSimulationOutput fullOutput = new ScenarioSimulationOutput("All results");

        /// <summary>
        /// Record mode of this output decides whether a dataset built from the project's current
        /// series selection is saved per scenario; it defaults to EachSimulation.
        /// </summary>
        private readonly ScenarioSimulationOutput selectionOutput = new ScenarioSimulationOutput("Results from selection");

        /// <summary>
        /// Scenario that solver progress and status events are applied to; StartSimulation also
        /// writes this field directly to avoid raising CurrentScenarioChanged.
        /// </summary>
        private Scenario currentScenario;

        private bool isComputing;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenarioSimulationModel"/> class.
        /// </summary>
        /// <param name="rsmodel"> The RS- model. </param>
        /// <exception cref="ArgumentNullException"> omitted </exception>
        public ScenarioSimulationModel(RSModel rsmodel)
        {
            RSModel = rsmodel ?? throw new ArgumentNullException(nameof(rsmodel));
            Outputs = new List<ScenarioSimulationOutput>();

            // Default record modes; LoadScenarios sets the same values again whenever the project
            // or model reloads.
            fullOutput.Record = ScenarioOutputRecord.Nothing;
            selectionOutput.Record = ScenarioOutputRecord.EachSimulation;

            Outputs.Add(fullOutput);

            this.Outputs.Add(this.selectionOutput);

            this.ComparatorOverview = new ObservableCollection<ComparatorProxy>();
            // Registers the lock so collection changes and binding reads are serialized through
            // comparatorOverviewLock.
            BindingOperations.EnableCollectionSynchronization(this.ComparatorOverview, this.comparatorOverviewLock);

            // A fresh Comparator is created only to read its indicator names; their count sets the
            // length of the NaN rows that SetScenarioFailed adds.
            var comp = new Comparator();

            int iti = comp.Indicators.Count;

            this.Indicators.Clear();
            for (int i = 0; i <= iti - 1; i++)
            {
                this.Indicators.Add(comp.Indicators[i].Name);
            }

            // LoadScenarios returns early when there is no active project, leaving scenarios and
            // comparators empty until OnActiveProjectChanged fires.
            this.LoadScenarios();
            this.RSModel.DataSourcesUpdated += this.OnDataSourceUpdated;
            this.RSModel.ActiveProjectChanged += this.OnActiveProjectChanged;
            // Subscribes to the project already active at construction; later projects are wired
            // up in OnActiveProjectChanged.
            if (this.RSModel.ActiveProject != null)
            {
                this.RSModel.ActiveProject.Model.Objects.CollectionChanged += this.OnModelCollectionChanged;
                this.RSModel.ActiveProject.Solver.SolverProgressChanged += this.UpdateScenarioProgress;
                this.RSModel.ActiveProject.Solver.SolverStatusChanged += this.UpdateScenarioStatus;
            }
        }

        public event ScenariosUpdatedEventHandler ScenariosUpdated;

        public event CurrentScenarioChangedEventHandler CurrentScenarioChanged;

        public event InputDatasetsChangedEventHandler InputDatasetsChanged;

        /// <summary>
        /// Gets the labels of the indicators of the comparators.
        /// </summary>
        public List<string> Indicators { get; } = new List<string>();

        /// <summary>
        /// Gets the scenarios.
        /// </summary>
        public List<Scenario> Scenarios { get; } = new List<Scenario>();

        /// <summary>
        /// Gets the datasets.
        /// </summary>
        public List<SeriesCollection> InputDatasets { get; } = new List<SeriesCollection>();

        /// <summary>
        /// Gets the files describing the initial conditions of the system.
        /// </summary>
        public List<ScenarioFile> ICFiles { get; } = new List<ScenarioFile>();

        /// <summary>
        /// Gets the parameter files.
        /// </summary>
        public List<ScenarioFile> ParameterFiles { get; } = new List<ScenarioFile>();

        /// <summary>
        /// Gets or sets the RS- model.
        /// </summary>
        public RSModel RSModel { get; set; }

        /// <summary>
        /// Gets the indicator results of the comparators.
        /// </summary>
        public ObservableCollection<ComparatorProxy> ComparatorOverview { get; private set; }

        /// <summary>
        /// Gets or sets the current scenario.
        /// </summary>

        public Scenario CurrentScenario
        {
            get { return this.currentScenario; }
            set
            {
                this.currentScenario = value;
                // Raised on every assignment, even when the same scenario is assigned again.
                this.CurrentScenarioChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the outputs.
        /// </summary>
        public List<ScenarioSimulationOutput> Outputs { get; }

        /// <summary>
        /// Gets or sets a value indicating whether computing.
        /// </summary>
        public bool IsComputing { get => this.isComputing; set => this.SetProperty(ref this.isComputing, value); }

        /// <summary>
        /// Gets or sets a value indicating whether the simulation(s) should be stopped..
        /// </summary>
        public bool StopSim
        {
            // Set by StopSimulation and polled by StartSimulation only between scenarios; the loop
            // clears it again when it stops.
            set;
            get;
        }

        /// <summary>
        /// Adds a dataset to a list of datasets of a series.
        /// </summary>
        /// <param name="dataset">    The dataset. </param>
        /// <param name="seriesDatasets">  The series datasets. </param>
        /// <returns> items added </returns>
        /// <exception cref="ArgumentNullException"> omitted </exception>
        public bool AddToSeriesDatasets(Dataset dataset, ref SeriesCollection seriesDatasets)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException(nameof(dataset));
            }

            // A missing collection, or a dataset whose LastFirstDate is DateTime.MaxValue, is
            // refused without adding and returns false.
            if (seriesDatasets == null || dataset.LastFirstDate == DateTime.MaxValue)
            {
                return false;
            }

            seriesDatasets.Add(dataset);
            // Adding one dataset rebuilds the whole scenario list and clears every comparator's
            // results.
            this.CreateScenarios();
            return true;
        }

        /// <summary>
        /// Removes a dataset from a series.
        /// </summary>
        /// <param name="dataset">The dataset.</param>
        /// <param name="seriesDatasets">  The series datasets. </param>
        /// <exception cref="ArgumentNullException">omitted</exception>
        public void RemoveFromSeriesDatasets(Dataset dataset, ref SeriesCollection seriesDatasets)
        {
            if (seriesDatasets == null)
            {
                throw new ArgumentNullException(nameof(seriesDatasets));
            }

            seriesDatasets.Remove(dataset);
            // Scenarios are rebuilt even when the dataset was not in the collection.
            this.CreateScenarios();
        }

        /// <summary>
        /// Removes a scenario from a list of scenarios.
        /// </summary>
        /// <param name="scenario"> The scenario to remove. </param>

        public void RemoveScenario(Scenario scenario)
        {
            if (scenario == null)
            {
                return;
            }

            var scenarioIndex = -1;
            // Finds the scenario by reference, not by name.
            for (int i = 0; i <= this.Scenarios.Count - 1; i++)
            {
                if (this.Scenarios[i] == scenario)
                {
                    scenarioIndex = i;
                    break;
                }
            }

            // Only comparators holding at least one result per scenario lose the row at the same
            // index, keeping rows aligned with Scenarios; shorter result lists are left unchanged.
            foreach (var comp in this.ComparatorOverview.Where(cm => this.Scenarios.Count <= cm.Results.Count & scenarioIndex < cm.Results.Count))
            {
                comp.Results.RemoveAt(scenarioIndex);
            }

            this.Scenarios.RemoveAt(scenarioIndex);
        }

        /// <summary>
        /// Starts scenario simulation.
        /// </summary>
        public void StartSimulation()
        {
            if (!this.Scenarios.Any())
            {
                return;
            }

            // Old rows are cleared so that comparator rows are added in the order of this run.
            this.ClearComparatorsResults();

            this.CurrentScenario = this.Scenarios.First();

            // Scenarios with an empty or inverted date range keep Failed = true and PercentDone =
            // 1 from GetScenariosFromDatasets, so the loop below skips them.
            foreach (Scenario scen in this.Scenarios.Where(scen => scen.DateStart < scen.DateEnd))
            {
                scen.PercentDone = 0;
                scen.Failed = false;
            }

            // Each run writes into a new folder; an existing folder name gets a numeric suffix.
            DirectoryInfo saveDirectory = this.CreateSaveDirectory();

            // Clears a stop request left from before, so only requests made during this run end
            // the loop.
            this.StopSim = false;
            this.IsComputing = true;

            foreach (Scenario scenario in this.Scenarios)
            {
                // A stop is noticed only here, before the next scenario; the scenario already
                // running is stopped through RSModel.StopSimulation.
                if (this.StopSim)
                {
                    this.StopSim = false;
                    break;
                }

                // Both imports load files into the active model and mark the scenario failed on an
                // exception, which the check below then catches.
                this.ImportInitialConditions(scenario);
                this.ImportParameters(scenario);
                // Filtered exactly as in GetScenariosFromDatasets, so position j in this list
                // matches position j in scenario.Datasets as long as InputDatasets has not changed
                // since scenarios were built.
                var datasets = this.InputDatasets.Where(sds => sds.Any()).ToList();

                if (scenario.Failed)
                {
                    // Skipped scenarios add no comparator row unless SetScenarioFailed already
                    // added a NaN row for them.
                    continue;
                }

                this.RSModel.ActiveProject.Solver.DateStart = scenario.DateStart;
                this.RSModel.ActiveProject.Solver.DateEnd = scenario.DateEnd;

                // Set the datasets to the input dataset of the solver
                try
                {
                    // Each solver input is cleared first, then linked to this scenario's dataset
                    // from the series collection with the same name; inputs with no matching
                    // collection stay without dataset and group.
                    for (int i = 0; i <= this.RSModel.ActiveProject.Solver.Inputs.Count - 1; i++)
                    {
                        this.RSModel.ActiveProject.Solver.Inputs[i].Dataset = null;
                        this.RSModel.ActiveProject.Solver.Inputs[i].Group = null;
                        for (int j = 0; j <= datasets.Count - 1; j++)
                        {
                            SeriesCollection seriesDataset = datasets[j];
                            if (this.RSModel.ActiveProject.Solver.Inputs[i].Name != seriesDataset.Name)
                            {
                                continue;
                            }

                            Dataset dataset = scenario.Datasets[j];
                            this.RSModel.ActiveProject.Solver.Inputs[i].Dataset = dataset;
                        }
                    }

                    scenario.PercentDone = 0;
                    // The field is written directly, so CurrentScenarioChanged is not raised
                    // before the run; solver progress and status events now update this scenario.
                    this.currentScenario = scenario;

                    this.RSModel.StartSimulation();

                    // The run counts as successful only if the solver's end date still equals the
                    // scenario's end date; any other end date is treated as a failure.
                    if (scenario.DateEnd == this.RSModel.ActiveProject.Solver.DateEnd)
                    {
                        // The database time offset is copied onto the result datasets created for
                        // this scenario.
                        this.SaveResults(scenario, this.RSModel.DatabaseService.Database.TimeOffset, saveDirectory);

                        foreach (ComparatorProxy comp in this.ComparatorOverview)
                        {
                            // Captures each comparator's indicator values right after the run as
                            // one row for this scenario.
                            var results = comp.Comparator.Indicators.Select(item => item.Value);

                            comp.Results.Add(new ComparatorResults(
                                scenario.DateStart,
                                scenario.DateEnd,
                                results.ToArray(),
                                scenario.Name));
                        }

                        // Raised after each successful scenario so listeners can refresh.
                        this.CurrentScenarioChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        this.SetScenarioFailed(scenario);
                    }
                }
                catch (Exception)
                {
                    // Any exception while wiring inputs, running or saving marks the scenario
                    // failed with a NaN row, and the loop moves on to the next scenario.
                    this.SetScenarioFailed(scenario);
                }
            }

            // Written even after a stop, holding the rows gathered so far.
            this.SaveIndicatorSummary(saveDirectory);

            this.IsComputing = false;
        }

        /// <summary>
        /// Stops the Scenario Simulation.
        /// </summary>
        public void StopSimulation()
        {
            this.StopSim = true;

            // The solver is stopped only while a run is in progress; otherwise only the flag is
            // set.
            if (this.isComputing)
            {
                this.RSModel.StopSimulation();
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Stop the calculation
            if (this.isComputing)
            {
                this.StopSimulation();
            }
        }

        /// <summary>
        /// Create scenarios.
        /// </summary>
        public void CreateScenarios()
        {
            // Order matters: dataset scenarios are built first, then each IC file and each
            // parameter file multiplies the list. For example, collections of 2 and 3 datasets
            // give 6 scenarios, 2 IC files make 12 and 3 parameter files make 36. Comparator rows
            // are cleared because they no longer match the new list.
            this.ClearComparatorsResults();
            this.Scenarios.Clear();
            this.GetScenariosFromDatasets();
            this.GetScenariosFromICFiles();
            this.GetScenariosFromParameterFiles();
            this.ScenariosUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void ImportInitialConditions(Scenario scenario)
        {
            // An empty path skips the import, and a path to a missing file is skipped without
            // failing the scenario.
            if (!scenario.Failed && scenario.ICFile != string.Empty)
            {
                try
                {
                    var file = new FileInfo(scenario.ICFile);

                    if (file.Exists)
                    {
                        RSModel.ImportInitialConditions(this.RSModel.ActiveProject.Model, file.FullName);
                    }
                }
                catch (Exception)
                {
                    this.SetScenarioFailed(scenario);
                }
            }
        }

        private void ImportParameters(Scenario scenario)
        {
            if (!scenario.Failed && scenario.ParameterFile != string.Empty)
            {
                try
                {
                    var file = new FileInfo(scenario.ParameterFile);

                    if (file.Exists)
                    {
                        RSModel.ImportParameters(this.RSModel.ActiveProject.Model, file.FullName);
                    }
                }
                catch (Exception)
                {
                    this.SetScenarioFailed(scenario);
                }
            }
        }

        private void SaveResults(Scenario scenario, TimeSpan timeOffset, DirectoryInfo saveDirectory)
        {
            string newName;
            Dataset scenarioDataset;

            // Only EachSimulation and Nothing are handled; any other record mode leaves
            // FullDataset as it was.
            switch (fullOutput.Record)
            {
                case ScenarioOutputRecord.EachSimulation:
                    // Name is the scenario name plus the model description; the selection dataset
                    // below adds a trailing " S".
                    newName = scenario.Name + " " + this.RSModel.ActiveProject.Model.Description;
                    scenarioDataset = new Dataset { Name = newName, TimeOffset = timeOffset };
                    // The dataset is saved and attached only when it was built without an
                    // exception; otherwise FullDataset is cleared.
                    if (this.UpdateDatasetFromResults(scenarioDataset, scenario.DateStart))
                    {
                        scenario.FullDataset = scenarioDataset;
                        this.SaveDataset(scenarioDataset, saveDirectory);
                    }
                    else
                    {
                        scenario.FullDataset = null;
                    }

                    break;

                case ScenarioOutputRecord.Nothing:
                    scenario.FullDataset = null;
                    break;
            }

            switch (selectionOutput.Record)
            {
                case ScenarioOutputRecord.EachSimulation:
                    newName = scenario.Name + " " + this.RSModel.ActiveProject.Model.Description + " S";
                    scenarioDataset = new Dataset { Name = newName, TimeOffset = timeOffset };
                    // Fails, and clears SelectionDataset, when the project has no current series
                    // selection.
                    if (this.UpdateDatasetSummary(scenarioDataset, scenario.DateStart))
                    {
                        this.SaveDataset(scenarioDataset, saveDirectory);
                        scenario.SelectionDataset = scenarioDataset;
                    }
                    else
                    {
                        scenario.SelectionDataset = null;
                    }

                    break;

                case ScenarioOutputRecord.Nothing:
                    scenario.SelectionDataset = null;
                    break;
            }
        }

        private void GetScenariosFromDatasets()
        {
            var datasets = this.InputDatasets.Where(sds => sds.Any()).ToList();

            for (int i = 0; i <= datasets.Count - 1; i++)
            {
                if (datasets[i].Count <= 0)
                {
                    continue;
                }

                // Scenarios is cleared before this runs, so the first non-empty collection always
                // takes this branch and gives one scenario per dataset, named
                // "collection-dataset".
                if (!this.Scenarios.Any())
                {
                    // Create scenario one by one
                    // Rotation of the scenarios
                    for (int j = 0; j <= datasets[i].Count - 1; j++)
                    {
                        Dataset dataset = datasets[i][j];
                        var scenario = new Scenario(datasets[i].Name + "-" + dataset.Name);
                        scenario.Datasets.Add(datasets[i][j]);
                        this.Scenarios.Add(scenario);
                    }
                }
                else
                {
                    var newScenarios = new List<Scenario>();

                    // Create new scenarios according to the combination ot the datasets
                    if (datasets[i].Count > 1)
                    {
                        // Go through all the available scenarios
                        for (int j = 1; j <= datasets[i].Count - 1; j++)
                        {
                            foreach (Scenario scenario in this.Scenarios)
                            {
                                Dataset dataset = datasets[i][j];
                                var tempScenario = new Scenario(scenario.Name + "_" + datasets[i].Name + "-" + dataset.Name);
                                foreach (Dataset scenarioDatasets in scenario.Datasets)
                                {
                                    tempScenario.Datasets.Add(scenarioDatasets);
                                }

                                tempScenario.Datasets.Add(dataset);
                                newScenarios.Add(tempScenario);
                            }
                        }
                    }

                    // Update of the pre-existing scenarios with the first dataset
                    foreach (Scenario scenario in this.Scenarios)
                    {
                        Dataset dataset = datasets[i].First();
                        Scenario tempScenario = scenario;
                        tempScenario.Name = tempScenario.Name + "_" + datasets[i].Name + "-" + dataset.Name;
                        scenario.Datasets.Add(dataset);
                    }

                    // Creatiob of the new scenarios with the other datasets
                    foreach (var newScenario in newScenarios)
                    {
                        this.Scenarios.Add(newScenario);
                    }

                    newScenarios.Clear();
                }
            }

            // Must also be updated
            foreach (Scenario scenario in this.Scenarios)
            {
                var firstDate = DateTime.MinValue;
                var lastDate = DateTime.MaxValue;

                foreach (Dataset dataset in scenario.Datasets)
                {
                    if (firstDate < dataset.FirstDate)
                    {
                        firstDate = dataset.FirstDate;
                    }

                    if (lastDate > dataset.LastDate)
                    {
                        lastDate = dataset.LastDate;
                    }
                }

                scenario.DateStart = firstDate;
                scenario.DateEnd = lastDate;

                // No overlap leaves start at or after end, so the scenario is marked failed and
                // complete, and StartSimulation never runs it.
                if (scenario.DateStart < scenario.DateEnd)
                {
                    continue;
                }

                scenario.Failed = true;
                scenario.PercentDone = 1;
            }
        }

        private void GetScenariosFromICFiles()
        {
            int iti = this.ICFiles.Count;
            if (iti <= 0)
            {
                return;
            }

            // Without dataset scenarios, there is one scenario per IC file, using the solver's
            // current start and end dates.
            if (!this.Scenarios.Any())
            {
                foreach (ScenarioFile icFile in this.ICFiles)
                {
                    var sce = new Scenario("IC-" + icFile.Filename)
                    {
                        ICFile = icFile.Filepath,
                        DateStart = this.RSModel.ActiveProject.Solver.DateStart,
                        DateEnd = this.RSModel.ActiveProject.Solver.DateEnd
                    };

                    this.Scenarios.Add(sce);
                }
            }
            else
            {
                var newScenarios = new List<Scenario>();

                // Create new scenarios according to the combination ot the datasets
                if (iti > 1)
                {
                    for (int i = 1; i <= iti - 1; i++)
                    {
                        // AddRange enumerates the Select at once, so the captured loop variable i
                        // is read at its current value. Clones copy the dataset list and dates and
                        // take IC file i.
                        newScenarios.AddRange(this.Scenarios.Select(sce => new Scenario(sce.Name + "_IC-" + this.ICFiles[i].Filename, sce.Datasets.ToList())
                        {
                            DateEnd = sce.DateEnd,
                            DateStart = sce.DateStart,
                            ICFile = this.ICFiles[i].Filepath
                        }));
                    }
                }

                // Update of the pre-existing scenarios with the first dataset
                foreach (Scenario scenario in this.Scenarios)
                {
                    // Existing scenarios take the first IC file, following the same pattern as for
                    // datasets.
                    scenario.Name = scenario.Name + "_IC-" + this.ICFiles.First().Filename;
                    scenario.ICFile = this.ICFiles.First().Filepath;
                }

                // Creatiob of the new scenarios with the other datasets
                foreach (var newScenario in newScenarios)
                {
                    this.Scenarios.Add(newScenario);
                }

                newScenarios.Clear();
            }
        }

        private void GetScenariosFromParameterFiles()
        {
            int ipf = this.ParameterFiles.Count;
            if (ipf <= 0)
            {
                return;
            }

            // Without earlier scenarios, there is one scenario per parameter file, using the
            // solver's current dates.
            if (!this.Scenarios.Any())
            {
                foreach (ScenarioFile parFile in this.ParameterFiles)
                {
                    var sce = new Scenario("PAR-" + parFile.Filename)
                    {
                        DateStart = this.RSModel.ActiveProject.Solver.DateStart,
                        DateEnd = this.RSModel.ActiveProject.Solver.DateEnd,
                        ParameterFile = parFile.Filepath
                    };

                    this.Scenarios.Add(sce);
                }
            }
            else
            {
                var newScenarios = new List<Scenario>();

                // Create new scenarios according to the combination ot the datasets
                if (ipf > 1)
                {
                    for (int i = 1; i <= ipf - 1; i++)
                    {
                        // Clones also keep ICFile, so the final list covers every combination of
                        // dataset, IC file and parameter file.
                        newScenarios.AddRange(this.Scenarios.Select(sce => new Scenario(sce.Name + "_PAR-" + this.ParameterFiles[i].Filename, sce.Datasets.ToList())
                        {
                            DateEnd = sce.DateEnd,
                            DateStart = sce.DateStart,
                            ICFile = sce.ICFile,
                            ParameterFile = this.ParameterFiles[i].Filepath
                        }));
                    }
                }

                // Update of the pre-existing scenarios with the first dataset
                foreach (Scenario scenario in this.Scenarios)
                {
                    scenario.Name = scenario.Name + "_PAR-" + this.ParameterFiles.First().Filename;
                    scenario.ParameterFile = this.ParameterFiles.First().Filepath;
                }

                // Creatiob of the new scenarios with the other datasets
                foreach (var newScenario in newScenarios)
                {
                    this.Scenarios.Add(newScenario);
                }

                newScenarios.Clear();
            }
        }

        private void UpdateInputDatasets()
        {
            var inputs = new List<SeriesCollection>();
            // With no database, InputDatasets ends up empty. Otherwise there is one collection per
            // solver input, named after it and seeded with the input's current dataset;
            // StartSimulation matches inputs by these names.
            if (this.RSModel.DatabaseService.Database != null)
            {
                foreach (DataSource input in this.RSModel.ActiveProject.Solver.Inputs)
                {
                    var seriesList = new SeriesCollection(input.Name);
                    if (input.Dataset != null)
                    {
                        seriesList.Add(input.Dataset);
                    }

                    inputs.Add(seriesList);
                }
            }

            this.InputDatasets.Clear();
            this.InputDatasets.AddRange(inputs);
            // InputDatasets is replaced entirely, so datasets added through AddToSeriesDatasets
            // are lost on each call.
            this.InputDatasetsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LoadScenarios()
        {
            // Without an active project, comparators, output modes and scenarios are left as they
            // are.
            if (this.RSModel.ActiveProject == null)
            {
                return;
            }

            // Comparator proxies are rebuilt from the model's comparator objects, so every earlier
            // result row is dropped.
            this.ComparatorOverview.Clear();

            var comparators = this.RSModel.FindObjectsByType(ObjectsType.Comparator).ToList();
            foreach (var comp in comparators.Select(obj => new ComparatorProxy((Comparator)obj)))
            {
                this.ComparatorOverview.Add(comp);
            }

            fullOutput.Record = ScenarioOutputRecord.Nothing;
            selectionOutput.Record = ScenarioOutputRecord.EachSimulation;

            // Inputs must be rebuilt before CreateScenarios, which reads InputDatasets.
            this.UpdateInputDatasets();
            this.CreateScenarios();
        }

        private void ClearComparatorsResults()
        {
            foreach (ComparatorProxy comp in this.ComparatorOverview)
            {
                comp.Results.Clear();
            }
        }

        private void SetScenarioFailed(Scenario scenario)
        {
            // PercentDone = 1 is the same value used for scenarios with no valid date range.
            scenario.Failed = true;
            scenario.PercentDone = 1;
            scenario.IsComputing = false;

            // A NaN row is added only when indicator names are known; its length is the number of
            // names read in the constructor.
            if (this.Indicators == null || !this.Indicators.Any())
            {
                return;
            }

            int iti = this.Indicators.Count;
            var indicResults = new double[iti];
            for (int i = 0; i <= iti - 1; i++)
            {
                indicResults[i] = double.NaN;
            }

            // Adds a NaN row so each comparator still gets one row for this attempted scenario.
            foreach (ComparatorProxy comp in this.ComparatorOverview)
            {
                comp.Results.Add(new ComparatorResults(scenario.DateStart, scenario.DateEnd, indicResults, scenario.Name));
            }
        }

        private bool UpdateDatasetFromResults(Dataset dataset, DateTime fromDate)
        {
            if (dataset == null)
            {
                return false;
            }

            StationCollection stationsCollection = dataset.Stations;
            try
            {
                // Passes the dataset's station collection, the whole model, the solver's saved
                // times and the scenario start to MakeStations; any exception returns false so
                // nothing is saved.
                RSModel.MakeStations(ref stationsCollection, this.RSModel.ActiveProject.Model, this.RSModel.ActiveProject.Solver.SavedTimes.GetDateTimes(), fromDate);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private DirectoryInfo CreateSaveDirectory()
        {
            DirectoryInfo diSave;
            try
            {
                // Tries, in order, the database's folder, then the project file's folder, then the
                // process's current directory, each with a "Scenario_simulation" subfolder; a
                // missing file or an exception moves on to the next choice.
                var database = new FileInfo(this.RSModel.DatabaseService.Database.FileName);
                if (!database.Exists)
                {
                    throw new InvalidOperationException("Directory not valid");
                }

                diSave = new DirectoryInfo(database.DirectoryName + "\\Scenario_simulation");
            }
            catch (Exception)
            {
                try
                {
                    var model = new FileInfo(this.RSModel.ActiveProject.FileName);
                    if (!model.Exists)
                    {
                        throw new InvalidOperationException("Directory not valid");
                    }

                    diSave = new DirectoryInfo(model.DirectoryName + "\\Scenario_simulation");
                }
                catch (Exception)
                {
                    diSave = new DirectoryInfo(Environment.CurrentDirectory + "\\Scenario_simulation");
                }
            }

            if (diSave.Exists)
            {
                // An existing folder is replaced by the first free name with a numeric suffix.
                diSave = this.SetNewDirectory(diSave.FullName, diSave, 0);
            }

            diSave.Create();

            return diSave;
        }

        private void SaveDataset(Dataset dataset, DirectoryInfo directory)
        {
            // An empty name falls back to "Scenario" so the file name is not just the extension.
            if (dataset.Name == string.Empty)
            {
                dataset.Name = "Scenario";
            }

            // The file name is the cleaned dataset name with spaces turned into underscores, plus
            // ".dsx", inside the run folder.
            var fileInfo = new FileInfo(directory.FullName + "\\" + RSApplication.CleanUpPath(dataset.Name).Replace(" ", "_") + ".dsx");
            // The dataset's FileName is set to the target path before export.
            dataset.FileName = fileInfo.FullName;

            try
            {
                this.RSModel.DatabaseService.ExportDatasetAs(dataset, fileInfo.FullName, true);
            }
            catch (Exception)
            {
                // Rethrown; within StartSimulation the per-scenario catch marks the scenario
                // failed.
                throw;
            }
        }

        private DirectoryInfo SetNewDirectory(string name, DirectoryInfo di, int index)
        {
            if (di.Exists)
            {
                index = index + 1;
                // The suffix is always appended to the original base name, so existing "X" and
                // "X_1" lead to "X_2" rather than "X_1_1".
                di = new DirectoryInfo(name + "_" + Convert.ToSingle(index));
                return this.SetNewDirectory(name, di, index);
            }

            return di;
        }

        private bool UpdateDatasetSummary(Dataset dataset, DateTime fromDate)
        {
            if (dataset == null)
            {
                return false;
            }

            // With no current series selection there is nothing to summarize, so SelectionDataset
            // is cleared by the caller.
            if (this.RSModel.ActiveProject.CurrentSeriesSelection == null || !this.RSModel.ActiveProject.CurrentSeriesSelection.Any())
            {
                return false;
            }

            StationCollection stationsCollection = dataset.Stations;
            try
            {
                // Same as UpdateDatasetFromResults, but with the selected series instead of the
                // whole model.
                RSModel.MakeStations(
                    ref stationsCollection,
                    this.RSModel.ActiveProject.CurrentSeriesSelection.ToList(),
                    this.RSModel.ActiveProject.Solver.SavedTimes.GetDateTimes(),
                    fromDate);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SaveIndicatorSummary(DirectoryInfo directory)
        {
            var file = new FileInfo(directory.FullName + "\\IndicatorSummary.txt");
            if (!file.Exists && file.Directory != null)
            {
                file.Directory.Create();
            }

            // Overwrites any file of the same name, written as UTF-8.
            using (var sw = new StreamWriter(file.FullName, false, Encoding.UTF8))
            {
                sw.WriteLine("RS MINERVE - Indicator results");
                // The printed version is that of the assembly defining System.Version, followed by
                // the current time in full date format.
                sw.WriteLine("Version " + Assembly.GetAssembly(typeof(Version)).GetName().Version + " - " + DateTime.Now.ToString("f"));
                sw.WriteLine("Model:  " + this.RSModel.ActiveProject.FileName);
                sw.WriteLine("Description: " + this.RSModel.ActiveProject.Model.Description);
                sw.WriteLine("Database:  " + this.RSModel.ActiveProject.DatabaseFilename);

                sw.WriteLine("RESULTS");
                foreach (ComparatorProxy comp in this.ComparatorOverview)
                {
                    sw.WriteLine(comp.Comparator.FullName);
                    // Header row: "Scenario", "Start", "End", then each indicator's long name, all
                    // tab-separated with a trailing tab.
                    string headers = comp.Comparator.Indicators.Aggregate("Scenario\tStart\tEnd\t", (current, ind) => current + ind.LongName + "\t");
                    sw.WriteLine(headers);

                    foreach (ComparatorResults datas in comp.Results)
                    {
                        // One line per result row in run order; failed scenarios print NaN for
                        // every indicator.
                        string data = datas.Name + "\t" + datas.DateStart.ToString("F") + "\t" + datas.DateEnd.ToString("F") + "\t";
                        data += string.Join("\t", datas.IndicatorResults);

                        sw.WriteLine(data);
                    }
                }
            }
        }

        /// <summary>
        /// Evénement déclanché lorsque le projet actif change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // Handlers are moved from the old project to the new one so that solver events from a
            // closed project no longer reach this model.
            if (e.OldProject != null)
            {
                e.OldProject.Model.Objects.CollectionChanged -= this.OnModelCollectionChanged;
                e.OldProject.Solver.SolverProgressChanged -= this.UpdateScenarioProgress;
                e.OldProject.Solver.SolverStatusChanged -= this.UpdateScenarioStatus;
            }

            // Reloads comparators, inputs and scenarios for the project now active.
            this.LoadScenarios();

            if (e.NewProject != null)
            {
                e.NewProject.Model.Objects.CollectionChanged += this.OnModelCollectionChanged;
                e.NewProject.Solver.SolverProgressChanged += this.UpdateScenarioProgress;
                e.NewProject.Solver.SolverStatusChanged += this.UpdateScenarioStatus;
            }
        }

        /// <summary>
        /// Evénement déclanché lorsque les sources de données changent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDataSourceUpdated(object sender, EventArgs e)
        {
            // Input collections are rebuilt from the solver inputs before the scenarios are
            // regenerated.
            this.UpdateInputDatasets();
            this.CreateScenarios();
        }

        private void OnModelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Added or removed comparators only change the proxy list, so a new proxy starts with
            // no results. Any other action, such as Reset, Replace or Move, reloads everything
            // through LoadScenarios.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (Comparator comp in e.NewItems.OfType<Comparator>())
                        {
                            this.ComparatorOverview.Add(new ComparatorProxy(comp));
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Remove:
                    {
                        foreach (Comparator item in e.OldItems.OfType<Comparator>())
                        {
                            // Proxies are matched to removed comparators by reference.
                            ComparatorProxy exi = this.ComparatorOverview.FirstOrDefault(x => x.Comparator == item);
                            if (exi != null)
                            {
                                this.ComparatorOverview.Remove(exi);
                            }
                        }

                        break;
                    }

                default:
                    this.LoadScenarios();
                    break;
            }
        }

        private void UpdateScenarioProgress(object sender, SolverProgressEventArgs e)
        {
            // Progress only moves forward; lower values reported later are ignored.
            if (this.currentScenario != null && this.currentScenario.PercentDone < e.PercentDone)
            {
                this.currentScenario.PercentDone = e.PercentDone;
            }
        }

        private void UpdateScenarioStatus(object sender, SolverStatusEventArgs e)
        {
            // The solver status is stored on whichever scenario StartSimulation last set as
            // current.
            if (this.currentScenario != null)
            {
                this.currentScenario.SolverStatus = e.Status;
            }
        }
    }
}
