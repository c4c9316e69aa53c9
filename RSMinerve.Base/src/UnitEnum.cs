/*
 * Defines the units a time series can carry, as returned by ITimeSeries.Unit. Each member is
 * tagged with a DescriptionAttribute giving its short display text, such as "m3/s" or "°C". The
 * enum holds no logic of its own, and the text is read only by code that looks up the attribute.
 * TypeConverterAttribute binds the type to EnumDescriptionConverter, so component-model lookups
 * such as TypeDescriptor.GetConverter(typeof(UnitEnum)) return that converter instead of the
 * default enum converter.
 */
using RSMinerve.Base.Converters;
using System.ComponentModel;

namespace RSMinerve.Base
{
    /// <summary>
    /// No member sets an explicit value, so each takes its position counting from zero: None is 0,
    /// Undefined is 1, Meters is 2, and so on. Adding, removing or reordering a member anywhere but
    /// the end renumbers every member after it. That changes the meaning of any unit stored or
    /// exchanged as a plain integer, so new units belong after RadiansPerSecond.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum UnitEnum
    {
        /// <summary>
        /// None is 0, so it is also the value of default(UnitEnum) and of any UnitEnum field that
        /// was never assigned. It is a separate member from Undefined.
        /// </summary>
        [Description("-")]
        None,
        [Description("(?)")]
        Undefined,
        [Description("m")]
        Meters,
        [Description("cm")]
        Centimeters,
        [Description("mm")]
        Millimeters,
        [Description("km")]
        Kilometers,
        [Description("in")]
        Inch,
        [Description("ft")]
        Foot,
        [Description("yd")]
        Yard,
        [Description("mi")]
        Mile,
        [Description("l/s")]
        LitersPerSecond,
        [Description("m3/s")]
        CubicMetersPerSecond,
        [Description("m3/h")]
        CubicMetersPerHour,
        [Description("hm3/d")]
        CubicHectoMetersPerDay,
        [Description("cfs")]
        CubicFootPerSecond,
        [Description("gpm")]
        GallonPerMinute,
        [Description("gpd")]
        GallonPerDay,
        /// <summary>
        /// MetersAboveSeaLevel is its own member apart from Meters, even though both use the metre.
        /// An equality check on units therefore treats an elevation and a length as different
        /// units.
        /// </summary>
        [Description("masl")]
        MetersAboveSeaLevel,
        [Description("fasl")]
        FeetAboveSeaLevel,
        [Description("°C")]
        DegreeCelsius,
        [Description("°F")]
        DegreeFarenheit,
        [Description("m/s")]
        MetersPerSecond,
        [Description("%")]
        Percent,
        [Description("Wh/m2")]
        WattHourPerSquaredMeter,
        [Description("W/m2")]
        WattPerSquaredMeter,
        [Description("W")]
        Watt,
        [Description("kW")]
        Kilowatt,
        [Description("MW")]
        Megawatt,
        [Description("GW")]
        Gigawatt,
        [Description("Wh")]
        WattHour,
        [Description("J")]
        Joule,
        [Description("kWh")]
        Kilowatthour,
        [Description("MWh")]
        Megawatthour,
        [Description("GWh")]
        Gigawatthour,
        /// <summary>
        /// This description contains a space, so code that splits or parses display text cannot
        /// assume each unit symbol is a single token.
        /// </summary>
        [Description("mm/10 min")]
        MillimetersPer10Minutes,
        [Description("mm/h")]
        MillimetersPerHour,
        [Description("mm/d")]
        MillimetersPerDay,
        [Description("m/h")]
        MetersPerHour,
        [Description("m/d")]
        MetersPerDay,
        [Description("in/h")]
        InchPerHour,
        [Description("in/d")]
        InchPerDay,
        [Description("ft/s")]
        FootPerSecond,
        [Description("mph")]
        MilePerHour,
        [Description("°C/d")]
        DegreeCelciusPerDay,
        [Description("%/d")]
        PercentPerDay,
        [Description("K")]
        Kelvin,
        [Description("m3/s/km2")]
        CubicMetersPerSecondPerKm2,
        /// <summary>
        /// TrueFalse and OnOff mark series holding encoded flags rather than a physical quantity.
        /// Their descriptions spell out the 1/0 mapping instead of giving a symbol.
        /// </summary>
        [Description("1-True, 0-False")]
        TrueFalse,
        [Description("1-On, 0-Off")]
        OnOff,
        [Description("m2")]
        SquaredMeters,
        [Description("ha")]
        Hectares,
        [Description("km2")]
        SquaredKilometers,
        [Description("ft2")]
        SquaredFoot,
        [Description("acre")]
        Acre,
        [Description("hm3")]
        CubicHectoMeters,
        [Description("m3")]
        CubicMeters,
        [Description("l")]
        Liters,
        [Description("ft3")]
        CubicFoot,
        [Description("gal")]
        Gallon,
        [Description("acre ft")]
        AcreFoot,
        [Description("s")]
        Seconds,
        [Description("min")]
        Minutes,
        [Description("h")]
        Hours,
        [Description("d")]
        Days,
        [Description("m/s/m")]
        MetersPerSecondGradient,
        [Description("m/d/m")]
        MetersPerDayGradient,
        [Description("m/year/m")]
        MetersPerYearGradient,
        [Description("°C/m")]
        TemperatureGradient,
        [Description("m1/3/s")]
        StricklerUnit,
        [Description("mm/°C/d")]
        MillimetersPerDegreePerDay,
        [Description("mm/W/d")]
        MillimetersPerWattPerDay,
        [Description("1/s")]
        PerSecond,
        [Description("1/d")]
        PerDay,
        [Description("s/m")]
        SecondsPerMeter,
        [Description("d/mm")]
        DaysPerMillimeter,
        [Description("m/s2")]
        MetersPerSquaredSecond,
        [Description("1/m2")]
        PerSquaredMeter,
        [Description("1/ha")]
        PerHectare,
        [Description("1/km2")]
        PerSquaredKilometer,
        [Description("1/acre")]
        PerAcre,
        [Description("1/m")]
        PerMeter,
        [Description("1/km")]
        PerKilometer,
        [Description("1/mm")]
        PerMillimeter,
        [Description("m3/kg")]
        CubicMetersPerKilogram,
        [Description("ft3/lbm")]
        CubicFootPerPound,
        [Description("kg")]
        Kilograms,
        [Description("g")]
        Grams,
        [Description("lbm")]
        Pound,
        [Description("m2/s")]
        SquaredMeterPerSecond,
        [Description("m3/s2")]
        CubicMetersPerSquaredSecond,
        [Description("m3/s/h")]
        CubicMetersPerSecondPerHour,
        [Description("m3/s/d")]
        CubicMetersPerSecondPerDay,
        /// <summary>
        /// The currency member names are three-letter codes, and most descriptions repeat the name.
        /// EUR is the exception: its description is "Euro", which is also the prefix used by
        /// EuroPerKilowatthour and EuroPerHour.
        /// </summary>
        [Description("Euro")]
        EUR,
        [Description("CHF")]
        CHF,
        [Description("GBP")]
        GBP,
        [Description("USD")]
        USD,
        [Description("CNY")]
        CNY,
        [Description("PEN")]
        PEN,  
        [Description("Euro/kWh")]
        EuroPerKilowatthour,
        [Description("Euro/h")]
        EuroPerHour,
        [Description("rpm")]
        RevolutionsPerMinute,
        /// <summary>
        /// With implicit numbering, this final member has the highest value.
        /// </summary>
        [Description("rad/s")]
        RadiansPerSecond
    }
}
