/*
 * Provides a shared table of measurement units and converts values between two units of the same
 * quantity. Each entry gives a unit's label, its enum value, its quantity, and a Scale and Shift
 * relative to that quantity's reference unit, which is listed with scale 1 and shift 0. The three
 * Convert overloads look up the base and target entries by enum and require the target to share
 * the base's quantity. They then map each value back to the reference unit and out to the target.
 * The double overload throws when a lookup fails, while the array and point overloads return their
 * input unchanged.
 */
using RSMinerve.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// The class is itself the list of entries, so callers can enumerate or change it. The
    /// constructor fills it, and every lookup scans it in full.
    /// </summary>
    public sealed class Units : List<UnitConversion>
    {
        /// <summary>
        /// Holds the shared instance in a nested class so that it is built only when Instance is
        /// first read.
        /// </summary>
        private class UnitsCreator
        {
            /// <summary>
            /// The empty static constructor makes the runtime initialise the instance field only
            /// when this nested class is first accessed, not at some earlier point.
            /// </summary>
            static UnitsCreator()
            {

            }

            internal static readonly Units instance = new Units();
        }

        public static Units Instance
        {
            get
            {
                return UnitsCreator.instance;
            }
        }

        /// <summary>
        /// The constructor is public, so besides the shared instance any caller can build a
        /// separate, fully populated table. Each entry means: value in this unit = value in
        /// reference unit × Scale + Shift. For example, 1 m equals 0.001 km and 100 cm.
        /// </summary>
        public Units()
        {
            Add(new UnitConversion("-", 1, 0, UnitEnum.None, QuantityEnum.None));
            Add(new UnitConversion("m", 1, 0, UnitEnum.Meters, QuantityEnum.Length));
            Add(new UnitConversion("km", 0.001, 0, UnitEnum.Kilometers, QuantityEnum.Length));
            Add(new UnitConversion("cm", 100, 0, UnitEnum.Centimeters, QuantityEnum.Length));
            Add(new UnitConversion("mm", 1000, 0, UnitEnum.Millimeters, QuantityEnum.Length));
            Add(new UnitConversion("in", 39.3700787, 0, UnitEnum.Inch, QuantityEnum.Length));
            Add(new UnitConversion("ft", 3.280839895, 0, UnitEnum.Foot, QuantityEnum.Length));
            Add(new UnitConversion("yd", 1.0936132983, 0, UnitEnum.Yard, QuantityEnum.Length));
            Add(new UnitConversion("mi", 0.00062137119224, 0, UnitEnum.Mile, QuantityEnum.Length));

            Add(new UnitConversion("m2", 1, 0, UnitEnum.SquaredMeters, QuantityEnum.Area));
            Add(new UnitConversion("ha", 0.0001, 0, UnitEnum.Hectares, QuantityEnum.Area));
            Add(new UnitConversion("km2", 0.000001, 0, UnitEnum.SquaredKilometers, QuantityEnum.Area));
            Add(new UnitConversion("ft2", 10.763910417, 0, UnitEnum.SquaredFoot, QuantityEnum.Area));
            Add(new UnitConversion("acre", 0.00024710538147, 0, UnitEnum.Acre, QuantityEnum.Area));

            Add(new UnitConversion("hm3", 0.000001, 0, UnitEnum.CubicHectoMeters, QuantityEnum.Volume));
            Add(new UnitConversion("m3", 1, 0, UnitEnum.CubicMeters, QuantityEnum.Volume));
            Add(new UnitConversion("l", 1000, 0, UnitEnum.Liters, QuantityEnum.Volume));
            Add(new UnitConversion("gal", 264.17205236, 0, UnitEnum.Gallon, QuantityEnum.Volume));
            Add(new UnitConversion("ft3", 35.314666721, 0, UnitEnum.CubicFoot, QuantityEnum.Volume));
            Add(new UnitConversion("acre ft", 0.00081071318212, 0, UnitEnum.AcreFoot, QuantityEnum.Volume));

            Add(new UnitConversion("s", 1, 0, UnitEnum.Seconds, QuantityEnum.Time));
            Add(new UnitConversion("min", 0.0166666666666666, 0, UnitEnum.Minutes, QuantityEnum.Time));
            Add(new UnitConversion("h", 0.000277777777777778, 0, UnitEnum.Hours, QuantityEnum.Time));
            Add(new UnitConversion("d", 0.0000115740740740741, 0, UnitEnum.Days, QuantityEnum.Time));

            Add(new UnitConversion("1/s", 1, 0, UnitEnum.PerSecond, QuantityEnum.Frequency));
            Add(new UnitConversion("1/d", 86400, 0, UnitEnum.PerDay, QuantityEnum.Frequency));

            Add(new UnitConversion("m/s", 1, 0, UnitEnum.MetersPerSecond, QuantityEnum.Velocity));
            Add(new UnitConversion("mm/h", 3600000, 0, UnitEnum.MillimetersPerHour, QuantityEnum.Velocity));
            Add(new UnitConversion("mm/d", 86400000, 0, UnitEnum.MillimetersPerDay, QuantityEnum.Velocity));
            Add(new UnitConversion("mm/10 min", 600000, 0, UnitEnum.MillimetersPer10Minutes, QuantityEnum.Velocity));
            Add(new UnitConversion("m/h", 3600, 0, UnitEnum.MetersPerHour, QuantityEnum.Velocity));
            Add(new UnitConversion("m/d", 86400, 0, UnitEnum.MetersPerDay, QuantityEnum.Velocity));
            Add(new UnitConversion("in/h", 141732.28346, 0, UnitEnum.InchPerHour, QuantityEnum.Velocity));
            Add(new UnitConversion("in/d", 3401574.8032, 0, UnitEnum.InchPerDay, QuantityEnum.Velocity));
            Add(new UnitConversion("ft/s", 3.28084, 0, UnitEnum.FootPerSecond, QuantityEnum.Velocity));
            Add(new UnitConversion("mph", 2.2369362921, 0, UnitEnum.MilePerHour, QuantityEnum.Velocity));

            Add(new UnitConversion("l/s", 1000, 0, UnitEnum.LitersPerSecond, QuantityEnum.Flow));
            Add(new UnitConversion("m3/s", 1, 0, UnitEnum.CubicMetersPerSecond, QuantityEnum.Flow));
            Add(new UnitConversion("m3/h", 3600, 0, UnitEnum.CubicMetersPerHour, QuantityEnum.Flow));
            Add(new UnitConversion("hm3/d", 0.0864, 0, UnitEnum.CubicHectoMetersPerDay, QuantityEnum.Flow));
            Add(new UnitConversion("cfs", 35.314666213, 0, UnitEnum.CubicFootPerSecond, QuantityEnum.Flow));
            Add(new UnitConversion("gpm", 15850.323141, 0, UnitEnum.GallonPerMinute, QuantityEnum.Flow));
            Add(new UnitConversion("gpd", 22824465.323904, 0, UnitEnum.GallonPerDay, QuantityEnum.Flow));

            Add(new UnitConversion("m/s2", 1, 0, UnitEnum.MetersPerSquaredSecond, QuantityEnum.Acceleration));

            Add(new UnitConversion("1/m2", 1, 0, UnitEnum.PerSquaredMeter, QuantityEnum.AreaDensity));
            Add(new UnitConversion("1/ha", 10000, 0, UnitEnum.PerHectare, QuantityEnum.AreaDensity));
            Add(new UnitConversion("1/km2", 1000000, 0, UnitEnum.PerSquaredKilometer, QuantityEnum.AreaDensity));
            Add(new UnitConversion("1/acre", 4046.856422353577, 0, UnitEnum.PerAcre, QuantityEnum.AreaDensity));

            Add(new UnitConversion("m3/kg", 1, 0, UnitEnum.CubicMetersPerKilogram, QuantityEnum.SpecificVolume));
            Add(new UnitConversion("ft3/lbm", 16.01846353, 0, UnitEnum.CubicFootPerPound, QuantityEnum.SpecificVolume));

            Add(new UnitConversion("kg", 1, 0, UnitEnum.Kilograms, QuantityEnum.Mass));
            Add(new UnitConversion("g", 1000, 0, UnitEnum.Grams, QuantityEnum.Mass));
            Add(new UnitConversion("lbm", 2.2046226218, 0, UnitEnum.Pound, QuantityEnum.Mass));

            // Temperature uses Shift as well as Scale, with °C as the reference: °F = °C × 1.8 +
            // 32 and K = °C + 273.15.
            Add(new UnitConversion("°C", 1, 0, UnitEnum.DegreeCelsius, QuantityEnum.Temperature));
            Add(new UnitConversion("°F", 1.8, 32, UnitEnum.DegreeFarenheit, QuantityEnum.Temperature));
            Add(new UnitConversion("K", 1, 273.15, UnitEnum.Kelvin, QuantityEnum.Temperature));

            Add(new UnitConversion("1-True, 0-False", 1, 0, UnitEnum.TrueFalse, QuantityEnum.TrueFalse));

            Add(new UnitConversion("W", 1, 0, UnitEnum.Watt, QuantityEnum.Power));
            Add(new UnitConversion("kW", 0.001, 0, UnitEnum.Kilowatt, QuantityEnum.Power));
            Add(new UnitConversion("MW", 0.000001, 0, UnitEnum.Megawatt, QuantityEnum.Power));
            Add(new UnitConversion("GW", 0.000000001, 0, UnitEnum.Gigawatt, QuantityEnum.Power));

            Add(new UnitConversion("Wh", 1, 0, UnitEnum.WattHour, QuantityEnum.Energy));
            Add(new UnitConversion("kWh", 0.001, 0, UnitEnum.Kilowatthour, QuantityEnum.Energy));
            Add(new UnitConversion("MWh", 0.000001, 0, UnitEnum.Megawatthour, QuantityEnum.Energy));
            Add(new UnitConversion("GWh", 0.000000001, 0, UnitEnum.Gigawatthour, QuantityEnum.Energy));
            // Joule sits in the energy group with Wh as the reference, so 1 Wh corresponds to 3600
            // J.
            Add(new UnitConversion("J", 3600, 0, UnitEnum.Joule, QuantityEnum.Energy));

            // Altitude units reuse the length factors but form their own quantity. Because the
            // target must share the base's quantity, masl cannot be converted to m or ft.
            Add(new UnitConversion("masl", 1, 0, UnitEnum.MetersAboveSeaLevel, QuantityEnum.Altitude));
            Add(new UnitConversion("fasl", 3.280839895, 0, UnitEnum.FeetAboveSeaLevel, QuantityEnum.Altitude));

            Add(new UnitConversion("1/m", 1, 0, UnitEnum.PerMeter, QuantityEnum.Wavenumber));
            Add(new UnitConversion("1/mm", 0.001, 0, UnitEnum.PerMillimeter, QuantityEnum.Wavenumber));
            Add(new UnitConversion("1/km", 1000, 0, UnitEnum.PerKilometer, QuantityEnum.Wavenumber));

            // These entries share QuantityEnum.None with "-", and all have scale 1 and shift 0.
            // Converting between any of them is therefore allowed and leaves the value unchanged.
            Add(new UnitConversion("(?)", 1, 0, UnitEnum.Undefined, QuantityEnum.None));
            Add(new UnitConversion("mm/°C/d", 1, 0, UnitEnum.MillimetersPerDegreePerDay, QuantityEnum.None));
            Add(new UnitConversion("mm/W/d", 1, 0, UnitEnum.MillimetersPerWattPerDay, QuantityEnum.None));
            Add(new UnitConversion("°C/m", 1, 0, UnitEnum.TemperatureGradient, QuantityEnum.None));
            Add(new UnitConversion("m1/3/s", 1, 0, UnitEnum.StricklerUnit, QuantityEnum.None));

            Add(new UnitConversion("m3/s2", 1, 0, UnitEnum.CubicMetersPerSquaredSecond, QuantityEnum.FlowVariation));
            Add(new UnitConversion("m3/s/h", 3600, 0, UnitEnum.CubicMetersPerSecondPerHour, QuantityEnum.FlowVariation));
            Add(new UnitConversion("m3/s/d", 86400, 0, UnitEnum.CubicMetersPerSecondPerDay, QuantityEnum.FlowVariation));
        }

        // To convert to final unit that comes from the console
        public double Convert(double value, UnitEnum baseUnit, UnitEnum targetUnit)
        {
            // Equal units return the input at once, before any lookup, so this succeeds even for a
            // unit absent from the table.
            if (baseUnit == targetUnit) return value;

            List<UnitConversion> temp = (from u in this
                                         where u.Unit == baseUnit
                                         select u).ToList<UnitConversion>();
            // The base unit must match exactly one entry; zero or several matches throw.
            if (temp.Count != 1) throw new InvalidOperationException("Invalid base unit");

            UnitConversion uconvertionBase = temp.First<UnitConversion>();

            // The target is searched only within the base unit's quantity. Meters to Seconds, for
            // example, finds nothing and throws "Invalid target unit".
            temp = (from u in this
                    where u.Type == uconvertionBase.Type & u.Unit == targetUnit
                    select u).ToList<UnitConversion>();

            if (temp.Count != 1) throw new InvalidOperationException("Invalid target unit");

            UnitConversion uconvertionTarget = temp.First<UnitConversion>();

            if (uconvertionTarget.Unit == uconvertionBase.Unit) return value;

            double valueConverted;

            // All units for now fit this simple conversion
            valueConverted = (value - uconvertionBase.Shift) / uconvertionBase.Scale * uconvertionTarget.Scale + uconvertionTarget.Shift;

            return valueConverted;
        }

        // To convert to final unit that comes from the console
        public float[] Convert(float[] values, UnitEnum baseUnit, UnitEnum targetUnit)
        {
            // A null array passes through as null. Equal units return the same array instance
            // rather than a copy.
            if (values == null) return null;
            if (baseUnit == targetUnit) return values;

            IEnumerable<UnitConversion> tempX = from u in this
                                                where u.Unit == baseUnit
                                                select u;

            IList<UnitConversion> tempX2 = tempX as IList<UnitConversion> ?? tempX.ToList();

            // Unlike the double overload, an unknown base unit or a target outside its quantity
            // does not throw. The input array is returned unconverted, so the result alone does
            // not show whether conversion happened.
            if (tempX2.Count != 1) return values;

            UnitConversion uconvertionBase = tempX2.First<UnitConversion>();

            IEnumerable<UnitConversion> tempY = from u in this
                                                where u.Type == uconvertionBase.Type & u.Unit == targetUnit
                                                select u;

            IList<UnitConversion> tempY2 = tempY as IList<UnitConversion> ?? tempY.ToList();

            if (tempY2.Count != 1) return values;

            UnitConversion uconvertionTarget = tempY2.First<UnitConversion>();

            if (uconvertionTarget.Unit == uconvertionBase.Unit)
            {
                return values;
            }

            // Results go into a new array, leaving the caller's array untouched. Each element uses
            // the same reference-then-target formula as the double overload.
            float[] valuesConverted = new float[values.Length];
            // All units for now fit this simple conversion
            for (int i = 0; i < values.Length; i++)
            {
                valuesConverted.SetValue((float)((values[i] - uconvertionBase.Shift) / uconvertionBase.Scale * uconvertionTarget.Scale + uconvertionTarget.Shift), i);
            }

            return valuesConverted;
        }

        // To convert to final unit that comes from the console
        public Points Convert(Points points, UnitEnum baseXUnit, UnitEnum targetXUnit, UnitEnum baseYUnit, UnitEnum targetYUnit)
        {
            // Null passes through as null. X and Y are converted independently, each only when its
            // base and target units differ.
            if (points == null) return null;

            bool convertX = true, convertY = true;

            if (baseXUnit == targetXUnit) convertX = false;
            if (baseYUnit == targetYUnit) convertY = false;

            // When neither axis changes, the same Points instance is returned, not a copy.
            if (!convertX & !convertY) return points;

            // All four lookups run even for an axis that stays unchanged. If any of the four units
            // is missing from the table, or a target lies outside its base's quantity, the
            // original points are returned with neither axis converted.
            IEnumerable<UnitConversion> tempX = from ux in this
                                                where ux.Unit == baseXUnit
                                                select ux;

            IList<UnitConversion> tempX2 = tempX as IList<UnitConversion> ?? tempX.ToList();

            if (tempX2.Count != 1) return points;

            UnitConversion uconvertionBaseX = tempX2.First<UnitConversion>();

            IEnumerable<UnitConversion> tempY = from ux in this
                                                where ux.Type == uconvertionBaseX.Type
                                                      & ux.Unit == targetXUnit
                                                select ux;

            IList<UnitConversion> tempY2 = tempY as IList<UnitConversion> ?? tempY.ToList();

            if (tempY2.Count != 1) return points;

            UnitConversion uconvertionTargetX = tempY2.First<UnitConversion>();

            IEnumerable<UnitConversion> tempBaseY = from uy in this
                                                    where uy.Unit == baseYUnit
                                                    select uy;

            IList<UnitConversion> tempBaseY2 = tempBaseY as IList<UnitConversion> ?? tempBaseY.ToList();

            if (tempBaseY2.Count != 1) return points;

            UnitConversion uconvertionBaseY = tempBaseY2.First<UnitConversion>();

            IEnumerable<UnitConversion> tempTargetY = from uy in this
                                                      where uy.Type == uconvertionBaseY.Type
                                                            & uy.Unit == targetYUnit
                                                      select uy;

            IList<UnitConversion> tempTargetY2 = tempTargetY as IList<UnitConversion> ?? tempTargetY.ToList();

            if (tempTargetY2.Count != 1) return points;

            UnitConversion uconvertionTargetY = tempTargetY2.First<UnitConversion>();

            // A new Points collection receives the results in the original order; the input
            // collection is not modified.
            Points pointsConverted = new Points();

            // All units for now fit this simple conversion
            for (int i = 0; i < points.Count; i++)
            {
                double x;
                // An axis with equal base and target units copies its coordinate as is.
                if (convertX)
                {
                    x = (points.ElementAt<Point>(i).X - uconvertionBaseX.Shift) / uconvertionBaseX.Scale * uconvertionTargetX.Scale + uconvertionTargetX.Shift;
                }
                else
                {
                    x = points.ElementAt<Point>(i).X;
                }

                double y;
                if (convertY)
                {
                    y = (points.ElementAt<Point>(i).Y - uconvertionBaseY.Shift) / uconvertionBaseY.Scale * uconvertionTargetY.Scale + uconvertionTargetY.Shift;
                }
                else
                {
                    y = points.ElementAt<Point>(i).Y;
                }

                pointsConverted.Add(x, y);
            }

            return pointsConverted;
        }
    }

}
