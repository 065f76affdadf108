// STAND-IN for the Win32 declarations of the USB layer: the device-change message constants and
// the SECURITY_ATTRIBUTES layout.
using System.Runtime.InteropServices;

namespace RALMEDEX.DASLib.Connection.USBFramework.FileIODeclarations
{
    public static class FileIO
    {
        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
    }

    public static class FileIODeclarations
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public int lpSecurityDescriptor;
            public int bInheritHandle;
        }
    }
}
