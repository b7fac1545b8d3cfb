/*
 * Declares a small slice of the Excel COM automation interfaces: the application with its
 * Workbooks collection, Visible flag and Quit, workbooks that can be added and saved, sheets
 * looked up by index, and cell ranges read or written by row and column. The TypeIdentifier and
 * Guid attributes make each local interface type-equivalent to Excel's own, so only members
 * declared here are reachable. Calls chain as _Application.Workbooks.Add, then ActiveSheet or
 * Sheets[index] cast to _Worksheet, then Cells[row, column], and finally SaveAs and Quit.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [Guid("00020846-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
    [ComImport]
    public interface Range
    {
        /// <summary>
        /// DispId 0 makes this the default member, so Cells[row, column] reads or writes a cell;
        /// both indices are optional VARIANTs and the value travels as a VARIANT.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        object this[[Optional, In, MarshalAs(UnmanagedType.Struct)] object RowIndex, [Optional, In, MarshalAs(UnmanagedType.Struct)] object ColumnIndex] { [return: MarshalAs(UnmanagedType.Struct)]
            [DispId(0), MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In, Optional, MarshalAs(UnmanagedType.Struct)]
            set; }
    }
    [Guid("000208D7-0000-0000-C000-000000000046"), TypeIdentifier]
    [ComImport]
    public interface Sheets : IEnumerable
    {
        /// <summary>
        /// Index is a VARIANT, so a sheet number or name can be passed; the result comes back as an
        /// IDispatch object that must be cast to _Worksheet to reach Cells.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
    [TypeIdentifier, Guid("000208DB-0000-0000-C000-000000000046"), DefaultMember("_Default")]
    [ComImport]
    public interface Workbooks : IEnumerable
    {
        /// <summary>
        /// LCIDConversion(1) makes the marshaller insert the locale ID as the second unmanaged
        /// argument, after Template; omitting Template creates a default workbook.
        /// </summary>
        [DispId(0xb5), LCIDConversion(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Workbook Add([In, Optional, MarshalAs(UnmanagedType.Struct)] object Template);
    }
    [Guid("000208D5-0000-0000-C000-000000000046"), TypeIdentifier, ComImport, DefaultMember("_Default")]
    public interface _Application
    {
        /// <summary>
        /// Members are bound by dispatch ID, not name, so each DispId must match Excel's type
        /// library; a wrong ID calls a different member or fails.
        /// </summary>
        [DispId(0x23c)]
        Workbooks Workbooks { [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x23c)]
            get; }

        [DispId(0)]
        string _Default
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
            get;
        }

        /// <summary>
        /// Quit asks Excel to close but does not release the managed wrappers that still refer to
        /// its objects.
        /// </summary>
        [DispId(0x12e), MethodImpl(MethodImplOptions.InternalCall)]
        void Quit();

        /// <summary>
        /// LCIDConversion(0) passes the locale ID as the first unmanaged argument of both
        /// accessors.
        /// </summary>
        [DispId(0x22e)]
        bool Visible { [DispId(0x22e), MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(0)]
            get; [param: In]
            [DispId(0x22e), MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(0)]
            set; }
    }
    [Guid("000208DA-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface _Workbook
    {
        /// <summary>
        /// Returned as a bare IDispatch object; cast it to _Worksheet before using Cells.
        /// </summary>
        [DispId(0x133)]
        object ActiveSheet
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x133)]
            get;
        }

        [DispId(0x1e5)]
        Sheets Sheets { [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0x1e5), MethodImpl(MethodImplOptions.InternalCall)]
            get; }

        /// <summary>
        /// Every parameter is an optional VARIANT except AccessMode, which defaults to xlNoChange;
        /// LCIDConversion(12) appends the locale ID after the twelve declared arguments.
        /// </summary>
        [DispId(0x785), LCIDConversion(12), MethodImpl(MethodImplOptions.InternalCall)]
        void SaveAs([In, Optional, MarshalAs(UnmanagedType.Struct)] object Filename, [In, Optional, MarshalAs(UnmanagedType.Struct)] object FileFormat, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Password, [In, Optional, MarshalAs(UnmanagedType.Struct)] object WriteResPassword, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ReadOnlyRecommended, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CreateBackup, [Optional, In, DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)] XlSaveAsAccessMode AccessMode, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ConflictResolution, [MarshalAs(UnmanagedType.Struct), Optional, In] object AddToMru, [MarshalAs(UnmanagedType.Struct), In, Optional] object TextCodepage, [MarshalAs(UnmanagedType.Struct), Optional, In] object TextVisualLayout, [Optional, MarshalAs(UnmanagedType.Struct), In] object Local);
    }
    /// <summary>
    /// Adds no members; Workbooks.Add returns this type, which exposes the _Workbook members
    /// through inheritance.
    /// </summary>
    [Guid("00020819-0000-0000-C000-000000000046"), TypeIdentifier, ComImport, CompilerGenerated]
    public interface Workbook : _Workbook
    {
    }
    [TypeIdentifier("00020813-0000-0000-C000-000000000046", "Microsoft.Office.Interop.Excel.XlSaveAsAccessMode")]
    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1,
        xlShared = 2,
        xlExclusive = 3
    }
    [Guid("000208D8-0000-0000-C000-000000000046"), ComImport, TypeIdentifier]
    public interface _Worksheet
    {
        /// <summary>
        /// Returns a Range covering every cell of the sheet, indexed through Range's default
        /// member.
        /// </summary>
        [DispId(0xee)]
        Range Cells
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0xee), MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
