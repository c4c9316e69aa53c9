/*
 * Every method hands its receiver unchanged to the static method of the same name in RSApplication
 * or EnumDescriptionConverter and returns its result, so both forms always give the same text or
 * value.
 */
using System;
using RSMinerve.Base.Converters;

namespace RSMinerve.Base
{
    /// <summary>
    /// Extension forms of the invariant conversions of RSApplication and of the enum descriptions.
    /// </summary>
    public static class Extensions
    {
        public static string ToInvariantString(this double x)
        {
            return RSApplication.ToInvariantString(x);
        }

        public static string ToInvariantString(this float x)
        {
            return RSApplication.ToInvariantString(x);
        }

        public static string ToInvariantString(this DateTime d)
        {
            return RSApplication.ToInvariantString(d);
        }

        /// <summary>
        /// Adds no checks of its own: null or text that does not parse behaves exactly as in
        /// RSApplication.DoubleFromInvariantString.
        /// </summary>
        public static double DoubleFromInvariantString(this string val)
        {
            return RSApplication.DoubleFromInvariantString(val);
        }

        public static float SingleFromInvariantString(this string val)
        {
            return RSApplication.SingleFromInvariantString(val);
        }

        public static DateTime DateFromInvariantString(this string d)
        {
            return RSApplication.DateFromInvariantString(d);
        }

        public static string GetEnumDescription(this Enum value)
        {
            return EnumDescriptionConverter.GetEnumDescription(value);
        }
    }
}
