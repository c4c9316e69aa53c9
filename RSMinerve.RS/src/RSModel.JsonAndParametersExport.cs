/*
 * Writes the active project's data to files: the selected result series as a delimited text table,
 * and the initial states or parameters of each hydro object type as tab-delimited text or as Excel
 * worksheets through Office interop. The per-type exports walk the ObjectsType enum in declaration
 * order and skip types that have no objects. The first object of each type supplies the column
 * headings that the other objects of that type are assumed to share. The text exports rethrow any
 * failure as InvalidOperationException, keeping the original as the inner exception.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using RSApplication = RSMinerve.Base.RSApplication;


namespace RSMinerve.RS
{
    public partial class RSModel : BindableBase
    {
        /// <summary>
        /// Writes a heading line with the computation start and end, a row of "object - parameter"
        /// names, then one row per saved solver time. Cells are joined with the current culture's
        /// list separator, which is "," under en-US and ";" under many European cultures.
        /// </summary>
        public void ExportResultsToJson(string filename)
        {
            // An empty selection returns before the StreamWriter is created, so no file is written
            // or overwritten.
            if (!activeProject.CurrentSeriesSelection.Any())
            {
                return;
            }

            var selection = activeProject.CurrentSeriesSelection;

            var listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            try
            {
                using (StreamWriter outputFile = new StreamWriter(filename))
                {
                    outputFile.WriteLine("Simulation " + activeProject.Solver.ComputationDateStart + " - " + activeProject.Solver.ComputationDateEnd);

                    string line = "";

                    // The index runs from 2 to Count+1 and is shifted back by 2, so every entry is
                    // visited once. With Count 3, iSelection takes 2, 3 and 4 and reads entries 0,
                    // 1 and 2.
                    for (int iSelection = 2; iSelection <= selection.Count + 1; iSelection++)
                    {
                        // Because line starts empty, the heading row begins with a separator and
                        // leaves the time column blank, for example ";A - Flow;B - Flow".
                        line = line + listSeparator + selection[iSelection - 2].ObjectName + " - " + selection[iSelection - 2].Parameter.LongName;
                    }

                    outputFile.WriteLine(line);

                    var record = activeProject.Solver.SavedTimes.GetDateTimes();

                    // Each selected series must hold at least record.Length values; otherwise
                    // Values[t - 2] throws, and the catch below wraps the error.
                    for (int t = 2; t <= record.Length + 1; t++)
                    {
                        // Dates are written in the invariant format, so the time column reads the
                        // same under any culture.
                        line = RSApplication.ToInvariantString(record[t - 2]);

                        for (int iSelection = 2; iSelection <= selection.Count + 1; iSelection++)
                        {
                            line = line + listSeparator + selection[iSelection - 2].Values[t - 2];
                        }

                        outputFile.WriteLine(line);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(string.Format("Failed to save results in '{0}'", filename), exception);
            }
        }

        #region Exportation des états initiaux

        /// <summary>
        /// Writes header lines, then an OBJECTS section of type names and counts, then a VALUES
        /// section. The VALUES section is built in memory and appended after OBJECTS, so all counts
        /// come before any values.
        /// </summary>
        private void ExportICToTxt(Model model, string filename)
        {
            try
            {
                using (StreamWriter output = new StreamWriter(filename, false, Encoding.UTF8))
                {
                    output.WriteLine("RS MINERVE - Initial conditions");
                    output.WriteLine("Version {0} - {1}", Assembly.GetAssembly(typeof(Version)).GetName().Version, DateTime.Now.ToString("f"));
                    output.WriteLine("Model: {0}", activeProject.FileName);
                    output.WriteLine("Description: {0}", activeProject.Model.Description);
                    // An unset initialization date, which is DateTime.MinValue, falls back to the
                    // solver's start date.
                    output.WriteLine("Time: {0}", RSApplication.ToInvariantString((activeProject.Solver.InitializationDate == DateTime.MinValue) ? activeProject.Solver.DateStart : activeProject.Solver.InitializationDate));

                    output.WriteLine("OBJECTS");

                    var dataOutput = new StringBuilder();
                    dataOutput.AppendLine("VALUES");

                    foreach (var type in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
                    {
                        var hydroObject = model.Objects.FindByType(type).ToList();

                        // A type is skipped when its first object has no initial states, because
                        // that object alone decides whether the type gets a heading.
                        if (!hydroObject.Any() || !hydroObject[0].InitialStates.Any())
                        {
                            continue;
                        }

                        output.WriteLine(type + "\t" + hydroObject.Count);

                        // Planner objects share no heading row. Each one writes its own row of
                        // state names just before its row of values, so planner lines come in
                        // pairs.
                        if (type != ObjectsType.Planner)
                        {
                            dataOutput.AppendLine(type + "\t" + string.Join("\t", hydroObject[0].InitialStates.Select(p => p.LongName).ToArray()));
                        }


                        foreach (var item in hydroObject)
                        {
                            if (type == ObjectsType.Planner)
                            {
                                dataOutput.AppendLine(item.Description + "\t" + string.Join("\t", item.InitialStates.Select(p => (string)p.LongName).ToArray()));
                            }

                            dataOutput.AppendLine(item.Description + "\t" + string.Join("\t", item.InitialStates.Select(p => p.Value).ToArray()));
                        }
                    }

                    // The buffered VALUES text is appended only once every type has been listed.
                    output.Write(dataOutput.ToString());

                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Failed to export initial conditions as text file", exception);
            }
        }

        #endregion


        #region Exportation des paramètres

        /// <summary>
        /// Follows the same OBJECTS and VALUES layout as the initial-conditions export and adds a
        /// Database header line. Each data row holds the description, the zone, the parameter
        /// values and the series text.
        /// </summary>
        private void ExportParametersToTxt(Model model, string filename)
        {
            try
            {
                using (StreamWriter output = new StreamWriter(filename, false, Encoding.UTF8))
                {
                    output.WriteLine("RS MINERVE - Parameters");
                    output.WriteLine("Version {0} - {1}", Assembly.GetAssembly(typeof(Version)).GetName().Version, DateTime.Now.ToString("f"));
                    output.WriteLine("Model: {0}", activeProject.FileName);
                    output.WriteLine("Description: {0}", activeProject.Model.Description);
                    output.WriteLine("Database: {0}", activeProject.DatabaseFilename);

                    output.WriteLine("OBJECTS");

                    var dataOutput = new StringBuilder();
                    dataOutput.AppendLine("VALUES");

                    foreach (var type in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
                    {
                        var hydroObject = model.Objects.FindByType(type).ToList();

                        if (!hydroObject.Any())
                        {
                            continue;
                        }

                        output.WriteLine(type + "\t" + hydroObject.Count);
                        // The heading is taken from the first object. A type with parameters A and
                        // B and no series gets "Type\tZone\tA\tB". An empty list adds no tab, so
                        // no empty column appears.
                        dataOutput.AppendLine(type + "\tZone" +
                            (hydroObject[0].Parameters.Any() ? "\t" + string.Join("\t", hydroObject[0].Parameters.Select(p => p.LongName).ToArray()) : string.Empty) +
                            (hydroObject[0].Series.Any() ? "\t" + string.Join("\t", hydroObject[0].Series.Select(s => s.Description).ToArray()) : string.Empty));

                        foreach (var item in hydroObject)
                        {
                            dataOutput.AppendLine(item.Description + "\t" + item.Zone +
                                (item.Parameters.Any() ? "\t" + string.Join("\t", item.Parameters.Select(p => p.Value).ToArray()) : string.Empty) +
                                (item.Series.Any() ? "\t" + string.Join("\t", item.Series.Select(s => s.ToString()).ToArray()) : string.Empty));
                        }
                    }

                    output.Write(dataOutput.ToString());

                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Failed to export parameters as text file", exception);
            }
        }

        /// <summary>
        /// Starts Excel, creates a workbook with one sheet, and adds a sheet per object type for
        /// the chosen category. It then removes the starting sheet and saves the workbook.
        /// </summary>
        private void ExportParametersToExcel(Model model, ParameterCategoryEnum category, string filename)
        {
            var excelApplication = new Microsoft.Office.Interop.Excel.Application();
            try
            {
                // Turning alerts off stops Excel from asking for confirmation on sheet.Delete and
                // on overwriting an existing file in SaveAs.
                excelApplication.DisplayAlerts = false;

                var newWorkbook = excelApplication.Workbooks.Add(Microsoft.Office.Interop.Excel.XlWBATemplate.xlWBATWorksheet);

                foreach (ObjectsType type in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
                {
                    var hydroObject = model.Objects.FindByType(type).ToList();

                    if (!hydroObject.Any())
                    {
                        continue;
                    }

                    switch (category)
                    {
                        case ParameterCategoryEnum.InitialConditions:
                            if (hydroObject[0].InitialStates.Any())
                            {
                                // Only types whose first object has initial states get a sheet.
                                // Parameter sheets are added for every type that has objects.
                                WriteICWorksheet(newWorkbook.Worksheets.Add(), type, model, hydroObject);
                            }
                            break;

                        case ParameterCategoryEnum.Parameters:
                            WriteParameterWorksheet(newWorkbook.Worksheets.Add(), type, model, hydroObject);
                            break;
                    }
                }

                // Worksheets.Add inserts before the active sheet, so the blank starting sheet ends
                // up last. It is deleted only if another sheet exists, because a workbook must
                // keep at least one sheet.
                if (newWorkbook.Worksheets.Count > 1)
                {
                    Microsoft.Office.Interop.Excel.Worksheet sheet = newWorkbook.Worksheets[newWorkbook.Worksheets.Count];
                    sheet.Delete();
                }

                // xlOpenXMLWorkbook saves in the .xlsx format.
                newWorkbook.SaveAs(filename, Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook, Missing.Value, Missing.Value, false, false, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Microsoft.Office.Interop.Excel.XlSaveConflictResolution.xlLocalSessionChanges, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

                // The workbook is closed without saving again, since SaveAs has already written
                // the file.
                newWorkbook.Close(false, Type.Missing, Type.Missing);

            }
            catch (Exception exception)
            {
                if (category == ParameterCategoryEnum.InitialConditions) throw new InvalidOperationException(string.Format("Failed to export initial conditions as '{0}'", filename), exception);
                else if (category == ParameterCategoryEnum.Parameters) throw new InvalidOperationException(string.Format("Failed to export parameters as '{0}'", filename), exception);
            }
            finally
            {
                excelApplication.DisplayAlerts = true;

                // The finally block restores alerts and quits Excel whether the export succeeded
                // or failed, so no Excel process is left running from this call.
                excelApplication.Quit();
            }

        }


        #endregion
    }
}
