/*
 * Runs a two-state Regulation on the test basin and checks it. A Sensor reads the junction's QDown
 * through a data link, and the transitions' criteria move the gate from Closed to Open and back as
 * that reading crosses the threshold. Regulated builds this model and AddState adds its states.
 * Each fact solves the model and reads results by parameter name. The other facts cover export and
 * reimport, delays, finding a criterion's sensor by Guid, cutting and pasting states, keeping the
 * initial state, naming after removals, and the solver's fatal checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// A Regulation's states, transitions and criteria, joined as RSModel joins them, switching
    /// on a Sensor that reads the basin's outflow during a Solver run.
    /// </summary>
    [Collection("RS")]
    public class RSRegulationTests
    {
        /// <summary>
        /// The one threshold is used both by the sensor and by the expected states in
        /// AssertFollowsTheFlow, so changing it here moves both together.
        /// </summary>
        private const double Threshold = 0.2;

        /// <summary>
        /// The basin model with a sensor on the junction's flow (threshold 0.2 m3/s) and a
        /// regulation going Closed → Open when the flow reaches it and back when it falls below.
        /// </summary>
        private static (RSTestModel m, Regulation regulation, Sensor sensor) Regulated()
        {
            var m = RSTestModel.Basin();
            var sensor = (Sensor)m.Add(ObjectsType.Sensor, "Flow sensor");
            // In new Threshold the name is the type, while the initializer's Threshold is the
            // constant 0.2.
            sensor.Thresholds.Add(new Threshold { Value = Threshold });
            // The link the user draws, with the data link chosen in its dialog.
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(m.Model, m.Solver));
            // The junction is upstream and the sensor downstream, and the data link maps the
            // junction's QDown onto the sensor's Value. The second list is empty because nothing
            // flows from the sensor back to the junction.
            rsModel.AddLink(m.Model, m.Junction, sensor, new List<DataLink> { new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, "Value", "QDown", FlowEnum.Water) }, new List<DataLink>());

            var regulation = (Regulation)m.Add(ObjectsType.Regulation, "Gate");
            var closed = AddState(regulation, "Closed");
            var open = AddState(regulation, "Open");
            regulation.InitialState = closed;
            // Transitions[0] is Closed to Open and Transitions[1] is Open to Closed, which is the
            // order the criteria below rely on.
            RSModel.AddTransition(regulation, closed, open);
            RSModel.AddTransition(regulation, open, closed);
            // OperatorNothing lets the transition fire when the threshold's output is on.
            // OperatorNot on the way back fires when it is off.
            regulation.Transitions[0].Criteria.Add(new CriteriaElement { Sensor = sensor, Threshold = sensor.Thresholds[0], Operator = BooleanOperatorEnum.OperatorNothing });
            regulation.Transitions[1].Criteria.Add(new CriteriaElement { Sensor = sensor, Threshold = sensor.Thresholds[0], Operator = BooleanOperatorEnum.OperatorNot });
            return (m, regulation, sensor);
        }

        // RSModel.AddObject takes a WPF point; this is what it does for a state.
        private static State AddState(Regulation regulation, string description)
        {
            var state = (State)RSModel.CreateObject(ObjectsType.State);
            state.Description = description;
            // A state is put both in the regulation's Objects and in its States, so both views of
            // it stay in line.
            regulation.Objects.Add(state, false);
            regulation.States.Add(state);
            return state;
        }

        private static void AssertFollowsTheFlow(float[] q, float[] state)
        {
            // The transition is taken at the end of the step whose reading crosses the threshold,
            // so each recorded state answers the flow one step before.
            Assert.Equal(0f, state[0]);
            // For example, if q[3] is 0.25 then state[4] must be 1, and if q[3] is 0.15 then
            // state[4] must be 0.
            for (int i = 1; i < q.Length; i++) Assert.Equal(q[i - 1] >= Threshold ? 1f : 0f, state[i]);
        }

        [Fact]
        public void RegulationSwitchesStateWhenTheSensorCrossesItsThreshold()
        {
            var (m, regulation, _) = Regulated();

            m.Solver.Solve(m.Model);

            // An empty text once trimmed means the run logged no validity messages.
            Assert.Equal("", m.Solver.GetResultValidity(m.Model).Trim());
            float[] q = RSTestModel.ResultOf(m.Junction, "QDown");
            float[] state = RSTestModel.ResultOf(regulation, "State");
            // This checks that the flow really rises above and falls below the threshold, so the
            // state checks that follow test both transitions.
            Assert.True(q.Max() > Threshold && q.Last() < Threshold, $"the flow peaks at {q.Max()} and ends at {q.Last()}");
            AssertFollowsTheFlow(q, state);
            Assert.Contains(1f, state);
            Assert.Equal(0f, state.Last());

            // Written and read back as Project writes and opens a model: the transitions keep their
            // states, the criteria their sensor, threshold and operator, and the run is the same.
            string file = Path.Combine(Directory.CreateTempSubdirectory("rsreg").FullName, "gate.rsm");
            // The exporting project holds a fresh Model, so the regulation's model is written only
            // as the submodel passed to ExportSubModel.
            var project = RSTestModel.ProjectWithout(new Model(), m.Solver);
            project.ExportSubModel(file, m.Model);
            Model back;
            using (var reader = XmlReader.Create(file)) back = project.LoadImportedSubModel(reader);
            // The temporary folder is removed as soon as the reader has closed.
            Directory.Delete(Path.GetDirectoryName(file), true);
            project = RSTestModel.ProjectWithout(back, m.Solver);
            // GetUninitializedObject leaves the Project's private guid set null, so it is given an
            // empty set before ResetGuidList runs on the reloaded model.
            typeof(Project).GetField("guidList", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(project, new HashSet<Guid>());
            typeof(Project).GetMethod("ResetGuidList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(project, new object[] { null });
            // After this call, each criterion refers to the Sensor instance inside the reloaded
            // model, which is what the Assert.Same below checks.
            project.RestoreCriteriaSensors(back);

            var gate = (Regulation)back.Objects.Single(o => o.Type == ObjectsType.Regulation);
            Assert.Equal(new[] { "Closed>Open", "Open>Closed" }, gate.Transitions.Select(t => t.UpObject.Description + ">" + t.DownObject.Description));
            Assert.Equal("Closed", gate.InitialState.Description);
            Assert.All(gate.Transitions, t => Assert.Same(back.Objects.Single(o => o.Type == ObjectsType.Sensor), t.Criteria.Single().Sensor));
            Assert.Equal(new[] { BooleanOperatorEnum.OperatorNothing, BooleanOperatorEnum.OperatorNot }, gate.Transitions.Select(t => t.Criteria.Single().Operator));
            m.Solver.Solve(back);
            // The reloaded model must produce exactly the same recorded state series as the
            // original run.
            Assert.Equal(state, RSTestModel.ResultOf(gate, "State"));
        }

        [Fact]
        public void StateReachedByADelayedTransitionHoldsForTheDelay()
        {
            var (m, regulation, _) = Regulated();
            // The solver's Dt is 3600 s, so a 20-hour delay spans 20 steps.
            regulation.Transitions[0].Delay = 20; // hours

            m.Solver.Solve(m.Model);

            // The flow falls back below the threshold within the 20 h, yet the gate stays open for
            // 20 hourly steps and closes at the next one.
            float[] q = RSTestModel.ResultOf(m.Junction, "QDown");
            float[] state = RSTestModel.ResultOf(regulation, "State");
            int opened = Array.IndexOf(state, 1f);
            // The flow is already below the threshold 15 steps after opening, so only the delay
            // can keep the gate open after that.
            Assert.True(opened > 0 && q[opened + 15] < Threshold);
            Assert.Equal(Enumerable.Repeat(1f, 20), state.Skip(opened).Take(20));
            Assert.Equal(0f, state[opened + 20]);

            // A delay still running when the run ends does not hold the next run.
            regulation.Transitions[0].Delay = 100;
            m.Solver.Solve(m.Model);
            state = RSTestModel.ResultOf(regulation, "State");
            m.Solver.Solve(m.Model);
            // A second solve gives the same series, so the delay left running at the end of the
            // first run is not carried into the next.
            Assert.Equal(state, RSTestModel.ResultOf(regulation, "State"));
            // The gate is still open at the last step because the 100-hour hold has not run out.
            Assert.Equal(1f, state.Last());
        }

        [Fact]
        public void CriterionWhoseSavedPathFindsNoObjectTakesItsSensorByGuid()
        {
            var (m, regulation, sensor) = Regulated();
            var project = RSTestModel.ProjectWithout(m.Model, m.Solver);
            // The guid set is filled as in the export fact, so that RestoreCriteriaSensors can
            // find objects by Guid.
            typeof(Project).GetField("guidList", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(project, new HashSet<Guid>());
            typeof(Project).GetMethod("ResetGuidList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(project, new object[] { null });
            var criterion = regulation.Transitions[0].Criteria[0];
            criterion.Sensor = null;
            criterion.SensorGuid = sensor.Guid;
            // The saved path names no object, so only SensorGuid can lead back to the sensor.
            criterion.SensorFullPath = "999";

            project.RestoreCriteriaSensors(m.Model);

            Assert.Same(sensor, criterion.Sensor);
        }

        [Fact]
        public void PastedAndCutStatesFollowTheirRegulationsStates()
        {
            var (m, gate, _) = Regulated();
            // No active project is needed for copying or cutting within the model.
            var rsModel = RSTestModel.RSModelWith(null);
            State open = gate.States.Last();

            rsModel.CopyPasteObjectsAndLinks(new List<HydroObject> { open }, gate, 50, 0);
            var copy = (State)gate.Objects.Last();
            // After the paste, the copy appears in States as well as in Objects, in the same
            // order.
            Assert.Equal(gate.Objects.OfType<State>(), gate.States);

            var other = (Regulation)m.Add(ObjectsType.Regulation, "Other gate");
            rsModel.CutPasteObjectsAndLinks(new List<HydroObject> { open, copy }, other, 0, 0);
            // Cutting moves both Open states, in the given order, into the other regulation's
            // States.
            Assert.Equal(new[] { open, copy }, other.States);
            Assert.Equal("Closed", gate.States.Single().Description);
            // Both transitions had Open at one end, so none are left once it has been cut away.
            Assert.Empty(gate.Transitions);
        }

        [Fact]
        public void InitialStateStaysWhenAnotherStateIsRemoved()
        {
            var (_, gate, _) = Regulated();
            State open = gate.States.Last();
            var spill = AddState(gate, "Spill");
            // The initial state is set by Guid to the last of three states.
            gate.InitialStateGuid = spill.Guid;
            // Removing the state before it must not shift the initial state onto another one.
            gate.States.Remove(open);
            Assert.Same(spill, gate.InitialState);

            // As read from a file: the states come after the initial state's index.
            var read = (Regulation)RSModel.CreateObject(ObjectsType.Regulation);
            var states = Enumerable.Range(0, 3).Select(_ => (State)RSModel.CreateObject(ObjectsType.State)).ToList();
            states.ForEach(state => read.Objects.Add(state, false));
            // Index 2 is the third of the three states, set as a file would set it before Restore.
            read.InitialStates[0].Value = 2;
            read.Restore();
            read.States.Remove(states[1]);
            // After states[1] goes, the initial state is still states[2] and does not become
            // whatever now sits at index 2.
            Assert.Same(states[2], read.InitialState);
        }

        [Fact]
        public void ThresholdAddedAfterARemovalGetsItsOwnOutput()
        {
            var sensor = (Sensor)RSModel.CreateObject(ObjectsType.Sensor);
            for (int i = 1; i <= 3; i++) sensor.Thresholds.Add(new Threshold { Value = i });
            // This removes the threshold with ID 2, and the next threshold added gets ID 4 rather
            // than reusing 2.
            sensor.Thresholds.RemoveAt(1);
            sensor.Thresholds.Add(new Threshold { Value = 4 });
            Assert.Equal(new[] { "On/Off1", "On/Off3", "On/Off4" }, sensor.Outputs.Select(o => o.Name));

            sensor.Thresholds.Remove(sensor.Thresholds.Last());
            Assert.Equal(new[] { "On/Off1", "On/Off3" }, sensor.Outputs.Select(o => o.Name));
            // The IDs that remain keep their numbers, and so do the matching On/Off output names.
            Assert.Equal(new[] { 1, 3 }, sensor.Thresholds.Select(t => t.ID));
        }

        [Fact]
        public void PlannerRuleAddedAfterARemovalGetsItsOwnName()
        {
            var planner = (Planner)RSModel.CreateObject(ObjectsType.Planner);
            planner.AddRule(new Rule());
            planner.DeleteRule(planner.RuleList[0]);
            planner.AddRule(new Rule());
            // Two rules remain after two additions and one deletion, so the new planner starts
            // with a rule of its own. The second added rule is named Rule3 and does not take the
            // freed name.
            Assert.Equal(new[] { "Rule2", "Rule3" }, planner.RuleList.Select(r => r.Name));
        }

        [Fact]
        public void RegulationWithoutStatesOrWithAStatelessTransitionIsFatal()
        {
            var (m, regulation, _) = Regulated();
            var empty = (Regulation)m.Add(ObjectsType.Regulation, "Empty");
            // With a transition pointing to no state, the run's validity gets a Fatal entry. With
            // a criterion that has no sensor, the model validity gets a Warning.
            regulation.Transitions[0].DownObject = null;
            regulation.Transitions[1].Criteria[0].Sensor = null;

            m.Solver.Solve(m.Model);

            string content = m.Solver.GetResultValidity(m.Model);
            Assert.Contains("Fatal\tRegulation 'Basin model > Empty' has no states.", content);
            Assert.Contains("Fatal\tRegulation 'Basin model > Gate' has 1 transitions with unknown state", content);
            Assert.Contains("Warning\tRegulation 'Basin model > Gate' has an invalid transition between", m.Solver.GetModelValidity(m.Model));
            // The fatal entries stop the run from counting as solved.
            Assert.False(m.Solver.HasBeenSolved);
        }
    }
}
