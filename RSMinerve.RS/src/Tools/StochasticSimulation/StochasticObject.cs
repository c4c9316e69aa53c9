using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.Tools.StochasticSimulation
{
    /// <summary>
    /// An object type of the model in a stochastic simulation: its objects, and the parameters and initial conditions
    /// its values can be drawn for.
    /// </summary>
    public class StochasticObject : BindableBase
    {
        private bool isSelected;

        /// <summary>
        /// Type, parameters and initial conditions come from the first object; an empty list gives none.
        /// </summary>
        public StochasticObject(List<HydroObject> hydroobjects)
        {
            StochasticParameters = new List<StochasticParameter>();
            StochasticIC = new List<StochasticParameter>();

            if (hydroobjects != null && hydroobjects.Count > 0)
            {
                Type = hydroobjects.First().Type;
                StochasticParameters.AddRange(hydroobjects.First().Parameters.Select(p => new StochasticParameter(p, Type)));
                StochasticIC.AddRange(hydroobjects.First().InitialStates.Select(p => new StochasticParameter(p, Type)));
            }

            Objects = hydroobjects;
        }

        public event NotifyCollectionChangedEventHandler IsSelectedChanged;

        public List<StochasticParameter> StochasticParameters { get; set; }

        public List<StochasticParameter> StochasticIC { get; set; }

        public ObjectsType Type { get; private set; }

        public List<HydroObject> Objects { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                SetProperty(ref isSelected, value);
                // Raised on every set, and only on foreground threads.
                if (IsSelectedChanged != null && !System.Threading.Thread.CurrentThread.IsBackground)
                {
                    IsSelectedChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }
    }
}
