using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RSMinerve.RS.Tools.StochasticSimulation
{
    /// <summary>
    /// A distribution to draw parameter values from. The standard types draw inside the range [min, max] of the
    /// parameter: their own parameters (A, B) are given on that range scaled to [0, 1] (0 = min, 1 = max), and draws
    /// falling outside it are drawn again (a truncated distribution). A Custom distribution is a table of x/y points
    /// read as an inverse cumulative curve: x is the cumulative probability, y the value.
    /// </summary>
    public class StochasticDistribution
    {
        /// <summary>
        /// Draws outside [0, 1] are repeated at most this many times; the last one is then brought into the range.
        /// </summary>
        private const int MaxDraws = 1000;

        private readonly double[] x;
        private readonly double[] y;

        public StochasticDistribution(DistributionsTypeEnum type)
        {
            Type = type;
            switch (type)
            {
                case DistributionsTypeEnum.Normal:
                    Set(new List<double> { 0.5, 0.15 }, "Mean (0 = min, 1 = max)", "Standard deviation (fraction of the range)");
                    break;
                case DistributionsTypeEnum.Exponential:
                    Set(new List<double> { 5 }, "Rate (1 / mean, mean as a fraction of the range)", "");
                    break;
                case DistributionsTypeEnum.LogNormal:
                    Set(new List<double> { 0.3, 0.5 }, "Median (0 = min, 1 = max)", "Standard deviation of the logarithm");
                    break;
                default:
                    Set(new List<double>(), "", "");
                    break;
            }
        }

        /// <summary>
        /// A Custom distribution over the points (x ascending, cumulative; y the values).
        /// </summary>
        public StochasticDistribution(IEnumerable<double> xValues, IEnumerable<double> yValues) : this(DistributionsTypeEnum.Custom)
        {
            x = xValues.ToArray();
            y = yValues.ToArray();
            if (x.Length == 0 || x.Length != y.Length) throw new ArgumentException("A custom distribution needs as many x as y values, at least one.");
        }

        public DistributionsTypeEnum Type { get; private set; }

        public int NumberOfParameters { get { return DefaultValues.Count; } }

        public List<double> DefaultValues { get; private set; }

        /// <summary>
        /// Always two entries (empty when the parameter does not exist).
        /// </summary>
        public List<string> ParameterNames { get; private set; }

        /// <summary>
        /// Draws one value. min and max bound the standard types; a and b are their parameters (unused ones are
        /// ignored). A Custom distribution ignores all four.
        /// </summary>
        public double Sample(Random random, double min, double max, double a, double b)
        {
            if (random == null) throw new ArgumentNullException("random");

            if (Type == DistributionsTypeEnum.Custom) return SampleCustom(random.NextDouble());

            double u = 0;
            for (int i = 0; i < MaxDraws; i++)
            {
                u = Draw(random, a, b);
                if (u >= 0 && u <= 1) break;
            }

            return min + Math.Min(Math.Max(u, 0), 1) * (max - min);
        }

        private double Draw(Random random, double a, double b)
        {
            switch (Type)
            {
                case DistributionsTypeEnum.Normal:
                    return a + b * StandardNormal(random);
                case DistributionsTypeEnum.Exponential:
                    return -Math.Log(1 - random.NextDouble()) / a;
                case DistributionsTypeEnum.LogNormal:
                    return Math.Exp(Math.Log(a) + b * StandardNormal(random));
                default:
                    return random.NextDouble();
            }
        }

        /// <summary>
        /// Box-Muller transform.
        /// </summary>
        private static double StandardNormal(Random random)
        {
            return Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        }

        /// <summary>
        /// The y at the cumulative position u of the x range, linearly interpolated.
        /// </summary>
        private double SampleCustom(double u)
        {
            double p = x[0] + u * (x[x.Length - 1] - x[0]);
            for (int i = 1; i < x.Length; i++)
            {
                if (p <= x[i])
                {
                    return x[i] == x[i - 1] ? y[i] : y[i - 1] + (y[i] - y[i - 1]) * (p - x[i - 1]) / (x[i] - x[i - 1]);
                }
            }

            return y[y.Length - 1];
        }

        private void Set(List<double> defaults, string nameA, string nameB)
        {
            DefaultValues = defaults;
            ParameterNames = new List<string> { nameA, nameB };
        }
    }
}
