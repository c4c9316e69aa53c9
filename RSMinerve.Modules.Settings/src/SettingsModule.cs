/*
 * Exports the settings module to Prism's MEF module loader and imports the region manager;
 * Initialize does no work, so loading the module registers no views or regions itself.
 */
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using System.ComponentModel.Composition;
using RSMinerve.Modules.Settings.Views;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace RSMinerve.Modules.Settings
{
    [ModuleExport(typeof(SettingsModule))]
    public class SettingsModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        #region IModule Members

        public void Initialize()
        {
        }

        #endregion
    }
}
