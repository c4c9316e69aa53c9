/*
 * Holds the model-wide simulation settings in static state: spatial interpolation method, site
 * latitude and longitude, evapotranspiration method and default value, the recording-step
 * averaging flag and the preferred display unit for each value category. Values come from the
 * application's stored defaults (ApplyDefaultSettings, SaveAsDefaultSettings) or from a model XML
 * element (Read, Write). The instance methods only move data in and out of the shared statics.
 * Setting the latitude or longitude rounds both coordinates and reloads a twelve-month global
 * radiation table from an embedded text resource, which GetRadiation then serves by month.
 */
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;

namespace RSMinerve.RS
{
    /// <summary>
    /// Every instance shares the same static values, so creating one or calling Read on one changes
    /// the settings seen by all code.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Backing field that SetMonthlyRadiations rounds to a whole degree in place, so the public
        /// getter may not return the exact value last set.
        /// </summary>
        static double latitude = 46;

        static double longitude = 0;

        /// <summary>
        /// Twelve values, January first, filled by SetMonthlyRadiations; stays null until a lookup
        /// with coordinates in range completes.
        /// </summary>
        static double[] monthlyRadiation;

        /// <summary>
        /// Constructing an instance resets all static settings to the stored defaults, discarding
        /// any values loaded earlier.
        /// </summary>
        public Settings()
        {
            ApplyDefaultSettings();
        }

        /// <summary>
        /// Replaced as a whole by ApplyDefaultSettings and then updated entry by entry by Read.
        /// </summary>
        public static Dictionary<CategoryEnum, UnitEnum> PreferenceUnits { get; private set; }

        public static SpatialInterpolationMethod SpatialInterpolationMethod { get; set; }

        /// <summary>
        /// The setter triggers a radiation table reload, so setting 46.7 leaves Latitude at 47
        /// afterwards.
        /// </summary>
        public static double Latitude
        {
            get { return latitude; }
            set
            {
                latitude = value;
                SetMonthlyRadiations();
            }
        }

        public static double Longitude
        {
            get { return longitude; }
            set
            {
                longitude = value;
                SetMonthlyRadiations();
            }
        }

        public static ETPMethod ETPMethod { get; set; }

        public static double DefaultETP { get; set; }

        /// <summary>
        /// monthIndex is one-based: 1 reads element 0 (January) and 12 reads element 11; other
        /// values fall outside the array.
        /// </summary>
        public static double GetRadiation(int monthIndex)
        {
            if (monthlyRadiation == null)
                SetMonthlyRadiations();
            return monthlyRadiation[monthIndex - 1];
        }

        public static bool AverageOverRecordingTimeStep { get; set; }

        public static int DayReset { get; set; }

        public static int MonthReset { get; set; }

        public static bool ResetHsnow { get; set; }

        /// <summary>
        /// Each stored enum text that fails to parse leaves the current value unchanged rather than
        /// resetting it.
        /// </summary>
        public static void ApplyDefaultSettings()
        {
            if (Enum.TryParse(Properties.Settings.Default.SpatialInterpolationMethod, out SpatialInterpolationMethod method))
                SpatialInterpolationMethod = method;

            // Each setter reloads the radiation table, so it is loaded twice here, the first time
            // still with the previous longitude.
            Latitude = Properties.Settings.Default.Latitude;
            Longitude = Properties.Settings.Default.Longitude;

            if (Enum.TryParse(Properties.Settings.Default.ETPMethod, out ETPMethod etpMethod))
                ETPMethod = etpMethod;
            DefaultETP = Properties.Settings.Default.DefaultETP;

            AverageOverRecordingTimeStep = Properties.Settings.Default.AverageOverRecordingTimeStep;

            // Start from a fresh SI table so every category has a unit, then let stored lines
            // override single entries.
            PreferenceUnits = GetSIUnits();
            if (Properties.Settings.Default.PreferenceUnits != null)
            {
                foreach (string line in Properties.Settings.Default.PreferenceUnits)
                {
                    // Stored lines have the form "Category Unit", for example "Flow
                    // CubicFootPerSecond"; lines that don't split into exactly two parts, or whose
                    // parts aren't enum members, are skipped.
                    var lines = line.Split(' ');
                    if (lines.Length != 2)
                        continue;
                    if (!Enum.TryParse(lines[0], out CategoryEnum category) || !Enum.TryParse(lines[1], out UnitEnum unit))
                        continue;
                    if (PreferenceUnits.ContainsKey(category))
                        PreferenceUnits[category] = unit;
                    else
                        PreferenceUnits.Add(category, unit);
                }
            }
        }

