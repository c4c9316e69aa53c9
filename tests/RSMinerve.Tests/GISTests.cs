using RSMinerve.Modules.GIS.ViewModels;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The rows of the GIS link and creation grids: the one class of the GIS module that touches
    /// no WPF or WinForms type.
    /// </summary>
    [Collection("RS")]
    public class GISTests
    {
        static GISTests()
        {
            new Settings();
        }

        [Fact]
        public void MinerveLayerTellsSelectionChangesAndItsLink()
        {
            var layer = new MinerveLayer("Basin 1", 3, null);
            int raised = 0;
            layer.SelectedLayerChanged += (s, e) => raised++;
            layer.IsSelected = true;
            layer.IsSelected = true;
            layer.IsSelected = false;
            Assert.Equal(2, raised);
            Assert.Equal(string.Empty, layer.LayerGuid);

            var junction = RSModel.CreateObject(ObjectsType.Junction);
            layer.LayerHidroObject = junction;
            Assert.Equal(junction.Guid.ToString(), layer.LayerGuid);
        }
    }
}
