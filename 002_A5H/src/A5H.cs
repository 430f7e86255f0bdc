/*
 * Wraps a native pen tablet library behind the ITablet interface. Initial() polls the device
 * status, then hands three stored delegates to the library. The library calls them back with touch
 * samples, key ids and connection changes, which are raised as .NET events. GetDeviceInfo() reads
 * the device description into the deviceInfo field, and OnA5HTouch later divides raw pressure by
 * its pressureLevel. Key presses are held in lastKeyId and reported once, when the Release id
 * arrives. Uninitial() unregisters the same delegate instances, in the same order they were
 * registered.
 */
using System;
using static A5H.A5HTypes;
using TabletCore;
using Utility;

namespace A5H
{
    /// <summary>
    /// Result codes; every native call in this file is judged by whether it returns 0.
    /// </summary>
    public enum ReturnCode
    {
        RET_SUCCESS = 0,
        RET_FAILD_NO_LINK = 0x1,
        RET_FAILD_FUNCS_OVERFLOW = 0x2,
        RET_FAILD_FUNCS_NO_FIND = 0x3,
        RET_FAILD_FUNCS_EXIST = 0x4
    }

    /// <summary>
    /// Raw key ids as the native key callback reports them; OnA5HKeyPressed tests ids for
    /// membership in this enum.
    /// </summary>
    [Flags]
    public enum Keys
    {
        Release = 0xE0,
        Del = 0x10E0,
        A = 0x1E0,
        B = 0x2E0,
    }

    public class A5H : ITablet
    {
        /// <summary>
        /// Each delegate is created once and kept in a field, so the same instance is passed both
        /// to the Register and to the Unregister calls.
        /// </summary>
        private readonly KeyPressFunction keyPressFunctionPointer;

        private readonly TouchInfoFunction touchFunctionPointer;

        private readonly DeviceStatusFunction deviceStatusPointer;

        /// <summary>
        /// Set by Initial() and cleared by Uninitial(), so that repeated calls to either return 0
        /// without touching the library.
        /// </summary>
        private bool isInited = false;

        /// <summary>
        /// Filled by GetDeviceInfo(); OnA5HTouch reads pressureLevel from it, and that field is 0
        /// until GetDeviceInfo() has run.
        /// </summary>
        DeviceInfo deviceInfo;

        public event EventHandler<TabletEventArgs> TabletEvent;
        public event EventHandler<ButtonEventArgs> ButtonEvent;
        /// <summary>
        /// Raised for every key id before any filtering, including repeats and Release.
        /// </summary>
        public event EventHandler<ButtonEventArgs> ButtonEventRaw;
        public event EventHandler<DeviceEventArgs> DeviceEvent;

        /// <summary>
        /// With these values a polling loop waits at most 10 × 50 ms = 500 ms beyond the first
        /// call.
        /// </summary>
        const int RETRY_LIMIT = 10;
        const int TIMEOUT_MS = 50;
        /// <summary>
        /// Key held since the last Release, or 0 when no key is pending.
        /// </summary>
        int lastKeyId = 0;

        public A5H()
        {
            // 讓 GC 知道程式一直有在參考
            keyPressFunctionPointer = OnA5HKeyPressed;
            touchFunctionPointer = OnA5HTouch;
            deviceStatusPointer = OnA5HDeviceStatus;
        }

        #region ITablet

