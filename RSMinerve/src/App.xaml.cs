using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using RSMinerve.Modules.PluginManager.Models;
using System.IO;
using System.Windows;

namespace RSMinerve
{
    public partial class App : Application
    {
        /// <summary>
        /// Sends log4net (the bootstrapper's logger) to a file in the user's application folder, the parent of the
        /// plugins folder, then runs the bootstrapper, which shows the Shell and initialises the modules.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            FileAppender appender = new FileAppender
            {
                File = Path.Combine(Path.GetDirectoryName(PluginManagerModel.PluginsFolder), "log.txt"),
                Layout = new PatternLayout("%date %-5level %logger - %message%newline")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            // The view models show an error and rethrow it: it is logged here and the program goes on.
            DispatcherUnhandledException += (sender, args) =>
            {
                LogManager.GetLogger(typeof(App)).Error(args.Exception.Message, args.Exception);
                args.Handled = true;
            };

            new QuickStartBootstrapper().Run();
        }
    }
}
