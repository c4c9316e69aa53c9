/*
 * Prism module exported through MEF that, once Prism initializes it, adds the selection navigation
 * view to the expert navigation region using the region manager MEF imported beforehand.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Selection.Views;
using System.ComponentModel.Composition;

namespace RSMinerve.Modules.Selection
{
    [ModuleExport(typeof(SelectionModule))]
    public class SelectionModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }
        public void Initialize()
        {
            // The view type is registered rather than an instance, so the region creates it when
            // the region is shown.
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(SelectionNavigationView));
        }
    }
}
