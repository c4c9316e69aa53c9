/*
 * Groups a list of hydro objects for calibration and builds the calibration parameter list from
 * the first object alone, tagging each parameter with that object's type. A null or empty list
 * leaves Type at its default and the parameter list empty, while Objects still stores the list as
 * given. Changing IsSelected notifies bindings and raises IsSelectedChanged, except on background
 * threads.
 */
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Practices.Prism.Mvvm;
namespace RSMinerve.RS.Tools.Calibration
{
    public class CalibrationObject : BindableBase
    {
        public delegate void EventHandler(object sender, EventArgs e);

        public CalibrationObject()
        {
            CalibrationParameters = new List<CalibrationParameter>();
        }

        public CalibrationObject(List<HydroObject> hydroobjects)
        {
            CalibrationParameters = new List<CalibrationParameter>();

            if (hydroobjects != null && hydroobjects.Count > 0)
            {

                // Type must be set before SetCalibrationParameters runs, because each
                // CalibrationParameter is built with this.Type.
                this.Type = hydroobjects.First().Type;
                SetCalibrationParameters(hydroobjects.First());
            }

            Objects = hydroobjects;
        }

        private void SetCalibrationParameters(HydroObject hydroobject)
        {
            foreach (var parameter in hydroobject.Parameters)
            {
                // One CalibrationParameter per parameter, in the object's own order; repeated
                // calls would append duplicates.
                CalibrationParameters.Add(new CalibrationParameter(parameter, this.Type));
            }

            OnPropertyChanged(() => CalibrationParameters);
        }

        public List<CalibrationParameter> CalibrationParameters { get; set; }

        public ObjectsType Type { get; private set; }

        public List<HydroObject> Objects { get; private set; }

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
