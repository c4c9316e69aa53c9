/*
 * Tests the editing tool's jobs: zone-scoped edits of parameters and initial conditions, a round
 * trip of initial conditions through a file, and conversion of objects to another model type. Each
 * test builds GR4J objects into the shared model with AddGR4J, wraps them in type and zone view
 * models when it needs a zone selection, and then makes the RSModel or ConversionModel calls
 * itself. Zone selection works only through the ZoneViewModel lists built by TypeWithZones, not
 * through each object's Zone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using RSMinerve.Modules.EditingTool.Models;
using RSMinerve.Modules.EditingTool.ViewModels;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Conversion;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The editing tool's parts that touch no WPF type (its view model enables collection
    /// synchronisation, so its jobs are followed here through the core calls it makes).
    /// </summary>
    [Collection("RS")]
    public class EditingToolTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from an empty model.
        /// </summary>
        private readonly Model model = new Model { Description = "Zones" };

        /// <summary>
        /// Runs once, before any test of the class; the Settings instance is made only for what its
        /// constructor does and is then dropped.
        /// </summary>
        static EditingToolTests()
        {
            new Settings();
        }

        /// <summary>
        /// Makes one GR4J object per zone string, in the given order, each described as "GR4J "
        /// plus its index. Every object goes into the shared model and into the returned list, so
        /// callers can check results by index.
        /// </summary>
        private List<HydroObject> AddGR4J(params string[] zones)
        {
            var objects = new List<HydroObject>();
            for (int i = 0; i < zones.Length; i++)
            {
                var ho = RSModel.CreateObject(ObjectsType.GR4J);
                ho.Description = "GR4J " + i;
                ho.Zone = zones[i];
                model.Objects.Add(ho, false);
                objects.Add(ho);
            }
            return objects;
        }

        /// <summary>
        /// The objects of the checked zones of a type, as EditingToolViewModel gathers them.
        /// </summary>
        private static List<HydroObject> Selected(ObjectsTypeViewModel type) =>
            type.Zones.Where(z => z.IsSelected).SelectMany(z => z.Objects).ToList();

        /// <summary>
        /// Adds one ZoneViewModel per distinct zone, in order of first appearance, each holding the
        /// objects of that zone. For example, zones A, A, B give a zone A with objects 0 and 1 and
        /// a zone B with object 2. No zone starts selected.
        /// </summary>
        private static ObjectsTypeViewModel TypeWithZones(ObjectsType type, List<HydroObject> objects)
        {
            var vm = new ObjectsTypeViewModel(type, objects);
            foreach (var zone in objects.Select(o => o.Zone).Distinct())
                vm.Zones.Add(new ZoneViewModel(zone, objects.Where(o => o.Zone == zone).ToList()));
            return vm;
        }

        [Fact]
        public void EditParametersOfAZoneAndApply()
        {
            var objects = AddGR4J("A", "A", "B");
            var type = TypeWithZones(ObjectsType.GR4J, objects);
            type.Zones.Single(z => z.Zone == "A").IsSelected = true;
            // The rows are built from the first selected object's parameters, so index 1 is the
            // same parameter on every GR4J.
            var rows = Selected(type)[0].Parameters.Select(p => new ExtendedParameter(p)).ToList();
            // Object 2 lies in the unselected zone B, so its value is the one expected to stay
            // unchanged.
            double before = objects[2].Parameters[1].CustomValue;

            rows[1].CustomValue = before + 5;
            // Only zone A is checked, so only objects 0 and 1 receive the value and then the new
            // zone. The second call of Selected still finds them because the zone view models were
            // built once and ignore the objects' new Zone.
            RSModel.ApplyParameterCustomValue(Selected(type), rows[1].CustomValue, 1);
            RSModel.ApplyZoneChange(Selected(type), "C");

            Assert.Equal(new[] { before + 5, before + 5, before }, objects.Select(o => o.Parameters[1].CustomValue));
            Assert.Equal(new[] { "C", "C", "B" }, objects.Select(o => o.Zone));
        }

        [Fact]
        public void EditInitialConditionsAndApply()
        {
            var objects = AddGR4J("A", "B");
            var type = TypeWithZones(ObjectsType.GR4J, objects);
            type.Zones.Single(z => z.Zone == "B").IsSelected = true;

            // Sets initial state 0 on zone B's only object; the NotEqual check needs object 0's
            // own value to differ from 0.25.
            RSModel.ApplyInitialConditionCustomValue(Selected(type), 0.25, 0);

            Assert.Equal(0.25, objects[1].InitialStates[0].CustomValue, 9);
            Assert.NotEqual(0.25, objects[0].InitialStates[0].CustomValue);
        }

        [Fact]
        public void ExportAndImportInitialConditions()
        {
            var gr4j = AddGR4J("A")[0];
            gr4j.InitialStates[0].Value = 0.5;
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(model, new Solver { DateStart = RSTestModel.Start }));
            // A GUID in the name keeps parallel or repeated runs from sharing the file, and
            // finally deletes it even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "_IC.txt");
            try
            {
                rsModel.ExportInitialConditions(model, file);
                // Resetting to 0 before the import proves that the 0.5 read back came from the
                // file.
                gr4j.InitialStates[0].Value = 0;

                RSModel.ImportInitialConditions(model, file);

                Assert.Equal(0.5, gr4j.InitialStates[0].Value, 6);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// SCS holds a curve (a WPF Color), so it is left out of the offered targets here.
        /// </summary>
        private static ConversionModel WithoutCurves(ConversionModel conversionModel)
        {
            // Changes the given model in place and returns that same instance.
            conversionModel.ConvertibleObjects.Remove(ObjectsType.SCS);
            return conversionModel;
        }

        [Fact]
        public void ConvertTheTickedObjectsToAnotherModelType()
        {
            var objects = AddGR4J("A", "A");
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(model, new Solver()));
            // Replaces the RSModel's conversion model with one that offers no SCS target.
            typeof(RSModel).GetProperty("ConversionModel").SetValue(rsModel, WithoutCurves(new ConversionModel()));
            objects.ForEach(o => o.Selected = false);
            objects[0].Selected = true;

            rsModel.SetConversions(ObjectsType.GR4J);
            var conversion = rsModel.ConversionModel.Conversions.Single(c => c.Target.Type == ObjectsType.SAC);
            rsModel.ConversionModel.SelectedConversion = conversion;
            // Both objects are passed but only the first is Selected. The checks show that only
            // the selected one is replaced, by a SAC object found under the same Guid, while the
            // other stays the very same instance.
            rsModel.ApplyConversion(objects, conversion.Target.Type);

            Assert.Equal(ObjectsType.SAC, model.Objects.Find(objects[0].Guid).Type);
            Assert.Same(objects[1], model.Objects.Find(objects[1].Guid));
        }

        [Fact]
        public void ConvertedObjectsKeepTheirActiveState()
        {
            var objects = AddGR4J("A", "A");
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(model, new Solver()));
            typeof(RSModel).GetProperty("ConversionModel").SetValue(rsModel, WithoutCurves(new ConversionModel()));
            objects.ForEach(o => o.Selected = true);
            // Both objects are selected, so both are converted; the first one's inactive state
            // must carry over to its replacement.
            objects[0].IsActive = false;

            rsModel.SetConversions(ObjectsType.GR4J);
            rsModel.ConversionModel.SelectedConversion = rsModel.ConversionModel.Conversions.Single(c => c.Target.Type == ObjectsType.SAC);
            rsModel.ApplyConversion(objects, ObjectsType.SAC);

            Assert.Equal(new[] { false, true }, objects.Select(o => model.Objects.Find(o.Guid)).Select(o => o.IsActive));
        }

        [Fact]
        public void ConversionsStayInTheFamilyOfTheSourceType()
        {
            var conversionModel = WithoutCurves(new ConversionModel());

            // GR4J offers SAC but neither itself nor LagTime. The first offered conversion becomes
            // the selected one, and a null type empties the list and clears the selection.
            conversionModel.SetConversions(ObjectsType.GR4J);
            var targets = conversionModel.Conversions.Select(c => c.Target.Type).ToList();

            Assert.Contains(ObjectsType.SAC, targets);
            Assert.DoesNotContain(ObjectsType.GR4J, targets);
            Assert.DoesNotContain(ObjectsType.LagTime, targets);
            Assert.Same(conversionModel.Conversions[0], conversionModel.SelectedConversion);

            conversionModel.SetConversions(null);
            Assert.Empty(conversionModel.Conversions);
            Assert.Null(conversionModel.SelectedConversion);
        }
    }
}
