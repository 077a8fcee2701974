/*
 * Stand-in for the Excel primary interop assembly (Microsoft.Office.Interop.Excel): a compile
 * stand-in holding only the members the renderer's MSExcel.cs uses. Office itself only runs on
 * Windows, so these COM interfaces are never instantiated here.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Unlike the Excel interop assembly, where Application carries a CoClass attribute so that new
    /// Application() starts Excel, this stub has no CoClass and cannot be created with new.
    /// </summary>
    [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Application
    {
        string Version { get; }
        string ActivePrinter { get; set; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    [ComImport, Guid("000208DB-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Workbooks
    {
        Workbook Open(string Filename, [Optional] object UpdateLinks, [Optional] object ReadOnly, [Optional] object Format,
            [Optional] object Password, [Optional] object WriteResPassword, [Optional] object IgnoreReadOnlyRecommended,
            [Optional] object Origin, [Optional] object Delimiter, [Optional] object Editable, [Optional] object Notify,
            [Optional] object Converter, [Optional] object AddToMru, [Optional] object Local, [Optional] object CorruptLoad);
        void Close();
    }

    [ComImport, Guid("000208DA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Workbook
    {
        Sheets Worksheets { get; }
        bool HasVBProject { get; }
        void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
        void PrintOutEx([Optional] object From, [Optional] object To, [Optional] object Copies, [Optional] object Preview,
            [Optional] object ActivePrinter, [Optional] object PrintToFile, [Optional] object Collate, [Optional] object PrToFileName,
            [Optional] object IgnorePrintAreas);
        void SaveAs([Optional] object Filename, [Optional] object FileFormat, [Optional] object Password,
            [Optional] object WriteResPassword, [Optional] object ReadOnlyRecommended, [Optional] object CreateBackup,
            [Optional, DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)] XlSaveAsAccessMode AccessMode, [Optional] object ConflictResolution,
            [Optional] object AddToMru, [Optional] object TextCodepage, [Optional] object TextVisualLayout, [Optional] object Local);
        void ExportAsFixedFormat(XlFixedFormatType Type, [Optional] object Filename, [Optional] object Quality,
            [Optional] object IncludeDocProperties, [Optional] object IgnorePrintAreas, [Optional] object From, [Optional] object To,
            [Optional] object OpenAfterPublish, [Optional] object FixedFormatExtClassPtr);
    }

    /// <summary>
    /// Here Sheets offers only enumeration. In the interop assembly it also has Count, Item and
    /// Add.
    /// </summary>
    [ComImport, Guid("000208D7-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Sheets : IEnumerable
    {
    }

    [ComImport, Guid("000208D8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Worksheet
    {
        PageSetup PageSetup { get; }
    }

    [ComImport, Guid("000208B4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface PageSetup
    {
        XlPageOrientation Orientation { get; set; }
        XlPaperSize PaperSize { get; set; }
    }

    public enum XlPageOrientation
    {
        xlPortrait = 1,
        xlLandscape = 2
    }

    public enum XlPaperSize
    {
        xlPaperLetter = 1,
        xlPaperTabloid = 3,
        xlPaperLegal = 5,
        xlPaperA3 = 8,
        xlPaperA4 = 9,
        xlPaperA5 = 11,
        xlPaperB4 = 12,
        xlPaperB5 = 13
    }

    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1,
        xlShared = 2,
        xlExclusive = 3
    }

    public enum XlFixedFormatType
    {
        xlTypePDF = 0,
        xlTypeXPS = 1
    }

    public enum XlFixedFormatQuality
    {
        xlQualityStandard = 0,
        xlQualityMinimum = 1
    }
}
