/*
 * Registers the time-slice simulation feature with the Prism shell through MEF. When the module
 * loader calls Initialize, it places two entry-point views, one in each of two navigation regions.
 */
namespace RSMinerve.Modules.Expert.TimeSliceSimulation
{
    using System.ComponentModel.Composition;
    using Microsoft.Practices.Prism.MefExtensions.Modularity;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Modules.Expert.TimeSliceSimulation.Views;

    [ModuleExport(typeof(TimeSliceSimulationModule))]
    public class TimeSliceSimulationModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }
        
        public void Initialize()
        {
            // Registration is by type, so the region builds each view itself; RegionManager must
            // already be injected before Initialize runs.
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(TimeSliceSimulationNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(TimeSliceSimulationMenuView));
        }
    }
}
