/*
 * Wraps a Planner, fixed at construction, as a selectable item for data binding; a change of
 * IsSelected reaches bindings through PropertyChanged first, then listeners to IsSelectedChanged.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// A planner offered for selection. IsSelectedChanged is raised only when IsSelected really
    /// changes.
    /// </summary>
    public class PlannerObject : BindableBase
    {

        public PlannerObject(Planner planner)
        {
            Planner = planner;
        }

        public event EventHandler IsSelectedChanged;

        #region Properties

        public Planner Planner { get; private set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // SetProperty returns false when the new value equals the stored one, so setting
                // the same value again raises neither notification.
                if (SetProperty(ref _isSelected, value))
                    IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

    }
}
