/*
 * Passes the wanted discharge straight through: the QWanted input is copied to the Q output on
 * each ComputeOutput, and Q is recorded as a result. The legacy text reader and writer only add a
 * header around the shared base data.
 */
using System;
using System.IO;

using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Wanted discharge turbine class 
    /// </summary>
    public class Turbine : HydroObject
    {
        #region Private readonly backing fields
        private readonly Parameter mQWanted;
        private readonly Parameter mQ;
        #endregion

        #region Constructors
        /// <summary>
        /// Default construtor
        /// </summary>
        public Turbine()
            : base(ObjectsType.Turbine)
        {
            

            mQWanted =
                new Parameter
                {
                    Name = "QWanted",
                    Type = CategoryEnum.Flow,
                    Unit = UnitEnum.CubicMetersPerSecond,
                    Position = ParameterPosition.Upstream
                };
            // Registers QWanted in the shared parameter table under the object type plus its name.
            // Its current value becomes the default and 0 the minimum.
            mQWanted.RegisterParameterData(Type+mQWanted.Name, "Wanted flow", mQWanted.Value, 0);
            Inputs.Add(mQWanted);
            mQ = new Parameter { Name = "Q", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond, Position = ParameterPosition.EveryWhere };
            Outputs.Add(mQ);

            Results.Add(new Result(mQ));
        }
        #endregion

        internal override void ComputeOutput()
        {
            // No limits or losses are applied, so a QWanted of 12.5 gives a Q of 12.5.
            mQ.Value = mQWanted.Value;
            base.ComputeOutput();
        }

        /// <summary>
        /// Read an unique data value set from .VAR file
        /// </summary>
        /// <param name="sr">StreamReader</param>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.",false)]
        internal override void Read(StreamReader sr)
        {
            // The header line is discarded without parsing, and no version check is made.
            sr.ReadLine(); //Type
            base.Read(sr);
        }
        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("Turbine");
            sw.WriteLine(@"4.001");
            base.Write(sw);
        }
    }
}
