/*
 * Names river routing kinds; explicit integers mean reordering members leaves their values
 * unchanged.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    public enum RiverType
    {
        LagTime = 14,
        Kinematic = 11,
        MuskingumCunge = 12,
        StVenant = 13,
    }
}
