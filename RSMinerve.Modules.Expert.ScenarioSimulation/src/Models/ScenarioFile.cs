/*
 * Pairs a scenario file's path with its bare name, both fixed at construction.
 */
using System.IO;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Models
{
    public class ScenarioFile
    {
        public ScenarioFile(string filepath)
        {
            Filepath = filepath;
            // For example, "data/run1.csv" yields "run1".
            Filename = Path.GetFileNameWithoutExtension(filepath);
        }

        public string Filepath { get; private set; }

        public string Filename { get; private set; }
    }
}
