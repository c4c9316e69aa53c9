/*
 * Builds the MEF catalog that the Prism bootstrapper composes from: the application and module
 * assemblies, an optional Expert folder, and a per-user Plugins folder that is first brought in
 * line with the installation's Plugins folder. Before that user folder is cataloged, file names
 * listed in the deletion file are removed, files staged in the complements folder are moved in,
 * and bundled plugins are copied over when missing or when their file version is higher. Once
 * every catalog is added, any part type found more than once stops the process with an error box.
 * The shell is then resolved from the container and shown as the main window, ribbon controls get
 * region adapters, and logging goes to log4net.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database;
using RSMinerve.Modules.EditingTool;
using RSMinerve.Modules.Help;
using RSMinerve.Modules.PluginManager;
using RSMinerve.Modules.PluginManager.Models;
using RSMinerve.Modules.RoutingSystem;
using RSMinerve.Modules.Selection;
using RSMinerve.Modules.Settings;
using RSMinerve.Modules.Solver;
using RSMinerve.RS;
using RSMinerve.Views;
using Shell = RSMinerve.Views.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.ReflectionModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Threading;
using RSMinerve.DotSpatialC;
using RSMinerve.Modules.GIS;

namespace RSMinerve
{
    /// <summary>
    /// This class is the Prism/MEF Bootstrapper
    /// It registers the Prism modules of the application, as well as the assemblies
    /// found in the Expert and Plugins folders. Any assembly with IModules will be automatically loaded as a Prism module.
    /// Logging is done through log4net.
    /// </summary>
    public class QuickStartBootstrapper : MefBootstrapper
    {

        protected override void ConfigureAggregateCatalog()
        {
            // Base configuration is kept, and the application's own catalogs are appended after
            // it.
            base.ConfigureAggregateCatalog();

            // Each assembly is found through a type it contains. If the same assembly is added
            // twice here, or its DLL also sits in Expert or Plugins, the duplicate check at the
            // end of this method exits the application.
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(QuickStartBootstrapper).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(CategoryEnum).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(IDatabaseService).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(RSModel).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(RibbonRegionAdapter).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(DotGis).Assembly));

            // Main modules
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(RoutingSystemModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(DatabaseModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(GISModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(SolverModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(EditingToolModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(SelectionModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(SettingsModule).Assembly));
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(HelpModule).Assembly));

            // Expert module (if it exists)
            try
            {
                // Expert is looked up beside the executable. If the folder is missing,
                // DirectoryCatalog throws, and the empty catch lets startup go on without it.
                string pathExpert = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Expert");
                DirectoryCatalog directoryCatalogExpert = new DirectoryCatalog(pathExpert, "*.dll");
                AggregateCatalog.Catalogs.Add(directoryCatalogExpert);
            }
            catch (Exception) { }

            // Plugins (if it exists)
            try
            {
                // All the files from RSMinerve/Plugins folder are copied to %userprofile%/RSMinerve/Plugins
                // Keep this line!!!
                string pathPlugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

                // Copy of Plugins to userprofile (with new updated DLL if it is the case)
                string userPluginsFolder = PluginManagerModel.PluginsFolder;
                // The per-user folder must exist before anything is copied into it and before it
                // is cataloged below.
                if (!Directory.Exists(userPluginsFolder))
                {
                    Directory.CreateDirectory(userPluginsFolder);
                }

                // Check if there are files to delete
                string filesToDeletePath = Path.Combine(PluginManagerModel.PluginsFolder, PluginManagerModel.DeletedDlls);
                // The list starts empty even when there is no deletion file, because the copy loop
                // below checks it so that a deleted bundled plugin is not copied back.
                List<string> listFilesToDelete = new List<string>();
                if (File.Exists(filesToDeletePath))
                {
                    // Each line is a file name relative to the user plugins folder. Names that are
                    // not present there are skipped.
                    listFilesToDelete = File.ReadAllLines(filesToDeletePath).ToList();

                    // Delete the DLL that need to be deleted
                    foreach(string filename in listFilesToDelete)
                    {
                        if(File.Exists(Path.Combine(PluginManagerModel.PluginsFolder, filename)))
                        {
                            File.Delete(Path.Combine(PluginManagerModel.PluginsFolder, filename));
                        }
                    }
                }

                // Check if there is a complements folder -> if yes move all the files to the Plugins folder
                string complementsFolder = Path.Combine(PluginManagerModel.PluginsFolder, PluginManagerModel.ComplementsFolder);
                // Staged files overwrite same-named files in the user folder, and then the whole
                // complements folder is removed, so each staged set is applied once.
                if (Directory.Exists(complementsFolder))
                {
                    foreach (string s in Directory.GetFiles(complementsFolder))
                    {
                        string filenameComplement = Path.GetFileName(s);
                        if (filenameComplement == null)
                        {
                            continue;
                        }
                        File.Copy(s, Path.Combine(userPluginsFolder, filenameComplement), true);
                    }
                    Directory.Delete(complementsFolder, true);
                }

                // Now the copy/update to append
                foreach (string pluginPath in Directory.GetFiles(pathPlugins))
                {
                    // Get filename
                    string filename = Path.GetFileName(pluginPath);
                    if (filename == null)
                    {
                        continue;
                    }
                    //Combine path
                    string userFilePath = Path.Combine(userPluginsFolder, filename);

                    if (File.Exists(userFilePath)) // If the assembly exist
                    {
                        // Check version
                        FileVersionInfo fileVersionInfo1 = FileVersionInfo.GetVersionInfo(pluginPath);
                        FileVersionInfo fileVersionInfo2 = FileVersionInfo.GetVersionInfo(userFilePath);

                        Version versionInfo1 = fileVersionInfo1.FileVersion != null ? new Version(fileVersionInfo1.FileVersion) : null;
                        Version versionInfo2 = fileVersionInfo2.FileVersion != null ? new Version(fileVersionInfo2.FileVersion) : null;

                        // Comparaison with versions
                        if (versionInfo1 != null && versionInfo2 != null && versionInfo1 > versionInfo2)
                        {
                            // Copy with the latest version
                            File.Copy(pluginPath, userFilePath, true);
                        }
                    }
                    else // If the file doesn't exist
                    {
                        // A missing file is copied only if its name is not on the deletion list,
                        // so a plugin the user removed is not brought back from the installation
                        // on the next start.
                        if (!listFilesToDelete.Contains(Path.GetFileName(pluginPath)))
                        {
                            File.Copy(pluginPath, Path.Combine(userPluginsFolder, filename));
                        }
                    }
                }

                // The catalog is only reached when every step above succeeds. Any exception
                // earlier in this try means no plugin DLLs are loaded at all.
                DirectoryCatalog directoryCatalogPlugins = new DirectoryCatalog(userPluginsFolder, "*.dll");
                AggregateCatalog.Catalogs.Add(directoryCatalogPlugins);
            }
            catch (Exception) { }

            // Modules that must not be deleted
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(PluginManagerModule).Assembly));

            // Duplication
            foreach (ComposablePartDefinition part in AggregateCatalog.Parts)
            {
                // For each part, this counts the parts whose full type name matches. A count above
                // one means two catalogs export the same type, for example the same DLL in both
                // Expert and the user Plugins folder. The check compares every part with every
                // part, and it stops at the first duplicate it finds.
                if (AggregateCatalog.Parts.Count(t => ReflectionModelServices.GetPartType(t).Value.FullName == ReflectionModelServices.GetPartType(part).Value.FullName) > 1)
                {
                    MessageBox.Show("The library (.dll):\n[" + ReflectionModelServices.GetPartType(part).Value.Assembly.FullName + "] is duplicated.\nPlease, remove one copy of this (in RSM installation folder or in Plugins folder) and restart RSM.", "RS Minerve", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The process exits right away with code 0, so no shell or module is created
                    // with conflicting parts.
                    Environment.Exit(0);
                }
            }
        }

        protected override DependencyObject CreateShell()
        {
            // The shell comes from the container, so its imports are satisfied. This needs Shell
            // to be exported by one of the cataloged assemblies.
            return Container.GetExportedValue<Shell>();
        }

        protected override void InitializeShell()
        {
            // The cast requires the exported shell to be a Window. It is set as MainWindow before
            // it is shown.
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }

        protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            RegionAdapterMappings mappings = base.ConfigureRegionAdapterMappings();

            // If the base returns no mappings, that null is passed on and no ribbon adapters are
            // registered.
            if(mappings == null)
                return null;

            // The container's behavior factory is shared by the three ribbon adapters, so
            // application menu items, menu buttons and tabs can host regions.
            IRegionBehaviorFactory factory = Container.GetExportedValue<IRegionBehaviorFactory>();
            mappings.RegisterMapping(typeof(RibbonApplicationMenuItem), new RibbonApplicationMenuItemRegionAdapter(factory));
            mappings.RegisterMapping(typeof(RibbonMenuButton), new RibbonMenuButtonRegionAdapter(factory));
            mappings.RegisterMapping(typeof(RibbonTab), new RibbonTabRegionAdapter(factory));

            return mappings;
        }

        protected override ILoggerFacade CreateLogger()
        {
            // The logger is built directly rather than from the container, and writes through
            // log4net.
            return new Utilities.Log4NetLogger();
        }

        public ILoggerFacade Logger
        {
            get 
            { 
                // The logger is read back from the container, so this property only works after
                // the container has been created.
                return this.Container.GetExportedValue<ILoggerFacade>(); 
            }
        }
    }
}
