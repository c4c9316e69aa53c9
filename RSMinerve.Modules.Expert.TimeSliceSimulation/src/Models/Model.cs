/*
 * Defines how each time-slice simulation output is recorded and how long each slice lasts, plus a
 * holder that pairs an output name with its record choice and dataset; both enums are shown
 * through their Description text.
 */
using RSMinerve.Base.Converters;
using RSMinerve.DB;
using System.ComponentModel;

namespace RSMinerve.Modules.Expert.TimeSliceSimulation.Models
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum TimeSliceOutputRecord { [Description("Each simulation")]EachSimulation = 0, [Description("Combined simulations")]CombinedSimulations = 1, [Description("Nothing")]Nothing }
    public class TimeSliceSimulationOutput
    {
        public TimeSliceSimulationOutput(string name)
        {
            Name = name;
            // A new output records nothing until Record is set.
            Record = TimeSliceOutputRecord.Nothing;
        }
        public string Name { get; private set; }
        public TimeSliceOutputRecord Record { get; set; }
        /// <summary>
        /// The constructor leaves Dataset null until it is assigned.
        /// </summary>
        public Dataset Dataset {get;set;}
    }
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum TimeSliceDurationEnum
    {
        [Description("Annually")]
        Annually = 0,
        [Description("Monthly")]
        Monthly = 1,
        [Description("Weekly")]
        Weekly = 2,
        [Description("Daily")]
        Daily = 3
    }

}
