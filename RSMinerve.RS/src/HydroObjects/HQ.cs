/*
 * Converts an input water level H into a discharge Q by interpolating an H-Q table of data points.
 * PrepareComputation finds the largest tabulated level and resets the peak level seen in the run.
 * Each ComputeOutput then interpolates Q and raises that peak. CheckResultValidity compares the
 * peak with the largest tabulated level and adds a warning when the table's top was reached.
 */
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// H-Q hydrological object.
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    public class HQ : HydroObject
    {
        #region Parameters And Results
        private readonly DataPoints mHQ = new DataPoints();
        private readonly Parameter mH; // Level, m, [longueur] : m
        private readonly Parameter mQ; // discharge in m3/s, [debit] : m3/s

        /// <summary>
        /// Largest X (level) among the H-Q points, set in PrepareComputation and compared with
        /// mHMax in CheckResultValidity.
        /// </summary>
        private double mHMaxFromHQ; // Maximum level in m
        /// <summary>
        /// Highest input level seen during the current run.
        /// </summary>
        private double mHMax;
        #endregion Parameters And Results

        /// <summary>
        /// Constructor of H-Q.
        /// </summary>
        public HQ() : base(ObjectsType.HQ)
        {

            // Series
            mHQ.ParameterX.Initialize("H", CategoryEnum.Height, UnitEnum.Meters);
            mHQ.ParameterY.Initialize("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mHQ.Description = "H-Q";
            Series.Add(mHQ);

            // Inputs
            mH = new Parameter { Name = "H", Type = CategoryEnum.Height, Unit = UnitEnum.Meters, Position = ParameterPosition.Upstream };
            Inputs.Add(mH);

            // Outputs
            mQ = new Parameter { Name = "Q", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mQ);

            Results.Add(new Result(mQ));
            Results.Add(new Result(mH) { CannotAverage = true });
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);

            // Raises mHMaxFromHQ to each point's X that exceeds it, e.g. points at 0, 1.5 and 3 m
            // starting from 0 leave it at 3.
            foreach (Point point in mHQ.Points.Where(point => point.X > mHMaxFromHQ))
                mHMaxFromHQ = point.X;

            // Reset before each run so the warning reflects only this run's levels.
            mHMax = 0;
        }

        /// <inheritdoc />
        internal override void ComputeOutput()
        {
            mQ.Value = mHQ.Interpolate(mH.Value);
            // Records the running peak level for the validity check after the run.
            if (mH.Value > mHMax) mHMax = mH.Value;
            base.ComputeOutput();
        }

        /// <inheritdoc />
        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();
            // Validation results
            if (mHMax >= mHMaxFromHQ & IsActive)
            {
                // Equality also warns: a peak of exactly 3 m against a table ending at 3 m counts
                // as attained.
                ValidMessage message = new ValidMessage() { Category = ValidMessage.MessageCategoryEnum.Warning, Message = "The maximum level of HQ '" + Description + "' has been attained or exceeded." };
                ResultValidity.Messages.Add(message);
            }

            // Raised after the message list changes so listeners read the updated validity and its
            // category.
            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        #region File

        /// <summary>
        /// Read a .rsml flow file into an instance of a  H-Q.
        /// </summary>
        /// <param name="sr">StreamReader to read.</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            sr.ReadLine(); // Exclude version
            // The series is read before the base data, matching the order Write emits them.
            mHQ.Read(sr);
            base.Read(sr);
        }

        /// <summary>
        /// Write a .rsml flow file into an instance of  H-Q.
        /// </summary>
        /// <param name="sw">StreamWriter to write.</param>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("HQ");
            sw.WriteLine("4.001"); // Version Number
            // Write order (type name, version, series, base) must stay in step with Read.
            mHQ.Write(sw);
            base.Write(sw);
        }

        #endregion File
    }
}
