// Stand-in for Prism 5 (Microsoft.Practices.Prism.MefExtensions): the MEF bootstrapper and its run order.
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;

namespace Microsoft.Practices.Prism.MefExtensions
{
    public abstract class MefBootstrapper : Bootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }

        protected CompositionContainer Container { get; set; }

        /// <summary>
        /// Logger, catalog, container, region adapter mappings, shell (given the region manager, its regions
        /// created), InitializeShell, then every exported module created through MEF and initialised once.
        /// </summary>
        public override void Run(bool runWithDefaultConfiguration)
        {
            // The runWithDefaultConfiguration argument is ignored in this stub, which also has no
            // module catalog, service locator or default region behaviour steps; Prism's
            // MefBootstrapper uses the argument and runs those steps between these calls.
            Logger = CreateLogger();
            Logger.Log("Logger was created successfully.", Category.Debug, Priority.Low);
            AggregateCatalog = CreateAggregateCatalog();
            ConfigureAggregateCatalog();
            Logger.Log("Creating the MEF container.", Category.Debug, Priority.Low);
            Container = CreateContainer();
            ConfigureContainer();
            ConfigureRegionAdapterMappings();
            Logger.Log("Creating the shell.", Category.Debug, Priority.Low);
            Shell = CreateShell();
            if (Shell != null)
            {
                RegionManager.SetRegionManager(Shell, Container.GetExportedValue<IRegionManager>());
                RegionManager.UpdateRegions();
                InitializeShell();
            }
            Logger.Log("Initializing the modules.", Category.Debug, Priority.Low);
            InitializeModules();
            Logger.Log("Bootstrapper sequence completed.", Category.Debug, Priority.Low);
        }

        protected virtual AggregateCatalog CreateAggregateCatalog() => new AggregateCatalog();

        /// <summary>Adds this assembly's catalog: region manager, event aggregator, region behaviour factory, adapter mappings.</summary>
        protected virtual void ConfigureAggregateCatalog()
        {
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(MefBootstrapper).Assembly));
        }

        protected virtual CompositionContainer CreateContainer() => new CompositionContainer(AggregateCatalog);

        protected virtual void ConfigureContainer()
        {
            Container.ComposeExportedValue<ILoggerFacade>(Logger);
            Container.ComposeExportedValue(AggregateCatalog);
            Container.ComposeExportedValue(Container);
        }

        /// <summary>The mappings with the defaults for Selector, ItemsControl and ContentControl in place.</summary>
        protected virtual RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            RegionAdapterMappings mappings = Container.GetExportedValue<RegionAdapterMappings>();
            IRegionBehaviorFactory factory = Container.GetExportedValue<IRegionBehaviorFactory>();
            mappings.RegisterMapping(typeof(Selector), new SelectorRegionAdapter(factory));
            mappings.RegisterMapping(typeof(ItemsControl), new ItemsControlRegionAdapter(factory));
            mappings.RegisterMapping(typeof(ContentControl), new ContentControlRegionAdapter(factory));
            return mappings;
        }

        protected override void InitializeModules()
        {
            // Every exported IModule is created and initialised in export order, with no module
            // catalog, dependencies or on-demand modules, unlike Prism, which goes through
            // IModuleManager.
            foreach (System.Lazy<IModule> module in Container.GetExports<IModule>())
            {
                module.Value.Initialize();
            }
        }
    }
}
