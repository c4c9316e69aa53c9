using Microsoft.Practices.Prism.Commands;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Commands of the host window that modules register their own commands with.
    /// </summary>
    public static class HostCommands
    {
        /// <summary>
        /// Executed by the shell when it closes, with the window's CancelEventArgs.
        /// </summary>
        public static readonly CompositeCommand ShutdownCommand = new CompositeCommand();

        public static readonly CompositeCommand OpenGISLayersCommand = new CompositeCommand();
    }
}
