/*
 * Leaf tree node for a single Result, named by its parameter's custom long name. It carries a
 * check flag that raises change notification for the view.
 */
namespace RSMinerve.Infrastructure
{
    using RSMinerve.RS.HydroObjects.Base;

    public class TVResultViewModel : TreeViewItemViewModel
    {
        private bool isChecked;

        public TVResultViewModel(Result result, TVHydroObjectViewModel parent) : base(parent, true)
        {
            Result = result;
        }

        public Result Result { get; set; }
        public string Name => Result.Parameter.CustomLongName;

        public bool IsChecked
        {
            get => isChecked;
            // SetProperty notifies only when the value actually changes.
            set => _ = SetProperty(ref isChecked, value);
        }
    }
}
