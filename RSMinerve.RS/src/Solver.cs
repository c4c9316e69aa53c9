using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS
{
    /// <summary>
    /// Simulation settings (period, time step Dt and recording step DtSave, data sources) and the
    /// engine that runs a model over the period.
    /// </summary>
    public class Solver
    {
        private const string StatusLoad = "Load database inputs...";

        private double dt = 600;
        private double dtSave = 3600;
        private DtUnitEnum customDtUnit = DtUnitEnum.Minutes;
        private DtUnitEnum customDtSaveUnit = DtUnitEnum.Hours;
        private double savedDtSave;

        public Solver()
        {
            DateStart = DateTime.Today;
            DateEnd = DateStart.AddDays(1);
            InitializationDate = DateTime.MinValue;
            Inputs = new List<DataSource>();
            SavedTimes = new DateTimes();
        }

        public event EventHandler<SolverStatusEventArgs> SolverStatusChanged;
        public event EventHandler<SolverProgressEventArgs> SolverProgressChanged;
        public event EventHandler SolverUpdated;

        #region Properties

        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }

        /// <summary>
        /// Time step in seconds.
        /// </summary>
        public double Dt
        {
            get { return dt; }
            set { dt = value; }
        }

        /// <summary>
        /// Recording step in seconds, a multiple of Dt.
        /// </summary>
        public double DtSave
        {
            get { return dtSave; }
            set { dtSave = value; }
        }

        /// <summary>
        /// Dt in CustomDtUnit. Changing the unit keeps this number and changes Dt.
        /// </summary>
        public int CustomDt
        {
            get { return (int)Math.Round(ConvertTimes(dt, DtUnitEnum.Seconds, customDtUnit)); }
            set { dt = ConvertTimes(value, customDtUnit, DtUnitEnum.Seconds); }
        }

        public int CustomDtSave
        {
            get { return (int)Math.Round(ConvertTimes(dtSave, DtUnitEnum.Seconds, customDtSaveUnit)); }
            set { dtSave = ConvertTimes(value, customDtSaveUnit, DtUnitEnum.Seconds); }
        }

        public DtUnitEnum CustomDtUnit
        {
            get { return customDtUnit; }
            set
            {
                var number = CustomDt;
                customDtUnit = value;
                CustomDt = number;
            }
        }

        public DtUnitEnum CustomDtSaveUnit
        {
            get { return customDtSaveUnit; }
            set
            {
                var number = CustomDtSave;
                customDtSaveUnit = value;
                CustomDtSave = number;
            }
        }

        public DtTypeEnum CurrentDtType
        {
            get { return (DtTypeEnum)CustomDtUnit; }
            set { CustomDtUnit = (DtUnitEnum)value; }
        }

        public DtTypeEnum CurrentDtSaveType
        {
            get { return (DtTypeEnum)CustomDtSaveUnit; }
            set { CustomDtSaveUnit = (DtUnitEnum)value; }
        }

        /// <summary>
        /// Period of the last simulation, which the results cover.
        /// </summary>
        public DateTime ComputationDateStart { get; private set; }
        public DateTime ComputationDateEnd { get; private set; }

        /// <summary>
        /// Date of the results the initial conditions were last taken from; MinValue for none.
        /// </summary>
        public DateTime InitializationDate { get; set; }

        public DateTimes SavedTimes { get; private set; }

        /// <summary>
        /// Seconds simulated since ComputationDateStart.
        /// </summary>
        public double CurrentTime { get; private set; }

        public bool HasBeenSolved { get; private set; }

        public bool StopCompute { get; set; }

        public List<DataSource> Inputs { get; private set; }

        #endregion

        public static double ConvertTimes(double value, DtUnitEnum fromUnit, DtUnitEnum toUnit)
        {
            return value * Seconds(fromUnit) / Seconds(toUnit);
        }

        private static double Seconds(DtUnitEnum unit)
        {
            // A month is a twelfth of a mean year of 365.25 days.
            return new[] { 1d, 60d, 3600d, 86400d, 2629800d, 31557600d }[(int)unit];
        }

        public DateTime GetCurrentDate() => ComputationDateStart.AddSeconds(CurrentTime);

        public DataSource FindDataSource(string name) => Inputs.FirstOrDefault(d => d.Name == name);

        public DataSource FindOrCreateDataSource(string name)
        {
            var dataSource = FindDataSource(name);
            if (dataSource == null)
            {
                dataSource = new DataSource { Name = name };
                Inputs.Add(dataSource);
            }

            return dataSource;
        }

        /// <summary>
        /// Shows Dt and DtSave in the largest unit up to days that holds them whole, sets
        /// HasBeenSolved and raises SolverUpdated.
        /// </summary>
        public void UpdateSolver(object sender, bool hasBeenSolved)
        {
            customDtUnit = LargestUnit(dt);
            customDtSaveUnit = LargestUnit(dtSave);
            HasBeenSolved = hasBeenSolved;
            SolverUpdated?.Invoke(sender ?? this, EventArgs.Empty);
        }

        private static DtUnitEnum LargestUnit(double seconds)
        {
            var unit = DtUnitEnum.Days;
            while (unit > DtUnitEnum.Seconds && (seconds <= 0 || seconds % Seconds(unit) != 0)) unit--;
            return unit;
        }

        #region Validity

        public void CheckObjectValidity(HydroObject hydroObject)
        {
            (hydroObject as IHydroObjectWithDatabase)?.CheckInputValidity(FindDataSource(hydroObject.Type.ToString())?.Dataset, DateStart, DateEnd);
            hydroObject.CheckModelValidity();
        }

        /// <summary>
        /// Checks the data sources, the model and the solver settings; fills model.ModelValidity.
        /// </summary>
        public void CheckValidity(Model model)
        {
            foreach (var ho in model.Objects.GetAllActiveHydroObjectWithDatabase())
            {
                ho.CheckInputValidity(FindDataSource(ho.Type.ToString())?.Dataset, DateStart, DateEnd);
            }

            model.CheckModelValidity();
            if (DateEnd <= DateStart) AddFatal(model, "The simulation end must be after its start");
            if (!(dt > 0)) AddFatal(model, "The time step must be positive");
            else if (dtSave < dt || dtSave % dt != 0) AddFatal(model, "The recording time step must be a multiple of the time step");
        }

        private static void AddFatal(Model model, string message)
        {
            model.ModelValidity.Messages.Add(new ValidMessage { Category = ValidMessage.MessageCategoryEnum.Fatal, Message = message });
        }

        public string GetModelValidity(Model model) => model.ModelValidity.Content;

        public string GetResultValidity(Model model) => model.ResultValidity.Content;

        #endregion

        #region Computation

        /// <summary>
        /// Runs the model from DateStart to DateEnd. Per step each active object, upstream before
        /// downstream along the links, gathers its inputs and computes; results are recorded every
        /// DtSave, then time advances. A fatal model stops before the run, its fatal messages
        /// copied into the model's result validity.
        /// </summary>
        public void Solve(Model model)
        {
            StopCompute = false;
            CurrentTime = 0;
            ComputationDateStart = DateStart;
            ComputationDateEnd = DateEnd;

            CheckValidity(model);
            OnStatus(StatusLoad);
            if (model.ModelValidity.IsFatal)
            {
                model.ResultValidity.Messages.Clear();
                model.ResultValidity.Messages.AddRange(model.ModelValidity.Messages.Where(m => m.Category == ValidMessage.MessageCategoryEnum.Fatal));
                OnStatus("Model is not valid");
                return;
            }

            foreach (var ho in model.Objects.GetAllActiveHydroObjectWithDatabase()) ho.LoadDatabaseInput(dt);
            foreach (var ho in model.Objects.GetAllActiveHydroObjectInitialTimes()) ho.SetInitialTime(DateStart);

            int steps = (int)Math.Ceiling((DateEnd - DateStart).TotalSeconds / dt);
            int ratio = (int)Math.Round(dtSave / dt);
            savedDtSave = dtSave;
            model.PrepareComputation(dt, dtSave, steps / ratio + 1);
            var order = new Dictionary<Model, List<HydroObject>>();
            OrderObjects(model, order);
            SavedTimes.Clear();

            OnStatus("Computing...");
            int percent = -1;
            for (int i = 0; i <= steps && !StopCompute; i++)
            {
                CurrentTime = i * dt;
                DateTime date = DateStart.AddSeconds(CurrentTime);
                // The snow reset of the settings: on its day and month at 00:00, the snow models start again from their initial states.
                if (Settings.ResetHsnow && date.Day == Settings.DayReset && date.Month == Settings.MonthReset && date.TimeOfDay == TimeSpan.Zero)
                {
                    foreach (var ho in model.Objects.GetAllActiveHydroObjectToReset()) ho.ResetOutputs();
                }
                Compute(model, order);
                if (i % ratio == 0)
                {
                    model.SaveStep();
                    SavedTimes.Add(DateStart.AddSeconds(CurrentTime));
                }

                model.AdvanceTime();
                if (100 * i / Math.Max(steps, 1) != percent)
                {
                    percent = 100 * i / Math.Max(steps, 1);
                    SolverProgressChanged?.Invoke(this, new SolverProgressEventArgs(percent));
                }
            }

            model.EndComputation();
            model.ResizeResults();
            model.CheckResultValidity();
            HasBeenSolved = true;
            OnStatus(StopCompute ? "Simulation stopped" : "Simulation completed");
            SolverUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes results loaded from a dataset as the results of a run at these saved times, so that
        /// they can be used for a hot start like simulated ones.
        /// </summary>
        internal void SetLoadedResults(DateTime[] times)
        {
            SavedTimes.Clear();
            SavedTimes.AddRange(times);
            HasBeenSolved = times.Length > 1;
            if (!HasBeenSolved) return;
            ComputationDateStart = times[0];
            ComputationDateEnd = times[times.Length - 1];
            savedDtSave = (times[1] - times[0]).TotalSeconds;
        }

        /// <summary>
        /// Sets the initial conditions of the model to its results at the date (hot start).
        /// </summary>
        public void SetInitialConditions(Model model, DateTime date)
        {
            if (!HasBeenSolved || !SavedTimes.Any() || date < ComputationDateStart || date > ComputationDateEnd)
            {
                throw new InvalidOperationException(string.Format("No simulation results on {0} to initialize the model", RSApplication.ToInvariantString(date)));
            }

            model.SetInitialConditionsFromResults((date - SavedTimes[0]).TotalSeconds / savedDtSave);
            InitializationDate = date;
            SolverUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Orders the active objects of each model along its links (Kahn's algorithm); an object
        /// in a loop takes the remaining object first in the model.
        /// </summary>
        private static void OrderObjects(Model model, Dictionary<Model, List<HydroObject>> order)
        {
            var objects = model.Objects.Where(o => o.IsActive).ToList();
            var links = model.Links.Where(l => l.UpObject != l.DownObject && objects.Contains(l.UpObject) && objects.Contains(l.DownObject)).ToList();
            var incoming = objects.ToDictionary(o => o, o => links.Count(l => l.DownObject == o));
            var list = new List<HydroObject>();
            while (objects.Any())
            {
                var next = objects.FirstOrDefault(o => incoming[o] == 0) ?? objects[0];
                objects.Remove(next);
                list.Add(next);
                foreach (var link in links.Where(l => l.UpObject == next)) incoming[link.DownObject]--;
                if (next is Model child) OrderObjects(child, order);
            }

            order[model] = list;
        }

        private static void Compute(Model model, Dictionary<Model, List<HydroObject>> order)
        {
            foreach (var ho in order[model])
            {
                ho.GetInputs();
                if (ho is Model child) Compute(child, order);
                else ho.ComputeOutput();
            }
        }

        private void OnStatus(string status)
        {
            SolverStatusChanged?.Invoke(this, new SolverStatusEventArgs(status));
        }

        #endregion

        #region XML

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            var reader = xmlReader.ReadSubtree();
            reader.Read();
            while (reader.Read())
            {
                if (reader.Depth != 1 || !reader.IsStartElement() || reader.IsEmptyElement) continue;
                if (reader.Name == "DataSources")
                {
                    Inputs.Clear();
                    var sourcesReader = reader.ReadSubtree();
                    while (sourcesReader.Read())
                    {
                        if (!sourcesReader.IsStartElement() || sourcesReader.Name != "DataSource") continue;
                        var dataSource = new DataSource();
                        dataSource.Read(sourcesReader);
                        Inputs.Add(dataSource);
                    }

                    sourcesReader.Close();
                    continue;
                }

                var element = reader.Name;
                if (!reader.Read()) break;
                switch (element)
                {
                    case "DateStart": DateStart = RSApplication.DateFromInvariantString(reader.Value); break;
                    case "DateEnd": DateEnd = RSApplication.DateFromInvariantString(reader.Value); break;
                    case "dt": dt = RSApplication.DoubleFromInvariantString(reader.Value); break;
                    case "dtSave": dtSave = RSApplication.DoubleFromInvariantString(reader.Value); break;
                    case "DtUnit": Enum.TryParse(reader.Value, out customDtUnit); break;
                    case "DtSaveUnit": Enum.TryParse(reader.Value, out customDtSaveUnit); break;
                }
            }

            reader.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("DateStart", RSApplication.ToInvariantString(DateStart));
            xmlWriter.WriteElementString("DateEnd", RSApplication.ToInvariantString(DateEnd));
            xmlWriter.WriteElementString("dt", RSApplication.ToInvariantString(dt));
            xmlWriter.WriteElementString("dtSave", RSApplication.ToInvariantString(dtSave));
            xmlWriter.WriteElementString("DtUnit", customDtUnit.ToString());
            xmlWriter.WriteElementString("DtSaveUnit", customDtSaveUnit.ToString());
            xmlWriter.WriteStartElement("DataSources");
            foreach (var dataSource in Inputs) dataSource.Write("DataSource", xmlWriter);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        #endregion
    }
}

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// The recorded dates of a simulation.
    /// </summary>
    public class DateTimes : List<DateTime>
    {
        /// <summary>
        /// Describes the time axis beside the results.
        /// </summary>
        public Parameter Parameter { get; } = new Parameter { Name = "Date", Type = RSMinerve.Base.CategoryEnum.DateTime, Unit = RSMinerve.Base.UnitEnum.None };

        public int Counter => Count;

        public DateTime[] GetDateTimes() => ToArray();

        /// <summary>
        /// The dates as OLE Automation values.
        /// </summary>
        public double[] Values => this.Select(d => d.ToOADate()).ToArray();
    }
}
