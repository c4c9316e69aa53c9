using System;
using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Class used to store the simulation results
    /// Store the results values as 
    /// </summary>
    public class Result
    {

        #region Private properties ...................................................
        /// <summary>
        /// Arry of values
        /// </summary>
        float[] values = new float[0];
      
        #endregion

        #region Properties ...........................................................
        /// <summary>
        /// Number of valid values
        /// </summary>
        public int Counter { get; private set; }
        /// <summary>
        /// Size of the array
        /// </summary>
        public int Count => values.Length;
        /// <summary>
        /// Object owner of the result
        /// </summary>
        public Parameter Parameter { get; set; }
        public Parameter InitializationParameter { get; set; }
        public bool CannotAverage { get; set; }
        public double AverageSum { get; set; }
        public double AverageCount { get; set; }
        #endregion

        #region Constructors .........................................................

        public Result()
        {
            Parameter = new Parameter();
        }

        public Result(Parameter parameter)
        {
            Parameter = parameter;
        }
        #endregion

        #region Methods ..............................................................
        /// <summary>
        /// Returns the internal array itself, so changing it changes this result.
        /// </summary>
        public float[] GetValues() => values;

        /// <summary>
        /// Called in Boundaries and RegulatedStructures
        /// </summary>
        /// <param name="size">Size of the results array</param>
        internal void Init(int size)
        {
            // Init must reserve room before Add is called: Add never grows the array, and Counter
            // counts the slots written. Array.Resize keeps existing values up to the new size and
            // zero-fills any new slots. Counter is reset, so the next Add writes from index 0
            // again.
            Array.Resize(ref values, size);
            Counter = 0;
        }

        internal void ResizeToContent()
        {
            // After this, Count equals Counter. Min, Max, Median and the quartiles work over the
            // whole array, including unwritten zero slots, until it is trimmed.
            Array.Resize(ref values, Counter);
        }
        /// <summary>
        /// Add a result
        /// </summary>
        /// <param name="value">Result value</param>
        internal void Add(double value)
        {
            Counter++;
            // NaN and infinity are stored as 0. Values are narrowed to float.
            values[Counter - 1] = !double.IsInfinity(value) && !double.IsNaN(value)
                                      ? (float)value
                                      : 0;

        }

        internal void Clear()
        {
            Counter = 0;
            Array.Resize(ref values, 0);
        }
        /// <summary>
        /// Minimum of the results
        /// </summary>
        /// <returns>The minimum of the results</returns>
        internal double Min()
        {
            // LINQ Min and Max throw InvalidOperationException on an empty array.
            return values.Min();
        }
        /// <summary>
        /// Maximum of the results
        /// </summary>
        /// <returns>The maximum of the results</returns>
        internal double Max()
        {
            return values.Max();
        }

        /// <summary>
        /// Sorts a copy, so the stored order is kept. For example, {1,2,3,4} gives (2+3)/2 = 2.5
        /// and {1,2,3} gives 2.
        /// </summary>
        internal double Median()
        {
            var sorted = values.ToArray();
            Array.Sort(sorted);

            int numberOfElements = sorted.Length;

            // get the median
            if (numberOfElements == 0)
            {
                throw new InvalidOperationException("Empty collection");
            }
            if (numberOfElements % 2 == 0)
            {
                // number is even
                // cannot round because it can be elements at odd position (6 -> does not have mid element because 2 elements are mid)
                double first = sorted[numberOfElements / 2 - 1]; // 6/2-1 = 3-1 = element #2
                double second = sorted[numberOfElements / 2]; //element #3

                return (first + second) / 2.0;

            }
            return sorted[numberOfElements / 2]; // round down

        }

        /// <summary>
        /// For even n, this is the median of the upper half: n=8 gives the mean of sorted[5] and
        /// sorted[6], and n=6 gives sorted[4]. For odd n it blends two neighbours: n=5 gives
        /// 0.75·sorted[3] + 0.25·sorted[4], and n=7 gives 0.25·sorted[4] + 0.75·sorted[5]. Every
        /// odd n above 1 falls into one of the two odd branches. An empty array throws.
        /// </summary>
        internal double ThirdQuartile()
        {
            var sorted = values.ToArray();
            Array.Sort(sorted);

            int n = sorted.Length;
            int n2 = n / 2;

            // get the third quartile
            double thirdQuartile = 0.0;
            if (n % 2 == 0)
            {
                // number is even
                int quarter = n2 / 2;

                if (n2 % 2 == 0)
                {
                    thirdQuartile = (sorted[n2 + quarter - 1] + sorted[n2 + quarter]) / 2f;
                }
                else
                {
                    thirdQuartile = sorted[quarter + n2];
                }
            }
            else if (n == 1)
            {
                thirdQuartile = sorted[0];
            }
            else
            {
                // the question is which .20 and which .30 to choose.
                // In this case, we choose the .30 and .20, because the .25 and .75 will be the same numbers that we get from the even formula.
                // this way, we have continuity between the results even if we have an odd number, but it also more precise
                if ((n - 1) % 4 == 0)
                {
                    // row where n-1 = 4,8,12,16, etc
                    int quarter = (n - 1) / 4;
                    thirdQuartile = sorted[3 * quarter] * 0.75 + sorted[3 * quarter + 1] * 0.25;
                }
                else if ((n - 3) % 4 == 0)
                {
                    int quarter = (n - 3) / 4;
                    thirdQuartile = sorted[3 * quarter + 1] * 0.25 + sorted[3 * quarter + 2] * 0.75;
                }
            }

            return thirdQuartile;
        }

        /// <summary>
        /// Mirrors ThirdQuartile on the lower half: n=8 gives the mean of sorted[1] and sorted[2],
        /// and n=6 gives sorted[1]. For odd sizes, n=5 gives 0.25·sorted[0] + 0.75·sorted[1], and
        /// n=7 gives 0.75·sorted[1] + 0.25·sorted[2].
        /// </summary>
        internal double FirstQuartile()
        {
            var sorted = values.ToArray();
            Array.Sort(sorted);

            int numberOfElements = sorted.Length;
            int halfNumberOfElements = numberOfElements / 2;

            // get the first quartile
            double firstQuartile = 0.0;
            if (numberOfElements % 2 == 0)
            {
                // number is even
                int quarter = halfNumberOfElements / 2;

                if (halfNumberOfElements % 2 == 0)
                {
                    int quarterMinusOne = quarter - 1;
                    // get mean of two elements
                    firstQuartile = (sorted[quarterMinusOne] + sorted[quarter]) / 2f;
                }
                else
                {
                    firstQuartile = sorted[quarter];
                }
            }
            else if (numberOfElements == 1)
            {
                firstQuartile = sorted[0];
            }
            else
            {
                // the question is which .20 and which .30 to choose.
                // In this case, we choose the .30 and .20, because the .25 and .75 will be the same numbers that we get from the even formula.
                // this way, we have continuity between the results even if we have an odd number, but it also more precise
                if ((numberOfElements - 1) % 4 == 0)
                {
                    // row where numberOfElements-1 = 4,8,12,16, etc
                    int quarter = (numberOfElements - 1) / 4;
                    firstQuartile = sorted[quarter - 1] * 0.25 + sorted[quarter] * 0.75;
                }
                else if ((numberOfElements - 3) % 4 == 0)
                {
                    int quarter = (numberOfElements - 3) / 4;
                    firstQuartile = sorted[quarter] * 0.75 + sorted[quarter + 1] * 0.25;
                }
            }

            return firstQuartile;
        }
        #endregion
    }

    /// <summary>
    /// Collection of results
    /// </summary>
    public class Results : List<Result>
    {
        public Results()
        {
        }
    }
}
