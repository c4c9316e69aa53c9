/*
 * List of Dataset objects that also carries a name, set through the constructor and changeable
 * later.
 */
using RSMinerve.DB;
using System.Collections.Generic;

namespace RSMinerve.Infrastructure
{
    public class SeriesCollection : List<Dataset>
    {
        public SeriesCollection(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }
    }
}
