using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using RSMinerve.DB;

namespace RSMinerve.Modules.RoutingSystem.Notifications
{
    /// <summary>
    /// Asks for the dataset of the database whose results are imported into the model.
    /// </summary>
    public class ImportDatasetNotification : Confirmation
    {
        public ImportDatasetNotification(Database database)
        {
            Database = database;
        }

        public Database Database { get; private set; }

        public Dataset SelectedDataset { get; set; }
    }
}
