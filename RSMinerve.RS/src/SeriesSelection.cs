using System;
using System.Collections.ObjectModel;

namespace RSMinerve.RS
{
    /// <summary>
    /// A named list of result series, used for plots and exports.
    /// </summary>
    public class SeriesSelection : ObservableCollection<SeriesReference>
    {
        public SeriesSelection()
        {
        }

        public SeriesSelection(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// The dates of the values held by the references, set when results are loaded into
        /// them; null until then.
        /// </summary>
        public DateTime[] SavedTimes { get; set; }
    }
}
