/*
 * Stand-in for the PowerPoint primary interop assembly (Microsoft.Office.Interop.PowerPoint): a
 * compile stand-in holding only the members the renderer's MSPowerPoint.cs uses. Office itself
 * only runs on Windows, so these COM interfaces are never instantiated here.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Unlike the interop assembly, whose Application interface carries a CoClass attribute so that
    /// new Application() starts PowerPoint, this stub has no CoClass, so it cannot be created with
    /// new.
    /// </summary>
    [ComImport, Guid("91493442-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Application
    {
        string Version { get; }
        string ActivePrinter { get; }
        Presentations Presentations { get; }
        Presentation ActivePresentation { get; }
        void Quit();
    }

    [ComImport, Guid("91493462-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Presentations
    {
        Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse,
            MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue);
    }

    [ComImport, Guid("9149349D-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Presentation
    {
        PrintOptions PrintOptions { get; }
        Slides Slides { get; }
        void PrintOut(int From = -1, int To = -1, string PrintToFile = "", int Copies = 0,
            MsoTriState Collate = MsoTriState.msoTriStateMixed);
        void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault,
            MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed);
        void Close();
    }

    [ComImport, Guid("9149345D-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface PrintOptions
    {
        string ActivePrinter { get; set; }
        PpPrintColorType PrintColorType { get; set; }
        MsoTriState Collate { get; set; }
        int NumberOfCopies { get; set; }
    }

    [ComImport, Guid("91493469-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface Slides
    {
        int Count { get; }
    }

    public enum PpPrintColorType
    {
        ppPrintColor = 1,
        ppPrintBlackAndWhite = 2,
        ppPrintPureBlackAndWhite = 3
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsDefault = 11,
        ppSaveAsPDF = 32
    }
}
