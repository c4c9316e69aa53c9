using RSMinerve.Base.Converters;
using System.ComponentModel;
namespace RSMinerve.RS.Tools.StochasticSimulation
{
    /// <summary>
    /// Uniform is 0, the default when unset. Customized is the only entry that names no standard
    /// distribution.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    /// <summary>
    /// Enumeration of the type of distribution to use to modify the input or parameters files
    /// </summary>
    public enum DistributionsTypeEnum
    {
        [Description("Uniform")]
        Uniform,
        [Description("Normal")]
        Normal,
        [Description("Exponential")]
        Exponential,
        [Description("Log-Normal")]
        LogNormal,
        [Description("Customized")]
        Customized,
        [Description("Custom")]
        Custom
    }
}
