using System;
using System.IO;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    ///     Class defining the structure efficiency element.
    ///     A structure efficiency element defines a efficiency applied to the flow.
    /// </summary>
    public class StructureEfficiency : HydroObject
    {
        #region Constructor

        /// <summary>
        ///     Constructor of the class
        /// </summary>
        public StructureEfficiency() : base(ObjectsType.StructureEfficiency)
        {
            // Inputs / outputs
            mQup = new Parameter { Name = "QUp", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Upstream };
            Inputs.Add(mQup);
            mQdown = new Parameter { Name = "QDown", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQdown);
            mQlost = new Parameter { Name = "QLost", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.Downstream };
            Outputs.Add(mQlost);

            // Parameters
            mEfficiency = new Parameter { Name = "Efficiency", Type = CategoryEnum.None, Unit = UnitEnum.None, Value = 1 };
            // The registered range is 0 to 1, and PrepareComputation clamps the value into it.
            mEfficiency.RegisterParameterData(Type + mEfficiency.Name, "Efficiency of the structure", mEfficiency.Value, 0, 1);
            Parameters.Add(mEfficiency);

            // Results
            Results.Add(new Result(mQdown));
            Results.Add(new Result(mQlost));
        }

        #endregion Constructor

        #region Internal Methods

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // Clamped before each run, so for a non-negative inflow QDown never exceeds QUp and
            // QLost is never negative. For example, 1.2 becomes 1 and -0.1 becomes 0. The clamp
            // overwrites the stored parameter value itself.
            if (mEfficiency.Value < 0) mEfficiency.Value = 0;
            if (mEfficiency.Value > 1) mEfficiency.Value = 1;
        }

        internal override void ComputeOutput()
        {
            mQComput = mQup.Value;

            mQdown.Value = mQComput * mEfficiency.Value;
            // Lost flow is the remainder, so QDown plus QLost reproduces QUp. For example, QUp of
            // 10 m³/s at efficiency 0.8 gives QDown 8 and QLost 2.
            mQlost.Value = mQComput - mQdown.Value;

            base.ComputeOutput();
        }

        #endregion Internal Methods

        #region Parameters

        /// <summary>
        ///     Q up
        /// </summary>
        private readonly Parameter mQup;

        /// <summary>
        ///     Computation variable inflow
        /// </summary>
        private double mQComput;

        /// <summary>
        ///     Efficiency
        /// </summary>
        private readonly Parameter mEfficiency;

        /// <summary>
        ///     Q down
        /// </summary>
        private readonly Parameter mQdown;

        /// <summary>
        ///     Q lost
        /// </summary>
        private readonly Parameter mQlost;

        #endregion Parameters

        #region IXmlSerializable

        #region IXmlSerializable write / read

        /// <summary>
        /// Method to write an object in the stream sw.
        /// </summary>
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("StructureEfficiency");
            //Save version
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        /// <summary>
        /// Method to read an object from the stream sr.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {
            // One header line is discarded without checking. Nothing in this Read depends on the
            // save version.
            sr.ReadLine(); //Classname

            base.Read(sr);
        }

        #endregion IXmlSerializable write / read

        #endregion IXmlSerializable
    }
}
