using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS;


namespace RSMinerve.RS.Tools.Calibration
{
    /// <summary>
    /// Proxy class allowing graphical representation of the objective function used to evaluate the goodness of the fit of a rainfall-runoff
    /// model to past data. This class does not affect the data in the calibration algorithm.
    /// </summary>
    public class ComparatorProxy : BindableBase
    {
        private bool isSelected;
        /// <summary>
        /// Occurs when [is selected changed].
        /// </summary>
        public event EventHandler IsSelectedChanged;

        public ComparatorProxy(RS.HydroObjects.Comparator comparator)
        {
            Comparator = comparator;
            Results = new ObservableCollection<ComparatorResults>();
            // Results may be filled from a calibration thread while bound to a WPF view;
            // registering the lock lets the view read the collection under the same lock. Code
            // that changes Results off the UI thread must also hold resultsLock, or the view can
            // see a half-updated list.
            BindingOperations.EnableCollectionSynchronization(Results, resultsLock);
        }

        /// <summary>
        /// The comparator.
        /// </summary>
        public RS.HydroObjects.Comparator Comparator { get; private set; }

        /// <summary>
        /// Gets or sets the threshold.
        /// </summary>
        /// <value>
        /// The threshold.
        /// </value>
        public double Threshold { get; set; }

        /// <summary>
        /// Results from a calibration, and used for comparing different calibration runs
        /// </summary>
        public ObservableCollection<ComparatorResults> Results { get; set; }
        /// <summary>   
        /// Reference timeseries
        /// </summary>
        public SeriesReference Reference { get; set; }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                // IsSelectedChanged is raised on every assignment, even when the value does not
                // change. No PropertyChanged is raised, so bindings to IsSelected are not
                // refreshed by this setter.
                this.isSelected = value;
                if (this.IsSelectedChanged != null)
                    IsSelectedChanged(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Only the constructor registers this lock, so a collection later assigned through the
        /// Results setter is not synchronized.
        /// </summary>
        private readonly object resultsLock = new object();
        #endregion
    }
}
