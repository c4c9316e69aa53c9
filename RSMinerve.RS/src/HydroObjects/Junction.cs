/*
 * Models a junction node that copies its single upstream flow input unchanged to its downstream
 * flow output at each step and records the outflow as a result. It also reads and writes the
 * legacy text format, adapting pre-4 files that stored the zone as a parameter.
 */
using System;
using System.IO;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class Junction : HydroObject
    {
        private readonly Parameter mQUp;
        private readonly Parameter mQDown;

        public Junction()
          : base(ObjectsType.Junction)
        {
            mQUp = new Parameter
            {
                Name = "QUp",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mQUp);

            mQDown = new Parameter
            {
                Name = "QDown",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mQDown);

            Results.Add(new Result(mQDown));
        }

        internal override void ComputeOutput()
        {
            // The junction has no storage or losses, so the outflow equals the inflow before the
            // base class completes the step.
            mQDown.Value = mQUp.Value;

            base.ComputeOutput();
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Below version 4 the zone was an extra numeric parameter, so a temporary Zone
            // parameter is inserted at index 0 for base.Read to fill. Its value is then turned
            // into the Zone string and the parameter is removed.
            if (version < 4)
            {
                Parameter zone = new Parameter
                {
                    Name = "Zone",
                    Type = CategoryEnum.None,
                    Unit = UnitEnum.None,
                    Value = 0
                };
                Parameters.Add(zone);
            }

            base.Read(sr);

            if (version < 4)
            {
                Zone = RSApplication.ToInvariantString(Parameters[0].Value);
                Parameters.RemoveAt(0);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // The version written here is 4.001, so Read skips its pre-4 adaptation when the file
            // is reloaded.
            sw.WriteLine("Junction");
            sw.WriteLine("4.001");

            base.Write(sw);
        }
    }
}
