/*
 * Places a Prism region's active views inside a RibbonTab. Unlike the other ribbon adapters, it
 * does not clear the tab first, so items declared on the tab stay in place. New views with a
 * ViewSortHintAttribute are inserted by their integer hint among the existing items, and others
 * are appended. Views that are already active are copied in unsorted at the end.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Infrastructure
{
    public class RibbonTabRegionAdapter : RegionAdapterBase<RibbonTab>
    {

        public RibbonTabRegionAdapter(IRegionBehaviorFactory regionBehaviourFactory)
            : base(regionBehaviourFactory)
        {
        }

        protected override void Adapt(IRegion region, RibbonTab regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // No Clear precedes this, so existing items remain and hinted views are ordered around
            // them.
            region.ActiveViews.CollectionChanged += (x, y) =>
            {
                switch (y.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var r in y.NewItems)
                        {
                            //Checking there is ViewSortHint attribute on view and active view
                            var attribute = r.GetType().GetCustomAttributes(true).OfType<ViewSortHintAttribute>().FirstOrDefault();
                            if (attribute == null)
                            {
                                //if no atrribute, then it is added at the end
                                regionTarget.Items.Add(r);
                            }
                            else
                            {
                                // The hint must parse as an integer, or Convert throws. The view
                                // goes before the first item with a strictly greater hint. With
                                // hints 10 and 30 present, 20 lands at index 1, and 10 goes after
                                // the existing 10.
                                var bHint = Convert.ToInt32(attribute.Hint);
                                bool isInserted = false;
                                for (int zl = 0; zl < regionTarget.Items.Count; zl++)
                                {
                                    var testAttribute = regionTarget.Items[zl].GetType().GetCustomAttributes(true)
                                        .OfType<ViewSortHintAttribute>().FirstOrDefault();
                                    if (testAttribute == null)
                                    {
                                        // Items lacking the attribute, such as ones declared
                                        // directly on the tab, are skipped and never block
                                        // insertion.
                                        continue;
                                    }
                                    var AHint = Convert.ToInt32(testAttribute.Hint);
                                    if (bHint < AHint)
                                    {
                                        regionTarget.Items.Insert(zl, r);
                                        isInserted = true;
                                        break;
                                    }
                                }
                                // No item had a larger hint, so the view is appended.
                                if (!isInserted) regionTarget.Items.Add(r);
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Removed views are not cast, so any item type can be taken out.
                        foreach (var obj in y.OldItems)
                        {
                            regionTarget.Items.Remove(obj);
                        }
                        break;
                }

            };

            // Views active before subscription are appended in region order, bypassing the hint
            // ordering.
            region.ActiveViews.ToList().ForEach(x => regionTarget.Items.Add(x));


        }

        protected override IRegion CreateRegion()
        {
            // Every view added to the region is active at once, so it is inserted into the tab
            // immediately.
            return new AllActiveRegion();
        }
    }


}
