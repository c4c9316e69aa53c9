/*
 * Imports hydrological object parameters, series values, zones and initial states into a model,
 * from either an Excel workbook or a tab-separated text file. Each import groups the model's
 * objects by ObjectsType. It matches incoming rows to objects by Description and matches columns
 * to parameters or states by name, then writes the values it finds. Two flags are kept along the
 * way: one for model objects or types that got no data, and one for file data with no target. Both
 * flags and a count of matched rows go to GetImportResult, which folds them into one
 * ImportResultEnum. Any exception raised while reading is rethrown as an InvalidOperationException
 * that names the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using log4net;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using Excel = Microsoft.Office.Interop.Excel;

namespace RSMinerve.RS
{
    public partial class RSModel : BindableBase
    {
        /// <summary>
        /// Expects one worksheet per object type, named exactly as the ObjectsType value. Row 1
        /// holds column headers, column 1 holds object descriptions, and each later row holds one
        /// object's values. Header cells equal to a parameter LongName, a series Description or the
        /// text Zone select the columns that are read; other columns are ignored.
        /// </summary>
        private static ImportResultEnum ImportParametersFromExcel(Model model, string filename)
        {
            // These three values are shared across all sheets. isIncomplete marks model objects
            // left without data, hasUnusedData marks sheet rows that matched nothing, and
            // readCount totals matched rows so the result can tell a partial import from none at
            // all.
            bool isIncomplete = false;
            bool hasUnusedData = false;
            var readCount = 0;

            // The Excel instance is created before the try block so that the finally block can
            // call Quit on it even when opening the workbook fails.
            var excel = new Excel.Application();
            try
            {
                Excel.Workbook workbook = excel.Workbooks.Open(filename);
                foreach (ObjectsType objectType in (ObjectsType[])Enum.GetValues(typeof(ObjectsType)))
                {
                    var hydroObjects = model.Objects.FindByType(objectType).ToList();
                    var isSheetPresent = false;
                    var typeAsString = objectType.ToString();
                    // Sheets are found by exact name, so a type with no sheet of that name leaves
                    // isSheetPresent false and is handled after this loop.
                    foreach (var sheet in workbook.Sheets.Cast<Excel.Worksheet>().Where(worksheet => worksheet.Name == typeAsString))
                    {
                        isSheetPresent = true;
                        var range = sheet.UsedRange;
                        // We must convert the value to array.
                        object[,] valueRange = range.Value;
                        // Range.Value from Excel interop is a 1-based array, so the upper bounds
                        // are the row and column counts. For example, a header plus three object
                        // rows in columns A to D gives rows 4 and columns 4.
                        int rows = valueRange.GetUpperBound(0);
                        int columns = valueRange.GetUpperBound(1);
                        // Fewer than two rows means no data below the header, and fewer than two
                        // columns means only the description column. Such a sheet sets nothing,
                        // and it only marks the import incomplete when the model has objects of
                        // this type.
                        if (rows < 2 || columns < 2)
                        {
                            if (hydroObjects.Count > 0)
                            {
                                isIncomplete = true;
                            }
                            continue;
                        }

                        // With no model objects of this type, the sheet is skipped; it counts as
                        // unused data only when it has more than two rows.
                        if (!hydroObjects.Any())
                        {
                            if (rows > 2)
                            {
                                hasUnusedData = true;
                            }
                            continue;
                        }
                        // The first object's parameter and series lists define the column layout
                        // for every object of the type, so all objects of one type are expected to
                        // share the same parameter and series order.
                        var parameters = hydroObjects[0].Parameters;
                        var nParameters = parameters.Count;
                        var series = hydroObjects[0].Series;
                        var nSeries = series.Count;
                        // Holds one zero-based sheet column per parameter, followed by one per
                        // series, with -1 for names not found. For example, with 3 parameters and
                        // 2 series, slot 4 is the second series.
                        var columnIndices = new int[nParameters + nSeries];
                        var zoneIndex = -1;
                        // c is a zero-based column index where 0 is the description column, and c
                        // + 1 turns it into Excel's 1-based column. If several headers read Zone,
                        // the last one wins.
                        for (var c = 1; c < columns; c++)
                        {
                                if (Convert.ToString(valueRange[1, c + 1]) == "Zone")
                                {
                                    zoneIndex = c;
                                }
                        }

                        // Parameters are matched by LongName and series by Description against the
                        // header row. The inner loop has no break, so a repeated header resolves
                        // to its rightmost column.
                        for (var p = 0; p < nParameters+nSeries; p++)
                        {
                            columnIndices[p] = -1;
                            for (var c = 1; c < columns; c++)
                            {
                                if (p < nParameters && parameters[p].LongName == Convert.ToString(valueRange[1, c + 1]))
                                {
                                    columnIndices[p] = c;
                                }

                                if (p >= nParameters && series[p-nParameters].Description == Convert.ToString(valueRange[1, c + 1]))
                                {
                                    columnIndices[p] = c;
                                }
                            }
                        }

                        var readLines = 0;
                        // r runs from 1 to rows - 1 and reads sheet row r + 1, which skips the
                        // header. With rows 4, sheet rows 2, 3 and 4 are read.
                        for (var r = 1; r < rows; r++)
                        {
                            // An empty description cell arrives as null, and calling ToString on
                            // it throws, which ends the import through the catch block.
                            string objectName = valueRange[r + 1, 1].ToString();
                            // Only the first object with this description receives the row,
                            // whereas both text imports write to every object that shares the
                            // description.
                            var hydroObject = hydroObjects.FirstOrDefault(ho => ho.Description == objectName);

                            if (hydroObject == null)
                            {
                                hasUnusedData = true;
                                continue;
                            }
                            readLines++;
                            readCount++;
                            // The zone cell is passed to SetZone as text; zoneIndex stays -1 when
                            // the header has no Zone column.
                            if(zoneIndex >= 0) hydroObject.SetZone(valueRange[r+1, zoneIndex+1].ToString());

                            for (var p = 0; p < nParameters+nSeries; p++)
                            {
                                int column = columnIndices[p];
                                if (column < 0)
                                {
                                    continue;
                                }

                                if (p < nParameters)
                                {
                                    hydroObject.Parameters[p].Value = Convert.ToDouble(valueRange[r + 1, column + 1]);
                                }
                                else
                                {
                                    // Series cells are handed as text to the series' own
                                    // FromString parser.
                                    hydroObject.Series[p - nParameters].FromString(Convert.ToString(valueRange[r + 1, column + 1]));
                                }
                            }
                        }

                        // readLines counts matched rows, not distinct objects, so any difference
                        // from the object count, whether from a missing object or a repeated row,
                        // marks the import incomplete.
                        if (hydroObjects.Count != readLines)
                        {
                            isIncomplete = true;
                        }
                    }

                    // A type that has objects in the model but no sheet of its name is incomplete;
                    // a missing sheet for a type with no objects changes nothing.
                    if (!isSheetPresent)
                    {
                        if (hydroObjects.Any())
                        {
                            isIncomplete = true;
                        }
                    }

                }

                // The workbook is closed without saving, and only after every type was visited; on
                // an exception, only Quit in the finally block runs.
                workbook.Close(false);
            }
            catch (Exception exception)
            {
                // Interop, conversion and lookup failures alike are wrapped with the file name, so
                // callers see one exception type.
                throw new InvalidOperationException(string.Format("Error during parameters import from file '{0}'",filename), exception);
            }
            finally
            {
                // Quit runs on success and failure alike, shutting down the Excel application
                // created above.
                excel.Quit();
            }
            return GetImportResult(isIncomplete, hasUnusedData, readCount>0);
        }

        /// <summary>
        /// Reads initial states from a tab-separated text file. Lines before an OBJECTS line are
        /// skipped, and each following "TypeName&lt;TAB&gt;count" line announces how many objects
        /// of that type follow; a line starting with VALUES ends that list. The blocks after it are
        /// read in the order the loop visits the listed types. A Planner block has two lines per
        /// object: a name line with state names, then a value line. Other types have one header
        /// line of state names followed by one line per object.
        /// </summary>
        private static ImportResultEnum ImportICFromTxt(Model model, string filename)
        {
            // A model with no objects returns None before the file is opened.
            if (!model.Objects.Any())
            {
                return ImportResultEnum.None;
            }

            bool isIncomplete = false;
            bool hasUnusedData = false;
            var readCount = 0;

            try
            {
                // The StreamReader closes the FileStream when it is disposed, including on the
                // early None returns inside the using block.
                var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                using(StreamReader sr = new StreamReader(fs))
                {
                    string line;
                    string[] values = null;
                    //Skip lines until Objects
                    do
                    {
                        line = sr.ReadLine();
                    } while (line != "OBJECTS" && !sr.EndOfStream);

                    // The search stops at the first OBJECTS line or at end of file. If the last
                    // line read is not OBJECTS, the file has no recognizable header and nothing is
                    // imported.
                    if (line != "OBJECTS")
                    {
                        return ImportResultEnum.None;
                    }

                    // Read objects number
                    var objects = new Dictionary<string, int>();
                    do
                    {
                        // When ReadLine returns null at end of file, the previous split is kept.
                        // The loop ends on the first line that does not have exactly two fields,
                        // which is expected to be the VALUES line.
                        values = sr.ReadLine()?.Split('\t') ?? values;
                        if (values == null || values.Length != 2)
                        {
                            break;
                        }
                        // Convert.ToInt32 throws on a count that is not a number, and a type
                        // listed twice makes Dictionary.Add throw; both end in the wrapped
                        // exception.
                        objects.Add(values[0], Convert.ToInt32(values[1]));
                    }
                    while (!sr.EndOfStream);

                    // If the list did not end on a line whose first field is VALUES, nothing is
                    // read and the result is None.
                    if (values == null || values.First() != "VALUES")
                    {
                        return ImportResultEnum.None;
                    }

                    // Before any values are read, a model type that has objects with initial
                    // states but is missing from the OBJECTS list already marks the import
                    // incomplete.
                    if (Enum.GetValues(typeof(ObjectsType)).Cast<ObjectsType>()
                        .Select(oType => new { oType, hydroObjects = model.Objects.FindByType(oType).ToList() })
                        .Where(a => a.hydroObjects.Count>0 && a.hydroObjects[0].InitialStates.Count>0 && !objects.ContainsKey(a.oType.ToString()))
                        .Select(a => a.oType).Any())
                    {
                        isIncomplete = true;
                    }

                    foreach (var object_type in objects)
                    {
                        // An unknown type name, or a stream already at its end, skips the entry
                        // without reading any lines, so the next known type reads from where this
                        // block would have started.
                        if (!Enum.TryParse(object_type.Key, out ObjectsType type) || sr.EndOfStream)
                        {
                            continue;
                        }

                        // Planner objects carry their own header, so their state names come from
                        // each object's first line rather than from one shared header.
                        if (type == ObjectsType.Planner)
                        {
                            var hydroObjectsPlanner = model.Objects.FindByType(type).ToList();
                            if (!hydroObjectsPlanner.Any())
                            {
                                hasUnusedData = true;
                                // With no Planner objects in the model, both lines of each
                                // announced object are read and dropped, which keeps the stream
                                // aligned with the next block.
                                for (int i = 1; i <= object_type.Value; i++)
                                {
                                    sr.ReadLine();
                                    sr.ReadLine();
                                }
                                continue;
                            }

                            // Fewer announced objects than model objects means some objects cannot
                            // receive data.
                            if (hydroObjectsPlanner.Count > object_type.Value)
                            {
                                isIncomplete = true;
                            }

                            var readLinesPlanner = 0;
                            for (var i = 1; i <= object_type.Value; i++)
                            {
                                values = sr.ReadLine()?.Split('\t') ?? values;
                                // The first field is the object name, and the remaining fields are
                                // this object's state names.
                                var initialStateNames = values.Skip(1).ToArray();
                                var selectedHydroObjectsPlanner =
                                    hydroObjectsPlanner.Where(x => x.Description == values[0])
                                        .ToList();
                                // An unmatched name counts as unused data; its value line is read
                                // and dropped so that the next name line starts the next pair.
                                if (!selectedHydroObjectsPlanner.Any())
                                {
                                    hasUnusedData = true;
                                    // Skip line
                                    sr.ReadLine();
                                    continue;
                                }

                                readLinesPlanner++;
                                readCount++;
                                // The value line's first field is not used. The fields after it
                                // line up by position with initialStateNames.
                                values = sr.ReadLine()?.Split('\t') ?? values;
                                // Every model object with this description receives the same
                                // values.
                                foreach (var hydroObject in selectedHydroObjectsPlanner)
                                {
                                    var initialStates = hydroObject.InitialStates;

                                    var nInitialStates = initialStates.Count;

                                    // More names than the object has states flags unused data, and
                                    // fewer flags incomplete. Only the counts are compared, not
                                    // which names match.
                                    if (initialStateNames.Length > nInitialStates)
                                    {
                                        hasUnusedData = true;
                                    }

                                    if (initialStateNames.Length < nInitialStates)
                                    {
                                        isIncomplete = true;
                                    }

                                    var stateValues = values.Skip(1).ToArray();
                                    for (var j = 0; j < initialStateNames.Length; j++)
                                    {
                                        // Each name is looked up by LongName, and a name with no
                                        // matching state is skipped. For example, names HA and HB
                                        // with values 0.5 and 1.2 set state HB to 1.2 even when HA
                                        // is unknown.
                                        var initialState =
                                            hydroObject.InitialStates.FirstOrDefault(
                                                p => p.LongName == initialStateNames[j]);
                                        if (initialState != null)
                                        {
                                            initialState.Value = Convert.ToDouble(stateValues[j]);
                                        }
                                    }
                                }

                            }

                            // Any difference between matched name lines and Planner objects in the
                            // model marks the import incomplete.
                            if (hydroObjectsPlanner.Count != readLinesPlanner)
                            {
                                isIncomplete = true;
                            }
                        }
                        else
                        {
                            // Read parameter names
                            values = sr.ReadLine()?.Split('\t') ?? values;
                            // The header's first field labels the name column, so dropping it
                            // makes parameterNamesRead line up with each row's value fields, which
                            // also drop the name.
                            var parameterNamesRead = values.Skip(1).ToArray();


                            // The header line has already been read, so skipping a type with no
                            // model objects only needs to drop the announced number of object
                            // lines.
                            var hydroObjects = model.Objects.FindByType(type).ToList();
                            if (!hydroObjects.Any())
                            {
                                hasUnusedData = true;
                                for (var i = 1; i <= object_type.Value; i++) sr.ReadLine(); // SKIP lines
                                continue;
                            }

                            if (hydroObjects.Count > object_type.Value)
                            {
                                isIncomplete = true;
                            }

                            // Maps each initial state of the first object to its position in the
                            // header, or -1 when it is absent. For example, the header Name, S2,
                            // S1 gives S1 index 1 and S2 index 0. The same mapping is used for
                            // every object of the type.
                            var initialStates = hydroObjects[0].InitialStates;
                            var len = initialStates.Count;
                            var indices = new int[len];
                            for (var i = 0; i < len; i++)
                            {
                                indices[i] = Array.IndexOf(parameterNamesRead, initialStates[i].LongName);
                            }

                            var readLines = 0;
                            for (var i = 1; i <= object_type.Value; i++)
                            {
                                values = sr.ReadLine()?.Split('\t') ?? values;
                                var hydroObjectName = values[0];
                                var parameterValues = values.Skip(1).ToArray();

                                var selectedHydroObjects =
                                    hydroObjects.Where(x => x.Description == hydroObjectName).ToList();
                                if (!selectedHydroObjects.Any())
                                {
                                    hasUnusedData = true;
                                    continue;
                                }

                                readLines++;
                                readCount++;
                                foreach (var hydroObject in selectedHydroObjects)
                                {
                                    for (var j = 0; j < len; j++)
                                    {
                                        var index = indices[j];
                                        if (index < 0)
                                        {
                                            continue;
                                        }
                                        // index points into parameterValues; a row with fewer
                                        // fields than the header throws IndexOutOfRangeException,
                                        // which ends in the wrapped exception.
                                        hydroObject.InitialStates[j].Value = Convert.ToDouble(parameterValues[index]);
                                    }
                                }

                            }
                            // readLines counts matched rows, so a missing object or a repeated
                            // name makes it differ from the object count and marks the import
                            // incomplete.
                            if (hydroObjects.Count != readLines)
                            {
                                isIncomplete = true;
                            }
                        }
                    }
                }

                return GetImportResult(isIncomplete, hasUnusedData, readCount > 0);

            }
            catch (Exception exception)
            {
                // Parsing, lookup and I/O failures are all rethrown as one exception type that
                // carries the file name.
                throw new InvalidOperationException(string.Format("Failed to import initial conditions from file '{0}'", filename), exception);
            }
        }

        /// <summary>
        /// Reads parameters, series values and zones using the same OBJECTS and VALUES layout as
        /// the initial-state import, except that every type, Planner included, uses one header line
        /// of column names followed by one line per object.
        /// </summary>
        private static ImportResultEnum ImportParametersFromTxt(Model model, string filename)
        {
            // A model with no objects returns None before the file is opened.
            if (!model.Objects.Any()) return ImportResultEnum.None;

            bool isIncomplete = false;
            bool hasUnusedData = false;
            var readCount = 0;

            try
            {
                var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                using(StreamReader sr = new StreamReader(fs))
                {
                    string line;
                    string[] data = null;
                    //Skip lines until Objects
                    do
                    {
                        line = sr.ReadLine();
                    } while (line != "OBJECTS" && !sr.EndOfStream);

                    if (line != "OBJECTS")
                    {
                        return ImportResultEnum.None;
                    }

                    // Read objects number
                    var objects = new Dictionary<string, int>();
                    do
                    {
                        data = sr.ReadLine()?.Split('\t') ?? data;
                        if (data == null || data.Length != 2)
                        {
                            break;
                        }

                        objects.Add(data[0], Convert.ToInt32(data[1]));
                    } while (!sr.EndOfStream);

                    if (data == null || data.First() != "VALUES")
                    {
                        return ImportResultEnum.None;
                    }


                    // Any model type that has objects but is not listed marks the import
                    // incomplete; unlike the initial-state check, objects need no initial states
                    // to count.
                    if (Enum.GetValues(typeof(ObjectsType)).Cast<ObjectsType>()
                        .Select(oType => new { oType, hydroObjects = model.Objects.FindByType(oType).ToList() })
                        .Where(a => a.hydroObjects.Count > 0 && !objects.ContainsKey(a.oType.ToString()))
                        .Select(a => a.oType).Any())
                    {
                        isIncomplete = true;
                    }

                    foreach (var object_type in objects)
                    {
                        // Unknown type names, or a stream already at its end, are skipped without
                        // reading any lines.
                        if (!Enum.TryParse(object_type.Key, out ObjectsType type) || sr.EndOfStream)
                        {
                            continue;
                        }

                        // Read parameter names
                        data = sr.ReadLine()?.Split('\t') ?? data;
                        var parameterNamesRead = data.Skip(1).ToArray();


                        // A header column named Zone supplies the zone text, which is applied to
                        // each matched object before its parameters.
                        var zoneIndex = Array.IndexOf(parameterNamesRead, "Zone");

                        var hydroObjects = model.Objects.FindByType(type).ToList();
                        if (!hydroObjects.Any())
                        {
                            hasUnusedData = true;
                            // The header line has already been read, so only the announced object
                            // lines are dropped to reach the next block.
                            for (var i = 1; i <= object_type.Value; i++) sr.ReadLine(); // SKIP lines
                            continue;
                        }


                        // Fewer announced objects than model objects means some objects cannot
                        // receive data.
                        if (hydroObjects.Count > object_type.Value)
                        {
                            isIncomplete = true;
                        }

                        // Parameters are located by LongName and series by Description in the
                        // header, using the first object's lists as the layout for every object of
                        // the type; -1 marks a column that is absent.
                        var parameters = hydroObjects[0].Parameters;
                        var len = parameters.Count;
                        var indices = new int[len];
                        for (var i = 0; i < len; i++)
                        {
                            indices[i] = Array.IndexOf(parameterNamesRead, parameters[i].LongName);
                        }

                        var series = hydroObjects[0].Series;
                        var lenSeries = series.Count;
                        var indicesSeries = new int[lenSeries];
                        for (var i = 0; i < lenSeries; i++)
                        {
                            indicesSeries[i] = Array.IndexOf(parameterNamesRead, series[i].Description);
                        }

                        var readLines = 0;
                        for (var i = 1; i <= object_type.Value; i++)
                        {
                            // The name field is split off so that the indices found in the header
                            // apply directly to parameterValues.
                            data = sr.ReadLine()?.Split('\t') ?? data;
                            var hydroObjectName = data[0];
                            var parameterValues = data.Skip(1).ToArray();

                            var selectedHydroObjects =
                                hydroObjects.Where(x => x.Description == hydroObjectName).ToList();
                            if (!selectedHydroObjects.Any())
                            {
                                hasUnusedData = true;
                                continue;
                            }
                            readLines++;
                            readCount++;

                            // Every model object with this description receives the same row of
                            // values.
                            foreach (var hydroObject in selectedHydroObjects)
                            {
                                if (zoneIndex >= 0) hydroObject.SetZone(parameterValues[zoneIndex]);

                                for (var j = 0; j < len; j++)
                                {
                                    var index = indices[j];
                                    if (index < 0)
                                    {
                                        continue;
                                    }
                                    hydroObject.Parameters[j].Value = Convert.ToDouble(parameterValues[index]);
                                }

                                for (var j = 0; j < lenSeries; j++)
                                {
                                    var index = indicesSeries[j];
                                    if (index < 0)
                                    {
                                        continue;
                                    }
                                    // Series cells are handed as text to the series' own
                                    // FromString parser.
                                    hydroObject.Series[j].FromString(parameterValues[index]);
                                }
                            }
                        }
                        // Any difference between matched rows and model objects of the type marks
                        // the import incomplete.
                        if (hydroObjects.Count != readLines)
                        {
                            isIncomplete = true;
                        }
                    }
                }
                return GetImportResult(isIncomplete, hasUnusedData, readCount>0);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(string.Format("Failed to import parameters from file '{0}'", filename), exception);
            }
        }

        /// <summary>
        /// Folds the three flags into one result. Incomplete with unused data gives
        /// IncompleteAndCompleteWithUnusedData when something was applied and AllUnused otherwise.
        /// Incomplete alone gives Incomplete even when nothing was applied, and unused data alone
        /// gives CompleteWithUnusedData. Neither flag gives FullImport when something was applied
        /// and None otherwise. For example, a file whose rows all name unknown objects, read into a
        /// model that has objects, sets both flags with no rows applied and yields AllUnused.
        /// </summary>
        private static ImportResultEnum GetImportResult(bool isIncomplete, bool hasUnusedData, bool hasImport)
        {
            return (isIncomplete && hasUnusedData) ? (hasImport ? ImportResultEnum.IncompleteAndCompleteWithUnusedData : ImportResultEnum.AllUnused) :
                    (isIncomplete ? ImportResultEnum.Incomplete :
                        (hasUnusedData ? ImportResultEnum.CompleteWithUnusedData : (hasImport ? ImportResultEnum.FullImport : ImportResultEnum.None)));
        }
    }
}
