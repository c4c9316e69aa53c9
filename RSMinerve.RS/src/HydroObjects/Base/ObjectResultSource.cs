using System;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Where a rule or a condition takes its value from: one of the planner's inputs, or a result of another object.
    /// </summary>
    public abstract class ObjectResultSource
    {
        protected HydroObject ho;
        protected Guid hoGuid;
        protected Result parameter;
        protected string parameterName;

        /// <summary>
        /// One of the planner's inputs.
        /// </summary>
        public Parameter Input { get; set; }

        public HydroObject HO
        {
            get { return ho; }
            set
            {
                ho = value;
                if (value != null)
                    hoGuid = value.Guid;
            }
        }

        /// <summary>
        /// Kept after reading a model file until the object is found again by this id.
        /// </summary>
        public Guid HOGuid => ho != null ? ho.Guid : hoGuid;

        /// <summary>
        /// One of the results of HO.
        /// </summary>
        public Result Parameter
        {
            get { return parameter; }
            set
            {
                parameter = value;
                if (value != null)
                    parameterName = value.Parameter.Name;
            }
        }

        public string ParameterName => parameterName;
    }
}
