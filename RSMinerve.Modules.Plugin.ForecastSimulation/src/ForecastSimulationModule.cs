/*
 * Hooks the forecast simulation plugin into the shell by registering its navigation-pane item and
 * its ribbon menu item with two named Prism regions. MEF exports the module and fills
 * RegionManager, which Initialize uses, so composition must finish first.
 */
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.Modularity;
using RSMinerve.Modules.Plugin.ForecastSimulation.Views;
using RSMinerve.Modules.Plugin.ForecastSimulation.ViewModels;

namespace RSMinerve.Modules.Plugin.ForecastSimulation
{
    [ModuleExport(typeof(ForecastSimulationModule))]
    public class ForecastSimulationModule : IModule
    {

        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            //----------------------------------
            //Registering views in main regions
            //----------------------------------
            RegionManager.RegisterViewWithRegion("PluginsNavigationRegion", typeof(ForecastSimulationNavigationView));                     //Navigation pane
            // Ribbon menu entry; the region name must match the one the shell defines, or this
            // view is never shown.
            RegionManager.RegisterViewWithRegion("RSPluginsNavigationRegion", typeof(ForecastSimulationMenuView));
        }
    }
}