        /// <summary>
        /// Writes the current statics back to the application settings and persists them, so the
        /// next ApplyDefaultSettings restores them.
        /// </summary>
        public static void SaveAsDefaultSettings()
        {
            Properties.Settings.Default.SpatialInterpolationMethod = SpatialInterpolationMethod.ToString();
            Properties.Settings.Default.Latitude = Latitude;
            Properties.Settings.Default.Longitude = Longitude;
            Properties.Settings.Default.ETPMethod = ETPMethod.ToString();
            Properties.Settings.Default.DefaultETP = DefaultETP;

            Properties.Settings.Default.AverageOverRecordingTimeStep = AverageOverRecordingTimeStep;

            // Each entry becomes "Key Value" with a single space, the format ApplyDefaultSettings
            // splits on.
            StringCollection stringCollection = new StringCollection();
            foreach (KeyValuePair<CategoryEnum, UnitEnum> item in PreferenceUnits)
                stringCollection.Add(string.Format("{0} {1}", item.Key, item.Value));

            Properties.Settings.Default.PreferenceUnits = stringCollection;

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns a new dictionary each call, so the caller may modify it without affecting later
        /// calls.
        /// </summary>
        public static Dictionary<CategoryEnum, UnitEnum> GetSIUnits()
        {
            Dictionary<CategoryEnum, UnitEnum> defaultUnit = new Dictionary<CategoryEnum, UnitEnum>()
            {
                { CategoryEnum.Surface, UnitEnum.SquaredKilometers },
                { CategoryEnum.Altitude, UnitEnum.MetersAboveSeaLevel },
                { CategoryEnum.Precipitation, UnitEnum.MillimetersPerHour },
                { CategoryEnum.Temperature, UnitEnum.DegreeCelsius },
                { CategoryEnum.Velocity, UnitEnum.MetersPerSecond },
                { CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond },
                { CategoryEnum.CumulativePrecipitation, UnitEnum.Millimeters },
                { CategoryEnum.Length, UnitEnum.Kilometers },
                { CategoryEnum.Height, UnitEnum.Meters },
                { CategoryEnum.Percentage, UnitEnum.Percent },
                { CategoryEnum.Time, UnitEnum.Seconds },
                { CategoryEnum.Volume, UnitEnum.CubicMeters },
                { CategoryEnum.Energy, UnitEnum.Megawatthour },
                { CategoryEnum.Power, UnitEnum.Megawatt },
                { CategoryEnum.Radiance, UnitEnum.WattPerSquaredMeter },
                { CategoryEnum.ETP, UnitEnum.MillimetersPerDay },
                { CategoryEnum.Quantity, UnitEnum.None },
            };

            return defaultUnit;
        }

        /// <summary>
        /// Covers the same seventeen categories as GetSIUnits, so switching tables never leaves a
        /// category without a unit.
        /// </summary>
        public static Dictionary<CategoryEnum, UnitEnum> GetUSCustomaryUnits()
        {
            Dictionary<CategoryEnum, UnitEnum> defaultUnit = new Dictionary<CategoryEnum, UnitEnum>()
            {
                { CategoryEnum.Surface, UnitEnum.Acre },
                { CategoryEnum.Altitude, UnitEnum.FeetAboveSeaLevel },
                { CategoryEnum.Precipitation, UnitEnum.InchPerHour },
                { CategoryEnum.Temperature, UnitEnum.DegreeFarenheit },
                { CategoryEnum.Velocity, UnitEnum.MetersPerSecond },
                { CategoryEnum.Flow, UnitEnum.CubicFootPerSecond },
                { CategoryEnum.CumulativePrecipitation, UnitEnum.Inch },
                { CategoryEnum.Length, UnitEnum.Mile },
                { CategoryEnum.Height, UnitEnum.Foot },
                { CategoryEnum.Percentage, UnitEnum.Percent },
                { CategoryEnum.Time, UnitEnum.Seconds },
                { CategoryEnum.Volume, UnitEnum.AcreFoot },
                { CategoryEnum.Energy, UnitEnum.Megawatthour },
                { CategoryEnum.Power, UnitEnum.Megawatt },
                { CategoryEnum.Radiance, UnitEnum.WattPerSquaredMeter },
                { CategoryEnum.ETP, UnitEnum.InchPerDay },
                { CategoryEnum.Quantity, UnitEnum.None },
            };

            return defaultUnit;
        }

        /// <summary>
        /// Scans the embedded table for the header line, then for the first row whose latitude and
        /// longitude equal the rounded coordinates, and stores that row's twelve monthly values.
        /// </summary>
        static void SetMonthlyRadiations()
        {
            double[] radiations = new double[12];

            // Out-of-range coordinates return before any change, leaving the previous table and
            // the unrounded fields as they are.
            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
                return;

            // Rows are keyed by whole degrees; Math.Round uses banker's rounding, so 46.5 becomes
            // 46 and 47.5 becomes 48.
            latitude = Math.Round(latitude);
            longitude = Math.Round(longitude);

            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(Resources.GlobalRadiation);
                Stream stream = new MemoryStream(byteArray);

                //Read the global radiation monthly table.
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    do
                    {
                        line = reader.ReadLine();
                        // Everything before this header line is skipped; if it is never found, or
                        // is the last line, no row is read and the table becomes all zeros.
                        if (line != null && line.Contains("Lat Lon Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec Ann"))
                            break;
                    }
                    while (!reader.EndOfStream);

                    if (!reader.EndOfStream)
                    {
                        char[] separators = new char[] { ' ' };
                        do
                        {
                            line = reader.ReadLine();
                            if (line != null)
                            {
                                // Splitting on single spaces keeps empty entries, so the columns
                                // line up only when values are separated by exactly one space.
                                string[] values = line.Split(separators);
                                // At least fourteen fields are required: latitude, longitude and
                                // the twelve months; the trailing annual column is not used.
                                if (values.Length >= 14 && Math.Abs(values[0].DoubleFromInvariantString() - latitude) < 0.0001 && Math.Abs(values[1].DoubleFromInvariantString() - longitude) < 0.0001)
                                {
                                    for (int i = 0; i <= 11; i++)
                                        radiations[i] = values[i + 2].DoubleFromInvariantString();
                                    break;
                                }
                            }
                        }
                        while (!reader.EndOfStream);
                    }
                }
                // Reached even when no row matched, in which case every month is zero; only an
                // exception skips this assignment and keeps the old table.
                monthlyRadiation = radiations;
            }
            catch { }
        }

        /// <summary>
        /// Expects the reader on the settings element; each recognized child overwrites one static
        /// value, and absent or unrecognized children leave the current values.
        /// </summary>
        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement)
                return;

            XmlReader treeReader = xmlReader.ReadSubtree();
            // The subtree reader starts before the root, so this first read puts it on the
            // settings element itself and the loop below sees only its descendants.
            treeReader.Read(); // Once on myself.

            while (treeReader.Read())
            {
                if (!treeReader.IsStartElement()) continue;
                // Empty elements carry no text, so they are skipped and keep the current value.
                if (treeReader.IsEmptyElement) continue;
                switch (treeReader.Name)
                {
                    case "SpatialInterpolationMethod":
                        if (treeReader.IsEmptyElement)
                            break;

                        // Moves from the start tag to the next node, normally the text whose Value
                        // holds the setting.
                        if (treeReader.Read())
                        {
                            if (Enum.TryParse<SpatialInterpolationMethod>(treeReader.Value, out SpatialInterpolationMethod method))
                                SpatialInterpolationMethod = method;
                        }
                        continue;
                    case "Latitude":
                        if (treeReader.IsEmptyElement)
                            break;
                        if (treeReader.Read())
                        {
                            // Goes through the property setter, so the value is rounded and the
                            // radiation table reloaded as soon as it is read.
                            Latitude = treeReader.Value.DoubleFromInvariantString();
                        }
                        continue;
                    case "Longitude":
                        if (treeReader.IsEmptyElement)
                            break;
                        if (treeReader.Read())
                        {
                            Longitude = treeReader.Value.DoubleFromInvariantString();
                        }
                        continue;
                    case "ETPMethod":
                        if (treeReader.IsEmptyElement)
                            break;

                        if (treeReader.Read())
                        {
                            if (Enum.TryParse<ETPMethod>(treeReader.Value, out ETPMethod method))
                                ETPMethod = method;
                        }
                        continue;
                    case "DefaultETP":
                        if (treeReader.IsEmptyElement)
                            break;

                        if (treeReader.Read())
                        {
                            DefaultETP = treeReader.Value.DoubleFromInvariantString();
                        }
                        continue;
                    case "AverageOverRecordingTimeStep":
                        if (treeReader.IsEmptyElement)
                            break;

                        if (treeReader.Read())
                        {
                            // Accepts "True" or "False" in any letter case, matching the text
                            // Write produces.
                            AverageOverRecordingTimeStep = Convert.ToBoolean(treeReader.Value);
                        }
                        continue;
                    case "Units":
                        if (treeReader.IsEmptyElement)
                            break;
                        // A nested subtree reader keeps the reading of unit entries from running
                        // past the end of the Units element.
                        XmlReader reader = treeReader.ReadSubtree();
                        reader.Read();

                        while (reader.Read())
                        {
                            if (!reader.IsStartElement()) continue;
                            if (reader.IsEmptyElement) continue;

                            // Element names were encoded by Write with XmlConvert.EncodeName and
                            // are decoded back to the category name before parsing.
                            string name = XmlConvert.DecodeName(reader.Name);
                            if (!Enum.TryParse(name, out CategoryEnum category) || category == CategoryEnum.None)
                                continue;

                            if (!reader.Read())
                                continue;

                            if (Enum.TryParse(reader.Value, out UnitEnum unit))
                            {
                                try
                                {
                                    // The indexer replaces an existing entry or adds a new one.
                                    PreferenceUnits[category] = unit;
                                }
                                catch (Exception) { }
                            }
                        }
                        // Closing the nested reader leaves treeReader on the end of the Units
                        // element, so the outer loop resumes after it.
                        reader.Close();
                        continue;
                }
            }

            treeReader.Close();
        }


        /// <summary>
        /// Writes a named element holding one child per setting and a Units child with one element
        /// per category, in the form Read expects.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);

            xmlWriter.WriteElementString("SpatialInterpolationMethod", SpatialInterpolationMethod.ToString());
            // Writes the rounded field values, which are what the properties return.
            xmlWriter.WriteElementString("Latitude", latitude.ToInvariantString());
            xmlWriter.WriteElementString("Longitude", longitude.ToInvariantString());
            xmlWriter.WriteElementString("ETPMethod", ETPMethod.ToString());
            xmlWriter.WriteElementString("DefaultETP", DefaultETP.ToInvariantString());

            xmlWriter.WriteElementString("AverageOverRecordingTimeStep", AverageOverRecordingTimeStep.ToString());

            xmlWriter.WriteStartElement("Units");
            foreach (KeyValuePair<CategoryEnum, UnitEnum> item in PreferenceUnits)
            {
                // Category names are encoded so that each forms a valid XML element name; Read
                // decodes them.
                xmlWriter.WriteElementString(XmlConvert.EncodeName(item.Key.ToString()), item.Value.ToString());
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }
    }
}
