/*
 * Runs the database service against the hand-made fixture files: it opens databases stored as text
 * or binary, loads datasets from DSX, CSV and JSON, writes them back, merges datasets and checks
 * the errors raised for bad input. xUnit builds a new instance for each test, so each test gets a
 * fresh service whose default time offset the constructor resets to +01:00. Each instance also
 * gets its own temporary directory, named by a new GUID; only the tests that write create it, and
 * Dispose removes it. The last tests work on Sensor, TimeSeriesData and Dataset directly:
 * integration, interpolation after edits, adding points, UpdateWith and unit conversion.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.DB;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// Reads the hand-made files under Data/ through IDatabaseService, as the program does.
    /// Saving DBX/DSX and the JSON export call WindowsIdentity (Windows-only) and are not run here.
    /// </summary>
    public class DatabaseServiceTests : IDisposable
    {
        /// <summary>
        /// The fixtures' series start at this time, and the expected keys below are given as hour
        /// offsets from it.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2020, 1, 1, 0, 0, 0);
        /// <summary>
        /// Held through the interface, so the tests call only what the program itself can reach.
        /// </summary>
        private readonly IDatabaseService service = new DatabaseService();
        /// <summary>
        /// The GUID keeps parallel or repeated runs from sharing a directory.
        /// </summary>
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DatabaseServiceTests()
        {
            // The default offset is static and set by every opened database: start each test from +01:00.
            service.SetDefaultTimeOffset(TimeSpan.FromHours(1));
        }

        public void Dispose()
        {
            // Most tests never create the directory, and Directory.Delete throws on a missing one,
            // so the check is needed; true also removes the files inside it.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }

        /// <summary>
        /// Resolved against the test assembly's base directory, so the result does not depend on
        /// the current working directory.
        /// </summary>
        private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        /// <summary>
        /// Single throws on zero or on several matches, so every lookup also asserts that the
        /// station and sensor names are unique.
        /// </summary>
        private static Sensor SensorOf(Dataset dataset, string station, string sensor) =>
            dataset.Stations.Single(s => s.Name == station).Sensors.Single(s => s.Name == sensor);

        /// <summary>
        /// Rain.dsx, RainBin.dsx, Rain.csv and both .dbx files describe the same station, so this
        /// checks only its metadata; each test checks the values on its own.
        /// </summary>
        private static void AssertRainStation(Dataset dataset)
        {
            Station station = dataset.Stations.Single();
            Assert.Equal(("StationA", 600000d, 200000d, 500d), (station.Name, station.X, station.Y, station.Z));
            Sensor p = SensorOf(dataset, "StationA", "P");
            Sensor t = SensorOf(dataset, "StationA", "T");
            Assert.Equal((CategoryEnum.Precipitation, UnitEnum.MillimetersPerHour), (p.Category, p.Unit));
            Assert.Equal((CategoryEnum.Temperature, UnitEnum.DegreeCelsius), (t.Category, t.Unit));
        }

        [Fact]
        public void OpenDatabaseReadsTextData()
        {
            // Counts DatabaseChanged events; opening a database must raise exactly one.
            int changed = 0;
            service.DatabaseChanged += (s, e) => changed++;

            service.OpenDatabase(Data("Db.dbx"));

            Group group = service.Database.Groups.Single();
            Assert.Equal(("Measure", GroupCategoryEnum.Inputs), (group.Name, group.Category));
            Dataset dataset = group.Datasets.Single();
            Assert.Equal("Demo", dataset.Name);
            AssertRainStation(dataset);
            Assert.Equal(new[] { 1.5f, 0f }, SensorOf(dataset, "StationA", "P").Points.Values);
            // Keys[1] is the second point's time, one hour after the first.
            Assert.Equal(T0.AddHours(1), SensorOf(dataset, "StationA", "P").Points.Keys[1]);
            Assert.Equal(3.25f, SensorOf(dataset, "StationA", "T").Points[T0]);
            Assert.Equal(T0, dataset.InputDate);
            Assert.Equal(TimeSpan.FromHours(1), service.Database.TimeOffset);
            Assert.Equal(Data("Db.dbx"), service.DatabaseFileName);
            Assert.Equal(1, changed);
        }

        [Fact]
        public void OpenDatabaseReadsBinaryData()
        {
            service.OpenDatabase(Data("DbBin.dbx"));

            Dataset dataset = service.Database.Groups.Single().Datasets.Single();
            AssertRainStation(dataset);
            // P is stored run-length encoded, T in the plain form.
            Sensor p = SensorOf(dataset, "StationA", "P");
            // The encoded run becomes one point per hour: three keys at T0, T0 + 1 h and T0 + 2 h,
            // each holding 2.
            Assert.Equal(new[] { T0, T0.AddHours(1), T0.AddHours(2) }, p.Points.Keys);
            Assert.All(p.Points.Values, v => Assert.Equal(2f, v));
            Assert.Equal(3.25f, SensorOf(dataset, "StationA", "T").Points[T0]);
        }

        [Fact]
        public void LoadDatasetReadsDsxWithTextData()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.dsx"));

            // A .dsx with text data gives DataFormat DST; with binary data (next test) it gives
            // DSB.
            Assert.Equal((FileFormatEnum.DST, "Rain"), (dataset.DataFormat, dataset.Name));
            AssertRainStation(dataset);
            Assert.Equal(new[] { 1.5f, 0f }, SensorOf(dataset, "StationA", "P").Points.Values);
            Assert.Equal(3.25f, SensorOf(dataset, "StationA", "T").Points[T0]);
        }

        [Fact]
        public void LoadDatasetReadsDsxWithBinaryData()
        {
            Dataset dataset = service.LoadDataset(Data("RainBin.dsx"));

            Assert.Equal(FileFormatEnum.DSB, dataset.DataFormat);
            AssertRainStation(dataset);
            Assert.Equal(3, SensorOf(dataset, "StationA", "P").Points.Count);
            Assert.Equal(3.25f, SensorOf(dataset, "StationA", "T").Points[T0]);
            // The dataset's own offset (+02:00, not the default) reaches its series.
            Assert.Equal(TimeSpan.FromHours(2), SensorOf(dataset, "StationA", "P").Points.TimeOffset);
        }

        [Fact]
        public void LoadDatasetReadsCsvWithGaps()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.csv"));

            Assert.Equal((FileFormatEnum.CSV, "Rain"), (dataset.DataFormat, dataset.Name));
            AssertRainStation(dataset);
            Assert.Equal(new[] { 1.5f, 0f, 2f }, SensorOf(dataset, "StationA", "P").Points.Values);
            // "NaN" and the empty last cell are gaps.
            Assert.Equal(T0, SensorOf(dataset, "StationA", "T").Points.Keys.Single());
        }

        [Fact]
        public void LoadDatasetReadsJson()
        {
            Dataset dataset = service.LoadDataset(Data("Flow.json"));

            Assert.Equal((FileFormatEnum.JSON, "Flow"), (dataset.DataFormat, dataset.Name));
            // Flow.json's +02:00 differs from the +01:00 default the constructor set, so this
            // offset comes from the file.
            Assert.Equal(TimeSpan.FromHours(2), dataset.TimeOffset);
            Station station = dataset.Stations.Single();
            Assert.Equal(("StationB", 1d, 2d, 3d), (station.Name, station.X, station.Y, station.Z));
            Sensor q = station.Sensors.Single();
            Assert.Equal(("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond), (q.Name, q.Category, q.Unit));
            Assert.Equal(new[] { T0, T0.AddHours(1) }, q.Points.Keys);
            Assert.Equal(new[] { 4.5f, 5f }, q.Points.Values);
        }

        [Fact]
        public void ExportedCsvReadsBack()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.dsx"));
            string file = Path.Combine(tempDir, "Out.csv");

            // Exporting to a .csv path also switches the dataset's DataFormat to CSV, as the next
            // line asserts.
            service.ExportDatasetAs(dataset, file);

            Assert.Equal(FileFormatEnum.CSV, dataset.DataFormat);
            Dataset back = service.LoadDataset(file);
            AssertRainStation(back);
            // Assert.Equal compares the series point by point, keys and values, so any rounding in
            // the CSV text would show here.
            Assert.Equal(SensorOf(dataset, "StationA", "P").Points, SensorOf(back, "StationA", "P").Points);
            Assert.Equal(SensorOf(dataset, "StationA", "T").Points, SensorOf(back, "StationA", "T").Points);
        }

        [Fact]
        public void TextDatasetSavedUnderCommaCultureReadsBack()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.dsx"));
            string file = Path.Combine(tempDir, "Out.dsx");
            // The .dst is written first; the .dsx then stamps the Windows user, which fails off Windows,
            // so the same description stands in for it there.
            Directory.CreateDirectory(tempDir);
            File.Copy(Data("Rain.dsx"), file);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as "1,5"; equal series after reading back show that the current
            // culture does not change the saved numbers.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                try { service.ExportDatasetAs(dataset, file, true); }
                catch (InvalidOperationException) when (!OperatingSystem.IsWindows()) { }

                Dataset back = service.LoadDataset(file);
                Assert.Equal(SensorOf(dataset, "StationA", "P").Points, SensorOf(back, "StationA", "P").Points);
                Assert.Equal(SensorOf(dataset, "StationA", "T").Points, SensorOf(back, "StationA", "T").Points);
            }
            finally
            {
                // CurrentCulture belongs to the thread, so it is restored even when an assertion
                // fails, or it would leak into later tests on that thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NewSensorCategoryAndUnitAreSavedAndReadBack()
        {
            // As the tree inserts a sensor (StationViewModel.Add) and the details panel sets it
            // (SensorViewModel.Sensor); saved as CSV, the format whose save runs off Windows.
            Dataset dataset = new Dataset();
            // A new sensor starts with whatever category and unit the model gives it; the next two
            // lines set them the way the UI does.
            Sensor sensor = dataset.NewStation().NewSensor();
            sensor.Category = CategoryEnum.Precipitation;
            sensor.Unit = UnitEnum.MillimetersPerHour;
            sensor.Points.Add(T0, 1f);
            Directory.CreateDirectory(tempDir);
            string file = Path.Combine(tempDir, "New.csv");

            service.ExportCsvAs(dataset, file);

            Sensor back = service.LoadDataset(file).Stations.Single().Sensors.Single();
            Assert.Equal((CategoryEnum.Precipitation, UnitEnum.MillimetersPerHour), (back.Category, back.Unit));
        }

        [Fact]
        public void MergeDuplicateSensorReplacesOverlappingPoints()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.dsx"));
            // RainLate.csv has a station StationA with a sensor P, the same names as in Rain.dsx,
            // so a duplicate is reported.
            Assert.True(service.HasDuplicatesInDataset(new[] { Data("RainLate.csv") }, dataset));

            // With merging on, the incoming P goes into the existing sensor: the point at T0 + 1 h
            // (0) is replaced by RainLate's 9, and the one at T0 (1.5) stays.
            service.MergeDatasets(ref dataset, service.LoadDataset(Data("RainLate.csv")), true);

            Assert.Single(dataset.Stations);
            Sensor p = SensorOf(dataset, "StationA", "P");
            Assert.Equal(new[] { 1.5f, 9f }, p.Points.Values);
        }

        [Fact]
        public void MergeDuplicateSensorWithoutMergingRenamesStation()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.dsx"));

            // With merging off, the incoming station is added under a numbered name and the
            // original P keeps its values 1.5 and 0.
            service.MergeDatasets(ref dataset, service.LoadDataset(Data("RainLate.csv")), false);

            Assert.Equal(new[] { "StationA", "StationA_(1)" }, dataset.Stations.Select(s => s.Name));
            Assert.Equal(new[] { 1.5f, 0f }, SensorOf(dataset, "StationA", "P").Points.Values);
            Assert.Equal(9f, SensorOf(dataset, "StationA_(1)", "P").Points[T0.AddHours(1)]);
        }

        [Fact]
        public void MergeFilesWithoutDuplicateAddsStation()
        {
            service.NewDatabase();
            Dataset dataset = service.LoadDataset(Data("Rain.csv"));
            Assert.False(service.HasDuplicatesInDataset(new[] { Data("Flow.json") }, dataset));

            // This overload takes file paths and loads them itself.
            service.MergeDatasets(ref dataset, new[] { Data("Flow.json") }, true);

            Assert.Equal(new[] { "StationA", "StationB" }, dataset.Stations.Select(s => s.Name));
            Assert.Equal(4.5f, SensorOf(dataset, "StationB", "Q").Points[T0]);
            // After the merge the database holds Flow.json's +02:00 instead of the new database's
            // +01:00 default.
            Assert.Equal(TimeSpan.FromHours(2), service.Database.TimeOffset);
        }

        [Fact]
        public void MergeFilesWithIncompatibleTimeZonesLeavesTheDatasetAsItWas()
        {
            service.NewDatabase();
            Dataset dataset = service.LoadDataset(Data("Rain.csv"));

            // Flow.json's offset does not match the others, so the whole call fails.
            Assert.Throws<InvalidOperationException>(() => service.MergeDatasets(ref dataset, new[] { Data("RainLate.csv"), Data("Flow.json") }, true));

            // P still holds 1.5, 0 and 2: RainLate.csv, listed first, was not merged in before the
            // failure either.
            Assert.Equal(new[] { 1.5f, 0f, 2f }, SensorOf(dataset, "StationA", "P").Points.Values);
        }

        [Fact]
        public void OpenDatasetsMakesDatabaseWithOneGroup()
        {
            // Notes.xyz is a file LoadDataset refuses (see LoadDatasetRejectsUnknownExtension),
            // yet this call succeeds with the two readable files, so an unreadable file is left
            // out instead of failing the group.
            service.OpenDatasets(new[] { Data("Rain.dsx"), Data("RainLate.csv"), Data("Notes.xyz") }, true);

            Dataset[] datasets = service.Database.Groups.Single().Datasets.ToArray();
            Assert.Equal(new[] { "Rain", "RainLate" }, datasets.Select(d => d.Name));
            Assert.Equal(new[] { 1.5f, 0f }, SensorOf(datasets[0], "StationA", "P").Points.Values);
            Assert.Equal(9f, SensorOf(datasets[1], "StationA", "P").Points.Values.Single());
        }

        [Fact]
        public void OpenDatasetsIntoGroupAddsDataset()
        {
            service.OpenDatabase(Data("Db.dbx"));
            Group group = service.Database.Groups.Single();

            // The group is passed by ref; the assertions read the same object from the service's
            // database.
            service.OpenDatasetsIntoGroup(ref group, new[] { Data("RainLate.csv") }, true);

            Assert.Equal(new[] { "Demo", "RainLate" }, group.Datasets.Select(d => d.Name));
            // T0 + 1 h is the time of RainLate's only point, 9.
            Assert.Equal(T0.AddHours(1), group.Datasets.Last().InputDate);
        }

        [Fact]
        public void OpenDatasetsRejectsDifferentTimeZones()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => service.OpenDatasets(new[] { Data("Rain.dsx"), Data("Flow.json") }, true));
            Assert.Contains("timezones are incompatible", ex.Message);
        }

        [Fact]
        public void LoadDatasetRejectsUnknownExtension()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => service.LoadDataset(Data("Notes.xyz")));
            // The service wraps the parse error, so the reason is in InnerException and the outer
            // exception is the InvalidOperationException the callers catch.
            Assert.Contains("is not valid", ex.InnerException.Message);
        }

        [Fact]
        public void LoadDatasetRejectsCsvRowWithWrongColumnCount()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => service.LoadDataset(Data("Bad.csv")));
            Assert.Equal("CSV file is not valid", ex.InnerException.Message);
        }

        [Fact]
        public void LoadDatasetRejectsJsonWithTwoTimeOffsets()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => service.LoadDataset(Data("TwoZones.json")));
            Assert.Contains("cannot have many time offsets", ex.InnerException.Message);
        }

        [Fact]
        public void OpenDatabaseRejectsTruncatedXml()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => service.OpenDatabase(Data("Bad.dbx")));
            Assert.StartsWith("Failed to open database", ex.Message);
            // A failed open leaves the service without a database instead of a partly read one.
            Assert.Null(service.Database);
        }

        [Fact]
        public void ExportDatasetAsRejectsUnknownExtension()
        {
            Dataset dataset = service.LoadDataset(Data("Rain.csv"));

            // The .txt extension is refused before anything is written, so the temporary directory
            // is never created.
            Assert.Throws<InvalidOperationException>(() => service.ExportDatasetAs(dataset, Path.Combine(tempDir, "Out.txt")));
            Assert.False(Directory.Exists(tempDir));
        }

        [Fact]
        public void IntegrateFromBeforeTheFirstPointCountsEveryPoint()
        {
            var sensor = new Sensor("P", CategoryEnum.Precipitation, UnitEnum.MillimetersPerHour, InterpolationModeEnum.Linear);
            sensor.Points.Add(T0, 2f);
            sensor.Points.Add(T0.AddSeconds(100), 6f);

            // The first value holds before the first point: 2 × 100 s, then (2 + 6) / 2 × 100 s.
            Assert.Equal(600f, sensor.Integrate(T0.AddSeconds(-100), T0.AddSeconds(100)));
            // The average is the integral over the span's length: 600 / 200 s = 3.
            Assert.Equal(3d, sensor.AverageCalculation(T0.AddSeconds(-100), T0.AddSeconds(100)), 6);
        }

        [Fact]
        public void ConstantAfterAtTheLastDateGivesTheLastValue()
        {
            var sensor = new Sensor("T", CategoryEnum.Temperature, UnitEnum.DegreeCelsius, InterpolationModeEnum.ConstantAfter);
            sensor.Points.Add(T0, 1f);
            sensor.Points.Add(T0.AddHours(1), 3f);

            // At the exact time of the last point, ConstantAfter returns that point's value 3, not
            // the previous 1.
            Assert.Equal(3f, sensor.Points.InterpolateConstantAfter(T0.AddHours(1)));
            Assert.Equal(3f, sensor.Interpolate(T0.AddHours(1)));
        }

        [Fact]
        public void InterpolationAfterPointsAreRemovedOrCleared()
        {
            var sensor = new Sensor("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, InterpolationModeEnum.Linear);
            for (int h = 0; h <= 3; h++) sensor.Points.Add(T0.AddHours(h), h);
            // Linear between the points at 2 h (2) and 3 h (3): 2.5 at 2.5 h.
            Assert.Equal(2.5f, sensor.Interpolate(T0.AddHours(2.5)));

            sensor.Points.Remove(T0.AddHours(3));
            sensor.Points.Remove(T0.AddHours(2));
            // After the last two points are removed, 0.5 h lies between 0 and 1 and gives 0.5, so
            // interpolation uses the edited series.
            Assert.Equal(0.5f, sensor.Interpolate(T0.AddHours(0.5)));

            for (int h = 0; h <= 3; h++) sensor.Points.Add(T0.AddHours(h), h);
            Assert.Equal(2.5f, sensor.Interpolate(T0.AddHours(2.5)));
            sensor.Points.Clear();
            sensor.Points.Add(T0, 4f);
            // With one point left after Clear, its value 4 holds at any time, here 2 h after it.
            Assert.Equal(4f, sensor.Interpolate(T0.AddHours(2)));
        }

        [Fact]
        public void AddingPointsKeepsTheHistoryBeforeThem()
        {
            var points = new TimeSeriesData();
            for (int h = 0; h <= 3; h++) points.Add(T0.AddHours(h), h);

            // Adding a sorted list replaces the points from its first key on: the old 2 h and 3 h
            // points go, the new 2 h and 4 h points come in, and 0 h and 1 h are kept.
            points.Add(new System.Collections.Generic.SortedList<DateTime, float> { { T0.AddHours(2), 9f }, { T0.AddHours(4), 9f } });

            Assert.Equal(new[] { T0, T0.AddHours(1), T0.AddHours(2), T0.AddHours(4) }, points.Keys);
            Assert.Equal(new[] { 0f, 1f, 9f, 9f }, points.Values);
        }

        [Fact]
        public void JsonDatasetWithAnEmptySensorReadsBack()
        {
            Directory.CreateDirectory(tempDir);
            string file = Path.Combine(tempDir, "Flow.json");
            // Puts an extra sensor H with no values at the start of StationB's sensor array in a
            // copy of Flow.json.
            File.WriteAllText(file, File.ReadAllText(Data("Flow.json")).Replace("\"sensors\": [",
                "\"sensors\": [{\"type\": \"Inputs\", \"name\": \"H\", \"category\": \"Flow\", \"Unit\": \"CubicMetersPerSecond\", \"interpolation_mode\": \"Linear\", \"values\": []}, "));

            Dataset dataset = service.LoadDataset(file);

            Assert.Equal(TimeSpan.FromHours(2), dataset.TimeOffset);
            Assert.Empty(SensorOf(dataset, "StationB", "H").Points);
            // Even an empty series carries the dataset's +02:00 offset.
            Assert.Equal(TimeSpan.FromHours(2), SensorOf(dataset, "StationB", "H").Points.TimeOffset);
            Assert.Equal(new[] { 4.5f, 5f }, SensorOf(dataset, "StationB", "Q").Points.Values);
        }

        [Fact]
        public void UpdateWithMergesEarlierDataAndRefusesCoveredData()
        {
            var dataset = new Dataset();
            Sensor sensor = dataset.NewStation().NewSensor();
            // The sensor holds values 5 to 9 at 5 h to 9 h.
            for (int h = 5; h <= 9; h++) sensor.Points.Add(T0.AddHours(h), h);

            Dataset inside = dataset.Clone();
            inside.Stations.Single().Sensors.Single().Points.Remove(T0.AddHours(5));
            inside.Stations.Single().Sensors.Single().Points.Remove(T0.AddHours(9));
            // The clone without its first and last points covers only 6 h to 8 h, inside the
            // existing span, and UpdateWith refuses it.
            Assert.Throws<InvalidOperationException>(() => dataset.UpdateWith(inside));

            Dataset earlier = dataset.Clone();
            Sensor earlierSensor = earlier.Stations.Single().Sensors.Single();
            earlierSensor.Points.Clear();
            // This update starts earlier: values 11 to 16 at 1 h to 6 h, overlapping the original
            // at 5 h and 6 h.
            for (int h = 1; h <= 6; h++) earlierSensor.Points.Add(T0.AddHours(h), 10 + h);

            dataset.UpdateWith(earlier);

            // The earlier data fills 1 h to 6 h and replaces the old 5 and 6 with 15 and 16; 7, 8
            // and 9 remain.
            Assert.Equal(new[] { 11f, 12f, 13f, 14f, 15f, 16f, 7f, 8f, 9f }, sensor.Points.Values);
        }

        [Fact]
        public void SensorValuesReachTheModelInItsUnits()
        {
            var etp = new Sensor("ETP", CategoryEnum.ETP, UnitEnum.MillimetersPerDay);
            var flow = new Sensor("Q", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond);
            etp.Points.Add(new DateTime(2020, 1, 1), 8.64f);
            flow.Points.Add(new DateTime(2020, 1, 1), 12.5f);

            // 8.64 mm/day is 0.00864 m per 86,400 s, which is 1e-7 m/s.
            Assert.Equal(1e-7, etp.InterpolateAndConvert(new DateTime(2020, 1, 1)), 12);
            // A flow already in cubic metres per second comes through unchanged.
            Assert.Equal(12.5f, flow.InterpolateAndConvert(new DateTime(2020, 1, 1)));
        }
    }
}
