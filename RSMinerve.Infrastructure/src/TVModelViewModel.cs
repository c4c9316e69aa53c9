/*
 * Tree node for a model. On first expansion it lists its real objects that have results, then its
 * submodels, each as its own child node, and nested models form the deeper levels. Afterwards it
 * follows the model's Objects collection: added items become nodes unless the node is still
 * unloaded, removed items drop their matching nodes, and other changes rebuild the list.
 */
namespace RSMinerve.Infrastructure
{
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using RSMinerve.RS.HydroObjects.Base;

    public class TVModelViewModel : TreeViewItemViewModel
    {
        public TVModelViewModel(Model model, TVModelViewModel parent) : base(parent, true)
        {
            Model = model;
            // A null model gets no subscription, so such a node never reacts to object changes.
            if (Model != null)
            {
                Model.Objects.CollectionChanged += UpdateObjects;
            }
        }

        public Model Model { get; private set; }
        public string Name => Model.Description;
        public DataTemplate Image => ObjectsTypeToImageConverter.GetImage(Model.Type);

        protected override void LoadChildren()
        {
            // Clearing drops the placeholder and any earlier nodes, so repeated rebuilds do not
            // duplicate children.
            Children.Clear();
            foreach (HydroObject hydroObject in Model.Objects.RealObjects)
            {
                // Objects without results are left out, so a model whose objects have none shows
                // only its submodels.
                if (hydroObject.Results.Any())
                {
                    Children.Add(new TVHydroObjectViewModel(hydroObject, this));
                }
            }

            foreach (Model submodel in Model.Objects.SubModels)
            {
                Children.Add(new TVModelViewModel(submodel, this));
            }
        }

        private void UpdateObjects(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // While the placeholder is the only child the node has not been loaded yet,
                        // and LoadChildren lists the new items when it is expanded.
                        if (Children.Count == 1 && !(Children.ElementAt(0) is TVHydroObjectViewModel) && !(Children.ElementAt(0) is TVModelViewModel))
                        {
                            break;
                        }

                        foreach (HydroObject newItem in e.NewItems)
                        {
                            // Submodels are tested first and always shown. Other objects appear
                            // only with at least one Result, matching LoadChildren's filter,
                            // although new nodes are appended at the end rather than in
                            // LoadChildren's order.
                            if (newItem is Model submodel)
                            {
                                Children.Add(new TVModelViewModel(submodel, this));
                            }
                            else if (newItem.Results.Any())
                            {
                                Children.Add(new TVHydroObjectViewModel(newItem, this));
                            }
                        }

                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        foreach (HydroObject item in e.OldItems)
                        {
                            // Walking from the last index down means a removal never shifts the
                            // positions still to be visited. Every node matching the item is
                            // removed, not only the first.
                            for (int i = Children.Count; --i >= 0;)
                            {
                                TreeViewItemViewModel child = Children.ElementAt(i);
                                if (child is TVHydroObjectViewModel hydroNode && hydroNode.HydroObject == item)
                                {
                                    Children.Remove(child);
                                }
                                else if (child is TVModelViewModel modelNode && modelNode.Model == item)
                                {
                                    Children.Remove(child);
                                }
                            }
                        }

                        break;
                    }

                // Reset, Replace and Move are handled by rebuilding the whole child list from the
                // model.
                default:
                    {
                        LoadChildren();
                        break;
                    }
            }
        }
    }
}
