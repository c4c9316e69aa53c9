using System.Collections.Generic;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Class to define a dictionary of parameters and their respective data (description, default value, min, and max)
    /// </summary>
    public static class GlobalVariables
    {
        /// <summary>
        /// One registry shared by all objects, keyed by object type plus parameter name, for the
        /// life of the process.
        /// </summary>
        public static Dictionary<string, ParameterData> ParameterInfo { get; } = new Dictionary<string, ParameterData>();
    }
}
