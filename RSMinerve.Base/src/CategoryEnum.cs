/*
 * Lists the measurement categories a value can belong to, each paired with a display text through
 * DescriptionAttribute. The TypeConverter attribute makes TypeDescriptor users such as property
 * grids show and parse those texts instead of member names. CategoryUnits maps each category to
 * the units offered for it.
 */
using System;
using System.ComponentModel;

using RSMinerve.Base.Converters;

namespace RSMinerve.Base
{
    /// <summary>
    /// EnumDescriptionConverter turns a value into its Description text and parses either that text
    /// or the exact member name back, so changing a Description text changes which strings parse to
    /// a member.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum CategoryEnum
    {
        [Description("No category")]
        None,
        [Description("Undefined")]
        Undefined,
        [Description("Flow")]
        Flow,
        [Description("Height")]
        Height,
        [Description("Precipitation")]
        Precipitation,
        [Description("Volume")]
        Volume,
        /// <summary>
        /// The member name differs from its text, so name lookups need "ETP" and description
        /// lookups need "Evapotranspiration"; both parse to this member through the converter.
        /// </summary>
        [Description("Evapotranspiration")]
        ETP,
        [Description("Time")]
        Time,
        [Description("True/False")]
        TrueFalse,
        [Description("State")]
        State,
        [Description("Temperature")]
        Temperature,
        [Description("To be defined")]
        ToBeDefined,
        [Description("Datetime")]
        DateTime,
        [Description("Power")]
        Power,
        [Description("Rate")]
        Rate,
        [Description("Surface")]
        Surface,
        [Description("Altitude")]
        Altitude,
        [Description("Velocity")]
        Velocity,
        [Description("Humidity")]
        Humidity,
        [Description("Snow depth")]
        SnowDepth,
        [Description("Radiance")]
        Radiance,
        [Description("Cumulative precipitation")]
        CumulativePrecipitation,
        [Description("Specific flow")]
        SpecificFlow,
        [Description("Length")]
        Length,
        [Description("Width")]
        Width,
        [Description("Diameter")]
        Diameter,
        [Description("Kinematic viscosity")]
        KinematicViscosity,
        [Description("Dynamic viscosity")]
        DynamicViscosity,
        [Description("Roughness")]
        Roughness,
        [Description("Performance")]
        Performance,
        [Description("Friction factor")]
        Frictionfactor,
        [Description("Quantity")]
        Quantity,
        [Description("Currency")]
        Currency,
        /// <summary>
        /// Parsing by member name needs exactly this spelling, while the description text is
        /// matched separately.
        /// </summary>
        [Description("Electricity price")]
        ElectrityPrice,
        [Description("Revenue")]
        Revenue,
        [Description("Energy")]
        Energy,
        [Description("Intensity gradient")]
        IntensityGradient,
        [Description("Altitudinal gradient")]
        AltitudinalGradient,
        [Description("Percentage")]
        Percentage,
        [Description("Water level variation")]
        WaterLevelVariation,
        [Description("Flow variation")]
        FlowVariation,
        [Description("Rotational speed")]
        RotationalSpeed,
        [Description("Precipitation height")]
        PrecipitationHeight
    }
}
