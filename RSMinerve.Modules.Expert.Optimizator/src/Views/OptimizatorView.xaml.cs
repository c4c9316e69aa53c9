/*
 * Workspace view of the optimizator, a shared MEF part whose DataContext is the imported view
 * model. Its code rebuilds a second grid whenever the selection in the results grid changes. When
 * the first newly selected row is a SerieToObjFunct, the grid is bound to that row's converter
 * points and given two text columns, X and Y, each formatted and unit-converted for display.
 * Otherwise the grid is emptied.
 */
using Microsoft.Practices.Prism.Regions;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using RSMinerve.Modules.Expert.Optimizator.ViewModels;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS;
using RSMinerve.RS.Tools.Optimization;
using Xceed.Wpf.Toolkit;
using RSMinerve.Controls;
using RSMinerve.Infrastructure;
using System.Windows.Data;
using System;

namespace RSMinerve.Modules.Expert.Optimizator.Views
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export("OptimizatorView")]
    public partial class OptimizatorView : UserControl
    {
       public OptimizatorView()
        {
            InitializeComponent();
        }

        [Import]
        public OptimizatorViewModel ViewModel
        {
            get { return DataContext as OptimizatorViewModel; }
            set { DataContext = value; }
        }
        
        private void DataGridResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is SerieToObjFunct)
            {
                // Drops the previous series' binding and columns first, so each selection starts
                // from an empty grid rather than adding columns to the old ones.
                BindingOperations.ClearBinding(ConvertedPointsGrid, DataGrid.ItemsSourceProperty);
                ConvertedPointsGrid.Columns.Clear();
                DataPoints d = ((SerieToObjFunct)e.AddedItems[0]).ConverterPoints;
                ConvertedPointsGrid.DataContext = d;
                var binding = new Binding("Points");
                BindingOperations.SetBinding(ConvertedPointsGrid, DataGrid.ItemsSourceProperty, binding);
                // TwoWay lets edits in a cell flow back through the converter to the point's X.
                var lBinding = new Binding("X") { Mode = BindingMode.TwoWay };
                // Date abscissas go through the date converter with a day/month/year time format.
                // Any other abscissa is converted from its Unit to its CustomUnit.
                if (d.XDataFormat == DataPoints.AbscissaType.AODateTime)
                {
                    lBinding.Converter = new DoubleToDateConverter();
                    lBinding.StringFormat = "dd/MM/yyyy HH:mm:ss";
                }
                else
                {
                    CustomValueConverter conv = new CustomValueConverter
                    {
                        SourceUnit=d.ParameterX.Unit,
                        TargetUnit= d.ParameterX.CustomUnit
                    };
                    // For a numeric value this shows up to 13 decimals with no trailing zeros:
                    // 1.50 displays as 1.5 and 2.0 as 2.
                    lBinding.StringFormat = "{0:0.#############}";
                    lBinding.Converter = conv;
                }
                DataGridTextColumn lDgtc = new DataGridTextColumn()
                {
                    Header = new TextBlock(),
                    Binding = lBinding
                };
                ((TextBlock)lDgtc.Header).Text = d.ParameterX.CustomLongName;
                ConvertedPointsGrid.Columns.Add(lDgtc);

                CustomValueConverter convY = new CustomValueConverter
                {
                    SourceUnit = d.ParameterY.Unit,
                    TargetUnit = d.ParameterY.CustomUnit
                };
                var lBinding2 = new Binding("Y") { Mode = BindingMode.TwoWay, StringFormat="{0:0.#############}", Converter=convY };
                DataGridTextColumn lDgtc2 = new DataGridTextColumn()
                {
                    Header = new TextBlock(),
                    Binding = lBinding2
                };
                ((TextBlock)lDgtc2.Header).Text = d.ParameterY.CustomLongName;
                ConvertedPointsGrid.Columns.Add(lDgtc2);
            }
            else
            {
                // Reached when the selection is cleared or the first added item is not a
                // SerieToObjFunct. This leaves the converted points grid with no rows or columns.
                BindingOperations.ClearBinding(ConvertedPointsGrid, DataGrid.ItemsSourceProperty);
                ConvertedPointsGrid.Columns.Clear();
            }

        }
    }
}
