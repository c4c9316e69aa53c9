/*
 * Represents one zone name with its hydro objects and a selection state that notifies bound views
 * when it changes.
 */
using RSMinerve.RS.HydroObjects.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RSMinerve.Modules.EditingTool.ViewModels
{
    public class ZoneViewModel : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        #region Constructors

        public ZoneViewModel(string zone)
        {
            Zone = zone;
            Objects = new ObservableCollection<HydroObject>();
        }

        /// <summary>
        /// Copies the given list into a new observable collection, and the Objects reference cannot
        /// be replaced afterwards.
        /// </summary>
        public ZoneViewModel(string zone, List<HydroObject> objects)
        {
            Zone = zone;
            Objects = new ObservableCollection<HydroObject>(objects);
        }

        #endregion // Constructors

        private bool isSelected;

        public ObservableCollection<HydroObject> Objects { get; }
        public string Zone { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the zone is checked
        /// </summary>
        public bool IsSelected {
            get { return isSelected; }
            // SetProperty raises PropertyChanged only when the new value differs from the stored
            // one.
            set { SetProperty(ref isSelected, value); }
        }
    }
}
