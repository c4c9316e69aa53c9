using System;

namespace RSMinerve.RS.Tools.Calibration
{
    /// <summary>
    /// Proxy class allowing graphical representation of the objective function used to evaluate the goodness of the fit of a rainfall-runoff
    /// model to past data. This class does not affect the data in the calibration algorithm.
    /// </summary>
    public class ComparatorResults : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        private bool isSelected;
        private double[] indicatorResults;
        /// <summary>
        /// Initializes a new instance of the <see cref="ComparatorResults" /> class.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="indicatorResults">The indicator results.</param>
        /// <param name="name">The name.</param>
        public ComparatorResults(DateTime start, DateTime end, double[] indicatorResults, string name = null)
        {
            DateStart = start;
            DateEnd = end;
            // The caller's array is kept as it is. Writes to its elements are visible here but
            // raise no notification; only assigning a new array does.
            this.indicatorResults = indicatorResults;
            // The name is fixed at construction, while DateStart and DateEnd stay settable.
            // Changing the dates later alters a generated Name, but no change notification is
            // raised for it.
            this.name = name;
        }
        private readonly string name;
        /// <summary>
        /// Name of the threshold
        /// </summary>
        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(name))
                    return name;
                // Used only when no name was given or it is empty. For example, 3 March 2021 to 15
                // June 2021 gives "03-03-21 - 15-06-21". The two-digit year makes ranges a century
                // apart look the same.
                return DateStart.ToString("dd-MM-yy") + " - " + DateEnd.ToString("dd-MM-yy");
            }
        }

        /// <summary>
        /// Gets or sets the date start.
        /// </summary>
        /// <value>
        /// The date start.
        /// </value>
        public DateTime DateStart { get; set; }

        /// <summary>
        /// Gets or sets the date end.
        /// </summary>
        /// <value>
        /// The date end.
        /// </value>
        public DateTime DateEnd { get; set; }

        #region INotifyPropertyChanged
        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                // SetProperty raises PropertyChanged only when the value actually differs.
                base.SetProperty(ref isSelected, value);
            }
        }
        /// <summary>
        /// Gets or sets the indicator results.
        /// </summary>
        /// <value>
        /// The indicator results.
        /// </value>
        public double[] IndicatorResults
        {
            get { return this.indicatorResults; }
            set
            {
                base.SetProperty(ref indicatorResults, value);
            }
        }

        #endregion
    }
}
