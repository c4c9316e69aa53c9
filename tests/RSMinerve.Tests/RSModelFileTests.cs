/*
 * Round-trips model data through the application's file formats and checks what comes back:
 * initial conditions as text, a whole sub-model as XML, series selections across cultures, monthly
 * .apo results, a comparator's text form, data-source references and the upgrade of an older file.
 * Each test builds the basin from RSTestModel, often edits it through Edited, writes with one
 * object and reads into another or into a fresh basin, then compares values. Files go in a
 * temporary folder owned by the test instance, which Dispose removes with everything in it.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// Parameters, initial conditions and models written to files and read back through RS's own
    /// methods. RSModel's constructor and Project's create WPF-bound objects, so RSModel and Project
    /// are made without their constructors (RSTestModel) and given the model and solver.
    /// </summary>
    [Collection("RS")]
    public class RSModelFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder and files of
        /// the same name in different tests don't collide.
        /// </summary>
        private readonly string tempDir = Directory.CreateTempSubdirectory("rstests").FullName;

        /// <summary>
        /// Recursive delete, since the tests leave several files behind.
        /// </summary>
        public void Dispose() => Directory.Delete(tempDir, true);

        private string Temp(string name) => Path.Combine(tempDir, name);

        /// <summary>
        /// Sets area, K, zone and both initial states to the values the later asserts look for
        /// (0.04, 1.5, "Upper", the parameter list), so a round trip that lost any of them would
        /// fail.
        /// </summary>
        private static RSTestModel Edited()
        {
            var m = RSTestModel.Basin();
            m.GR3.Parameters.Find("A").Value = 2.5e6;
            m.GR3.Parameters.Find("K").Value = 0.02;
            m.GR3.SetZone("Upper");
            m.GR3.InitialStates.Find("HIni").Value = 0.04;
            m.Reach.InitialStates.Find("QIni").Value = 1.5;
            return m;
        }

        // The parameter exports and imports (text and .xlsx) read HydroObject.Series, a list of
        // DataPoints, which holds a WPF Color: they cannot run here. The initial-condition paths can.

        [Fact]
        public void InitialConditionsGoThroughTheTextFormat()
        {
            var source = Edited();
            // The exporter needs an RSModel over a project; the project holds the edited model and
            // its solver.
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(source.Model, source.Solver));
            rsModel.ExportInitialConditions(source.Model, Temp("ic.txt"));
            // A fresh basin is built, so reading 0.04 and 1.5 afterwards can only come from the
            // file.
            var target = RSTestModel.Basin();

            // The import is reached by name through RSTestModel.Import, which returns the result
            // kind; FullImport means every object found a line and every line was used.
            Assert.Equal(ImportResultEnum.FullImport, RSTestModel.Import("ImportICFromTxt", target.Model, Temp("ic.txt")));

            Assert.Equal(0.04, target.GR3.InitialStates.Find("HIni").Value);
            Assert.Equal(1.5, target.Reach.InitialStates.Find("QIni").Value);
            // The text file also carries a date, which reads back as the run's start.
            Assert.Equal(RSTestModel.Start, RSModel.GetDateOfInitialConditions(Temp("ic.txt")));
        }

        [Fact]
        public void TextImportReportsMissingAndUnusedObjects()
        {
            var source = Edited();
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(source.Model, source.Solver));
            rsModel.ExportInitialConditions(source.Model, Temp("ic.txt"));

            // An extra GR3 in the target finds no line; a target without the reach leaves its line unused.
            var larger = RSTestModel.Basin();
            larger.Add(ObjectsType.GR3, "Other");
            Assert.Equal(ImportResultEnum.Incomplete, RSTestModel.Import("ImportICFromTxt", larger.Model, Temp("ic.txt")));
            var smaller = RSTestModel.Basin();
            smaller.Model.Objects.Remove(smaller.Reach);
            Assert.Equal(ImportResultEnum.CompleteWithUnusedData, RSTestModel.Import("ImportICFromTxt", smaller.Model, Temp("ic.txt")));
            // The public ImportInitialConditions reports the same case as a message; only its
            // opening words are checked.
            Assert.StartsWith("All objects' IC of the RS Model have been updated. However", RSModel.ImportInitialConditions(smaller.Model, Temp("ic.txt")));
        }

        [Fact]
        public void ModelWrittenAsXmlReadsBackWithObjectsLinksAndParameters()
        {
            var source = Edited();
            // An empty Model is enough for the project because ExportSubModel is given the model
            // to write.
            var project = RSTestModel.ProjectWithout(new Model(), source.Solver);
            project.ExportSubModel(Temp("m.rsm"), source.Model);

            Model back;
            using (var reader = XmlReader.Create(Temp("m.rsm"))) back = project.LoadImportedSubModel(reader);

            // The Guid is carried, so the read model keeps the identity of the written one.
            Assert.Equal(source.Model.Guid, back.Guid);
            // Only the set of descriptions is checked: the ordering maps each name to a fixed
            // rank, so the order in which objects are read doesn't matter.
            Assert.Equal(new[] { "V-Station", "Basin", "Junction", "Reach" }, back.Objects.Select(o => o.Description).OrderBy(d => d == "V-Station" ? 0 : d == "Basin" ? 1 : d == "Junction" ? 2 : 3));
            var gr3 = back.Objects.Single(o => o.Type == ObjectsType.GR3);
            Assert.Equal(source.GR3.Parameters.Select(p => p.Value), gr3.Parameters.Select(p => p.Value));
            Assert.Equal(0.04, gr3.InitialStates.Find("HIni").Value);
            Assert.Equal("Upper", gr3.Zone);
            Assert.Equal(3, back.Links.Count());
            // The link into the GR3 must have a station upstream and the same source>target data
            // pairs as the written link, in the same order.
            var link = back.Links.Single(l => l.DownObject == gr3);
            Assert.Equal(ObjectsType.Station, link.UpObject.Type);
            Assert.Equal(source.Model.Links.Single(l => l.DownObject == source.GR3).UpDownDataLinks.Select(d => d.SourceName + ">" + d.TargetName),
                link.UpDownDataLinks.Select(d => d.SourceName + ">" + d.TargetName));
            // The link is also in the GR3's own UpLinks, so the read objects are wired to each
            // other and not just listed on the model.
            Assert.Contains(link, gr3.UpLinks);

            // The read model simulates like the written one.
            var solver = RSTestModel.Basin().Solver;
            solver.Solve(back);
            source.Solver.Solve(source.Model);
            // The reach is found by its type, LagTime, since the read model's objects are new
            // instances.
            Assert.Equal(RSTestModel.ResultOf(source.Reach, "QDown"), RSTestModel.ResultOf(back.Objects.Single(o => o.Type == ObjectsType.LagTime), "QDown"));
        }

        [Fact]
        public void SelectionThresholdSavedInOneCultureReadsBackInAnother()
        {
            var m = RSTestModel.Basin();
            var project = RSTestModel.ProjectWithout(m.Model, m.Solver);
            // The project is built without its constructor, so its SeriesSelections collection is
            // assigned through reflection before OpenSeriesSelection adds to it.
            typeof(Project).GetProperty("SeriesSelections").SetValue(project, new ObservableCollection<SeriesSelection>());
            var selection = new SeriesSelection("Selection 1");
            selection.Add(new SeriesReference(m.Reach, m.Reach.Results.First(r => r.Parameter.Name == "QDown")) { Threshold = 2.5 });
            var text = new StringWriter();
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // German formatting uses a comma as decimal separator and US a point, so a
                // threshold written with the current culture as "2,5" would not read back as 2.5.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                using (var writer = XmlWriter.Create(text)) project.SaveSeriesSelection(selection, writer);
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                using (var reader = XmlReader.Create(new StringReader(text.ToString())))
                {
                    // MoveToContent skips the XML declaration so OpenSeriesSelection starts on the
                    // root element.
                    reader.MoveToContent();
                    project.OpenSeriesSelection(reader);
                }
            }
            finally
            {
                // Culture is per thread, so it is restored even when a write or read throws, and
                // later tests don't run under de-DE or en-US.
                CultureInfo.CurrentCulture = culture;
            }

            var read = project.SeriesSelections.Single().Single();
            // The reference resolves back to the very reach object of the project's model.
            Assert.Same(m.Reach, read.HydroObject);
            Assert.Equal(2.5, read.Threshold);
        }

        [Fact]
        public void ApoExportAveragesEachMonthOverItsSteps()
        {
            var m = RSTestModel.Basin();
            // Solve first so the reach's QDown holds results.
            m.Solver.Solve(m.Model);
            var project = RSTestModel.ProjectWithout(m.Model, m.Solver);
            float[] q = RSTestModel.ResultOf(m.Reach, "QDown");
            var selection = new SeriesSelection("Selection 1");
            selection.Add(new SeriesReference(m.Reach, m.Reach.Results.First(r => r.Parameter.Name == "QDown")) { Values = q });
            // The export is given no selection, so this one is set as the project's current one.
            project.CurrentSeriesSelection = selection;

            RSTestModel.RSModelWith(project).ExportResultsToApo(Temp("results.apo"));

            // One month: the steps but the last are summed and averaged.
            string[] row = File.ReadAllLines(Temp("results.apo")).Last().Split('\t');
            // Year and month lead the row; the run lies in January 2020.
            Assert.Equal(new[] { "2020", "1" }, row.Take(2));
            // With the basin's 49 hourly records, the first 48 are summed as doubles and divided
            // by 48, the last being left out; the row must match to nine decimals.
            Assert.Equal(q.Take(q.Length - 1).Sum(v => (double)v) / (q.Length - 1), double.Parse(row[2]), 9);
        }

        [Fact]
        public void ComparatorGoesThroughTheTextFormatWithItsParameters()
        {
            // Add returns the base object type, cast to Comparator for its ValueCategory.
            var comparator = (Comparator)RSTestModel.Basin().Add(ObjectsType.Comparator, "Comparator");
            comparator.Parameters.Find("Reference threshold").Value = 2;
            var names = comparator.Parameters.Select(p => p.Name).ToList();
            var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream, leaveOpen: true)) comparator.Write(writer);
            // Writing must leave the parameter list as it was, in name and order.
            Assert.Equal(names, comparator.Parameters.Select(p => p.Name));

            // The writer left the stream open through leaveOpen; rewinding lets the factory read
            // from the start.
            stream.Position = 0;
            Comparator read;
            // The factory builds the object from the text alone; the cast checks it came back as a
            // Comparator.
            using (var reader = new StreamReader(stream)) read = (Comparator)HydroObjectFactory.Create(reader);

            Assert.Equal(names, read.Parameters.Select(p => p.Name));
            Assert.Equal(2, read.Parameters.Find("Reference threshold").Value);
            read.ValueCategory = CategoryEnum.Height;
            // Setting the category after reading retypes the threshold, so the parameter read from
            // the file is still tied to the comparator's category.
            Assert.Equal(CategoryEnum.Height, read.Parameters.Find("Reference threshold").Type);
        }

        [Fact]
        public void DataSourcesReadFromAFileTakeTheGroupAndDatasetOfTheOpenDatabase()
        {
            var m = RSTestModel.Basin();
            var chosen = m.Solver.FindDataSource("Station");
            DB.IDatabaseService service = new DB.DatabaseService();
            service.OpenDatabase(RSTestModel.Data("Db.dbx"));
            // Group and dataset come from this first service's database.
            chosen.Group = service.Database.Groups.First();
            chosen.Dataset = chosen.Group.Datasets.First();
            var text = new StringWriter();
            // Written under the element name "Solver", then read into a new Solver.
            using (var writer = XmlWriter.Create(text)) m.Solver.Write("Solver", writer);

            var solver = new Solver();
            using (var reader = XmlReader.Create(new StringReader(text.ToString())))
            {
                reader.MoveToContent();
                solver.Read(reader);
            }
            var rsModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(m.Model, solver));
            // A second DatabaseService opens the same file, giving its own Group and Dataset
            // objects.
            rsModel.DatabaseService = new DB.DatabaseService();
            rsModel.OpenDatabase(RSTestModel.Data("Db.dbx"));

            DataSource read = solver.FindDataSource("Station");
            // Assert.Same shows the read data source points at the objects of the database opened
            // in rsModel, which here is opened after solver.Read.
            Assert.Same(rsModel.DatabaseService.Database.Groups.First(), read.Group);
            Assert.Same(read.Group.Datasets.First(), read.Dataset);
            // "Demo" is the first dataset's name in Data/Db.dbx.
            Assert.Equal("Demo", read.Dataset.Name);
        }

        [Fact]
        public void OlderFileIsUpgradedToTheCurrentVersion()
        {
            var m = RSTestModel.Basin();
            var gr4j = m.Add(ObjectsType.GR4J, "Old basin");
            // Exported with the GR4J in the basin; the file's version attribute is then rewritten
            // to 2.8.
            RSTestModel.ProjectWithout(new Model(), m.Solver).ExportSubModel(Temp("old.rsm"), m.Model);
            // A 2.8 file held the GR4J stores in millimetres.
            var doc = new XmlDocument();
            doc.Load(Temp("old.rsm"));
            doc.DocumentElement.SetAttribute("version", "2.8");
            // XPath finds the GR4J's SIni among its initial states.
            var sIni = doc.SelectSingleNode("//GR4J/InitialStates/Parameter[Name='SIni']");
            // InsertAfter returns the new Unit element, placed right after Name, and its text is
            // set to "mm".
            sIni.InsertAfter(doc.CreateElement("Unit"), sIni["Name"]).InnerText = "mm";
            sIni["Value"].InnerText = "150";
            doc.Save(Temp("old.rsm"));

            // CheckForUpdate is true for the 2.8 file and false once Update has rewritten it.
            Assert.True(FileVersion.CheckForUpdate(Temp("old.rsm")));
            FileVersion.Update(Temp("old.rsm"));

            Assert.False(FileVersion.CheckForUpdate(Temp("old.rsm")));
            doc.Load(Temp("old.rsm"));
            Assert.Equal("2.9", doc.DocumentElement.GetAttribute("version"));
            sIni = doc.SelectSingleNode("//GR4J/InitialStates/Parameter[Name='SIni']");
            // 150 mm becomes 0.15 m, read with the invariant-culture parser and compared to nine
            // decimals.
            Assert.Equal(0.15, RSApplication.DoubleFromInvariantString(sIni["Value"].InnerText), 9);
        }
    }
}
