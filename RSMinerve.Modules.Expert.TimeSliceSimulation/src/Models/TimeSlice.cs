/*
 * Holds the state of one simulation time window: its start and end dates, solver status text,
 * percentage done, computing and failed flags, and two datasets. The bindable properties set their
 * fields through SetProperty, which raises a change notification only when the value differs, so
 * bound views refresh as a run progresses.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using System;

namespace RSMinerve.Modules.Expert.TimeSliceSimulation.Models
{
    public class TimeSlice : BindableBase
    {

        private string                              solverStatus            = string.Empty;
        private bool                                isComputing             = false;
        private double                              percentDone             = 0;
        private DateTime                            dateStart;
        private DateTime                            dateEnd;
        private bool                                failed                  = false;


        public TimeSlice()
        {
            // Sets the fields directly, so construction raises no notifications; the window starts
            // at the current local time and lasts six hours (start 10:00 gives end 16:00).
            dateStart = DateTime.Now;
            dateEnd = dateStart.AddHours(6);
        }


        public string SolverStatus
        {
            get => solverStatus;
            set => SetProperty(ref solverStatus, value);
        }

        public double PercentDone
        {
            get => percentDone;
            set => SetProperty(ref percentDone, value);
        }

        public DateTime DateStart
        {
            get => dateStart;
            set => SetProperty(ref dateStart, value);
        }

        public DateTime DateEnd
        {
            get => dateEnd;
            set => SetProperty(ref dateEnd, value);
        }

        public bool IsComputing
        {
            get => isComputing;
            set => SetProperty(ref isComputing, value);
        }

        public bool Failed
        {
            get => failed;
            set => SetProperty(ref failed, value);
        }

        /// <summary>
        /// Plain auto-properties that raise no change notification, so replacing a dataset does not
        /// refresh bindings.
        /// </summary>
        public Dataset      FullDataset         { get; set; }
        public Dataset      SelectionDataset    { get; set; }

    }
}
