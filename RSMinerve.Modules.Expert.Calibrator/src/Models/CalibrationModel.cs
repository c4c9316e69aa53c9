/*
 * Keeps the active project's calibration configurations and drives how they are loaded, saved,
 * imported, exported and run. When a new project becomes active, ActiveProjectChanged rebuilds the
 * collection from the project's "Calibrator" module data and makes sure it holds at least one
 * configuration. It then selects the first configuration and subscribes OnSavingModuleData, so
 * that saving the project writes every configuration back through SaveAllCalibration.
 * Configurations added to the collection pass through ConfigCalibrationChanged, which initializes
 * them against the model. CalibrateAsync runs either the only configuration or the ordered ones in
 * sequence, moving SelectedConfiguration to each one before it runs. Setting StopSimulations to
 * true cancels by stopping the selected configuration.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.Tools.Calibration;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    public class CalibrationModel : BindableBase
    {
        public CalibrationModel(RSModel rsmodel)
        {
            // Rejecting null here lets every later use of RSModel skip its own null check.
            RSModel = rsmodel ?? throw new ArgumentNullException(nameof(rsmodel));
            CalibrationConfigurations = new ObservableCollection<CalibrationConfiguration>();
            // Subscribing before anything is added means configurations added later go through
            // ConfigCalibrationChanged.
            CalibrationConfigurations.CollectionChanged += ConfigCalibrationChanged;
        }

        public RSModel RSModel { get; private set; }

        /// <summary>
        /// Set true for the multi-configuration loop and cleared just before its last run, on a
        /// fatal model error, or when the loop ends.
        /// </summary>
        public bool IsComputing { get; private set; }

        private bool stopSimulations;
        public bool StopSimulations
        {
            get => stopSimulations;
            set
            {
                // SetProperty only raises a change when the value differs, but the stop logic
                // below runs on every assignment of true.
                _ = SetProperty(ref stopSimulations, value);
                if (value)
                {
                    IsComputing = false;
                    // Requires a selected configuration; assigning true while nothing is selected
                    // fails here.
                    SelectedConfiguration.Stop();
                }
            }
        }

        public ObservableCollection<CalibrationConfiguration> CalibrationConfigurations { get; }

        private CalibrationConfiguration selectedConfiguration;
        public CalibrationConfiguration SelectedConfiguration
        {
            get => selectedConfiguration;
            set
            {
                // Only the configuration selected through this setter stays Activated; the
                // previous one is switched off first.
                if (selectedConfiguration != null)
                {
                    selectedConfiguration.Activated = false;
                }
                selectedConfiguration = value;
                if (selectedConfiguration != null)
                {
                    selectedConfiguration.Activated = true;
                    // Every new non-null selection refreshes the model's time steps from that
                    // configuration.
                    selectedConfiguration.UpdateRSModelDTs();
                }
                // Both notifications fire on every assignment, including null or the same value.
                SelectedConfigurationChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged("SelectedConfiguration");
            }
        }

        public void ActiveProjectChanged(ActiveProjectChangedEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            // The handler is removed from the same RSModel it is added to below, so switching
            // projects never registers it twice.
            if (e.OldProject != null)
            {
                //Unsubscribe from previous project
                RSModel.SavingModulesData -= OnSavingModuleData;
            }

            if (e.NewProject != null)
            {
                // Clear raises a Reset with no NewItems, so ConfigCalibrationChanged only
                // resynchronises its count; numberConfig is also reset explicitly.
                CalibrationConfigurations.Clear();
                // Deactivates the previous project's selection before the collection is refilled.
                SelectedConfiguration = null;
                numberConfig = 0;
                // The stored text is expected to have a Calibrations root with one
                // CONFIGURATIONCALIBRATION element per configuration, which is the form
                // SaveAllCalibration writes.
                if (RSModel.GetModuleData("Calibrator") != null)
                {
                    var xml = new XmlDocument();
                    xml.LoadXml(RSModel.GetModuleData("Calibrator"));
                    var config = xml.SelectNodes("/Calibrations/CONFIGURATIONCALIBRATION");
                    if (config != null && config.Count != 0)
                    {
                        for (int i = 0; i <= config.Count - 1; i++)
                        {
                            var item = config.Item(i);
                            if (item == null)
                            {
                                continue;
                            }

                            // Each element's inner XML becomes one configuration, and the
                            // CollectionChanged handler initializes it.
                            CalibrationConfigurations.Add(new CalibrationConfiguration(RSModel, item.InnerXml));
                        }
                    }
                }
                //Add an empty configuration if the project has not any
                if (CalibrationConfigurations.Count == 0)
                {
                    CalibrationConfigurations.Add(new CalibrationConfiguration(RSModel, ""));
                }
                OnPropertyChanged("CalibrationConfigurations");
                // Selects the first configuration, which activates it and updates the model's time
                // steps.
                SelectedConfiguration = CalibrationConfigurations.FirstOrDefault();
                //Subscribe to new project
                RSModel.SavingModulesData += OnSavingModuleData;
            }
        }

        /// <summary>
        /// Count of the collection after the last change, used to tell additions apart from
        /// removals and resets.
        /// </summary>
        private int numberConfig;
        private void ConfigCalibrationChanged(object obj, NotifyCollectionChangedEventArgs e)
        {
            // Example: a count going from 2 to 3 with one new item initializes that item unless it
            // is already Initialized; a Replace keeps the count unchanged, so its new item is not
            // initialized.
            if (CalibrationConfigurations.Count > numberConfig && e.NewItems != null)
            {
                foreach (CalibrationConfiguration config in e.NewItems)
                {
                    if (!config.Initialized)
                    {
                        config.InitializeConfiguration(RSModel);
                    }
                }
            }
            numberConfig = CalibrationConfigurations.Count;
        }

        public void ExportCalibration()
        {
            // An empty path means the dialog was cancelled, and nothing is written.
            string path = ExportDialog();
            if (!path.Equals(""))
            {
                var settings = new XmlWriterSettings { Indent = true };
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RSCalibrator");
                    // WriteRaw bypasses the writer's indentation, so the text is indented by hand:
                    // "<A>\n<B/>" becomes "\n\t<A>\n\t<B/>\n". A configuration must be selected.
                    writer.WriteRaw(("\n" + SelectedConfiguration.Save()).Replace("\n", "\n\t") + "\n");
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        public void ExportAllCalibration()
        {
            string path = ExportDialog();
            if (!path.Equals(""))
            {
                var settings = new XmlWriterSettings { Indent = true };
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RSCalibrator");
                    foreach (CalibrationConfiguration configCurve in CalibrationConfigurations)
                    {
                        // Unlike the single export, each configuration's text is framed by
                        // newlines but is not indented.
                        writer.WriteRaw("\n" + configCurve.Save() + "\n");
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        public void SaveAllCalibration()
        {
            // Uses the Calibrations root that ActiveProjectChanged reads back, whereas exported
            // files use an RSCalibrator root.
            var save = "<Calibrations>";
            foreach (CalibrationConfiguration configCurve in CalibrationConfigurations)
            {
                save += configCurve.Save();
            }
            save += "</Calibrations>";
            RSModel.SaveModuleData("Calibrator", save);
        }

        private string ExportDialog()
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".cbt",
                Filter = "RS Calibration File (*.cbt)|*.cbt|All Files (*.*)|*.*",
                FilterIndex = 0,
                InitialDirectory = System.IO.Path.GetDirectoryName(RSModel.ActiveProject.FileName),
                Title = "Export Calibration Configuration"
            };

            bool? res = saveFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, and anything other than true yields the empty
            // path.
            return res == true ? saveFileDialog.FileName : "";
        }

        public void ImportCalibration()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                CheckFileExists = true,
                DefaultExt = ".cbt",
                Filter = "RS Calibraton File (*.cbt)|*.cbt|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "Import Calibration Configuration"
            };
            bool? res = openFileDialog.ShowDialog();
            if (res == true)
            {
                string xmlstring = System.IO.File.ReadAllText(openFileDialog.FileName);
                var xml = new XmlDocument();
                try
                {
                    // XmlDocument.Load treats its string as a location; if that fails, the same
                    // text is parsed as XML content.
                    xml.Load(xmlstring);
                }
                catch
                {
                    try
                    {
                        xml.LoadXml(xmlstring);
                    }
                    catch
                    {
                        // A file that parses neither way is ignored silently and leaves the
                        // collection unchanged.
                        return;
                    }
                }

                // Expects the RSCalibrator root written by the export methods.
                var config = xml.SelectNodes("/RSCalibrator/CONFIGURATIONCALIBRATION");
                if (config != null && config.Count != 0)
                {
                    for (int i = 0; i <= config.Count - 1; i++)
                    {
                        var item = config.Item(i);
                        if (item == null)
                        {
                            continue;
                        }

                        // Imported configurations are appended to the existing ones, not
                        // substituted for them.
                        CalibrationConfigurations.Add(new CalibrationConfiguration(RSModel, item.InnerXml));
                    }
                    // Selects the last configuration in the collection, which is the last one
                    // imported.
                    SelectedConfiguration = CalibrationConfigurations.Last();
                }
            }
        }

        public async Task CalibrateAsync(IProgress<string> progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }

            //Just one calibration
            if (CalibrationConfigurations.Count == 1)
            {
                // Selecting the configuration activates it before it runs.
                SelectedConfiguration = CalibrationConfigurations[0];
                progress.Report($"Computing the only one calibration ({SelectedConfiguration.ConfigName})...");
                await SelectedConfiguration.CalibrateAsync().ConfigureAwait(false);
                // StopSimulations is read after the run finishes to tell a cancellation apart from
                // a completion.
                if (!StopSimulations)
                {
                    if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                    {
                        progress.Report($"The model has fatal errors and cannot continue.");
                    }
                    else
                    {
                        progress.Report($"Calibration completed ({SelectedConfiguration.ConfigName})");
                    }
                }
                else
                    progress.Report($"Calibration canceled by the user ({SelectedConfiguration.ConfigName})");

            }
            else
            {
                int cont = 0;
                progress.Report($"Validating calibrations...");
                // Validation pass over the configurations with a non-empty Order. Order is sorted
                // as text, so "10" comes before "2". The first invalid configuration stops
                // everything before any run.
                foreach (var config in CalibrationConfigurations.Where(c => !c.Order.Equals(string.Empty)).OrderBy(c => c.Order))
                {
                    SelectedConfiguration = config;
                    if (!config.ValidateConfiguration())
                    {
                        progress.Report($"Some errors in the validation. Please check the message above the 'Start' button.");
                        // The event is raised only when the current thread is not a background
                        // thread.
                        if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground)
                        {
                            ValidationFailedEvent.Invoke(this, EventArgs.Empty);
                        }

                        return;
                    }
                    else
                    {
                        // cont ends up as the number of configurations that will run.
                        cont += 1;
                    }
                }

                int simStep = 1;
                IsComputing = true;
                // Uses the same sort as validation, so the runs follow the validated order;
                // entries with an empty Order are passed over.
                foreach (var config in CalibrationConfigurations.OrderBy(item => item.Order))
                {
                    // Example: with cont = 3, IsComputing becomes false as the third run starts.
                    // With cont = 0, it stays true until the loop ends.
                    if (simStep == cont) IsComputing = false;
                    if (!config.Order.Equals(string.Empty))
                    {
                        SelectedConfiguration = config;
                        progress.Report($"Computing calibration: {config.ConfigName} ({simStep}/{cont})");
                        await config.CalibrateAsync().ConfigureAwait(false);

                        // A fatal model error after any run stops the remaining configurations.
                        if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                        {
                            progress.Report($"The model has fatal errors and cannot continue.");
                            IsComputing = false;
                            if (ValidationFailedEvent != null && !Thread.CurrentThread.IsBackground) ValidationFailedEvent.Invoke(this, EventArgs.Empty);
                            return;
                        }

                        simStep++;
                    }

                    // Checked after every entry. Resetting the flag lets the next call start
                    // clean, and assigning false does not call Stop.
                    if (StopSimulations)
                    {
                        StopSimulations = false;
                        progress.Report($"Calibrations canceled by the user");
                        return;
                    }
                }

                IsComputing = false;
                // When no configuration has an Order, the loop runs nothing and the current
                // selection is calibrated alone.
                if (cont == 0 && SelectedConfiguration != null)
                {
                    progress.Report("Computing the selected calibration (" + SelectedConfiguration.ConfigName + ")...");
                    await SelectedConfiguration.CalibrateAsync().ConfigureAwait(false);

                    if (!StopSimulations)
                    {
                        if (RSModel.ActiveProject.Model.ModelValidity.IsFatal)
                        {
                            progress.Report($"The model has fatal errors and cannot continue.");
                        }
                        else
                        {
                            progress.Report($"Calibration completed (" + SelectedConfiguration.ConfigName + ")");
                        }
                    }
                    else
                        progress.Report($"Calibration canceled by the user (" + SelectedConfiguration.ConfigName + ")");
                }
                else
                {
                    // Reached when at least one ordered configuration ran; cont gives how many.
                    progress.Report($"{cont} calibration/s completed");
                }
            }
        }

        public event EventHandler SelectedConfigurationChanged;

        public event EventHandler ValidationFailedEvent;

        /// <summary>
        /// Hooked to RSModel.SavingModulesData by ActiveProjectChanged, so the module data is
        /// refreshed whenever the project saves.
        /// </summary>
        private void OnSavingModuleData(object sender, EventArgs e)
        {
            SaveAllCalibration();
        }

        /// <summary>
        /// Declared inside the class, this delegate type is the one the two events above use, in
        /// place of System.EventHandler.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);
    }
}
