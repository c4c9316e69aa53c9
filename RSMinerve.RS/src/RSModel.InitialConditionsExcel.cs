/*
 * Moves the initial-state values of a model's hydro objects between the model and an Excel
 * workbook through COM interop, with one worksheet per ObjectsType named after that enum value.
 * WriteICWorksheet fills one sheet: a row pair per object for Planner, or a single grid for other
 * types. ImportICFromExcel opens a workbook, walks every ObjectsType, finds the sheets with
 * matching names and writes the parsed values back into the model's InitialStates. The import
 * matches objects by Description and states by LongName, so both sides must use the same texts. It
 * reports its outcome only through two flags and an import count.
 */
namespace RSMinerve.RS
{
    using DB;
    using HydroObjects.Base;
    using HydroObjects;
    using Microsoft.Practices.Prism.Mvvm;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO.Compression;
    using System.Xml;
    using System.Linq;
    using System.Windows;
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class RSModel : BindableBase
    {
        /// <summary>
        /// Needs a non-null model; the default branch also reads hydroObjects.First(), so there it
        /// needs at least one object, and it reads every object's states by the first object's
        /// column order.
        /// </summary>
        private void WriteICWorksheet(Excel.Worksheet worksheet, ObjectsType type, Model model, List<HydroObject> hydroObjects)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // The import finds sheets by comparing their names with type.ToString(), so this name
            // is what links the sheet back to its type.
            worksheet.Name = type.ToString();

            switch (type)
            {
                // Planner objects can each have different states, so each object gets its own pair
                // of rows: the state names, then the values. Three objects with states give six
                // rows.
                case ObjectsType.Planner:
                    {
                        var line = 1;
                        foreach (var hydroObject in hydroObjects)
                        {
                            try
                            {
                                var descriptions = hydroObject.InitialStates.Select(p => p.LongName).ToList();
                                // An object without states writes no rows and leaves line
                                // unchanged, so the next object starts on the same row.
                                if (!descriptions.Any())
                                {
                                    continue;
                                }

                                // Cell A of the name row holds the model description, which shifts
                                // each state name one column to the right.
                                descriptions.Insert(0, model.Description);

                                for (var j = 0; j < descriptions.Count; j++)
                                {
                                    worksheet.Cells[line, j + 1] = descriptions[j];
                                }

                                line++;

                                worksheet.Cells[line, 1] = hydroObject.Description;
                                // Column j+1 holds state j-1 because column 1 holds the object
                                // description, so B gets state 0, C gets state 1, and so on.
                                for (var j = 1; j < descriptions.Count; j++)
                                {
                                    worksheet.Cells[line, j + 1] = hydroObject.InitialStates[j - 1].Value;
                                }

                                line++;
                            }
                            catch (System.Runtime.InteropServices.COMException)
                            {
                                // COM errors are caught for each object, so writing goes on with
                                // the next object.
                                Debugger.Break();
                            }
                        }
                    }

                    break;
                default:
                    // All objects of the type share one header taken from the first object, so
                    // state j of every object goes in column j+2.
                    var descriptions2 = hydroObjects.First().InitialStates.Select(p => p.LongName).ToList();
                    var nrOfColumns = descriptions2.Count;
                    var nrOfRows = hydroObjects.Count;
                    descriptions2.Insert(0, model.Description);
                    var headerRow = descriptions2.ToArray();

                    // For 2 states the header spans A1:C1, with the model description in A1.
                    var topLeftHeaderRange = worksheet.Cells[1, 1];
                    var topRightHeaderRange = worksheet.Cells[1, nrOfColumns + 1];
                    var headers = new string[nrOfRows, 1];
                    for (var line = 0; line < nrOfRows; line++)
                    {
                        headers[line, 0] = hydroObjects[line].Description;
                    }

                    // For 3 objects the descriptions fill A2:A4.
                    var topLeftObjectsRange = worksheet.Cells[2, 1];
                    var topRightObjectsRange = worksheet.Cells[nrOfRows + 1, 1];
                    var objects = new double[nrOfRows, nrOfColumns];
                    for (var line = 0; line < nrOfRows; line++)
                    {
                        for (var j = 0; j < nrOfColumns; j++)
                        {
                            objects[line, j] = hydroObjects[line].InitialStates[j].Value;
                        }
                    }

                    // With 3 objects and 2 states the values fill B2:C4, so three range
                    // assignments cover the whole sheet.
                    var topLeftRange = worksheet.Cells[2, 2];
                    var bottomRightRange = worksheet.Cells[nrOfRows + 1, nrOfColumns + 1];
                  
                    try
                    {
                        // The one-dimensional header array fills the horizontal range, and the
                        // [n,1] array fills the single column.
                        worksheet.Range[topLeftHeaderRange, topRightHeaderRange].Value = headerRow;
                        worksheet.Range[topLeftObjectsRange, topRightObjectsRange].Value = headers;
                        worksheet.Range[topLeftRange, bottomRightRange].Value = objects;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        Debugger.Break();
                    }
                    break;
            }
        }

