/*
 * Makes a Prism region's active views the child items of a RibbonApplicationMenuItem. Adapt
 * empties the target, then keeps Items in step with ActiveViews. Views that carry a
 * ViewSortHintAttribute are placed by their numeric hint. Views that were already active are
 * copied in last.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Infrastructure
{
    public class RibbonApplicationMenuItemRegionAdapter : RegionAdapterBase<RibbonApplicationMenuItem>
    {
        public RibbonApplicationMenuItemRegionAdapter(IRegionBehaviorFactory regionBehaviourFactory)
            : base(regionBehaviourFactory)
        {
        }

        protected override void Adapt(IRegion region, RibbonApplicationMenuItem regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // Emptied first, so only region views end up in the menu.
            regionTarget.Items.Clear();

            // Only Add and Remove are handled; Reset, Replace and Move changes leave Items
            // untouched.
            region.ActiveViews.CollectionChanged += (x, y) =>
            {
                switch (y.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var r in y.NewItems)
                        {
                            var attribute = r.GetType().GetCustomAttributes(true).OfType<ViewSortHintAttribute>().FirstOrDefault();
                            if (attribute == null)
                            {
                                //if no atrribute, then it is added at the end
                                regionTarget.Items.Add(r);
                            }
                            else
                            {
                                // The hint string is parsed as an integer, so a non-numeric hint
                                // throws here. The view goes before the first item whose hint is
                                // strictly greater. With hints 10 and 30 present, a view hinted 20
                                // lands at index 1, while another 30 is appended after the
                                // existing 30, keeping arrival order for equal hints.
                                var bHint = Convert.ToInt32(attribute.Hint);
                                bool isInserted = false;
                                for (int zl = 0; zl < regionTarget.Items.Count; zl++)
                                {
                                    var testAttribute = regionTarget.Items[zl].GetType().GetCustomAttributes(true)
                                        .OfType<ViewSortHintAttribute>().FirstOrDefault();
                                    if (testAttribute == null)
                                    {
                                        // Items without the attribute are skipped, not compared,
                                        // so they never stop the scan.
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
                                if (!isInserted) regionTarget.Items.Add(r);
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // The foreach casts each removed view to RibbonApplicationMenuItem; any
                        // other type throws InvalidCastException.
                        foreach (RibbonApplicationMenuItem obj in y.OldItems)
                        {
                            regionTarget.Items.Remove(obj);
                        }
                        break;
                }

            };

            // These views are appended in region order without hint sorting. The as cast gives
            // null for a view of another type.
            region.ActiveViews.ToList().ForEach(x => regionTarget.Items.Add(x as RibbonApplicationMenuItem));

        }
        /// <summary>
        /// AllActiveRegion activates each added view at once, which raises the Add branch above.
        /// </summary>
        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }
    }
}
