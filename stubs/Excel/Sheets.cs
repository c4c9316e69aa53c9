// Stands in for the Excel interop assembly: the sheets of a workbook, 1-based as in Excel.
using System.Collections;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Sheets : IEnumerable
    {
        private readonly XLWorkbook workbook;

        internal Sheets(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        public int Count => workbook.Worksheets.Count;

        public Worksheet this[int index] => new Worksheet(workbook.Worksheet(index));

        /// <summary>
        /// Inserts a new sheet before the active sheet and makes it active, as Excel does, so that
        /// sheets added one after the other end up in reverse order before the first sheet.
        /// </summary>
        public Worksheet Add()
        {
            var active = workbook.Worksheets.FirstOrDefault(w => w.TabActive);
            var number = Count + 1;
            while (workbook.Worksheets.Contains("Sheet" + number))
            {
                number++;
            }
            var sheet = workbook.Worksheets.Add("Sheet" + number, active?.Position ?? 1);
            sheet.SetTabActive();
            return new Worksheet(sheet);
        }

        public IEnumerator GetEnumerator()
        {
            return workbook.Worksheets.Select(w => new Worksheet(w)).GetEnumerator();
        }
    }
}
