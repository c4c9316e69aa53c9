/*
 * Represents one state of a regulation: a Model that carries its list of transitions and a legacy
 * ID, and reads and writes its own header lines in the line-based text format before handing over
 * to the base model.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using RSMinerve.Base;

    /// <summary>
    /// An possible state for the regulation mecanism
    /// </summary>
    public class State : Model
    {
        private double version = RSApplication.DoubleFromInvariantString("4.001");


        public State() : base(ObjectsType.State)
        {
            Transitions = new List<Transition>();
        }

        // RSIII
        public int IdRSIII { get; set; }

        public List<Transition> Transitions { get; private set; }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(System.IO.StreamReader sr)
        {
            version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            sr.ReadLine(); // Model value
            // Files with a version below 4 carry an extra line with the legacy ID; newer files go
            // straight to the base data.
            if (version < 4)
            {
                IdRSIII = Convert.ToInt32(sr.ReadLine());
            }
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(System.IO.StreamWriter sw)
        {
            sw.WriteLine("State"); // Model value
            sw.WriteLine("4.001"); // Version
            base.Write(sw);
        }
    }
}
