/*
 * Tests single model objects stepped by hand, the link rules between object types, the condition
 * tree of a Planner rule, unit conversion and the depths of a trapezoid section. Run drives one
 * object through the cycle these tests share: PrepareComputation once, then per step set the first
 * input, ComputeOutput, let the test read its outputs, and AdvanceTime. The object tests check
 * mass balance, the rounding of a lag and the shape of the outflow rather than exact series. The
 * rule test builds "(high or low) and state" and evaluates it against a dictionary of rule states
 * keyed by GuiD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The rules of the model classes: GR4J and LagTime on a given input, the data links RSModel
    /// finds between two objects, a Planner rule's condition tree, and unit conversion.
    /// </summary>
    [Collection("RS")]
    public class RSObjectRulesTests
    {
        /// <summary>
        /// Storage is prepared for steps + 1 points, one more than the number of steps run.
        /// afterStep runs before AdvanceTime, so what it reads at step i was computed from
        /// input(i). dt defaults to 3600 s, one hour per step.
        /// </summary>
        private static void Run(HydroObject ho, int steps, Func<int, double> input, Action<int> afterStep, double dt = 3600)
        {
            ho.PrepareComputation(dt, dt, steps + 1);
            for (int i = 0; i < steps; i++)
            {
                ho.Inputs[0].Value = input(i);
                ho.ComputeOutput();
                afterStep(i);
                ho.AdvanceTime();
            }
        }

        [Fact]
        public void GR4JReturnsTheRainAsFlowAndStorage()
        {
            // The object is created through the RSModel factory and cast to GR4J.
            var gr4j = (GR4J)RSModel.CreateObject(ObjectsType.GR4J);
            gr4j.Parameters.Find("X4").Value = 0.5;
            double rain = 0, runoff = 0, first = -1;
            // 10 mm/h (in m/s) for 6 h, then four dry days, so the unit hydrographs empty.
            Run(gr4j, 102, i => i < 6 ? 10 / 3.6e6 : 0, i =>
            {
                // The input is in m/s, so multiplying by 3600 s gives metres per step. Six steps
                // of 10/3.6e6 m/s give 6 × 0.01 = 0.06 m.
                rain += gr4j.Inputs[0].Value * 3600;
                // Runoff in m3/s times 3600 s, divided by the area in m2, gives metres of water,
                // the same measure as the rain.
                runoff += gr4j.Runoff.Value * 3600 / gr4j.Area.Value;
                // first keeps the earliest step with any runoff; the assert below requires step 0,
                // the first rainy hour.
                if (first < 0 && gr4j.Runoff.Value > 0) first = i;
            });

            // The two stores' final levels are added to the runoff in the balance below, so they
            // are in the same metres.
            double s = gr4j.Results.First(r => r.Parameter.Name == "S").Parameter.Value;
            double r = gr4j.Results.First(r => r.Parameter.Name == "R").Parameter.Value;
            Assert.Equal(0.06, rain, 9);
            // What percolated in the last steps is still on its way through the unit hydrographs.
            Assert.Equal(rain, runoff + s + r, 6);
            Assert.True(runoff > 0 && s > 0.01, $"runoff {runoff} m, S {s} m");
            Assert.Equal(0, first);
        }

        [Fact]
        public void LagTimeDelaysByTheLagRoundedToTheStep()
        {
            var lag = (LagTime)RSModel.CreateObject(ObjectsType.LagTime);
            // 5400 s is 1.5 steps of 3600 s and is rounded up to 2 steps, or 7200 s.
            lag.Parameters.Find("Lag").Value = 5400;
            lag.InitialStates.Find("QIni").Value = 0.5;
            var outflow = new List<double>();
            // The inputs are 1, 2, 3 and so on. With a two-step lag, the first two outputs are the
            // 0.5 QIni, and each later output is the input from two steps earlier: 1, 2, 3, 4.
            Run(lag, 6, i => i + 1, i => outflow.Add(lag.Outflow.Value));

            Assert.Equal(new[] { 0.5, 0.5, 1, 2, 3, 4 }, outflow);
            // The rounding note only appears in ResultValidity after this check has run.
            lag.CheckResultValidity();
            Assert.Contains("rounded from 5400 s to 7200 s", lag.ResultValidity.Content);
        }

        [Fact]
        public void KinematicReachPassesASteadyFloodDeeperThanFifteenMetres()
        {
            var kinematic = (Kinematic)RSModel.CreateObject(ObjectsType.Kinematic);
            // Four sub-reaches; 12 hourly steps at a constant 10000 m3/s must end with the outflow
            // equal to the inflow, to the nearest unit.
            kinematic.SubReaches.Value = 4;
            var outflow = new List<double>();
            // 10000 m3/s runs about 20 m deep in the default 5 m wide section.
            Run(kinematic, 12, i => 10000, i => outflow.Add(kinematic.Outflow.Value));

            Assert.Equal(10000, outflow.Last(), 0);
        }

        [Fact]
        public void MuskingumCungeReachDrainsSmoothlyWhenTheInflowFalls()
        {
            var reach = (MuskingumCunge)RSModel.CreateObject(ObjectsType.MuskingumCunge);
            reach.Parameters.Find("N").Value = 4;
            reach.InitialStates.Find("QIni").Value = 100;
            var outflow = new List<double>();
            // The steps are 600 s long, and a constant 1 m3/s inflow meets a reach that starts at
            // 100 m3/s.
            Run(reach, 12, i => 1, i => outflow.Add(reach.Outputs[0].Value), 600);

            // From 100 m3/s down to the 1 m3/s inflow, without swinging back up or below it.
            for (int i = 1; i < outflow.Count; i++) Assert.InRange(outflow[i], 1 - 1e-6, outflow[i - 1] + 1e-9);
            Assert.Equal(1, outflow.Last(), 3);
        }

        [Fact]
        public void StVenantReachPassesAFloodStepWithoutOvershoot()
        {
            var reach = (StVenant)RSModel.CreateObject(ObjectsType.StVenant);
            reach.SubReaches.Value = 10;
            reach.InitialFlow.Value = 1;
            var outflow = new List<double>();
            // Ten sub-reaches; 20 m3/s for 12 ten-minute steps (2 h), then 1 m3/s for 24 steps (4
            // h).
            Run(reach, 36, i => i < 12 ? 20 : 1, i => outflow.Add(reach.Outflow.Value), 600);

            // The outflow rises to 20 m3/s and falls back to 1 m3/s, staying between the two.
            foreach (double q in outflow) Assert.InRange(q, 1 - 1e-3, 20 + 1e-3);
            Assert.Equal(1, outflow.Last(), 3);
        }

        [Fact]
        public void StepLookupAtTheLastPointGivesItsValue()
        {
            var points = new Points();
            points.Add(0, 1);
            points.Add(5, 2);
            // InterpolateConstant holds the value of the last point at or before x: 3 lies between
            // 0 and 5 and gives 1.
            Assert.Equal(1, points.InterpolateConstant(3));
            // At the last point itself and past it, as at 5 and 6, the lookup gives that point's
            // value, 2.
            Assert.Equal(2, points.InterpolateConstant(5));
            Assert.Equal(2, points.InterpolateConstant(6));
        }

        [Fact]
        public void DataLinksPairOutputsAndInputsOfTheSameType()
        {
            var station = RSModel.CreateObject(ObjectsType.Station);
            var gr3 = RSModel.CreateObject(ObjectsType.GR3);
            var junction = RSModel.CreateObject(ObjectsType.Junction);

            var toGr3 = RSModel.GetUpDownDataLinks(station, gr3);
            // The pairs are written as "source>target" and sorted, so their order in the list does
            // not matter: the station's ETP and P feed GR3's ETP and i.
            Assert.Equal(new[] { "ETP>ETP", "P>i" }, toGr3.Select(d => d.SourceName + ">" + d.TargetName).OrderBy(n => n));
            // A station and a GR3 have no data running from the lower object back up.
            Assert.Empty(RSModel.GetDownUpDataLinks(station, gr3));
            Assert.Equal(new[] { "Q>QUp" }, RSModel.GetUpDownDataLinks(gr3, junction).Select(d => d.SourceName + ">" + d.TargetName));
            // Nothing flows from a junction into a station, and an object is not linked to itself.
            Assert.Empty(RSModel.GetUpDownDataLinks(junction, station));
            // For the same object the result is null, not an empty list.
            Assert.Null(RSModel.GetUpDownDataLinks(gr3, gr3));

            var model = new Model();
            model.Objects.Add(junction, false);
            model.Objects.Add(station, false);
            // With no data link between a junction and a station, AddLink adds nothing to Links.
            RSModel.AddLink(model, junction, station);
            Assert.Empty(model.Links);
        }

        [Fact]
        public void GroupInterfaceMatchesParameterNamesWhole()
        {
            var outer = new Model();
            var group = new Model { Description = "Group" };
            outer.Objects.Add(group, false);
            var gi = (GroupInterface)RSModel.CreateObject(ObjectsType.GroupInterface);
            group.Objects.Add(gi, false);
            var feeds = new List<Junction>();
            // One name is the start of the other, so the two are told apart only by matching names
            // whole.
            foreach (var name in new[] { "Q up of Junction", "Q up of Junction 1" })
            {
                // Inside: the interface feeds a junction. Outside: a junction feeds the group.
                var inside = (Junction)RSModel.CreateObject(ObjectsType.Junction);
                group.Objects.Add(inside, false);
                RSModel.AddLinkToUpInterface(group, gi, inside, new List<Tuple<string, Parameter, bool>> { Tuple.Create(name, inside.Inputs.Find("QUp"), true) }, new List<Tuple<string, Parameter, bool>>());
                var outside = (Junction)RSModel.CreateObject(ObjectsType.Junction);
                outer.Objects.Add(outside, false);
                // Outside the group, each junction's QDown feeds the group input carrying the same
                // name.
                outer.Links.Add(outside, group, new List<DataLink> { new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, name, "QDown", FlowEnum.Water) }, new List<DataLink>());
                feeds.Add(outside);
            }

            // Unlinking the first inside junction clears "Q up of Junction" only.
            group.Links.Remove(group.Links.First());
            // Only the longer name is left among the group inputs, so removing the shorter one did
            // not also remove the name it begins.
            Assert.Equal(new[] { "Q up of Junction 1" }, group.Inputs.Select(p => p.Name));
            // The outer link that fed the removed input is gone, leaving only the second
            // junction's link.
            Assert.Same(feeds[1], outer.Links.Single().UpObject);

            // Renaming a name that was already removed changes nothing, and the longer name that
            // starts with it stays as it is.
            gi.ParameterNameChanged("Q up of Junction", "Inflow");
            // Distinct over the interface outputs and the group inputs: both sides carry only the
            // remaining name.
            Assert.Equal(new[] { "Q up of Junction 1" }, gi.Outputs.Select(p => p.Name).Concat(group.Inputs.Select(p => p.Name)).Distinct());
        }

        [Fact]
        public void RuleConditionsCombineInTheirGroups()
        {
            var level = new Parameter { Name = "Level", Type = CategoryEnum.Height, Unit = UnitEnum.Meters };
            var other = new Rule { Name = "Other" };
            // The other rule's own initial state is set, but the evaluation below reads rule
            // states from the dictionary.
            other.InitialRuleState.Value = 1;
            var rule = new Rule { Name = "Spill" };
            // Conditions are numbered in the order they are created: high is Condition1, low is
            // Condition2 and state is Condition3.
            var high = rule.GetNewRuleCondition();
            high.Input = level; high.Operator = OperatorEnum.LargerThan; high.Value = 5;
            var low = rule.GetNewRuleCondition();
            low.Input = level; low.Operator = OperatorEnum.LessThan; low.Value = 2;
            var state = rule.GetNewRuleCondition();
            state.FromRuleState = true; state.SelectedRuleState = other;
            // (high or low) and state
            foreach (var p in rule.ParenthesisList.Where(p => p.Condition == high || p.Condition == low)) p.IsSelected = true;
            rule.AndOr("Or");
            Assert.Equal("((Condition1 or Condition2) and Condition3)", rule.CombinedCondition.Description);

            // The state condition is met while the other rule's entry holds 1.
            var states = new Dictionary<Guid, Result> { [other.GuiD] = new Result(new Parameter { Value = 1 }) };
            // Sets the level, then evaluates the whole tree against the states.
            bool Satisfied(double value) { level.Value = value; return rule.CombinedCondition.IsConditionSatisfied(states); }
            // A level of 6 is above 5 and a level of 1 is below 2, so both pass the "or"; 3 fails
            // both conditions.
            Assert.True(Satisfied(6));
            Assert.True(Satisfied(1));
            Assert.False(Satisfied(3));
            states[other.GuiD].Parameter.Value = 0;
            // With the state at 0, the "and" fails even at a high level.
            Assert.False(Satisfied(6));

            // Deleting a member of the group leaves the other in its place.
            rule.DeleteCondition(low);
            Assert.Equal("(Condition1 and Condition3)", rule.CombinedCondition.Description);
        }

        [Fact]
        public void UnitsConvertWithinAQuantity()
        {
            var units = Units.Instance;
            // 1500 mm is 1.5 m.
            Assert.Equal(1.5, units.Convert(1500, UnitEnum.Millimeters, UnitEnum.Meters), 12);
            // 1 m3/s is 3600 m3/h, divided by 1000 here to compare with 3.6.
            Assert.Equal(3.6, units.Convert(1, UnitEnum.CubicMetersPerSecond, UnitEnum.CubicMetersPerHour) / 1000, 9);
            // 100 °C is 212 °F, so the conversion applies an offset as well as a factor.
            Assert.Equal(212, units.Convert(100, UnitEnum.DegreeCelsius, UnitEnum.DegreeFarenheit), 9);
            Assert.Equal(24, units.Convert(1, UnitEnum.MillimetersPerHour, UnitEnum.MillimetersPerDay), 9);
            // The array overload converts each element: 1 m/s × 1000 mm × 86400 s = 86,400,000
            // mm/day.
            Assert.Equal(new[] { 0f, 86400000f }, units.Convert(new[] { 0f, 1f }, UnitEnum.MetersPerSecond, UnitEnum.MillimetersPerDay));
        }

        [Theory]
        [InlineData(2, UnitEnum.CubicMetersPerSecond, UnitEnum.GallonPerMinute, 2 * 264.17205236 * 60)]
        [InlineData(2, UnitEnum.CubicMetersPerSecond, UnitEnum.GallonPerDay, 2 * 264.17205236 * 86400)]
        [InlineData(2, UnitEnum.StricklerUnit, UnitEnum.None, 2)]
        [InlineData(2, UnitEnum.None, UnitEnum.Undefined, 2)]
        public void UnitsConvertFlowsToGallonsAndDimensionlessUnits(double value, UnitEnum from, UnitEnum to, double expected)
        {
            // The ratio to 1 is checked to 9 decimals, so the large gallon figures are compared by
            // relative error.
            Assert.Equal(1, Units.Instance.Convert(value, from, to) / expected, 9);
        }

        [Fact]
        public void SectionDepthsDoNotDependOnTheSignOfSlopeOrFlow()
        {
            // Default trapeze (B0 = 5 m, m = 1): both depths for 1 m3/s lie below 0.5 m.
            var section = new SectionTrapeze();
            double normal = section.NormalHeight(1, 0.01, 30);
            double critical = section.CriticalHeight(1);
            Assert.InRange(normal, 0.1, 0.5);
            Assert.InRange(critical, 0.1, 0.5);
            // A negative slope, or a negative flow for the critical depth, gives the same depth to
            // 6 decimals.
            Assert.Equal(normal, section.NormalHeight(1, -0.01, 30), 6);
            Assert.Equal(critical, section.CriticalHeight(-1), 6);
        }
    }
}
