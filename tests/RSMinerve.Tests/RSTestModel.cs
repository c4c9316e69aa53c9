using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RSMinerve.Base;
using DatabaseService = RSMinerve.DB.DatabaseService;
using IDatabaseService = RSMinerve.DB.IDatabaseService;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The RS tests share the static Settings, so they run one after another.
    /// </summary>
    [CollectionDefinition("RS")]
    public class RSCollection
    {
    }

    /// <summary>
    /// Builds models the way RSModel does (HydroObjectFactory, Model, RSModel.AddLink) without a
    /// Project, whose constructor loads WPF. Where RS's code needs a Project or an RSModel, they are
    /// made without running their constructors and given the members that code reads.
    /// </summary>
    internal sealed class RSTestModel
    {
        internal static readonly DateTime Start = new DateTime(2020, 1, 1);

        internal Model Model { get; } = new Model { Description = "Basin model" };
        internal Solver Solver { get; } = new Solver { DateStart = Start, DateEnd = Start.AddDays(2), Dt = 3600, DtSave = 3600 };
        internal Station Station { get; private set; }
        internal GR3 GR3 { get; private set; }
        internal Junction Junction { get; private set; }
        internal LagTime Reach { get; private set; }

        static RSTestModel()
        {
            // Fills Settings.PreferenceUnits, which the parameters read.
            new Settings();
        }

        internal static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        /// <summary>
        /// Station → GR3 → Junction → LagTime (2 h), the station reading Data/Basin.dsx.
        /// </summary>
        internal static RSTestModel Basin()
        {
            Settings.SpatialInterpolationMethod = SpatialInterpolationMethod.Thiessen;
            Settings.ETPMethod = ETPMethod.Database;
            Settings.AverageOverRecordingTimeStep = false;

            var m = new RSTestModel();
            m.Station = (Station)m.Add(ObjectsType.Station, "V-Station");
            m.GR3 = (GR3)m.Add(ObjectsType.GR3, "Basin");
            m.GR3.Parameters.Find("HMax").Value = 0.1;
            m.GR3.Parameters.Find("K").Value = 0.05;
            m.Junction = (Junction)m.Add(ObjectsType.Junction, "Junction");
            m.Reach = (LagTime)m.Add(ObjectsType.LagTime, "Reach");
            m.Reach.Parameters.Find("Lag").Value = 7200;
            m.Reach.InitialStates.Find("QIni").Value = 0;
            RSModel.AddLink(m.Model, m.Station, m.GR3);
            RSModel.AddLink(m.Model, m.GR3, m.Junction);
            RSModel.AddLink(m.Model, m.Junction, m.Reach);

            IDatabaseService service = new DatabaseService();
            m.Solver.FindOrCreateDataSource(ObjectsType.Station.ToString()).Dataset = service.LoadDataset(Data("Basin.dsx"));
            return m;
        }

        internal HydroObject Add(ObjectsType type, string description)
        {
            var ho = RSModel.CreateObject(type);
            ho.Description = description;
            Model.Objects.Add(ho, false);
            return ho;
        }

        internal static float[] ResultOf(HydroObject ho, string name) => ho.Results.First(r => r.Parameter.Name == name).GetValues();

        /// <summary>
        /// A Project without its WPF constructor, holding the model and solver.
        /// </summary>
        internal static Project ProjectWithout(Model model, Solver solver)
        {
            var project = (Project)RuntimeHelpers.GetUninitializedObject(typeof(Project));
            typeof(Project).GetProperty("Model").SetValue(project, model);
            typeof(Project).GetProperty("Solver").SetValue(project, solver);
            typeof(Project).GetProperty("Settings").SetValue(project, new Settings());
            typeof(Project).GetProperty("DataSourcesString").SetValue(project, new System.Collections.Generic.List<string>());
            project.FileName = "basin.rsm";
            return project;
        }

        /// <summary>
        /// An RSModel without its constructor (which creates a WPF-bound Project), its active
        /// project set to the given one.
        /// </summary>
        internal static RSModel RSModelWith(Project project)
        {
            var rsModel = (RSModel)RuntimeHelpers.GetUninitializedObject(typeof(RSModel));
            typeof(RSModel).GetField("activeProject", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rsModel, project);
            return rsModel;
        }

        /// <summary>
        /// Calls one of RSModel's private static import methods, which give the ImportResultEnum.
        /// </summary>
        internal static ImportResultEnum Import(string method, Model model, string filename)
        {
            var info = typeof(RSModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (ImportResultEnum)info.Invoke(null, new object[] { model, filename });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
