/*
 * A named, observable list of Dataset items, so bindings are told when items are added or removed.
 */
using RSMinerve.DB;
using System.Collections.ObjectModel;

namespace RSMinerve.Infrastructure
{
    public class SeriesDatasets:ObservableCollection<Dataset>
    {
        public SeriesDatasets(string name)
        {
            Name = name;
        }
        public string Name { get; set; }
      
    }
}
