/*
 * Names a forecast output and links it to a database Group and a recording choice. Record starts
 * as Nothing, and Name is set only by the constructor.
 */
using RSMinerve.DB;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class ForecastSimulationOutput
    {
        public ForecastSimulationOutput(string name)
        {
            Name = name;
            Record = ForecastOutputRecord.Nothing;
        }

        public string Name { get; private set; }

        public Group Group { get; set; }

        public ForecastOutputRecord Record { get; set; }
    }
}
