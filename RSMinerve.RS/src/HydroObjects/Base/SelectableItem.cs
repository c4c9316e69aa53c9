using System;
using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// A named on/off choice, such as one day of the week of a rule's time window.
    /// SelectionChanged is raised only when IsSelected really changes.
    /// </summary>
    public class SelectableItem : BindableBase
    {
        private bool isSelected;

        public SelectableItem(string name, bool isSelected)
        {
            Name = name;
            this.isSelected = isSelected;
        }

        public event EventHandler SelectionChanged;

        public string Name { get; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (SetProperty(ref isSelected, value))
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
