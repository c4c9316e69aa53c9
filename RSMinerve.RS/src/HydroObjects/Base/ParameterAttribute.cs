using System;

namespace RSMinerve.RS.HydroObjects.Base
    {
        /// <summary>
        /// Attribute to store parameters info: description, default, min and max.
        /// </summary>
        [AttributeUsage(AttributeTargets.All)]
        public class ParameterAttribute : Attribute
        {
            /// <summary>
            /// Omitted arguments give the description "No description", a default of 0, and
            /// negative infinity for both Min and Max.
            /// </summary>
            public ParameterAttribute(string description = "No description", double defaultValue = 0, double min = double.NegativeInfinity, double max = double.NegativeInfinity)
            {
                Description = description;
                DefaultValue = defaultValue;
                Min = min;
                Max = max;
            }

            //description of each variable
            public virtual string Description { get; set; }
            //default values of each variable
            public virtual double DefaultValue { get; set; }
            //min value of each variable
            public virtual double Min { get; set; }
            //max value of each variable
            public virtual double Max { get; set; }
        }
    }
