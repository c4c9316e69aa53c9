/*
 * Lets the user pick one of DotGis's layers, choose a sort column and direction for its attribute
 * rows, and passes the resulting table to a nested ModelLinksViewModel. Changing CurrentShape
 * drives everything: it selects the layer in DotGis, rebuilds ColumnNames, and resets SortColumn
 * to the unsorted entry, which reloads the rows and pushes them on. Each sort starts from a fresh
 * DotGis.SelectedLayerItemsList, so IsAscending and SortColumn changes replace earlier sorts
 * rather than stacking on them. SelectAllCommand selects every feature through DotGis and reports
 * through the event aggregator when no layer is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.DotSpatialC;
using RSMinerve.Infrastructure;
using RSMinerve.RS;

namespace RSMinerve.Modules.GIS.ViewModels
{
    public class CompleteModelLinksViewModel : BindableBase
    {
        /// <summary>
        /// Column name left out of the sort choices built in the CurrentShape setter.
        /// </summary>
        readonly string rsFID = "RSFID";
        private DotGis dotGis;
        private readonly IEventAggregator aggregatorEvent;

        public CompleteModelLinksViewModel(RSModel rsmodel, DotGis dots, IEventAggregator eventAggregator, int myshape = 0)
        {
            if (rsmodel == null)
                throw new ArgumentNullException("rsmodel");
            dotGis = dots ?? throw new ArgumentNullException("dots");
            aggregatorEvent = eventAggregator;
            PoligonShapeList = new ObservableCollection<string>(dotGis.NameOfLayerList);
            // The nested view model must exist before CurrentShape is set, because that setter
            // calls UpdateXYcomboboxes and CreateItemsLayers on it.
            modelLinksViewModel = new ModelLinksViewModel(rsmodel, dotGis, eventAggregator, myshape);
            CurrentShape = myshape;
        }

        public ObservableCollection<string> PoligonShapeList { get; private set; }
        private int currentShape;
        public int CurrentShape
        {
            get => currentShape;
            set
            {
                SetProperty(ref currentShape, value);
                // DotGis must have the layer selected first, since SelectedLayerItemsList and
                // SelectedLayerTable below read whichever layer is selected.
                dotGis.SelectedLayerIndex = currentShape;
                currentShapeTable = dotGis.SelectedLayerItemsList;
                // "No Sorted" is placed first so index 0 is always the unsorted choice; the
                // SortColumn setter compares against this exact text.
                List<string> columnNames = new List<string>() { "No Sorted" };
                DataTable dataTable = dotGis.SelectedLayerTable;
                columnNames.AddRange(dataTable.Columns.Cast<DataColumn>().Select(col => col.ColumnName));
                columnNames.Remove(rsFID);
                ColumnNames.Clear();
                ColumnNames.AddRange(columnNames);
                // Setting the sort to "No Sorted" reloads the unsorted rows, raises the
                // CurrentShapeTable change and passes the rows to the nested view model.
                SortColumn = ColumnNames[0];
                CreateItemsLayers();
                modelLinksViewModel.UpdateXYcomboboxes();
            }
        }
        private DataTable currentShapeTable;
        public DataTable CurrentShapeTable
        {
            get => currentShapeTable;
            set
            {
                SetProperty(ref currentShapeTable, value);
                // Reassigning the same SortColumn still runs its setter body, which reapplies the
                // current column and direction to the new table.
                SortColumn = sortColumn;
            }
        }

        public ObservableCollection<string> ColumnNames { get; } = new ObservableCollection<string>();

        private string sortColumn;
        public string SortColumn
        {
            get => sortColumn;
            set
            {
                SetProperty(ref sortColumn, value);
                if (sortColumn != null)
                {
                    if (sortColumn != "No Sorted")
                    {
                        if (currentShapeTable != null)
                        {
                            // A table with zero or one row is left as it is, with no change
                            // notification.
                            if (currentShapeTable.Rows.Count > 1)
                            {
                                // Reloads the unsorted rows so the sort is applied to the source
                                // data; for example, SortColumn "Area" with IsAscending false
                                // gives the sort expression "Area DESC".
                                currentShapeTable = dotGis.SelectedLayerItemsList;
                                DataView dataView = new DataView(currentShapeTable)
                                {
                                    Sort = IsAscending ? SortColumn + " ASC" : SortColumn + " DESC"
                                };
                                currentShapeTable = dataView.ToTable();
                                OnPropertyChanged(() => CurrentShapeTable);
                                CreateItemsLayers();
                            }
                        }
                    }
                    else
                    {
                        currentShapeTable = dotGis.SelectedLayerItemsList;
                        OnPropertyChanged(() => CurrentShapeTable);
                        CreateItemsLayers();
                    }
                }
            }
        }

        private bool isAscending = true;
        public bool IsAscending
        {
            get => isAscending;
            set
            {
                SetProperty(ref isAscending, value);
                // Goes through the CurrentShapeTable setter so the current SortColumn is reapplied
                // in the new direction.
                CurrentShapeTable = dotGis.SelectedLayerItemsList;
            }
        }

        private ModelLinksViewModel modelLinksViewModel;
        public ModelLinksViewModel ModelLinksViewModel
        {
            get => modelLinksViewModel;
            set => SetProperty(ref modelLinksViewModel, value);
        }

        private void CreateItemsLayers()
        {
            modelLinksViewModel.UpdateItemsLayer(CurrentShapeTable);
        }

        private ICommand selectAllCommand;
        public ICommand SelectAllCommand
        {
            get { return selectAllCommand ?? (selectAllCommand = new RelayCommand(param => SelectAll(), param => this.CanSelectAllCommand)); }
        }

        private bool CanSelectAllCommand
        {
            // Enabled as soon as DotGis lists at least one layer name.
            get { return dotGis.NameOfLayerList.Any(); }
        }
        private void SelectAll()
        {
            dotGis.SelectAllFeatures();
            // A SelectedLayerIndex of -1 means no layer is selected, so the user is asked to pick
            // one in the legend.
            if (dotGis.SelectedLayerIndex == -1)
            {
                aggregatorEvent.GetEvent<StatusNotificationEvent>().Publish(new
                    StatusNotification($"Please, you need to select a specific layer in the legend.", false, null));
            }
        }
    }
}