        /// <summary>
        /// Returns 0 and a filled info on success. Otherwise it returns the native code, or -1 on
        /// an exception, with info left null.
        /// </summary>
        public int GetDeviceInfo(out TabletInfo info)
        {
            info = null;

            try
            {
                deviceInfo = new DeviceInfo();
                int ret = A5HNative.GetDeviceInfo(ref deviceInfo);
                WriteLog(LOG_LEVEL.INFO, "GetDeviceInfo() result=" + ret);

                int retry = 0;
                // The call is repeated only while it succeeds but reports pressureLevel 0. A
                // nonzero return or a nonzero pressure ends the loop.
                while(ret == 0 && deviceInfo.pressureLevel == 0 && retry < RETRY_LIMIT)
                {
                    System.Threading.Thread.Sleep(TIMEOUT_MS);
                    retry++;
                    ret = A5HNative.GetDeviceInfo(ref deviceInfo);
                    Console.WriteLine("GetDeviceInfo retry " + retry);
                }

                if (ret != 0)
                {
                    Console.WriteLine("GetDeviceInfo() fail after retry, result=" + ret);
                    WriteLog(LOG_LEVEL.WARN, "GetDeviceInfo() fail after retry, result=" + ret);
                    return ret;
                }

                var map = $" right={deviceInfo.MonitorBounds.right} " +
                   $"bottom={deviceInfo.MonitorBounds.bottom} " +
                   $"pressure={deviceInfo.pressureLevel} " +
                   $"vid={deviceInfo.vendorID} " +
                   $"pid={deviceInfo.productID} " +
                   $"version={deviceInfo.DllVersion}";

                WriteLog(LOG_LEVEL.INFO, "GetDeviceInfo() data=" + map);

                // Zero fields are replaced with fixed fallbacks in the stored deviceInfo itself,
                // so touch scaling later divides by 8191 rather than by 0.
                if (deviceInfo.pressureLevel == 0)
                {
                    deviceInfo.pressureLevel = 8191;
                }

                if (deviceInfo.MonitorBounds.right == 0)
                {
                    deviceInfo.MonitorBounds.right = 42000;
                }

                if (deviceInfo.MonitorBounds.bottom == 0)
                {
                    deviceInfo.MonitorBounds.bottom = 29600;
                }

                // Width and height are derived from the bounds. For example, left 0 and right
                // 42000 give a width of 42000.
                int width = deviceInfo.MonitorBounds.right - deviceInfo.MonitorBounds.left;
                int height = deviceInfo.MonitorBounds.bottom - deviceInfo.MonitorBounds.top;

                // Ids are formatted as four uppercase hex digits; for example, vendorID 255
                // becomes "00FF".
                info = new TabletInfo()
                {
                    Name = deviceInfo.ProductName,
                    Pressure = deviceInfo.pressureLevel,
                    Region = new System.Windows.Rect(
                        deviceInfo.MonitorBounds.left,
                        deviceInfo.MonitorBounds.top,
                        width,
                        height),
                    Serial = deviceInfo.serial,
                    VendorId = deviceInfo.vendorID.ToString("X4"),
                    ProductId = deviceInfo.productID.ToString("X4")
                };

                return 0;
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "GetDeviceInfo() error: " + e);
                Console.WriteLine(e);
                return -1;
            }
        }

        /// <summary>
        /// Returns 0 if already initialised. Otherwise it returns the first nonzero step result, -1
        /// on an exception, or the device-status registration result.
        /// </summary>
        public int Initial()
        {
            WriteLog(LOG_LEVEL.INFO, $"Initial()...");
            if (isInited)
            {
                WriteLog(LOG_LEVEL.INFO, $"Initial() alteady inited.");
                return 0;
            }

            try
            {
                int ret = A5HNative.GetDeviceStatus();
                int retry = 0;
                // Only status 1 is polled again. Any other nonzero status is returned at once,
                // before any callback is registered.
                while (ret == 1 && retry < RETRY_LIMIT)
                {
                    System.Threading.Thread.Sleep(TIMEOUT_MS);
                    retry++;
                    ret = A5HNative.GetDeviceStatus();
                    Console.WriteLine("GetDeviceStatus retry " + retry);
                }

                if (ret != 0)
                {
                    return ret;
                }

                // If a registration fails, the method returns before isInited is set.
                // Registrations already made stay in place.
                ret = A5HNative.RegisterTouchInfoCallBack(touchFunctionPointer);
                WriteLog(LOG_LEVEL.INFO, "Initial() RegisterTouchInfoCallBack result=" + ret);

                if (ret != 0)
                {
                    return ret;
                }

                ret = A5HNative.RegisterKeyPressCallback(keyPressFunctionPointer);
                WriteLog(LOG_LEVEL.INFO, "Initial() RegisterKeyPressCallback result=" + ret);
                if (ret != 0)
                {
                    return ret;
                }

                ret = A5HNative.RegisterDeviceStatusCallBack(deviceStatusPointer);
                WriteLog(LOG_LEVEL.INFO, "Initial() RegisterDeviceStatusCallBack result=" + ret);

                // This runs whatever the device-status registration returned; that result is still
                // passed back to the caller.
                isInited = true;
                WriteLog(LOG_LEVEL.INFO, "Initial() isInited=true, result=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "Initial() error: " + e);
                Console.WriteLine(e);
                return -1;
            }
        }

        /// <summary>
        /// True only when GetDeviceStatus returns 0. Any other status, or an exception, gives
        /// false.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                int ret = A5HNative.GetDeviceStatus();
                WriteLog(LOG_LEVEL.INFO, "IsConnected() result=" + ret);
                if (ret == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "IsConnected() error: " + e);
                Console.WriteLine(e);
            }

