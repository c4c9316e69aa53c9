namespace RSMinerve.RS
{
    /// <summary>
    /// Outcome of importing parameters or initial conditions from a file into a model.
    /// </summary>
    public enum ImportResultEnum
    {
        None,
        Complete,
        CompleteWithUnusedData,
        Incomplete,
        IncompleteWithUnusedData,
        IncompleteAndCompleteWithUnusedData,
        AllUnused,
        NoMatch,
        FullImport
    }
}
