using System;
using System.Data;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DotSpatialC;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// Behind the info window: after each click on the map it holds the attributes of the
    /// features selected in the selected layer.
    /// </summary>
    public class InfoViewModel : BindableBase
    {
        private readonly DotGis dotGis;
        private string layerName = string.Empty;
        private DataTable infoTable;

        public InfoViewModel(DotGis dots)
        {
            dotGis = dots ?? throw new ArgumentNullException("dots");
            dotGis.ClickedEvent += DotGisClicked;
        }

        public string LayerName
        {
            get => layerName;
            set => SetProperty(ref layerName, value);
        }

        public DataTable InfoTable
        {
            get => infoTable;
            set => SetProperty(ref infoTable, value);
        }

        private void DotGisClicked(object sender, EventArgs e)
        {
            // SelectedLayerItemsList is null when nothing is selected or the layer is a raster.
            InfoTable = dotGis.SelectedLayerItemsList;
            int index = dotGis.SelectedLayerIndex;
            LayerName = index > -1 && index < dotGis.LayerNumber ? dotGis.NameOfLayerList[index] : string.Empty;
        }
    }
}
