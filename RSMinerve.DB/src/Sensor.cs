/*
 * Models one measured time series: a key, name, category, unit and interpolation mode around a
 * TimeSeriesData of date/value points. Setters go through SetProperty and mark the sensor dirty
 * only on a real change, and IsDirty also picks up the points' own dirty flag. Integration,
 * averaging and cloning build on Interpolate. Interpolate uses the series' cached-search
 * interpolators, so these calls also move the series' search position. Conversion methods map
 * values to meters per second or degrees Celsius, and the clipboard methods exchange points as
 * tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using RSMinerve.Base;
using RSMinerve.Base.Interfaces;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace RSMinerve.DB
{
    public class Sensor : BindableBase, IIsDirty, IDisposable
    {
        private bool isDirty;

        [NonSerialized] private CategoryEnum category;
        private UnitEnum unit;
        private string name;
        private InterpolationModeEnum interpolationMode;

        public Sensor(string name, CategoryEnum category, UnitEnum unit, InterpolationModeEnum interpolationMode)
        {
            this.name = name;
            this.category = category;
            this.unit = unit;
            this.interpolationMode = interpolationMode;
            // Each new sensor gets a fresh GUID string as Key. The Clone methods copy it, so a
            // clone shares the original's key.
            Key = Guid.NewGuid().ToString();
            Points = new TimeSeriesData();
        }

        public Sensor() : this("New Sensor", CategoryEnum.Undefined, UnitEnum.Undefined, InterpolationModeEnum.Linear) { }

        public Sensor(string name, CategoryEnum category, UnitEnum unit) : this(name, category, unit, InterpolationModeEnum.Linear) { }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SeriesTypeEnum Type { get; set; }

        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set { if (SetProperty(ref name, value)) IsDirty = true; }
        }

        [JsonProperty("category")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CategoryEnum Category
        {
            get => category;
            set
            {
                if (!SetProperty(ref category, value)) return;
                IsDirty = true;
                // Assigning through Unit rather than the field means an invalid unit is reset with
                // its own change notification and dirty mark.
                if(!CategoryUnits.Units(category).Contains(unit)) Unit = UnitEnum.Undefined;
            }
        }

        [JsonProperty("Unit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public UnitEnum Unit
        {
            get => unit;
            set { if (SetProperty(ref unit, value)) IsDirty = true; }
        }

        [JsonProperty("interpolation_mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public InterpolationModeEnum InterpolationMode
        {
            get => interpolationMode;
            set { if (SetProperty(ref interpolationMode, value)) IsDirty = true; }
        }

        [XmlIgnore]
        [JsonProperty("values")]
        [JsonConverter(typeof(TimeSeriesDataToJsonConverter))]
        public TimeSeriesData Points { get; }

        [XmlIgnore]
        [JsonIgnore]
        public DateTime FirstDate => Points.Count > 0 ? Points.Keys[0] : DateTime.MaxValue;
        [XmlIgnore]
        [JsonIgnore]
        public DateTime LastDate => Points.Count > 0 ? Points.Keys[Points.Count - 1] : DateTime.MinValue;

        [XmlIgnore]
        [JsonIgnore]
        public double Average => AverageCalculation(FirstDate, LastDate);

        [XmlIgnore]
        [JsonIgnore]
        public double Sum => Integrate(FirstDate, LastDate);

        public void SetPoints(TimeSeriesData points)
        {
            // Points is get-only, so the existing instance is emptied and refilled. The source has
            // unique keys, so adding into the empty series cannot collide.
            Points.Clear();
            Points.AddRange(points);
            IsDirty = true;
            // These derived values read Points, whose changes are not reported by the sensor, so
            // they are announced here.
            OnPropertyChanged(() => FirstDate);
            OnPropertyChanged(() => LastDate);
            OnPropertyChanged(() => Average);
            OnPropertyChanged(() => Sum);
        }

        public void CopyPoints()
        {

            // Writes one line per point as an invariant date, a tab and an invariant value, the
            // form that PastePoints reads back.
            var sb = new StringBuilder();
            foreach (var p in Points)
            {
                sb.Append(RSApplication.ToInvariantString(p.Key));
                sb.Append("\t");
                sb.AppendLine(RSApplication.ToInvariantString(p.Value));
            }
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetText(sb.ToString());
        }

        public void PastePoints()
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                throw new InvalidOperationException("Clipboard is empty");
            }

            try
            {

                var separators = new[] { '\t', Convert.ToChar(";") };
                // Newlines are dropped and the text is split on carriage returns, so CRLF text
                // yields one entry per line.
                var stringData = System.Windows.Clipboard.GetText().Replace("\n", "").Split('\r');
                var points = new TimeSeriesData();
                foreach (var pair in stringData)
                {
                    var components = pair.Split(separators);
                    // Entries with fewer than two tab- or semicolon-separated fields, such as
                    // blank lines, are skipped, and extra fields are ignored. A repeated date
                    // overwrites the earlier value through TimeSeriesData.Add.
                    if (components.Length > 1)
                    {
                        points.Add(RSApplication.DateFromInvariantString(components[0]), RSApplication.SingleFromInvariantString(components[1]));
                    }
                }
                // Parsing fills a fresh series first, so a parse error leaves the existing points
                // untouched. Any error is rethrown with the original as its inner exception.
                SetPoints(points);
            }
            catch (Exception ex3)
            {
                throw new InvalidOperationException("Paste failed", ex3);
            }
        }

        public void DeletePoints()
        {
            // The sensor becomes dirty through Points.IsDirty, but unlike SetPoints this raises no
            // notifications for the derived values.
            Points.Clear();
        }

        public void Merge(Sensor sensorMerge)
        {
            if (sensorMerge == null) throw new ArgumentNullException(nameof(sensorMerge));

            // First and Last throw InvalidOperationException when sensorMerge has no points.
            var fromDateMerge = sensorMerge.Points.Dates.First();
            var toDateMerge = sensorMerge.Points.Dates.Last();

            // The dates are copied because Remove changes the key list being enumerated.
            var dates = Points.Dates.ToList();
            foreach (var d in dates)
            {
                // Both ends are inclusive. Example: own days 1 to 5 merged with days 2 to 4 drops
                // days 2, 3 and 4 and keeps days 1 and 5.
                if (d.CompareTo(fromDateMerge) >= 0 && d.CompareTo(toDateMerge) <= 0)
                {
                    Points.Remove(d);
                }
            }
            // AddRange throws on an existing key, but every merged key lies inside the span just
            // emptied.
            Points.AddRange(sensorMerge.Points);
            IsDirty = true;
            OnPropertyChanged(() => FirstDate);
            OnPropertyChanged(() => LastDate);
            OnPropertyChanged(() => Average);
            OnPropertyChanged(() => Sum);
        }

        /// <summary>
        /// Builds dataClip, the series cut to [fromDate, toDate] with interpolated or held end
        /// points, and integrates it by the interpolation mode. The result is in value-seconds, and
        /// 0 for an empty series.
        /// </summary>
        public float Integrate(DateTime fromDate, DateTime toDate)
        {
            var dataClip = new List<KeyValuePair<DateTime, float>>();

            if (Points.Count > 0)
            {
                if (fromDate < Points.Dates[0])
                    dataClip.Add(new KeyValuePair<DateTime, float>(fromDate, Points.Values[0]));
                {
                    var effectiveStart = fromDate < Points.Dates[0];
                    foreach (var data in Points)
                    {
                        // The first point strictly after fromDate triggers an interpolated point
                        // at fromDate, so a point exactly at fromDate is covered by that
                        // interpolated point.
                        if (!effectiveStart && data.Key > fromDate)
                        {
                                dataClip.Add(new KeyValuePair<DateTime, float>(fromDate, Interpolate(fromDate)));
                                effectiveStart = true;
                        }

                        // Each point at or after toDate becomes an interpolated point at toDate.
                        // These repeats span zero seconds and add nothing.
                        if (effectiveStart)
                            dataClip.Add(data.Key < toDate ? data : new KeyValuePair<DateTime, float>(toDate, Interpolate(toDate)));
                    }

                    // Past the last point, the last value is held constant up to toDate.
                    if (toDate > Points.Dates[Points.Count - 1])
                        dataClip.Add(new KeyValuePair<DateTime, float>(toDate, Points.Values[Points.Count - 1]));
                }

                double integratedValue = 0;

                // Example: points at 0 s (value 2) and 10 s (value 4), integrated from 0 to 10,
                // give dataClip (0,2),(10,4). Linear gives (2+4)/2*10 = 30, ConstantAfter gives
                // 2*10 = 20, and ConstantBefore gives 4*10 = 40.
                switch (interpolationMode)
                {
                    case InterpolationModeEnum.ConstantBefore:
                        {
                            // Start from 1 because, sensor value at index i, is valid from date index i-1
                            for (var i = 1; i <= dataClip.Count - 1; i++)
                                integratedValue += dataClip[i].Value * (dataClip[i].Key - dataClip[i - 1].Key).TotalSeconds;
                        }
                        break;
                    case InterpolationModeEnum.ConstantAfter:
                        {
                            // Start to 0 because, sensor value at index i, is valid from date index i
                            for (var i = 0; i <= dataClip.Count - 2; i++) // ignore the last point
                                integratedValue += dataClip[i].Value * (dataClip[i + 1].Key - dataClip[i].Key).TotalSeconds;
                        }
                        break;
                    case InterpolationModeEnum.Linear:
                        {
                            for (var i = 0; i <= dataClip.Count - 2; i++)
                                integratedValue += (dataClip[i].Value + dataClip[i + 1].Value) / 2 * (dataClip[i + 1].Key - dataClip[i].Key).TotalSeconds;
                        }
                        break;
                }

                return (float)integratedValue;
            }
            return 0;
        }


        /// <summary>
        /// For precipitation in mm/h, dividing the value-seconds by 3,600,000 yields meters.
        /// </summary>
        public double IntegrateAndConvert(DateTime fromDate, DateTime toDate)
        {
            return ConvertToRsUnits(Integrate(fromDate, toDate));
        }

        public double AverageCalculation(DateTime fromDate, DateTime toDate)
        {
            // A zero-length range would divide by zero, so it uses the value at that instant
            // instead.
            if (!(toDate == fromDate))
                return Integrate(fromDate, toDate) / (toDate - fromDate).TotalSeconds;
            else
                return Interpolate(fromDate);
        }

        /// <summary>
        /// Each call updates the series' cached segment index, so calls with increasing dates
        /// resume the search where the last call ended. An unknown mode gives 0.
        /// </summary>
        public float Interpolate(DateTime dateTime)
        {
            switch (interpolationMode)
            {
                case InterpolationModeEnum.Linear:
                    return Points.InterpolateLinearWithLastId(dateTime);
                case InterpolationModeEnum.ConstantAfter:
                    return Points.InterpolateConstantAfterWithLastId(dateTime);
                case InterpolationModeEnum.ConstantBefore:
                    return Points.InterpolateConstantBeforeWithLastId(dateTime);
                default:
                    return 0;
            }
        }

        public float InterpolateAndConvert(DateTime dateTime)
        {
            switch (interpolationMode)
            {
                case InterpolationModeEnum.Linear:
                    return ConvertToRsUnits(Points.InterpolateLinearWithLastId(dateTime));
                case InterpolationModeEnum.ConstantAfter:
                    return ConvertToRsUnits(Points.InterpolateConstantAfterWithLastId(dateTime));
                case InterpolationModeEnum.ConstantBefore:
                    return ConvertToRsUnits(Points.InterpolateConstantBeforeWithLastId(dateTime));
                default:
                    return 0;
            }
        }

        public Sensor Clone()
        {
            // Category is set before Unit because the Category setter may reset the unit; setting
            // Unit afterwards restores it. These setters can leave the clone marked dirty.
            var clone = new Sensor
            {
                Name = name,
                Category = category,
                Unit = unit,
                InterpolationMode = interpolationMode,
                Key = Key
            };

            foreach (var point in Points)
                clone.Points.Add(point.Key, point.Value);

            return clone;
        }

        public Sensor Clone(DateTime fromDate)
        {
            var clone = new Sensor
            {
                Name = name,
                Category = category,
                Unit = unit,
                InterpolationMode = interpolationMode,
                Key = Key
            };

            // The clone starts with an interpolated point at fromDate, followed by the original
            // points strictly after it.
            clone.Points.Add(fromDate, Interpolate(fromDate));

            foreach (var point in Points)
            {
                if (point.Key > fromDate)
                    clone.Points.Add(point.Key, point.Value);
            }

            return clone;
        }

        public Sensor Clone(DateTime fromDate, DateTime toDate)
        {
            var clone = new Sensor
            {
                Name = name,
                Category = category,
                Unit = unit,
                InterpolationMode = interpolationMode,
                Key = Key
            };

            // Example: points at 0, 5, 10 and 15 s cloned for 3 to 12 s give 3 (interpolated), 5,
            // 10 and 12 (interpolated).
            clone.Points.Add(fromDate, Interpolate(fromDate));

            // bBefore stays true until the first point strictly between fromDate and toDate is
            // found. After that, only toDate is checked.
            var bBefore = true;
            foreach (var point in Points)
            {
                if (bBefore)
                {
                    if (point.Key > fromDate)
                    {
                        if (point.Key < toDate)
                        {
                            bBefore = false;
                            clone.Points.Add(point.Key, point.Value);
                        }
                    }
                }
                else
                {
                    if (point.Key < toDate)
                        clone.Points.Add(point.Key, point.Value);
                }
            }

            // When toDate equals fromDate this replaces the start point, because
            // TimeSeriesData.Add overwrites an existing key.
            clone.Points.Add(toDate, Interpolate(toDate));

            return clone;
        }

        /// <summary>
        /// Precipitation and ETP go through ConvertToMetersPerSecond and Temperature through
        /// ConvertToCelsius. All other categories pass through unchanged.
        /// </summary>
        public float ConvertToRsUnits(float value)
        {
            switch (category)
            {
                case CategoryEnum.Precipitation:
                    return ConvertToMetersPerSecond(value);
                case CategoryEnum.ETP:
                    return ConvertToMetersPerSecond(value);
                case CategoryEnum.Temperature:
                    return ConvertToCelsius(value);
                case CategoryEnum.Undefined:
                    return value;

                default:
                    return value;
            }
        }

        /// <summary>
        /// For example, 212 °F gives (212 - 32) * 5 / 9 = 100 °C. Any unit not listed gives 0.
        /// </summary>
        public float ConvertToCelsius(float value)
        {
            switch (unit)
            {
                case UnitEnum.Kelvin: return (float)(value - 273.15);
                case UnitEnum.DegreeFarenheit: return (float)((value - 32) * 5.0 / 9.0);
                case UnitEnum.DegreeCelsius: return value;
                default: return 0;
            }
        }

        /// <summary>
        /// Divides by the unit's length in seconds times 1000 mm per meter: both 3.6 mm/h and 86.4
        /// mm/day give 1e-6 m/s. Other units give 0.
        /// </summary>
        public float ConvertToMetersPerSecond(float value)
        {
            switch (unit)
            {
                case UnitEnum.MillimetersPerHour: return value / 3600000f;
                case UnitEnum.MillimetersPerDay: return value / 86400000f;
                case UnitEnum.MillimetersPer10Minutes: return value / 600000f;
                case UnitEnum.MetersPerSecond: return value;
                default: return 0;
            }
        }

        #region IsDirty managment
        [XmlIgnore]
        [JsonIgnore]
        public bool IsDirty
        {
            get
            {
                if (isDirty) return true;
                if (Points.IsDirty)
                {
                    isDirty = true;
                    return true;
                }
                return false;
            }

            set
            {
                isDirty = value;
                if (!isDirty)
                {
                    Points.IsDirty = false;
                }
            }
        }
        #endregion IsDirty managment

        #region ChangeTracking

        public void PointsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            IsDirty = true;
        }
        #endregion ChangeTracking
        #region IDisposable

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeat calls do nothing. The points are cleared on both the Dispose
            // path and the finalizer path.
            if (disposed) return;

            if (disposing)
            {
                // Free managed ressources
            }

            Points.Clear();

            disposed = true;
        }

        ~Sensor()
        {
            Dispose(false);
        }

        #endregion IDisposable
    }
}
