/*
 * Holds a zone name and a bindable selection flag. Each assignment to IsSelected raises the normal
 * property-change notification, then the IsSelectedChanged event.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Specialized;
using System.Threading;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    public class CalibrationZones : BindableBase
    {
        private string zone;
        private bool isSelected;

        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

        public event NotifyCollectionChangedEventHandler IsSelectedChanged;

        public CalibrationZones()
        {
        }

        public CalibrationZones(string mZone)
        {
            zone = mZone;
        }

        public string Zone
        {
            // Read-only; stays null when the parameterless constructor is used.
            get { return zone; }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                SetProperty(ref isSelected, value);
                // Runs on every assignment, even one that leaves the value unchanged.
                SelectedChanged(new object(), new EventArgs());
            }
        }

        private void SelectedChanged(object sender, EventArgs e)
        {
            // Skipped on background threads, so those reach only binding listeners. The Add action
            // carries the EventArgs as its changed item.
            if (IsSelectedChanged != null && !Thread.CurrentThread.IsBackground)
                IsSelectedChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
        }
    }
}
