/*
 * Keeps an ordered list of Dataset objects behind the ICollection interface and raises
 * CollectionChanged after Add, after a Remove that actually removed something, and after Clear, so
 * bound views can follow the contents. Every member forwards to the one private list, and lookups
 * return the first match in insertion order. Add never checks for an existing entry, so duplicates
 * are kept. The indexer setter replaces an item without raising any event.
 */
namespace RSMinerve.DB;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Serialization;

/// <summary>Collection of data sets.</summary>
[XmlType(TypeName = "DataSets")]
public class Datasets : ICollection<Dataset>, INotifyCollectionChanged
{
    /// <summary>Get item at index.</summary>
    /// <param name="index">index.</param>
    /// <returns>Item.</returns>
    public Dataset this[int index]
    {
        get { return list[index]; }
        set  { list[index] = value; }
    }

    /// <summary>
    /// Compares names with ordinal string equality and returns the first dataset whose Name
    /// matches, or null when none does; when names repeat, later entries are never returned.
    /// </summary>
    public Dataset Find(string name) => list.Find(ds => ds.Name == name);

    public Dataset Find(Predicate<Dataset> match) => list.Find(match);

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
    public IEnumerator<Dataset> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    /// <inheritdoc/>
    public int IndexOf(Dataset item)
    {
        return list.IndexOf(item);
    }

    /// <inheritdoc/>
    public void Add(Dataset item)
    {
        list.Add(item);
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add, item));
    }

    /// <inheritdoc/>
    public void Add(object item)
    {
        // An argument that is not a Dataset, null included, is ignored with no event and no
        // exception.
        if (item is Dataset dataset) Add(dataset);
    }

    /// <inheritdoc/>
    public void Clear()
    {
        list.Clear();
        // A Reset event carries no items, so listeners have to reread the whole collection.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }

    /// <inheritdoc/>
    public bool Contains(Dataset item)
    {
        return list.Contains(item);
    }

    /// <inheritdoc/>
    public void CopyTo(Dataset[] array, int arrayIndex)
    {
        list.CopyTo(array, arrayIndex);
    }

    /// <inheritdoc/>
    public bool Remove(Dataset item)
    {
        // List.Remove compares by equality and drops only the first occurrence; the event fires
        // only when an item was removed, and the same flag is returned to the caller.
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
        // The null-conditional call skips raising when no handler is attached.
        CollectionChanged?.Invoke(this, e);
    }

    /// <summary>The collection changed event handler.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">NotifyCollectionChangedEventArgs.</param>
    public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

    /// <summary>List of data sets.</summary>
    private readonly System.Collections.Generic.List<Dataset> list = [];
}
