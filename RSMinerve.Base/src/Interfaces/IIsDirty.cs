using System;

namespace RSMinerve.Base.Interfaces
{
    /// <summary>
    /// Implementers report whether they hold changes not yet saved; the setter is public so callers
    /// can also clear or raise the flag.
    /// </summary>
    public interface IIsDirty
    {
        bool IsDirty { get; set; }
    }

    /// <summary>
    /// To list interface that will be populated by timeseries in 
    /// order to fill databeases with the timeseries
    /// </summary>
    public interface ITimeSeries
    {
        /// <summary>
        /// classname of object
        /// </summary>
        string ObjectName { get; }

        /// <summary>
        /// instancename of object
        /// </summary>
        string Name { get; }

        /// <summary>
        /// type of values
        /// </summary>
        CategoryEnum Type { get; }

        /// <summary>
        /// unit of values
        /// </summary>
        UnitEnum Unit { get; }

        /// <summary>
        /// amount of 'rows' of values 
        /// </summary>
        Int32 Count { get; }

        /// <summary>
        /// when making a databasesnapshot this boolean
        /// can state wheter a timeserie should be added
        /// to the database or not.
        /// </summary>
        bool IsVisible { get; set; }
        /// <summary>
        /// Raised when IsVisible changes, so listeners can update which series a database snapshot
        /// will include.
        /// </summary>
        event EventHandler OnIsVisibleChanged;
    }
}
