using System;

namespace TabletCore
{
    /// <summary>
    /// A pen tablet as the program sees it. Methods return 0 on success, or the device's code.
    /// </summary>
    public interface ITablet
    {
        event EventHandler<TabletEventArgs> TabletEvent;
        event EventHandler<ButtonEventArgs> ButtonEvent;
        event EventHandler<ButtonEventArgs> ButtonEventRaw;
        event EventHandler<DeviceEventArgs> DeviceEvent;

        int GetDeviceInfo(out TabletInfo info);
        int Initial();
        bool IsConnected();
        int SwitchMode(bool isDriverMode);
        int Clear();
        int Uninitial();
        string DeviceType();
    }

    public class TabletInfo
    {
        public string Name;
        public int Pressure;
        public System.Windows.Rect Region;
        public string Serial;
        public string VendorId;
        public string ProductId;
    }

    public class TabletEventArgs : EventArgs
    {
        public int X;
        public int Y;
        /// <summary>
        /// 0 for no pressure up to 1 for full pressure.
        /// </summary>
        public float Pressure;
    }

    public class ButtonEventArgs : EventArgs
    {
        public int ButtonId;
    }

    public class DeviceEventArgs : EventArgs
    {
        /// <summary>
        /// 0 when connected; any other value when not.
        /// </summary>
        public int Status;
    }
}
