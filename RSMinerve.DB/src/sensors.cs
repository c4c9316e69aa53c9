/*
 * Holds Sensor objects in an ordered private list behind the ICollection interface, raising
 * CollectionChanged after Add, after a Remove that succeeded, and after Clear. Lookup helpers
 * select sensors by name, category and unit and return the first match in insertion order, or
 * null. The two FindOrCreate overloads differ in their key: one matches on name alone and builds a
 * new sensor from a template, the other needs name, category and unit to match together. Each
 * appends what it creates through Add, so listeners see the new sensor.
 */
namespace RSMinerve.DB;

using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Base;


/// <summary>Collection of sensors.</summary>
public class Sensors : ICollection<Sensor>, INotifyCollectionChanged
{
    /// <summary>Get item at index.</summary>
    /// <param name="index">index.</param>
    /// <returns>Item.</returns>
    public Sensor this[int index]
    {
        get { return list[index]; }
        set { list[index] = value; }
    }

    /// <summary>
    /// Matches on name only: a sensor with that name but a different category, unit or
    /// interpolation mode is returned unchanged, and the template's values are then not applied.
    /// When nothing matches, a new Sensor copying four properties is added rather than the passed
    /// instance.
    /// </summary>
    public Sensor FindOrCreate(Sensor sensor)
    {
        // Searches a copy of the list in insertion order and stops at the first name match.
        var res = (list.ToList()).Find(s => s.Name == sensor.Name);
        if (res == null)
        {
            res = new Sensor
            {
                Name = sensor.Name,
                Category = sensor.Category,
                InterpolationMode = sensor.InterpolationMode,
                Unit = sensor.Unit
            };
            Add(res);
        }
        return res;
    }

    public Sensor FindOrCreate(string name, CategoryEnum category, UnitEnum unit)
    {
        // All three fields must match. Example: with sensor "Q" already in unit A, a request for
        // "Q" in unit B adds a second sensor named "Q", and both stay in the list.
        var res = (list.ToList()).Find(s => s.Name == name & s.Category == category & s.Unit == unit);
        if (res == null)
        {
            // InterpolationMode is not set here, so the new sensor keeps whatever default Sensor
            // gives it.
            res = new Sensor { Name = name, Category = category, Unit = unit };
            Add(res);
        }

        return res;
    }

    public Sensor? Find(CategoryEnum category)
    {
        // Picks the first sensor of that category whatever its name or unit, or null when there is
        // none.
        return this.FirstOrDefault(sensor => sensor.Category == category);
    }

    public Sensor? Find(CategoryEnum category, UnitEnum unit)
    {
        // Name is ignored, so with several sensors sharing a category and unit, the earliest added
        // one wins.
        return this.FirstOrDefault(sensor => sensor.Category == category && sensor.Unit == unit);
    }

    public Sensor? Find(string name, CategoryEnum category, UnitEnum unit)
    {
        return this.FirstOrDefault(sensor => sensor.Name == name && sensor.Category == category && sensor.Unit == unit);
    }

    /// <summary>
    /// Runs the predicate over a copy of the list and returns the first sensor it accepts, or null.
    /// </summary>
    public Sensor? Find(System.Predicate<Sensor> match) => (list.ToList()).Find(match);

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
    public IEnumerator<Sensor> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    /// <inheritdoc/>
    public int IndexOf(Sensor item)
    {
        return list.IndexOf(item);
    }

    /// <inheritdoc/>
    public void Add(Sensor item)
    {
        list.Add(item);
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add, item));
    }

    /// <inheritdoc/>
    public void Add(object item)
    {
        // Arguments that are not a Sensor are ignored with no event.
        if (item is Sensor sensor) Add(sensor);
    }

    /// <inheritdoc/>
    public void Clear()
    {
        list.Clear();
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Reset));
    }

    /// <inheritdoc/>
    public bool Contains(Sensor item)
    {
        return list.Contains(item);
    }

    /// <inheritdoc/>
    public void CopyTo(Sensor[] array, int arrayIndex)
    {
        list.CopyTo(array, arrayIndex);
    }

    /// <inheritdoc/>
    public bool Remove(Sensor item)
    {
        // Only the first equal entry is removed, and listeners are told only when the removal
        // happened.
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

    /// <summary>List of sensors.</summary>
    private readonly System.Collections.Generic.List<Sensor> list = [];
}
