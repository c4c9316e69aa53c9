/*
 * Describes how one hydro object type maps onto another. For a source and a target object it
 * builds four lists of ParameterTransfer records, one each for inputs, outputs, parameters and
 * initial states, pairing each source parameter with its counterpart on the target. Pairings are
 * only made when both objects are hydrological models or both are reaches. Each record is built
 * from the two parameters' positions in their owners' collections, their names and a readable
 * label. The constructor fills every list, and the Set methods can be called again after Source or
 * Target changes.
 */
using System;
using System.Collections.Generic;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Conversion;

namespace RSMinerve.RS
{
    public class Conversion
    {
        #region Fields

        /// <summary>
        /// Placeholder shown in a transfer label in place of the source name when the source side
        /// has no parameter.
        /// </summary>
        private const string noSource = "to implement";
        /// <summary>
        /// Shown in place of the target name when the target side has no parameter.
        /// </summary>
        private const string noTarget = "deleted";
        private const string noSourceAndTarget = "";
        /// <summary>
        /// Label returned when building a transfer name throws.
        /// </summary>
        private const string conversionProblem = "Conversion problem";
        /// <summary>
        /// Label format is type, source name, target name; e.g. type T with long names A1 and A2
        /// gives "T: A1 -&gt; A2".
        /// </summary>
        private const string transferText = "{0}: {1} -> {2}";

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The lists are created before the Set calls because those methods clear and append to
        /// them. Source and Target are assigned first because the transfer builders read their
        /// collections.
        /// </summary>
        public Conversion(HydroObject source, HydroObject target)
        {
            ParameterTransfers = new List<ParameterTransfer>();
            OutputTransfers = new List<ParameterTransfer>();
            InputTransfers = new List<ParameterTransfer>();
            InitialConditionTransfers = new List<ParameterTransfer>();
            Source = source;
            Target = target;
            SetInputTransfers();
            SetOutputTransfers();
            SetParameterTransfers();
            SetInitialConditionTransfers();
        }

        #endregion Constructors

        #region Properties

        public HydroObject Source { get; set; }
        public HydroObject Target { get; set; }

        public List<ParameterTransfer> InputTransfers { get; set; }

        public List<ParameterTransfer> OutputTransfers { get; set; }

        public List<ParameterTransfer> ParameterTransfers { get; set; }

