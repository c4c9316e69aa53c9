// Stands in for the Excel interop assembly: a worksheet.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>Throws on a name Excel refuses (too long, or with : \ / ? * [ ]).</summary>
        public string Name
        {
            get { return sheet.Name; }
            set { sheet.Name = value; }
        }

        /// <summary>All cells; Cells[row, column] is one cell, 1-based.</summary>
        public Range Cells => new Range(sheet, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);

        /// <summary>
        /// Excel's indexed property Range[Cell1, Cell2]: indexing this range with two ranges gives the
        /// range from the first one's top-left cell to the second one's bottom-right cell.
        /// </summary>
        public Range Range => Cells;

        /// <summary>From the first to the last cell holding a value; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                var used = sheet.RangeUsed();
                return used == null
                    ? new Range(sheet, 1, 1, 1, 1)
                    : new Range(sheet, used.FirstRow().RowNumber(), used.FirstColumn().ColumnNumber(), used.LastRow().RowNumber(), used.LastColumn().ColumnNumber());
            }
        }

        public void Delete()
        {
            sheet.Delete();
        }
    }
}
