/*
 * Tests the selection tool's view models against a database opened from the Data folder next to
 * the test binaries. The tree tests wrap the database's single group in a DatabaseItemViewModel
 * with no parent, then walk Children from group to dataset to station to sensors, checking names
 * and Parent links. One tree test adds a dataset after the node exists, to show that children are
 * built when first read and then kept. The SelectionTypeViewModel tests record PropertyChanged
 * events to check when SetMinMax notifies, and for which bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.Modules.Selection.ViewModels;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The parts of the selection tool that touch no WPF type: the axis settings of a category and
    /// the database tree over a database opened from Data/.
    /// </summary>
    public class SelectionTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// service and its own open database.
        /// </summary>
        private readonly IDatabaseService service = new DatabaseService();

        public SelectionTests()
        {
            service.SetDefaultTimeOffset(TimeSpan.FromHours(1));
            // The path is relative to AppContext.BaseDirectory, so Db.dbx must be copied into a
            // Data folder of the test output.
            service.OpenDatabase(Path.Combine(AppContext.BaseDirectory, "Data", "Db.dbx"));
        }

        /// <summary>
        /// A child item is either a Dataset or a Sensor here; any other item type would make the
        /// cast throw.
        /// </summary>
        private static List<string> Names(DatabaseItemViewModel vm) =>
            vm.Children.Select(c => c.Item is Dataset d ? d.Name : ((Sensor)c.Item).Name).ToList();

        [Fact]
        public void DatabaseTreeGoesFromGroupToSensors()
        {
            // A null parent marks this node as the root of the tree.
            var group = new DatabaseItemViewModel(service.Database.Groups.Single(), null);

            DatabaseItemViewModel dataset = group.Children.Single();
            DatabaseItemViewModel station = dataset.Children.Single();

            Assert.Equal("Demo", ((Dataset)dataset.Item).Name);
            Assert.Equal("StationA", ((Station)station.Item).Name);
            Assert.Equal(new[] { "P", "T" }, Names(station));
            Assert.Same(group, dataset.Parent);
            Assert.Same(dataset, station.Parent);
            Assert.All(station.Children, sensor => Assert.Same(station, sensor.Parent));
            Assert.All(station.Children, sensor => Assert.Empty(sensor.Children));
        }

        [Fact]
        public void DatabaseChildrenAreMadeOnFirstReadAndKept()
        {
            Group measure = service.Database.Groups.Single();
            var group = new DatabaseItemViewModel(measure, null);
            // The dataset is added after the node is built but before Children is first read, so
            // it only shows up if the children are built on that first read.
            measure.Datasets.Add(new Dataset { Name = "Late" });

            Assert.Equal(new[] { "Demo", "Late" }, Names(group));

            // The nodes hold the ticks and expansions, so later reads give the same nodes.
            group.Children[0].IsChecked = true;
            // Assert.Same checks that a second read returns the same collection, which is what
            // keeps the tick set on the line above.
            Assert.Same(group.Children, group.Children);
            Assert.True(group.Children[0].IsChecked);
        }

        [Fact]
        public void SetMinMaxNotifiesAfterBothBoundsAreSet()
        {
            var type = new SelectionTypeViewModel(CategoryEnum.Precipitation);
            var seen = new List<(string, double, double)>();
            // The handler records Min and Max at the moment each event fires, so the test can see
            // whether both bounds were already stored.
            type.PropertyChanged += (s, e) => seen.Add((e.PropertyName, type.Min, type.Max));

            type.SetMinMax(1, 50);

            // Both events see (1, 50), so both bounds are stored before the first notification is
            // raised.
            Assert.Equal(new[] { ("Min", 1d, 50d), ("Max", 1d, 50d) }, seen);
        }

        [Fact]
        public void SetMinMaxNotifiesOnlyTheBoundsThatChange()
        {
            var type = new SelectionTypeViewModel(CategoryEnum.Precipitation);
            type.SetMinMax(1, 50);
            var seen = new List<string>();
            type.PropertyChanged += (s, e) => seen.Add(e.PropertyName);

            // Repeating the same bounds raises no event; the next call changes only Max, so only
            // "Max" is recorded.
            type.SetMinMax(1, 50);
            type.SetMinMax(1, 60);

            Assert.Equal(new[] { "Max" }, seen);
        }
    }
}
