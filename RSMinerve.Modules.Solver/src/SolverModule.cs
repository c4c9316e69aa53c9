/*
 * Exports the solver module to Prism through MEF. It receives the region manager by import, but
 * Initialize does nothing, so registering the module does not itself compose any views.
 */
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.PubSubEvents;
using System.ComponentModel.Composition;
using RSMinerve.Modules.Solver.Views;
using RSMinerve.Modules.Solver.ViewModels;
using RSMinerve.RS;
using RSMinerve.Infrastructure;

namespace RSMinerve.Modules.Solver
{
    [ModuleExport(typeof(SolverModule))]
    public class SolverModule : IModule
    {

        #region Dependency injection

        [Import]
        public IRegionManager RegionManager { get; set; }
        #endregion

        public void Initialize()
        {
        }
    }



}
