/*
 * Choices for how a forecast output is recorded, with display text supplied through
 * EnumDescriptionConverter.
 */
using RSMinerve.Base.Converters;
using System.ComponentModel;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum ForecastOutputRecord
    {
        [Description("Each simulation")]
        EachSimulation = 0,

        [Description("Combined simulations")]
        CombinedSimulations = 1,

        /// <summary>
        /// ForecastSimulationOutput starts every new instance with this value.
        /// </summary>
        [Description("Nothing")]
        Nothing = 2
    }

}
