using System;
using System.IO;

namespace RSMinerve.Modules.PluginManager.Models
{
    /// <summary>
    /// Where the user's plugins live: %userprofile%/RSMinerve/Plugins, with the list of removed plugin files and the
    /// folder of complements to move in at the next start.
    /// </summary>
    public static class PluginManagerModel
    {
        public static string PluginsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RSMinerve", "Plugins");

        /// <summary>
        /// Name of the text file in PluginsFolder listing one plugin file name per line to delete and never copy back.
        /// </summary>
        public const string DeletedDlls = "DeletedDlls.txt";

        /// <summary>
        /// Name of the subfolder of PluginsFolder whose files are moved into PluginsFolder at start.
        /// </summary>
        public const string ComplementsFolder = "Complements";
    }
}
