namespace RSMinerve.DB;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a collection of values associated to dates, used to model time series.
/// Main operation is adding new values (observations or forecasts) to the collection.
/// Those values can then be interpolated, filtered or merged (aggregated).
/// A new collection can be produced by interpolating values from one collection to another
/// collection of dates. Interpolation by constant before, constant after, or linear
/// interpolation is possible (explicited in the Dataset interpolation mode).
/// </summary>
public class Points : SortedList<DateTime, float>, IDisposable
{
    /// <summary>Lastly used interpolation index.</summary>
    private int lastId = -1;

    /// <summary>
    /// Add a new value to the collection.
    /// </summary>
    /// <param name="key">Date.</param>
    /// <param name="val">Value.</param>
    public new void Add(DateTime key, float val)
    {
        // SortedList.Add throws on an existing date, so a repeated date overwrites its value
        // instead.
        if (ContainsKey(key))
        {
            this[key] = val;
        }
        else
        {
            base.Add(key, val);
        }

        IsDirty = true;
    }

    /// <summary>Adds a list of points to the collection.</summary>
    /// <param name="newPoints">List of points.</param>
    public void Add(SortedList<DateTime, float> newPoints)
    {
        // If newPoints are empty, exit
        if (!newPoints.Any()) return;

        // Remove points at the same index than the new ones
        var lastDate = this.Any() ? this.Last().Key : DateTime.MinValue;
        // When the first new date is not after the current last date, the existing points from
        // that date on are replaced. Example: existing 1 to 3 Jan plus new points from 2 Jan keeps
        // 1 Jan, while new points from 4 Jan are appended.
        if (this.Any() && newPoints.First().Key <= lastDate)
            for (var i = Count - 1; i >= 0; i--)
                if (Keys[i] >= newPoints.First().Key) RemoveAt(i);

        // Add points to the collection
        AddRange(newPoints);
    }

    public void AddRange(SortedList<DateTime, float> newPoints)
    {
        // Add points to the collection
        foreach (var point in newPoints)
        {
            // Calls SortedList.Add directly, so a date already present throws ArgumentException
            // rather than being overwritten.
            base.Add(point.Key, point.Value);
        }
        IsDirty = true;
    }

    public void Add(KeyValuePair<DateTime, float> pt)
    {
        Add(pt.Key, pt.Value);
        IsDirty = true;
    }

    public new bool Remove(DateTime key)
    {
        // The series is marked dirty even when the date was absent.
        IsDirty = true;
        return base.Remove(key);
    }

    public new void Clear()
    {
        base.Clear();
        IsDirty = true;
    }

    /// <summary>Gets the dates of values.</summary>
    public IList<DateTime> Dates => Keys;

    /// <summary>Sum of the values.</summary>
    public double Sum => Values.Sum();

    /// <summary>Average of the values.</summary>
    public double Average => Count > 0 ? Values.Average() : 0;

    /// <summary>
    /// Count of distinct points.
    /// </summary>
    public int CountDistinct => Values.Distinct().Count();

    /// <summary>Maximum value of the collection.</summary>
    public double Max => Count > 0 ? Values.Max() : double.MinValue;

    /// <summary>Minimum value of the collection.</summary>
    public double Min => Count > 0 ? Values.Min() : double.MaxValue;

    /// <summary>
    /// Interpolate value using linear interpolation between points.
    /// </summary>
    /// <param name="dateTime">Time to interpolate value to.</param>
    /// <returns>Value.</returns>
    public float InterpolateLinear(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            // An empty series yields 0, the same as a real zero value.
            return 0;
        }

        // Get first point
        DateTime lastDate = Keys[0];
        float lastValue = Values[0];
        // Before the first date the first value is held, with no extrapolation. Resetting lastId
        // makes the next cached call search from the start.
        if (dateTime < lastDate)
        {
            lastId = -1;
            return lastValue;
        }

        // Get last point
        int count = Count;
        DateTime nextDate = Keys[Convert.ToInt32(count - 1)];
        float nextValue = Values[Convert.ToInt32(count - 1)];
        // At or after the last date the last value is held. This also covers a single point, so
        // the loop below always has two points.
        if (dateTime >= nextDate)
        {
            lastId = -1;
            return nextValue;
        }

        // Browse all points
        for (int i = 0; i <= count - 2; i++)
        {
            nextDate = Keys[i + 1];
            nextValue = Values[i + 1];
            if (dateTime < nextDate)
            {
                // Keys are unique and ascending, so the span is never zero. Example: (00:00, 10)
                // and (01:00, 20) queried at 00:15 give a slope of 10/3600 per second and a value
                // of 10 + 900 × 10/3600 = 12.5.
                var coefdirecteur = (nextValue - lastValue) / (nextDate - lastDate).TotalSeconds;
                // Index of the segment's lower point, where the cached variants resume.
                lastId = i;
                return (float)(lastValue + coefdirecteur * (dateTime - lastDate).TotalSeconds);
            }

            // Memoize as intermediate values
            lastDate = nextDate;
            lastValue = nextValue;
        }

