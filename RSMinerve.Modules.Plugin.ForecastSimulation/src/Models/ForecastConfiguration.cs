/*
 * Pairs a name with raw XML content for one forecast configuration.
 */
namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastConfiguration
    {
        public string Name { get; set; }

        public string XmlContent { get; set; }

        public ForecastConfiguration()
        {

        }
    }
}
