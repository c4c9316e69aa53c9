/*
 * Maps object kinds to new hydro object instances and groups kinds into fixed lists. The
 * enum-based Create only constructs an object. The string-based overload reads a type name line
 * from a text stream, builds the matching object, and then lets that object read the rest of its
 * record from the same stream, so the reader must be positioned at the start of a record. Both
 * overloads throw InvalidOperationException for a kind they have no case for. The lists are built
 * once and handed out as mutable List instances, so a caller that edits one changes it for every
 * other user.
 */
using System.IO;

namespace RSMinerve.RS.HydroObjects.Base
{
    public static class HydroObjectFactory
    {
        /// <summary>
        /// Runs once before any member is first used, so the lists are never null when read. A kind
        /// may sit in more than one list: Planner is in both InfrastructureObjects and
        /// DebuggingObject, and HBV92 is in both HydrologyObjects and DebuggingObject.
        /// </summary>
        static HydroObjectFactory()
        {
            HydrologyObjects = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.Station, ObjectsType.SnowSD, ObjectsType.SWMM, ObjectsType.GSM, ObjectsType.SOCONT, ObjectsType.HBV92, ObjectsType.GR4J, ObjectsType.SAC, ObjectsType.SCS };
            RiverObjects = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.LagTime, ObjectsType.Kinematic, ObjectsType.MuskingumCunge, ObjectsType.StVenant };
            StandardObjects = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.Junction, ObjectsType.TimeSerie, ObjectsType.Source, ObjectsType.Comparator, ObjectsType.Model, ObjectsType.GroupInterface };
            InfrastructureObjects = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.Reservoir, ObjectsType.HQ, ObjectsType.TurbineTS, ObjectsType.TurbineDB, ObjectsType.Hydropower, ObjectsType.Diversion, ObjectsType.Consumer, ObjectsType.StructureEfficiency, ObjectsType.Planner };
            RegulationObjects = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.Sensor, ObjectsType.Regulation, ObjectsType.State };
            DebuggingObject = new System.Collections.Generic.List<ObjectsType>() { ObjectsType.Planner, ObjectsType.HBV92 };
        }

        /// <summary>
        /// The private setters mean only the static constructor assigns these lists. Their contents
        /// can still be changed through the returned reference, and callers see entries in
        /// initializer order.
        /// </summary>
        public static System.Collections.Generic.List<ObjectsType> HydrologyObjects { get; private set; }
        public static System.Collections.Generic.List<ObjectsType> RiverObjects { get; private set; }
        public static System.Collections.Generic.List<ObjectsType> StandardObjects { get; private set; }
        public static System.Collections.Generic.List<ObjectsType> InfrastructureObjects { get; private set; }
        public static System.Collections.Generic.List<ObjectsType> RegulationObjects { get; private set; }
        public static System.Collections.Generic.List<ObjectsType> DebuggingObject { get; private set; }

        /// <summary>
        /// Returns an object carrying only its constructor defaults, with no data read. Each case
        /// maps one enum value to one class. Any other value reaches default and throws, so a new
        /// kind needs a case here before it can be created.
        /// </summary>
        internal static HydroObject Create(ObjectsType type)
        {
            switch (type)
            {
                case ObjectsType.TimeSerie:
                    return new TimeSerie();
                case ObjectsType.Reservoir:
                    return new Reservoir();
                case ObjectsType.HQ:
                    return new HQ();
                case ObjectsType.Diversion:
                    return new Diversion();
                case ObjectsType.Turbine:
                    return new Turbine();
                case ObjectsType.TurbineTS:
                    return new TurbineTS();
                case ObjectsType.TurbineDB:
                    return new TurbineDB();
                case ObjectsType.Junction:
                    return new Junction();
                case ObjectsType.MuskingumCunge:
                    return new MuskingumCunge();
                case ObjectsType.LagTime:
                    return new LagTime();

                case ObjectsType.StVenant:
                    return new StVenant();
                case ObjectsType.Kinematic:
                    return new Kinematic();
                case ObjectsType.Sensor:
                    return new Sensor();
                case ObjectsType.SWMM:
                    return new SWMM();
                case ObjectsType.GR3:
                    return new GR3();
                case ObjectsType.SnowSD:
                    return new SnowSD();
                case ObjectsType.GroupInterface:
                    return new GroupInterface();
                case ObjectsType.Model:
                    return new Model();
                case ObjectsType.Regulation:
                    return new Regulation();
                case ObjectsType.State:
                    return new State();
                case ObjectsType.Station:
                    return new Station();
                case ObjectsType.Source:
                    return new Source();
                case ObjectsType.Comparator:
                    return new Comparator();
                case ObjectsType.SOCONT:
                    return new SOCONT();
                case ObjectsType.GSM:
                    return new GSM();
                case ObjectsType.HBV:
                    return new HBV();
                case ObjectsType.HBV92:
                    return new HBV92();
                case ObjectsType.GR4J:
                    return new GR4J();
                case ObjectsType.SAC:
                    return new SAC();
                case ObjectsType.Consumer:
                    return new Consumer();
                case ObjectsType.Hydropower:
                    return new Hydropower();
                case ObjectsType.StructureEfficiency:
                    return new StructureEfficiency();
                case ObjectsType.Planner:
                    return new Planner();
                case ObjectsType.SCS:
                    return new SCS();
                default:
                    throw new System.InvalidOperationException("The requested object type is not implemented in the class HydroObjectFactory");
            }
        }

        /// <summary>
        /// Reads the line-based text format. The Obsolete attribute turns each use into a
        /// compile-time warning that points to the enum overload.
        /// </summary>
        [System.Obsolete("Create(StreamReader sr) is obsolete, please use Create(ObjectsType type) instead.")]
        internal static HydroObject Create(StreamReader sr)
        {
            // Consumes exactly one line, the type name, which must match a case below exactly,
            // including letter case and spaces. At end of stream ReadLine returns null, which
            // matches no case and ends in the exception below.
            var objectType = sr.ReadLine();

            HydroObject hydroObject = null;
            switch (objectType)
            {
                case "TimeSerie":
                    hydroObject = new TimeSerie();
                    break;
                case "Reservoir":
                    hydroObject = new Reservoir();
                    break;
                case "HQ":
                    hydroObject = new HQ();
                    break;
                case "Diversion":
                    hydroObject = new Diversion();
                    break;
                case "Turbine":
                    hydroObject = new Turbine();
                    break;
                case "TurbineTS":
                    hydroObject = new TurbineTS();
                    break;
                case "Junction":
                    hydroObject = new Junction();
                    break;
                case "MuskingumCunge":
                    hydroObject = new MuskingumCunge();
                    break;
                case "Kinematic":
                    hydroObject = new Kinematic();
                    break;
                // Several spellings map to one class, so records that use an alternative name for
                // a kind, such as Capteur for a sensor, still load.
                case "Sensor":
                case "Capteur":
                    hydroObject = new Sensor();
                    break;
                case "SWMM":
                    hydroObject = new SWMM();
                    break;
                case "GR3":
                    hydroObject = new GR3();
                    break;
                // All four names produce a SnowSD object.
                case "SnowSD":
                case "SnowGSM":
                case "SnowLayer":
                case "BandeNeige":
                    hydroObject = new SnowSD();
                    break;
                case "GroupInterface":
                    hydroObject = new GroupInterface();
                    break;
                case "Model":
                    hydroObject = new Model();
                    break;
                case "Regulation":
                    hydroObject = new Regulation();
                    break;
                case "State":
                    hydroObject = new State();
                    break;
                case "Station":
                    hydroObject = new Station();
                    break;
                case "Source":
                    hydroObject = new Source();
                    break;
                case "Comparator":
                    hydroObject = new Comparator();
                    break;
                case "SOCONT":
                case "Socont":
                    hydroObject = new SOCONT();
                    break;
                case "GSM":
                    hydroObject = new GSM();
                    break;
                case "HBV":
                    hydroObject = new HBV();
                    break;
                case "HBV92":
                    hydroObject = new HBV92();
                    break;
                case "GR4J":
                    hydroObject = new GR4J();
                    break;
                case "SAC":
                    hydroObject = new SAC();
                    break;
                // Four names, one of them containing a space, produce TurbineDB. The plain
                // "Turbine" case above creates a Turbine, not a TurbineDB.
                case "TurbineDB":
                case "Turbine DB":
                case "HPP":
                case "HydroOperation":
                    hydroObject = new TurbineDB();
                    break;
                case "Consumer":
                    hydroObject = new Consumer();
                    break;
                case "Hydropower":
                    hydroObject = new Hydropower();
                    break;
                case "StructureEfficiency":
                    hydroObject = new StructureEfficiency();
                    break;
            }
            // Null here means the name matched no case. At this point only the type line has been
            // consumed.
            if (hydroObject == null)
                throw new System.InvalidOperationException("The requested object type is not implemented in the class HydroObjectFactory");

            // The object reads its own fields right after the type line. Wherever its Read leaves
            // the reader is where the next call to this method expects a type name.
            hydroObject.Read(sr);
            return hydroObject;
        }
    }
}
