namespace RSMinerve.RS
{
    /// <summary>
    /// Outcome of importing parameters or initial conditions from a file into a model. The import code names three
    /// outcomes differently from the messages that report them: those names share the reported member's value.
    /// </summary>
    public enum ImportResultEnum
    {
        None,
        Complete,
        CompleteWithUnusedData,
        Incomplete,
        IncompleteWithUnusedData,
        NoMatch,
        FullImport = Complete,
        IncompleteAndCompleteWithUnusedData = IncompleteWithUnusedData,
        AllUnused = NoMatch
    }
}
