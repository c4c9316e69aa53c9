/*
 * Tests the static AddToSeriesDatasets and RemoveFromSeriesDatasets, which change a
 * SeriesCollection passed by ref. DatasetOf builds the smallest dataset that has a period: one
 * station with one sensor holding two dated points. The tests pin the order the collection keeps,
 * which is by first date and then by last date when the first dates are equal. They also pin which
 * datasets are refused or ignored: a twin covering the same period, the same instance added twice,
 * a dataset with no data, a null collection and a null dataset. A refused add leaves the
 * collection as it was.
 */
using System;
using System.Linq;
using RSMinerve.DB;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Expert.TimeSliceSimulation.Models;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The time-slice simulation's parts that touch no WPF type: how the datasets chosen for an
    /// input are ordered, which is the order the slices take them in. The model's constructor
    /// (BindingOperations) and so the cutting of the period into slices and the run are followed
    /// through the code only.
    /// </summary>
    public class TimeSliceSimulationTests
    {
        /// <summary>
        /// The first and last point dates set the dataset's period; the values 1 and 2 are not read
        /// by any of these tests.
        /// </summary>
        private static Dataset DatasetOf(string name, DateTime first, DateTime last)
        {
            var sensor = new Sensor();
            sensor.Points.Add(first, 1f);
            sensor.Points.Add(last, 2f);
            var station = new Station();
            station.Sensors.Add(sensor);
            var dataset = new Dataset { Name = name };
            dataset.Stations.Add(station);
            return dataset;
        }

        private static string[] Names(SeriesCollection datasets) => datasets.Select(d => d.Name).ToArray();

        [Fact]
        public void ChosenDatasetsAreKeptInDateOrder()
        {
            var input = new SeriesCollection("Meteo");
            var y2001 = DatasetOf("2001", new DateTime(2001, 1, 1), new DateTime(2001, 12, 31));
            var y1999 = DatasetOf("1999", new DateTime(1999, 1, 1), new DateTime(1999, 12, 31));
            var y2000 = DatasetOf("2000", new DateTime(2000, 1, 1), new DateTime(2000, 12, 31));

            // The datasets are added out of date order, so the asserted order can only come from
            // the add method placing each one, not from the order of the calls.
            TimeSliceSimulationModel.AddToSeriesDatasets(y2001, ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(y1999, ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(y2000, ref input);

            Assert.Equal(new[] { "1999", "2000", "2001" }, Names(input));

            // Removing the middle dataset leaves the other two in their date order.
            TimeSliceSimulationModel.RemoveFromSeriesDatasets(y2000, ref input);
            Assert.Equal(new[] { "1999", "2001" }, Names(input));
        }

        [Fact]
        public void WithTheSameStartTheShorterDatasetComesFirst()
        {
            var input = new SeriesCollection("Meteo");
            var start = new DateTime(2000, 1, 1);

            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Year", start, start.AddYears(1)), ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Month", start, start.AddMonths(1)), ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Decade", start, start.AddYears(10)), ref input);

            // All three start on 1 Jan 2000, so the end date decides: Month ends 1 Feb 2000, Year
            // ends 1 Jan 2001 and Decade ends 1 Jan 2010.
            Assert.Equal(new[] { "Month", "Year", "Decade" }, Names(input));
        }

        [Fact]
        public void ALongerDatasetWithTheSameStartComesBeforeLaterStarts()
        {
            var input = new SeriesCollection("Meteo");
            var start = new DateTime(2000, 1, 1);

            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Year", start, start.AddYears(1)), ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Next", start.AddYears(2), start.AddYears(3)), ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("Decade", start, start.AddYears(10)), ref input);

            // The start date is compared first. Decade (2000 to 2010) ends after Next (2002 to
            // 2003), yet it comes before Next because it starts earlier, right after Year, which
            // has the same start and an earlier end.
            Assert.Equal(new[] { "Year", "Decade", "Next" }, Names(input));
        }

        [Fact]
        public void ADatasetCoveringTheSamePeriodIsRefused()
        {
            var input = new SeriesCollection("Meteo");
            TimeSliceSimulationModel.AddToSeriesDatasets(DatasetOf("A", new DateTime(2000, 1, 1), new DateTime(2000, 6, 1)), ref input);

            var twin = DatasetOf("B", new DateTime(2000, 1, 1), new DateTime(2000, 6, 1));
            // B has a different name but the same first and last dates as A, and that is enough
            // for it to be refused.
            Assert.Throws<InvalidOperationException>(() => TimeSliceSimulationModel.AddToSeriesDatasets(twin, ref input));
            // The throw happens before anything is inserted, so only A remains.
            Assert.Equal(new[] { "A" }, Names(input));
        }

        [Fact]
        public void ADatasetAlreadyChosenIsNotAddedTwice()
        {
            var input = new SeriesCollection("Meteo");
            var dataset = DatasetOf("A", new DateTime(2000, 1, 1), new DateTime(2000, 6, 1));

            TimeSliceSimulationModel.AddToSeriesDatasets(dataset, ref input);
            TimeSliceSimulationModel.AddToSeriesDatasets(dataset, ref input);

            // Adding the same instance a second time throws nothing; it is simply not added again.
            Assert.Single(input);
        }

        [Fact]
        public void ADatasetWithoutDataOrWithoutAnInputIsRefused()
        {
            var input = new SeriesCollection("Meteo");
            // A dataset with no stations has no dates to order it by, and it is refused without
            // being added.
            Assert.Throws<InvalidOperationException>(() => TimeSliceSimulationModel.AddToSeriesDatasets(new Dataset { Name = "Empty" }, ref input));
            Assert.Empty(input);

            SeriesCollection none = null;
            var dataset = DatasetOf("A", new DateTime(2000, 1, 1), new DateTime(2000, 6, 1));
            // A null collection throws InvalidOperationException, while a null dataset on the next
            // line throws ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => TimeSliceSimulationModel.AddToSeriesDatasets(dataset, ref none));
            Assert.Throws<ArgumentNullException>(() => TimeSliceSimulationModel.AddToSeriesDatasets(null, ref input));
        }
    }
}
