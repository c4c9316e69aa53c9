using RSMinerve.Base.Converters;
using RSMinerve.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Members have implicit values in declaration order, from Comparator = 0 to SCS = 33.
    /// HydrologicalModels and Rivers cast these values, and RSIIObjectsType matches them, so add
    /// new members only at the end.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    /// <summary>
    /// All types of objects in RS framework
    /// </summary>
    public enum ObjectsType
    {
        [Description("Comparator")]
        Comparator,
        [Description("Diversion")]
        Diversion,
        [Description("GR3")]
        GR3,
        [Description("GR4J")]
        GR4J,
        [Description("Group interface")]
        GroupInterface,
        [Description("GSM")]
        GSM,
        [Description("HBV")]
        HBV,
        /// <summary>
        /// This shares the text "HBV" with the member above, so the description alone cannot tell
        /// HBV from HBV92.
        /// </summary>
        [Description("HBV")]
        HBV92,
        [Description("HQ")]
        HQ,
        [Description("Junction")]
        Junction,
        [Description("Model")]
        Model,
        [Description("Kinematic Wave")]
        Kinematic,
        [Description("Muskingum-Cunge")]
        MuskingumCunge,
        [Description("St-Venant")]
        StVenant,
        [Description("Lag-Time")]
        LagTime,
        [Description("Regulation")]
        Regulation,
        [Description("Reservoir")]
        Reservoir,
        [Description("SAC")]
        SAC,
        [Description("Sensor")]
        Sensor,
        [Description("Snow-SD")]
        SnowSD,
        [Description("SOCONT")]
        SOCONT,
        [Description("Source")]
        Source,
        [Description("State")]
        State,
        [Description("V-Station")]
        Station,
        [Description("SWMM")]
        SWMM,
        [Description("Time series")]
        TimeSerie,
        [Description("Turbine")]
        Turbine,
        /// <summary>
        /// This shares "Turbine" with Turbine above, while TurbineDB has its own text.
        /// </summary>
        [Description("Turbine")]
        TurbineTS,
        [Description("Turbine DB")]
        TurbineDB,
        [Description("StructureEfficiency")]
        StructureEfficiency,
        [Description("Consumer")]
        Consumer,
        [Description("Hydropower")]
        Hydropower,
        [Description("Planner")]
        Planner,
        [Description("SCS")]
        SCS
    }
    /// <summary>
    /// Flow type of a RS connection
    /// </summary>
    public enum FlowEnum
    {
        /// <summary>
        /// None is 0, so an unset FlowEnum field reads as None.
        /// </summary>
        None = 0,
        Data = 1,
        Water = 2,
        Energy = 3,
        Money = 4,
        Transition = 5,
        Invalid = 6
    }
    /// <summary>
    /// Available position of objects in a reach
    /// </summary>
    public enum ParameterPosition
    {
        /// <summary>
        /// No possible positioning
        /// </summary>
        None,
        /// <summary>
        /// Upstream of a reach
        /// </summary>
        Upstream,
        /// <summary>
        /// Downstream of a reach
        /// </summary>
        Downstream,
        /// <summary>
        /// All over the reach
        /// </summary>
        EveryWhere
    }
    /// <summary>
    /// Parameters types of a RS object, to help visualization
    /// </summary>
    public enum ParameterCategoryEnum
    {
        /// <summary>
        /// The implicit values run 0 to 3 in this order, so Parameters is the default.
        /// </summary>
        Parameters,
        InitialConditions,
        Inputs,
        Outputs
    }
    /// <summary>
    /// General interface of a RS connection
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Might be used by GUI information
        /// </summary>
        Boolean IsSelected { get; set; }
        Int32 ID { get; set; }
        /// <summary>
        /// A ref to the downstream object
        /// </summary>
        HydroObject DownObject { get; set; }
        /// <summary>
        /// A ref to the upstream object
        /// </summary>
        HydroObject UpObject { get; set; }
        /// <summary>
        /// The type of flow managed by the object (to help GUI to manually connect RS objects)
        /// </summary>
        FlowEnum Flow { get; }
    }
    /// <summary>
    /// Interface for some RS objects managing database input
    /// </summary>
    public interface IHydroObjectWithDatabase
    {
        /// <summary>
        /// Some objects type needs to be identified (station for example)
        /// </summary>
        ObjectsType Type { get; }
        /// <summary>
        /// This is read-only here. CheckInputValidity is the member that evaluates inputs against a
        /// dataset and a date range.
        /// </summary>
        Validity InputValidity { get; }
        /// <summary>
        /// Ask user/code to make sure that input is valid. Setting this value will automatically shows error messages if arguments are in the Validity.
        /// </summary>
        void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd);
        /// <summary>
        /// Ask user/code to load its database inputs
        /// </summary>
        void LoadDatabaseInput(Double dt);
    }
    /// <summary>
    /// Hydrological Models: SnowGSM, Kinematic wave...
    /// </summary>
    [Flags]
    public enum HydrologicalModels
    {
        /// <summary>
        /// Each value is the ObjectsType code, for example SnowSD = 19 and GR4J = 3, so casting an
        /// ObjectsType value to HydrologicalModels keeps the same model.
        /// </summary>
        SnowSD = (int)ObjectsType.SnowSD,
        SWMM = (int)ObjectsType.SWMM,
        GSM = (int)ObjectsType.GSM,
        SOCONT = (int)ObjectsType.SOCONT,
        HBV92 = (int)ObjectsType.HBV92,
        GR4J = (int)ObjectsType.GR4J,
        SAC = (int)ObjectsType.SAC,
        GR3 = (int)ObjectsType.GR3,
        SCS = (int)ObjectsType.SCS
    }
    /// <summary>
    /// The implicit values 0 to 4 follow the listed order, so LargerThan is the default.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum OperatorEnum
    {
        [Description(">")]
        LargerThan,
        [Description(">=")]
        LargerEqualThan,
        [Description("=")]
        Equal,
        [Description("<=")]
        LessEqualThan,
        [Description("<")]
        LessThan
    }
    /// <summary>
    /// Interface for some RS objects managing variable(s)
    /// </summary>
    public interface IHydroObjectWithVariable
    {
        /// <summary>
        /// To avoid re-creation of the whole RS object when restarting simulation
        /// </summary>
        void ResetVariable();
    }
    public interface IResetOutputs
    {
        void ResetOutputs();
    }
    /// <summary>
    /// Description of rivers hydraulic transfer method available
    /// </summary>
    [Flags]
    public enum Rivers
    {
        /// <summary>
        /// The values are ObjectsType codes: LagTime 14, Kinematic 11, MuskingumCunge 12 and
        /// StVenant 13. LagTime is listed first but has the highest value.
        /// </summary>
        LagTime = (int)ObjectsType.LagTime,
        Kinematic = (int)ObjectsType.Kinematic,
        MuskingumCunge = (int)ObjectsType.MuskingumCunge,
        StVenant = (int)ObjectsType.StVenant
    }
    /// <summary>
    /// Interface for conveyance hydraulics structures (product of section * velocity
    /// </summary>
    public interface IReach
    {
        Parameter Inflow { get; }
        Parameter Outflow { get; }
        Parameter InitialFlow { get; }
        Parameter Length { get; }
        Parameter Width { get; }
        Parameter Slope { get; }
        Parameter StricklerCoefficient { get; }
        Parameter InverseSideSlope { get; }
        Parameter SubReaches { get; }
    }
    /// <summary>
    /// Interface for hydrological RS objects
    /// </summary>
    public interface IHydrologicalModel
    {
        Parameter Precipitation { get; }
        Parameter Temperature { get; }
        Parameter Evapotranspiration { get; }
        Parameter Runoff { get; }
        Parameter Area { get; }
        /// <summary>
        /// Total water capacity of the soil.
        /// </summary>
        Parameter S { get; }
        Parameter CFR { get; }
        /// <summary>
        /// Initial water content of the snow layer [mm-eq.h2o].
        /// </summary>
        Parameter SInt { get; }
        /// <summary>
        /// Minimum snow amount [mm-eq.h2o].
        /// </summary>
        Parameter SMin { get; }
        Parameter SPh { get; }
        Parameter ThetaCri { get; }
        /// <summary>
        /// Interpolation exponent.
        /// </summary>
        Parameter bp { get; }
        /// <summary>
        /// Minimum temperature threshold for snow [deg].
        /// </summary>
        Parameter Tcp1 { get; }
        /// <summary>
        /// Maximum temperature threshold for snow [deg].
        /// </summary>
        Parameter Tcp2 { get; }
        Parameter Tcf { get; }
        /// <summary>
        /// Average precipitations.
        /// </summary>
        Parameter L { get; }
        /// <summary>
        /// Infiltration rate for the ground layer.
        /// </summary>
        Parameter Jo { get; }
        Parameter Kr { get; }
        /// <summary>
        /// Initial SWE value.
        /// </summary>
        Parameter SWEIni { get; }
        /// <summary>
        /// Initial water content of the soil.
        /// </summary>
        Parameter ThetaIni { get; }
        /// <summary>
        /// Initial water level of the water free [mm-eq.h2o] or [L/m²].
        /// </summary>
        Parameter HrIni { get; }
    }
    /// <summary>
    /// General interface for source RS object
    /// </summary>
    public interface IHydroObjectWithAdditionalIndicators
    {
        List<Indicator> AdditionalIndicators { get; }
    }
    /// <summary>
    /// General interface for conveyance objects and rivers
    /// </summary>
    public interface IHydroObjectWithIndicators
    {
        List<Indicator> Indicators { get; }
    }
    public interface IHydroObjectWithInitialTime
    {
        void SetInitialTime(DateTime dateTime);
    }
    /// <summary>
    /// Each description pairs a connector with a test. The Not variants use &lt; where the others
    /// use &gt;=, so OperatorAndNot reads "and &lt; than". OperatorNothing is 0 and the default.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum BooleanOperatorEnum
    {
        [Description(">= than")]
        OperatorNothing,
        [Description("< than")]
        OperatorNot,
        [Description("and >= than")]
        OperatorAnd,
        [Description("and < than")]
        OperatorAndNot,
        [Description("or >= than")]
        OperatorOr,
        [Description("or < than")]
        OperatorOrNot
    }
    /// <summary>
    /// Undefined is last (value 5), so default(RuleOutputSource) is Input, not Undefined.
    /// </summary>
    public enum RuleOutputSource
    {
        Input,
        HydroObject,
        Database,
        Series,
        Value,
        Undefined
    }
    /// <summary>
    /// The values line up with ObjectsType positions (Junction 9, Reservoir 16, Turbine 26), and
    /// SnowGSM takes SnowSD's 19. Reordering ObjectsType would break that match.
    /// </summary>
    [Obsolete("RSIIObjects used by previous RS versions")]
    public enum RSIIObjectsType
    {
        Diversion = 1,
        GlacierGSM = 2,
        /// <summary>
        /// This shares the value 2 with GlacierGSM, so the number alone cannot tell the two apart.
        /// </summary>
        GR3 = 2,
        GroupInterface = 4,
        HQ = 8,
        Junction = 9,
        Model = 10,
        Kinematic = 11,
        MuskingumCunge = 12,
        StVenant = 13,
        Regulation = 15,
        Reservoir = 16,
        Sensor = 18,
        SnowGSM = 19,
        Source = 21,
        Station = 23,
        SWMM = 24,
        TimeSerie = 25,
        Turbine = 26
    }
    /// <summary>
    /// How to interpolate multiple stations time series to one precipitation time serie
    /// </summary>
    public enum SpatialInterpolationMethod
    {
        /// <summary>
        /// Thiessen is 0, so it is the default of an unset field.
        /// </summary>
        Thiessen,
        Shepard
    }
}

namespace RSMinerve.RS
{
    /// <summary>
    /// What is the unit for the input of the dt
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum DtUnitEnum
    {
        /// <summary>
        /// Seconds is 0 and the default. The descriptions are short forms. Months and Years have no
        /// fixed length, unlike the units above them.
        /// </summary>
        [Description("sec")]
        Seconds,
        [Description("min")]
        Minutes,
        [Description("hour")]
        Hours,
        [Description("day")]
        Days,
        [Description("month")]
        Months,
        [Description("year")]
        Years
    }
}
