/*
 * Holds the stochastic simulation configurations of the active project and runs them.
 * ActiveProjectChanged must be called first: it builds the collection from the project's
 * "StochasticSimulation" module data and hooks RSModel.SavingModulesData, so SaveAllStochastic
 * writes the same XML shape back. Every configuration added to the collection passes through
 * ConfigStochasticChanged, which initializes it against RSModel. The selected configuration is the
 * one marked Activated. StochasticAsync runs either the single configuration or, after validating
 * them all, every configuration that has an Order, reporting progress as text and stopping on
 * fatal model errors or when StopSimulations is set.
 */
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Win32;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.Tools.StochasticSimulation;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    public class StochasticModel : BindableBase
    {
        public delegate void EventHandler(object sender, EventArgs e);
        public event EventHandler SelectedConfigurationChanged;
        public event EventHandler ValidationFailedEvent;

        /// <summary>
        /// Collection count recorded at the last CollectionChanged, so ConfigStochasticChanged can
        /// tell growth from removal; reset to 0 whenever a new collection is built.
        /// </summary>
        private int numberConfig;
        private StochasticConfiguration selectedConfiguration;
        private bool stopSimulations;

        public StochasticModel(RSModel rsmodel)
        {
            RSModel = rsmodel ?? throw new ArgumentNullException(nameof(rsmodel));
        }

        public RSModel RSModel { get; private set; }

        public bool IsComputing { get; private set; }

        public bool StopSimulations
        {
            get { return stopSimulations; }
            // Setting true clears IsComputing and calls Stop on the selected configuration, so
            // SelectedConfiguration must be set at that moment. Setting false only stores the
            // flag, which StochasticAsync polls after each configuration.
            set
            {
                SetProperty(ref stopSimulations, value, "StopSimulations");
                if (value)
                {
                    this.IsComputing = false;
                    this.SelectedConfiguration.Stop();
                }
            }
        }

        public ObservableCollection<StochasticConfiguration> StochasticConfigurations { get; private set; }

        public StochasticConfiguration SelectedConfiguration
        {
            get { return selectedConfiguration; }
            // The previous configuration is deactivated before the field changes and the new one
            // is activated afterwards, so at most one is Activated through this setter.
            // SelectedConfigurationChanged is raised even when the new value is null.
            set
            {
                if (selectedConfiguration != null) selectedConfiguration.Activated = false;

                SetProperty(ref selectedConfiguration, value, "SelectedConfiguration");
                if (selectedConfiguration != null)
                {
                    selectedConfiguration.Activated = true;
                    selectedConfiguration.UpdateRSModelDTs();
                }

                SelectedConfigurationChanged?.Invoke(this, System.EventArgs.Empty);
                OnPropertyChanged(() => SelectedConfiguration);
            }
        }

        /// <summary>
        /// Old-project handlers are detached before new ones are attached, so a project switch
        /// leaves one subscription of each. The collection's handler is attached before loading, so
        /// every loaded configuration is initialized through ConfigStochasticChanged.
        /// </summary>
        public void ActiveProjectChanged(ActiveProjectChangedEventArgs e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));

            if (e.OldProject != null)
            {
                if (StochasticConfigurations != null)
                    StochasticConfigurations.CollectionChanged -= new NotifyCollectionChangedEventHandler(ConfigStochasticChanged);

                RSModel.SavingModulesData -= this.OnSavingModuleData;
            }

            if (e.NewProject != null)
            {
                StochasticConfigurations = new ObservableCollection<StochasticConfiguration>();
                // Assigning null here deactivates the configuration left selected from the
                // previous project.
                SelectedConfiguration = null;

                numberConfig = 0;
                StochasticConfigurations.CollectionChanged += new NotifyCollectionChangedEventHandler(ConfigStochasticChanged);

                if (RSModel.GetModuleData("StochasticSimulation") != null)
                {
                    string stochasticxml = RSModel.GetModuleData("StochasticSimulation");

                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(stochasticxml);

                    // Expects the root and element names SaveAllStochastic writes; only each
                    // element's InnerXml is passed to the configuration constructor.
                    XmlNodeList stochasticList = xml.SelectNodes("/StochasticSimulations/STOCHASTICCONFIGURATION");

                    if (stochasticList != null && stochasticList.Count != 0)
                    {
                        for (int i = 0; i <= stochasticList.Count - 1; i++)
                        {
                            XmlNode node = stochasticList.Item(i);
                            if (node == null) continue;

                            StochasticConfigurations.Add(new StochasticConfiguration(RSModel, node.InnerXml));
                        }
                    }
                }

                // Guarantees at least one configuration, so the FirstOrDefault below has an item
                // to select.
                if (StochasticConfigurations.Count == 0)
                {
                    StochasticConfigurations.Add(new StochasticConfiguration(RSModel, ""));
                }

                OnPropertyChanged(() => StochasticConfigurations);

                SelectedConfiguration = StochasticConfigurations.FirstOrDefault();

                RSModel.SavingModulesData += this.OnSavingModuleData;
            }
        }

        /// <summary>
        /// New items are initialized only when the count grew since the last event and they are not
        /// yet Initialized. Example: with 2 items, an Add gives count 3 &gt; 2, so the new item is
        /// initialized; a removal gives count 1, nothing is initialized, and numberConfig becomes
        /// 1.
        /// </summary>
        private void ConfigStochasticChanged(object obj, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (StochasticConfigurations.Count > this.numberConfig && e.NewItems != null)
            {
                foreach (StochasticConfiguration config in e.NewItems)
                {
                    if (!config.Initialized)
                        config.InitializeConfiguration(RSModel);
                }
            }

            numberConfig = StochasticConfigurations.Count;
        }

        /// <summary>
        /// An empty path from ExportDialog means the dialog was cancelled. The Save output is
        /// written raw under an RSStochastic root, with each line prefixed by a tab: "A\nB" becomes
        /// "\n\tA\n\tB\n".
        /// </summary>
        public void ExportStochasticSimulation()
        {
            string nameFile = ExportDialog(this.selectedConfiguration.ConfigName);

            if (!nameFile.Equals(""))
            {
                XmlWriterSettings xmlSettings = new XmlWriterSettings() { Indent = true };

                using (XmlWriter writer = XmlWriter.Create(nameFile, xmlSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RSStochastic");
                    writer.WriteRaw((("\n" + this.SelectedConfiguration.Save()).Replace("\n", "\n\t") + "\n"));
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        /// <summary>
        /// Same file layout as the single export, but each configuration's Save output is written
        /// raw between newlines, with no tab indent. ImportStochasticSimulation reads the
        /// STOCHASTICCONFIGURATION elements under this root.
        /// </summary>
        public void ExportAllStochasticSimulation()
        {
            string namefile = this.ExportDialog();

            if (!namefile.Equals(""))
            {
                XmlWriterSettings xmlSettings = new XmlWriterSettings() { Indent = true };

                using (XmlWriter writer = XmlWriter.Create(namefile, xmlSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RSStochastic");
                    foreach (StochasticConfiguration config in StochasticConfigurations)
                    {
                        writer.WriteRaw("\n" + config.Save() + "\n");
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        /// <summary>
        /// Builds the module data by string concatenation, wrapping every Save output in the
        /// StochasticSimulations root that ActiveProjectChanged reads back.
        /// </summary>
        public void SaveAllStochastic()
        {
            string SaveData = "<StochasticSimulations>";

            foreach (StochasticConfiguration config in StochasticConfigurations)
            {
                SaveData += config.Save();
            }

            SaveData += "</StochasticSimulations>";

            RSModel.SaveModuleData("StochasticSimulation", SaveData);
        }

        /// <summary>
        /// Opens in the active project's folder, so RSModel.ActiveProject and its FileName must be
        /// set. If a name is given, it is proposed with the .stc extension. Returns the chosen
        /// path, or "" when the dialog is not confirmed.
        /// </summary>
        private string ExportDialog(string namefile = "")
        {
            SaveFileDialog saveDialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".stc",
                Filter = "RS Stochastic File (*.stc)|*.stc|All Files (*.*)|*.*",
                FilterIndex = 0,
                InitialDirectory = Path.GetDirectoryName(RSModel.ActiveProject.FileName)
            };

            if (!namefile.Equals("")) saveDialog.FileName = (namefile + ".stc");

            saveDialog.Title = "Export Stochastic Configuration";

            return saveDialog.ShowDialog() == true ? saveDialog.FileName : "";
        }

        public void ImportStochasticSimulation()
        {
            OpenFileDialog openDialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                CheckFileExists = true,
                DefaultExt = ".stc",
                Filter = "RS Stochastic File (*.stc)|*.stc|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "Import Stochastic Configuration"
            };

            if (openDialog.ShowDialog() == true)
            {
                // The file text is first passed to Load, which takes its argument as a file name
                // or URL. When that throws, LoadXml parses the text itself. If both throw, the
                // import ends silently.
                string configXML = File.ReadAllText(openDialog.FileName);
                dynamic config = new XmlDocument();

                try
                {
                    config.Load(configXML);
                }
                catch
                {
                    try
                    {
                        config.LoadXml(configXML);
                    }
                    catch
                    {
                        return;
                    }
                }


                XmlNodeList stochasticList = config.SelectNodes("/RSStochastic/STOCHASTICCONFIGURATION");

                // Imported configurations are appended to the existing ones rather than replacing
                // them, and the last one added becomes selected.
                if (stochasticList.Count != 0)
                {
                    for (int i = 0; i <= stochasticList.Count - 1; i++)
                    {
                        StochasticConfigurations.Add(new StochasticConfiguration(RSModel, stochasticList[i].InnerXml));
                    }

                    SelectedConfiguration = StochasticConfigurations.Last();
                }
            }
        }

        public async Task StochasticAsync(IProgress<string> progress)
        {
            if (progress == null) throw new ArgumentNullException(nameof(progress));
            // With a single configuration its Order is ignored and it is always run.
            if (StochasticConfigurations.Count == 1)
            {
                this.SelectedConfiguration = StochasticConfigurations[0];
                progress.Report($"Computing the only one stochastic simulation ({SelectedConfiguration.ConfigName})...");
                await SelectedConfiguration.StochasticAsync().ConfigureAwait(false);

                if (!this.StopSimulations)
                {
                    if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                    {
                        progress.Report($"The model has fatal errors and cannot continue.");
                    }
                    else
                    {
                        progress.Report($"Stochastic simulation completed ({SelectedConfiguration.ConfigName})");
                    }
                }
                else progress.Report($"Stochastic simulation canceled by the user ({SelectedConfiguration.ConfigName})");
            }
            else
            {
                // First pass: each configuration with a non-empty Order is selected and validated,
                // and cont counts them. The first failure aborts before any simulation runs. Order
                // is a string sorted by the default comparer, so "10" comes before "2".
                int cont = 0;

                progress.Report($"Validating stochastic simulations...");

                var sorted = from item in this.StochasticConfigurations orderby item.Order ascending select item;

                foreach (StochasticConfiguration config in sorted)
                {
                    if (!config.Order.Equals(string.Empty))
                    {
                        this.SelectedConfiguration = config;
                        if (!config.ValidateConfiguration())
                        {
                            // ValidationFailedEvent is raised only when the current thread is not
                            // a background thread.
                            if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground) ValidationFailedEvent(this, EventArgs.Empty);
                            return;
                        }

                        cont += 1;
                    }
                }

                // simStep numbers the runs from 1 to cont. IsComputing is cleared just before the
                // last ordered run: with cont = 3 it stays true for steps 1 and 2. With cont = 0
                // it is cleared only after the loop.
                int simStep = 1;
                this.IsComputing = true;

                var sorted2 = from _item in this.StochasticConfigurations orderby _item.Order ascending select _item;
                foreach (StochasticConfiguration config in sorted2)
                {
                    if (simStep == cont) this.IsComputing = false;

                    if (!config.Order.Equals(string.Empty))
                    {
                        this.SelectedConfiguration = config;

                        progress.Report($"Computing simulation: {config.ConfigName} ({simStep}/{cont})");
                        // ConfigureAwait(false) lets the rest of the method resume on a
                        // thread-pool thread. Such threads are background threads, so the
                        // ValidationFailedEvent checks below may then skip the event.
                        await config.StochasticAsync().ConfigureAwait(false);

                        // A fatal model state after any run stops the remaining configurations.
                        if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                        {
                            progress.Report($"The model has fatal errors and cannot continue.");
                            this.IsComputing = false;
                            if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground) ValidationFailedEvent(this, EventArgs.Empty);
                            return;
                        }

                        simStep += 1;
                    }

                    // Checked after every item, including those without Order. The flag is reset
                    // through the setter, and setting false does not call Stop again.
                    if (this.StopSimulations)
                    {
                        this.StopSimulations = false;
                        progress.Report($"Stochastic simulations canceled by the user");
                        return;
                    }
                }

                this.IsComputing = false;

                // When no configuration has an Order, the validation loop selected nothing, so the
                // configuration already selected is run on its own.
                if (cont == 0 && this.SelectedConfiguration != null)
                {
                    progress.Report($"Computing the selected stochastic simulation ({SelectedConfiguration.ConfigName})...");
                    await SelectedConfiguration.StochasticAsync().ConfigureAwait(false);

                    if (!this.StopSimulations)
                    {
                        if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                        {
                            progress.Report($"The model has fatal errors and cannot continue.");
                        }
                        else
                        {
                            progress.Report($"Stochastic simulation completed ({SelectedConfiguration.ConfigName})");
                        }
                    }
                    else progress.Report($"Stochastic simulation canceled by the user ({SelectedConfiguration.ConfigName})");
                }
                else
                {
                    progress.Report($"{cont} stochastic simulation/s completed");
                }
            }
        }

        /// <summary>
        /// Handler for RSModel.SavingModulesData, attached in ActiveProjectChanged, which writes
        /// every configuration into the project's module data.
        /// </summary>
        private void OnSavingModuleData(object sender, EventArgs e)
        {
            this.SaveAllStochastic();
        }
    }
}
