/*
 * Writes one column of clipboard text into a chosen attribute field of the selected DotGis layer.
 * When the legend has a layer, the constructor fills FieldNames from that layer's columns;
 * otherwise it leaves FieldNames null and sets a message. CopyCommand checks the clipboard's shape
 * against the table's row count, then hands the write to DotGis and shows the text DotGis returns
 * in ActionMessage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DotSpatialC;
using RSMinerve.Infrastructure;

namespace RSMinerve.Modules.GIS.ViewModels
{
    public class CopyColumnValuesViewModel : BindableBase
    {

        private string selectedField;

        private ICommand copyCommand;

        private string messageAction;
        private DotGis dotGis;

        public CopyColumnValuesViewModel(DotGis mdot)
        {
            dotGis = mdot ?? throw new ArgumentNullException("mdot");
            // -1 means the legend has no layer, and FieldNames then stays null.
            if (dotGis.FirstLegendLayer == -1)
            {
                messageAction = "No layer selected in legend.";
            }
            else
            {
                DataTable dataTable = dotGis.SelectedLayerTable;
                FieldNames = new List<string>();
                foreach (DataColumn dataColumn in dataTable.Columns)
                {
                    FieldNames.Add(dataColumn.ColumnName);
                }
            }
        }

        public List<string> FieldNames { get; }

        public string SelectedField
        {
            get => selectedField;
            set => SetProperty(ref selectedField, value);
        }

        public string ActionMessage
        {
            get => messageAction;
            set => SetProperty(ref messageAction, value);
        }

        public ICommand CopyCommand
        {
            get { return copyCommand ?? (copyCommand = new RelayCommand(param => CopyValues(), param => CanCopyCommand)); }
        }

        private bool CanCopyCommand
        {
            get { return true; }
        }
        private void CopyValues()
        {
            ActionMessage = "";
            if (string.IsNullOrEmpty(selectedField))
            {
                ActionMessage = "No layer selected in legend.";
            }
            else
            {
                int rows = dotGis.SelectedLayerTable.Rows.Count;
                string stextToCopy = Clipboard.GetText();
                // ignore last element  array
                string[] textToCopy = stextToCopy.Split('\n');
                // Split always returns at least one element, so the length never goes below zero.
                // For example, "1\n2\n3\n" splits into four parts and three are kept, while an
                // empty clipboard keeps none and only matches a table with no rows.
                Array.Resize(ref textToCopy, textToCopy.Length - 1);
                if (rows == textToCopy.Length)
                {
                    // A tab in any line means more than one pasted column, which is refused.
                    if (textToCopy.Select(item => item.Split('\t')).Any(lpasteColumn => lpasteColumn.Length != 1))
                    {
                        ActionMessage = "You can only copy one column at time.";
                        return;
                    }
                }
                else
                {
                    ActionMessage = "The value number to copy is not the same that row number.";
                    return;
                }

                // Values reach DotGis only when their count equals the row count and each one is a
                // single cell.
                ActionMessage = dotGis.CopyValuesInField(SelectedField, textToCopy);
            }

        }


    }
}
