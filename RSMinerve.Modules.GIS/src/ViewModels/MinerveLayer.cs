using System;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Modules.GIS.ViewModels
{
    /// <summary>
    /// One shape feature of a layer in the link and creation grids: its display name, its RSFID
    /// and the model object linked to it.
    /// </summary>
    public class MinerveLayer : BindableBase
    {
        private string layerName;
        private HydroObject layerHidroObject;
        private bool isSelected;

        public MinerveLayer(string layerName, int index, HydroObject layerHidroObject)
        {
            this.layerName = layerName;
            Index = index;
            this.layerHidroObject = layerHidroObject;
        }

        public event EventHandler SelectedLayerChanged;

        public string LayerName
        {
            get => layerName;
            set => SetProperty(ref layerName, value);
        }

        /// <summary>
        /// The RSFID of the feature, its row in the layer's attribute table.
        /// </summary>
        public int Index { get; }

        public HydroObject LayerHidroObject
        {
            get => layerHidroObject;
            set
            {
                SetProperty(ref layerHidroObject, value);
                OnPropertyChanged(() => LayerGuid);
            }
        }

        /// <summary>
        /// The Guid text of the linked object; empty when the feature is not linked.
        /// </summary>
        public string LayerGuid => layerHidroObject?.Guid.ToString() ?? string.Empty;

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (SetProperty(ref isSelected, value))
                {
                    SelectedLayerChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
