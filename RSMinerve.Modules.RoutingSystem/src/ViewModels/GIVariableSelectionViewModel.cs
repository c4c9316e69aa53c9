/*
 * Backs a dialog in which the user links GI variables to object parameters in two directions,
 * up-down and down-up. The host supplies a GIVariableSelectionNotification that holds the
 * connector rows for each direction. On confirm, the selected rows are copied into the
 * notification's result lists as tuples. Cancel only clears Confirmed, and both commands then call
 * FinishInteraction, which the host must set beforehand.
 */
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.RoutingSystem.Notifications;

namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    public class GIVariableSelectionViewModel : BindableBase, IInteractionRequestAware
    {
        public GIVariableSelectionViewModel()
        {
            //Create Commands and wire up their corresponding methods
            this.SelectParametersCommand = new DelegateCommand(this.SelectParameters, this.CanSelectParameters);
            this.CancelParametersCommand = new DelegateCommand(this.CancelParameters, this.CanCancelParameters);
        }

        GIVariableSelectionNotification notification;

        public System.Action FinishInteraction { get; set; }

        public INotification Notification
        {
            get
            {
                return this.notification;
            }
            set
            {
                if (value is GIVariableSelectionNotification)
                {
                    this.notification = value as GIVariableSelectionNotification;
                    OnPropertyChanged(() => this.Notification);
                }
            }
        }

        public ICommand SelectParametersCommand { get; private set; }

        private bool CanSelectParameters()
        {
            return true;
        }

        private void SelectParameters()
        {
            if (this.notification != null)
            {
                // ToList snapshots the selected rows. Each row becomes a tuple of the selected GI
                // variable's key, the object parameter and the bool held as that GI variable's
                // value.
                var selectedFlowConnectors = this.notification.UpDownVariableConnectors.Where(x => x.IsSelected).ToList();
                // Clearing first means a repeated confirm replaces earlier results instead of
                // appending to them. With no selected rows, the list ends up empty.
                this.notification.UpDownVariables.Clear();
                foreach (var connector in selectedFlowConnectors)
                {
                    this.notification.UpDownVariables.Add(new System.Tuple<string, RSMinerve.RS.HydroObjects.Base.Parameter, bool>(connector.SelectedGIVariable.Key, connector.ObjectVariable, connector.SelectedGIVariable.Value));
                }

                // The same copy runs for the down-up direction and reuses the snapshot variable.
                selectedFlowConnectors = this.notification.DownUpVariableConnectors.Where(x => x.IsSelected).ToList();
                this.notification.DownUpVariables.Clear();
                foreach (var connector in selectedFlowConnectors)
                {
                    this.notification.DownUpVariables.Add(new System.Tuple<string, RSMinerve.RS.HydroObjects.Base.Parameter, bool>(connector.SelectedGIVariable.Key, connector.ObjectVariable, connector.SelectedGIVariable.Value));
                }

                this.notification.Confirmed = true;
            }

            this.FinishInteraction();
        }


        public ICommand CancelParametersCommand { get; private set; }

        private bool CanCancelParameters()
        {
            return true;
        }

        private void CancelParameters()
        {
            if (this.notification != null)
            {
                // Cancel leaves both result lists as they were.
                this.notification.Confirmed = false;
            }

            this.FinishInteraction();
        }
    }
}
