using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;

namespace RSMinerve.DB
{
    /// <summary>
    /// Database resource
    /// </summary>
    [XmlType(TypeName = "DataBase")]
    public class Database : BindableBase, IIsDirty, IDisposable
    {
        #region Fields

        private string fileName = string.Empty;
        private bool isDirty;
        private string name = "Database";
        private long xmlFileSize;
        private long dataFileSize;
        private DateTime creationDate = DateTime.Now;
        private DateTime lastDateModified = DateTime.Now;
        private TimeSpan timeOffset;
        private bool disposed;

        #endregion

        #region Constructor

        public Database()
        {
            Groups = new GroupCollection();
            Groups.CollectionChanged += GroupsCollectionChanged;
            // A new database starts as unsaved. Only setting IsDirty to false clears that state.
            isDirty = true;
            
            timeOffset = DatabaseService.DefaultTimeOffset;

            Selections = new ObservableCollection<TimeSeriesCollection>();
            Selections.CollectionChanged += SelectionsCollectionChanged;
        }

        #endregion

        #region Publics

        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("last_computer")]
        public string LastComputer { get; set; }
        [JsonProperty("last_user")]
        public string LastUser { get; set; }

        [JsonProperty("name")]
        public string Name
        {
            // Once a file name is set, the name always comes from it and the stored name is
            // ignored. For example, "Basin.xml" gives "Basin".
            get
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return name;
                }
                else
                {
                    return Path.GetFileNameWithoutExtension(fileName);
                }
            }
            set
            {
                // While a file name is set, assigning Name only resyncs the field from the file
                // name. It never marks the database dirty.
                if (string.IsNullOrEmpty(fileName))
                {
                    if (SetProperty(ref name, value))
                        IsDirty = true;
                }
                else
                {
                    name = Path.GetFileNameWithoutExtension(fileName);
                }
            }
        }

        [XmlIgnore, JsonIgnore]
        public string FileName
        {
            get { return fileName; }
            set
            {
                if (SetProperty(ref fileName, value))
                {
                    IsDirty = true;
                    // Name depends on the file name, so bindings on Name must be refreshed too.
                    OnPropertyChanged(() => Name);
                }
            }
        }

        [XmlIgnore, JsonIgnore]
        public long XmlFileSize
        {
            get { return xmlFileSize; }
            set
            {
                if (SetProperty(ref xmlFileSize, value))
                    IsDirty = true;
            }
        }

        [XmlIgnore, JsonIgnore]
        public long DataFileSize
        {
            get { return dataFileSize; }
            set
            {
                if (SetProperty(ref dataFileSize, value))
                    IsDirty = true;
            }
        }

        [JsonProperty("creation_date")]
        public DateTime CreationDate
        {
            get => creationDate;
            set
            {
                if (SetProperty(ref creationDate, value))
                    IsDirty = true;
            }
        }

        [JsonProperty("last_date_modified")]
        public DateTime LastDateModified
        {
            get => lastDateModified;
            set
            {
                if (SetProperty(ref lastDateModified, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Collection of groups in the database. Groups contain datasets.
        /// </summary>
        [JsonProperty("groups")]
        public GroupCollection Groups { get; }

        [XmlIgnore, JsonIgnore]
        public TimeSpan TimeOffset
        {
            get
            {
                return timeOffset;
            }

            // The offset is pushed to every group even when it did not change here, and each group
            // passes it on to its datasets. UTC is re-raised in both cases.
            set
            {
                if (SetProperty(ref timeOffset, value))
                {
                    IsDirty = true;
                }
                foreach (var dataset in Groups)
                {
                    dataset.TimeOffset = value;
                }
                this.OnPropertyChanged("UTC");
            }
        }

        /// <summary>
        /// TimeOffset is excluded from XML and JSON, so the offset is persisted only through this
        /// string. Setting it goes through TimeOffset and so reaches every group.
        /// </summary>
        public string UTC
        {
            get => DatabaseService.TimeOffsetToUTCString(timeOffset);
            set
            {
                TimeOffset = DatabaseService.UTCStringToTimeOffset(value);
            }
        }

        /// <summary>
        /// The current selection is not serialized, and changing it does not mark the database
        /// dirty.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public TimeSeriesCollection CurrentSelection
        {
            get { return currentSelection; }
            set
            {
                SetProperty(ref currentSelection, value);
            }
        }

        [XmlArray("Selections"), XmlArrayItem("Selection", typeof(TimeSeriesCollection))]
        public ObservableCollection<TimeSeriesCollection> Selections { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Add a new group. UI is being updated.
        /// </summary>
        /// <returns>New group</returns>
        public Group NewGroup()
        {
            // The new group takes the database's current offset, not the default one.
            Group data = new Group(timeOffset);
            Groups.Add(data);
            return data;
        }

        /// <summary>
        /// Add the specified group. If a group with the same key already exists, a new key is given.
        /// </summary>
        /// <param name="group">Group</param>
        /// <exception cref="ArgumentNullException">group is null</exception>
        public void AddGroup(Group group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            // On a clash the passed group's own Key is replaced, so callers holding the old key
            // must reread it. Two groups whose keys are both null also count as a clash.
            if (Groups.Any(x => x.Key == group.Key))
            {
                group.Key = Guid.NewGuid().ToString();
            }
            Groups.Add(group);
        }

        /// <summary>
        /// Remove the specified group from the database.
        /// </summary>
        /// <param name="group">Group</param>
        public void RemoveGroup(Group group)
        {
            Groups.Remove(group);
        }

        /// <summary>
        /// Delete the specified group from the database and destroy the group.
        /// </summary>
        public void DeleteGroup(Group group)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group"); //if comes to this part, there is a major bug somewhere.
            }

            // Disposing first empties the group's datasets before the group leaves the collection.
            group.Dispose();
            Groups.Remove(group);
        }

        /// <summary>
        /// Create a copy of the database and its datasets with the specified time range, excepted for the kept selections.
        /// </summary>
        /// <param name="fromDate">Starting date</param>
        /// <param name="toDate">Ending date</param>
        /// <returns>Copy of the database between the two specified dates.</returns>
        public Database Clone(DateTime fromDate, DateTime toDate)
        {
            // The copy gets Name (taken from the file name if one is set) but an empty FileName.
            // It also gets a fresh unsaved state, the default offset and no selections. Each group
            // copy keeps its source group's offset.
            Database res = new Database
            {
                Name = Name,
            };
            foreach (var group in Groups)
            {
                res.Groups.Add(group.Clone(fromDate, toDate));
            }
            return res;
        }

        /// <summary>
        /// Delete the datasets in the database.
        /// </summary>
        public void DeleteDatasets()
        {
            foreach (var group in Groups)
            {
                group.DeleteDatasets();
            }
        }

        /// <summary>
        /// Create a copy of the database and its datasets (excepted for the kept selections).
        /// </summary>
        /// <returns>Copy of the database.</returns>
        public Database Clone()
        {
            Database res = new Database
            {
                Name = Name,
            };
            foreach (var group in Groups)
            {
                res.Groups.Add(group.Clone());
            }
            return res;
        }

        /// <summary>
        /// Create a copy of the database and its datasets after the specified date (excepted for the kept selections).
        /// </summary>
        /// <returns>Copy of the database.</returns>
        public Database Clone(DateTime fromDate)
        {
            Database res = new Database
            {
                Name = Name,
            };
            foreach (var group in Groups)
            {
                res.Groups.Add(group.Clone(fromDate));
            }
            return res;
        }

        #endregion

        #region IIsDirty

        /// <summary>
        /// A change was made in the database.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool IsDirty
        {
            get
            {
                if (isDirty) { return true; }
                // A dirty child makes the database dirty for good: the result is cached in isDirty
                // and only an explicit false clears it. The non-short-circuit | always queries the
                // selections as well.
                isDirty = Groups.Any(item => item.IsDirty) |
                    Selections.Any(s => s.IsDirty);
                return isDirty;
            }
            set
            {
                //all sub-objects are considered "clean"
                isDirty = value;
                // Only false cascades to groups and selections. Setting true marks this level
                // alone.
                if (!isDirty)
                {
                    foreach (var group in Groups)
                    {
                        group.IsDirty = false;
                    }
                    foreach (var s in Selections)
                    {
                        s.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Triggered when groups are added, removed, renewed or reset.
        /// </summary>
        public void GroupsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The field is set directly, so there is no cascade and no change notification.
            isDirty = true;
        }

        /// <summary>
        /// Triggered when selections are added, removed, renewed or reset.
        /// </summary>
        void SelectionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Adding, removing or resetting selections counts as an unsaved change, like group
            // changes.
            isDirty = true;
        }

        #endregion

        #region IDisposable methods and fields

        #region Fields

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (disposed)
                return;
            if (disposing)
            {
                foreach (var i in Groups)
                {
                    i.Dispose();
                }
                // The handler is detached before Clear, so emptying the collection during disposal
                // does not reach GroupsCollectionChanged.
                Groups.CollectionChanged -= new NotifyCollectionChangedEventHandler(GroupsCollectionChanged);
                Groups.Clear();
            }
            disposed = true;
        }

        #endregion
        #endregion

        private TimeSeriesCollection currentSelection;

    }
}
