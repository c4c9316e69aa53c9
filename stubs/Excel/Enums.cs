// Stands in for the Excel interop assembly: the enums RSModel names that IInteropExcel.cs lacks,
// with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51,
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1,
    }
}
