/*
 * Tree node for one hydro object inside a model. Its children, one per Result, are created only
 * when the node is first expanded, and its name and icon come from the object's description and
 * type.
 */
namespace RSMinerve.Infrastructure
{
    using System.Windows;
    using RSMinerve.RS.HydroObjects.Base;

    public class TVHydroObjectViewModel : TreeViewItemViewModel
    {
        public TVHydroObjectViewModel(HydroObject hydroobject, TVModelViewModel parent) : base(parent, true)
        {
            HydroObject = hydroobject;
        }

        protected override void LoadChildren()
        {
            foreach (Result result in HydroObject.Results)
            {
                Children.Add(new TVResultViewModel(result, this));
            }
        }

        public HydroObject HydroObject { get; private set; }
        public string Name => HydroObject.Description;
        public DataTemplate Image => ObjectsTypeToImageConverter.GetImage(HydroObject.Type);
    }
}