        /// <summary>
        /// Each sheet is checked against the model's objects of its type. Mismatches set
        /// anomalyFound, and rows or names that cannot be placed set importFailed.
        /// </summary>
        private static ImportResultEnum ImportICFromExcel(Model model, string filename)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            bool anomalyFound, importFailed;
            anomalyFound = importFailed = false;
            var nrOfImports = 0;
            // A new Excel instance is started for this import and is quit in the finally block
            // whether or not the import succeeds.
            var excelApplication = new Excel.Application();
            try
            {
                var thisWorkbook = excelApplication.Workbooks.Open(filename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                foreach (var type in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
                {
                    var hydroObjects = model.Objects.FindByType(type).ToList();
                    var worksheetExists = false;
                    var typeAsString = type.ToString();
                    // Several sheets can have the same type name, and each one is applied in turn.
                    var worksheets = thisWorkbook.Sheets.Cast<Excel.Worksheet>().Where(worksheet => worksheet.Name == typeAsString);
                    foreach (Excel.Worksheet worksheet in worksheets)
                    {
                        worksheetExists = true;
                        var usedRange = worksheet.UsedRange;
                        // UsedRange.Value returns a 1-based array, so the upper bounds below equal
                        // the row and column counts.
                        var cellValues = (object[,])usedRange.Value;

                        uint countIPWithStates = 0;

                        int nrOfRows = cellValues.GetUpperBound(0);
                        int nrOfCols = cellValues.GetUpperBound(1);

                        // A sheet needs a name column and at least one data column, plus a header
                        // and a data row. A smaller sheet counts as an anomaly only if the model
                        // has objects of this type.
                        if (nrOfRows < 2 || nrOfCols < 2)
                        {
                            if (hydroObjects.Any())
                            {
                                anomalyFound = true;
                            }
                            continue;
                        }

                        // Any sheet that gets this far has at least two rows, so a sheet with data
                        // for a type the model lacks always fails.
                        if (!hydroObjects.Any())
                        {
                            if (nrOfRows >= 2)
                            {
                                importFailed = true;
                            }
                            continue;
                        }

                        if (type == ObjectsType.Planner)
                        {
                            // Planner data comes in row pairs, so an odd row count cannot be
                            // parsed and the whole sheet is skipped.
                            if (nrOfRows % 2 != 0)
                            {
                                if (hydroObjects.Any(ho => ho.InitialStates.Any()))
                                {
                                    anomalyFound = true;
                                }
                                continue;
                            }

                            // i steps 1, 3, 5 and so on: row i holds the state names and row i+1
                            // holds the object name and values.
                            for (int i = 1; i < nrOfRows; i+=2)
                            {
                                // An empty name cell makes ToString throw, and the outer catch
                                // wraps the exception.
                                var objectName = cellValues[i + 1, 1].ToString();
                                var hydroObject = hydroObjects.FirstOrDefault(ho => ho.Description == objectName);
                                if (hydroObject == null)
                                {
                                    importFailed = true;
                                    continue;
                                }

                                if (hydroObject.InitialStates.Any())
                                {
                                    countIPWithStates++;
                                }
                                nrOfImports++;
                                var countPars = 0;
                                // Each non-empty name cell counts, even if no state matches it.
                                // Such a cell sets no value, but it still counts for the checks
                                // below.
                                for (int j = 2; j <= nrOfCols; j++)
                                {
                                    if (cellValues[i, j] != null && !string.IsNullOrEmpty(cellValues[i, j].ToString()))
                                    {
                                        ++countPars;
                                        var parameter = hydroObject.InitialStates.FirstOrDefault(p => p.LongName == cellValues[i, j].ToString());
                                        if (parameter != null)
                                        {
                                            parameter.Value = Convert.ToDouble(cellValues[i + 1, j]);
                                        }
                                    }

                                }
                                // An object with 3 states whose row names only 2 leaves one state
                                // unchanged, which is an anomaly. Naming 4 fails the import.
                                if (hydroObject.InitialStates.Count > countPars)
                                {
                                    anomalyFound = true;
                                }
                                if (hydroObject.InitialStates.Count < countPars)
                                {
                                    importFailed = true;
                                }
                            }
                        }
                        else
                        {
                            // Header columns are resolved once from the first object's states, and
                            // later objects are set by the same index order.
                            var parameters = hydroObjects[0].InitialStates;
                            var nrOfPars = parameters.Count;
                            var columnsWithPars = new int[nrOfPars];
                            for (var i = 0; i < nrOfPars; i++)
                            {
                                columnsWithPars[i] = -1;
                                // j is a column offset: column j+1 is checked, so columns 2 to
                                // nrOfCols are covered. If a name repeats, the last match wins,
                                // and -1 means the state is absent.
                                for (int j = 1; j < nrOfCols; j++)
                                {
                                    if (cellValues[1, j + 1] != null && parameters[i].LongName == cellValues[1, j + 1].ToString())
                                    {
                                        columnsWithPars[i] = j;
                                    }
                                }
                            }
                            // For states [A,B] and a header of "desc, B, A", columnsWithPars is
                            // [2,1], so A is read from column 3.
                            for (int i = 1; i < nrOfRows; i++)
                            {
                                var objectName = cellValues[i + 1, 1].ToString();
                                var hydroObject = hydroObjects.FirstOrDefault(ho => ho.Description == objectName);
                                if (hydroObject == null)
                                {
                                    importFailed = true;
                                    continue;
                                }

                                // Every matched row counts here, whether or not the object has
                                // states, and a repeated object name counts twice.
                                countIPWithStates++;
                                nrOfImports++;
                                for (var j = 0; j < nrOfPars; j++)
                                {
                                    var col = columnsWithPars[j];
                                    if (col >= 0)
                                    {
                                        // States whose names are missing from the header keep
                                        // their current values.
                                        hydroObject.InitialStates[j].Value = Convert.ToDouble(cellValues[i + 1, col + 1]);
                                    }
                                }
                            }
                        }

                        // The count must equal the number of objects that have states. Missing
                        // rows or repeated rows therefore set anomalyFound.
                        if (hydroObjects.Count(dd => dd.InitialStates.Any()) != countIPWithStates)
                        {
                            anomalyFound = true;
                        }
                    }
                    // A model with stateful objects of this type but no matching sheet also counts
                    // as an anomaly.
                    if (!worksheetExists && hydroObjects.Any() && hydroObjects.Count(ho => ho.InitialStates.Any()) > 0)
                    {
                        anomalyFound = true;
                    }
                }
                // The workbook is closed without saving. On the exception path Close is skipped
                // and only Quit runs.
                thisWorkbook.Close(false, Type.Missing, Type.Missing);
                return GetImportResult(anomalyFound, importFailed, nrOfImports > 0);
            }
            catch (Exception e)
            {
                // Every failure inside the import, including COM and conversion errors, reaches
                // the caller as an InvalidOperationException that names the file.
                throw new InvalidOperationException(string.Format("Failed to import initial states from file '{0}'", filename), e);
            }
            finally
            {
                excelApplication.Quit();
            }
        }
    }
}
