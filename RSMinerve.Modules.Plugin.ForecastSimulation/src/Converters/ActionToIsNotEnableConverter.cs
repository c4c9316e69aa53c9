/*
 * Turns an action value into a boolean for a one-way WPF binding by matching its text against two
 * action enums. It yields true for Clear, or for text that parses as neither enum, and false for
 * Start and Stop.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Converters
{
    public class ActionToIsNotEnableConverter : IValueConverter
    {
        public enum AnalysisAction
        {
            [Description("Start analysis")]
            Start,
            [Description("Clear analysis results")]
            Clear
        }

        public enum SimulationAction
        {
            [Description("Start simulation")]
            Start,
            [Description("Stop simulation")]
            Stop,
            [Description("Clear simulation results")]
            Clear
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws instead of yielding a default.
            if (value == null) throw new ArgumentNullException("value");

            // Parsing is by name, so a SimulationAction.Start value also parses here as
            // AnalysisAction.Start; both give false.
            if (Enum.TryParse(value.ToString(), out AnalysisAction action))
            {
                return action == AnalysisAction.Clear;
            }
            else
            {
                if (Enum.TryParse(value.ToString(), out SimulationAction action2))
                {
                    return action2 == SimulationAction.Clear;
                }
            }

            // Text matching neither enum, e.g. "Pause", yields true.
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
