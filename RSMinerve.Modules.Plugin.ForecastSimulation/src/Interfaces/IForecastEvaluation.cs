/*
 * Five integer properties, one per forecast evaluation category, including a separate one for lag.
 */
namespace RSMinerve.Modules.Plugin.ForecastSimulation.Interfaces
{
    public interface IForecastEvaluation
    {
        int TrueNegative { get; set; }

        int TruePositive { get; set; }

        int FalsePositive { get; set; }

        int FalseNegative { get; set; }

        int Lag { get; set; }
    }
}
