/*
 * Enumerates data link directions.
 */
namespace RSMinerve.RS.HydroObjects.Base
{
    public enum DataLinkDirection
    {
        /// <summary>
        /// Zero, so unassigned fields default to None.
        /// </summary>
        None = 0,

        UpDown,

        DownUp
    }
}
