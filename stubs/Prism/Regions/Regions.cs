// Stand-in for Prism 5 (Microsoft.Practices.Prism.Regions and .Regions.Behaviors): the region manager with the attached
// RegionName property, regions and their view collections, adapters, view registration and navigation by MEF contract name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Practices.Prism.Regions.Behaviors;

[assembly: XmlnsDefinition("http://www.codeplex.com/prism", "Microsoft.Practices.Prism.Regions")]
[assembly: XmlnsDefinition("http://www.codeplex.com/prism", "Microsoft.Practices.Prism.Interactivity")]
[assembly: XmlnsDefinition("http://www.codeplex.com/prism", "Microsoft.Practices.Prism.Interactivity.InteractionRequest")]

namespace Microsoft.Practices.Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, Uri source);

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
    }

    public interface IRegionCollection
    {
        /// <exception cref="KeyNotFoundException">No region of that name is registered.</exception>
        IRegion this[string regionName] { get; }

        void Add(IRegion region);
    }

    public interface IRegion
    {
        string Name { get; set; }

        IRegionManager RegionManager { get; set; }

        IViewsCollection Views { get; }

        IViewsCollection ActiveViews { get; }

        IRegionNavigationService NavigationService { get; }

        void Add(object view);

        void Activate(object view);

        void Deactivate(object view);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public interface IRegionNavigationService
    {
        event EventHandler<RegionNavigationEventArgs> Navigated;
    }

    public class RegionNavigationEventArgs : EventArgs
    {
        public RegionNavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class RegionNavigationService : IRegionNavigationService
    {
        public event EventHandler<RegionNavigationEventArgs> Navigated;

        internal void OnNavigated(Uri uri) => Navigated?.Invoke(this, new RegionNavigationEventArgs(uri));
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ViewSortHintAttribute : Attribute
    {
        public ViewSortHintAttribute(string hint)
        {
            Hint = hint;
        }

        public string Hint { get; private set; }
    }

    /// <summary>Views kept in ViewSortHint order (ordinal compare, views without a hint first, ties in arrival order).</summary>
    internal sealed class ViewsCollection : IViewsCollection
    {
        private readonly List<object> items = new List<object>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public bool Contains(object value) => items.Contains(value);

        public IEnumerator<object> GetEnumerator() => items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Insert(object view)
        {
            string hint = Hint(view);
            int index = items.FindLastIndex(v => string.CompareOrdinal(Hint(v), hint) <= 0) + 1;
            items.Insert(index, view);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, view, index));
        }

        internal void Remove(object view)
        {
            int index = items.IndexOf(view);
            if (index < 0) return;
            items.RemoveAt(index);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, view, index));
        }

        private static string Hint(object view) =>
            view.GetType().GetCustomAttributes(typeof(ViewSortHintAttribute), true).OfType<ViewSortHintAttribute>().FirstOrDefault()?.Hint;
    }

    /// <summary>A region with at most one active view: activating a view deactivates the others.</summary>
    public class Region : IRegion
    {
        private readonly ViewsCollection views = new ViewsCollection();
        private readonly ViewsCollection activeViews = new ViewsCollection();
        private readonly RegionNavigationService navigationService = new RegionNavigationService();

        public string Name { get; set; }

        public IRegionManager RegionManager { get; set; }

        public IViewsCollection Views => views;

        public IViewsCollection ActiveViews => activeViews;

        public IRegionNavigationService NavigationService => navigationService;

        /// <summary>
        /// Region keeps a single active view in this stub; Prism's Region allows several active
        /// views and leaves single activation to SingleActiveRegion.
        /// </summary>
        internal virtual bool SingleActive => true;

        public virtual void Add(object view)
        {
            // Nested regions in the view find the manager on it even before the view is in the visual tree.
            if (view is DependencyObject d && RegionManager != null && Regions.RegionManager.GetRegionManager(d) == null)
            {
                Regions.RegionManager.SetRegionManager(d, RegionManager);
            }
            // Adding a view that is already in the region inserts it a second time in this stub,
            // whereas Prism's Region throws InvalidOperationException.
            views.Insert(view);
        }

        public virtual void Activate(object view)
        {
            // Any object is activated here, even one never added; Prism's Region throws
            // ArgumentException when the view is not in the region.
            if (!activeViews.Contains(view)) activeViews.Insert(view);
            if (!SingleActive) return;
            foreach (object other in activeViews.Where(v => v != view).ToList()) Deactivate(other);
        }

        public virtual void Deactivate(object view) => activeViews.Remove(view);

        internal void OnNavigated(Uri uri) => navigationService.OnNavigated(uri);
    }

    /// <summary>A region where every added view is active.</summary>
    public class AllActiveRegion : Region
    {
        internal override bool SingleActive => false;

        public override void Add(object view)
        {
            base.Add(view);
            Activate(view);
        }
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();

        public IRegion this[string regionName]
        {
            get
            {
                if (!regions.TryGetValue(regionName, out IRegion region))
                {
                    throw new KeyNotFoundException(string.Format("The region manager does not contain the {0} region.", regionName));
                }
                return region;
            }
        }

        /// <summary>
        /// A second region with the same name replaces the first in this stub, whereas Prism's
        /// RegionCollection throws on a duplicate or missing name.
        /// </summary>
        public void Add(IRegion region) => regions[region.Name] = region;

        internal bool TryGetRegion(string regionName, out IRegion region) => regions.TryGetValue(regionName, out region);
    }

    /// <summary>
    /// The single region manager. Controls carrying the attached RegionName get their region, through the adapter
    /// mapped to their type or nearest base type, once a RegionManager is found on them or up their tree
    /// (when they load, or at UpdateRegions).
    /// </summary>
    [Export(typeof(IRegionManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        private static readonly List<WeakReference<DependencyObject>> pendingTargets = new List<WeakReference<DependencyObject>>();

        private readonly CompositionContainer container;
        private readonly RegionCollection regions = new RegionCollection();
        private readonly List<KeyValuePair<string, Type>> registeredViews = new List<KeyValuePair<string, Type>>();

        [ImportingConstructor]
        public RegionManager(CompositionContainer container)
        {
            this.container = container;
        }

        internal event Action<string, Type> ViewRegistered;

        public IRegionCollection Regions
        {
            get
            {
                UpdateRegions();
                return regions;
            }
        }

        public static string GetRegionName(DependencyObject regionTarget) => (string)regionTarget.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

        public static IRegionManager GetRegionManager(DependencyObject target) => (IRegionManager)target.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

        /// <summary>Creates the regions of every control waiting for one whose tree now reaches a region manager.</summary>
        public static void UpdateRegions()
        {
            foreach (WeakReference<DependencyObject> reference in pendingTargets.ToList())
            {
                if (reference.TryGetTarget(out DependencyObject target)) TryCreateRegion(target);
                else pendingTargets.Remove(reference);
            }
        }

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            registeredViews.Add(new KeyValuePair<string, Type>(regionName, viewType));
            ViewRegistered?.Invoke(regionName, viewType);
            return this;
        }

        /// <summary>
        /// Shows in the region the view named by the path of <paramref name="source"/> (without a leading '/'): a view of
        /// that type name already in the region, else the MEF export of that contract name. A missing region or
        /// export ends the navigation without a Navigated event.
        /// </summary>
        public void RequestNavigate(string regionName, Uri source)
        {
            UpdateRegions();
            if (!regions.TryGetRegion(regionName, out IRegion region)) return;
            // The query is dropped and only the type name or the contract is matched. Unlike
            // Prism's navigation service, there is no INavigationAware, IConfirmNavigationRequest,
            // journal, Navigating or NavigationFailed step, so a failed navigation reaches no one.
            string target = source.OriginalString.Split('?')[0].TrimStart('/');
            object view = region.Views.FirstOrDefault(v => v.GetType().Name == target || v.GetType().FullName == target);
            if (view == null)
            {
                view = container.GetExports<object>(target).FirstOrDefault()?.Value;
                if (view == null) return;
                region.Add(view);
            }
            region.Activate(view);
            (region as Region)?.OnNavigated(source);
        }

        internal void AddRegion(IRegion region)
        {
            regions.Add(region);
            region.RegionManager = this;
        }

        internal IEnumerable<Type> GetRegisteredViewTypes(string regionName) =>
            registeredViews.Where(r => r.Key == regionName).Select(r => r.Value).ToList();

        /// <summary>Resolves a registered view from the container by its type contract.</summary>
        internal object CreateView(Type viewType) => container.GetExports(viewType, null, null).First().Value;

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            pendingTargets.Add(new WeakReference<DependencyObject>(d));
            if (d is FrameworkElement element) element.Loaded += (s, a) => TryCreateRegion(element);
        }

        private static void TryCreateRegion(DependencyObject target)
        {
            int index = pendingTargets.FindIndex(r => r.TryGetTarget(out DependencyObject t) && t == target);
            if (index < 0) return;
            RegionManager manager = null;
            for (DependencyObject node = target; node != null && manager == null; node = Parent(node))
            {
                manager = GetRegionManager(node) as RegionManager;
            }
            if (manager == null) return;
            pendingTargets.RemoveAt(index);
            IRegionAdapter adapter = manager.container.GetExportedValue<RegionAdapterMappings>().GetMapping(target.GetType());
            adapter.Initialize(target, GetRegionName(target));
        }

        private static DependencyObject Parent(DependencyObject node) =>
            LogicalTreeHelper.GetParent(node) ?? (node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : null);
    }

    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    public interface IRegionBehavior
    {
        IRegion Region { get; set; }

        void Attach();
    }

    public interface IRegionBehaviorFactory
    {
        IEnumerable<IRegionBehavior> CreateDefaultBehaviors();
    }

    /// <summary>The default behaviours of every region: registration with the region manager, then the registered views.</summary>
    [Export(typeof(IRegionBehaviorFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
        private readonly RegionManager regionManager;

        [ImportingConstructor]
        public RegionBehaviorFactory(IRegionManager regionManager)
        {
            this.regionManager = (RegionManager)regionManager;
        }

        /// <summary>
        /// Only these two behaviours are attached in this stub; Prism's bootstrapper also registers
        /// the context, active-aware, member-lifetime and clear-child-views behaviours as defaults.
        /// </summary>
        public IEnumerable<IRegionBehavior> CreateDefaultBehaviors()
        {
            yield return new RegionManagerRegistrationBehavior(regionManager);
            yield return new AutoPopulateRegionBehavior(regionManager);
        }
    }

    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
            RegionBehaviorFactory = regionBehaviorFactory;
        }

        public IRegionBehaviorFactory RegionBehaviorFactory { get; set; }

        /// <summary>Creates the region, adapts the control to it, then attaches the default behaviours.</summary>
        public IRegion Initialize(T regionTarget, string regionName)
        {
            IRegion region = CreateRegion();
            region.Name = regionName;
            Adapt(region, regionTarget);
            foreach (IRegionBehavior behavior in RegionBehaviorFactory.CreateDefaultBehaviors())
            {
                behavior.Region = region;
                behavior.Attach();
            }
            return region;
        }

        IRegion IRegionAdapter.Initialize(object regionTarget, string regionName) => Initialize((T)regionTarget, regionName);

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RegionAdapterMappings
    {
        private readonly Dictionary<Type, IRegionAdapter> mappings = new Dictionary<Type, IRegionAdapter>();

        /// <summary>
        /// A type mapped twice throws ArgumentException from the dictionary here, whereas Prism's
        /// RegionAdapterMappings throws InvalidOperationException.
        /// </summary>
        public void RegisterMapping(Type controlType, IRegionAdapter adapter) => mappings.Add(controlType, adapter);

        /// <summary>The adapter mapped to the type or to its nearest base type.</summary>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (Type type = controlType; type != null; type = type.BaseType)
            {
                if (mappings.TryGetValue(type, out IRegionAdapter adapter)) return adapter;
            }
            throw new KeyNotFoundException(string.Format("No region adapter is registered for type {0}.", controlType));
        }
    }

    /// <summary>Content = the single active view; the first view added to a region without an active view is activated.</summary>
    public class ContentControlRegionAdapter : RegionAdapterBase<ContentControl>
    {
        public ContentControlRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        /// <summary>
        /// Content that is already set or bound is silently replaced in this stub, whereas Prism's
        /// ContentControlRegionAdapter throws InvalidOperationException.
        /// </summary>
        protected override void Adapt(IRegion region, ContentControl regionTarget)
        {
            region.ActiveViews.CollectionChanged += (s, e) => regionTarget.Content = region.ActiveViews.FirstOrDefault();
            region.Views.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add && !region.ActiveViews.Any()) region.Activate(e.NewItems[0]);
            };
        }

        protected override IRegion CreateRegion() => new Region();
    }

    /// <summary>Items = the region's views; items declared on the control become views.</summary>
    public class ItemsControlRegionAdapter : RegionAdapterBase<ItemsControl>
    {
        public ItemsControlRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, ItemsControl regionTarget) => BindItems(region, regionTarget);

        internal static void BindItems(IRegion region, ItemsControl regionTarget)
        {
            // An ItemsSource that is already set or bound is overwritten in this stub, whereas
            // Prism's ItemsControl and Selector adapters throw InvalidOperationException.
            object[] declared = regionTarget.Items.Cast<object>().ToArray();
            regionTarget.Items.Clear();
            foreach (object view in declared) region.Add(view);
            regionTarget.ItemsSource = region.Views;
        }

        protected override IRegion CreateRegion() => new AllActiveRegion();
    }

    /// <summary>Items = the region's views; the selection and the active view follow each other.</summary>
    public class SelectorRegionAdapter : RegionAdapterBase<Selector>
    {
        public SelectorRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, Selector regionTarget)
        {
            ItemsControlRegionAdapter.BindItems(region, regionTarget);
            regionTarget.SelectionChanged += (s, e) =>
            {
                // Selection changes of selectors inside the views bubble up here too.
                if (e.OriginalSource != regionTarget) return;
                foreach (object view in e.RemovedItems) if (region.ActiveViews.Contains(view)) region.Deactivate(view);
                foreach (object view in e.AddedItems) if (region.Views.Contains(view)) region.Activate(view);
            };
            region.ActiveViews.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add) regionTarget.SelectedItem = e.NewItems[0];
                else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems.Contains(regionTarget.SelectedItem)) regionTarget.SelectedItem = null;
            };
        }

        protected override IRegion CreateRegion() => new Region();
    }
}

