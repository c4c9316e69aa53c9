/*
 * Registers the optimizator's entry points with the shell, placing a navigation view in one
 * navigation region and a ribbon menu view in the other.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Expert.Optimizator.Views;
using System.ComponentModel.Composition;

namespace RSMinerve.Modules.Expert.Optimizator
{
    [ModuleExport(typeof(OptimizatorModule))]
    public class OptimizatorModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Prism calls this after MEF has composed the module, so RegionManager is already set
        /// here.
        /// </summary>
        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(OptimizatorNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(OptimizatorMenuView));
        }
    }
}
