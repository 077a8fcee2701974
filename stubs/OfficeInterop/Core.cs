/*
 * Stand-in for the Office shared primary interop assembly (office.dll, Microsoft.Office.Core):
 * a compile stand-in holding only the members the renderer's MSPowerPoint.cs uses. Office itself
 * only runs on Windows, so nothing here is ever called.
 */
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3
    }
}
