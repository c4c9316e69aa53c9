/*
 * Backs an export-dataset dialog opened through a Prism interaction request. The host supplies an
 * ExportDatasetNotification and a FinishInteraction callback, and each command records the user's
 * answer in the notification's Confirmed flag before closing the dialog.
 */
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.RoutingSystem.Notifications;

namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    /// <summary>
    /// ViewModel für Datensatz exportieren
    /// </summary>
    public class ExportDatasetViewModel : BindableBase, IInteractionRequestAware
    {
        public ExportDatasetViewModel()
        {
            //Create Commands and wire up their corresponding methods
            this.ExportDatasetCommand = new DelegateCommand(this.ExportDataset, this.CanExportDataset);
            this.CancelCommand = new DelegateCommand(this.Cancel);
        }

        ExportDatasetNotification notification;

        public System.Action FinishInteraction { get; set; }

        public INotification Notification
        {
            get
            {
                return this.notification;
            }
            set
            {
                // Null, or a notification of any other type, fails this test and is ignored, so
                // the previously held notification stays in place.
                if (value is ExportDatasetNotification)
                {
                    this.notification = value as ExportDatasetNotification;
                    OnPropertyChanged(() => this.Notification);
                }
            }
        }


        public ICommand ExportDatasetCommand { get; private set; }

        private bool CanExportDataset()
        {
            // Always true, so the export button is never disabled.
            return true;
        }

        private void ExportDataset()
        {
            if (this.notification != null)
            {
                this.notification.Confirmed = true;
            }

            // Called even when no notification is held, so the host must set FinishInteraction
            // before either command can run.
            this.FinishInteraction();
        }





        public ICommand CancelCommand { get; private set; }

        private void Cancel()
        {
            if (this.notification != null)
            {
                this.notification.Confirmed = false;
            }

            this.FinishInteraction();
        }

    }

}
