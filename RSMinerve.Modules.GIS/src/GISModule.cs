/*
 * Registers the GIS module for Prism's MEF-based loading and, in Initialize, puts the GIS ribbon
 * tab into the application toolbar region, using the imported region manager.
 */
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.GIS.Views;
using RSMinerve.Modules.GIS.ViewModels;

namespace RSMinerve.Modules.GIS
{
    [ModuleExport(typeof(GISModule))]
    public class GISModule : IModule
    {

        /// <summary>
        /// Service de routage de l'application.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            // Prism resolves GISToolbarView and adds it when the toolbar region is created.
            RegionManager.RegisterViewWithRegion(RegionNames.ToolbarRegion, typeof(GISToolbarView));
        }
    }
}
