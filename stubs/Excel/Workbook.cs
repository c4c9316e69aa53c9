// Stands in for the Excel interop assembly: a workbook, kept in memory by ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Workbook
    {
        private readonly XLWorkbook workbook;
        private readonly Application.WorkbookCollection owner;

        internal Workbook(XLWorkbook workbook, Application.WorkbookCollection owner)
        {
            this.workbook = workbook;
            this.owner = owner;
            Sheets = new Sheets(workbook);
        }

        public Sheets Sheets { get; }

        public Sheets Worksheets => Sheets;

        /// <summary>Writes the workbook as .xlsx (the only format asked for), replacing an existing file.</summary>
        public void SaveAs(object Filename, params object[] options)
        {
            workbook.SaveAs((string)Filename);
        }

        /// <summary>Closes the workbook; the callers never save on closing.</summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            owner.Opened.Remove(this);
            workbook.Dispose();
        }
    }
}
