using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Settings.Models;
using RSMinerve.RS;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism;
using System.Windows.Data;

namespace RSMinerve.Modules.Settings.ViewModels
{
    /// <summary>
    /// Represents the view model for the preference dialog.
    /// </summary>
    [Export(typeof(SettingsViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SettingsViewModel : BindableBase
    {
        #region Fields
        private readonly IEventAggregator eventAggregator;

        private RS.Settings settings;

        /// <summary>
        /// This starts at 0, which is outside MonthList, until the combo box sets it. DaysOfMonth
        /// reads the static RS.Settings.MonthReset, not this field.
        /// </summary>
        private int monthReset;

        private readonly object preferenceUnitsLock = new object();
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets day List.
        /// </summary>
        public ObservableCollection<int> DayList { get; } = new ObservableCollection<int>(DaysOfMonth());
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsViewModel" /> class.
        /// </summary>
        [ImportingConstructor]
        public SettingsViewModel(RSModel rsmodel, IEventAggregator eventaggregator)
        {
            if (rsmodel == null) throw new ArgumentNullException("rsmodel");

            // Settings stays null without an active project. Unit rows still load from the static
            // RS.Settings.
            if (rsmodel.ActiveProject != null) this.settings = rsmodel.ActiveProject.Settings;

            this.PreferenceUnits = new ObservableCollection<PreferenceUnit>();
            // WPF takes preferenceUnitsLock when it reads the collection, so changes from other
            // threads belong under the same lock.
            BindingOperations.EnableCollectionSynchronization(this.PreferenceUnits, this.preferenceUnitsLock);
            // Must run after the collection is created and synchronized.
            LoadPreferenceUnits();

            UnitSystems = new UnitSystems();

            this.ApplyUnitSystemCommand = new DelegateCommand<object>(ApplyUnitSystem);
            this.SaveSettingsCommand = new DelegateCommand(SaveSettings, CanSaveSettings);
            this.SaveAsDefaultSettingsCommand = new DelegateCommand(SaveAsDefaultSettings, CanSaveAsDefaultSettings);
            this.RestoreDefaultSettingsCommand = new DelegateCommand(RestoreDefaultSettings, CanRestoreDefaultSettings);
            this.CloseSettingsCommand = new DelegateCommand(CloseSettings, CanCloseSettings);


            this.eventAggregator = eventaggregator ?? throw new ArgumentNullException("eventaggregator");
            this.eventAggregator.GetEvent<LockEvent>().Subscribe(OnLocked);

            // Reloads settings and rows when the project switches. A switch to no project leaves
            // the previous values shown.
            rsmodel.ActiveProjectChanged += OnActiveProjectChanged;
        }

        #endregion

        #region Public Input Properties
        /// <summary>
        /// Gets settings.
        /// </summary>
        public RS.Settings Settings
        {
            get => this.settings;
            private set => this.SetProperty(ref this.settings, value);
        }
        /// <summary>
        /// Gets a list of default unit systems.
        /// </summary>
        public UnitSystems UnitSystems { get; private set; }

        /// <summary>
        /// Gets a List of preference units.
        /// </summary>
        public ObservableCollection<PreferenceUnit> PreferenceUnits { get; }

        /// <summary>
        /// Gets the available ETPMethods.
        /// </summary>
        public IEnumerable<ETPMethod> ETPMethods => Enum.GetValues(typeof(ETPMethod)).Cast<ETPMethod>();

        /// <summary>
        /// Gets a List of SpatialInterpolationMethods.
        /// </summary>
        public IEnumerable<SpatialInterpolationMethod> SpatialInterpolationMethods => Enum.GetValues(typeof(SpatialInterpolationMethod)).Cast<SpatialInterpolationMethod>();

        #endregion

        #region Commands
        /// <summary>
        /// The command to apply a unit system.
        /// </summary>
        public DelegateCommand<object> ApplyUnitSystemCommand { get; private set; }

        /// <summary>
        /// The command to save the current settings.
        /// </summary>
        public DelegateCommand SaveSettingsCommand { get; private set; }

        /// <summary>
        /// The command to store current settings as defaults.
        /// </summary>
        public DelegateCommand SaveAsDefaultSettingsCommand { get; private set; }

        /// <summary>
        /// The command to restore the default settings.
        /// </summary>
        public DelegateCommand RestoreDefaultSettingsCommand { get; private set; }

        /// <summary>
        /// The command to close the settings dialog.
        /// </summary>
        public DelegateCommand CloseSettingsCommand { get; private set; }

        /// <summary>
        /// Raised by CloseSettingsCommand; the settings tab hides itself on it.
        /// </summary>
        public event EventHandler SettingsClosed;

        #endregion
        // Get choice of month
        public List<int> MonthList => new List<int>{1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12};

        // Get value of month
        public int MonthReset
        {
            // Update hs data reset month
            get => this.monthReset;
            set
            {
                this.SetProperty(ref this.monthReset, value);
                // Written before DayList is rebuilt, because DaysOfMonth reads this static value.
                RS.Settings.MonthReset = monthReset;

                DayList.Clear();
                // For example, choosing 2 gives days 1 to 28, and choosing 4 gives days 1 to 30.
                DayList.AddRange(DaysOfMonth());
            }
        }

        /// <summary>
        /// Apply a unit system to the current RS Model.
        /// </summary>
        private void ApplyUnitSystem(object obj)
        {
            // Expects a tuple from UnitSystems; any other parameter, including null, does nothing.
            if (!(obj is Tuple<string, List<PreferenceUnit>> unitSystem)) return;

            foreach (PreferenceUnit pu in unitSystem.Item2)
            {
                // Only the grid rows change here; RS.Settings.PreferenceUnits is written in
                // SaveSettings. Categories without a row are skipped.
                PreferenceUnit preferenceUnit = PreferenceUnits.FirstOrDefault(x => x.Category == pu.Category);

                if (preferenceUnit != null)
                {
                    preferenceUnit.Unit = pu.Unit;
                }
                else
                {
                    //ignore
                }
            }
            this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("RS Model updated with {0}", unitSystem.Item1), false, null));
        }

        /// <summary>
        /// Determine whether the CanSaveSettings command is enabled.
        /// </summary>
        private bool CanSaveSettings()
        {
            return true;
        }

        /// <summary>
        /// The command to save the current settings.
        /// </summary>
        private void SaveSettings()
        {
            List<string> failedSettings = new List<string>();
            foreach (PreferenceUnit pu in PreferenceUnits)
            {
                try
                {
                    // Each category is written separately so one failing assignment does not stop
                    // the rest. Failed category names go into the status message.
                    RS.Settings.PreferenceUnits[pu.Category] = pu.Unit;
                }
                catch (Exception)
                {
                    failedSettings.Add(pu.Category.ToString());
                }
            }

            this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(failedSettings.Any() ? new StatusNotification(string.Format("Settings saved except categories: {0}", string.Join(", ", failedSettings.ToArray())), false, null) : new StatusNotification("Settings saved", false, null));

            // Resyncs the rows with the stored map, so a failed row reverts to the stored unit
            // when its category exists there.
            RestorePreferenceUnits();
        }

        /// <summary>
        /// Determine whether the CanSaveAsDefaultSettings command is enabled.
        /// </summary>
        private bool CanSaveAsDefaultSettings()
        {
            return true;
        }

        /// <summary>
        /// The command to save the current settings as default settings.
        /// </summary>
        private void SaveAsDefaultSettings()
        {
            // Units are saved even without an active project; only the default-save step needs
            // Settings.
            SaveSettings();

            if (this.Settings == null) return;

            try
            {
                RS.Settings.SaveAsDefaultSettings();
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Current settings saved as default settings for new RS Models", false, null));
            }
            catch (Exception ex)
            {
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                // Rethrown after the status message, so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Determine whether the CanRestoreDefaultSettings command is enabled.
        /// </summary>
        private bool CanRestoreDefaultSettings()
        {
            return true;
        }

        /// <summary>
        /// The command to restore the default settings.
        /// </summary>
        private void RestoreDefaultSettings()
        {
            try
            {
                if (this.Settings != null)
                {
                    // Skipped without an active project; the status message below is published
                    // either way.
                    RS.Settings.ApplyDefaultSettings();
                }

                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("RS Model updated with the default settings ", false, null));
            }
            catch (Exception ex)
            {
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex)); throw;
            }

            // Reached only when restoring did not throw.
            RestorePreferenceUnits();

            // Raised by hand because the Settings reference is unchanged while its contents
            // changed, so SetProperty would not notify.
            OnPropertyChanged(nameof(Settings));
        }

        /// <summary>
        /// Determine whether the CanCloseSettings command is enabled.
        /// </summary>
        private bool CanCloseSettings()
        {
            return true;
        }

        /// <summary>
        /// Handles the close command.
        /// </summary>
        private void CloseSettings()
        {
            SettingsClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Load preference units.
        /// </summary>
        private void LoadPreferenceUnits()
        {
            this.PreferenceUnits.Clear();
            // Rows are rebuilt as new objects sorted by category name, so earlier row references
            // no longer belong to the grid.
            this.PreferenceUnits.AddRange(RS.Settings.PreferenceUnits
                .Select(pu => new PreferenceUnit(pu.Key, pu.Value))
                .OrderBy(x => x.Category.ToString()).ToList());
        }

        /// <summary>
        /// Restore preference units.
        /// </summary>
        private void RestorePreferenceUnits()
        {
            foreach (PreferenceUnit preferenceUnit in this.PreferenceUnits)
            {
                // A category missing from the stored map keeps its current row unit.
                if (RS.Settings.PreferenceUnits.Keys.Contains(preferenceUnit.Category))
                {
                    preferenceUnit.Unit = RS.Settings.PreferenceUnits[preferenceUnit.Category];
                }
                else
                {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Catch activeproject change events.
        /// </summary>
        private void OnActiveProjectChanged(object sender, ActiveProjectChangedEventArgs e)
        {
            // A sender that is not an RSModel, or a model with no active project, leaves the old
            // settings and rows in place.
            if (sender is RSModel rsmodel)
                if (rsmodel.ActiveProject != null)
                {
                    this.Settings = rsmodel.ActiveProject.Settings;
                    LoadPreferenceUnits();
                }
        }

        /// <summary>
        /// Catch locked state change events.
        /// </summary>
        private void OnLocked(bool obj)
        {
        }
        // Get start day based on reset month
        public static List<int> DaysOfMonth()
        {
            List<int> dayOfMonth = new List<int>();
            int monthDay;
            // Any value outside 1 to 12, including 0, gives 31 days.
            switch (RS.Settings.MonthReset)
            {
                case 1:
                case 3:
                case 5:
                case 7:
                case 8:
                case 10:
                case 12:
                    monthDay = 31;
                    break;
                case 2:
                    //Just choose 28 instead of considering leap year
                    monthDay = 28;
                    break;
                case 4:
                case 6:
                case 9:
                case 11:
                    monthDay = 30;
                    break;
                default:
                    monthDay = 31;
                    break;
            }

            // Builds 1 to monthDay inclusive, for example 30 entries for month 4.
            for (int m = 1; m < monthDay + 1; m++)
            {
                dayOfMonth.Add(m);
            }

            return dayOfMonth;
        }
    }
}
