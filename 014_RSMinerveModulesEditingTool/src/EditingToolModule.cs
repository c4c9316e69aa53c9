using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure.Modularity;
using RSMinerve.Modules.EditingTool.Views;
using RSMinerve.Infrastructure.Regions;

namespace RSMinerve.Modules.EditingTool
{
    /// <summary>
    /// Exported through MEF so Prism discovers and loads this module; Initialize registers no
    /// views, so regions get this module's views only through other code.
    /// </summary>
    [ModuleExport(typeof(EditingToolModule))]
    public class EditingToolModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
        }
    }
}
