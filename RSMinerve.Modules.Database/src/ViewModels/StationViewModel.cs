/*
 * Wraps one Station as a tree node whose SensorViewModel children are built lazily and then kept
 * in step with the station's Sensors collection through its CollectionChanged event. Commands on
 * this node and on its sensor children change the model first, and the collection handler then
 * adds, removes or rebuilds child view models and moves the selection. Cut, copy and paste go
 * through the static DatabaseViewModel.ClipBoard, and a pasted sensor whose name already exists
 * can be merged after a Yes/No prompt. ExtendedStation bundles a station with its dataset and
 * group under a combined display name.
 */
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Database.Interfaces;
using System;
using System.Collections.Specialized;
using System.Linq;

namespace RSMinerve.Modules.Database.ViewModels
{
    public class StationViewModel : TreeViewItemViewModel, IDatabaseTreeViewItem
    {
        private readonly IEventAggregator eventAggregator;
        private readonly Station station;

        /// <summary>
        /// Commands are created once here, and both model events are subscribed before the node is
        /// used.
        /// </summary>
        public StationViewModel(Station station, DatasetViewModel parentDataset, IEventAggregator eventAggregator) : base(parentDataset, true)
        {
            this.eventAggregator = eventAggregator;
            this.station = station ?? throw new ArgumentNullException("station");

            // Commands            
            InsertCommand = new DelegateCommand(InsertExecute, CanInsertExecute);
            DeleteCommand = new DelegateCommand(DeleteExecute, CanDeleteExecute);
            CutCommand = new DelegateCommand(Cut, CanCut);
            CopyCommand = new DelegateCommand(Copy, CanCopy);
            PasteCommand = new DelegateCommand(Paste, CanPaste);
            // Listen for changes            
            this.station.Sensors.CollectionChanged += OnSensorsCollectionChanged;
            // The tree shows Name, which reads the station's.
            this.station.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") OnPropertyChanged(() => Name); };
        }

        public string Name => station != null ? station.Name : string.Empty;

        public Station Station
        {
            get
            {
                // Rebuilds the children whenever their count differs from the sensor count, so
                // callers such as Cut and Copy read the station after the child list matches it.
                if(base.Children.Count != station.Sensors.Count)
                {
                    LoadChildren();
                }
                return station;
            }
        }
        public DelegateCommand InsertCommand { get; private set; }
        public DelegateCommand DeleteCommand { get; private set; }
        public DelegateCommand CutCommand { get; private set; }
        public DelegateCommand CopyCommand { get; private set; }
        public DelegateCommand PasteCommand { get; private set; }

        /// <summary>
        /// Each call replaces every child with a fresh SensorViewModel built from the current
        /// sensors.
        /// </summary>
        protected override void LoadChildren()
        {
            Children.Clear();
            var sensorViewModels = station.Sensors.Select(s => new SensorViewModel(s, this, eventAggregator));
            Children.AddRange(sensorViewModels);
        }

        public void Add()
        {
            station.NewSensor();
        }

        public void Remove(SensorViewModel sensorViewModel)
        {
            if(sensorViewModel == null)
            {
                throw new ArgumentNullException("sensorViewModel");
            }

            station.RemoveSensor(sensorViewModel.Sensor);
        }

        public void Delete(SensorViewModel sensorViewModel)
        {
            if(sensorViewModel == null)
            {
                throw new ArgumentNullException("sensorViewModel");
            }

            // Find index of original
            var index = Children.IndexOf(sensorViewModel);
            // Delete in model
            station.DeleteSensor(sensorViewModel.Sensor);

            // Selects the previous sibling, e.g. deleting index 2 of 4 selects index 1; index 0
            // (or -1 if not found) falls back to the new first child, if any.
            if(index > 0)
            {
                // Select the previous item
                Children[index - 1].IsSelected = true;
            }
            else if(Children.Any())
            {
                // This was the first item so select the new first item
                Children.First().IsSelected = true;
            }
        }

        public void DeleteAll()
        {
            // Sensor view models exist only after the children were loaded, so the cascade is
            // skipped otherwise; every child is cast to SensorViewModel.
            if(!HasDummyChild)
            {
                foreach(TreeViewItemViewModel child in Children)
                {
                    var item = (SensorViewModel)child;
                    item.DeleteAll();
                }
            }

            station.Sensors.CollectionChanged -= this.OnSensorsCollectionChanged;
            station.Dispose();
        }

