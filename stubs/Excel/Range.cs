// Stands in for the Excel interop assembly: a rectangle of cells on a worksheet.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Range
    {
        private readonly IXLWorksheet sheet;
        private readonly int row, column, lastRow, lastColumn;

        internal Range(IXLWorksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        /// <summary>
        /// With two row and column numbers (1-based, from this range's top-left cell): that cell;
        /// setting it sets the cell's value. With two ranges: the range spanning from the first to
        /// the second (Excel's Range[Cell1, Cell2]). Typed dynamic as in Excel's interop.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                if (RowIndex is Range first && ColumnIndex is Range last)
                {
                    return new Range(sheet, first.row, first.column, last.lastRow, last.lastColumn);
                }
                var r = row + Convert.ToInt32(RowIndex) - 1;
                var c = column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(sheet, r, c, r, c);
            }
            set
            {
                ((Range)this[RowIndex, ColumnIndex]).Value = value;
            }
        }

        /// <summary>
        /// Get: the value of a single cell (double, string, bool, DateTime or null), or for several
        /// cells an object[,] indexed from 1 as Excel returns it.
        /// Set: a 2-D array fills the rows and columns, a 1-D array fills each row, any other value
        /// fills every cell. Strings are stored as text.
        /// </summary>
        public dynamic Value
        {
            get
            {
                if (row == lastRow && column == lastColumn)
                {
                    return Read(sheet.Cell(row, column));
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { lastRow - row + 1, lastColumn - column + 1 }, new[] { 1, 1 });
                for (var r = row; r <= lastRow; r++)
                {
                    for (var c = column; c <= lastColumn; c++)
                    {
                        values[r - row + 1, c - column + 1] = Read(sheet.Cell(r, c));
                    }
                }
                return values;
            }
            set
            {
                for (var r = 0; r <= lastRow - row; r++)
                {
                    for (var c = 0; c <= lastColumn - column; c++)
                    {
                        var item = value is Array array
                            ? (array.Rank == 2 ? array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c) : array.GetValue(array.GetLowerBound(0) + c))
                            : value;
                        sheet.Cell(row + r, column + c).Value = XLCellValue.FromObject(item);
                    }
                }
            }
        }

        private static object Read(IXLCell cell)
        {
            var value = cell.Value;
            if (value.IsBlank) return null;
            if (value.IsNumber) return value.GetNumber();
            if (value.IsBoolean) return value.GetBoolean();
            if (value.IsDateTime) return value.GetDateTime();
            return value.ToString();
        }
    }
}
