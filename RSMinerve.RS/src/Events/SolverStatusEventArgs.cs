/*
 * Event data carrying one solver status text, set once through the constructor.
 */
using System;

namespace RSMinerve.RS.Events
{
    public class SolverStatusEventArgs : EventArgs
    {
        public string Status { get; private set; }

        public SolverStatusEventArgs(string status)
        {
            Status = status;
        }
    }
}
