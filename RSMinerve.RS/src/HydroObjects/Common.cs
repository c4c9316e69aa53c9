/*
 * Defines the selectable ETP methods, which editors show by their Description text through the
 * converter, and the three sensor kinds.
 */
using RSMinerve.Base.Converters;
using System.ComponentModel;
namespace RSMinerve.RS.HydroObjects
{
	[TypeConverter(typeof(EnumDescriptionConverter))]
	public enum ETPMethod
	{
		[Description("Database")]
		Database,

		[Description("Turc")]
		Turc,

		[Description("McGuinness")]
		McGuinness,

		[Description("Oudin")]
		Oudin,

		[Description("Uniform ETP")]
		UniformETP
	}
	public enum SensorsType
	{
		SensorPrecipitation,
		SensorTemperature,
		SensorETP
	}
}
