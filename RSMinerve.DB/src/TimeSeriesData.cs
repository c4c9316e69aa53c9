using System;
using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.DB
{
    /// <summary>
    /// Values are kept sorted by date, and dates are unique. lastId holds the left index of the
    /// segment found by the last interpolation, so the WithLastId variants can resume scanning from
    /// it. -1 means no cached segment.
    /// </summary>
    public class TimeSeriesData : SortedList<DateTime, float>
    {
        private int lastId = -1;

        public TimeSpan TimeOffset { get; set; } = DatabaseService.DefaultTimeOffset;

        #region Constructor
        public TimeSeriesData() { }
        public TimeSeriesData(IDictionary<DateTime, float> dictionary) : base(dictionary) { }
        #endregion Constructor

        #region Methods to Add/Remove/Clear values
        /// <summary>
        /// Overwrites the value at an existing date instead of throwing as SortedList.Add would.
        /// </summary>
        public new void Add(DateTime key, float val)
        {
            if(ContainsKey(key))
                this[key] = val;
            else
                base.Add(key, val);

            IsDirty = true;
        }

        public void Add(SortedList<DateTime, float> newPoints)
        {
            // An empty set changes nothing and leaves IsDirty as it was.
            if (!newPoints.Any()) return;
            var lastDate = this.Any() ? this.Last().Key : DateTime.MinValue;
            if (this.Any() && newPoints.First().Key <= lastDate)
                for (var i = this.Count - 1; i >= 0; i--)
                {
                    if (Keys[i] < newPoints.First().Key) continue;
                    RemoveAt(i);
                }
            AddRange(newPoints);
        }

        /// <summary>
        /// Input need not be sorted, because each pair is inserted in order. A date already present
        /// throws, unlike Add(key, val).
        /// </summary>
        internal void AddRange(Dictionary<DateTime, float> dictionary) 
        {
            if (dictionary == null) throw new ArgumentNullException(nameof(dictionary));
            foreach (var pt in dictionary)
                base.Add(pt.Key, pt.Value);
            IsDirty = true;
        }
        public void AddRange(SortedList<DateTime, float> newPoints)
        {
            if (newPoints == null) throw new ArgumentNullException(nameof(newPoints));
            foreach (var pt in newPoints)
                base.Add(pt.Key, pt.Value);
            IsDirty = true;
        }

        public void Add(KeyValuePair<DateTime, float> pt)
        {
            Add(pt.Key, pt.Value);
            IsDirty = true;
        }

        public new bool Remove(DateTime key)
        {
            var result = base.Remove(key);
            lastId = -1;
            // Set even when the key was absent.
            IsDirty = true;
            return result;
        }

        public new void Clear()
        {
            base.Clear();
            lastId = -1;
            IsDirty = true;
        }
        #endregion Methods to Add/Remove/Clear values

        #region Statistics
        public IList<DateTime> Dates => Keys;
        /// <summary>
        /// Builds a new list on every call. The ticks are reused, so the clock time stays the same
        /// and is only tagged with TimeOffset.
        /// </summary>
        public IList<DateTimeOffset> DatesWithOffset => Keys.Select(x => new DateTimeOffset(x.Ticks, TimeOffset)).ToList();

        public double Sum => Values.Sum();
        /// <summary>
        /// On an empty series: Average is 0, Max is double.MinValue, Min is double.MaxValue, and
        /// Sum is 0.
        /// </summary>
        public double Average => Count > 0 ? Values.Average() : 0;
        public int CountDistinct => Values.Distinct().Count();
        public double Max => Count > 0 ? Values.Max() : double.MinValue;
        public double Min => Count > 0 ? Values.Min() : double.MaxValue;
        #endregion Statistics

        #region SensorInterpolation interpolate functions
        /// <summary>
        /// Compute the interpolation at specified unit value
        /// </summary>
        /// <param name="dateTime">The unit value to compute the interpolation (date, x, ...)</param>
        /// <returns>The interpolated value at the specified x value</returns>
        /// <remarks>The Start and End values are returned when there is no lower (Start) or upper (End) bounding value.</remarks>
        public float InterpolateLinear(DateTime dateTime)
        {
            if (Count == 0) return 0;

            var x1 = Keys[0];
            float y1 = Values[0];

            // This is before the first point, no lower bound. Return first value.
            if (dateTime < x1)
            {
                lastId = -1;
                return y1;
            }

            var ct = Count;
            var x2 = Keys[Convert.ToInt32(ct - 1)];
            float y2 = Values[Convert.ToInt32(ct - 1)];

            // This is just after the last point, no upper bound, return last value.
            if (dateTime >= x2)
            {
                lastId = -1;
                return y2;
            }

            for (int i = 0; i <= ct - 2; i++)
            {
                x2 = Keys[i + 1];
                y2 = Values[i + 1];
                if (dateTime < x2)
                {
                    var slope = (y2 - y1) / (x2 - x1).TotalSeconds;
                    lastId = i;
                    return (float)(y1 + slope * (dateTime - x1).TotalSeconds);
                }

                x1 = x2;
                y1 = y2;
            }
            return 0;
        }

        /// <summary>
        /// Compute the interpolation at specified unit value
        /// </summary>
        /// <param name="dateTime">The unit value to compute the interpolation (date, x, ...)</param>
        /// <returns>The interpolated value at the specified x value</returns>
        /// <remarks>The Start and End values are returned when there is no lower (Start) or upper (End) bounding value.</remarks>
        public float InterpolateConstantAfter(DateTime dateTime)
        {
            if (Count == 0) return 0;

            // This is before the first point, no lower bound. Return first value.
            if (dateTime < Keys[0])
            {
                lastId = -1;
                return Values[0];
            }

            var ct = this.Count;

            // This is just after the last point, no upper bound, return last value.
            if (dateTime >= Keys[ct - 1])
            {
                lastId = -1;
                return Values[ct - 1];
            }

            // in the interval...
            for (int i = 0; i <= ct - 2; i++)
            {
                if (dateTime < Keys[i + 1])
                {
                    lastId = i;
                    return Values[i];
                }
            }
            return 0;
        }

        /// <summary>
        /// Step function: a value covers the interval ending at its own date, so between t1 and t2
        /// the result is the t2 value. At an exact date, that date's value is returned.
        /// </summary>
        public float InterpolateConstantBefore(DateTime dateTime)
        {
            if (Count == 0) return 0;

            // This is before the first point, no lower bound. Return first value.
            if (dateTime <= Keys[0])
            {
                lastId = -1;
                return Values[0];
            }

            var ct = this.Count;

            // This is just after the last point, no upper bound, return last value.
            if (dateTime >= Keys[ct - 1])
            {
                lastId = -1;
                return Values[ct - 1];
            }

            // in the interval...
            for (int i = 0; i <= ct - 2; i++)
            {
                if (dateTime <= Keys[i + 1])
                {
                    lastId = i;
                    return Values[i + 1];
                }
            }
            return 0;
        }

        /// <summary>
        /// Relies on lastId from the previous call still indexing the current points. Queries that
        /// move forward scan on from the cached segment. A query before that segment, or with no
        /// cache, falls back to a full scan.
        /// </summary>
        internal float InterpolateLinearWithLastId(DateTime dateTime)
        {
            if (Count == 0) return 0;
            if (lastId == -1) return InterpolateLinear(dateTime);

            var x1 = Keys[lastId]; double y1 = Values[lastId];

            if (dateTime >= x1)
            {
                DateTime x2;

                var ct = Count - 1;

                for (int i = this.lastId; i <= ct - 1; i++)
                {
                    x2 = Keys[i + 1];
                    var y2 = Values[i + 1];
                    if (dateTime < x2)
                    {
                        var slope = (y2 - y1) / (x2 - x1).TotalSeconds;
                        lastId = i;
                        return (float)(y1 + slope * (dateTime - x1).TotalSeconds);
                    }
                    x1 = x2;
                    y1 = y2;
                }

                // This is after the last event, return last value
                lastId = -1;
                // ct is Count - 1 here, so this is the last value.
                return Values[ct];
            }

            // search from the beginning
            else
                return InterpolateLinear(dateTime);
        }

        /// <summary>
        /// Same caching scheme as InterpolateLinearWithLastId, using step semantics.
        /// </summary>
        internal float InterpolateConstantAfterWithLastId(DateTime dateTime)
        {
            if (Count == 0) return 0;
            if (lastId == -1) return InterpolateConstantAfter(dateTime);

            if (dateTime >= Keys[lastId])
            {
                var ct = Count - 1;

                // in the interval...
                for (int i = lastId; i <= ct - 1; i++)
                {
                    if (dateTime < Keys[i + 1])
                    {
                        lastId = i;
                        return Values[i];
                    }
                }

                // This is just after the last point, no upper bound, return last value.
                lastId = -1;
                return Values[ct];
            }

            // search from the beginning
            else
                return InterpolateConstantAfter(dateTime);
        }

        /// <summary>
        /// Same caching scheme as InterpolateLinearWithLastId, using step semantics.
        /// </summary>
        internal float InterpolateConstantBeforeWithLastId(DateTime dateTime)
        {
            if (Count == 0) return 0;
            if (lastId == -1) return InterpolateConstantBefore(dateTime);

            if (dateTime >= Keys[lastId])
            {
                var ct = Count - 1;

                // in the interval...
                for (int i = lastId; i <= ct - 1; i++)
                {
                    if (dateTime <= Keys[i + 1])
                    {
                        lastId = i;
                        return Values[i + 1];
                    }
                }

                // This is just after the last point, no upper bound, return last value.
                lastId = -1;
                return Values[ct];
            }

            // search from the beginning
            else
                return InterpolateConstantBefore(dateTime); ;
        }
        #endregion SensorInterpolation interpolate functions

        #region IsDirty managment
        public bool IsDirty { get; set; } = false;

        #endregion IsDirty managment
    }
}
