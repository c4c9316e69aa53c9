using System;
using System.Collections.Generic;
using System.Linq;
using RSMinerve.RS;

namespace RSMinerve.Modules.Settings.Models
{
    /// <summary>
    /// Represents a List of default unit systems.
    /// </summary>
    public class UnitSystems : List<Tuple<string, List<PreferenceUnit>>>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnitSystems" /> class.
        /// </summary>
        public UnitSystems()
        {
            //si units
            this.SIUnits = new Tuple<string, List<PreferenceUnit>>("SI - International System", RS.Settings.GetSIUnits().Select(pu => new PreferenceUnit(pu.Key, pu.Value)).ToList());
            // Sorted ordinally by category name so the list order is fixed. ApplyUnitSystem
            // matches by category, so this order does not affect the result.
            this.SIUnits.Item2.Sort((pu1, pu2) => string.Compare(pu1.Category.ToString(), pu2.Category.ToString(), StringComparison.Ordinal));
            // Each tuple becomes a menu entry: Item1 is its header and the whole tuple is the
            // command parameter.
            this.Add(this.SIUnits);
            //us units
            this.USCustomaryUnits = new Tuple<string, List<PreferenceUnit>>("US Customary", RS.Settings.GetUSCustomaryUnits().Select(pu => new PreferenceUnit(pu.Key, pu.Value)).ToList());
            this.USCustomaryUnits.Item2.Sort((pu1, pu2) => string.Compare(pu1.Category.ToString(), pu2.Category.ToString(), StringComparison.Ordinal));
            this.Add(this.USCustomaryUnits);
        }

        /// <summary>
        /// Gets the SI unit system.
        /// </summary>
        public Tuple<string, List<PreferenceUnit>> SIUnits { get; private set; }

        /// <summary>
        /// Gets the US customary unit system.
        /// </summary>
        public Tuple<string, List<PreferenceUnit>> USCustomaryUnits { get; private set; }
    }
}
