using Microsoft.Practices.Prism.Mvvm;
using System;

namespace RSMinerve.RS.Tools.Optimization
{
    /// <summary>
    /// A zone holding planners, offered for selection. IsSelectedChanged is raised only when
    /// IsSelected really changes.
    /// </summary>
    public class PlannerZones : BindableBase
    {

        public PlannerZones(string zone)
        {
            Zone = zone;
        }

        public event EventHandler IsSelectedChanged;

        #region Properties

        public string Zone { get; private set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (SetProperty(ref _isSelected, value))
                    IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

    }
}
