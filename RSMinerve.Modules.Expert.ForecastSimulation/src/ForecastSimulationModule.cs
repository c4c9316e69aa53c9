/*
 * Plugs the forecast simulation views into the Prism shell: MEF exports the module and fills
 * RegionManager through the import, then Prism calls Initialize to register the views.
 */
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using RSMinerve.Modules.Expert.ForecastSimulation.Views;
using System.ComponentModel.Composition;

namespace RSMinerve.Modules.Expert.ForecastSimulation
{
    [ModuleExport(typeof(ForecastSimulationModule))]
    public class ForecastSimulationModule : IModule
    {
        #region Importsdata

        [Import]
        public IRegionManager RegionManager;

        #endregion Importsdata

        /// <summary>
        /// Needs RegionManager already imported; registering by type lets Prism create a navigation
        /// view and a menu view for their named regions.
        /// </summary>
        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion("ModulesNavigationRegion", typeof(ForecastSimulationNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(ForecastSimulationMenuView));
        }
    }
}
