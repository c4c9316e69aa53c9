/*
 * Checks that initial states survive a round trip through an .xlsx workbook, and that exported
 * results land in the expected cells. Each test builds a basin with RSTestModel.Basin and exports
 * through an RSModel made from a project. It then reopens the file or reimports it, reaching the
 * importer by its method name through RSTestModel.Import. xUnit makes a new instance of the class
 * for each test, so each test writes into its own temporary folder and Dispose removes that
 * folder.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// Initial conditions (WriteICWorksheet, ImportICFromExcel) and the results of a run
    /// (ExportResultsToExcel) through RSModel's .xlsx paths on the Excel stand-in. The parameter
    /// worksheets read HydroObject.Series (DataPoints, WPF) and cannot run here.
    /// </summary>
    [Collection("RS")]
    public class ExcelICTests : IDisposable
    {
        /// <summary>
        /// Made once per test instance, so the ic.xlsx and results.xlsx files of different tests
        /// never share a path.
        /// </summary>
        private readonly string tempDir = Directory.CreateTempSubdirectory("rstests").FullName;

        /// <summary>
        /// The delete is recursive, so the workbooks written by the test go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(tempDir, true);

        [Fact]
        public void InitialConditionsGoThroughAWorkbook()
        {
            var source = RSTestModel.Basin();
            // The values differ from the defaults, so the target can only end up with them by
            // reading the file.
            source.GR3.InitialStates.Find("HIni").Value = 0.04;
            source.Reach.InitialStates.Find("QIni").Value = 1.5;
            string file = Path.Combine(tempDir, "ic.xlsx");
            // ExportInitialConditions is handed source.Model directly, so the workbook holds the
            // 0.04 and 1.5 set just above.
            RSTestModel.RSModelWith(RSTestModel.ProjectWithout(source.Model, source.Solver)).ExportInitialConditions(source.Model, file);
            // A fresh basin with its default states is the import target.
            var target = RSTestModel.Basin();

            // FullImport stands against the IncompleteWithUnusedData case below, where one row
            // finds no object.
            Assert.Equal(ImportResultEnum.FullImport, RSTestModel.Import("ImportICFromExcel", target.Model, file));

            Assert.Equal(0.04, target.GR3.InitialStates.Find("HIni").Value);
            Assert.Equal(1.5, target.Reach.InitialStates.Find("QIni").Value);

            var renamed = RSTestModel.Basin();
            renamed.GR3.Description = "Elsewhere";
            // A renamed object matches no row of its sheet: its row is unused and it keeps its value.
            Assert.Equal(ImportResultEnum.IncompleteWithUnusedData, RSTestModel.Import("ImportICFromExcel", renamed.Model, file));
            // 0 is the fresh basin's default HIni, so nothing from the file reached the renamed
            // object.
            Assert.Equal(0d, renamed.GR3.InitialStates.Find("HIni").Value);
        }

        [Fact]
        public void InitialConditionsImportPastAnEmptyHeaderCell()
        {
            var source = RSTestModel.Basin();
            source.GR3.InitialStates.Find("HIni").Value = 0.04;
            string file = Path.Combine(tempDir, "ic.xlsx");
            RSTestModel.RSModelWith(RSTestModel.ProjectWithout(source.Model, source.Solver)).ExportInitialConditions(source.Model, file);
            // A note two columns right of the states: the used range takes in a column with no header.
            var workbook = new Application().Workbooks.Open(file);
            var sheet = workbook.Worksheets.Cast<Worksheet>().Single(s => s.Name == "GR3");
            // The used range's Value is a 1-based object[,] array, so its upper bound in dimension
            // 1 is the number of used columns; columns + 2 leaves one blank column between the
            // states and the note.
            int columns = ((object[,])sheet.UsedRange.Value).GetUpperBound(1);
            sheet.Cells[2, columns + 2] = "checked";
            // The edited workbook is saved over the same path, then closed without saving again,
            // so the import reads the edited file.
            workbook.SaveAs(file);
            workbook.Close(false);
            var target = RSTestModel.Basin();

            // The returned code is not checked; only the state value after the blank header column
            // matters here.
            RSTestModel.Import("ImportICFromExcel", target.Model, file);

            Assert.Equal(0.04, target.GR3.InitialStates.Find("HIni").Value);
        }

        [Fact]
        public void ExportedResultsHoldTheSelectedSeriesUnderTheirHeaders()
        {
            var m = RSTestModel.Basin();
            // Solve fills the result series that the selection refers to; the final check that
            // q.Max() is above 0 relies on it.
            m.Solver.Solve(m.Model);
            var project = RSTestModel.ProjectWithout(m.Model, m.Solver);
            var selection = new SeriesSelection("Selection 1");
            // The order of these pairs fixes the indexes used below: selection[1] is the GR3's Q
            // and selection[2] is the reach's QDown.
            foreach (var (ho, name) in new (HydroObject, string)[] { (m.Station, "P"), (m.GR3, "Q"), (m.Reach, "QDown") })
            {
                selection.Add(new SeriesReference(ho, ho.Results.First(r => r.Parameter.Name == name)));
            }
            // SeriesSelections is set through reflection, so its setter need not be public; the
            // project then holds only this selection, which is also made current.
            typeof(Project).GetProperty("SeriesSelections").SetValue(project, new ObservableCollection<SeriesSelection> { selection });
            project.CurrentSeriesSelection = selection;
            var rsModel = RSTestModel.RSModelWith(project);
            string file = Path.Combine(tempDir, "results.xlsx");

            // As the Selection's export: the results are loaded (LoadPlot), then written. Opening the
            // saved file afterwards (Process.Start) finds no application for it here.
            rsModel.LoadResultsFromActiveModel();
            var error = Record.Exception(() => rsModel.ExportResultsToExcel(file));
            // A Win32Exception from opening the saved file is let through; any other exception
            // fails the test with its text as the message.
            Assert.True(error is null or Win32Exception, error?.ToString());

            var workbook = new Application().Workbooks.Open(file);
            // Worksheets[1] is the first sheet, since the collection is 1-based.
            var cells = workbook.Worksheets[1].Cells;
            float[] q = RSTestModel.ResultOf(m.GR3, "Q"), reach = RSTestModel.ResultOf(m.Reach, "QDown");
            // Row 1 holds the headers, each made of the object's description, " - " and the
            // parameter's long name; columns 3 and 4 carry the second and third selected series.
            Assert.Equal("Basin - " + selection[1].Parameter.LongName, (string)cells[1, 3].Value);
            Assert.Equal("Reach - " + selection[2].Parameter.LongName, (string)cells[1, 4].Value);
            // Data begins on row 2 with one row per step, so value i sits on row i + 2; each cell
            // comes back as a double and is cast to float, so it compares exactly with the stored
            // float result.
            for (int i = 0; i < q.Length; i++)
            {
                Assert.Equal(q[i], (float)(double)cells[i + 2, 3].Value);
                Assert.Equal(reach[i], (float)(double)cells[i + 2, 4].Value);
            }
            // This rules out a pass where both sides are all zeros.
            Assert.True(q.Max() > 0);
            workbook.Close(false);
        }
    }
}
