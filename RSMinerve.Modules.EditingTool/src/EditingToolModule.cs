using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.EditingTool.Views;

namespace RSMinerve.Modules.EditingTool
{
    /// <summary>
    /// Exported through MEF so Prism discovers and loads this module; Initialize registers the
    /// ribbon group in the routing system's ribbon tab region.
    /// </summary>
    [ModuleExport(typeof(EditingToolModule))]
    public class EditingToolModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion(RegionNames.RSToolbarRegion, typeof(EditingToolRibbonGroupView));
        }
    }
}
