/*
 * Fills a RibbonMenuButton with a Prism region's active views. Views with a ViewSortHintAttribute
 * are ordered by their integer hint, and the rest are appended. Adapt clears the button,
 * subscribes to ActiveViews changes, then copies in views that are already active. AllActiveRegion
 * makes every added view active at once.
 */
using Microsoft.Practices.Prism.Regions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Infrastructure
{
    public class RibbonMenuButtonRegionAdapter : RegionAdapterBase<RibbonMenuButton>
    {

        public RibbonMenuButtonRegionAdapter(IRegionBehaviorFactory regionBehaviourFactory)
            : base(regionBehaviourFactory)
        {
        }

        protected override void Adapt(IRegion region, RibbonMenuButton regionTarget)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            if (regionTarget == null)
            {
                throw new ArgumentNullException("regionTarget");
            }

            // Cleared so the button lists only region views.
            regionTarget.Items.Clear();

            // Reset, Replace and Move changes are ignored; only Add and Remove update Items.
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
                                regionTarget.Items.Add(r);
                            }
                            else
                            {
                                // A hint that is not an integer string throws FormatException.
                                // Insertion is before the first hinted item with a strictly larger
                                // value. With hints 5 and 15 present, a view hinted 10 goes to
                                // index 1, and a view hinted 15 goes after the existing 15.
                                int bHint = Convert.ToInt32(attribute.Hint);
                                bool isInserted = false;
                                for (int zl = 0; zl < regionTarget.Items.Count; zl++)
                                {
                                    var testAttribute = regionTarget.Items[zl].GetType().GetCustomAttributes(true)
                                        .OfType<ViewSortHintAttribute>().FirstOrDefault();
                                    if (testAttribute == null)
                                    {
                                        // Unhinted items are passed over, so a hinted view can be
                                        // placed ahead of them.
                                        continue;
                                    }
                                    int AHint = Convert.ToInt32(testAttribute.Hint);
                                    if (bHint < AHint)
                                    {
                                        regionTarget.Items.Insert(zl, r);
                                        isInserted = true;
                                        break;
                                    }
                                }
                                // No larger hint was found, so the view goes last.
                                if (!isInserted) regionTarget.Items.Add(r);
                            }

                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Removed views are cast to RibbonMenuItem; a view of another type throws
                        // InvalidCastException.
                        foreach (RibbonMenuItem obj in y.OldItems)
                        {
                            regionTarget.Items.Remove(obj);
                        }
                        break;
                }

            };

            // Already-active views are added as they are, in region order, without hint sorting.
            region.ActiveViews.ToList().ForEach(x => regionTarget.Items.Add(x));

        }
        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }
    }
}
