/*
 * Holds an editable copy of a parameter's name, category, value and unit, together with a
 * selection flag that starts true.
 */
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using System;

namespace RSMinerve.Modules.EditingTool.Models
{
    public class ExtendedParameter
    {
        #region Constructors

        /// <summary>
        /// A blank parameter starts selected, with undefined category and unit; Name
        /// stays null.
        /// </summary>
        public ExtendedParameter()
        {
            this.IsSelected = true;
            this.Type = CategoryEnum.Undefined;
            this.CustomUnit = UnitEnum.Undefined;
        }

        /// <summary>
        /// Copies the values once, so later edits to either this copy or the source parameter do
        /// not show up in the other.
        /// </summary>
        public ExtendedParameter(Parameter parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException(nameof(parameter));

            this.IsSelected = true;
            this.Name = parameter.Name;
            this.CustomValue = parameter.CustomValue;
            this.CustomUnit = parameter.CustomUnit;
            this.Type = parameter.Type;
        }

        #endregion // Constructors

        /// <summary>
        /// Name and Type can be set only by the constructors, while value, unit and selection stay
        /// editable.
        /// </summary>
        public string Name { get; private set; }
        public CategoryEnum Type { get; private set; }
        public double CustomValue { get; set; }
        public UnitEnum CustomUnit { get; set; }
        public bool IsSelected { get; set; }
    }
}
