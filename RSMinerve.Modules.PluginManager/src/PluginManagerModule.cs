using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
namespace RSMinerve.Modules.PluginManager
{
    [ModuleExport(typeof(PluginManagerModule))]
    public class PluginManagerModule : IModule
    {
        /// <summary>
        /// Nothing to register: the bootstrapper reads the plugin folders of PluginManagerModel at start.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
