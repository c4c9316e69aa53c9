namespace RSMinerve.Diagram
{
    /// <summary>
    /// What the diagram shows: a model's objects and links, or a regulation's states and transitions.
    /// </summary>
    public enum MapModeEnum
    {
        ModeModel,
        ModeRegulation
    }
}
