/*
 * Holds a named indicator with a unit, category, value and objective value, and reads its
 * description, bounds and best value from the shared GlobalVariables.ParameterInfo table by Key.
 * RegisterAdditionalIndicatorData sets Key and adds the table entry. Until it is called, those
 * lookups return fixed fallbacks. CopyFrom fills the basic fields from a Parameter.
 */
using System;
using RSMinerve.Base.Converters;
using RSMinerve.Base;
using System.ComponentModel;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class AdditionalIndicator
    {
        private string shortName;
        /// <summary>
        /// New indicators start as a true/false category with the on/off unit.
        /// </summary>
        public AdditionalIndicator ()
        {
            Unit = UnitEnum.OnOff;
            Type = CategoryEnum.TrueFalse;
        }

        [Browsable(false)]
        public string LongName => Name + " (" + EnumDescriptionConverter.GetEnumDescription(Unit) + ")";

        /// <summary>
        /// Only name, type, unit and value are copied, so Key, ObjectiveValue and ShortName keep
        /// their current values.
        /// </summary>
        public void CopyFrom(Parameter parameter)
        {
            this.Name = parameter.Name;
            this.Type = parameter.Type;
            this.Unit = parameter.Unit;
            this.Value = parameter.Value;
        }

        public double Value { get; set; }

        public double ObjectiveValue { get; set; }

        public string Name { get; set; }

        [Browsable(false)]
        public CategoryEnum Type { get; set; }

        public UnitEnum Unit { get; set; }

        [Browsable(false)]
        public string Key { get; set; }

        /// <summary>
        /// Register linked parameters into GlobalVariables
        /// </summary>
        internal void RegisterAdditionalIndicatorData(string key, string description = "No description", double defaultValue = 1, double min = double.NegativeInfinity, double max = double.PositiveInfinity)
        {
            // A null or empty key is rejected before any state changes.
            if (string.IsNullOrEmpty(key)) throw new NotImplementedException("Parameter key not valid");
            this.Key = key;
            // The first registration of a key wins. A later call with the same key still sets
            // this.Key but leaves the stored description and limits unchanged.
            if (!GlobalVariables.ParameterInfo.ContainsKey(key))
                GlobalVariables.ParameterInfo.Add(key, new ParameterData(description, defaultValue, min, max));
        }

        public string Description
        {
            get
            {
                // With no key, or a key absent from the table, this falls back to "No
                // description".
                return string.IsNullOrEmpty(this.Key) || !GlobalVariables.ParameterInfo.ContainsKey(this.Key) ? "No description" : GlobalVariables.ParameterInfo[this.Key].Description;
            }
        }
        public double Min
        {
            get
            {
                return string.IsNullOrEmpty(this.Key) || !GlobalVariables.ParameterInfo.ContainsKey(this.Key) ? double.NegativeInfinity : GlobalVariables.ParameterInfo[this.Key].Min;
            }
        }
        public double Max
        {
            get
            {
                return string.IsNullOrEmpty(this.Key) || !GlobalVariables.ParameterInfo.ContainsKey(this.Key) ? double.PositiveInfinity : GlobalVariables.ParameterInfo[this.Key].Max;
            }
        }

        public double BestValue
        {
            get
            {
                // This is the registered default value, or 1 when the key is missing.
                return string.IsNullOrEmpty(this.Key) || !GlobalVariables.ParameterInfo.ContainsKey(this.Key) ? 1 : GlobalVariables.ParameterInfo[this.Key].Default;
            }
        }
		
		public string ShortName
        {
            get
            {
				// An unset or empty short name falls back to Name.
				if(string.IsNullOrEmpty(shortName))
				{
					return Name;
				}
				else
				{
					return shortName;
				}
            }
            set
            {
                shortName = value;
            }
        }
    }
}
