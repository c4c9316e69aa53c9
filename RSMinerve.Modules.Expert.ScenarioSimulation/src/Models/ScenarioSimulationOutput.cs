/*
 * Pairs a named scenario output with a choice of whether to record it, raising change
 * notifications so bound views update when that choice changes.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base.Converters;
using System.ComponentModel;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Models
{
    /// <summary>
    /// Output parameters
    /// </summary>
    public class ScenarioSimulationOutput : BindableBase
    {
        /// <summary>
        /// Backing field for Record, passed by reference to SetProperty.
        /// </summary>
        ScenarioOutputRecord record;
        public ScenarioSimulationOutput(string name)
        {
            Name = name;
            // New outputs default to recording nothing until a caller opts in.
            Record = ScenarioOutputRecord.Nothing;
        }

        public string Name
        {
            // Fixed at construction; raises no change notification.
            get; private set;
        }

        public ScenarioOutputRecord Record
        {
            get { return record; }
            // SetProperty stores the value and notifies listeners when it changes.
            set { SetProperty(ref record, value); }
        }
    }

    /// <summary>
    /// Options to record output data
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum ScenarioOutputRecord
    {
        [Description("Each simulation")]
        EachSimulation,
        [Description("Nothing")]
        Nothing
    }
}
