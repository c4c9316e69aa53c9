namespace RSMinerve.ViewModels
{
    /// <summary>
    /// The DataContext that SaveAllView creates for itself; the view binds nothing yet.
    /// </summary>
    public class SaveAllViewModel
    {
    }
}
