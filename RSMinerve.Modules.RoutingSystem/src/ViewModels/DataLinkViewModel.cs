namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    using Microsoft.Practices.Prism.Mvvm;
    using RSMinerve.RS.HydroObjects.Base;

    /// <summary>
    /// This class represent the ViewModel for the DataLink.
    /// </summary>
    public class DataLinkViewModel : BindableBase
    {
        /// <summary>
        /// Indicates whether the DataLink is selected.
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkViewModel"/> class.
        /// </summary>
        /// <param name="dataLink">
        /// The DataLink related to this ViewModel.
        /// </param>
        public DataLinkViewModel(DataLink dataLink)
        {
            // The link is fixed at construction and raises no change notification. A null argument
            // is stored as is.
            this.DataLink = dataLink;
        }

        /// <summary>
        /// Gets the data link.
        /// </summary>
        public DataLink DataLink { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether it is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                // SetProperty notifies bindings only when the value actually changes, so assigning
                // the current value again raises nothing.
                this.SetProperty(ref this.isSelected, value);
            }
        }
    }
}
