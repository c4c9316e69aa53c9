/*
 * Converts simulation results of hydro objects into database stations and sensors, writes the
 * user's current series selection to Excel, CSV or monthly-average APO files, and keeps the
 * parameter types and names of linked objects in step. The two MakeStations overloads follow one
 * pattern: find or create a station keyed by the object's Guid, get a sensor per parameter, then
 * copy the values whose times fall in the optional date window. The model overload recurses into
 * sub-models. All three exports read activeProject.CurrentSeriesSelection and return without
 * writing when it is empty, and the event handlers act only while a project is active.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.Events;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RSMinerve.Base;
using RSMinerve.DB;
using Model = RSMinerve.RS.HydroObjects.Base.Model;
using Parameter = RSMinerve.RS.HydroObjects.Base.Parameter;

namespace RSMinerve.RS
{
    /// <summary>
    /// Container of an Assembly. Defines the name space as well, specially in the case of models...
    /// </summary>
    public partial class RSModel : BindableBase
    {
        /// <summary>
        /// Check the upstream and downstream links in order to update the parameters type (for example when a waterus needs to change
        /// from different types operation rule to give/receive water to different types of lateral inputs/output)
        /// </summary>
        /// <param name="upObject"></param>
        /// <param name="downObject"></param>
        /// <param name="upDownDataLinks"></param>
        /// <param name="downUpDataLinks"></param>
        private void CheckParameterTypes(HydroObject upObject, HydroObject downObject, List<DataLink> upDownDataLinks, List<DataLink> downUpDataLinks)
        {
            // First pass, links running from upObject to downObject: upObject's outputs are
            // matched on the link source and downObject's inputs on the link target. When the
            // types differ, the parameter takes the link's type and unit, and both parameter and
            // link are renamed with the other object's description as prefix.
            foreach (DataLink DL in upDownDataLinks)
            {
                //Update the upObject output 
                foreach (Parameter P in upObject.Outputs)
                {
                    // Outputs at the Upstream position are skipped; every other position is
                    // eligible.
                    if (P.Position != ParameterPosition.Upstream)
                    {
                        // A name match alone changes nothing; the type must also differ. Example:
                        // an output named like the link source but of another type is renamed
                        // '<downObject description> - <link target>' and gets the link's type and
                        // unit.
                        if ((DL.SourceName == P.Name) && DL.Type != P.Type)
                        {
                            P.Update(downObject.Description + " - " + DL.TargetName, DL.Type, DL.Unit);
                            // Gives the link's source the same combined text passed to P.Update,
                            // so the link and the output carry one name.
                            DL.SourceName = downObject.Description + " - " + DL.TargetName;
                            if (upObject is HydroObjectWithSensor upObjectWithSensor) // The update of the output parameter may cause the update of the downstream sensor if the upstream object has a sensor
                            {
                                upObjectWithSensor.SensorCategory = P.Type;
                                upObjectWithSensor.SensorUnit = P.Unit;
                            }
                        }                           
                    }
                }
                //Update the downObject input
                foreach (Parameter P in downObject.Inputs)
                {
                    // Runs after the output loop for the same link, so a source name rewritten
                    // there already flows into the name built below.
                    if (P.Position != ParameterPosition.Downstream)
                    {
                        if ((DL.TargetName == P.Name) && DL.Type != P.Type)
                        {
                            P.Update(upObject.Description + " - "+ DL.SourceName, DL.Type, DL.Unit);
                            DL.TargetName = upObject.Description + " - " + DL.SourceName;
                        }
                    }
                }
            }

            // Second pass, links running from downObject to upObject, with the roles swapped:
            // upObject's inputs are matched on the link source and downObject's outputs on the
            // link target. As in the first pass, parameters at Upstream on upObject and at
            // Downstream on downObject are skipped.
            foreach (DataLink DL in downUpDataLinks)
            {
                //Update the upObject input
                foreach (Parameter P in upObject.Inputs)
                {
                    if (P.Position != ParameterPosition.Upstream)
                    {
                        if ((DL.SourceName == P.Name) && DL.Type != P.Type)
                        {
                            P.Update(downObject.Description + " - " + DL.SourceName, DL.Type, DL.Unit);
                            DL.TargetName = downObject.Description + " - " + DL.SourceName;
                        }
                    }
                }
                //Update the downObject output 
                foreach (Parameter P in downObject.Outputs)
                {
                    if (P.Position != ParameterPosition.Downstream)
                    {
                        if ((DL.TargetName == P.Name) && DL.Type != P.Type)
                        {
                            P.Update(upObject.Description + " - " + DL.TargetName, DL.Type, DL.Unit);
                            DL.SourceName = upObject.Description + " - " + DL.TargetName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merge results from the HydroObjets of a model into stations.
        /// </summary>
        /// <param name="stations"></param>
        /// <param name="model"></param>
        /// <param name="times"></param>
        /// <param name="fromDate">Constraints lower bounds of period used to create stations.</param>
        /// <param name="toDate">Constraints upped bounds of period used to create stations.</param>
        /// <param name="onlyInitializationVariable"></param>
        public static void MakeStations(ref StationCollection stations, RSMinerve.RS.HydroObjects.Base.Model model, DateTime[] times, DateTime? fromDate = null, DateTime? toDate = null, bool onlyInitializationVariable = false)
        {
            // Null arguments are rejected before any station is touched. stations is passed by ref
            // but never reassigned; only the collection it points to is changed.
            if (stations == null) throw new ArgumentNullException(nameof(stations));
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (times == null) throw new ArgumentNullException(nameof(times));

            foreach (HydroObject ho in model.Objects)
            {
                // An object contributes only if it has results and, when
                // onlyInitializationVariable is set, at least one result tied to an initialization
                // parameter. Objects failing this are still searched for sub-models below.
                if (ho.Results.Any() && (!onlyInitializationVariable || ho.Results.Any(r => r.InitializationParameter != null)))
                {
                    // Stations are keyed by the object's Guid, so repeated calls, or the selection
                    // overload, merge into one station per object instead of adding duplicates.
                    // The name joins description and type with '|'.
                    RSMinerve.DB.Station station = stations.FirstOrDefault(s => s.Key == ho.Guid.ToString());
                    if (station == null)
                    {
                        station = new RSMinerve.DB.Station
                        {
                            Name = ho.Description + "|" + ho.Type,   
                            Key = ho.Guid.ToString(),
                            X = ho.XCoordinate,
                            Y = ho.YCoordinate,
                            Z = ho.ZCoordinate
                        };
                        stations.Add(station);
                    }


                    foreach (Result r in ho.Results)
                    {
                        // don't count series that aren't filled...
                        if (r.Count == 0 || r.Parameter == null || (onlyInitializationVariable && r.InitializationParameter == null)) continue;



                        // Add the sensor or find an existing one
                        RSMinerve.DB.Sensor sensor = station.Sensors.FindOrCreate(r.Parameter.Name, r.Parameter.Type, r.Parameter.Unit);

                        // The lower bound is the first time at or after fromDate. FindIndex
                        // returns -1 when no time qualifies, and Math.Max turns that into 0.
                        // Example: with times t0..t3 and fromDate = t1 this gives 1.
                        int indexLowerBound = fromDate.HasValue ? Math.Max(Array.FindIndex(times, x => x >= fromDate.GetValueOrDefault()), 0) : 0;
                        // The upper bound is exclusive: it is the first time strictly after
                        // toDate, so a point exactly at toDate is kept. With times t0..t3 and
                        // toDate = t2 this gives 3, so with the lower bound above, indices 1 and 2
                        // are copied.
                        int indexUpperBound = toDate.HasValue ? Array.FindIndex(times, x => x > toDate.GetValueOrDefault()) : r.Count;
                        // A result of -1 (no time after toDate), or a value past the series
                        // length, falls back to r.Count, which caps the loop at the result's
                        // count. times must still have at least that many entries for times[i].
                        if (indexUpperBound < 0 || indexUpperBound > r.Count) indexUpperBound = r.Count;

                        float[] values = r.GetValues();
                        // Each kept step pairs the shared time axis with the result's value at the
                        // same index, so times and values line up from index 0.
                        for (int i = indexLowerBound; i < indexUpperBound; i++)
                        {
                            sensor.Points.Add(times[i], values[i]);
                        }

                    }
                }


                // Sub-models are visited whether or not they have results. They receive the same
                // initialization filter as the top level.
                if (ho is Model sub)
                {
                    // The recursion passes the same stations collection, so stations of nested
                    // objects land in one flat collection next to the top level.
                    MakeStations(ref stations, sub, times, fromDate, toDate, onlyInitializationVariable);
                }
            }
        }

        /// <summary>
        /// Merge results from the selected <see cref="SeriesReference"/> into stations.
        /// </summary>
        /// <param name="stations"></param>
        /// <param name="selection"></param>
        /// <param name="times"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        public static void MakeStations(ref StationCollection stations, List<SeriesReference> selection, DateTime[] times, DateTime? fromDate = null, DateTime? toDate = null)
        {
            if (stations == null) throw new ArgumentNullException(nameof(stations));
            if (times == null) throw new ArgumentNullException(nameof(times));

            // Unlike the model overload, only objects named by the selection are visited, with no
            // recursion. A reference whose object has no results is dropped.
            foreach (SeriesReference sr in selection.Where(sr => sr.HydroObject.Results.Any()))
            {
                // Uses the same Guid key as the model overload, so both can fill one collection
                // without duplicate stations. Several references to one object share its station.
                RSMinerve.DB.Station station = stations.FirstOrDefault(s => s.Key == sr.HydroObject.Guid.ToString());
                if (station == null)
                {
                    station = new RSMinerve.DB.Station
                    {
                        Name = sr.HydroObject.Description + "|" + sr.HydroObject.Type,
                        Key = sr.HydroObject.Guid.ToString(),
                        X = sr.HydroObject.XCoordinate,
                        Y = sr.HydroObject.YCoordinate,
                        Z = sr.HydroObject.ZCoordinate
                    };
                    stations.Add(station);
                }


                // Of the object's results, only those whose parameter equals the reference's in
                // name, type and unit are exported; all others are skipped.
                foreach (Result r in sr.HydroObject.Results)
                {
                    // don't count series that aren't filled...
                    if (r.Count == 0 || r.Parameter == null
                        || !(r.Parameter.Name == sr.Parameter.Name && r.Parameter.Type == sr.Parameter.Type && r.Parameter.Unit == sr.Parameter.Unit)) continue;



                    RSMinerve.DB.Sensor sensor = station.Sensors.FindOrCreate(r.Parameter.Name, r.Parameter.Type, r.Parameter.Unit);

                    // Same window rule as the model overload: inclusive from fromDate, exclusive
                    // from the first time after toDate, capped at r.Count.
                    int indexLowerBound = fromDate.HasValue ? Math.Max(Array.FindIndex(times, x => x >= fromDate.GetValueOrDefault()), 0) : 0;
                    int indexUpperBound = toDate.HasValue ? Array.FindIndex(times, x => x > toDate.GetValueOrDefault()) : r.Count;
                    if (indexUpperBound < 0 || indexUpperBound > r.Count) indexUpperBound = r.Count;

                    var values = r.GetValues();
                    for (int i = indexLowerBound; i < indexUpperBound; i++)
                    {
                        sensor.Points.Add(times[i], values[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards zone changes to ZoneChanged subscribers only while a project is open; with none
        /// open, the event is dropped.
        /// </summary>
        private void OnZoneChanged(object sender, StringChangedEventArgs e)
        {
            if (activeProject != null)
            {
                ZoneChanged?.Invoke(sender, e);
            }
        }

        private void OnDatabaseChanged(object sender, EventArgs e)
        {
            // The project's database filename is synced before ResetDataSources runs, so the
            // project already points at the new database when the object references are cleared.
            if (activeProject != null)
            {
                // update the connection...
                activeProject.DatabaseFilename = DatabaseService.DatabaseFileName;
                // remove the reference connection from every hydro object...
                ResetDataSources();
            }

        }

        /// <summary>
        /// Builds a one-sheet workbook through Excel automation, which needs Excel installed, using
        /// three bulk range writes. Row 1 holds a simulation-period title and then one header per
        /// series, column A holds the saved times, and the block from B2 holds the values. Example:
        /// 3 series over 100 times fill A1:D1, A2:A101 and B2:D101. The file is saved as .xlsx and
        /// then opened.
        /// </summary>
        public void ExportResultsToExcel(string filename)
        {
            // Unlike the CSV and APO exports, a null selection is also treated as nothing to
            // export.
            if (activeProject.CurrentSeriesSelection == null || !activeProject.CurrentSeriesSelection.Any()) return;
            var selection = activeProject.CurrentSeriesSelection;


            Application xlApp = null;
            Workbook xlWorkBook = null;
            Worksheet xlWorkSheet = null;
            try
            {
                // With DisplayAlerts off, Excel shows no prompts, such as a confirmation to
                // overwrite an existing file during SaveAs. It is switched back on before Quit.
                xlApp = new Application() { DisplayAlerts = false };
                xlWorkBook = xlApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                // Excel collections are 1-based. The template creates a single sheet, which takes
                // the selection's name.
                xlWorkSheet = xlWorkBook.Worksheets[1];
                xlWorkSheet.Name = selection.Name;

                // concatenate the object name and its parameter long name...
                List<string> columnNames = selection.Select(s => s.ObjectName + " - " + s.Parameter.LongName).ToList();

                int nsize = columnNames.Count;
                // The row count comes from the selection's own SavedTimes, and each series' Values
                // must have at least that many entries.
                int timeCount = selection.SavedTimes.Length;

                // Title cell A1 shows the computation start and end in the current culture's full
                // date/time pattern.
                columnNames.Insert(0, string.Format("Simulation {0} - {1}", activeProject.Solver.ComputationDateStart.ToString("F"), activeProject.Solver.ComputationDateEnd.ToString("F")));

                string[] headers = columnNames.ToArray();


                var topLeft = xlWorkSheet.Cells[1, 1];
                // The header range spans nsize + 1 columns, for the title plus one name per
                // series. A one-dimensional array assigned to a single-row range fills it left to
                // right.
                var bottomRight = xlWorkSheet.Cells[1, nsize + 1];

                // A [timeCount, 1] array forms a single column, which a vertical range write
                // needs. Invariant strings keep the time text independent of the machine's
                // culture.
                string[,] headerValues = new string[timeCount, 1];
                for (int i = 0; i < timeCount; i++)
                {
                    headerValues[i, 0] = selection.SavedTimes[i].ToInvariantString();
                }

                var topLeftHeader = xlWorkSheet.Cells[2, 1];
                var bottomRightHeader = xlWorkSheet.Cells[timeCount + 1, 1];

                // The selection stores one entry per series, but the sheet wants one row per time,
                // so the values are transposed into [time, series].
                double[,] values = new double[timeCount, nsize];
                for (int j = 0; j < nsize; j++)
                {
                    for (int i = 0; i < timeCount; i++)
                    {
                        values[i, j] = selection[j].Values[i];
                    }
                }

                var topLeftValues = xlWorkSheet.Cells[2, 2];
                var bottomRightValues = xlWorkSheet.Cells[timeCount + 1, nsize + 1];

                // If a range write fails, the debugger breaks and the error is rethrown, so the
                // workbook is not saved.
                try
                {
                    // add headers in first tow
                    xlWorkSheet.Range[topLeft, bottomRight].Value = headers;

                    // add time
                    xlWorkSheet.Range[topLeftHeader, bottomRightHeader].Value = headerValues;

                    // add data
                    xlWorkSheet.Range[topLeftValues, bottomRightValues].Value = values;
                }
                catch (COMException)
                {
                    Debugger.Break();
                    throw;
                }
                // xlOpenXMLWorkbook writes .xlsx. The call makes no backup copy and adds no
                // read-only recommendation, and on a save conflict the local session's changes
                // win.
                xlWorkBook.SaveAs(filename, XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, false, false, XlSaveAsAccessMode.xlNoChange, XlSaveConflictResolution.xlLocalSessionChanges, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception e)
            {
                // Any failure, including a rethrown COMException or a save error, reaches the
                // caller as an InvalidOperationException carrying the original message and
                // exception.
                throw new InvalidOperationException($"Failed to export results as '{filename}'. {e.Message}", e);
            }
            finally
            {
                // The workbook is closed without saving again, Excel quits, and then each COM
                // reference is released (objects that are not COM, as the stand-in's, are not).
                // The forced collection finalizes the wrappers left by the unnamed Cells/Range
                // temporaries so the Excel process can exit.
                xlWorkBook?.Close(false, Type.Missing, Type.Missing);
                if (xlApp != null)
                {
                    xlApp.DisplayAlerts = true;
                    xlApp.Quit();
                }
                if (xlWorkSheet != null && Marshal.IsComObject(xlWorkSheet))
                {
                    Marshal.ReleaseComObject(xlWorkSheet);
                }
                xlWorkSheet = null;

                if (xlWorkBook != null && Marshal.IsComObject(xlWorkBook))
                {
                    Marshal.ReleaseComObject(xlWorkBook);
                }
                xlWorkBook = null;

                if (xlApp != null && Marshal.IsComObject(xlApp))
                {
                    Marshal.ReleaseComObject(xlApp);
                }
                xlApp = null;

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // This is reached only after a successful save, because failures rethrow. The file
            // opens in its associated application, which the shell finds.
            Process.Start(new ProcessStartInfo(filename) { UseShellExecute = true });
        }

        /// <summary>
        /// Writes the selection as delimited text: a title line, then a header line that begins
        /// with the separator so the time column has no name, then one line per solver saved time
        /// holding each series' value at that index.
        /// </summary>
        public void ExportResultsToCsv(string filename)
        {
            if (!activeProject.CurrentSeriesSelection.Any()) return;
            var selection = activeProject.CurrentSeriesSelection;

            // The separator is the current culture's list separator, for example ',' or ';'.
            // Values and the title dates are also formatted with the current culture, while the
            // row times use the invariant form.
            string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            try
            {
                using (StreamWriter file = new StreamWriter(filename))
                {
                    file.WriteLine($"Simulation {activeProject.Solver.ComputationDateStart} - {activeProject.Solver.ComputationDateEnd}");
                    string line = "";
                    // j starts at 2 to mirror spreadsheet columns, with column 1 for time;
                    // selection[j - 2] maps it back to a 0-based index.
                    for (int j = 2; j <= selection.Count + 1; j++)
                    {
                        line = line + separator + selection[j - 2].ObjectName + " - " + selection[j - 2].Parameter.LongName;
                    }
                    file.WriteLine(line);
                    // Rows follow the solver's SavedTimes rather than the selection's, so each
                    // series' Values must cover every one of these times.
                    DateTime[] DateTimes1 = activeProject.Solver.SavedTimes.GetDateTimes();
                    for (int i = 2; i <= DateTimes1.Length + 1; i++)
                    {

                        // Each row restarts line with the invariant time string, replacing the
                        // header text still held in line.
                        line = DateTimes1[i - 2].ToInvariantString();
                        for (int j = 2; j <= selection.Count + 1; j++)
                        {
                            line = line + separator + selection[j - 2].Values[i - 2];
                        }
                        file.WriteLine(line);
                    }

                }
            }
            catch (Exception e)
            {
                // The using block has already disposed the writer when the exception is wrapped
                // with the file name.
                throw new InvalidOperationException($"Failed to save results in '{filename}'", e);
            }
        }

        /// <summary>
        /// Writes a tab-separated APO file of monthly averages. It starts with three quoted title
        /// lines, the number of series, and a header row of year and month columns followed by one
        /// quoted name per series. Then comes one row per calendar month with each series' mean
        /// over that month's saved times.
        /// </summary>
        public void ExportResultsToApo(string filename)
        {
            if (!activeProject.CurrentSeriesSelection.Any()) return;
            var selection = activeProject.CurrentSeriesSelection;

            // Export to *.APO
            using (StreamWriter file = new StreamWriter(filename))
            {
                file.WriteLine("\"APORTACIONES\"");
                file.WriteLine("\"Título1\"");
                file.WriteLine("\"Título2\"");

                //Write total stations
                file.WriteLine( selection.Count);

                //Write volumes
                var line = "\"Año\"\t\"Mes\"\t";

                for (int j = 0; j <= selection.Count - 1; j++)
                {
                    line  = line  + "\"" + selection[j].ObjectName + "-" + selection[j].Parameter.LongName + "\"\t";
                }
                file.WriteLine(line);

                // The running month starts from the computation start. While consecutive saved
                // times stay in that year and month, their values are summed and counted.
                int currentYear = activeProject.Solver.ComputationDateStart.Year;
                int currentMonth = activeProject.Solver.ComputationDateStart.Month;
                double[] volumes = new double[selection.Count];
                int numberOfDays = 0;

                DateTime[] DateTimes1 = activeProject.Solver.SavedTimes.GetDateTimes();

                // The loop stops at DateTimes1.Length - 2, so the final saved time is not added to
                // any month.
                for (int i = 0; i <= DateTimes1.Length - 2; i++)
                {
                    // Both year and month must match, so the same month in a different year still
                    // starts a new row.
                    if ((currentYear == DateTimes1[i].Year) && (currentMonth == DateTimes1[i].Month))
                    {

                        for (int j = 0; j <= selection.Count - 1; j++)
                        {
                            volumes[j] = volumes[j] + selection[j].Values[i];
                        }

                        numberOfDays = numberOfDays + 1;
                    }
                    else
                    {
                        //Write the average monthly value
                        line  = "";
                        line =  line + currentYear + "\t" + currentMonth + "\t";
                        for (int j = 0; j <= selection.Count - 1; j++)
                        {
                            // The average is sum over count. Example: three times in a month with
                            // values 1, 2 and 3 give 6 / 3 = 2. Values use current-culture
                            // formatting.
                            line  = line  + volumes[j] / numberOfDays + "\t";
                        }
                        file.WriteLine(line);

                        //Time step
                        currentYear = DateTimes1[i].Year;
                        currentMonth = DateTimes1[i].Month;
                        // The time that started the new month is its first member, so the count
                        // restarts at 1 and its values seed the sums instead of being added to the
                        // old month.
                        numberOfDays = 1;

                        //First value
                        for (int j = 0; j <= selection.Count - 1; j++)
                        {
                            volumes[j] = selection[j].Values[i];
                        }
                    }
                }

                // The month still open when the loop ends has not been written yet, so it is
                // written here with the same average formula.
                line = "";
                line = line + currentYear + "\t" + currentMonth + "\t";

                for (int j = 0; j <= selection.Count - 1; j++)
                {
                    line = line + volumes[j] / numberOfDays + "\t";
                }
                file.WriteLine(line);
            }
        }
    }
}
