using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using System.ComponentModel.Composition;
namespace RSMinerve.Modules.Help
{
    [ModuleExport(typeof(HelpModule))]
    public class HelpModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Left empty on purpose. The views and the view model in this module carry their own MEF
        /// export attributes.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
