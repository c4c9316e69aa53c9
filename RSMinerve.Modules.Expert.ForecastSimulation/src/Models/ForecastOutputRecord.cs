/*
 * Lists what forecast simulation output is recorded: each simulation separately, the simulations
 * combined, or nothing.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Models
{
    using RSMinerve.Base;
    using System.ComponentModel;

    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum ForecastOutputRecord
    {
        [Description("Each simulation")] EachSimulation = 0,
        [Description("Combined simulations")] CombinedSimulations = 1,
        [Description("Nothing")] Nothing = 2
    }
}