        // Should not arrive here, done for compilation
        return 0;
    }

    /// <summary>
    /// Interpolate value using constant, keeping most recent known value with date lower than the request time
    /// (constant after).
    /// </summary>
    /// <param name="dateTime">Time.</param>
    /// <returns>Value.</returns>
    public float InterpolateConstantAfter(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            return 0;
        }

        // Get first point
        DateTime lastDate = Keys[0];
        float lastValue = Values[0];
        if (dateTime < lastDate)
        {
            lastId = -1;
            return lastValue;
        }

        // Get last point
        int count = Count;
        DateTime nextDate = Keys[count - 1];
        float nextValue = Values[count - 1];
        if (dateTime >= nextDate)
        {
            lastId = -1;
            return nextValue;
        }

        // Browse all points
        for (int i = 0; i <= count - 2; i++)
        {
            // Keeps the value of the last point at or before the date. Example: (1 Jan, 5) and (3
            // Jan, 8) give 5 on both 1 and 2 Jan.
            if (dateTime < Keys[i + 1])
            {
                lastId = i;
                return Values[i];
            }
        }

        // Should not arrive here, done for compilation
        return 0;
    }

    /// <summary>
    /// Interpolate value using constant, keeping most recent known value with date higher than the request time
    /// (constant before).
    /// </summary>
    /// <param name="dateTime">Time.</param>
    /// <returns>Value.</returns>
    public float InterpolateConstantBefore(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            return 0;
        }

        // Get first point
        DateTime lastDate = Keys[0];
        if (dateTime <= lastDate)
        {
            lastId = -1;
            return Values[0];
        }

        // Get last point
        int count = Count;
        DateTime nextDate = Keys[count - 1];
        if (dateTime >= nextDate)
        {
            lastId = -1;
            return Values[count - 1];
        }

        // Browse all points
        for (int i = 0; i <= count - 2; i++)
        {
            // Takes the value of the first point at or after the date. Example: (1 Jan, 5) and (3
            // Jan, 8) give 8 on both 2 and 3 Jan.
            if (dateTime <= Keys[i + 1])
            {
                lastId = i;
                return Values[i + 1];
            }
        }

        // Should not arrive here, done for compilation
        return 0;
    }

    /// <summary>
    /// Interpolate value using linear interpolation between points.
    /// Memoize the time index to optimize time if times are already ordered.
    /// </summary>
    /// <param name="dateTime">Time.</param>
    /// <returns>Value.</returns>
    internal float InterpolateLinearWithLastId(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            return 0;
        }

        // -1 means there is no cached segment, so a full search runs. Add, Remove and Clear do not
        // reset lastId, so an index beyond the current count also falls back to a full search.
        if (lastId == -1 || lastId >= Count)
        {
            return InterpolateLinear(dateTime);
        }

        // Get first point
        DateTime lastDate = Keys[lastId];
        double lastValue = Values[lastId];

        // Check if dateTime >= previous one
        if (dateTime >= lastDate)
        {
            // Get last point
            int count = Count;

            // Search next point
            int lastIndex = count - 1;
            // The scan resumes at the cached segment, so dates requested in ascending order take
            // few steps per call instead of a full scan.
            for (int i = lastId; i <= count - 2; i++)
            {
                DateTime nextDate = Keys[i + 1];
                float nextValue = Values[i + 1];
                if (dateTime < nextDate)
                {
                    var coefdirecteur = (nextValue - lastValue) / (nextDate - lastDate).TotalSeconds;
                    lastId = i;
                    return (float)(lastValue + coefdirecteur * (dateTime - lastDate).TotalSeconds);
                }

                // Memoize as intermediate values
                lastDate = nextDate;
                lastValue = nextValue;
            }

            // Date is higher than the dates of points: return last value and exit
            lastId = -1;
            // Past the last point the last value is held and the cache is cleared.
            return Values[lastIndex];
        }

        // A date before the cached segment falls back to a search from the first point.
        return InterpolateLinear(dateTime);
    }

    /// <summary>
    /// Interpolate value using constant, keeping most recent known value with date lower than the request time
    /// (constant after).
    /// Memoize the time index to optimize time if times are already ordered.
    /// </summary>
    /// <param name="dateTime">Time.</param>
    /// <returns>Value.</returns>
    internal float InterpolateConstantAfterWithLastId(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            return 0;
        }

        if (lastId == -1 || lastId >= Count)
        {
            return InterpolateConstantAfter(dateTime);
        }

        // Check if dateTime >= previous one
        if (dateTime >= Keys[lastId])
        {
            // Get last point
            int count = Count;

            // Search next point
            int lastIndex = count - 1;
            for (int i = lastId; i <= count - 2; i++)
            {
                if (dateTime < Keys[i + 1])
                {
                    lastId = i;
                    return Values[i];
                }
            }

            // Date is higher than the dates of points: return last value and exit
            lastId = -1;
            return Values[lastIndex];
        }

        return InterpolateConstantAfter(dateTime);
    }

    /// <summary>
    /// Interpolate value using constant, keeping most recent known value with date higher than the request time
    /// (constant before).
    /// Memoize the time index to optimize time if times are already ordered.
    /// </summary>
    /// <param name="dateTime">Time.</param>
    /// <returns>Value.</returns>
    internal float InterpolateConstantBeforeWithLastId(DateTime dateTime)
    {
        // Need at least 1 points
        if (Count == 0)
        {
            return 0;
        }

        if (lastId == -1 || lastId >= Count)
        {
            return InterpolateConstantBefore(dateTime);
        }

        // Check if dateTime >= previous one
        if (dateTime >= Keys[lastId])
        {
            // Get last point
            int count = Count;

            // Search next point
            int lastIndex = count - 1;
            for (int i = lastId; i <= count - 2; i++)
            {
                if (dateTime <= Keys[i + 1])
                {
                    lastId = i;
                    return Values[i + 1];
                }
            }

            // Date is higher than the dates of points: return last value and exit
            lastId = -1;
            return Values[lastIndex];
        }

        return InterpolateConstantBefore(dateTime);
    }

    /// <summary>
    /// Set by Add, AddRange, Remove and Clear, and never cleared by this class. Writing through the
    /// inherited indexer does not set it.
    /// </summary>
    public bool IsDirty { get; set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool disposed;

    /// <summary>
    /// Only records disposal. No other member checks the flag, and repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;
        if (disposing)
        {
        }
        disposed = true;
    }
}
