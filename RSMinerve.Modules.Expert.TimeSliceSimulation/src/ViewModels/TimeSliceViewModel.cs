/*
 * Wraps one TimeSlice for display and adds a selection flag that lives only here, not on the
 * model. The slice is fixed at construction, since its setter is private.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.Expert.TimeSliceSimulation.Models;

namespace RSMinerve.Modules.Expert.TimeSliceSimulation.ViewModels
{
    public class TimeSliceViewModel : BindableBase
    {
        private bool isSelected = false;

        public TimeSliceViewModel(TimeSlice timeSlice)
        {
            this.TimeSlice = timeSlice;
        }

        public TimeSlice TimeSlice { get; private set; }

        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

    }
}
