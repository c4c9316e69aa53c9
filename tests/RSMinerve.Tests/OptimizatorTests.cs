/*
 * Tests the optimizator model, the step properties of a configuration, and the option objects
 * (conditions, times, outputs) that MCA.RunOptimizator takes. CalibrateAsync reports progress as
 * strings, which Messages collects in order. OptimizationConfiguration is made with
 * GetUninitializedObject, which runs no constructor, and only its _rsModel field is filled by
 * reflection. The condition test runs MCA with a fixed SEED and empty series, output and time
 * lists, so the two conditions are the only things it can change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RSMinerve.Modules.Expert.Optimizator.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Algorithms;
using RSMinerve.RS.Tools.Calibration;
using RSMinerve.RS.Tools.Optimization;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The optimizator's parts that touch no WPF type. OptimizationConfiguration's constructor loads
    /// a BitmapImage and InitializeConfiguration uses Application.Current, so it is only made
    /// without them for its step properties; SerieToObjFunct holds a DataPoints curve (a WPF Color);
    /// so the run with configurations, the XML save and load and the validation are followed
    /// through the code only.
    /// </summary>
    public class OptimizatorTests
    {
        /// <summary>
        /// Report adds to the list on the caller's thread, unlike Progress&lt;T&gt;, which posts to
        /// a captured context. The list is therefore complete, in call order, as soon as the
        /// awaited call returns.
        /// </summary>
        private sealed class Messages : IProgress<string>
        {
            internal List<string> List { get; } = new List<string>();
            public void Report(string value) => List.Add(value);
        }

        [Fact]
        public async Task RunWithoutConfigurationsValidatesNothingAndCompletesNone()
        {
            // Built with null, which the test takes to mean there are no configurations.
            var model = new OptimizatorModel(null);
            var progress = new Messages();

            await model.CalibrateAsync(progress);

            // The whole sequence is compared: a validation start, then a count of zero, and no
            // message per configuration.
            Assert.Equal(new[] { "Validating Optimizations...", "0 optimization/s completed" }, progress.List);
            // IsComputing is false again after the await, even though nothing ran.
            Assert.False(model.IsComputing);
        }

        [Fact]
        public async Task RunNeedsAProgressReceiver()
        {
            // ThrowsAsync catches the ArgumentNullException whether the call throws it at once or
            // the returned task faults with it.
            await Assert.ThrowsAsync<ArgumentNullException>(() => new OptimizatorModel(null).CalibrateAsync(null));
        }

        [Fact]
        public void StepsSetWithoutAnActiveProjectAreIgnored()
        {
            // No constructor runs, so the image load is skipped and every field keeps its default
            // value.
            var configuration = (OptimizationConfiguration)RuntimeHelpers.GetUninitializedObject(typeof(OptimizationConfiguration));
            // _rsModel is filled because the step setters consult it; RSModelWith(null) gives an
            // RSModel that has no project.
            typeof(OptimizationConfiguration).GetField("_rsModel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configuration, RSTestModel.RSModelWith(null));

            // Each unit is set before its value; with no active project, each of these setters
            // leaves the step at 0.
            configuration.CustomDtUnit = DtUnitEnum.Minutes;
            configuration.CustomDt = 10;
            configuration.CustomDtSaveUnit = DtUnitEnum.Hours;
            configuration.CustomDtSave = 1;

            // 0 is the field default of an uninitialised object, so both values were never stored.
            Assert.Equal(0, configuration.CustomDt);
            Assert.Equal(0, configuration.CustomDtSave);
        }

        [Fact]
        public void ATickedConditionWithoutItsValueIsLeftAsItIs()
        {
            // Both conditions are ticked (CalibrateTask passes the ticked ones); only the second has its Value box ticked.
            var kept = new ConditionOpt("Planner", Guid.NewGuid(), "Rule", Guid.NewGuid(), new RuleCondition { Value = 7 }) { IsChecked = true };
            var optimised = new ConditionOpt("Planner", Guid.NewGuid(), "Rule", Guid.NewGuid(), new RuleCondition())
            {
                IsChecked = true, IsSpecValueChecked = true, MinSpecValue = 20, MaxSpecValue = 30
            };
            var mca = new MCA(RSTestModel.RSModelWith(null));
            ((IntegerParameter)mca.Parameters.First(p => p.ShortName == "SEED")).Value = 3;
            // An empty string means every MCA parameter passed validation.
            Assert.Equal("", mca.ParameterValidation());

            // The series, outputs and times are all empty lists, so only the two conditions are
            // handed to the run.
            mca.RunOptimizator(new List<SerieToObjFunct>(), new List<OutputOpt>(), new List<ConditionOpt> { kept, optimised }, new List<TimeOpt>(), "Optimization", "0");

            // Kept at 7: ticking the condition alone does not let the run change its value.
            Assert.Equal(7, kept.Condition.Value);
            // The drawn value lies between MinSpecValue and MaxSpecValue, with both ends allowed.
            Assert.InRange(optimised.Condition.Value, 20, 30);
        }

        [Fact]
        public void DateWindowsAreClearedUnlessTheRuleHasASpecificPeriod()
        {
            var rule = new Rule { IsSpecificPeriod = true };
            var time = new TimeOpt("Planner", Guid.NewGuid(), rule) { IsStartDateChecked = true, IsEndDateChecked = true };

            // With IsSpecificPeriod set, the update keeps both date boxes ticked.
            time.UpdateEnableDates();
            Assert.True(time.IsStartDateChecked && time.IsEndDateChecked);

            rule.IsFullPeriod = true;
            // After IsFullPeriod is set, calling the update again clears both ticks; it does not
            // react to the rule change on its own.
            time.UpdateEnableDates();
            Assert.False(time.IsStartDateChecked);
            Assert.False(time.IsEndDateChecked);
        }

        [Fact]
        public void OutputValueRangeIsOfferedOnlyForACheckedRuleWithAFixedValue()
        {
            var rule = new Rule();
            var output = new OutputOpt("Planner", Guid.NewGuid(), rule);
            var changed = new List<string>();
            // The property names are recorded to check that ticking the output raises a change for
            // IsSpecValueEnabled.
            output.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Assert.False(output.IsSpecValueEnabled);
            output.IsChecked = true;
            Assert.True(output.IsSpecValueEnabled);
            Assert.Contains(nameof(OutputOpt.IsSpecValueEnabled), changed);

            // Setting FromInputs withdraws the value range while IsChecked stays true.
            rule.FromInputs = true;
            Assert.False(output.IsSpecValueEnabled);
        }
    }
}
