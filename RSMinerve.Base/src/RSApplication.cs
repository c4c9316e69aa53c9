/*
 * Holds process-wide helpers for turning numbers, dates and time spans into culture-independent
 * text and back, plus path cleanup and date arithmetic. Formatting and parsing go through a
 * writable clone of the invariant culture and a custom DateTimeFormatInfo, both configured once in
 * the static constructor. ReaderVersion and Folder are mutable static state shared by every caller
 * in the process.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Globalization;

namespace RSMinerve.Base
{
    [ComVisible(true)]
    [Description("RSApplication")]
    public sealed class RSApplication
    {
        #region formattazione DateTime numeri

        private static readonly string RegexSearch = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        /// <summary>
        /// Builds one character class from the invalid file-name and path characters, escaped so
        /// that regex metacharacters among them are taken literally; Path supplies the set, so it
        /// follows the platform.
        /// </summary>
        private static readonly Regex Regex = new Regex(string.Format("[{0}]", Regex.Escape(RegexSearch)));
        public static readonly DateTimeFormatInfo DateFormatInfo = new DateTimeFormatInfo();
        /// <summary>
        /// Cloned because CultureInfo.InvariantCulture is read-only; the copy's FirstDayOfWeek can
        /// then be changed without touching the shared instance.
        /// </summary>
        public static readonly CultureInfo InvariantCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        public static string Guid { get; private set; }
        public static double ReaderVersion { get; set; }
        public static string Folder { get; set; }

        public const double Tolerance = 1e-19;
        public const string VersionRSMINERVE = "4.001";
        public const string VersionRSIII = "3.007";
        public const string VersionRSII2 = "1.002";
        public const string VersionRSII = "1.001";
        private const string invariantDateTimeFormat = "dd.MM.yyyy HH:mm:ss";
        private const string invariantDateFormat = "dd.MM.yyyy";
        /// <summary>
        /// Custom TimeSpan formats need escaped colons; hh is only the hours component, so a span
        /// of 1 day 02:03:04 formats as 02:03:04.
        /// </summary>
        private const string invariantTimeFormat = "hh\\:mm\\:ss";
        private const string invariantSingleFormat = "G";
        private const string invariantDoubleFormat = "G";
        private const string sortableDateTimeStringFormat = "yyyyMMddHHmm";

        static RSApplication()
        {
            InvariantCulture.DateTimeFormat.FirstDayOfWeek = DayOfWeek.Monday;
            DateFormatInfo.ShortDatePattern = invariantDateFormat;
            DateFormatInfo.ShortTimePattern = invariantTimeFormat;
            Guid = "3B0C99E8-4766-43dd-83DC-0A7D7F12B8BF";
            ReaderVersion = 4.001;
            Folder = "";
        }

        public static string ToInvariantString(double x)
        {
            return x.ToString(invariantDoubleFormat, RSApplication.InvariantCulture);
        }

        public static string ToInvariantString(Single x)
        {
            return x.ToString(invariantSingleFormat, RSApplication.InvariantCulture);
        }

        public static string ToInvariantString(DateTime d)
        {
            return d.ToString(invariantDateTimeFormat,RSApplication.InvariantCulture);
        }

        public static string ToSortableDateTimeString(DateTime d)
        {
            return d.ToString(sortableDateTimeStringFormat, RSApplication.InvariantCulture);
        }

        public static string ToInvariantString(TimeSpan ts)
        {
            return ts.ToString(invariantTimeFormat, RSApplication.InvariantCulture);
        }

        public static DateTime DateFromInvariantString(string d)
        {
            DateTime dd;
            // The TryParse result is ignored: unparseable text returns DateTime.MinValue instead
            // of throwing, and parsing uses the dd.MM.yyyy pattern set in the static constructor.
            DateTime.TryParse(d, DateFormatInfo, DateTimeStyles.None, out dd);
                return dd;
        }

        public static TimeSpan TimeSpanFromInvariantString(string ts)
        {
            TimeSpan t;
            // A failed parse yields TimeSpan.Zero instead of an exception.
            TimeSpan.TryParse(ts, DateFormatInfo, out t);
            return t;
        }

        public static DateTime Truncate(DateTime d, TimeSpan timeSpan)
        {
            // Rounds down to a multiple of the span counted from tick zero, e.g. 10:07 with a
            // 5-minute span loses 2 minutes and becomes 10:05; a zero span returns the date
            // unchanged, which avoids a modulo by zero.
            return timeSpan.Ticks == 0 ? d : d.AddTicks(-(d.Ticks % timeSpan.Ticks));
        }

        /// <summary>
        /// This function removes all forbidden characters (:\*/?<>"|) for file and directory names from its argument
        /// </summary>
        /// <param name="path">The path to clean up</param>
        /// <returns>The clean path</returns>
        /// <remarks>
        /// The path must not include the Drive letter  
        /// </remarks>
        public static string CleanUpPath(string path)
        {
            if (path != null)
            {
                // Every occurrence of a listed character is removed, e.g. "a?b" becomes "ab" where
                // '?' is invalid.
                path = Regex.Replace(path, "");
            }
            return path;
        }

        /// <summary>
        /// converte in double una stringa Invariant sempre
        /// </summary>
        public static double DoubleFromInvariantString(string val)
        {
            return Convert.ToDouble(val, RSApplication.InvariantCulture);
        }

        /// <summary>
        /// converte in single una stringa Invariant sempre
        /// </summary>
        public static Single SingleFromInvariantString(string val)
        {
            return Convert.ToSingle(val, RSApplication.InvariantCulture);
        }

        public static double GetDayOfRegularYear(DateTime time)
        {
            // In a leap year, dates after February move back one day, so 1 March is 60 in every
            // year, and the time of day adds a fraction, e.g. 12:00 adds 0.5; 29 February itself
            // also gives 60.
            return (DateTime.IsLeapYear(time.Year) && time.Month > 2 ? -1 : 0) + time.DayOfYear + time.TimeOfDay.TotalHours / 24;
        }

        #endregion

    }

}
