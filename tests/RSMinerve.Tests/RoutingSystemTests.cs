/*
 * Tests the routing system's link and selection dialogs through their view models and
 * notifications, plus the data links that RSModel offers when two objects are linked. Each dialog
 * is built with a notification and a finish callback. A command is run, and the test then checks
 * what the notification reports: Confirmed and the selected links, variables or dataset. Objects
 * come from RSModel.CreateObject in a model owned by the test instance. The two
 * HydroObjectViewModel facts need an RSModel and a Project built by RSTestModel without their
 * constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.Infrastructure.ViewModels;
using RSMinerve.Modules.RoutingSystem.Notifications;
using RSMinerve.Modules.RoutingSystem.ViewModels;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The routing system's dialogs (view models and notifications, which touch no WPF type) and the data-link
    /// choice the routing system view model asks RSModel for when two objects are linked.
    /// </summary>
    [Collection("RS")]
    public class RoutingSystemTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each fact, so each fact starts with an empty model.
        /// </summary>
        private readonly Model model = new Model { Description = "Links" };

        static RoutingSystemTests()
        {
            // The Settings constructor runs once before any fact, because the parameters created
            // by CreateObject read what it sets.
            new Settings();
        }

        private HydroObject Add(ObjectsType type, string description)
        {
            var ho = RSModel.CreateObject(type);
            ho.Description = description;
            model.Objects.Add(ho, false);
            return ho;
        }

        /// <summary>
        /// The finish callback is what the dialog's commands call on closing, as the flag in the
        /// dialog fact shows.
        /// </summary>
        private static LinksViewModel Dialog(LinkSelectionNotification notification, Action finish)
        {
            return new LinksViewModel { FinishInteraction = finish, Notification = notification };
        }

        [Fact]
        public void OneDataLinkEachWayIsMadeWithoutAsking()
        {
            HydroObject gr3 = Add(ObjectsType.GR3, "Basin");
            HydroObject junction = Add(ObjectsType.Junction, "Junction");

            List<DataLink> upDown = RSModel.GetUpDownDataLinks(gr3, junction);
            List<DataLink> downUp = RSModel.GetDownUpDataLinks(gr3, junction);

            // The view model links at once when each direction has fewer than two candidates.
            Assert.True(upDown.Count < 2 & downUp.Count < 2);
            Assert.Single(upDown);
            Assert.Equal(CategoryEnum.Flow, upDown[0].Type);
        }

        [Fact]
        public void SeveralDataLinksAreChosenInTheDialog()
        {
            HydroObject station = Add(ObjectsType.Station, "V-Station");
            HydroObject gr3 = Add(ObjectsType.GR3, "Basin");
            List<DataLink> upDown = RSModel.GetUpDownDataLinks(station, gr3);
            List<DataLink> downUp = RSModel.GetDownUpDataLinks(station, gr3);
            Assert.True(upDown.Count >= 2, "a station offers several meteorological links");

            // The upstream-to-downstream candidates go to the dialog, and the
            // downstream-to-upstream list stays as RSModel gave it.
            var notification = new LinkSelectionNotification(station, gr3, upDown, downUp);
            bool finished = false;
            LinksViewModel dialog = Dialog(notification, () => finished = true);

            // Links of distinct types, sources and targets are all ticked in advance.
            Assert.All(dialog.UpDownLinks, l => Assert.True(l.IsSelected));
            Assert.True(dialog.SelectDataLinksCommand.CanExecute(null));
            dialog.SelectDataLinksCommand.Execute(null);

            Assert.True(finished);
            Assert.True(notification.Confirmed);
            // Confirming returns every preselected link, in the order RSModel offered them.
            Assert.Equal(upDown, notification.SelectedUpDownLinks);
            Assert.Empty(notification.SelectedDownUpLinks);
        }

        [Fact]
        public void LinksSharingATargetCannotBeChosenTogether()
        {
            // Both links end at the same variable Qup, one coming from Qa and the other from Qb.
            var first = new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, "Qup", "Qa", FlowEnum.Water);
            var second = new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, "Qup", "Qb", FlowEnum.Water);
            var notification = new LinkSelectionNotification(null, null, new List<DataLink> { first, second }, new List<DataLink>());
            LinksViewModel dialog = Dialog(notification, () => { });

            // Greedy preselection: the second link shares the first one's type, so it is left out.
            Assert.True(dialog.UpDownLinks[0].IsSelected);
            Assert.False(dialog.UpDownLinks[1].IsSelected);
            dialog.UpDownLinks[1].IsSelected = true;
            // With both links ticked, the select command cannot run.
            Assert.False(dialog.SelectDataLinksCommand.CanExecute(null));
            dialog.UpDownLinks[0].IsSelected = false;
            Assert.True(dialog.SelectDataLinksCommand.CanExecute(null));

            // Cancelling leaves Confirmed false, but the selection still lists the link that is
            // ticked.
            dialog.CancelDataLinksCommand.Execute(null);
            Assert.False(notification.Confirmed);
            Assert.Equal(new[] { second }, notification.SelectedUpDownLinks);
        }

        [Fact]
        public void TickedGroupInterfaceVariablesAreReturned()
        {
            var q = new Parameter { Name = "Qtot", Type = CategoryEnum.Flow, Unit = UnitEnum.CubicMetersPerSecond };
            var p = new Parameter { Name = "P", Type = CategoryEnum.Precipitation, Unit = UnitEnum.Millimeters };
            // A ticked connector returns its object variable paired with the group-interface
            // variable chosen for it.
            var ticked = new VariableConnector { ObjectVariable = q, IsSelected = true };
            ticked.GIVariables.Add(new KeyValuePair<string, bool>("Q down of Basin", true));
            ticked.SelectedGIVariable = ticked.GIVariables[0];
            var unticked = new VariableConnector { ObjectVariable = p };
            var notification = new GIVariableSelectionNotification(null, null, new List<VariableConnector> { ticked, unticked }, new List<VariableConnector>());
            var dialog = new GIVariableSelectionViewModel { FinishInteraction = () => { }, Notification = notification };

            dialog.SelectParametersCommand.Execute(null);

            Assert.True(notification.Confirmed);
            // The unticked precipitation connector is dropped, so exactly one tuple comes back.
            Tuple<string, Parameter, bool> variable = Assert.Single(notification.UpDownVariables);
            Assert.Equal(Tuple.Create("Q down of Basin", q, true), variable);
            Assert.Empty(notification.DownUpVariables);
        }

        [Fact]
        public void AnotherSensorOfTheSameStationIsTakenByThePanel()
        {
            var source = (HydroObjectWithSensor)Add(ObjectsType.Source, "Inflow");
            var panel = new HydroObjectViewModel(RSTestModel.RSModelWith(RSTestModel.ProjectWithout(model, new Solver())), source, new EventAggregator());
            var changed = new List<string>();
            panel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            var station = new RSMinerve.DB.Station("Dam", 0, 0, 0);

            // Setting a second sensor of the same station replaces the first one on the source.
            panel.StationSensor = new StationSensor(station, new RSMinerve.DB.Sensor("Flow", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond));
            panel.StationSensor = new StationSensor(station, new RSMinerve.DB.Sensor("Spill", CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond));

            // The displayed name joins the station and the sensor with " * ".
            Assert.Equal("Dam * Spill", source.SensorName);
            Assert.Equal("Spill", source.Sensor.Name);
            // The panel raises a change notice for SensorName, so views bound to it update.
            Assert.Contains("SensorName", changed);
        }

        [Fact]
        public void MovingTheLastRuleDownLeavesTheOrder()
        {
            var planner = (Planner)Add(ObjectsType.Planner, "Plan");
            planner.AddRule(new Rule());
            planner.AddRule(new Rule());
            Project project = RSTestModel.ProjectWithout(model, new Solver());
            // The uninitialized Project and RSModel leave Zones and DatabaseService null, so the
            // panel is given them here.
            typeof(Project).GetProperty("Zones").SetValue(project, new System.Collections.ObjectModel.ObservableCollection<string>());
            RSModel rsModel = RSTestModel.RSModelWith(project);
            rsModel.DatabaseService = new RSMinerve.DB.DatabaseService();
            var panel = new HydroObjectViewModel(rsModel, planner, new EventAggregator());
            Rule[] order = planner.RuleList.ToArray();

            panel.SelectedRule = panel.RuleViewModels.Last();
            // The argument "1" asks for a move down, and the last rule has nothing below it.
            panel.UpDownCommand.Execute("1");

            // The rule order is exactly as before the command ran.
            Assert.Equal(order, planner.RuleList);
        }

        [Fact]
        public void ImportDialogOffersTheFirstDatasetOfTheFirstGroup()
        {
            var database = new Database();
            var group = new Group("Measures", TimeSpan.Zero, GroupCategoryEnum.None);
            var dataset = new Dataset { Name = "2020" };
            group.Datasets.Add(dataset);
            database.Groups.Add(group);
            var notification = new ImportDatasetNotification(database);
            var dialog = new ImportDatasetViewModel { FinishInteraction = () => { }, Notification = notification };

            // The dialog starts on the only group and its only dataset.
            Assert.Same(group, dialog.SelectedGroup);
            Assert.Same(dataset, dialog.SelectedDataset);
            dialog.ImportDatasetCommand.Execute(null);
            Assert.True(notification.Confirmed);
            Assert.Same(dataset, notification.SelectedDataset);
        }
    }
}
