/*
 * Time-step units as an enum, each member tagged with a short text label; the attribute below
 * attaches EnumDescriptionConverter for conversion.
 */
using System.ComponentModel;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum DtTypeEnum
    {
        /// <summary>
        /// Explicit numbers keep each unit's integer value fixed even if members are reordered.
        /// </summary>
        [Description("sec")]
        Seconds = 0,
        [Description("min")]
        Minutes = 1,
        [Description("hour")]
        Hours = 2,
        [Description("day")]
        Days = 3,
        [Description("month")]
        Months = 4,
        [Description("year")]
        Years = 5
    }
}
