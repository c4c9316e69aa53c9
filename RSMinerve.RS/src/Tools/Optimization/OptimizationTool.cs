using RSMinerve.Base.Converters;
using System.ComponentModel;
namespace RSMinerve.RS.Tools.Optimization
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    /// <summary>
    /// Enumeration of the different ways to take a value from a time series ("Min", "Max", etc.)
    /// </summary>
    public enum ValuesFunctionTypeEnum
    {
        //Functions for extracting data from time serie
        [Description("Min")]
        Min,
        [Description("Max")]
        Max,
        [Description("Average")]
        Average,
        /// <summary>
        /// The text reads "Kᵗʰ date", so this choice needs an index K that the enum itself does not
        /// carry.
        /// </summary>
        [Description("Kᵗʰ date")]
        Date
    }
    [TypeConverter(typeof(EnumDescriptionConverter))]
    /// <summary>
    /// Enumeration of the type of optimization ("Minimization" or "Maximization)
    /// </summary>
    public enum ObjFuncModeEnum
    {
        /// <summary>
        /// Minimize is 0, the default of an unset field.
        /// </summary>
        [Description("Minimize")]
        Minimize,
        [Description("Maximize")]
        Maximize
    }
}
