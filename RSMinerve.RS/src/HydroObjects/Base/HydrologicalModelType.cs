/*
 * Names hydrological model kinds, each with an explicit, non-sequential integer unaffected by
 * declaration order.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    public enum HydrologicalModelType
    {
        GR4J = 4,
        GSM = 6,
        HBV = 7,
        SAC = 17,
        SOCONT = 20,
        GR3 = 3,
        GlacierGSM = 2,
        SnowGSM = 19,
        SWMM = 24,
    }
}
