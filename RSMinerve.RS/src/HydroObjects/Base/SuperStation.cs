/*
 * Pairs a database station with its distance and interpolation weight for one hydro object's
 * spatial search.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    using RSMinerve.Base;
    using RSMinerve.Base.Converters;
    using RSMinerve.DB;
    using System;

    public class SuperStation : IComparable<SuperStation>
    {
        #region Properties
        public RSMinerve.DB.Station Station { get; set; }
        public double Distance { get; set; }
        public double Weight { get; set; }

        public override string ToString()
        {
            return "SuperStation - " + Station.Name;
        }
        /// <summary>
        /// Orders by Weight ascending, so a sort puts the lowest weights first; a null argument
        /// throws.
        /// </summary>
        public int CompareTo(SuperStation other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            return Weight.CompareTo(other.Weight);
        }

        #endregion

        public SuperStation()
        {
        }
    }
}
