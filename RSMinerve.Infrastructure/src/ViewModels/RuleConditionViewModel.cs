/*
 * Wraps a RuleCondition for editing and writes each edited field straight into that condition.
 * After each write it raises a Description change and the DescriptionChanged event so listeners
 * can refresh. Initialize must run before any property is read, because it stores the model and
 * planner and builds the type, zone and result lists. Choosing a hydro object takes two steps:
 * SelectedType and SelectedZone narrow AvailableObjects, and setting HO then refills ParameterList
 * from that object's results. UpdatePlannerConditionFilter moves the filter back to match an HO
 * that is already set.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RSMinerve.Infrastructure.ViewModels
{
    public class RuleConditionViewModel : BindableBase
    {
        /// <summary>
        /// Sentinel placed at index 0 of ZoneList; when it is selected, AvailableObjects filters by
        /// type alone.
        /// </summary>
        private const string StrAllZones = "All zones";

        private RSModel rsModel;
        private Planner planner;

        private ObjectsType selectedType;
        private string selectedZone;


        /// <summary>
        /// Leaves every field unset, so Initialize must be called before any getter that reads
        /// Condition, planner or rsModel.
        /// </summary>
        public RuleConditionViewModel()
        {
        }

        public RuleConditionViewModel(RSModel rsmodel, Planner planner, RuleCondition condition)
        {
            Initialize(rsmodel, planner, condition);
        }

        public event EventHandler DescriptionChanged;


        /// <summary>
        /// Throws ArgumentNullException for a null argument, but rsModel is already stored if only
        /// planner or condition is null; ActiveProject and its Model are read without checks.
        /// </summary>
        public void Initialize(RSModel rsmodel, Planner planner, RuleCondition condition)
        {
            this.rsModel = rsmodel ?? throw new ArgumentNullException("rsmodel");
            this.planner = planner ?? throw new ArgumentNullException("planner");

            this.Condition = condition ?? throw new ArgumentNullException("condition");


            ObjTypeCollection = new List<ObjectsType>();
            // A type is offered only if at least one object in the project has it, so the type
            // picker lists no empty categories.
            foreach (ObjectsType t in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
            {
                if (rsmodel.ActiveProject.Model.Objects.AnyChildren((HydroObject ho) => ho.Type == t))
                {
                    ObjTypeCollection.Add(t);
                }
            }

            // Zones A and B become the list [All zones, A, B], so the initial selection below is
            // always the sentinel.
            ZoneList = rsmodel.ActiveProject.Zones.ToList();
            ZoneList.Insert(0, StrAllZones);

            // Sets the backing field directly, so no change notice is raised during setup.
            selectedZone = ZoneList.FirstOrDefault();


            // When the condition already references an object, its results are preloaded so the
            // parameter picker is filled from the start.
            ParameterList = HO != null ? new ObservableCollection<Result>(HO.Results) : new ObservableCollection<Result>();

        }

        public RuleCondition Condition { get; private set; }

        public string Name
        {
            get => Condition.Name;
            set
            {
                Condition.Name = value;
                // Unlike the other forwarding setters, this one also notifies its own property.
                base.OnPropertyChanged("Name");
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string Description => Condition.Description;
        public bool FromInput
        {
            get => Condition.FromInput;
            set
            {
                // Each source flag is written on its own; this setter does not clear the other
                // From flags.
                Condition.FromInput = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool FromHO
        {
            get => Condition.FromHO;
            set
            {
                Condition.FromHO = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool FromRuleState
        {
            get => Condition.FromRuleState;
            set
            {
                Condition.FromRuleState = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public bool FromAlways
        {
            get => Condition.FromAlways;
            set
            {
                Condition.FromAlways = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Parameters PlannerInputs => planner.Inputs;
        public Parameter Input
        {
            get => Condition.Input;
            set
            {
                Condition.Input = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public OperatorEnum Operator
        {
            get => Condition.Operator;
            set
            {
                Condition.Operator = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string CustomValue
        {
            get => Condition.CustomValue;
            set
            {
                Condition.CustomValue = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Filter відображення HO

        public List<ObjectsType> ObjTypeCollection { get; private set; }

        public ObjectsType SelectedType
        {
            get => selectedType;
            set
            {
                // SetProperty notifies only on a real change, but AvailableObjects is announced
                // every time so the bound object list queries again.
                SetProperty<ObjectsType>(ref this.selectedType, value, "SelectedType");
                base.OnPropertyChanged("AvailableObjects");
            }
        }

        public List<string> ZoneList { get; private set; }
        public string SelectedZone
        {
            get => selectedZone;
            set
            {
                SetProperty<string>(ref this.selectedZone, value, "SelectedZone");
                base.OnPropertyChanged("AvailableObjects");
            }
        }

        public List<HydroObject> AvailableObjects
        {
            get
            {
                // A null or empty zone yields null rather than an empty list.
                if (selectedZone == null || selectedZone.Equals(string.Empty))
                {
                    return null;
                }
                else
                {
                    // Rebuilt on every read: the sentinel matches on type only, and any other zone
                    // must match both type and zone.
                    var objs = selectedZone.Equals(StrAllZones) ?
                        rsModel.ActiveProject.Model.Objects.WhereChildren((HydroObject ho) => ho.Type == selectedType).ToList() :
                        rsModel.ActiveProject.Model.Objects.WhereChildren((HydroObject ho) => ho.Type == selectedType && ho.Zone == selectedZone).ToList();

                    // Drops the planner from the candidates, so it can never be picked as its own
                    // condition source.
                    objs.Remove(planner);
                    return objs;
                }
            }
        }
        #endregion

        public HydroObject HO
        {
            get => Condition.HO;
            set
            {
                Condition.HO = value;

                // Refilled in place because no ParameterList change is raised; views stay bound to
                // the same ObservableCollection. Condition.Parameter is left unchanged, and
                // neither Description nor DescriptionChanged fires here.
                ParameterList.Clear();
                if (value != null)
                {
                    foreach (var p in value.Results)
                    {
                        ParameterList.Add(p);
                    }
                }
                base.OnPropertyChanged("HO");
            }
        }

        public ObservableCollection<Result> ParameterList { get; private set; }
        public Result Parameter
        {
            get => Condition.Parameter;
            set
            {
                Condition.Parameter = value;
                base.OnPropertyChanged("Parameter");

                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns a new copy of the planner's rules on each read.
        /// </summary>
        public List<Rule> PlannerRuleList => planner.RuleList.ToList();

        public Rule SelectedRuleState
        {
            get => Condition.SelectedRuleState;
            set
            {
                Condition.SelectedRuleState = value;
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string RuleStateOnOff
        {
            get => Condition.RuleStateOnOff;
            set
            {
                Condition.RuleStateOnOff = value;
                base.OnPropertyChanged(nameof(RuleStateOnOff));
                base.OnPropertyChanged("Description");
                this.DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Does nothing when HO is null. It writes the backing fields instead of using the setters,
        /// so AvailableObjects is announced once after both values change.
        /// </summary>
        public void UpdatePlannerConditionFilter()
        {
            if (HO != null)
            {
                selectedType = HO.Type;
                selectedZone = HO.Zone;
                base.OnPropertyChanged(nameof(SelectedType));
                base.OnPropertyChanged(nameof(SelectedZone));
                base.OnPropertyChanged(nameof(AvailableObjects));
            }
        }
    }
}
