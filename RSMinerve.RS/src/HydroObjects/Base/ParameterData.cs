namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Class to define parameters and their data: description, default, min and max
    /// </summary>
    public class ParameterData
    {
        /// <summary>
        /// Holds one parameter's registered description, default and limits. The values are stored
        /// as given, with no check that Min is below Max.
        /// </summary>
        public ParameterData(string description, double defaultValue, double min, double max) 
        {
            Description = description;
            Default = defaultValue;
            Min = min;
            Max = max;
        }
        //description of each variable
        public string Description { get; set; }
        //default values of each variable
        public double Default { get; set; }
        //min value of each variable
        public double Min { get; set; }
        //max value of each variable
        public double Max { get; set; }
    }
}
