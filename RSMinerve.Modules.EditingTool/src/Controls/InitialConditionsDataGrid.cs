/*
 * Generates a data grid's columns from a template hydro object: each change of TemplateObject
 * clears all columns and, for a non-null template, adds fixed name, parent model and zone columns
 * plus one column per initial state of the template. Bindings resolve against each row item, so
 * rows must list their initial states in the template's order.
 */
using RSMinerve.RS.HydroObjects.Base;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RSMinerve.Modules.EditingTool.Controls
{
    public class InitialConditionsDataGrid : DataGrid
    {
        public static readonly DependencyProperty TemplateObjectProperty =
            DependencyProperty.Register("TemplateObject",
                                        typeof(HydroObject),
                                        typeof(InitialConditionsDataGrid),
                                        new PropertyMetadata(OnTemplateObjectPropertyChanged));

        public HydroObject TemplateObject
        {
            get { return (HydroObject)GetValue(TemplateObjectProperty); }
            set { SetValue(TemplateObjectProperty, value); }
        }

        private static void OnTemplateObjectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is InitialConditionsDataGrid initialConditionsDataGrid)
            {
                // Clearing first stops a reassigned template from stacking its columns onto the
                // old ones, and a null template leaves the grid with no columns.
                initialConditionsDataGrid.Columns.Clear();

                if (initialConditionsDataGrid.TemplateObject != null)
                {
                    initialConditionsDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Name",
                        Binding = new Binding("Description")
                    });

                    // Read-only because the cell shows a property of the parent model rather than
                    // of the row itself.
                    initialConditionsDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Parent model",
                        Binding = new Binding("ParentModel.Description"),
                        IsReadOnly = true,
                    });

                    initialConditionsDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = "Zone",
                        Binding = new Binding("Zone"),
                        CanUserSort = false,
                    });

                    // Columns bind by position: a template with two states yields
                    // InitialStates[0].CustomValue and InitialStates[1].CustomValue, each headed
                    // by that state's long name, and with no states only the three fixed columns
                    // exist.
                    for (int i = 0; i <= initialConditionsDataGrid.TemplateObject.InitialStates.Count - 1; i++)
                    {
                        var dataGridColumn = new DataGridTextColumn
                        {
                            Header = initialConditionsDataGrid.TemplateObject.InitialStates[i].CustomLongName,
                            Binding = new Binding($"InitialStates[{i}].CustomValue")
                        };

                        initialConditionsDataGrid.Columns.Add(dataGridColumn);
                    }
                }
            }
        }
    }
}
