/*
 * Adds the stochastic simulation entries to the expert interface when the module loads. MEF
 * exports the class as a Prism module, fills in the region manager, then calls Initialize.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Expert.StochasticSimulation.Views;
using System.ComponentModel.Composition;

namespace RSMinerve.Modules.Expert.StochasticSimulation
{
    [ModuleExport(typeof(StochasticSimulationModule))]
    public class StochasticSimulationModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Registers two different views, one per region, so each region creates its view when it
        /// is first shown.
        /// </summary>
        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(StochasticSimulationNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(StochasticSimulationMenuView));
        }
    }
}
