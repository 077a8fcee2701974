using System;
using System.Runtime.InteropServices;

namespace iPrntRenderer
{
    /// <summary>
    /// The PRINTER_DEFAULTS that OpenPrinterA takes. A class, so passing it by value passes a
    /// pointer to it (null for none); the data type is an ANSI string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PRINTER_DEFAULTS
    {
        public string pDatatype;
        public IntPtr pDevMode;
        public int DesiredAccess;
    }

    /// <summary>
    /// PORT_DATA_1 (tcpxcv.h): the XcvData "AddPort" input of the Standard TCP/IP port monitor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PORT_DATA_1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sztPortName;
        public uint dwVersion;
        public uint dwProtocol;
        public uint cbSize;
        public uint dwReserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)] public string sztHostAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztSNMPCommunity;
        public uint dwDoubleSpool;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztQueue;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string sztIPAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)] public byte[] Reserved;
        public uint dwPortNumber;
        public uint dwSNMPEnabled;
        public uint dwSNMPDevIndex;
    }

    /// <summary>
    /// DELETE_PORT_DATA_1 (tcpxcv.h): the XcvData "DeletePort" input of the Standard TCP/IP port monitor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DELETE_PORT_DATA_1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string psztPortName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 98)] public byte[] Reserved;
        public uint dwVersion;
        public uint dwReserved;
    }
}
