/*
 * Backs the database tree view and its commands in the WPF shell. It holds one root DBViewModel
 * for the database that IDatabaseService currently exposes, and LoadContent rebuilds it at
 * construction and on every DatabaseChanged event. Selection arrives through
 * SetSelectedItemCommand, which stores the item and refreshes command states; most commands then
 * act on that selected item or pass files chosen in dialogs to the service. Opening a database,
 * deleting the root and shutting down all go through SaveBeforeCloseRequest first, so dirty
 * changes can be saved or the action called off. A station-name search builds ExtendedStation
 * results and can expand the tree down to a chosen one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Win32;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;

namespace RSMinerve.Modules.Database.ViewModels
{
    /// <summary>
    /// With a shared creation policy the composition container hands out a single instance, so the
    /// tree, the selection and the query state are common to every importer.
    /// </summary>
    [Export(typeof(DatabaseViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DatabaseViewModel : BindableBase
    {

        /// <summary>
        /// Source of the current database; its DatabaseChanged event drives LoadContent, and the
        /// file commands delegate their work to it.
        /// </summary>
        private readonly IDatabaseService databaseService;
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Root tree item for the open database, or null when there is none; the selection and save
        /// commands are enabled only while it is set.
        /// </summary>
        private DBViewModel currentDatabaseViewModel;
        /// <summary>
        /// Item that Insert, Delete, Cut, Copy, Paste and the dataset commands act on, and the
        /// value their can-execute checks inspect.
        /// </summary>
        private TreeViewItemViewModel selectedItemViewModel;

        private ExtendedStation searchedStation;
        /// <summary>
        /// Results of the last station search; the QueryText setter resets it to null, and every
        /// read of QueryCollection rebuilds it.
        /// </summary>
        private List<ExtendedStation> queryCollection;
        /// <summary>
        /// One-element list, filled in the constructor, exposed through WaitMessage;
        /// SearchedStationTemplateSelector gives string items the wait template.
        /// </summary>
        private readonly List<string> waitMessage = new List<string>();

        private string queryText = string.Empty;

        /// <summary>
        /// Lock registered with EnableCollectionSynchronization so that WPF takes it whenever a
        /// binding reads DBViewModels.
        /// </summary>
        private readonly object dbViewModelsLock = new object();

        [ImportingConstructor]
        public DatabaseViewModel(IDatabaseService databaseService, IEventAggregator eventAggregator)
        {

            // The collection must exist and be registered for synchronization before LoadContent
            // clears and fills it at the end of the constructor.
            this.DBViewModels = new ObservableCollection<DBViewModel>();
            BindingOperations.EnableCollectionSynchronization(this.DBViewModels, dbViewModelsLock);

            // Computed once; the list does not follow later changes to the system time zones.
            TimeOffsets = this.GetTimeZones();

            // This check runs after DBViewModels and TimeOffsets are set but before the service is
            // stored or subscribed to, so a null service fails before any event wiring happens.
            if(databaseService == null)
            {
                throw new ArgumentNullException("databaseService");
            }
            this.databaseService = databaseService;
            // From here on, every DatabaseChanged notification discards the tree and rebuilds it
            // through LoadContent.
            this.databaseService.DatabaseChanged += OnDatabaseChanged;

            this.eventAggregator = eventAggregator;

            waitMessage.Add("Please wait...");

            // The can-execute delegates read selectedItemViewModel, currentDatabaseViewModel or
            // the service's database, so UpdateCommandsCanExecute must be called whenever those
            // change.
            this.SetSelectedItemCommand = new DelegateCommand<object>(this.SetSelectedItemExecute, this.CanSetSelectedItemExecute);
            this.OpenDatabaseCommand = new DelegateCommand(this.OpenDatabaseExecute, this.CanOpenDatabaseExecute);
            this.SaveDatabaseCommand = new DelegateCommand(this.SaveDatabaseExecute, this.CanSaveDatabaseExecute);
            this.SaveAsDatabaseCommand = new DelegateCommand(this.SaveAsDatabaseExecute, this.CanSaveAsDatabaseExecute);
            this.OpenDatasetCommand = new DelegateCommand(this.OpenDatasetExecute, this.CanOpenDatasetExecute);
            this.SaveAsDatasetCommand = new DelegateCommand(this.SaveAsDatasetExecute, this.CanSaveAsDatasetExecute);
            this.InsertCommand = new DelegateCommand(this.InsertExecute, this.CanInsertExecute);
            this.DeleteCommand = new DelegateCommand(this.DeleteExecute, this.CanDeleteExecute);
            // The CancelEventArgs parameter lets OnShutdown veto the window closing.
            this.ShutdownCommand = new DelegateCommand<CancelEventArgs>(this.OnShutdown, this.OnCanShutDown);

            this.CutCommand = new DelegateCommand(this.CutExecute, this.CanCutExecute);
            this.CopyCommand = new DelegateCommand(this.CopyExecute, this.CanCopyExecute);
            this.PasteCommand = new DelegateCommand(this.PasteExecute, this.CanPasteExecute);

            // Registering with the host's composite shutdown command makes the application close
            // go through OnShutdown and its save prompt.
            HostCommands.ShutdownCommand.RegisterCommand(ShutdownCommand);

            // LoadContent runs last because it ends with UpdateCommandsCanExecute, which would
            // throw a NullReferenceException if the command properties were still null.
            LoadContent();

        }

        /// <summary>
        /// Get the database name
        /// </summary>
        public string DatabaseName
        {
            get
            {
                // Gives an empty string rather than null when no database is open.
                return this.databaseService.Database != null ? this.databaseService.Database.Name : string.Empty;
            }
        }

        /// <summary>
        /// Get or set the current database viewmodel
        /// </summary>
        public DBViewModel CurrentDatabaseViewModel
        {
            get
            {
                return this.currentDatabaseViewModel;
            }
            set
            {
                // SetProperty raises PropertyChanged only when the new value differs from the
                // stored one.
                this.SetProperty(ref this.currentDatabaseViewModel, value);
            }
        }

        /// <summary>
        /// Get the collection of all DBViewModels
        /// </summary>
        public ObservableCollection<DBViewModel> DBViewModels { get; private set; }

        /// <summary>
        /// Get the collection of time zones
        /// </summary>
        public List<TimeSpan> TimeOffsets { get; private set; }

        /// <summary>
        /// Get the selected item in the database tree view
        /// </summary>
        public TreeViewItemViewModel SelectedItemViewModel
        {
            get
            {
                return this.selectedItemViewModel;
            }
        }

        /// <summary>
        /// Get or set a common object for copy/paste operations
        /// </summary>
        public static object ClipBoard { get; set; }

        /// <summary>
        /// Get the shutdown closing window command
        /// </summary>
        public DelegateCommand<CancelEventArgs> ShutdownCommand { get; private set; }

        /// <summary>
        /// Get the set selected item command
        /// </summary>
        public DelegateCommand<object> SetSelectedItemCommand { get; private set; }

        /// <summary>
        /// Get the open database command
        /// </summary>
        public DelegateCommand OpenDatabaseCommand { get; private set; }

        /// <summary>
        /// Get the save database command
        /// </summary>
        public DelegateCommand SaveDatabaseCommand { get; private set; }

        /// <summary>
        /// Get the save database as command
        /// </summary>
        public DelegateCommand SaveAsDatabaseCommand { get; private set; }

        /// <summary>
        /// Get the open dataset (points) command
        /// </summary>
        public DelegateCommand OpenDatasetCommand { get; private set; }

        /// <summary>
        /// Get the save dataset as command
        /// </summary>
        public DelegateCommand SaveAsDatasetCommand { get; private set; }

        /// <summary>
        /// Get the insert command
        /// </summary>
        public DelegateCommand InsertCommand { get; private set; }

        /// <summary>
        /// Get the delete command
        /// </summary>
        public DelegateCommand DeleteCommand { get; private set; }

        /// <summary>
        /// Get the cut command
        /// </summary>
        public DelegateCommand CutCommand { get; private set; }

        /// <summary>
        /// Get the copy command
        /// </summary>
        public DelegateCommand CopyCommand { get; private set; }

        /// <summary>
        /// Get the paste command
        /// </summary>
        public DelegateCommand PasteCommand { get; private set; }

        /// <summary>
        /// Update the "can execute" state of all commands
        /// </summary>
        private void UpdateCommandsCanExecute()
        {
            // Only these seven commands are refreshed; the cut, copy, paste and shutdown
            // can-execute checks always return true.
            this.OpenDatabaseCommand.RaiseCanExecuteChanged();
            this.SaveDatabaseCommand.RaiseCanExecuteChanged();
            this.SaveAsDatabaseCommand.RaiseCanExecuteChanged();
            this.OpenDatasetCommand.RaiseCanExecuteChanged();
            this.SaveAsDatasetCommand.RaiseCanExecuteChanged();
            this.InsertCommand.RaiseCanExecuteChanged();
            this.DeleteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Callback raised when window exits
        /// </summary>
        /// <param name="args">Closing args</param>
        private void OnShutdown(CancelEventArgs args)
        {
            // Setting Cancel stops the close when the user picks Cancel at the save prompt, or
            // when a chosen save leaves the database still dirty.
            if (!this.SaveBeforeCloseRequest()) args.Cancel = true;
        }

        /// <summary>
        /// Identifies if application can exit
        /// </summary>
        /// <param name="args">Closing args</param>
        /// <returns>True if application can be shut down</returns>
        private bool OnCanShutDown(CancelEventArgs args)
        {
            return true;
        }

        /// <summary>
        /// Identifies if an item can be selected
        /// </summary>
        /// <param name="param">Item to select</param>
        /// <returns>True if an item can be selected</returns>
        private bool CanSetSelectedItemExecute(object param)
        {
            // Selection is accepted only while a root database view model exists.
            return this.currentDatabaseViewModel != null;
        }

        /// <summary>
        /// Select an item in the tree view
        /// </summary>
        /// <param name="param">Item to select</param>
        private void SetSelectedItemExecute(object param)
        {
            // The property has no setter, so SetProperty is given the name explicitly to raise the
            // notification. The cast throws InvalidCastException for a non-null parameter that is
            // not a TreeViewItemViewModel, while null passes through and clears the selection.
            // Command states are refreshed afterwards because most of the can-execute checks
            // depend on the selection.
            this.SetProperty(ref this.selectedItemViewModel, (TreeViewItemViewModel)param, "SelectedItemViewModel");
            this.UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Identifies if database command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanOpenDatabaseExecute()
        {
            return true;
        }

        /// <summary>
        /// Execute the command to open database
        /// </summary>
        private void OpenDatabaseExecute()
        {
            // The dirty-save prompt comes before the dialog; choosing Cancel there leaves the
            // current database untouched.
            if (!this.SaveBeforeCloseRequest())
            {
                return;
            }

            // Multiselect lets the user pick a database file together with dataset files in a
            // single dialog.
            OpenFileDialog dlg = new OpenFileDialog()
            {
                AddExtension = true,
                DefaultExt = "dbx",
                Filter = "RS Database (*.dbx)|*.dbx|RS Dataset (*.dsx)|*.dsx|CSV file (*.csv)|*.csv|JSON file (*.json)|*.json|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "RS - Open Database",
                Multiselect = true
            };

            bool? dlgRes = dlg.ShowDialog();
            // Never changed in this method, so OpenDatasets always receives false from here.
            bool datasetBindinPerfomed = false;

            if (dlgRes == true)
            {
                try
                {
                    // Files are split by an exact, case-sensitive extension test: picking a.dbx,
                    // b.csv and c.DBX gives arrDbx = [a.dbx] and arrDs = [b.csv, c.DBX].
                    string[] arrDbx = dlg.FileNames.Where(s => Path.GetExtension(s) == ".dbx").ToArray();
                    string[] arrDs = dlg.FileNames.Where(s => Path.GetExtension(s) != ".dbx").ToArray();

                    if (arrDbx.Any())
                    {
                        // Only the first .dbx file is opened; with a.dbx and b.dbx both selected,
                        // b.dbx is ignored.
                        this.databaseService.OpenDatabase(arrDbx.First());
                    }

                    // The datasets open after the database, and an exception from OpenDatabase
                    // leaves the try block, so no datasets are opened in that case.
                    if (arrDs.Any())
                    {
                        this.databaseService.OpenDatasets(arrDs, datasetBindinPerfomed);
                    }
                }
                catch (Exception ex)
                {
                    // The error is shown, published as a status notification, and then rethrown,
                    // so it still propagates to whatever invoked the command.
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Identifies if save database command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanSaveDatabaseExecute()
        {
            // Save requires a root view model, whereas Save As checks only that the service holds
            // a database.
            return this.currentDatabaseViewModel != null;
        }

        /// <summary>
        /// Execute the command to save database
        /// </summary>
        private void SaveDatabaseExecute()
        {
            this.SaveDatabase();
        }

        /// <summary>
        /// Identifies if save database as command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanSaveAsDatabaseExecute()
        {
            return this.databaseService.Database != null;
        }

        /// <summary>
        /// Execute the command to save database as
        /// </summary>
        private void SaveAsDatabaseExecute()
        {
            this.SaveAsDatabase();
        }

        /// <summary>
        /// Identifies if open dataset command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanOpenDatasetExecute()
        {
            // Importing values is possible only into a selected group or dataset.
            return this.selectedItemViewModel is GroupViewModel || this.selectedItemViewModel is DatasetViewModel;
        }

        /// <summary>
        /// Execute the command to open dataset and map to a station
        /// </summary>
        private void OpenDatasetExecute()
        {
            // At most one of these two casts succeeds; CanOpenDatasetExecute ensures that one of
            // them normally does.
            GroupViewModel gvm = this.selectedItemViewModel as GroupViewModel;
            DatasetViewModel dsvm = this.selectedItemViewModel as DatasetViewModel;

            string titleExecution = string.Empty;
            // For a group import this stays false; for a dataset import the user sets it, and only
            // when duplicates are found.
            bool bTryMerge = false;

            if (gvm != null)
            {
                titleExecution = "group " + gvm.Group.Name;
            }
            else if (dsvm != null)
            {
                titleExecution = "dataset " + dsvm.Dataset.Name;
            }

            OpenFileDialog dlg = new OpenFileDialog()
            {
                AddExtension = true,
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx)|*.dsx|CSV file (*.csv)|*.csv|JSON file (*.json)|*.json|All Files (*.*)|*.*",
                FilterIndex = 0,
                Title = "RS - Import values into " + titleExecution,
                Multiselect = true
            };

            bool? dlgRes = dlg.ShowDialog();

            if (dlgRes == true)
            {
                try
                {
                    if (gvm != null)
                    {
                        Group group = gvm.Group;
                        if (dlg.FileNames.Any())
                        {
                            // The group goes to the service by reference together with every
                            // chosen file.
                            this.databaseService.OpenDatasetsIntoGroup(ref group, dlg.FileNames, bTryMerge);
                        }

                        // Afterwards the tree expands the group and selects its last dataset.
                        this.SelectDatasetViewModel(gvm);
                    }
                    else if (dsvm != null)
                    {
                        Dataset db = dsvm.Dataset;
                        if (dlg.FileNames.Any())
                        {
                            // The merge question is asked only when the chosen files duplicate
                            // station-sensors already in the dataset; without duplicates
                            // MergeDatasets still runs, with bTryMerge false.
                            if (this.databaseService.HasDuplicatesInDataset(dlg.FileNames, dsvm.Dataset))
                            {
                                bTryMerge = MessageBox.Show("Would you like to merge time series of all the duplicated station-sensors?", "Merge time series", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                            }
                            this.databaseService.MergeDatasets(ref db, dlg.FileNames, bTryMerge);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Identifies if save dataset as command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanSaveAsDatasetExecute()
        {
            return this.selectedItemViewModel is DatasetViewModel;
        }

        /// <summary>
        /// Execute the command to export dataset as
        /// </summary>
        private void SaveAsDatasetExecute()
        {
            // The cast relies on CanSaveAsDatasetExecute having confirmed that the selection is a
            // DatasetViewModel; any other selection would throw InvalidCastException here.
            Dataset ds = ((DatasetViewModel)this.selectedItemViewModel).Dataset;
            if (ds == null)
            {
                return;
            }

            // Preselects the dialog filter that matches the dataset's current format: DSB maps to
            // 1, DST to 2, CSV to 3 and JSON to 4, following the order of the filter string below.
            // Any other format leaves 0.
            int filterIdx = 0;

            switch (ds.DataFormat)
            {
                case FileFormatEnum.DSB:
                    filterIdx = 1;
                    break;
                case FileFormatEnum.DST:
                    filterIdx = 2;
                    break;
                case FileFormatEnum.CSV:
                    filterIdx = 3;
                    break;
                case FileFormatEnum.JSON:
                    filterIdx = 4;
                    break;
            }

            SaveFileDialog dlg = new SaveFileDialog()
            {
                AddExtension = true,
                DefaultExt = "dsx",
                Filter = "RS Dataset (*.dsx) + binary file (*.dsb)|*.dsx|RS Dataset (*.dsx) + text file (*.dst)|*.dsx|CSV file (*.csv)|*.csv|JSON file (*.json)|*.json",
                FilterIndex = filterIdx,
                Title = "RS - Export Dataset"
            };

            bool? dlgRes = dlg.ShowDialog();
            if (dlgRes != true)
            {
                return;
            }

            try
            {
                // The filter the user finally chose decides the export. Filters 1 and 2 both write
                // a .dsx file: per the filter labels, 1 (binary companion) passes false and 2
                // (text companion) passes true. Any other index exports nothing.
                switch (dlg.FilterIndex)
                {
                    case 1:
                        this.databaseService.ExportDatasetAs(ds, dlg.FileName, false);
                        break;
                    case 2:
                        this.databaseService.ExportDatasetAs(ds, dlg.FileName, true);
                        break;
                    case 3:
                        this.databaseService.ExportCsvAs(ds, dlg.FileName);
                        break;
                    case 4:
                        this.databaseService.ExportJsonAs(ds, dlg.FileName);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                throw;
            }
        }

        /// <summary>
        /// Identifies if insert command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanInsertExecute()
        {
            // Every selection except a sensor allows Insert, including no selection at all, which
            // lets InsertExecute create a new database.
            if (this.selectedItemViewModel is SensorViewModel)
            {
                // Sensor cannot receive sub items
                return false;
            }

            return true;
        }

        /// <summary>
        /// Execute the command to insert an item in database, group, dataset, station or sensor
        /// </summary>
        private void InsertExecute()
        {
            // A new database is created only when there is neither a selection nor a root. With a
            // root but no selection, every cast below fails and nothing is inserted.
            if (this.selectedItemViewModel == null && this.currentDatabaseViewModel == null)
            {
                // No existing database
                this.databaseService.NewDatabase();
            }
            else
            {
                // The types are tried in order, and the first that matches the selection and whose
                // own CanInsertExecute holds performs the insert; a sensor selection matches none
                // of them.
                DBViewModel dbvm = this.selectedItemViewModel as DBViewModel;
                if (dbvm != null && dbvm.CanInsertExecute())
                {
                    dbvm.InsertExecute();
                    return;
                }

                GroupViewModel gvm = this.selectedItemViewModel as GroupViewModel;
                if (gvm != null && gvm.CanInsertExecute())
                {
                    gvm.InsertExecute();
                    return;
                }

                DatasetViewModel dsvm = this.selectedItemViewModel as DatasetViewModel;
                if (dsvm != null && dsvm.CanInsertExecute())
                {
                    dsvm.InsertExecute();
                    return;
                }

                StationViewModel svm = this.selectedItemViewModel as StationViewModel;
                if (svm != null && svm.CanInsertExecute())
                {
                    svm.InsertExecute();
                }
            }
        }

        /// <summary>
        /// Identifies if delete command can be executed
        /// </summary>
        /// <returns>True if the command can be executed, else false</returns>
        private bool CanDeleteExecute()
        {
            return this.selectedItemViewModel != null;
        }

        /// <summary>
        /// Execute the command to delete a database, group, dataset, station or sensor
        /// </summary>
        private void DeleteExecute()
        {
            // Items that do not implement IDatabaseTreeViewItem cannot be deleted, cut, copied or
            // pasted from here.
            IDatabaseTreeViewItem dvm = this.selectedItemViewModel as IDatabaseTreeViewItem;
            if (dvm == null)
            {
                return;
            }

            // Database
            DBViewModel dbViewModel = this.selectedItemViewModel as DBViewModel;
            // Deleting the root closes the whole database. The only prompt is the save request,
            // and cancelling it keeps everything.
            if (dbViewModel != null)
            {
                if (!this.SaveBeforeCloseRequest())
                {
                    return;
                }

                // The service closes the database first, then the view-model tree is emptied and
                // the local root reference and collection are cleared.
                this.databaseService.CloseDatabase();
                dbViewModel.DeleteAll();
                this.currentDatabaseViewModel = null;
                this.DBViewModels.Clear();
                return;
            }

            // Other items
            if (!dvm.CanDeleteExecute())
            {
                return;
            }

            MessageBoxResult result = MessageBox.Show(string.Format("Do you want to delete '{0}' and its content?", dvm.Name), "RS MINERVE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (result != MessageBoxResult.Yes)
            {
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(string.Format("Suppression of '{0}' canceled", dvm.Name), false, null));
                return;
            }

            dvm.DeleteExecute();
        }

        private bool CanCutExecute()
        {
            return true;
        }

        private void CutExecute()
        {
            // Cut, copy and paste are always enabled; without a suitable selection they do
            // nothing, and otherwise the selected item decides through its own CanCut, CanCopy or
            // CanPaste check.
            IDatabaseTreeViewItem dvm = this.selectedItemViewModel as IDatabaseTreeViewItem;
            if (dvm == null)
            {
                return;
            }

            if (dvm.CanCut())
            {
                dvm.Cut();
            }
        }

        private bool CanCopyExecute()
        {
            return true;
        }

        private void CopyExecute()
        {
            IDatabaseTreeViewItem dvm = this.selectedItemViewModel as IDatabaseTreeViewItem;
            if (dvm == null)
            {
                return;
            }

            if (dvm.CanCopy())
            {
                dvm.Copy();
            }
        }

        private bool CanPasteExecute()
        {
            return true;
        }

        private void PasteExecute()
        {
            IDatabaseTreeViewItem dvm = this.selectedItemViewModel as IDatabaseTreeViewItem;
            if (dvm == null)
            {
                return;
            }

            if (dvm.CanPaste())
            {
                dvm.Paste();
            }
        }

        /// <summary>
        /// Ask database save before a database close
        /// </summary>
        /// <returns>True if database must be closed (ok, save or no), else false (cancel)</returns>
        private bool SaveBeforeCloseRequest()
        {
            // The prompt appears only for an open, dirty database; otherwise the close goes ahead
            // at once.
            if (this.databaseService.Database != null && this.databaseService.Database.IsDirty)
            {
                // Cancel is the default result, so dismissing the box keeps the database open.
                MessageBoxResult result = MessageBox.Show("Save changes before closing current database?", "RS MINERVE", MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.Cancel);
                if (result == MessageBoxResult.Cancel)
                {
                    return false;
                }

                // No skips this block and reaches the final return true, so the close proceeds and
                // the changes are not saved.
                if (result == MessageBoxResult.Yes)
                {
                    // If SaveDatabase falls back to Save As and the user cancels it, the changes
                    // stay unsaved and the close is called off.
                    this.SaveDatabase();
                    // Success is judged by the database state after the save rather than by any
                    // return value; an exception rethrown from SaveAsDatabase propagates out of
                    // this method.
                    return this.databaseService.Database == null || !this.databaseService.Database.IsDirty;
                }
            }

            return true;
        }

        /// <summary>
        /// Save current database
        /// </summary>
        private void SaveDatabase()
        {
            if (this.databaseService.Database == null)
            {
                return;
            }

            // A database without a file name has never been saved, so the user is sent to Save As
            // to pick one.
            if (string.IsNullOrEmpty(this.databaseService.Database.FileName))
            {
                this.SaveAsDatabase();
                return;
            }

            // If writing to the existing file fails, the error is published as a status
            // notification and the user is offered Save As instead; no message box is shown at
            // this step.
            try
            {
                this.databaseService.SaveDatabase(); 
            }
            catch(Exception ex)
            {
                this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                this.SaveAsDatabase();
            }
        }

        /// <summary>
        /// Save as current database
        /// </summary>
        private void SaveAsDatabase()
        {
            if (this.databaseService.Database == null)
            {
                return;
            }

            // The suggested file name is the database name passed through
            // RSApplication.CleanUpPath.
            SaveFileDialog dlg = new SaveFileDialog()
            {
                FileName = RSApplication.CleanUpPath(this.databaseService.Database.Name),
                AddExtension = true,
                DefaultExt = "dbx",
                Filter = "RS Database (*.dbx) + binary file (*.dbb)|*.dbx|RS Database (*.dbx) + text file (*.dbt)|*.dbx",
                FilterIndex = 0,
                Title = "RS - Save Database as"
            };

            bool? dlgRes = dlg.ShowDialog();

            if (dlgRes == true)
            {
                try
                {
                    // Per the filter labels, index 1 (binary companion) passes false and index 2
                    // (text companion) passes true; any other index saves nothing.
                    if (dlg.FilterIndex == 1)
                    {
                        this.databaseService.SaveAsDatabase(dlg.FileName, false);
                    }
                    else if (dlg.FilterIndex == 2)
                    {
                        this.databaseService.SaveAsDatabase(dlg.FileName, true);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    this.eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification(ex.Message, false, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Load database at initialization
        /// </summary>
        private void LoadContent()
        {
            // The fields are assigned directly rather than through setters; the notifications for
            // SelectedItemViewModel and DBViewModels are raised together at the end.
            currentDatabaseViewModel = null;
            selectedItemViewModel = null;

            this.DBViewModels.Clear();

            if (databaseService?.Database != null)
            {
                this.DBViewModels.Clear();
                // The root starts collapsed and selected and becomes both the current and the
                // selected item, so DBViewModels holds at most one entry after this method.
                DBViewModel dbvm = new DBViewModel(databaseService.Database, eventAggregator)
                {
                    IsExpanded = false,
                    IsSelected = true,
                };
                currentDatabaseViewModel = dbvm;
                this.DBViewModels.Add(currentDatabaseViewModel);
                selectedItemViewModel = currentDatabaseViewModel;
            }

            this.OnPropertyChanged("SelectedItemViewModel");
            this.OnPropertyChanged("DBViewModels");
            // Command states follow the rebuilt tree; with no database open, the commands that
            // need a root or a selection are disabled.
            UpdateCommandsCanExecute();
        }

        /// <summary>
        /// Expands the group, moves the selection flag from the group to its last child, and leaves
        /// that dataset collapsed. The cast assumes every child of a group is a DatasetViewModel.
        /// </summary>
        private void SelectDatasetViewModel(GroupViewModel gvm)
        {
            if (gvm.Group != null)
            {
                gvm.IsExpanded = true;
                gvm.IsSelected = false;
                if (gvm.Children.Any())
                {
                    DatasetViewModel dsvm = (DatasetViewModel)gvm.Children.Last();
                    dsvm.IsExpanded = false;
                    dsvm.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Callback raised when database changes
        /// </summary>
        /// <param name="sender">The sender of the database changed event</param>
        /// <param name="e">Event args</param>
        private void OnDatabaseChanged(object sender, EventArgs e)
        {
            this.LoadContent();
        }

        #region Queries

        public IEnumerable WaitMessage
        {
            get
            {
                // A single string item, so a list bound to it gets the wait template from
                // SearchedStationTemplateSelector.
                return this.waitMessage;
            }
        }

        public string QueryText
        {
            get
            {
                return this.queryText;
            }
            set
            {
                // Only a real change clears the results and raises QueryCollection, which makes
                // bindings read the property again and so run a new search.
                if (this.queryText != value)
                {
                    this.queryText = value;
                    this.OnPropertyChanged("QueryText");
                    this.queryCollection = null;
                    this.OnPropertyChanged("QueryCollection");
                }
            }
        }

        public List<ExtendedStation> QueryCollection
        {
            get
            {
                // Every read runs the search again from scratch, so the stored list is only the
                // result of the latest read.
                this.QueryModel(this.QueryText);

                return this.queryCollection;
            }
        }

        private void QueryModel(string searchTerm)
        {
            this.queryCollection = new List<ExtendedStation>();
            // Upper-casing both the term and the station names makes the match case-insensitive
            // under the current culture.
            string term = searchTerm.ToUpper();

            // Terms shorter than two characters give an empty list. For example, "A" matches
            // nothing, while "ab" becomes "AB" and matches the stations "LAB1" and "ab2" but not
            // "X".
            if (searchTerm.Length > 1 && this.currentDatabaseViewModel != null && this.currentDatabaseViewModel.Database != null)
            {
                foreach (Group g in this.currentDatabaseViewModel.Database.Groups)
                {
                    foreach (Dataset ds in g.Datasets)
                    {
                        foreach (Station s in ds.Stations)
                        {
                            if (s.Name.ToUpper().Contains(term))
                            {
                                // One entry is added per matching station, with its dataset and
                                // group, so a station name found in two datasets yields two
                                // entries.
                                this.queryCollection.Add(new ExtendedStation(s, ds, g));
                            }
                        }
                    }
                }
            }
        }

        public ExtendedStation SearchedStation
        {
            get
            {
                return searchedStation;
            }
            set
            {
                // There is no equality check or change notification; every assignment walks the
                // tree, and assigning null throws ArgumentNullException from
                // DisplaySearchedStation.
                searchedStation = value;
                this.DisplaySearchedStation(searchedStation);
            }
        }

        /// <summary>
        /// Retrieves all system time zone as time offsets
        /// </summary>
        /// <returns></returns>
        private List<TimeSpan> GetTimeZones()
        {
            // BaseUtcOffset ignores daylight saving, and duplicates are dropped while the system
            // order is kept: two zones both at +01:00 give one +01:00 entry.
            var timeZoneInfos = TimeZoneInfo.GetSystemTimeZones();

            var result = new List<TimeSpan>();
            foreach (TimeZoneInfo timeZoneInfo in timeZoneInfos)
            {
                if (!result.Contains(timeZoneInfo.BaseUtcOffset))
                {
                    result.Add(timeZoneInfo.BaseUtcOffset);
                }
            }
            return result;
        }

        private void DisplaySearchedStation(ExtendedStation eStation)
        {
            if (eStation == null)
            {
                throw new ArgumentNullException("eStation");
            }

            // Nothing happens while no root database view model exists.
            if (DBViewModels != null)
            {
                if(this.currentDatabaseViewModel !=null)
                {
                // A collapsed database holds only the placeholder; expanding it loads the groups.
                this.currentDatabaseViewModel.IsExpanded = true;
                foreach (TreeViewItemViewModel child in this.currentDatabaseViewModel.Children)
                {
                    GroupViewModel gvm = (GroupViewModel)child;
                    // The two tests are separate rather than if/else on purpose: a matching group
                    // that still holds its placeholder is expanded first, and if that loads its
                    // children, the second test sees it as loaded and descends in the same pass.
                    if (gvm.HasDummyChild)
                    {
                        if (gvm.Group == eStation.Group)
                        {
                            gvm.IsExpanded = true;
                        }
                    }
                    if (!gvm.HasDummyChild)
                    {
                        if (gvm.Group == eStation.Group)
                        {
                            // The casts below assume that a group's children are all dataset view
                            // models and that a dataset's children are all station view models.
                            gvm.IsExpanded = true;

                            foreach (TreeViewItemViewModel child2 in gvm.Children)
                            {
                                DatasetViewModel dsvm = (DatasetViewModel)child2;
                                // The same expand-then-descend pattern as for groups applies to
                                // datasets, so a dataset that was not yet loaded is opened in this
                                // pass.
                                if (dsvm.HasDummyChild)
                                {
                                    if (dsvm.Dataset == eStation.Dataset)
                                    {
                                        dsvm.IsExpanded = true;
                                    }
                                }
                                if (!dsvm.HasDummyChild)
                                {
                                    if (dsvm.Dataset == eStation.Dataset)
                                    {
                                        dsvm.IsExpanded = true;

                                        foreach (TreeViewItemViewModel child3 in dsvm.Children)
                                        {
                                            StationViewModel svm = (StationViewModel)child3;
                                            // Only the matching station is selected and expanded;
                                            // every other station in that dataset is collapsed but
                                            // keeps its selection flag.
                                            if (svm.Station == eStation.Station)
                                            {
                                                svm.IsSelected = true;
                                                svm.IsExpanded = true;
                                            }
                                            else
                                            {
                                                svm.IsExpanded = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Loaded datasets that do not hold the station are
                                        // collapsed, as are loaded groups that do not hold it;
                                        // unloaded ones are left as they are.
                                        dsvm.IsExpanded = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            gvm.IsExpanded = false;
                        }
                    }
                }
                }
            }
        }
        #endregion
    }
}
