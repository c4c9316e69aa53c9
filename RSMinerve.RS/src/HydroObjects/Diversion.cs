/*
 * Splits the upstream flow in two. The diverted part is read from a QUp-to-QDiverted curve stored
 * as a data series, and the remainder continues downstream as QDown. Besides the base object data,
 * that curve is what Read and Write persist.
 */
using System;
using System.IO;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// This hydraulic object is used to model a diversion of the flow at the storage dam intake .
    /// </summary>
    public class Diversion : HydroObject
    {
        private readonly Parameter mQUp;
        private readonly Parameter mQDiverted;
        private readonly Parameter mQDown;

        private readonly DataPoints mQQd = new DataPoints();

        public Diversion()
            : base(ObjectsType.Diversion)
        {
            mQQd.ParameterX.Initialize("QUp", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mQQd.ParameterY.Initialize("QDiverted", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            mQQd.Description = "QUp-QDiverted";
            Series.Add(mQQd);
            mQUp = new Parameter {Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream};
            Inputs.Add(mQUp);
            mQDiverted = new Parameter {Name = "QDiverted", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream};
            Outputs.Add(mQDiverted);
            mQDown = new Parameter {Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream};
            Outputs.Add(mQDown);

            Results.Add(new Result(mQDiverted));
            Results.Add(new Result(mQDown));
        }


        internal override void ComputeOutput()
        {
            // Interpolates the curve at the current QUp; if the curve gives 3 at QUp 10, QDown
            // becomes 7.
            mQDiverted.Value = mQQd.Interpolate(mQUp.Value);
            // Rounding to 10 decimals removes floating-point residue, so a curve that diverts all
            // the flow leaves QDown at 0 rather than at a tiny nonzero value.
            mQDown.Value = Math.Round((mQUp.Value - mQDiverted.Value), 10);
            base.ComputeOutput();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // In the layout Write produces, the discarded line holds the version text. The curve
            // is read before the base data, in the same order Write uses.
            sr.ReadLine();

            mQQd.Read(sr);
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("Diversion");
            sw.WriteLine("4.001");
            mQQd.Write(sw);
            base.Write(sw);
        }
    }
}
