/*
 * Supplies a time series as a single output variable: PrepareComputation resets currentTime to 0,
 * each ComputeOutput interpolates the series at currentTime into the variable, and each
 * AdvanceTime adds Dt to it. The variable is both an output and a recorded result, and renaming it
 * through its ParameterUpdated event relabels the series Y axis, clears stored results and unlocks
 * the points. Editing depends on downstream links: CheckModelValidity locks the series when it has
 * none, and ResetVariable restores the defaults only when it has none.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// TimeSerie hydroobject
    /// </summary>
    public class TimeSerie : HydroObject, IHydroObjectWithVariable
    {
        #region Private readonly backing fields
        private const string defaultName = "Value";
        private const CategoryEnum defaultType = CategoryEnum.None;
        private const UnitEnum defaultUnit = UnitEnum.None;
        /// <summary>
        /// Simulation clock read by ComputeOutput. With Dt 600 the steps read the series at 0, 600,
        /// 1200 and so on.
        /// </summary>
        private double currentTime;
        /// <summary>
        /// Time series XY points
        /// </summary>
        private readonly DataPoints mXY = new DataPoints();
        /// <summary>
        /// Global variable
        /// </summary>
        private readonly Parameter variable;
        /// <summary>
        /// Global variable result
        /// </summary>
        private readonly Result variableResult;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public TimeSerie()
            : base(ObjectsType.TimeSerie)
        {
            mXY.ParameterX.Initialize("Time", CategoryEnum.Time, UnitEnum.Minutes);
            mXY.ParameterY.Initialize(defaultName, defaultType, defaultUnit);

            mXY.XDataFormat = DataPoints.AbscissaType.Number;
            mXY.Description = @"Time series";
            mXY.IsReadOnly = true;

            Series.Add(mXY);

            this.Outputs.MustBeSaved = true;

            //Add variable parameter (used when used in an equation)
            variable = new Parameter
                           {
                               Name = defaultName,
                               Type = defaultType,
                               Unit = defaultUnit,
                               Position = ParameterPosition.EveryWhere
                           };
            // The instance assigned in ComputeOutput is the one exposed as output and wrapped by
            // the Result below.
            Outputs.Add(variable);

            //Add variable result
            variableResult = new Result(variable);
            Results.Add(variableResult);
            // Subscribed only after variableResult exists, because the handler clears it.
            variable.ParameterUpdated += UpdateSeriesParameter;
        }
        #endregion

        public void ResetVariable()
        {
            // A linked series keeps its name, unit and points. Only an unlinked one is reset to
            // defaults, emptied and locked.
            if (DownLinks.Count != 0)
            {
                return;
            }
            variable.Update(defaultName, defaultType, defaultUnit);
            mXY.ParameterY.Update(defaultName, defaultType, defaultUnit);
            mXY.IsReadOnly = true;
            mXY.Points.Clear();
            variableResult.Clear();
        }

        internal override void CheckModelValidity()
        {
            // Points become editable only once at least one downstream link exists.
            mXY.IsReadOnly = !DownLinks.Any();
            base.CheckModelValidity();
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            currentTime = 0;
        }

        internal override void ComputeOutput()
        {
            // Runs before AdvanceTime in each step, so the first value is taken at time 0.
            variable.Value = mXY.Interpolate(currentTime);
            base.ComputeOutput();
        }

        internal override void AdvanceTime()
        {
            base.AdvanceTime();
            currentTime += Dt;
        }

        /// <summary>
        /// Read an unique data value set from .VAR file
        /// </summary>
        /// <param name="sr">StreamReader</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.",false)]
        internal override void Read(StreamReader sr)
        {
            var ver = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            mXY.Read(sr);
            // Files older than 4.0 carry a zone value in the parameter block. A temporary Zone
            // parameter is added before base.Read so that value has an entry to land in.
            if (ver < 4.0)
            {
                var zone = new Parameter
                {
                    Name = "Zone",
                    Type = CategoryEnum.None,
                    Unit = UnitEnum.None,
                    Value = 0
                };
                Parameters.Add(zone);
            }
            base.Read(sr);
            if (ver < 4.0)
            {
                // The zone is taken from index 0 as invariant-culture text, so a value of 3
                // becomes "3". The entry is then removed so Parameters ends as it was before the
                // read.
                Zone = Parameters[0].Value.ToString(RSApplication.InvariantCulture);
                Parameters.RemoveAt(0);
            }
        }
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("TimeSerie");
            // The version written is 4.001, so reading the file back skips the pre-4.0 Zone
            // handling.
            sw.WriteLine(@"4.001");
            mXY.Write(sw);
            base.Write(sw);
        }

        /// <summary>
        /// Updates the series parameter when the variable has been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateSeriesParameter(object sender, EventArgs e)
        {
            // Senders that are not a Parameter skip the relabelling but still raise the Outputs
            // change notification.
            if (sender is Parameter parameter)
            {
                mXY.ParameterY.Update(
                    parameter.Name,
                    parameter.Type,
                    parameter.Unit);
                // Stored values belong to the old name and unit, so they are discarded and the
                // series is unlocked.
                variableResult.Clear();
                mXY.IsReadOnly=false;
            }
            OnPropertyChanged(() => Outputs);
        }
    }
}
