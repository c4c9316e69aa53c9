/*
 * Maps a measurement category to the list of units that may be chosen for it. A single static
 * method switches on the nullable category and appends units in a fixed order, so index 0 of each
 * list always holds the same unit for the same category. A fresh list is built on every call, so a
 * caller may change it without affecting later calls. A null category, and any category with no
 * case of its own, gives an empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace RSMinerve.Base
{
    /// <summary>
    /// Holds no state; every result is rebuilt from the switch on each call.
    /// </summary>
    public static class CategoryUnits
    {
        /// <summary>
        /// Returns the allowed units for a category, e.g. Altitude gives [MetersAboveSeaLevel,
        /// FeetAboveSeaLevel]. Undefined, KinematicViscosity, DynamicViscosity, Performance,
        /// Frictionfactor and Revenue have no case here, so they, null, and any integer cast
        /// outside the enum all yield an empty list.
        /// </summary>
        public static List<UnitEnum> Units(CategoryEnum? category)
        {
            // Created before the null check so that every path, including a null category, returns
            // a non-null list.
            List<UnitEnum> list = new List<UnitEnum>();
            CategoryEnum? categoryEnum = category;
            // HasValue excludes null first, so GetValueOrDefault below always yields the real
            // category and never the default None.
            if (categoryEnum.HasValue)
            {
                // Each case appends its units in a fixed order that depends only on the category,
                // so equal inputs always give equal lists in the same order.
                switch (categoryEnum.GetValueOrDefault())
                {
                    case CategoryEnum.Altitude:
                        {
                            list.Add(UnitEnum.MetersAboveSeaLevel);
                            list.Add(UnitEnum.FeetAboveSeaLevel);
                            break;
                        }
                    case CategoryEnum.CumulativePrecipitation:
                        {
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Inch);
                            break;
                        }
                    // DateTime, None, Quantity, Rate, State and ToBeDefined all return a
                    // one-element list holding UnitEnum.None.
                    case CategoryEnum.DateTime:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.Diameter:
                        {
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Inch);
                            list.Add(UnitEnum.Foot);
                            break;
                        }
                    // ETP and Precipitation offer the same six units in different orders: ETP
                    // starts with millimetres per hour, Precipitation with millimetres per 10
                    // minutes, so their first entries differ.
                    case CategoryEnum.ETP:
                        {
                            list.Add(UnitEnum.MillimetersPerHour);
                            list.Add(UnitEnum.MillimetersPerDay);
                            list.Add(UnitEnum.MillimetersPer10Minutes);
                            list.Add(UnitEnum.MetersPerSecond);
                            list.Add(UnitEnum.InchPerHour);
                            list.Add(UnitEnum.InchPerDay);
                            break;
                        }
                    case CategoryEnum.Flow:
                        {
                            list.Add(UnitEnum.CubicMetersPerSecond);
                            list.Add(UnitEnum.LitersPerSecond);
                            list.Add(UnitEnum.CubicMetersPerHour);
                            list.Add(UnitEnum.CubicHectoMetersPerDay);
                            list.Add(UnitEnum.CubicFootPerSecond);
                            break;
                        }
                    // Height, SnowDepth and PrecipitationHeight all start with metres, centimetres
                    // and millimetres; Height then adds foot before inch, SnowDepth adds inch
                    // before foot, and PrecipitationHeight adds only inch.
                    case CategoryEnum.Height:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Centimeters);
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Foot);
                            list.Add(UnitEnum.Inch);
                            break;
                        }
                    case CategoryEnum.PrecipitationHeight:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Centimeters);
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Inch);
                            break;
                        }
                    // Humidity and Percentage both resolve to the single Percent unit.
                    case CategoryEnum.Humidity:
                        {
                            list.Add(UnitEnum.Percent);
                            break;
                        }
                    case CategoryEnum.Length:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Kilometers);
                            list.Add(UnitEnum.Foot);
                            list.Add(UnitEnum.Yard);
                            list.Add(UnitEnum.Mile);
                            break;
                        }
                    case CategoryEnum.None:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.Power:
                        {
                            list.Add(UnitEnum.Watt);
                            list.Add(UnitEnum.Kilowatt);
                            list.Add(UnitEnum.Megawatt);
                            list.Add(UnitEnum.Gigawatt);
                            break;
                        }
                    case CategoryEnum.Energy:
                        {
                            list.Add(UnitEnum.WattHour);
                            list.Add(UnitEnum.Kilowatthour);
                            list.Add(UnitEnum.Megawatthour);
                            list.Add(UnitEnum.Gigawatthour);
                            list.Add(UnitEnum.Joule);
                            break;
                        }
                    case CategoryEnum.Percentage:
                        {
                            list.Add(UnitEnum.Percent);
                            break;
                        }
                    case CategoryEnum.Precipitation:
                        {
                            list.Add(UnitEnum.MillimetersPer10Minutes);
                            list.Add(UnitEnum.MillimetersPerDay);
                            list.Add(UnitEnum.MillimetersPerHour);
                            list.Add(UnitEnum.MetersPerSecond);
                            list.Add(UnitEnum.InchPerHour);
                            list.Add(UnitEnum.InchPerDay);
                            break;
                        }
                    case CategoryEnum.Quantity:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.Radiance:
                        {
                            list.Add(UnitEnum.WattPerSquaredMeter);
                            break;
                        }
                    case CategoryEnum.Rate:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.SnowDepth:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Centimeters);
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Inch);
                            list.Add(UnitEnum.Foot);
                            break;
                        }
                    // SpecificFlow mixes metres per second, millimetres per day and feet per
                    // second; MetersPerSecond also appears for ETP, Precipitation and
                    // WaterLevelVariation and is the sole unit for Velocity.
                    case CategoryEnum.SpecificFlow:
                        {
                            list.Add(UnitEnum.MetersPerSecond);
                            list.Add(UnitEnum.MillimetersPerDay);
                            list.Add(UnitEnum.FootPerSecond);
                            break;
                        }
                    case CategoryEnum.State:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.Surface:
                        {
                            list.Add(UnitEnum.SquaredMeters);
                            list.Add(UnitEnum.Hectares);
                            list.Add(UnitEnum.SquaredKilometers);
                            list.Add(UnitEnum.SquaredFoot);
                            list.Add(UnitEnum.Acre);
                            break;
                        }
                    case CategoryEnum.Temperature:
                        {
                            list.Add(UnitEnum.DegreeCelsius);
                            list.Add(UnitEnum.DegreeFarenheit);
                            list.Add(UnitEnum.Kelvin);
                            break;
                        }
                    case CategoryEnum.Time:
                        {
                            list.Add(UnitEnum.Seconds);
                            list.Add(UnitEnum.Minutes);
                            list.Add(UnitEnum.Hours);
                            list.Add(UnitEnum.Days);
                            break;
                        }
                    case CategoryEnum.ToBeDefined:
                        {
                            list.Add(UnitEnum.None);
                            break;
                        }
                    case CategoryEnum.TrueFalse:
                        {
                            list.Add(UnitEnum.TrueFalse);
                            break;
                        }
                    case CategoryEnum.Velocity:
                        {
                            list.Add(UnitEnum.MetersPerSecond);
                            break;
                        }
                    // Volume's six units tie with ETP, Precipitation and Currency for the longest
                    // list in this switch.
                    case CategoryEnum.Volume:
                        {
                            list.Add(UnitEnum.CubicMeters);
                            list.Add(UnitEnum.CubicHectoMeters);
                            list.Add(UnitEnum.Liters);
                            list.Add(UnitEnum.CubicFoot);
                            list.Add(UnitEnum.AcreFoot);
                            list.Add(UnitEnum.Gallon);
                            break;
                        }
                    case CategoryEnum.Width:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Foot);
                            break;
                        }
                    // Currency units are currency codes; the electricity price case below offers
                    // only a per-kilowatt-hour euro unit, with no variant for the other five
                    // currencies.
                    case CategoryEnum.Currency:
                        {
                            list.Add(UnitEnum.EUR);
                            list.Add(UnitEnum.CHF);
                            list.Add(UnitEnum.GBP);
                            list.Add(UnitEnum.USD);
                            list.Add(UnitEnum.CNY);
                            list.Add(UnitEnum.PEN);
                            break;
                        }
                    case CategoryEnum.ElectrityPrice:
                        {
                            list.Add(UnitEnum.EuroPerKilowatthour);
                            break;
                        }
                    // IntensityGradient, WaterLevelVariation and FlowVariation each run from a
                    // per-second unit to longer periods; AltitudinalGradient instead starts with
                    // per metre, then per millimetre, then per kilometre.
                    case CategoryEnum.IntensityGradient:
                        {
                            list.Add(UnitEnum.MetersPerSecondGradient);
                            list.Add(UnitEnum.MetersPerDayGradient);
                            list.Add(UnitEnum.MetersPerYearGradient);
                            break;
                        }
                    case CategoryEnum.AltitudinalGradient:
                        {
                            list.Add(UnitEnum.PerMeter);
                            list.Add(UnitEnum.PerMillimeter);
                            list.Add(UnitEnum.PerKilometer);
                            break;
                        }
                    case CategoryEnum.WaterLevelVariation:
                        {
                            list.Add(UnitEnum.MetersPerSecond);
                            list.Add(UnitEnum.MetersPerHour);
                            list.Add(UnitEnum.MetersPerDay);
                            break;
                        }
                    case CategoryEnum.FlowVariation:
                        {
                            list.Add(UnitEnum.CubicMetersPerSquaredSecond);
                            list.Add(UnitEnum.CubicMetersPerSecondPerHour);
                            list.Add(UnitEnum.CubicMetersPerSecondPerDay);
                            break;
                        }
                    case CategoryEnum.RotationalSpeed:
                        {
                            list.Add(UnitEnum.RadiansPerSecond);
                            list.Add(UnitEnum.RevolutionsPerMinute);
                            break;
                        }
                    // Roughness reuses plain length units (metres, millimetres, inches) rather
                    // than a dedicated roughness unit.
                    case CategoryEnum.Roughness:
                        {
                            list.Add(UnitEnum.Meters);
                            list.Add(UnitEnum.Millimeters);
                            list.Add(UnitEnum.Inch);
                            break;
                        }
                }
            }
            // Reached directly when the category is null or has no case above; the switch has no
            // default branch, so those inputs return the empty list made at the top.
            return list;
        }
    }
}
