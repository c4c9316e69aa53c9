namespace RSMinerve.Modules.RoutingSystem
{
    using Microsoft.Practices.Prism.MefExtensions.Modularity;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Modules.RoutingSystem.Views;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Register Routing System module with instantiation of Routing System toolbar view
    /// </summary>
    [ModuleExport(typeof(RoutingSystemModule))]
    public class RoutingSystemModule : IModule
    {
        /// <summary>
        /// Gets or sets registration of modules with region manager.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Register view with Region.
        /// </summary>
        public void Initialize()
        {
            // Prism builds this view through the container when the named region appears, so the
            // view type must stay MEF-exported and the name must match the hosting region exactly.
            this.RegionManager.RegisterViewWithRegion("ToolbarRegion", typeof(RoutingSystemToolbarView));
            // Within its region, the help group is ordered by its ViewSortHint of "08".
            this.RegionManager.RegisterViewWithRegion("RSToolbarRegion", typeof(HelpRibbonGroupView));
        }
    }
}
