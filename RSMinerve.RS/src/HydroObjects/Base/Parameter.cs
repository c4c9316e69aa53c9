/*
 * Parameter holds one named, unit-tagged number of a hydrological object and shows it both in its
 * stored unit and in a preferred unit looked up from Settings.PreferenceUnits by its category.
 * Description, bounds and default come from the shared GlobalVariables.ParameterInfo table, keyed
 * by Key; RegisterParameterData fills that table, and every parameter with the same key reads the
 * same entry. The value is saved and loaded either through a line-based text layout or an XML
 * element. Update and the XML reader raise ParameterUpdated so listeners can refresh. Static
 * helpers translate between UnitEnum and the bracketed unit strings that the text reader handles
 * for releases up to 4.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.HydroObjects.Base
{
	/// <summary>
	/// Only the CustomValue setter raises PropertyChanged; setting Name, Unit, Value or the other
	/// auto-properties sends no change notification.
	/// </summary>
	public class Parameter : BindableBase
	{
		/// <summary>
		/// Initialize the parameter
		/// </summary>
		public Parameter()
		{
			Flow = FlowEnum.None;
			// The name stays a placeholder until Initialize, Update, CopyFrom or one of the
			// readers sets it.
			Name = "Parameter not initialized";
		}

		#region Properties

		/// <summary>
		/// Raised by Update and by the XML Read, but not by Initialize, CopyFrom or the text Read.
		/// </summary>
		public event ParameterUpdatedEventHandler ParameterUpdated;

		/// <summary>
		/// Gets or sets the name of a parameter
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the position of a parameter
		/// </summary>
		[Browsable(false)]
		public ParameterPosition Position { get; set; } = ParameterPosition.Upstream;

		[Browsable(false)]
		public bool ValueNotRequired { get; set; }

		[Browsable(false)]
		public string Key { get; set; }

		[Browsable(false)]
		public FlowEnum Flow { get; set; }

		/// <summary>
		/// Gets or sets the category of a parameter
		/// </summary>
		[Browsable(false)]
		public CategoryEnum Type { get; set; } = CategoryEnum.Undefined;

		/// <summary>
		/// Gets or sets the unit of a parameter
		/// </summary>
		public UnitEnum Unit { get; set; } = UnitEnum.CubicMetersPerSecond;

		/// <summary>
		/// Returns the string representation of the parameter with its name and unit
		/// </summary>
		[Browsable(false)]
		public string LongName
		{
			// The result is the name followed by the unit's enum description in brackets, using
			// the stored Unit rather than CustomUnit.
			get { return Name + " (" + EnumDescriptionConverter.GetEnumDescription(Unit) + ")"; }
		}

		[Browsable(false)]
		public string CustomLongName
		{
			get { return Name + " (" + EnumDescriptionConverter.GetEnumDescription(CustomUnit) + ")"; }
		}

		/// <summary>
		/// Gets or sets the parameter value with respect to current unit in use
		/// </summary>
		public virtual double Value { get; set; }

		/// <summary>
		/// Gets or sets the parameter value with respect to modified unit
		/// </summary>
		public virtual double CustomValue
		{
			// Value is always kept in Unit, and CustomValue converts on each access. Reading
			// converts Unit to CustomUnit, and writing converts the given number back from
			// CustomUnit to Unit before storing it.
			get { return Units.Instance.Convert(Value, Unit, CustomUnit); }
			set
			{
				Value = Units.Instance.Convert(value, CustomUnit, Unit);
				OnPropertyChanged(() => CustomValue);
			}
		}

		public UnitEnum CustomUnit
		{
			get
			{
				UnitEnum dcUnit;
				// When Settings.PreferenceUnits has no entry for this parameter's Type, the stored
				// Unit is used, so CustomValue and Value then work in the same unit.
				return Settings.PreferenceUnits.TryGetValue(Type, out dcUnit) ? dcUnit : Unit;
			}
		}

		/// <summary>
		/// Gets the Description of the parameter
		/// </summary>
		public string Description
		{
			get
			{
				// A null or empty Key, or a key that was never registered, gives the fallback;
				// Min, Max and Default below follow the same rule, with -∞, +∞ and 0.
				return (string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
					? "No description"
					: GlobalVariables.ParameterInfo[Key].Description;
			}
		}

		/// <summary>
		/// Gets the minimum of the description
		/// </summary>
		public double Min
		{
			get
			{
				return (string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
					? double.NegativeInfinity
					: GlobalVariables.ParameterInfo[Key].Min;
			}
		}

		/// <summary>
		/// Gets the minimum in the custom unit
		/// </summary>
		public double CustomMin
		{
			get
			{
				// The bound is converted from Unit into CustomUnit, and the infinite fallback is
				// passed through the same conversion.
				return Units.Instance.Convert(
					(string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
						? double.NegativeInfinity
						: GlobalVariables.ParameterInfo[Key].Min, Unit, CustomUnit);
			}
		}

		/// <summary>
		/// Gets the max of the parameter
		/// </summary>
		public double Max
		{
			get
			{
				return (string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
					? double.PositiveInfinity
					: GlobalVariables.ParameterInfo[Key].Max;
			}
		}

		/// <summary>
		/// Gets the Max in the custom unit
		/// </summary>
		public double CustomMax
		{
			get
			{
				return Units.Instance.Convert(
					(string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
						? double.PositiveInfinity
						: GlobalVariables.ParameterInfo[Key].Max, Unit, CustomUnit);
			}
		}

		/// <summary>
		/// Gets the default value
		/// </summary>
		public double Default
		{
			get
			{
				return (string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
					? 0
					: GlobalVariables.ParameterInfo[Key].Default;
			}
		}

		/// <summary>
		/// Gets the default value with the custom unit
		/// </summary>
		public double CustomDef
		{
			get
			{
				return Units.Instance.Convert(
					(string.IsNullOrEmpty(Key) || !GlobalVariables.ParameterInfo.ContainsKey(Key))
						? 0
						: GlobalVariables.ParameterInfo[Key].Default, Unit, CustomUnit);
			}
		}

		#endregion Properties

		public delegate void ParameterUpdatedEventHandler(object sender, EventArgs e);

		/// <summary>
		/// Sets the same three fields as Update but raises no ParameterUpdated event.
		/// </summary>
		public void Initialize(string name, CategoryEnum category, UnitEnum unit)
		{
			Name = name;
			Type = category;
			Unit = unit;
		}

		public void Update(string name, CategoryEnum category, UnitEnum unit)
		{
			Name = name;
			Type = category;
			Unit = unit;
			// The null-conditional call skips the event when nobody has subscribed.
			ParameterUpdated?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Copy a parameter's name, type, position, unit and value without copying the reference
		/// </summary>
		/// <param name="parameter">the parameter to copy</param>
		public void CopyFrom(Parameter parameter)
		{
			// Key is not copied, so the target keeps its own Description, Min, Max and Default; no
			// ParameterUpdated event is raised either.
			if (parameter == null)
			{
				throw new ArgumentNullException(nameof(parameter));
			}
			Name = parameter.Name;
			Type = parameter.Type;
			Position = parameter.Position;
			ValueNotRequired = parameter.ValueNotRequired;
			Unit = parameter.Unit;
			Value = parameter.Value;
			Flow = parameter.Flow;
		}

		/// <summary>
		/// Return the opposite position
		/// </summary>
		/// <param name="position">the position value to invert</param>
		internal static ParameterPosition InvertPosition(ParameterPosition position)
		{
			// Any position other than Upstream or Downstream is returned unchanged.
			switch (position)
			{
				case ParameterPosition.Downstream:
					return ParameterPosition.Upstream;
				case ParameterPosition.Upstream:
					return ParameterPosition.Downstream;
			}
			return position;
		}

		internal void RegisterParameterData(string key, string description = "No description", double defaultValue = 0,
			double min = double.NegativeInfinity, double max = double.PositiveInfinity)
		{
			// A null or empty key throws before Key is set, so the parameter keeps its earlier
			// key.
			if (string.IsNullOrEmpty(key))
			{
				throw new NotImplementedException("Parameter key not valid");
			}
			Key = key;
			// The first registration of a key wins. A later call with a different description or
			// different bounds still sets Key, but it leaves the shared entry as it was.
			if (!GlobalVariables.ParameterInfo.ContainsKey(key))
			{
				GlobalVariables.ParameterInfo.Add(key, new ParameterData(description, defaultValue, min, max));
			}
		}

		[Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
		internal virtual void Read(StreamReader sr, bool mustBeSaved)
		{
			// The expected layout is a header line, a release number, then name, type, value, unit
			// and position, one per line; this is the order Write emits.
			sr.ReadLine(); // Parameter
			// The release decides how the unit line is parsed. Write stores "4.001", which is
			// greater than 4, so files it produced go through the enum-description branch.
			double release = RSApplication.DoubleFromInvariantString(sr.ReadLine());
			if (mustBeSaved)
			{
				Name = sr.ReadLine();
				CategoryEnum type;
				if (Enum.TryParse(sr.ReadLine(), out type))
				{
					Type = type;
				}
				string valueString = sr.ReadLine();
				// A "NaN" line leaves the current Value untouched instead of parsing it.
				if (valueString != "NaN")
				{
					Value = RSApplication.DoubleFromInvariantString(valueString);
				}
				if (release > 4)
				{
					string dumString = sr.ReadLine();
					// This one spelling is rewritten before the description lookup, so a stored
					// "mm/°C/day" resolves like "mm/°C/d".
					if (dumString != null && dumString.Equals("mm/°C/day"))
					{
						dumString = "mm/°C/d";
					}
					Unit = (UnitEnum)EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), dumString);
				}
				else
				{
					UnitEnum unit = ConvertRSIIIUnitToUnitEnum(sr.ReadLine());
					Unit = unit;
				}
				ParameterPosition position;
				if (Enum.TryParse(sr.ReadLine(), out position))
				{
					Position = position;
				}
			}
			else
			{
				// When nothing is to be saved, the same five lines are still consumed so the
				// stream stays aligned for the next parameter. The value is only applied if the
				// stored name equals the current Name.
				string dumName = sr.ReadLine();
				sr.ReadLine(); // value of enum
				string valueString = sr.ReadLine();
				if (valueString != "NaN" && dumName == Name)
				{
					Value = RSApplication.DoubleFromInvariantString(valueString);
				}
				if (release > 4)
				{
					string unit = sr.ReadLine();
				}
				else
				{
					UnitEnum o = ConvertRSIIIUnitToUnitEnum(sr.ReadLine());
				}
				sr.ReadLine(); // get position but do not update
			}
		}

		[Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
		internal virtual void Write(StreamWriter sw)
		{
			// These seven lines must keep the order and count that the text Read consumes.
			sw.WriteLine("Parameter"); // Saved as a private field. No right to modify or delete.
			sw.WriteLine("4.001"); // Saved as a private field. No right to modify or delete.
			sw.WriteLine(Name);
			sw.WriteLine(Type);
			sw.WriteLine(RSApplication.ToInvariantString(Value));
			sw.WriteLine(EnumDescriptionConverter.GetEnumDescription(Unit));
			sw.WriteLine(Position);
		}

		internal virtual void Read(XmlReader xmlReader)
		{
			if (xmlReader.IsEmptyElement)
			{
				return;
			}
			// The subtree reader limits parsing to this element. Its first Read lands on the
			// element itself, so the loop below only visits the children.
			XmlReader subReader = xmlReader.ReadSubtree();
			subReader.Read(); // needed to avoid an infinite loop
			while (subReader.Read())
			{
				// Empty child elements are skipped, so for example an empty Value element leaves
				// Value unchanged.
				if (!subReader.IsStartElement() || subReader.IsEmptyElement)
					continue;
				switch (subReader.Name)
				{
					case "Name":
						if (subReader.Read())
						{
							// Trim('\n') removes only leading and trailing line feeds; spaces and
							// carriage returns remain.
							Name = subReader.Value.Trim('\n');
						}
						break;
					case "Type":
					{
						CategoryEnum type;
						if (subReader.Read() && Enum.TryParse(subReader.Value.Trim('\n'), out type))
						{
							Type = type;
						}
						break;
					}
					case "Unit":
						// The unit is matched by its enum description, the same text Write stores
						// with GetEnumDescription.
						if (subReader.Read()) Unit = (UnitEnum)EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), subReader.Value.Trim('\n'));
						break;
					case "Position":
					{
						ParameterPosition position;
						if (subReader.Read() && Enum.TryParse(subReader.Value.Trim('\n'), out position))
						{
							Position = position;
						}
						break;
					}
					case "Value":
						if (subReader.Read())
						{
							Value = RSApplication.DoubleFromInvariantString(subReader.Value.Trim('\n'));
						}
						break;
					default:
						break;
				}
			}
			// Closing the subtree reader leaves the parent reader on this element's end tag, so
			// the caller continues after it.
			subReader.Close();
			// Raised after every non-empty element, even if no child was recognised.
			ParameterUpdated?.Invoke(this, EventArgs.Empty);
		}

		internal virtual void Write(string name, XmlWriter xmlWriter, bool writeAll)
		{
			// With writeAll false only Name and Value are written, so reading that element back
			// leaves Type, Unit and Position as they were.
			xmlWriter.WriteStartElement(name);
			xmlWriter.WriteElementString("Name", Name);

			if (writeAll)
			{
				xmlWriter.WriteElementString("Type", Type.ToString());
				xmlWriter.WriteElementString("Unit", EnumDescriptionConverter.GetEnumDescription(Unit));
				xmlWriter.WriteElementString("Position", Position.ToString());
			}

			xmlWriter.WriteElementString("Value", RSApplication.ToInvariantString(Value));
			xmlWriter.WriteEndElement();
		}

		#region Unit Conversion

		/// <summary>
		/// Converts the unit enum to an RSIII parameter unit
		/// </summary>
		[Obsolete("Method to convert unit to RSIII format")]
		protected internal static string ConvertUnitEnumToRSIIIUnit(UnitEnum unit)
		{
			// Units not listed below produce an empty string.
			string out1 = string.Empty;
			switch (unit)
			{
				case UnitEnum.DegreeCelsius:
					out1 = "(C)";
					break;
				case UnitEnum.DegreeFarenheit:
					out1 = "(F)";
					break;
				case UnitEnum.Megawatt:
					out1 = "(MW)";
					break;
				case UnitEnum.Meters:
					out1 = "(m)";
					break;
				case UnitEnum.CubicMetersPerSecond:
					out1 = "(m3/s)";
					break;
				case UnitEnum.MetersPerSecond:
					out1 = "(m/s)";
					break;
				case UnitEnum.MetersAboveSeaLevel:
					out1 = "(masl)";
					break;

				case UnitEnum.MillimetersPerDay:
					out1 = "(mm/d)";
					break;
				case UnitEnum.MillimetersPer10Minutes:
					out1 = "(mm/10 min)";
					break;
				case UnitEnum.Millimeters:
					out1 = "(mm)";
					break;
				case UnitEnum.MillimetersPerHour:
					out1 = "(mm/h)";
					break;
				case UnitEnum.None:
					out1 = "(-)";
					break;
				case UnitEnum.Percent:
					out1 = "(%)";
					break;
				case UnitEnum.WattHourPerSquaredMeter:
					out1 = "(Wh/m2)";
					break;
				case UnitEnum.WattPerSquaredMeter:
					out1 = "(W/m2)";
					break;
				case UnitEnum.SquaredMeters:
					out1 = "(m2)";
					break;
				case UnitEnum.CubicMeters:
					out1 = "(m3)";
					break;
				case UnitEnum.Seconds:
					out1 = "(s)";
					break;
				case UnitEnum.Undefined:
					out1 = "(?)";
					break;
				case UnitEnum.MetersPerSecondGradient:
					out1 = "(m/s/m)";
					break;
				case UnitEnum.MetersPerDayGradient:
					out1 = "(m/d/m)";
					break;
				case UnitEnum.MetersPerYearGradient:
					out1 = "(m/year/m)";
					break;
				case UnitEnum.TemperatureGradient:
					out1 = "(C/m)";
					break;
				case UnitEnum.StricklerUnit:
					out1 = "(m1/3/s)";
					break;
				case UnitEnum.MillimetersPerDegreePerDay:
					out1 = "(mm/C/d)";
					break;
				case UnitEnum.MillimetersPerWattPerDay:
					out1 = "(mm/W/d)";
					break;
			}
			return out1;
		}

		/// <summary>
		/// Converts an RSIII parameter unit into a RSEngine unit
		/// </summary>
		[Obsolete("Method to convert unit from RSIII format")]
		internal UnitEnum ConvertRSIIIUnitToUnitEnum(string unit)
		{
			// Strings that match no case, including null at the end of a stream, give
			// UnitEnum.None.
			UnitEnum out1 = UnitEnum.None;
			switch (unit)
			{
				case "(C)":
					out1 = UnitEnum.DegreeCelsius;
					break;
				case "(F)":
					out1 = UnitEnum.DegreeFarenheit;
					break;
				case "(MW)":
					out1 = UnitEnum.Megawatt;
					break;
				case "(m)":
					out1 = UnitEnum.Meters;
					break;
				case "(m3/s)":
					out1 = UnitEnum.CubicMetersPerSecond;
					break;
				case "(m/s)":
					out1 = UnitEnum.MetersPerSecond;
					break;
				// Both spellings, with and without the trailing dot, map to the same unit.
				case "(ma.s.l)":
				case "(ma.s.l.)":
					out1 = UnitEnum.MetersAboveSeaLevel;
					break;
				case "(mm/d)":
					out1 = UnitEnum.MillimetersPerDay;
					break;
				case "(mm/10 min)":
					out1 = UnitEnum.MillimetersPer10Minutes;
					break;
				case "(mm)":
					out1 = UnitEnum.Millimeters;
					break;
				case "(mm/h)":
					out1 = UnitEnum.MillimetersPerHour;
					break;

				case "(-)":
					out1 = UnitEnum.None;
					break;
				case "(%)":
					out1 = UnitEnum.Percent;
					break;
				case "(Wh/m2)":
					out1 = UnitEnum.WattHourPerSquaredMeter;
					break;
				case "(W/m2)":
					out1 = UnitEnum.WattPerSquaredMeter;
					break;
				case "(m2)":
					out1 = UnitEnum.SquaredMeters;
					break;
				case "(m3)":
					out1 = UnitEnum.CubicMeters;
					break;
				case "(s)":
					out1 = UnitEnum.Seconds;
					break;
				case "(?)":
					out1 = UnitEnum.Undefined;
					break;
				case "(m/s/m)":
					out1 = UnitEnum.MetersPerSecondGradient;
					break;
				case "(m/d/m)":
					out1 = UnitEnum.MetersPerDayGradient;
					break;
				case "(m/year/m)":
					out1 = UnitEnum.MetersPerYearGradient;
					break;
				case "(C/m)":
					out1 = UnitEnum.TemperatureGradient;
					break;
				case "(m1/3/s)":
					out1 = UnitEnum.StricklerUnit;
					break;
				// Three spellings of the day suffix are accepted for this unit, and likewise for
				// the next one.
				case "(mm/C/day)":
				case "(mm/C/jour)":
				case "(mm/C/d)":
					out1 = UnitEnum.MillimetersPerDegreePerDay;
					break;
				case "(mm/W/day)":
				case "(mm/W/jour)":
				case "(mm/W/d)":
					out1 = UnitEnum.MillimetersPerWattPerDay;
					break;
			}
			return out1;
		}

		#endregion Unit Conversion
	}
}
