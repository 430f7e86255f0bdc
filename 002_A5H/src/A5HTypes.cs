/*
 * Defines the callback signatures and the structs exchanged with the native library. The delegates
 * use StdCall so the library can call them directly. The structs rely on the default sequential
 * layout, so their field order and the SizeConst of each inline string buffer must match the
 * native definitions.
 */
using System.Runtime.InteropServices;

namespace A5H
{
    internal static class A5HTypes
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int TouchInfoFunction(TouchInfo info);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void KeyPressFunction(int keyId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeviceStatusFunction(int status);

        /// <summary>
        /// Each ByValTStr string is a fixed inline buffer of SizeConst characters, one of which
        /// holds the terminating null.
        /// </summary>
        public struct DeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 56)]
            public string VendorName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProductName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string DllVersion;

            public RECT MonitorBounds;

            public int pressureLevel;

            public int DeviceType;

            public ushort vendorID;

            public ushort productID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string serial;
        }

        public struct RECT
        {
            public int left;

            public int top;

            public int right;

            public int bottom;
        }

        /// <summary>
        /// A5H.OnA5HTouch reads only X, Y and Pressure from each sample.
        /// </summary>
        public struct TouchInfo
        {
            public int X;

            public int Y;

            public int Pressure;

            public int ButtonId;
        }
    }
}
