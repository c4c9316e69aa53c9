/*
 * Shows a Prism region's active views as tabs of a Ribbon. Views are added and removed in arrival
 * order with no sorting. AllActiveRegion makes each view visible as soon as it is added to the
 * region.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Infrastructure
{
    public class RibbonRegionAdapter : RegionAdapterBase<Ribbon>
    {

        public RibbonRegionAdapter(IRegionBehaviorFactory regionBehaviourFactory)
            : base(regionBehaviourFactory)
        {
        }

        protected override void Adapt(IRegion region, Ribbon regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // Emptied first so the ribbon holds only region tabs.
            regionTarget.Items.Clear();

            region.ActiveViews.CollectionChanged += (x, y) =>
            {
                switch (y.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Every added or removed view must be a RibbonTab or the foreach cast
                        // throws; only Add and Remove are handled.
                        foreach (RibbonTab r in y.NewItems)
                        {
                            regionTarget.Items.Add(r);
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (RibbonTab obj in y.OldItems)
                        {
                            regionTarget.Items.Remove(obj);
                        }
                        break;
                }

            };

            // Views that are already active are appended afterwards; the as cast gives null for a
            // view that is not a RibbonTab.
            region.ActiveViews.ToList().ForEach(x => regionTarget.Items.Add(x as RibbonTab));

        }
        protected override IRegion CreateRegion()
        {
            // Every added view counts as active, so adding it to the region is enough to show it.
            return new AllActiveRegion();
        }

    }

}
