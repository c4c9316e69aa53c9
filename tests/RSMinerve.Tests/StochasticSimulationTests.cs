/*
 * Tests the stochastic simulation's sampling and the StochasticConfiguration methods that need no
 * WPF. Distributions are sampled with a fixed seed. Configurations are made without their
 * constructor, and the private fields a batch or the UI would fill are set through Set. Statistics
 * runs the private statisticals method, which fills the per-date average, quartile, minimum and
 * maximum lists from mResultsSeries. The export fact depends on those lists being filled first.
 * Other facts cover time steps set without an active project, decimal bounds under a comma
 * culture, and reading a saved selection index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RSMinerve.Modules.Expert.StochasticSimulation.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.StochasticSimulation;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The stochastic simulation's parts that touch no WPF type: the distributions the values are drawn from, and the
    /// configuration's statistics across runs and results export. The configuration's constructor loads an image
    /// (WPF), so its methods are run on an instance made without it, with the fields a batch fills set directly.
    /// </summary>
    public class StochasticSimulationTests
    {
        /// <summary>
        /// This constructor runs once before the first fact.
        /// </summary>
        static StochasticSimulationTests()
        {
            // Fills Settings.PreferenceUnits, which the parameters read.
            new Settings();
        }


        private static double[] Draw(StochasticDistribution distribution, double min, double max, double a, double b)
        {
            // The fixed seed makes every run draw the same 20000 values, so the mean tolerance
            // cannot fail at random.
            var random = new Random(42);
            return Enumerable.Range(0, 20000).Select(i => distribution.Sample(random, min, max, a, b)).ToArray();
        }

        /// <summary>
        /// The a and b values sit on a scale from 0 to 1 that is stretched onto [10, 20]. For
        /// example, the normal's 0.5 gives 10 + 0.5·10 = 15, and the exponential's 0.19317 gives
        /// 11.9317.
        /// </summary>
        [Theory]
        [InlineData(DistributionsTypeEnum.Uniform, 0, 0, 15.0)]
        [InlineData(DistributionsTypeEnum.Normal, 0.5, 0.15, 15.0)]
        // Exponential of rate 5 truncated to [0, 1]: mean 1/5 - e^-5 / (1 - e^-5) = 0.19317.
        [InlineData(DistributionsTypeEnum.Exponential, 5, 0, 11.9317)]
        // Log-normal of median 0.3 and sigma 0.25: mean 0.3 * e^(0.25^2 / 2) = 0.30952.
        [InlineData(DistributionsTypeEnum.LogNormal, 0.3, 0.25, 13.0952)]
        public void SamplesFallInTheRangeWithTheExpectedMean(DistributionsTypeEnum type, double a, double b, double mean)
        {
            double[] values = Draw(new StochasticDistribution(type), 10, 20, a, b);

            Assert.All(values, v => Assert.InRange(v, 10, 20));
            // With 20000 draws the sample mean lands within 0.08 of the expected value.
            Assert.InRange(values.Average(), mean - 0.08, mean + 0.08);
        }

        [Fact]
        public void NormalDrawsFarOutsideTheRangeEndAtItsBound()
        {
            // A normal of mean 50 and spread 0.01 lies far above 1 on that scale, so every draw is
            // clipped to the upper bound 20.
            double[] values = Draw(new StochasticDistribution(DistributionsTypeEnum.Normal), 10, 20, 50, 0.01);

            Assert.All(values, v => Assert.Equal(20, v));
        }

        [Fact]
        public void CustomDistributionIsDrawnAsAnInverseCumulativeCurve()
        {
            var distribution = new StochasticDistribution(new double[] { 0, 0.5, 1 }, new double[] { 2, 4, 10 });

            // The bounds and parameters passed are all zero, yet the draws still span 2 to 10, so
            // the custom curve sets its own range.
            double[] values = Draw(distribution, 0, 0, 0, 0);

            Assert.Equal(DistributionsTypeEnum.Custom, distribution.Type);
            Assert.All(values, v => Assert.InRange(v, 2, 10));
            // Half the draws between 2 and 4 (mean 3), half between 4 and 10 (mean 7).
            Assert.InRange(values.Average(), 4.9, 5.1);
            // The probability 0.5 maps to the value 4, so about half the draws fall at or below
            // it.
            Assert.InRange(values.Count(v => v <= 4) / (double)values.Length, 0.49, 0.51);
        }

        private static StochasticConfiguration ConfigurationWithRuns(params float[][] runs)
        {
            var configuration = (StochasticConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(StochasticConfiguration));
            // Each run becomes a list holding one series, with one value per saved date.
            Set(configuration, "mResultsSeries", runs.Select(r => new List<float[]> { r }).ToList());
            return configuration;
        }

        private static void Set(object target, string field, object value)
        {
            typeof(StochasticConfiguration).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static void Statistics(StochasticConfiguration configuration)
        {
            typeof(StochasticConfiguration).GetMethod("statisticals", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(configuration, null);
        }

        [Fact]
        public void StatisticsAcrossRunsGiveMeanQuartilesMinAndMaxPerDate()
        {
            // At the first date the runs give 5, 1, 4, 2 and 3. Sorted, these are 1 to 5: the mean
            // and median are 3, Q1 is (1+2)/2 = 1.5 and Q3 is (4+5)/2 = 4.5. The second date is
            // ten times each value.
            var configuration = ConfigurationWithRuns(
                new[] { 5f, 30f }, new[] { 1f, 10f }, new[] { 4f, 50f }, new[] { 2f, 20f }, new[] { 3f, 40f });

            Statistics(configuration);

            Assert.Equal(new[] { 3.0, 30.0 }, configuration.AverageList[0]);
            Assert.Equal(new[] { 1.5, 15.0 }, configuration.FirstQList[0]);
            Assert.Equal(new[] { 3.0, 30.0 }, configuration.SecondQList[0]);
            Assert.Equal(new[] { 4.5, 45.0 }, configuration.ThirdQList[0]);
            Assert.Equal(new[] { 1.0, 10.0 }, configuration.MinList[0]);
            Assert.Equal(new[] { 5.0, 50.0 }, configuration.MaxList[0]);
        }

        [Fact]
        public void StepsSetWithoutAnActiveProjectAreIgnored()
        {
            var configuration = (StochasticConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(StochasticConfiguration));
            // RSModelWith(null) gives an RSModel with no active project.
            Set(configuration, "mRSModel", RSTestModel.RSModelWith(null));

            configuration.CurrentDtType = DtUnitEnum.Minutes;
            configuration.CustomDt = 10;
            configuration.CurrentDtSaveType = DtUnitEnum.Hours;
            configuration.CustomDtSave = 1;

            // Both steps stay 0 even after 10 and 1 were set, because there is no active project.
            Assert.Equal(0, configuration.CustomDt);
            Assert.Equal(0, configuration.CustomDtSave);
        }

        [Fact]
        public void StatisticsNeedMoreThanTwoRuns()
        {
            // With only two runs, statisticals leaves AverageList null.
            var configuration = ConfigurationWithRuns(new[] { 1f }, new[] { 2f });

            Statistics(configuration);

            Assert.Null(configuration.AverageList);
        }

        [Fact]
        public void BoundsWithDecimalsAreValidUnderACommaCulture()
        {
            var gr3 = RSModel.CreateObject(ObjectsType.GR3);
            var parameter = new StochasticParameter(gr3.Parameters.Find("K"), ObjectsType.GR3) { IsSelected = true };
            parameter.IsInitial = true;
            // The bounds are written with a point, while de-DE uses a comma as its decimal
            // separator.
            parameter.CustomMinValue = "0.5";
            parameter.CustomMaxValue = "2.5";
            parameter.InitialValue = "1";
            var configuration = (StochasticConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(StochasticConfiguration));
            // The selected GR3 and zone "0" are set as the UI would set them, so validation sees
            // one object, one zone and one parameter to vary.
            Set(configuration, "mStochasticObjects", new ObservableCollection<StochasticObject> { new StochasticObject(new List<HydroObject> { gr3 }) { IsSelected = true } });
            Set(configuration, "mStochasticZones", new ObservableCollection<StochasticZones> { new StochasticZones("0") { IsSelected = true } });
            Set(configuration, "mSelectedObjects", new ObservableCollection<HydroObject> { gr3 });
            Set(configuration, "mCurrentSelecion", new SeriesSelection { new SeriesReference(null, new Parameter { Name = "Q" }) });
            Set(configuration, "mStochasticParameters", new ObservableCollection<StochasticParameter> { parameter });
            Set(configuration, "mStochasticIC", new ObservableCollection<StochasticParameter>());
            Set(configuration, "mDateStart", new DateTime(2020, 1, 1));
            Set(configuration, "mDateEnd", new DateTime(2020, 1, 2));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is switched only around the validation and restored in finally, so the
            // facts that follow run under the usual culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(configuration.ValidateConfiguration(), configuration.ValidationMessage);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ASavedSelectionIndexBeyondTheSeriesFallsBackToTheFirstSeries()
        {
            var configuration = (StochasticConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(StochasticConfiguration));
            var outlet = new SeriesSelection("Outlet");
            // Only one series exists, so a saved index of 3 is out of range.
            Set(configuration, "mSeriesSelection", new ObservableCollection<SeriesSelection> { outlet });
            Set(configuration, "mStochasticObjects", new ObservableCollection<StochasticObject>());
            Set(configuration, "mStochasticZones", new ObservableCollection<StochasticZones>());
            Set(configuration, "mStochasticParameters", new ObservableCollection<StochasticParameter>());
            Set(configuration, "mStochasticIC", new ObservableCollection<StochasticParameter>());

            typeof(StochasticConfiguration).GetMethod("ReadXMLinfo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(configuration,
                new object[] { "<RSStochastic><CURRENTSELECTION><NAME>Upstream</NAME><INDEX>3</INDEX></CURRENTSELECTION></RSStochastic>" });

            // The configuration falls back to the first series, even though the saved name
            // Upstream matches no series.
            Assert.Same(outlet, configuration.CurrentSeriesSelection);
        }

        [Fact]
        public void ExportResultsWritesTheDrawnValuesThenTheSeriesPerDate()
        {
            // Three runs over two dates give 2, 4 and 6 at the second date, so the mean is 4, Q1
            // is 2, the median is 4, Q3 is 6, the minimum is 2 and the maximum is 6.
            var configuration = ConfigurationWithRuns(new[] { 1f, 2f }, new[] { 3f, 4f }, new[] { 5f, 6f });
            Statistics(configuration);
            var parameter = new StochasticParameter(new Parameter { Name = "K" }, ObjectsType.Comparator);
            Set(configuration, "mSelectedParameters", new List<StochasticParameter> { parameter });
            Set(configuration, "mParameterZones", new List<string> { "0" });
            Set(configuration, "mSelectedIC", new List<StochasticParameter>());
            Set(configuration, "mICZones", new List<string>());
            // Each run drew one value of K: 0.5, 1.5 and 2.5 in turn.
            Set(configuration, "mParametersSeries", new List<double[]> { new[] { 0.5 }, new[] { 1.5 }, new[] { 2.5 } });
            Set(configuration, "mICSeries", new List<double[]>());
            Set(configuration, "mCurrentSelecion", new SeriesSelection { new SeriesReference(null, new Parameter { Name = "Q" }) });
            Set(configuration, "mSavedTimes", new[] { new DateTime(2020, 1, 1), new DateTime(2020, 1, 2) });
            string file = Path.GetTempFileName();
            try
            {
                configuration.ExportResults(file);

                string[] lines = File.ReadAllLines(file);
                // The first block has one column for each varied parameter, named by object type
                // and parameter.
                Assert.Equal("\"Simulation\",\"Comparator - K\"", lines[0]);
                // This gives one line per simulation with its number and drawn value, then a blank
                // line before the series block.
                Assert.Equal(new[] { "1,0.5", "2,1.5", "3,2.5", "" }, lines.Skip(1).Take(4));
                // The series reference has no object, so its column names start with " - Q".
                Assert.StartsWith("\"Date\",\" - Q - Average\",", lines[5]);
                Assert.EndsWith("\" - Q - Simulation 3\"", lines[5]);
                // The columns are the date, the mean, Q1, the median, Q3, the minimum, the
                // maximum, and then each simulation's value.
                Assert.Equal("2020-01-02 00:00:00,4,2,4,6,2,6,2,4,6", lines[7]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
