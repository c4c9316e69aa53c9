/*
 * Holds one simulation scenario's inputs and run state: its name, datasets, initial-condition and
 * parameter file names, date range and solver progress. Most properties route their setters
 * through SetProperty, so bound views are told of changes to files, dates, status, progress and
 * flags. Name, FullDataset and SelectionDataset are plain auto-properties and raise no such
 * notifications.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using System;
using System.Collections.Generic;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.Models
{
    public class Scenario : BindableBase
    {
        private string icFile = string.Empty;
        private string parameterFile = string.Empty;
        /// <summary>
        /// Until set, start and end sit at the extreme DateTime values, so the range spans every
        /// representable date.
        /// </summary>
        private DateTime dateStart = DateTime.MinValue;
        private DateTime dateEnd = DateTime.MaxValue;
        private string solverStatus = string.Empty;
        private bool isComputing = false;
        private double percentDone = 0.0;
        private bool failed = false;

        public Scenario(string name)
        {
            Name = name;
            Datasets = new List<Dataset>();
        }

        /// <summary>
        /// Stores the caller's list reference itself, so later edits through either side appear in
        /// both, and a null list is kept as null.
        /// </summary>
        public Scenario(string name, List<Dataset> datasets)
        {
            Name = name;
            Datasets = datasets;
        }

        public string Name { get; set; }

        /// <summary>
        /// List of datasets defining this scenario
        /// </summary>
        public List<Dataset> Datasets { get; }

        /// <summary>
        /// The name of the IC file associated with this scenario
        /// </summary>
        public string ICFile
        {
            get { return icFile; }
            set { SetProperty(ref icFile, value); }
        }

        /// <summary>
        /// The name of the parameter file associated with this scenario
        /// </summary>
        public string ParameterFile
        {
            get { return parameterFile; }
            set { SetProperty(ref parameterFile, value); }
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
            get { return dateStart; }
            set { SetProperty(ref dateStart, value); }
        }

        public DateTime DateEnd
        {
            get { return dateEnd; }
            set { SetProperty(ref dateEnd, value); }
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
        /// Changes to these two dataset slots reach no bound view unless something refreshes it.
        /// </summary>
        public Dataset FullDataset { get; set; }

        public Dataset SelectionDataset { get; set; }
    }
}
