/*
 * Contract for the tallies of one forecast evaluation: the four true/false positive/negative
 * counts plus a Lag count.
 */
namespace RSMinerve.Modules.Expert.ForecastSimulation.Interfaces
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
