/*
 * Two interpolation choices, each carrying display text in a Description attribute.
 */
using System.ComponentModel;

namespace RSMinerve.DotSpatialC
{
    public enum InterpolationMethod
    {
        [Description("Equal Interval")] EqualInterval = 1,
        [Description("Quantile")] Quantile = 5
    }
}
