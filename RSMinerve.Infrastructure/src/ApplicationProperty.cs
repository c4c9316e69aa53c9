/*
 * Names the application-level properties: project file, recent project files, database and
 * dataset.
 */
namespace RSMinerve.Infrastructure {
    public enum ApplicationProperty {
        ProjectFilename,
        RecentProjectFilenames,
        Database,
        Dataset
    }
}
