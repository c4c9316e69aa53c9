/*
 * Holds one zone name with a selection flag that a bindable list can show. Setting IsSelected
 * updates the flag through SetProperty and then raises IsSelectedChanged so listeners learn of the
 * change.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    public class StochasticZones : BindableBase
    {
        private string zone;
        private bool isSelected;

        /// <summary>
        /// Leaves the zone null.
        /// </summary>
        public StochasticZones()
        {
            
        }

        public StochasticZones(String mZone)
        {
            this.zone = mZone;
        }

        public String Zone { get { return this.zone; } }
        public bool IsSelected
        {
            get { return this.isSelected; }
            set {
                this.SetProperty(ref this.isSelected, value);
                // Raised on every set, even when the value did not change.
                this.SelectedChanged(new Object(), new EventArgs());
            }
        }

        public delegate void CollectionChangedEventHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler IsSelectedChanged;
        private void SelectedChanged(System.Object sender, EventArgs e)
        {
            if (this.IsSelectedChanged != null)
            {
                // When the set comes from a background thread, the flag is stored but no event is
                // raised.
                if (System.Threading.Thread.CurrentThread.IsBackground == false)
                {
                    // Sent as an Add change whose changed item is the EventArgs, not the zone.
                    this.IsSelectedChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, e));
                }
            }
        }




    }

}
