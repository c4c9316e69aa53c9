using System.Collections.Generic;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.RoutingSystem.Notifications
{
    /// <summary>
    /// One object variable offered for joining to a group interface, with the interface variables it can join
    /// (the bool is true for a proposed new variable).
    /// </summary>
    public class VariableConnector : BindableBase
    {
        private bool isSelected;
        private KeyValuePair<string, bool> selectedGIVariable;

        public Parameter ObjectVariable { get; set; }

        public List<KeyValuePair<string, bool>> GIVariables { get; } = new List<KeyValuePair<string, bool>>();

        public KeyValuePair<string, bool> SelectedGIVariable
        {
            get { return selectedGIVariable; }
            set { SetProperty(ref selectedGIVariable, value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }
    }
}
