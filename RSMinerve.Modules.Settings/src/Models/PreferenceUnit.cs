using RSMinerve.Base;
using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.Modules.Settings.Models
{
    /// <summary>
    /// Represents a unit preference.
    /// </summary>
    public class PreferenceUnit:BindableBase
    {
        #region Fields
        private UnitEnum unit;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PreferenceUnit" /> class.
        /// </summary>
        public PreferenceUnit()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PreferenceUnit" /> class.
        /// </summary>
        public PreferenceUnit(CategoryEnum category, UnitEnum unit)
        {
            // Category has no public setter, so rows are matched by category and only Unit changes
            // afterwards.
            this.Category = category;
            // Sets the field directly, so construction raises no PropertyChanged.
            this.unit = unit;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the category.
        /// </summary>
        public CategoryEnum Category { get; private set; }

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        public UnitEnum Unit { get => this.unit; set => SetProperty(ref this.unit, value); }
        #endregion
    }
}
