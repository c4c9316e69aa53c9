/*
 * Holds a named value with a unit and a category; it can be filled from a Parameter, and once
 * registered under a key it reads its description, bounds and default from the shared
 * GlobalVariables.ParameterInfo table. RegisterIndicatorData must run before Description, Min, Max
 * and BestValue return anything other than their fallbacks. The first registration of a key fixes
 * its stored data, and later registrations with the same key only set Key on the indicator.
 * ShortName falls back to Name when it is not set.
 */
using System;
using System.ComponentModel;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using System.Reflection;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class Indicator

    {
        /// <summary>
        /// A new indicator starts with no unit and the State category until CopyFrom or a setter
        /// changes them.
        /// </summary>
        public Indicator()
        {
            Unit = UnitEnum.None;
            Type = CategoryEnum.State;
        }

        /// <summary>
        /// LongName puts the unit's enum description in parentheses after the name, so Name "Flow"
        /// with a unit described as "m3/s" gives "Flow (m3/s)".
        /// </summary>
        [Browsable(false)]
        public string LongName => Name + " (" + EnumDescriptionConverter.GetEnumDescription(Unit) + ")";

        /// <summary>
        /// Only name, category, unit and value are copied; Key, ShortName and ObjectiveValue keep
        /// their current values.
        /// </summary>
        public void CopyFrom(Parameter parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException("parameter");
            }
            
            Name = parameter.Name;
            Type = parameter.Type;
            Unit = parameter.Unit;
            Value = parameter.Value;
        }
       
        /// <summary>
        /// the actual value of the paramter at a given iteration
        /// </summary>
        public double Value { get; set; }
        public double ObjectiveValue { get; set; }
        public string Name { get; set; }

        [Browsable(false)]
        public CategoryEnum Type { get; set; }
        public UnitEnum Unit { get; set; }

        #region For parameter calibration

        [Browsable(false)]
        public string Key { get; set; }

        /// <summary>
        /// A null or empty key throws. If the key is already in the shared table, the description,
        /// default and bounds passed here are ignored and the stored ones stay, so the first caller
        /// for a key decides them.
        /// </summary>
        internal void RegisterIndicatorData(string key, string description = "No description", double defaultValue = 1, double min = double.NegativeInfinity, double max = double.PositiveInfinity)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new NotImplementedException("Parameter key not valid");
            }
            else
            {
                Key = key;
                if (!GlobalVariables.ParameterInfo.ContainsKey(key))
                {
                    GlobalVariables.ParameterInfo.Add(key, new ParameterData(description, defaultValue, min, max));
                }
            }
        }
        /// <summary>
        /// These four read-through properties fall back when Key is unset or not registered: "No
        /// description", negative infinity, positive infinity and 1.
        /// </summary>
        public string Description => (!string.IsNullOrEmpty(Key) && GlobalVariables.ParameterInfo.ContainsKey(Key)) ? GlobalVariables.ParameterInfo[Key].Description : "No description";
        public double Min => (!string.IsNullOrEmpty(Key) && GlobalVariables.ParameterInfo.ContainsKey(Key)) ? GlobalVariables.ParameterInfo[Key].Min : double.NegativeInfinity;
        public double Max => (!string.IsNullOrEmpty(Key) && GlobalVariables.ParameterInfo.ContainsKey(Key)) ? GlobalVariables.ParameterInfo[Key].Max : double.PositiveInfinity;
        public double BestValue => (!string.IsNullOrEmpty(Key) && GlobalVariables.ParameterInfo.ContainsKey(Key)) ? GlobalVariables.ParameterInfo[Key].Default : 1;
        private string shortName;
        public string ShortName
        {
            // A null, empty or whitespace-only short name falls back to Name.
            get => string.IsNullOrWhiteSpace(shortName) ? Name : shortName;
            set => shortName = value;
        }
        #endregion
    }
}
