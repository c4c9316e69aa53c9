/*
 * Serves as the base for the lazily filled tree view-models: each node holds its parent and an
 * observable list of children. A node built for lazy loading starts with one shared placeholder
 * child so the view can show an expander. Setting IsExpanded expands every ancestor and, while the
 * placeholder is present, swaps it for the real children supplied by a subclass's LoadChildren.
 * GetContainer finds the visual item generated for a node by searching an ItemsControl's
 * containers recursively.
 */
namespace RSMinerve.Infrastructure
{
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using Microsoft.Practices.Prism.Mvvm;

    public class TreeViewItemViewModel : BindableBase
    {
        #region Data

        /// <summary>
        /// One instance serves as the placeholder in every lazy node, and HasDummyChild recognises
        /// it by reference.
        /// </summary>
        private static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel();

        private readonly object childrenLock = new object();

        private bool isExpanded;
        private bool isSelected;

        #endregion Data

        protected TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren)
        {
            Parent = parent;
            Children = new ObservableCollection<TreeViewItemViewModel>();
            // Registers childrenLock so WPF binding takes it when touching Children, letting the
            // collection be used from threads other than the UI thread.
            BindingOperations.EnableCollectionSynchronization(Children, childrenLock);

            if (lazyLoadChildren)
            {
                Children.Add(DummyChild);
            }
        }

        // This is used to create the DummyChild instance.
        private TreeViewItemViewModel()
        {
        }

        #region Presentation Members

        /// <summary>
        /// Gets the children.
        /// </summary>
        public ObservableCollection<TreeViewItemViewModel> Children { get; }

        public TreeViewItemViewModel Parent { get; private set; }

        /// <summary>
        /// This is false for a loaded node with no children, so expansion runs LoadChildren only
        /// while the placeholder is the sole child.
        /// </summary>
        public bool HasDummyChild => Children.Count == 1 && Children[0] == DummyChild;

        /// <summary>
        /// Gets/sets whether the TreeViewItem
        /// associated with this object is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                _ = SetProperty(ref isExpanded, value);

                // Expand all the way up to the root.
                if (isExpanded && Parent != null)
                {
                    // Setting the parent's property runs this same setter, so the expansion climbs
                    // to the root and may lazily load each ancestor on the way.
                    Parent.IsExpanded = true;
                }

                // Lazy load the child items, if necessary.
                if (HasDummyChild)
                {
                    // The placeholder is removed before loading so it never ends up among the real
                    // children.
                    _ = Children.Remove(DummyChild);
                    LoadChildren();
                }
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set => _ = SetProperty(ref isSelected, value);
        }

        #endregion

        #region Public Base Methods

        /// <summary>
        /// The base version adds nothing, so a lazy node that does not override this is left empty
        /// after expansion.
        /// </summary>
        protected virtual void LoadChildren()
        {

        }

        public DependencyObject GetContainer(ItemsControl itemsControl)
        {
            if (itemsControl is null)
            {
                return null;
            }

            // ContainerFromItem only finds items that are direct children of this control.
            DependencyObject container = itemsControl.ItemContainerGenerator.ContainerFromItem(this);
            if (container is null)
            {
                foreach (object item in itemsControl.Items)
                {
                    // Each realised child container that is itself an ItemsControl is searched
                    // depth-first. Unrealised or non-ItemsControl containers give null, which the
                    // null check at the top turns into a null result.
                    ItemsControl subControl = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as ItemsControl;
                    container = GetContainer(subControl);
                    if (container != null)
                    {
                        break;
                    }
                }
            }

            return container;
        }
        #endregion
    }
}