namespace Microsoft.Practices.Prism.Regions.Behaviors
{
    /// <summary>Registers the region with the region manager under its name.</summary>
    public class RegionManagerRegistrationBehavior : IRegionBehavior
    {
        private readonly RegionManager regionManager;

        public RegionManagerRegistrationBehavior(RegionManager regionManager)
        {
            this.regionManager = regionManager;
        }

        public IRegion Region { get; set; }

        public void Attach() => regionManager.AddRegion(Region);
    }

    /// <summary>Adds the views registered for the region's name, now and as they are registered later.</summary>
    public class AutoPopulateRegionBehavior : IRegionBehavior
    {
        private readonly RegionManager regionManager;

        public AutoPopulateRegionBehavior(RegionManager regionManager)
        {
            this.regionManager = regionManager;
        }

        public IRegion Region { get; set; }

        public void Attach()
        {
            // Listens first: a view created here may register another one for this region.
            IEnumerable<Type> registered = regionManager.GetRegisteredViewTypes(Region.Name);
            regionManager.ViewRegistered += (regionName, viewType) =>
            {
                if (regionName == Region.Name) Region.Add(regionManager.CreateView(viewType));
            };
            foreach (Type viewType in registered) Region.Add(regionManager.CreateView(viewType));
        }
    }
}
