/*
 * Pairs a Parameter with a list of column names and tracks which column is chosen for it, raising
 * change notifications through Prism's SetProperty so a bound view updates.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.GIS.ViewModels
{
    public class ParametersToLink : BindableBase
    {
        #region Fileds

        private Parameter parameter;
        private string selectedColumn;
        private bool enableRow = true;

        #endregion

        #region Constructor

        public ParametersToLink()
        {
        }

        public ParametersToLink(Parameter myParameter, List<string> myColumnList)
        {
            parameter = myParameter ?? throw new ArgumentNullException(nameof(myParameter));
            ColumnsList = myColumnList ?? throw new ArgumentNullException(nameof(myColumnList));
            // An empty column list makes this index throw, so callers must pass at least one
            // column.
            selectedColumn = ColumnsList[0];
        }


        #endregion

        #region Propertie

        public Parameter ParameterToLink
        {
            get { return parameter; }
            set { SetProperty(ref parameter, value); }
        }
        public List<string> ColumnsList { get; }

        public string SelectedColumn
        {
            get { return selectedColumn; }
            set { SetProperty(ref selectedColumn, value); }
        }
        public bool EnableRow
        {
            get { return enableRow; }
            // Every set of EnableRow, whether true or false, resets the choice to the first
            // column. This needs a non-null ColumnsList, which only the two-argument constructor
            // provides.
            set { SetProperty(ref enableRow, value); SelectedColumn = ColumnsList[0]; }
        }

        #endregion
    }
}
