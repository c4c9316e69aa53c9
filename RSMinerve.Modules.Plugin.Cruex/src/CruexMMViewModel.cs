/*
 * Wraps one Scenario for binding and tracks a selection flag, with Prism's BindableBase notifying
 * views when that flag changes.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.Plugin.Cruex.Models;

namespace RSMinerve.Modules.Plugin.Cruex.ViewModels
{
    public class CruexMMViewModel : BindableBase
    {
        #region Members

        private bool isSelected;

        #endregion

        #region Constructors

        public CruexMMViewModel(Scenario scenario)
        {
            Scenario = scenario;
        }

        #endregion

        #region Properties

        public Scenario Scenario
        {
            get;
            // Only this class can assign the Scenario, so it stays the one passed to the
            // constructor.
            private set;
        }
        
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                // SetProperty stores the value and raises PropertyChanged only when it differs
                // from the current one.
                SetProperty(ref isSelected, value);
            }
        }
        #endregion
    }
}
