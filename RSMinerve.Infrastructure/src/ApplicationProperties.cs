namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Keys for stored application settings, one member for each value kept.
    /// </summary>
    public enum ApplicationProperties
    {
        /// <summary>
        /// Filename with path of current RS Project
        /// </summary>
        ProjectFilename,
        /// <summary>
        /// List of recent RS Project filenames
        /// </summary>
        RecentProjectFilenames,
        /// <summary>
        /// Current RS database
        /// </summary>
        Database,
        /// <summary>
        /// Current Dataset
        /// </summary>
        Dataset

    }

}
