/*
 * Lists the outcomes a forecast evaluation can assign; the type-level converter lets the
 * Description strings (single letters, empty for NotEvaluated) stand for the values.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Models
{
    using RSMinerve.Base;
    using System.ComponentModel;

    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum ForecastEvaluationEnum
    {
        [Description("C")] TrueNegative = 0,
        [Description("H")] TruePositive = 1,
        [Description("F")] FalsePositive = 2,
        [Description("M")] FalseNegative = 3,
        [Description("L")] Lag = 4,
        [Description("")] NotEvaluated = 5,

    }
}
