using System;
using System.Collections.Generic;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.RoutingSystem.Notifications
{
    /// <summary>
    /// Asks which variables of an object to join to a group interface; the dialog fills UpDownVariables and
    /// DownUpVariables (interface variable name, object parameter, true for a new interface variable).
    /// </summary>
    public class GIVariableSelectionNotification : Confirmation
    {
        public GIVariableSelectionNotification(HydroObject hydroObject, GroupInterface groupInterface, List<VariableConnector> upDownVariableConnectors, List<VariableConnector> downUpVariableConnectors)
        {
            HydroObject = hydroObject;
            GroupInterface = groupInterface;
            UpDownVariableConnectors = upDownVariableConnectors;
            DownUpVariableConnectors = downUpVariableConnectors;
        }

        public HydroObject HydroObject { get; private set; }

        public GroupInterface GroupInterface { get; private set; }

        public List<VariableConnector> UpDownVariableConnectors { get; private set; }

        public List<VariableConnector> DownUpVariableConnectors { get; private set; }

        public List<Tuple<string, Parameter, bool>> UpDownVariables { get; } = new List<Tuple<string, Parameter, bool>>();

        public List<Tuple<string, Parameter, bool>> DownUpVariables { get; } = new List<Tuple<string, Parameter, bool>>();
    }
}
