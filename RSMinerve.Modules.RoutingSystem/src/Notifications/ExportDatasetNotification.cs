using System.Collections.Generic;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using RSMinerve.DB;
using RSMinerve.RS;

namespace RSMinerve.Modules.RoutingSystem.Notifications
{
    /// <summary>
    /// Asks how results are exported as a dataset: its name, all results or one series selection, and a new
    /// group or an existing one. ExportDatasetView binds these members.
    /// </summary>
    public class ExportDatasetNotification : Confirmation
    {
        public ExportDatasetNotification(Database database, List<SeriesSelection> seriesSelections, string defaultDatasetName)
        {
            Database = database;
            SeriesSelections = seriesSelections;
            DatasetName = defaultDatasetName;
            SelectedSeriesSelection = seriesSelections.Count > 0 ? seriesSelections[0] : null;
            CreateNewGroup = true;
            GroupName = "Simulations";
        }

        public Database Database { get; private set; }

        public List<SeriesSelection> SeriesSelections { get; private set; }

        public string DatasetName { get; set; }

        public bool ExportOnlySeriesSelection { get; set; }

        public SeriesSelection SelectedSeriesSelection { get; set; }

        public bool CreateNewGroup { get; set; }

        public string GroupName { get; set; }

        public Group SelectedGroup { get; set; }
    }
}
