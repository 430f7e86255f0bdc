/*
 * Holds the Windows message constants, interop structures and user32 calls used to receive
 * device-change broadcasts. RegisterDeviceBroadcast builds a device-interface filter for one class
 * GUID, copies it to unmanaged memory and registers a window for it. The handle it returns is
 * later passed to UnregisterDeviceNotification. The two structures share their first three fields,
 * so a broadcast's header can be read before the full record.
 */
using System;
using System.Runtime.InteropServices;

namespace A5H_Key_Test
{
    class Win32
    {
        public const int WM_POWERBROADCAST = 0x0218;
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        public const int PBT_APMSUSPEND = 0x0004;

        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVICEARRIVAL = 0x8000;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr RegisterDeviceNotification(IntPtr recipient,
            IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        public enum DbtDeviceType : uint
        {
            DBT_DEVTYP_OEM = 0x00000000,
            // OEM-defined device type
            DBT_DEVTYP_VOLUME = 0x00000002,
            // logical volume
            DBT_DEVTYP_PORT = 0x00000003,
            // serial, parallel
            DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,
            // device interface class
            DBT_DEVTYP_HANDLE = 0x00000006,
            // file system handle
        }

        /// <summary>
        /// Common header at the start of every device-change broadcast. Only the type field is
        /// checked, to decide how to read the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_size;

            public DbtDeviceType dbch_devicetype;

            public uint dbch_reserved;
        }

        /// <summary>
        /// Device-interface record. Its first three fields repeat the header layout and are
        /// followed by the class GUID and the device's interface path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevBroadcastDeviceinterface
        {
            public uint Size;
            public DbtDeviceType DeviceType;
            public uint Reserved;

            public Guid ClassGuid;

            /// <summary>
            /// The path is marshalled as an inline buffer of 255 Unicode characters rather than as
            /// a pointer, which fixes the structure's size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;
        }

        /// <summary>
        /// Class GUID placed in the filter, so only interfaces of this class are reported to the
        /// window.
        /// </summary>
        public static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");


        /// <summary>
        /// Returns the notification handle, or zero if registration fails, which is why the caller
        /// checks for zero before unregistering.
        /// </summary>
        public static IntPtr RegisterDeviceBroadcast(IntPtr handle)
        {
            DevBroadcastDeviceinterface devBroadcastDeviceinterface = new DevBroadcastDeviceinterface()
            {
                DeviceType = DbtDeviceType.DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = GuidDevinterfaceUSBDevice
            };

            // Size must be the full marshalled size, including the fixed name buffer, because the
            // system reads the filter's length from this field.
            devBroadcastDeviceinterface.Size = (uint)Marshal.SizeOf(devBroadcastDeviceinterface);

            var mem = Marshal.AllocHGlobal(Marshal.SizeOf(devBroadcastDeviceinterface));
            Marshal.StructureToPtr(devBroadcastDeviceinterface, mem, true);

            // A flags value of 0 tells the system the recipient is a window handle. The system
            // copies the filter, so it is freed once the call returns.
            var notification = RegisterDeviceNotification(handle, mem, 0);
            Marshal.FreeHGlobal(mem);
            return notification;
        }
    }
}
