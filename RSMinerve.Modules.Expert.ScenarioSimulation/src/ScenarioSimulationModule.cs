/*
 * Registers the scenario simulation entries in the ribbon when Prism loads this module through its
 * MEF export. Both views go into navigation regions: one into the expert navigation region and one
 * into the expert menu region.
 */
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using RSMinerve.Modules.Expert.ScenarioSimulation.Views;

namespace RSMinerve.Modules.Expert.ScenarioSimulation
{
    [ModuleExport(typeof(ScenarioSimulationModule))]
    public class ScenarioSimulationModule : IModule
    {
        //------------------------------------------------------
        //
        //  Imports
        //
        //------------------------------------------------------

        #region Properties

        [Import]
        public IRegionManager RegionManager { get; set; }

        #endregion

        public void Initialize()
        {
            // RegisterViewWithRegion only records the view type; the view is created and added
            // whenever the named region appears. These calls therefore do not depend on the
            // regions existing yet.
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(ScenarioSimulationNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(ScenarioSimulationMenuView));
        }
    }
}
