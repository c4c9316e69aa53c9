// Stands in for the Excel interop assembly: Excel's Application, here without Excel. The workbooks
// it opens are .xlsx files held in memory by ClosedXML.
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public bool DisplayAlerts { get; set; }

        public WorkbookCollection Workbooks { get; } = new WorkbookCollection();

        /// <summary>Closes, without saving, the workbooks still open.</summary>
        public void Quit()
        {
            foreach (var workbook in Workbooks.Opened.ToArray())
            {
                workbook.Close(false);
            }
        }

        /// <summary>
        /// The workbooks of the application (Excel's Workbooks). The interface of that name beside
        /// this assembly cannot be returned here, as it lives in the assembly that references this one.
        /// </summary>
        public sealed class WorkbookCollection
        {
            internal readonly List<Workbook> Opened = new List<Workbook>();

            /// <summary>A new workbook with one blank sheet, as the worksheet template gives.</summary>
            public Workbook Add(object Template)
            {
                var workbook = new XLWorkbook();
                workbook.Worksheets.Add("Sheet1");
                return Track(workbook);
            }

            /// <summary>Opens the file; Excel's further open options are ignored.</summary>
            public Workbook Open(string Filename, params object[] options)
            {
                return Track(new XLWorkbook(Filename));
            }

            private Workbook Track(XLWorkbook workbook)
            {
                var opened = new Workbook(workbook, this);
                Opened.Add(opened);
                return opened;
            }
        }
    }
}
