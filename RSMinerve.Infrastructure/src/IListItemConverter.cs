/*
 * Converts an item of a master list into a target-list item, and back.
 */
using System;

namespace RSMinerve.Infrastructure
{
    public interface IListItemConverter {
        object Convert(object masterListItem);
        object ConvertBack(object targetListItem);
    }
}
