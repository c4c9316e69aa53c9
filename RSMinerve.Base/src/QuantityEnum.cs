/*
 * Lists physical quantity kinds, each with a display text read by EnumDescriptionConverter.
 * Several members share names and texts with CategoryEnum, but the two enums number them
 * differently. For example, Flow is 2 in CategoryEnum and 7 here, so casting between the two enums
 * does not keep the meaning.
 */
using System.ComponentModel;

using RSMinerve.Base.Converters;


namespace RSMinerve.Base
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum QuantityEnum
    {
        [Description("")]
        None,
        [Description("Length")]
        Length,
        [Description("Area")]
        Area,
        [Description("Volume")]
        Volume,
        [Description("Time")]
        Time,
        [Description("Frequency")]
        Frequency,
        [Description("Velocity")]
        Velocity,
        /// <summary>
        /// The member name Flow differs from its text, so the converter parses both "Flow" and
        /// "Volumetric flow" to this member.
        /// </summary>
        [Description("Volumetric flow")]
        Flow,
        [Description("Acceleration")]
        Acceleration,
        [Description("Wavenumber")]
        Wavenumber,
        [Description("Area density")]
        AreaDensity,
        [Description("Specific volume")]
        SpecificVolume,
        [Description("Specific energy")]
        SpecificEnergy,
        [Description("Energy density")]
        EnergyDensity,
        [Description("Surface tension")]
        SurfaceTension,
        [Description("Heat flux")]
        HeatFlux,
        [Description("Kinematic viscosity")]
        KinematicViscosity,
        [Description("Dynamic viscosity")]
        DynamicViscosity,
        [Description("Mass")]
        Mass,
        [Description("Temperature")]
        Temperature,
        /// <summary>
        /// Both "Mole" and "Amount of substance" parse to this member, since the converter matches
        /// either the name or the description.
        /// </summary>
        [Description("Amount of substance")]
        Mole,
        [Description("Angle")]
        Angle,
        [Description("True/False")]
        TrueFalse,
        [Description("State")]
        State,
        [Description("Power")]
        Power,
        [Description("Energy")]
        Energy,
        [Description("Rate")]
        Rate,
        [Description("Altitude")]
        Altitude,
        [Description("Humidity")]
        Humidity,
        [Description("Radiance")]
        Radiance,
        [Description("Specific flow")]
        SpecificFlow,
        [Description("Quantity")]
        Quantity,
        [Description("Intensity gradient")]
        IntensityGradient,
        [Description("Altitudinal gradient")]
        AltitudinalGradient,
        [Description("Percentage")]
        Percentage,
        [Description("Water level variation")]
        WaterLevelVariation,
        [Description("Flow variation")]
        FlowVariation
    }
}
