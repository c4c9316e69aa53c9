using System;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.DB;
using RSMinerve.Modules.Database.ViewModels;
using Xunit;

namespace RSMinerve.Tests
{
    public class DatabaseModuleTests
    {
        private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        [Fact]
        public void Probe()
        {
            IDatabaseService service = new DatabaseService();
            service.OpenDatabase(Data("Db.dbx"));
            var db = new DBViewModel(service.Database, new EventAggregator());
            db.IsExpanded = true;
            Assert.Single(db.Children);
        }
    }
}
