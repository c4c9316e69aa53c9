/*
 * Wraps one database dataset together with a selection flag for binding; the dataset is fixed at
 * construction, and changes to IsSelected raise property-change notifications through SetProperty.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;

namespace RSMinerve.Modules.Selection.ViewModels
{
    public class DatasetViewModel : BindableBase
    {
        bool isSelected = false;

        public DatasetViewModel(DB.Dataset dataset)
        {
            Dataset = dataset;
        }

        public Dataset Dataset { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            // SetProperty only assigns and notifies when the new value differs from the stored
            // one.
            set { SetProperty(ref isSelected, value); }
        }

    
    }
}
