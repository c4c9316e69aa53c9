using System.IO;

namespace RSMinerve.RS.Properties
{
    /// <summary>
    /// Resources of this assembly, read from its embedded resource files.
    /// </summary>
    internal static class Resources
    {
        private static string globalRadiation;

        /// <summary>
        /// Monthly mean clear-sky global radiation in kWh/m²/day for every whole-degree latitude
        /// and longitude, in the table form Settings.SetMonthlyRadiations reads. The values are
        /// computed, not measured: FAO-56 equation 21 (extraterrestrial radiation Ra) and
        /// equation 37 at sea level (Rso = 0.75 Ra), averaged over the days of each month. They do
        /// not depend on longitude; every longitude has its own row because the lookup matches
        /// latitude and longitude exactly.
        /// </summary>
        internal static string GlobalRadiation
        {
            get
            {
                if (globalRadiation == null)
                {
                    using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("RSMinerve.RS.Properties.GlobalRadiation.txt"))
                    using (var reader = new StreamReader(stream))
                        globalRadiation = reader.ReadToEnd();
                }
                return globalRadiation;
            }
        }
    }
}
