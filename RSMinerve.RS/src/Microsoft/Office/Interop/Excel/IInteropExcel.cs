/*
 * Declares embedded COM interop types for the Excel automation library. Workbooks adds or opens a
 * workbook, _Workbook reaches its sheets and saves or closes it, and two enums feed those calls.
 * [ComImport] with [TypeIdentifier] lets these declarations match the library's own types by type
 * equivalence, so every Guid, DispId and enum value must stay exactly as declared. No member has a
 * managed body; each call goes to the COM object.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// DefaultMember names what a late-bound default call resolves to, and IEnumerable lets callers
    /// walk the open workbooks with foreach.
    /// </summary>
    [Guid("000208DB-0000-0000-C000-000000000046")]
    [DefaultMember("_Default")]
    [TypeIdentifier]
    [ComImport]
    public interface Workbooks : IEnumerable
    {
        /// <summary>
        /// Omitting Template sends a missing VARIANT. LCIDConversion(1) makes the marshaller insert
        /// the locale ID at unmanaged argument index 1, right after Template.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [LCIDConversion(1)]
        [DispId(181)]
        Workbook Add([Optional][MarshalAs(UnmanagedType.Struct)][In] object Template);

        /// <summary>
        /// Only Filename is required and is sent as a BSTR. The other fourteen arguments are
        /// optional VARIANTs, and with fifteen parameters, LCIDConversion(15) appends the locale ID
        /// last.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1923)]
        [LCIDConversion(15)]
        Workbook Open(
            [In]
            [MarshalAs(UnmanagedType.BStr)]
            string Filename,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object UpdateLinks,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object ReadOnly,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Format,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Password,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object WriteResPassword,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object IgnoreReadOnlyRecommended,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Origin,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Delimiter,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Editable,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Notify,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Converter,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object AddToMru,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Local,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object CorruptLoad);
    }
    /// <summary>
    /// Member order here is not numeric, but each value belongs to the COM library and reaches it
    /// as an integer inside a VARIANT, so none may change.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSaveConflictResolution")]
    public enum XlSaveConflictResolution : int
    {
        xlLocalSessionChanges = 2,
        xlOtherSessionChanges = 3,
        xlUserResolution = 1,
    }
    /// <summary>
    /// The negative members are real library values and must keep them.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlWBATemplate")]
    public enum XlWBATemplate : int
    {
        xlWBATChart = -4109,
        xlWBATExcel4IntlMacroSheet = 4,
        xlWBATExcel4MacroSheet = 3,
        xlWBATWorksheet = -4167,
    }
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [ComImport]
    [TypeIdentifier]
    public interface _Workbook
    {
        /// <summary>
        /// All three arguments may be omitted; the locale ID follows them at index 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(277)]
        [LCIDConversion(3)]
        void Close(
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object SaveChanges,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Filename,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object RouteWorkbook);

        [DispId(485)]
        Sheets Sheets
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(485)]
            get;
        }

        /// <summary>
        /// This uses the same Sheets type as the property above, but its own DispId keeps the two
        /// properties distinct.
        /// </summary>
        [DispId(494)]
        Sheets Worksheets
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(494)]
            get;
        }

        /// <summary>
        /// AccessMode is the only typed argument and defaults to xlNoChange when omitted. The other
        /// eleven are optional VARIANTs, and the locale ID is appended at index 12.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1925)]
        [LCIDConversion(12)]
        void SaveAs(
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Filename,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object FileFormat,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Password,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object WriteResPassword,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object ReadOnlyRecommended,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object CreateBackup,
            [Optional][DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)][In]
            XlSaveAsAccessMode AccessMode,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object ConflictResolution,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object AddToMru,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object TextCodepage,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object TextVisualLayout,
            [Optional][MarshalAs(UnmanagedType.Struct)][In]
            object Local);
    }
}
