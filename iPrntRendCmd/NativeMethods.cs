/*
 * Declares the Win32 MessageBox entry point so console code can show a modal dialog.
 */
using System;
using System.Runtime.InteropServices;

namespace iPrntRendCmd
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
    }
}
