/*
 * Pairs a forecast output's name, fixed at construction because its setter is private, with a
 * settable group and record; the record starts as ForecastOutputRecord.Nothing until a caller
 * assigns one.
 */
using RSMinerve.Core.ForecastSimulation;
using RSMinerve.DB;

namespace RSMinerve.Modules.Expert.ForecastSimulation.Models
{
    public class ForecastSimulationOutput
    {
        public ForecastSimulationOutput(string name)
        {
            Name = name;
            Record = ForecastOutputRecord.Nothing;
        }

        #region Properties

        public string Name
        {
            get;
            private set;
        }

        public Group Group
        {
            get;
            set;
        }

        public ForecastOutputRecord Record
        {
            get;
            set;
        }

        #endregion Properties
    }
}
