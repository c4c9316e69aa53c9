/*
 * Backs a load-dataset dialog in which the user picks a group from the notification's Database and
 * then one of that group's datasets. Receiving a notification preselects the first group, and
 * selecting a group preselects its first dataset. When data exists, the dialog therefore opens
 * with a ready choice. Confirming copies the chosen dataset into the notification, and both
 * commands then call FinishInteraction.
 */
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using RSMinerve.Modules.RoutingSystem.Notifications;

namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    /// <summary>
    /// ViewModel für Datensätze laden
    /// </summary>
    public class ImportDatasetViewModel : BindableBase, IInteractionRequestAware
    {
        public ImportDatasetViewModel()
        {
            //Create Commands and wire up their corresponding methods
            this.ImportDatasetCommand = new DelegateCommand(this.ImportDataset, this.CanImportDataset);
            this.CancelCommand = new DelegateCommand(this.Cancel);
        }

        ImportDatasetNotification notification;

        private Group selectedGroup;

        private Dataset selectedDataSet;

        public Group SelectedGroup
        {
            get
            {
                return selectedGroup;
            }
            set
            {
                SetProperty(ref this.selectedGroup, value);

                // Runs on every set, even an unchanged one, and resets the dataset to the group's
                // first. A null group, or a group with no datasets, gives null.
                SelectedDataset = selectedGroup?.Datasets.FirstOrDefault();
            }
        }

        public Dataset SelectedDataset
        {
            get { return selectedDataSet; }
            set { SetProperty(ref this.selectedDataSet, value); }
        }

        public System.Action FinishInteraction { get; set; }

        public INotification Notification
        {
            get
            {
                return this.notification;
            }
            set
            {
                if (value is ImportDatasetNotification)
                {
                    this.notification = value as ImportDatasetNotification;

                    // With no groups, the earlier SelectedGroup and SelectedDataset are kept.
                    if (this.notification != null && this.notification.Database.Groups.Count > 0) this.SelectedGroup = this.notification.Database.Groups[0];
                    
                    OnPropertyChanged(() => this.Notification);
                }
            }
        }

        public ICommand ImportDatasetCommand { get; private set; }

        private bool CanImportDataset()
        {
            return true;
        }

        private void ImportDataset()
        {

            // Without a selected dataset, confirming closes the dialog but leaves Confirmed and
            // the notification's dataset untouched.
            if (this.notification != null && this.SelectedDataset != null)
            {
                this.notification.SelectedDataset = this.SelectedDataset;
                this.notification.Confirmed = true;
            }

            this.FinishInteraction();
        }





        public ICommand CancelCommand { get; private set; }

        private void Cancel()
        {
            if (this.notification != null)
            {
                // Cancel does not reset the notification's SelectedDataset.
                this.notification.Confirmed = false;
            }

            this.FinishInteraction();
        }
    }
}
