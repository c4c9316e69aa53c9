using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Win32;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.Tools.Optimization;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace RSMinerve.Modules.Expert.Optimizator.Models {
    /// <summary>
    /// Class that represents the model for an optimization problem solving
    /// </summary>
    public class OptimizatorModel : BindableBase {
        #region Private Fields

        /// <summary>
        /// Backing field for <see cref="SelectedConfiguration"/>
        /// </summary>
        private OptimizationConfiguration selectedConfiguration;

        /// <summary>
        /// Field that record the number of optimization configurations
        /// </summary>
        private int numberConfig;
        private bool stopSimulations;

        #endregion Private Fields

        #region Public Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="OptimizatorModel"/> class.
        /// </summary>
        /// <param name="rsmodel">The rsmodel.</param>
        public OptimizatorModel(RSModel rsmodel) {
            RsModel = rsmodel;
        }

        #endregion Public Constructors 

        #region Public Properties

        /// <summary>
        /// Gets the rs model.
        /// </summary>
        /// <value>The rs model.</value>
        public RSModel RsModel { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is computing.
        /// </summary>
        /// <value><c>true</c> if this instance is computing; otherwise, <c>false</c>.</value>
        public bool IsComputing { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [stop simulations].
        /// </summary>
        /// <value><c>true</c> if [stop simulations]; otherwise, <c>false</c>.</value>
        public bool StopSimulations {
            get => stopSimulations;
            set {
                SetProperty(ref stopSimulations, value);
                if (value) {
                    IsComputing = false;
                    // Setting true also stops the selected configuration, which must not be null
                    // at that point.
                    SelectedConfiguration.Stop();
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected configuration.
        /// </summary>
        /// <value>The selected configuration.</value>
        public OptimizationConfiguration SelectedConfiguration {
            get => selectedConfiguration;
            set {
                // Only one configuration is Activated at a time: the old one is switched off
                // before the new one is switched on.
                if (selectedConfiguration != null) {
                    selectedConfiguration.Activated = false;
                }

                selectedConfiguration = value;
                if (selectedConfiguration != null) {
                    selectedConfiguration.Activated = true;
                    // Switching the selection pushes that configuration's time steps into the
                    // model.
                    selectedConfiguration.UpdateRsModelDTs();
                }
                SelectedConfigurationChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Collection of the optimization configurations
        /// </summary>
        public ObservableCollection<OptimizationConfiguration> OptimizationConfigurations { get; } = new ObservableCollection<OptimizationConfiguration>();

        #endregion Public Properties

        #region Public Methods 

        /// <summary>
        /// Reacts to the change of active project.
        /// </summary>
        /// <param name="e">The event arguments holding the old and the new project</param>
        public void ActiveProjectChanged(ActiveProjectChangedEventArgs e) {
            if (e == null) {
                throw new ArgumentNullException(nameof(e));
            }

            // Handlers are detached from the old project first so the same handler is not attached
            // twice and this model does not save into a project that is no longer active.
            if (e.OldProject != null) {    // Old project not empty
                OptimizationConfigurations.CollectionChanged -= ConfigCalibrationChanged;
                RsModel.SavingModulesData -= OnSavingModuleData;
            }

            if (e.NewProject != null) {    // New project not empty
                //Clear all optimiziations
                OptimizationConfigurations.Clear();
                // Clearing the selection here deactivates the previous configuration before new
                // ones are loaded.
                SelectedConfiguration = null;

                //Reset Count Config 
                numberConfig = 0;

                //Initialize the event for the number of optimizations
                OptimizationConfigurations.CollectionChanged += ConfigCalibrationChanged;

                //Load the  optimization configurations
                if (RsModel.GetModuleData("Optimizator") != null) {
                    var xmldoc = new XmlDocument();
                    xmldoc.LoadXml(RsModel.GetModuleData("Optimizator"));
                    var configList = xmldoc.SelectNodes("/Optimizations/CONFIGURATIONOPTIMIZATION");
                    if (configList != null && configList.Count > 0) {
                        for (int i = 0; i <= configList.Count - 1; i++) {
                            if (!(configList.Item(i) is XmlNode currentNode)) {
                                continue;
                            }

                            OptimizationConfigurations.Add(new OptimizationConfiguration(RsModel, currentNode.InnerXml));
                        }
                    }
                }

                //Create a new optimization with default values
                if (OptimizationConfigurations.Count == 0) {
                    OptimizationConfigurations.Add(new OptimizationConfiguration(RsModel, ""));
                }

                OnPropertyChanged(nameof(OptimizationConfigurations));
                // Selecting the first configuration activates it and updates the model time steps
                // through the setter.
                SelectedConfiguration = OptimizationConfigurations.FirstOrDefault();

                //Event to save automatically the optimization configurations with the project
                RsModel.SavingModulesData += OnSavingModuleData;
            }
        }

        /// <summary>
        /// Events for the colletion ConfigCalibration
        /// </summary>
        /// <param name="obj">The object</param>
        /// <param name="e">The change for the collection of ConfigCalibration</param>
        private void ConfigCalibrationChanged(object obj, NotifyCollectionChangedEventArgs e) {
            // Only growth of the collection initializes new items, and only those not yet
            // initialized; removals and Clear just resync the stored count. For example, going
            // from 2 to 3 items initializes the added one, and going from 3 to 1 only sets the
            // count to 1.
            if (OptimizationConfigurations.Count > numberConfig && e.NewItems != null) {    // If the collection was increased, so initialize the model for the new config
                foreach (OptimizationConfiguration item in e.NewItems) {
                    if (!item.Initialized) {
                        item.InitializeConfiguration(RsModel);
                    }
                }
            }
            // The count is recorded after every change so the next notification can tell growth
            // from shrinkage.
            numberConfig = OptimizationConfigurations.Count;  // update numberConfig
        }

        /// <summary>
        /// Exports the optimization.
        /// </summary>
        public void ExportOptimization() {
            string fileName = ExportDialog();

            if (fileName.Equals("")) {
                return;
            }

            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true,
                IndentChars = "    "
            };

            using (XmlWriter writer = XmlWriter.Create(fileName, settings)) {
                writer.WriteStartDocument();
                writer.WriteStartElement("RSOptimizator");

                // Every line of the saved configuration is indented by four spaces so the raw text
                // lines up under the root element; raw text is not reformatted by the writer's
                // indent settings.
                writer.WriteRaw(("\n" + SelectedConfiguration.Save()).Replace("\n", "\n    ") + "\n");

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Exports all optimization.
        /// </summary>
        public void ExportAllOptimization() {
            string fileName = ExportDialog();

            if (fileName.Equals("")) {
                return;
            }

            var settings = new XmlWriterSettings
            {
                Indent = true
            };

            using (XmlWriter writer = XmlWriter.Create(fileName, settings)) {
                writer.WriteStartDocument();
                writer.WriteStartElement("RSOptimizator");

                foreach (OptimizationConfiguration cc in OptimizationConfigurations) {
                    // Each configuration is written raw between newlines, so its text must already
                    // be well-formed XML for the file to load again.
                    writer.WriteRaw("\n" + cc.Save() + "\n");
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Save all optimization.
        /// </summary>
        public void SaveAllCalibration() {
            // The stored project data is the concatenation of each configuration's saved XML
            // inside one Optimizations root, the same path that is read back on project load.
            string result = OptimizationConfigurations.Aggregate("<Optimizations>", (current, cc) => current + cc.Save());

            result += "</Optimizations>";

            RsModel.SaveModuleData("Optimizator", result);
        }

        /// <summary>
        /// Dialog to export the optimization
        /// </summary>
        /// <returns>The file name</returns>
        private string ExportDialog() {
            var saveFileDialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".cbt",
                Filter = "RS Optimization File (*.otm)|*.otm|All Files (*.*)|*.*",
                FilterIndex = 0,
                InitialDirectory = Path.GetDirectoryName(RsModel.ActiveProject.FileName),
                Title = "Export Optimization Configuration"
            };

            // An empty string stands for a cancelled dialog; callers test for it and write
            // nothing.
            return saveFileDialog.ShowDialog() == true ? saveFileDialog.FileName : "";
        }

        /// <summary>
        /// Import an optimization
        /// </summary>
        public void ImportOptimization() {
            //Dialog to select the .otm file to import
            var openFileDialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                CheckFileExists = true,
                DefaultExt = ".otm",
                Filter = "RS Optimization File (*.otm)|*.otm|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "Import Optimization Configuration"
            };
            if (openFileDialog.ShowDialog() != true) return;
            string fileContent = File.ReadAllText(openFileDialog.FileName);
            var xmldoc = new XmlDocument();
            try {
                // Load treats the text as a path or URI and usually throws on file content, so
                // LoadXml on the same text is the fallback; if both fail, the import is silently
                // dropped.
                xmldoc.Load(fileContent);
            } catch {
                try {
                    xmldoc.LoadXml(fileContent);
                } catch {
                    return;
                }
            }
            XmlNodeList confignode = xmldoc.SelectNodes("/RSOptimizator/CONFIGURATIONOPTIMIZATION");
            if (confignode != null && confignode.Count > 0) {
                for (int i = 0; i <= confignode.Count - 1; i++) {
                    if (!(confignode.Item(i) is XmlNode currentNode)) {
                        continue;
                    }

                    OptimizationConfigurations.Add(new OptimizationConfiguration(RsModel, currentNode.InnerXml));
                }
                // The last imported configuration becomes selected; if nothing matched, the
                // selection is left unchanged.
                SelectedConfiguration = OptimizationConfigurations.Last();
            }
        }

        /// <summary>
        /// Statr the optimization run
        /// </summary>
        public async Task CalibrateAsync(IProgress<string> progress) {
            if (progress == null) {
                throw new ArgumentNullException(nameof(progress));
            }
            //Check if there is one optimization or more
            if (OptimizationConfigurations.Count == 1) {
                // With exactly one configuration its Order is ignored and it runs without
                // validation.
                SelectedConfiguration = OptimizationConfigurations[0];
                progress.Report($"Computing the only one optimization ({SelectedConfiguration.ConfigName})...");
                await SelectedConfiguration.CalibrateAsync().ConfigureAwait(false);

                // The single-run result reads StopSimulations but does not reset it.
                if (!StopSimulations) {
                    progress.Report(RsModel.ActiveProject.Model.ModelValidity.IsFatal ? "The model has fatal errors and cannot continue."
                                                                                       : $"Optimization completed ({SelectedConfiguration.ConfigName})");
                } else {
                    progress.Report($"Optimization canceled by the user ({SelectedConfiguration.ConfigName})");
                }
            }
            else {
                int cont = 0;
                progress.Report("Validating Optimizations...");
                //Validate First the Calibrations to be Simulates     
                var sortedOc = OptimizationConfigurations.OrderBy(item => item.Order);
                foreach (OptimizationConfiguration config in sortedOc) {
                    // Configurations whose Order is empty are skipped here and in the run loop, so
                    // they count toward neither the validation total nor the step numbers; only
                    // ordered ones run in sequence.
                    if (config.Order.Equals(string.Empty)) continue;
                    SelectedConfiguration = config;
                    if (config.ValidateConfiguration()) {
                        cont += 1;
                    } else {
                        progress.Report("Some errors in the validation. Please check the message above the 'Start' button.");
                        // The failure event is raised only from a foreground thread; after
                        // ConfigureAwait(false) the method may continue on a pool thread, where
                        // handlers would not run on the UI thread.
                        if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground) {
                            ValidationFailedEvent.Invoke(this, EventArgs.Empty);
                        }
                        return;
                    }
                }
                int simStep = 1;
                IsComputing = true;
                // The run loop sorts the collection again with the same key, so it visits ordered
                // configurations in the same order they were validated and cont matches the number
                // it will run.
                var sorted = OptimizationConfigurations.OrderBy(item => item.Order);
                foreach (OptimizationConfiguration config in sorted) {
                    // IsComputing is cleared once the last counted step begins, so a listener
                    // reading it during that final calibration sees the batch as finishing; it is
                    // also cleared on fatal error, cancel and normal exit.
                    if (simStep == cont) IsComputing = false;
                    if (!config.Order.Equals(string.Empty)) {
                        SelectedConfiguration = config;
                        progress.Report($"Computing optimization: {config.ConfigName} ({simStep}/{cont})");
                        await config.CalibrateAsync().ConfigureAwait(false);

                        // A fatal model state stops the whole batch after the configuration that
                        // produced it; the remaining configurations are not attempted.
                        if (RsModel.ActiveProject.Model.ModelValidity.IsFatal) {
                            progress.Report("The model has fatal errors and cannot continue.");
                            IsComputing = false;
                            if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground) {
                                ValidationFailedEvent.Invoke(this, EventArgs.Empty);
                            }
                            return;
                        }
                        simStep += 1;
                    }
                    // Cancellation is checked after each configuration, including unordered ones,
                    // so the one under way finishes before the loop stops; the flag is then reset
                    // so the next run starts clean.
                    if (!StopSimulations) continue;
                    StopSimulations = false;
                    progress.Report("Optimizations canceled by the user");
                    return;
                }
                IsComputing = false;
                // When no configuration has an Order, nothing ran in the loop, so the selected
                // configuration is calibrated alone, the same way as the single-configuration
                // case.
                if (cont == 0 && SelectedConfiguration != null) {
                    progress.Report("Computing the selected optimization (" + SelectedConfiguration.ConfigName + ")...");
                    await SelectedConfiguration.CalibrateAsync().ConfigureAwait(false);
                    if (!StopSimulations) {
                        progress.Report(RsModel.ActiveProject.Model.ModelValidity.IsFatal ? "The model has fatal errors and cannot continue."
                                                           : $"Optimization completed ({SelectedConfiguration.ConfigName})");
                    } else {
                        progress.Report($"Optimization canceled by the user ({SelectedConfiguration.ConfigName})");
                    }
                }
                else {
                    progress.Report($"{cont} optimization/s completed");
                } 
            }
        }

        /// <summary>
        /// Activates when the event is raised by RsModelData to save the information
        /// </summary>
        /// <param name="sender">The Sender<see cref="object"/></param>
        /// <param name="e">The <see cref="EventArgs"/></param>
        private void OnSavingModuleData(object sender,EventArgs e) {
            SaveAllCalibration();
        }

        /// <summary>
        /// Event that is raised when the configuration on the optimization configuration changed
        /// </summary>
        public event EventHandler SelectedConfigurationChanged;
        /// <summary>
        /// Event that is raised when the configuration had an error
        /// </summary>
        public event EventHandler ValidationFailedEvent;

        #endregion Public Methods
        #region Public Delegates 

        /// <summary>
        /// EventHandler type used to notify that the configuration changed
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

        #endregion Public Delegates
    } // Class OptimizatorModel
} // namespace RSMinerve.Modules.Expert.Optimizator.Models
