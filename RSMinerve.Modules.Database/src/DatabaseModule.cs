using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Views;

namespace RSMinerve.Modules.Database
{
    /// <summary>
    /// Exported to MEF so Prism's module catalog can find, create and initialize this module at
    /// startup.
    /// </summary>
    [ModuleExport(typeof(DatabaseModule))]
    public class DatabaseModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            // Only the ribbon tab is registered here; the database view is reached by navigating
            // the workspace region to "DatabaseView".
            RegionManager.RegisterViewWithRegion(RegionNames.ToolbarRegion, typeof(DatabaseToolbarView));
        }
    }
}
