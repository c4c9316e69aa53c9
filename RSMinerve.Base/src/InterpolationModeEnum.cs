/*
 * Names three interpolation choices, each shown and parsed through its Description text by
 * EnumDescriptionConverter.
 */
using System.ComponentModel;

using RSMinerve.Base.Converters;

namespace RSMinerve.Base
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum InterpolationModeEnum
    {
        [Description("Linear")]
        Linear,
        [Description("Constant after")]
        ConstantAfter,
        [Description("Constant before")]
        ConstantBefore
    }
}
