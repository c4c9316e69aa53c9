/*
 * Prism module exported through MEF that, when initialized, registers a navigation view and a menu
 * view with two named regions, so each view is created when its region appears.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;

using System.ComponentModel.Composition;

namespace RSMinerve.Modules.Expert.ForecastSimulation
{
    [ModuleExport(typeof(ForecastSimulationModule))]
    public class ForecastSimulationModule : IModule
    {
        /// <summary>
        /// Filled in by MEF composition; Initialize uses it directly, so composition must happen
        /// before Initialize runs.
        /// </summary>
        [Import]
        public IRegionManager RegionManager;

        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion("PluginsNavigationRegion", typeof(RSMinerve.Modules.Plugin.ForecastSimulation.Views.ForecastSimulationNavigationView));

            RegionManager.RegisterViewWithRegion("RSPluginsNavigationRegion", typeof(RSMinerve.Modules.Plugin.ForecastSimulation.Views.ForecastSimulationMenuView));
        }
    }

}
