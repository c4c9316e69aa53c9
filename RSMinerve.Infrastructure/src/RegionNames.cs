namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// A central location for the definition of the names of RSMinerve regions.
    /// </summary>
    public static class RegionNames
    {
        /// <summary>
        /// The ribbon region.
        /// </summary>
        public const string ToolbarRegion = "ToolbarRegion";
        /// <summary>
        /// The workspace region.
        /// </summary>
        public const string WorkspaceRegion = "WorkspaceRegion";
        /// <summary>
        /// The main menu region.
        /// </summary>
        public const string MainMenuRegion = "MainMenuRegion";
        /// <summary>
        /// The expert navigation region.
        /// </summary>
        public const string ExpertNavigationRegion = "ExpertNavigationRegion";
        /// <summary>
        /// The plugins menu region.
        /// </summary>
        public const string PluginsNavigationRegion = "PluginsNavigationRegion";

        /// <summary>
        /// The expert menu region.
        /// </summary>
        public const string ExpertMenuRegion = "ExpertMenuRegion";
        /// <summary>
        /// The bottom region.
        /// </summary>
        public const string RSBottomRegion = "RSBottomRegion";
        /// <summary>
        /// The toolbar region.
        /// </summary>
        public const string RSToolbarRegion = "RSToolbarRegion";
        /// <summary>
        /// The solver window.
        /// </summary>
        public const string RSSolverRegion = "RSSolverRegion";
        /// <summary>
        /// The report window.
        /// </summary>
        public const string RSReportRegion = "RSReportRegion";
        /// <summary>
        /// The expert navigation region.
        /// </summary>
        public const string RSExpertNavigationRegion = "RSExpertNavigationRegion";
        /// <summary>
        /// The plugins menu region.
        /// </summary>
        public const string RSPluginsNavigationRegion = "RSPluginsNavigationRegion";

        /// <summary>
        /// The GIS bottom region.
        /// </summary>
        public const string GISBottomRegion = "GISBottomRegion";
        /// <summary>
        /// The GIS toolbar region.
        /// </summary>
        public const string GISToolbarRegion = "GISToolbarRegion";
        /// <summary>
        /// The solver window.
        /// </summary>
        public const string GISSolverRegion = "GISSolverRegion";
        /// <summary>
        /// The report window.
        /// </summary>
        public const string GISReportRegion = "GISReportRegion";
    }
}
