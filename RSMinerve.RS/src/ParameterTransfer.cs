/*
 * Holds one parameter mapping from a source to a target, each given by an optional index and a
 * name, plus a description; all values are set once by the constructor.
 */
namespace RSMinerve.RS
{
    public class ParameterTransfer
    {
        /// <summary>
        /// Arguments are stored as given, with no validation, so a null index or name is kept as
        /// is.
        /// </summary>
        public ParameterTransfer(string description, int? sourceIndex, string sourceName, int? targetIndex, string targetName)
        {
            this.Description = description;
            this.SourceIndex = sourceIndex;
            this.TargetIndex = targetIndex;
            this.SourceName = sourceName;
            this.TargetName = targetName;
        }
        /// <summary>
        /// Private setters keep the mapping read-only outside this class once it is built.
        /// </summary>
        public int? SourceIndex { get; private set; }
        public int? TargetIndex { get; private set; }
        public string Description { get; private set; }
        public string SourceName { get; private set; }
        public string TargetName { get; private set; }
    }
}
