using System;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;

namespace RSMinerve.DB
{
    /// <summary>
    /// A named, categorised set of datasets that share the group's time offset.
    /// </summary>
    public class Group : BindableBase, IIsDirty, IDisposable
    {
        #region Fields

        private bool isDirty;
        private string name;
        private GroupCategoryEnum category;
        private TimeSpan timeOffset;
        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Group(string name, TimeSpan timeOffset, GroupCategoryEnum category)
        {
            // Fields are assigned directly, so construction neither marks the group dirty nor
            // pushes the offset. Key stays null until assigned.
            this.timeOffset = timeOffset;
            this.name = name;
            this.category = category;
            Datasets = new DatasetCollection();
            Datasets.CollectionChanged += DatasetsCollectionChanged;
        }

        public Group() : this("New group", DatabaseService.DefaultTimeOffset, GroupCategoryEnum.None) { }

        public Group(TimeSpan timeOffset) : this("New group", timeOffset, GroupCategoryEnum.None) { }

        #endregion

        #region Properties

        /// <summary>
        /// Unique key of the group
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Name of the group
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set
            {
                if (SetProperty(ref name, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Collection of datasets
        /// </summary>
        [XmlArray("DataSets")]
        [JsonProperty("datasets")]
        public DatasetCollection Datasets { get; private set; }

        /// <summary>
        /// Type of data in this group : forecasting, remote sensing
        /// </summary>
        [JsonProperty("category")]
        public GroupCategoryEnum Category
        {
            get => category;
            set
            {
                if (SetProperty(ref category, value))
                    IsDirty = true;
            }
        }

        [XmlIgnore, JsonIgnore]
        public TimeSpan TimeOffset
        {
            get
            {
                return timeOffset;
            }

            // The offset is pushed to every dataset even when unchanged here. Each dataset retimes
            // its sensors only when its own offset differs.
            set
            {
                if (SetProperty(ref timeOffset, value))
                    IsDirty = true;
                foreach (var dataset in Datasets)
                {
                    dataset.TimeOffset = timeOffset;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Add a new dataset. UI is being updated.
        /// </summary>
        /// <returns>New dataset</returns>
        public Dataset NewDataset()
        {
            // The offset is set before adding, so the new dataset already matches the group.
            Dataset data = new Dataset
            {
                TimeOffset = timeOffset
            };
            Datasets.Add(data);
            return data;
        }

        /// <summary>
        /// Add the specified dataset. If a dataset with the same key already exists, a new key is given.
        /// </summary>
        /// <param name="dataset">Dataset</param>
        /// <exception cref="ArgumentNullException">dataset is null</exception>
        public void AddDataset(Dataset dataset)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException("dataset");
            }
            // On a clash the passed dataset's own Key is replaced. Two datasets whose keys are
            // both null also count as a clash.
            if (Datasets.Any(x => x.Key == dataset.Key))
            {
                dataset.Key = Guid.NewGuid().ToString();
            }
            Datasets.Add(dataset);
        }


        /// <summary>
        /// Remove the specified dataset.
        /// </summary>
        /// <param name="dataset">Dataset</param>
        public void RemoveDataset(Dataset dataset)
        {
            Datasets.Remove(dataset);
        }

        /// <summary>
        /// Delete the specified dataset from the group and destroy the dataset.
        /// </summary>
        /// <param name="dataset">Dataset</param>
        /// <exception cref="ArgumentNullException">dataset is null</exception>
        public void DeleteDataset(Dataset dataset)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException("dataset");
            }
            // The dataset is removed first and then disposed: the removal marks the group dirty,
            // and the dataset must not be used afterwards.
            Datasets.Remove(dataset);

            dataset.Dispose();
        }

        /// <summary>
        /// Delete the datasets in the group.
        /// </summary>
        public void DeleteDatasets()
        {
            // Disposing a dataset does not change this collection, so enumerating while disposing
            // stays valid. Clear then raises Reset, which marks the group dirty.
            foreach (var dataset in Datasets)
            {
                dataset.Dispose();
            }
            Datasets.Clear();
        }

        /// <summary>
        /// Create a copy of the group and its datasets with the specified time range.
        /// </summary>
        /// <param name="fromDate">Starting date</param>
        /// <param name="toDate">Ending date</param>
        /// <returns>Copy of the group between the two specified dates.</returns>
        public Group Clone(DateTime fromDate, DateTime toDate)
        {
            // The copy carries name, offset and category but no Key, while each dataset copy keeps
            // its source Key.
            var res = new Group(name, timeOffset, category);
            foreach (var dataset in Datasets)
            {
                res.Datasets.Add(dataset.Clone(fromDate, toDate));
            }
            return res;
        }

        /// <summary>
        /// Create a copy of the group and its datasets.
        /// </summary>
        /// <returns>Copy of the group.</returns>
        public Group Clone()
        {
            var res = new Group(name, timeOffset, category);
            foreach (var dataset in Datasets)
            {
                res.Datasets.Add(dataset.Clone());
            }
            return res;
        }

        /// <summary>
        /// Create a copy of the group and its datasets after the specified date.
        /// </summary>
        /// <returns>Copy of the group.</returns>
        public Group Clone(DateTime fromDate)
        {
            var res = new Group(name, timeOffset, category);
            foreach (var dataset in Datasets)
            {
                res.Datasets.Add(dataset.Clone(fromDate));
            }
            return res;
        }

        #endregion

        #region IIsDirty

        /// <summary>
        /// A change was made in the group.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool IsDirty
        {
            get
            {
                // A dirty dataset makes the group dirty for good: the result is cached and only an
                // explicit false clears it.
                if (isDirty) { return true; }
                else if (Datasets.Any(item => item.IsDirty))
                {
                    isDirty = true;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                //all sub-objects are considered "clean"
                isDirty = value;
                // Only false cascades to the datasets. Setting true marks this level alone.
                if (!isDirty)
                {
                    foreach (var item in Datasets)
                    {
                        item.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Triggered when datasets are added, removed, renewed or reset.
        /// </summary>
        public void DatasetsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The field is set directly, so there is no cascade and no change notification.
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
            if (disposed)
                return;
            if (disposing)
            {
                foreach (var i in Datasets)
                {
                    i.Dispose();
                }
                // The handler is detached before Clear, so the Reset raised while emptying the
                // collection does not mark the group dirty.
                Datasets.CollectionChanged -= new NotifyCollectionChangedEventHandler(DatasetsCollectionChanged);
                Datasets.Clear();
            }
            disposed = true;
        }

        #endregion
        #endregion

    }
}
