/*
 * Defines a name and category pair, a list prefilled with two such pairs, and a Groups collection
 * built on the same pattern as the other collections: a private list, ICollection members that
 * forward to it, and CollectionChanged raised after Add, a successful Remove and Clear. Groups
 * also looks groups up by name, and FindOrCreate keeps the groups matching a name and category
 * pair in order. It adds a Group when none matches and, when several match, removes some of the
 * ones holding no datasets.
 */
namespace RSMinerve.DB;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

/// <summary>
/// Name and Category stay settable after construction, so an entry of a DefaultGroups list can be
/// changed in place.
/// </summary>
public class GroupInfo(string name, GroupCategoryEnum category)
{
    public string Name { get; set; } = name;
    public GroupCategoryEnum Category { get; set; } = category;
}

/// <summary>
/// Each new instance starts with "Measure" as Inputs followed by "Simulation" as Outputs; as a
/// List, it still accepts further additions or removals.
/// </summary>
public sealed class DefaultGroups : List<GroupInfo>
{
    public DefaultGroups()
    {
        Add(new GroupInfo("Measure", GroupCategoryEnum.Inputs));
        Add(new GroupInfo("Simulation", GroupCategoryEnum.Outputs));
    }
}

/// <summary>Collection of groups.</summary>
public class Groups : ICollection<Group>, INotifyCollectionChanged
{
    /// <summary>Get item at index.</summary>
    /// <param name="index">index.</param>
    /// <returns>Item.</returns>
    public Group this[int index]
    {
        get { return list[index]; }
        set { list[index] = value; }
    }
    
    /// <summary>
    /// Copies the items to a new list before searching; the match is on Name alone, ignoring
    /// Category, and yields the first hit or null.
    /// </summary>
    public Group Find(string name) => (this.ToList()).Find(g => g.Name == name);

    public void FindOrCreate(string name, TimeSpan? timeOffset, GroupCategoryEnum category)
    {
        // Both name and category must match; the non-short-circuit & evaluates both comparisons
        // but gives the same result as &&.
        var items = this.Where(item => item.Name == name & item.Category == category);
        // The Where result is lazy, so it is turned into a list here before the branch below calls
        // Remove, which changes the underlying list that a lazy query would still be reading.
        var lst = items as IList<Group> ?? items.ToList();
        if (!lst.Any())
        {
            // timeOffset is used only for a newly created group; when exactly one match exists,
            // nothing is changed and its offset stays as it was.
            Add(new Group (name, timeOffset, category));
        }
        else if (lst.Count > 1)
        {
            var empty = lst.Where(item => item.Datasets.Count == 0);
            // The empty groups are materialized for the same reason, since the loop removes them
            // from the collection it was filtered from.
            var enumerable = empty as IList<Group> ?? empty.ToList();
            if (enumerable.Any())
                for (int k = 0; k <= lst.Count - 1; k++)
                {
                    // At most Count - 1 groups are removed, so at least one match survives.
                    // Example: 3 matches, 2 of them empty: k = 0 and 1 remove both empty groups
                    // and keep the non-empty one. With 3 empty matches, the first two go and the
                    // third stays.
                    if(k < lst.Count - 1 && k < enumerable.Count)
                        Remove(enumerable.ElementAt(k));
                }
        }
    }
    

    /// <inheritdoc/>
    public int Count => list.Count;

    /// <inheritdoc/>
    public bool IsReadOnly => false;

    /// <inheritdoc/>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return list.GetEnumerator();
    }

    /// <inheritdoc/>
    public IEnumerator<Group> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    /// <inheritdoc/>
    public int IndexOf(Group item)
    {
        return list.IndexOf(item);
    }

    /// <inheritdoc/>
    public void Add(Group item)
    {
        list.Add(item);
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add, item));
    }

    /// <inheritdoc/>
    public void Add(object item)
    {
        // Anything that is not a Group, null included, is ignored silently.
        if (item is Group group) Add(group);
    }

    /// <inheritdoc/>
    public void Clear()
    {
        list.Clear();
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }

    /// <inheritdoc/>
    public bool Contains(Group item)
    {
        return list.Contains(item);
    }

    /// <inheritdoc/>
    public void CopyTo(Group[] array, int arrayIndex)
    {
        list.CopyTo(array, arrayIndex);
    }

    /// <inheritdoc/>
    public bool Remove(Group item)
    {
        bool done = list.Remove(item);
        if (done)
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove, item));
        return done;
    }

    /// <summary>
    /// Occurs when the collection changes.
    /// </summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// On notify collection changed event.
    /// </summary>
    /// <param name="e">Event arg.</param>
    protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        CollectionChanged?.Invoke(this, e);
    }

    /// <summary>The collection changed event handler.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">NotifyCollectionChangedEventArgs.</param>
    public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

    /// <summary>List of groups.</summary>
    private readonly System.Collections.Generic.List<Group> list = [];
}