        private void OnSensorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // With children not yet loaded, expanding the node is relied on to populate them, then
            // the last one is selected.
            if(HasDummyChild)
            {
                // Expand node
                IsExpanded = true;

                // Select new created node
                if(Children.Any())
                    Children.Last().IsSelected = true;
            }
            else
            {
                // Expand node
                IsExpanded = true;

                switch(e.Action)
                {
                    case NotifyCollectionChangedAction.Add:

                        // New sensor nodes start collapsed and selected, so an inserted sensor
                        // becomes the current item.
                        var addedItems = from newItem in e.NewItems.OfType<Sensor>()
                                         select new SensorViewModel(newItem, this, eventAggregator)
                                         {
                                             IsExpanded = false,
                                             IsSelected = true
                                         };

                        foreach(var newItem in addedItems)
                        {
                            Children.Add(newItem);
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Remove removed children
                        var oldItems = from oldItem in e.OldItems.OfType<Sensor>()
                                       let sensorViewModel = Children.OfType<SensorViewModel>().FirstOrDefault(x => x.Sensor == oldItem)
                                       where sensorViewModel != null
                                       select sensorViewModel;

                        foreach(var oldItem in oldItems)
                        {
                            Children.Remove(oldItem);
                        }
                        break;

                    // Replace, Move and Reset carry no per-item mapping here, so the whole child
                    // list is rebuilt.
                    default:
                        // Update whole collection on every other action
                        LoadChildren();
                        break;
                }
            }
        }
        
        public bool CanInsertExecute()
        {
            return true;
        }

        /// <summary>
        /// Expands the node and deselects it so that the sensor added by Add, selected by the
        /// collection handler, becomes current.
        /// </summary>
        public void InsertExecute()
        {
            IsExpanded = true;
            IsSelected = false;
            Add();
        }

        public bool CanDeleteExecute()
        {
            return true;
        }

        public void DeleteExecute()
        {
            ((DatasetViewModel)Parent).Delete(this);
        }

        public bool CanCut()
        {
            return true;
        }

        public void Cut()
        {
            DatabaseViewModel.ClipBoard = Station;
            ((DatasetViewModel)Parent).Remove(this);
        }

        public bool CanCopy()
        {
            return true;
        }

        public void Copy()
        {
            DatabaseViewModel.ClipBoard = Station.Clone();
        }

        public bool CanPaste()
        {
            return DatabaseViewModel.ClipBoard is Sensor;
        }

        public void Paste()
        {
            // Only a sensor can be pasted into a station; anything else on the clipboard is
            // ignored.
            if(!(DatabaseViewModel.ClipBoard is Sensor sensor))
                return;

            // The counter tracks the position of the sensor with the same name so that
            // station.Sensors[i] is the one merged into.
            int i = 0;
            foreach(Sensor item in station.Sensors)
            {
                if(item.Name == sensor.Name)
                {
                    if(AskMergeQuestion())
                    {
                        station.Sensors[i].Merge(sensor);
                    }
                    // A name match always ends the paste: the sensor is merged on Yes and nothing
                    // is added either way.
                    return;
                }
                i++;
            }
            station.AddSensor(sensor);
            // A fresh clone replaces the clipboard so a second paste is not the same object;
            // pasting sensor "Q" twice adds it once, then the second paste finds the name "Q" and
            // asks to merge.
            DatabaseViewModel.ClipBoard = sensor.Clone();
        }

        private bool AskMergeQuestion()
        {
            // Shows a modal Yes/No box; only Yes returns true.
            if(System.Windows.MessageBox.Show("Would you like merge series?", "Same name sensor in the same station", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }        
    }

    public class ExtendedStation
    {
        public ExtendedStation(Station station, Dataset dataset, Group group)
        {
            Station = station ?? throw new ArgumentNullException("station");
            Group = group ?? throw new ArgumentNullException("group");
            Dataset = dataset ?? throw new ArgumentNullException("dataset");
            // Group "G", dataset "D" and station "S" give "G > D > S"; the name is built only
            // here, and the setters don't recompute it.
            Name = group.Name + " > " + dataset.Name + " > " + station.Name;
        }

        public string Name { get; set; }
        public Station Station { get; set; }
        public Dataset Dataset { get; set; }
        public Group Group { get; set; }
    }
}