            return false;
        }

        public int SwitchMode(bool isDriverMode)
        {
            try
            {
                // Clearing the pending key keeps a Release that arrives after the mode change from
                // reporting a key pressed before it.
                lastKeyId = 0;
                int ret = A5HNative.SetRunInDriverMode(isDriverMode);
                WriteLog(LOG_LEVEL.INFO, $"SwitchMode() isDriverMode={isDriverMode} result={ret}");
                return ret;
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "SwitchMode() error: " + e);
                Console.WriteLine(e);
                return -1;
            }
        }

        /// <summary>
        /// Calls SetCholesterolRemoval(true) and returns its result, or -1 on an exception.
        /// </summary>
        public int Clear()
        {
            try
            {
                int ret = A5HNative.SetCholesterolRemoval(true);
                WriteLog(LOG_LEVEL.INFO, "Clear() result=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "Clear() error: " + e);
                Console.WriteLine(e);
                return -1;
            }
        }

        /// <summary>
        /// Unregisters the callbacks in registration order and stops at the first nonzero result.
        /// </summary>
        public int Uninitial()
        {
            WriteLog(LOG_LEVEL.INFO, $"Uninitial()...");
            if (!isInited)
            {
                WriteLog(LOG_LEVEL.INFO, $"Uninitial() already un-inited.");
                return 0;
            }

            try
            {
                int ret = A5HNative.UnregisterTouchInfoCallBack(touchFunctionPointer);
                WriteLog(LOG_LEVEL.INFO, "Uninitial() UnregisterTouchInfoCallBack result=" + ret);
                if (ret != 0)
                {
                    return ret;
                }

                ret = A5HNative.UnregisterKeyPressCallback(keyPressFunctionPointer);
                WriteLog(LOG_LEVEL.INFO, "Uninitial() UnregisterKeyPressCallback result=" + ret);
                if (ret != 0)
                {
                    return ret;
                }

                ret = A5HNative.UnregisterDeviceStatusCallBack(deviceStatusPointer);
                WriteLog(LOG_LEVEL.INFO, "Uninitial() UnregisterDeviceStatusCallBack result=" + ret);

                return ret;
            }
            catch (Exception e)
            {
                WriteLog(LOG_LEVEL.ERROR, "Uninitial() error: " + e);
                Console.WriteLine(e);
                return -1;
            }
            finally
            {
                // Runs on every path past the guard, including failed unregistration and
                // exceptions, so isInited is always false afterwards.
                isInited = false;
            }
        }

        #endregion

        #region A5HNative events

        /// <summary>
        /// Pressure is scaled to the range 0 to 1 by pressureLevel. For example, 4096 / 8191 ≈ 0.5.
        /// A nonpositive pressureLevel gives 1, and a nonpositive sample gives 0. X and Y are
        /// passed on unscaled.
        /// </summary>
        private int OnA5HTouch(TouchInfo info)
        {
            float pressure = 0;
            if(deviceInfo.pressureLevel <= 0)
            {
                pressure = 1;
            }
            else if(info.Pressure <= 0)
            {
                pressure = 0;
            }
            else
            {
                pressure = (float)info.Pressure / deviceInfo.pressureLevel;
            }    

            TabletEvent?.Invoke(this, new TabletEventArgs()
            {
                X = info.X,
                Y = info.Y,
                Pressure = pressure
            });
            return 0;
        }

        /// <summary>
        /// Turns a stream of key ids into a single ButtonEvent per press. For example, A, A,
        /// Release raises one ButtonEvent with 0x1E0 and then resets lastKeyId to 0.
        /// </summary>
        private void OnA5HKeyPressed(int keyId)
        {
            WriteLog(LOG_LEVEL.INFO, "OnA5HKeyPressed id=" + keyId);

            ButtonEventRaw?.Invoke(this, new ButtonEventArgs()
            {
                ButtonId = keyId
            });

            // Repeated ids for a held key are dropped. A Release with no pending key also stops
            // here.
            if (keyId == lastKeyId || (keyId == (int)Keys.Release && lastKeyId == 0)) // 重複值
            {
                return;
            }

            // Release reaching here always has a pending key, because the guard above drops
            // Release when lastKeyId is 0.
            if (keyId == (int)Keys.Release)
            {
                Console.WriteLine("OnA5HKeyPressed sending " + lastKeyId);
                ButtonEvent?.Invoke(this, new ButtonEventArgs()
                {
                    ButtonId = lastKeyId
                });
                lastKeyId = 0;
                return;
            }

            // Ids outside Keys are ignored and leave any pending key unchanged.
            if(!Enum.IsDefined(typeof(Keys), keyId))
            {
                // We do not know what this is
                return;
            }

            lastKeyId = keyId;
        }

        /// <summary>
        /// Status 0 is logged as connected and any other value as disconnected. The raw status is
        /// forwarded unchanged in DeviceEvent.
        /// </summary>
        private void OnA5HDeviceStatus(int status)
        {
            if (status == 0)
            {
                Console.WriteLine("Device connected.");
                WriteLog(LOG_LEVEL.INFO, "Device connected.");
            }
            else
            {
                Console.WriteLine("Device disconnected.");
                WriteLog(LOG_LEVEL.INFO, "Device disconnected.");
            }

            DeviceEvent?.Invoke(
                this,
                new DeviceEventArgs()
                {
                    Status = status
                });
        }

        #endregion

        public string DeviceType()
        {
            return "A5H";
        }

        #region Log

        /// <summary>
        /// Static, so every A5H instance writes through this one logger.
        /// </summary>
        private static readonly Logger Logger = new Logger("A5H");

        private static void WriteLog(LOG_LEVEL level, string log)
        {
            Logger.WriteLog("A5H", level, log);
        }

        #endregion
    }
}
