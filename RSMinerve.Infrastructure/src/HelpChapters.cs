/*
 * Holds help-document anchors, each a URL fragment with spaces percent-encoded as %20, naming a
 * chapter or numbered section. All constants except UserManual start with '#' followed by the
 * encoded heading text, for example "#Chapter%205.%20GIS" for the GIS chapter.
 */
namespace RSMinerve.Infrastructure {
    public static class HelpChapters {
        public const string UserManual = "";
        public const string TechnicalManual = "#Technical%20Manual";
        public const string RoutingSystem = "#1.5.%20The%20Model%20interface";
        public const string Database = "#Chapter%204.%20Database";
        public const string GIS = "#Chapter%205.%20GIS";
        public const string Calibrator = "#7.1.%20Automatic%20calibration";
        public const string ScenarioSim = "#7.2.%20Scenario%20simulation";
        public const string Stochastic = "#7.3.%20Stochastic%20simulation";
        public const string TimeSlice = "#7.4.%20Time-slice%20simulation";
        public const string Optimizator = "#7.5.%20Optimizator";
        public const string Plugins = "#Chapter%208.%20Plugins";
    }
}
