/*
 * Does for parameters what the initial conditions grid does for states: assigning a TemplateObject
 * rebuilds the columns from the template's Parameters list, after three fixed columns for name,
 * parent model and zone. The template decides only the headers and how many columns exist; values
 * come from each row item's own Parameters at the same index, so every row should share the
 * template's parameter layout.
 */
using RSMinerve.RS.HydroObjects.Base;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Modules.EditingTool.Controls
{
    public class ParametersDataGrid : DataGrid
    {
        /// <summary>
        /// The change callback fires only when the value differs from the previous one, so setting
        /// the same template again keeps the existing columns.
        /// </summary>
        public static readonly DependencyProperty TemplateObjectProperty =
            DependencyProperty.Register("TemplateObject",
                                        typeof(HydroObject),
                                        typeof(ParametersDataGrid),
                                        new PropertyMetadata(OnTemplateObjectPropertyChanged));

        public HydroObject TemplateObject
        {
            get { return (HydroObject)GetValue(TemplateObjectProperty); }
            set { SetValue(TemplateObjectProperty, value); }
        }

        private static void OnTemplateObjectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParametersDataGrid parametersDataGrid)
            {
                // Removes all of the previous template's columns, the fixed ones included, before
                // anything is added again.
                parametersDataGrid.Columns.Clear();

                if (parametersDataGrid.TemplateObject != null)
                {
                    parametersDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Name",
                        Binding = new Binding("Description")
                    });

                    parametersDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Parent model",
                        Binding = new Binding("ParentModel.Description"),
                        IsReadOnly = true,
                    });

                    parametersDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Zone",
                        Binding = new Binding("Zone"),
                        CanUserSort = false,
                    });

                    // Example: three parameters give columns bound to Parameters[0], Parameters[1]
                    // and Parameters[2] CustomValue, six columns in all.
                    for (int i = 0; i <= parametersDataGrid.TemplateObject.Parameters.Count - 1; i++)
                    {
                        var dataGridColumn = new DataGridTextColumn
                        {
                            Header = parametersDataGrid.TemplateObject.Parameters[i].CustomLongName,
                            Binding = new Binding($"Parameters[{i}].CustomValue")
                        };

                        parametersDataGrid.Columns.Add(dataGridColumn);
                    }
                }
            }
        }
    }
}
