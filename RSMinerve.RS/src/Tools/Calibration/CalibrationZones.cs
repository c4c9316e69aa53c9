/*
 * A zone name that can be ticked for calibration. Changing IsSelected notifies bindings and raises
 * IsSelectedChanged, except on background threads, where only the binding notification goes out.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;

namespace RSMinerve.RS.Tools.Calibration
{
    public class CalibrationZones : BindableBase
    {
        public delegate void EventHandler(object sender, EventArgs e);

        /// <summary>
        /// Leaves Zone null; Zone can only be set through the other constructor.
        /// </summary>
        public CalibrationZones()
        {
        }

        public CalibrationZones(string zone)
        {
            Zone = zone;
        }

        public string Zone { get; private set; }

        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                SetProperty(ref isSelected, value);
                if (IsSelectedChanged != null && !System.Threading.Thread.CurrentThread.IsBackground) IsSelectedChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsSelectedChanged;
    }
}
