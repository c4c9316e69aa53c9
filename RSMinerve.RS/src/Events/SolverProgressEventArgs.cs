/*
 * Event data carrying one solver progress value, set through the constructor and not settable from
 * outside.
 */
using System;

namespace RSMinerve.RS.Events
{
    public class SolverProgressEventArgs : EventArgs
    {
        public double PercentDone { get; private set; }

        public SolverProgressEventArgs(double percentDone)
        {
            PercentDone = percentDone;
        }
    }
}
