/*
 * Distinguishes input series from output series, with display texts handled by
 * EnumDescriptionConverter.
 */
using System.ComponentModel;

using RSMinerve.Base.Converters;

namespace RSMinerve.Base
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum SeriesTypeEnum
    {
        [Description("Inputs")]
        Inputs,
        [Description("Outputs")]
        Outputs
    }
}
