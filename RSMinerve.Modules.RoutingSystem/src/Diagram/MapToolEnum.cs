namespace RSMinerve.Diagram
{
    /// <summary>
    /// What a click on the diagram does: select and move, select only (background editing), draw a link, draw a
    /// transition, or place the pending object (ToolOther).
    /// </summary>
    public enum MapToolEnum
    {
        ToolSelect,
        ToolSelection,
        ToolLink,
        ToolTransition,
        ToolOther
    }
}
