/*
 * Categories a single forecast evaluation can fall into, with explicit values 0 to 5. Each short
 * description is shown through EnumDescriptionConverter.
 */
using System.ComponentModel;
using RSMinerve.Base.Converters;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum ForecastEvaluationEnum
    {
        [Description("C")]
        TrueNegative = 0,
        [Description("H")]
        TruePositive = 1,
        [Description("F")]
        FalsePositive = 2,
        [Description("M")]
        FalseNegative = 3,
        [Description("L")]
        Lag = 4,
        /// <summary>
        /// Has no matching property in IForecastEvaluation.
        /// </summary>
        [Description("")]
        NotEvaluated = 5
    }

}
