/*
 * Carries two objects and the data links possible between them in each direction into a Prism
 * confirmation dialog, and brings back the chosen links in the selected lists.
 */
using System.Collections.Generic;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.RoutingSystem.Notifications
{
    /// <summary>
    /// Asks which of the possible data links between two objects to make; LinksView fills the selected lists.
    /// </summary>
    public class LinkSelectionNotification : Confirmation
    {
        public LinkSelectionNotification(HydroObject upObject, HydroObject downObject, List<DataLink> possibleUpDownLinks, List<DataLink> possibleDownUpLinks)
        {
            UpObject = upObject;
            DownObject = downObject;
            // A null list becomes an empty one, so the dialog can bind and enumerate without null
            // checks.
            PossibleUpDownLinks = possibleUpDownLinks ?? new List<DataLink>();
            PossibleDownUpLinks = possibleDownUpLinks ?? new List<DataLink>();
        }

        public HydroObject UpObject { get; private set; }

        public HydroObject DownObject { get; private set; }

        public List<DataLink> PossibleUpDownLinks { get; private set; }

        public List<DataLink> PossibleDownUpLinks { get; private set; }

        /// <summary>
        /// Starts empty, has no setter and is filled in place, so bindings keep the same list
        /// instance.
        /// </summary>
        public List<DataLink> SelectedUpDownLinks { get; } = new List<DataLink>();

        public List<DataLink> SelectedDownUpLinks { get; } = new List<DataLink>();
    }
}