        public List<ParameterTransfer> InitialConditionTransfers { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Maps the inputs of two hydrological models, or the inflow of two reaches, to the same
        /// input on the target. The list is cleared first, so a pair that is neither two models nor
        /// two reaches ends with no input transfers.
        /// </summary>
        public void SetInputTransfers()
        {
            InputTransfers.Clear();

            // Each branch clears again, so if an object implements both interfaces, only the last
            // matching branch's entries remain.
            if (Source is IHydrologicalModel && Target is IHydrologicalModel)
            {
                InputTransfers.Clear();
                InputTransfers.Add(NewInputTransfer(((IHydrologicalModel)Source).Precipitation, ((IHydrologicalModel)Target).Precipitation));
                InputTransfers.Add(NewInputTransfer(((IHydrologicalModel)Source).Temperature, ((IHydrologicalModel)Target).Temperature));
                InputTransfers.Add(NewInputTransfer(((IHydrologicalModel)Source).Evapotranspiration, ((IHydrologicalModel)Target).Evapotranspiration));
            }

            if (Source is IReach && Target is IReach)
            {
                InputTransfers.Clear();
                InputTransfers.Add(NewInputTransfer(((IReach)Source).Inflow, ((IReach)Target).Inflow));
            }
        }

        /// <summary>
        /// This list is only cleared inside a matching branch, so for a mismatched pair it keeps
        /// whatever entries it held before.
        /// </summary>
        public void SetOutputTransfers()
        {
            if (Source is IHydrologicalModel && Target is IHydrologicalModel)
            {
                OutputTransfers.Clear();
                OutputTransfers.Add(NewOutputTransfer(((IHydrologicalModel)Source).Runoff, ((IHydrologicalModel)Target).Runoff));
            }

            if (Source is IReach && Target is IReach)
            {
                OutputTransfers.Clear();
                OutputTransfers.Add(NewOutputTransfer(((IReach)Source).Outflow, ((IReach)Target).Outflow));
            }
        }

        /// <summary>
        /// For models only the area carries over; for reaches the five channel parameters below are
        /// paired one to one.
        /// </summary>
        public void SetParameterTransfers()
        {
            if (Source is IHydrologicalModel && Target is IHydrologicalModel)
            {
                ParameterTransfers.Clear();
                ParameterTransfers.Add(NewParameterTransfer(((IHydrologicalModel)Source).Area, ((IHydrologicalModel)Target).Area));
            }
            if (Source is IReach && Target is IReach)
            {
                ParameterTransfers.Clear();
                ParameterTransfers.Add(NewParameterTransfer(((IReach)Source).Length, ((IReach)Target).Length));
                ParameterTransfers.Add(NewParameterTransfer(((IReach)Source).Width, ((IReach)Target).Width));
                ParameterTransfers.Add(NewParameterTransfer(((IReach)Source).Slope, ((IReach)Target).Slope));
                ParameterTransfers.Add(NewParameterTransfer(((IReach)Source).StricklerCoefficient, ((IReach)Target).StricklerCoefficient));
                ParameterTransfers.Add(NewParameterTransfer(((IReach)Source).InverseSideSlope, ((IReach)Target).InverseSideSlope));
            }
        }

        /// <summary>
        /// Only reaches have an initial condition to carry over, their initial flow. Any other pair
        /// leaves this list unchanged.
        /// </summary>
        public void SetInitialConditionTransfers()
        {
            if (Source is IReach && Target is IReach)
            {
                InitialConditionTransfers.Clear();
                InitialConditionTransfers.Add(NewInitialConditionTransfer(((IReach)Source).InitialFlow, ((IReach)Target).InitialFlow));
            }
        }

        /// <summary>
        /// A null parameter on either side gives a null index and an empty name for that side.
        /// ConversionModel skips transfers with a null index when it remaps links and copies
        /// values. Indices are positions in Source.Inputs and Target.Inputs.
        /// </summary>
        private ParameterTransfer NewInputTransfer(Parameter sourceParameter, Parameter targetParameter)
        {
            string name = GetTransferName(sourceParameter, targetParameter);
            int? sourceIndex = sourceParameter == null ? (int?)null : Source.Inputs.IndexOf(sourceParameter);
            string sourceName = sourceParameter == null ? string.Empty : sourceParameter.Name;
            int? targetIndex = targetParameter == null ? (int?)null : Target.Inputs.IndexOf(targetParameter);
            string targetName = targetParameter == null ? string.Empty : targetParameter.Name;

            return new ParameterTransfer(name, sourceIndex, sourceName, targetIndex, targetName);
        }

        /// <summary>
        /// Same pattern as NewInputTransfer, but it indexes into the Outputs collections.
        /// </summary>
        private ParameterTransfer NewOutputTransfer(Parameter sourceParameter, Parameter targetParameter)
        {
            string name = GetTransferName(sourceParameter, targetParameter);
            int? sourceIndex = sourceParameter == null ? (int?)null : Source.Outputs.IndexOf(sourceParameter);
            string sourceName = sourceParameter == null ? string.Empty : sourceParameter.Name;
            int? targetIndex = targetParameter == null ? (int?)null : Target.Outputs.IndexOf(targetParameter);
            string targetName = targetParameter == null ? string.Empty : targetParameter.Name;

            return new ParameterTransfer(name, sourceIndex, sourceName, targetIndex, targetName);
        }

        /// <summary>
        /// Same pattern against the Parameters collections; ConversionModel copies values by these
        /// positions.
        /// </summary>
        private ParameterTransfer NewParameterTransfer(Parameter sourceParameter, Parameter targetParameter)
        {
            string name = GetTransferName(sourceParameter, targetParameter);
            int? sourceIndex = sourceParameter == null ? (int?)null : Source.Parameters.IndexOf(sourceParameter);
            string sourceName = sourceParameter == null ? string.Empty : sourceParameter.Name;
            int? targetIndex = targetParameter == null ? (int?)null : Target.Parameters.IndexOf(targetParameter);
            string targetName = targetParameter == null ? string.Empty : targetParameter.Name;

            return new ParameterTransfer(name, sourceIndex, sourceName, targetIndex, targetName);
        }

        /// <summary>
        /// Same pattern against the InitialStates collections.
        /// </summary>
        private ParameterTransfer NewInitialConditionTransfer(Parameter sourceParameter, Parameter targetParameter)
        {
            string name = GetTransferName(sourceParameter, targetParameter);
            int? sourceIndex = sourceParameter == null ? (int?)null : Source.InitialStates.IndexOf(sourceParameter);
            string sourceName = sourceParameter == null ? string.Empty : sourceParameter.Name;
            int? targetIndex = targetParameter == null ? (int?)null : Target.InitialStates.IndexOf(targetParameter);
            string targetName = targetParameter == null ? string.Empty : targetParameter.Name;

            return new ParameterTransfer(name, sourceIndex, sourceName, targetIndex, targetName);
        }

        /// <summary>
        /// Builds the label from the parameters' Type and CustomLongName. When the two types differ
        /// they are joined with a slash, e.g. T1 and T2 give "T1/T2: ...". A missing side is
        /// replaced by its placeholder text.
        /// </summary>
        private string GetTransferName(Parameter sourceParameter, Parameter targetParameter)
        {
            // Any exception while reading the parameters or formatting yields the fixed problem
            // label instead of failing the whole Conversion.
            try
            {
                if (sourceParameter != null && targetParameter != null)
                {
                    if(sourceParameter.Type == targetParameter.Type)
                    {
                        return string.Format(transferText, sourceParameter.Type, sourceParameter.CustomLongName, targetParameter.CustomLongName);
                    }
                    else
                    {
                        return string.Format(transferText, sourceParameter.Type + "/" + targetParameter.Type, sourceParameter.CustomLongName, targetParameter.CustomLongName);
                    }
                }
                else if (targetParameter != null) return string.Format(transferText, targetParameter.Type, noSource, targetParameter.CustomLongName);
                else if (sourceParameter != null) return string.Format(transferText, sourceParameter.Type, sourceParameter.CustomLongName, noTarget);
                return "";
            }
            catch (Exception)
            {
                return conversionProblem;

            }
        }
        #endregion Methods
    }
}
