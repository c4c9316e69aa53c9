/*
 * Mirrors a Prism region's active views into a RibbonContextualTabGroupItemsControl as RibbonTab
 * items, in arrival order with no sorting. Because CreateRegion returns a plain Region, a tab
 * appears only once it is activated and leaves when it is deactivated.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Infrastructure
{
    public class RibbonContextualTabGroupRegionAdapter : RegionAdapterBase<RibbonContextualTabGroupItemsControl>
    {
        public RibbonContextualTabGroupRegionAdapter(IRegionBehaviorFactory regionBehaviourFactory)
            : base(regionBehaviourFactory)
        {
        }

        protected override void Adapt(IRegion region, RibbonContextualTabGroupItemsControl regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // Started empty so the control holds only region tabs.
            regionTarget.Items.Clear();

            // Only Add and Remove are handled, and every changed item must be a RibbonTab or the
            // foreach cast throws.
            region.ActiveViews.CollectionChanged += (x, y) =>
            {
                switch (y.Action)
                {
                    case NotifyCollectionChangedAction.Add:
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

            // Tabs that are already active are copied in afterwards, in region order.
            region.ActiveViews.ToList().ForEach(x => regionTarget.Items.Add(x as RibbonTab));

        }
        protected override IRegion CreateRegion()
        {
            // A plain Region keeps added and active views apart, so adding alone does not show a
            // tab.
            return new Region();
        }
    }
}
