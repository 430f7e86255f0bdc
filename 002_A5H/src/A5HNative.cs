/*
 * Declares the native library entry points that A5H calls through P/Invoke. Each function returns
 * an int status, and A5H treats 0 as success. The register and unregister functions take the
 * callback delegates from A5HTypes; GetDeviceInfo fills a DeviceInfo struct in place.
 */
using static A5H.A5HTypes;
using System.Runtime.InteropServices;

namespace A5H
{
    internal static class A5HNative
    {
        private const string DLL_NAME = "Sign.dll";

        [DllImport(DLL_NAME)]
        public static extern int SetCholesterolRemoval(bool bMode);

        [DllImport(DLL_NAME)]
        public static extern int SetRunInDriverMode(bool bMode);

        /// <summary>
        /// Writes an ANSI message into errorMsg. The caller must give the StringBuilder enough
        /// capacity for the message.
        /// </summary>
        [DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern int GetErrorMessage(int errorCode, [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder errorMsg);

        [DllImport(DLL_NAME)]
        public static extern int GetDeviceStatus();

        /// <summary>
        /// DeviceInfo is passed by ref, so the library writes its fields into the caller's struct.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int GetDeviceInfo(ref DeviceInfo info);

        [DllImport(DLL_NAME)]
        public static extern int RegisterTouchInfoCallBack(TouchInfoFunction callback);

        [DllImport(DLL_NAME)]
        public static extern int UnregisterTouchInfoCallBack(TouchInfoFunction callback);

        [DllImport(DLL_NAME)]
        public static extern int RegisterKeyPressCallback(KeyPressFunction callback);

        [DllImport(DLL_NAME)]
        public static extern int UnregisterKeyPressCallback(KeyPressFunction callback);

        [DllImport(DLL_NAME)]
        public static extern int RegisterDeviceStatusCallBack(DeviceStatusFunction callback);

        [DllImport(DLL_NAME)]
        public static extern int UnregisterDeviceStatusCallBack(DeviceStatusFunction callback);
    }
}
