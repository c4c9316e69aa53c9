using System;
using System.IO;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// Initial conditions through RSModel's .xlsx paths (WriteICWorksheet, ImportICFromExcel) on
    /// the Excel stand-in. The parameter worksheets read HydroObject.Series (DataPoints, WPF) and
    /// cannot run here.
    /// </summary>
    [Collection("RS")]
    public class ExcelICTests : IDisposable
    {
        private readonly string tempDir = Directory.CreateTempSubdirectory("rstests").FullName;

        public void Dispose() => Directory.Delete(tempDir, true);

        [Fact]
        public void InitialConditionsGoThroughAWorkbook()
        {
            var source = RSTestModel.Basin();
            source.GR3.InitialStates.Find("HIni").Value = 0.04;
            source.Reach.InitialStates.Find("QIni").Value = 1.5;
            string file = Path.Combine(tempDir, "ic.xlsx");
            RSTestModel.RSModelWith(RSTestModel.ProjectWithout(source.Model, source.Solver)).ExportInitialConditions(source.Model, file);
            var target = RSTestModel.Basin();

            Assert.Equal(ImportResultEnum.FullImport, RSTestModel.Import("ImportICFromExcel", target.Model, file));

            Assert.Equal(0.04, target.GR3.InitialStates.Find("HIni").Value);
            Assert.Equal(1.5, target.Reach.InitialStates.Find("QIni").Value);

            var renamed = RSTestModel.Basin();
            renamed.GR3.Description = "Elsewhere";
            // A renamed object matches no row of its sheet: its row is unused and it keeps its value.
            Assert.Equal(ImportResultEnum.IncompleteWithUnusedData, RSTestModel.Import("ImportICFromExcel", renamed.Model, file));
            Assert.Equal(0d, renamed.GR3.InitialStates.Find("HIni").Value);
        }
    }
}
