/*
 * Test window for a pen tablet. On load it initialises the A5H device and checks that it is
 * connected, subscribes to its button, device and pen events, starts PPKeyManager for keyboard
 * commands, and hooks WM_DEVICECHANGE so that unplugging and replugging the device uninitialises
 * and re-initialises it. Every handler reports through WriteLog, which may be called from any
 * thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using KeyboardHook;
using TabletCore;
using Keys = A5H.Keys;

namespace A5H_Key_Test
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One device object serves the window's whole life. WndProc re-initialises and
        /// uninitialises it in place, so the event subscriptions made in MainWindow_Loaded stay on
        /// the same object.
        /// </summary>
        private readonly A5H.A5H a5h = new A5H.A5H();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Loaded can call Close before the hook and notification exist, so teardown must cope with
        /// a partial startup. Removing handlers that were never added is harmless, and the hook and
        /// notification are released only if they were created.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            PPKeyManager.CommandEvent -= PPKeyManager_CommandEvent;
            PPKeyManager.UnInitV2();

            // Handlers are detached before Uninitial, so nothing the device raises while shutting
            // down reaches this window.
            a5h.ButtonEventRaw -= A5h_ButtonEventRaw;
            a5h.DeviceEvent -= A5h_DeviceEvent;
            a5h.TabletEvent -= A5h_TabletEvent;

            a5h.Uninitial();

            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
            }

            if (deviceNotification != IntPtr.Zero) {
                Win32.UnregisterDeviceNotification(deviceNotification);
            }
        }

        /// <summary>
        /// Only a failed Initial or a disconnected device stops startup. Errors from GetDeviceInfo
        /// and SwitchMode are logged and startup continues. The window handle exists by Loaded, so
        /// the hook is attached at the end of this method.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var i = a5h.Initial();
            WriteLog("A5H init return=" + i);

            if (i != 0)
            {
                MessageBox.Show("A5H init fail!");
                Close();
                return;
            }

            if (!a5h.IsConnected())
            {
                MessageBox.Show("A5H not connected!");
                Close();
                return;
            }

            TabletInfo info;
            if ((i = a5h.GetDeviceInfo(out info)) != 0)
            {
                WriteLog("A5H GetDeviceInfo error=" + i);
            }

            // This is the same call the unchecked-toggle handler makes, and there 0 means success.
            if ((i = a5h.SwitchMode(false))  != 0)
            {
                WriteLog("A5H SwitchMode error=" + i);
            }

            a5h.ButtonEventRaw += A5h_ButtonEventRaw;
            a5h.DeviceEvent += A5h_DeviceEvent;
            a5h.TabletEvent += A5h_TabletEvent;

            WriteLog("PPKeyManager init...");

            // If this fails the window closes even though the device is already initialised, and
            // Closing then releases it.
            if (!PPKeyManager.InitV2(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SollaNo\\PPRemoteGo\\Setting\\"))
            {
                MessageBox.Show("PPKeyManager.Init() fail!");
                Close();
                return;
            }

            WriteLog("PPKeyManager init success.");

            PPKeyManager.CommandEvent += PPKeyManager_CommandEvent;


            // The hook and the notification both need the native handle. RegisterDeviceBroadcast
            // asks Windows to send USB device-interface WM_DEVICECHANGE messages to this window,
            // where WndProc handles them.
            var interopHelper = new WindowInteropHelper(this);
            _hwndSource = HwndSource.FromHwnd(interopHelper.Handle);
            _hwndSource.AddHook(WndProc);
            deviceNotification = Win32.RegisterDeviceBroadcast(_hwndSource.Handle);

        }

        /// <summary>
        /// Pressure from the previous pen event, used to detect the edges between touching and
        /// lifted.
        /// </summary>
        private float lastP;
        private HwndSource _hwndSource;
        private IntPtr deviceNotification;

        private void A5h_TabletEvent(object sender, TabletEventArgs e)
        {
            // Only transitions are logged. Pressures 0, 0.3, 0.5 and 0 log pen down at 0.3,
            // nothing at 0.5, and pen up at the final 0.
            if (e.Pressure != 0 && lastP == 0) WriteLog("A5H pen down");
            if (e.Pressure == 0 && lastP != 0) WriteLog("A5H pen up");
            lastP = e.Pressure;
        }

        private void A5h_DeviceEvent(object sender, DeviceEventArgs e)
        {
            WriteLog("A5H device event: " + e.Status);
        }

        private void A5h_ButtonEventRaw(object sender, ButtonEventArgs e)
        {
            // The cast is only for display. An id with no matching enum member prints as its
            // number, so id 99 would log "A5H button: 99 99".
            var key = (Keys) e.ButtonId;
            WriteLog("A5H button: " + e.ButtonId + " " + key);
        }

        private void PPKeyManager_CommandEvent(object sender, CommandEventArgs e)
        {
            WriteLog("Keyboard command: " + e.Command);
        }

        /// <summary>
        /// Success here is a return of 1, whereas the unchecked handler expects 0. A failed switch
        /// shows a message and leaves the toggle checked.
        /// </summary>
        private void BtnDriver_OnChecked(object sender, RoutedEventArgs e)
        {
            btnDriver.Content = "Windows Ink";

            WriteLog("A5H SwitchMode(true)...");
            var i = a5h.SwitchMode(true);
            WriteLog("A5H SwitchMode(true) result = " + (i == 1));

            if (i != 1)
            {
                MessageBox.Show("Cannot switch to driver mode!");
            }
        }

        private void BtnDriver_OnUnchecked(object sender, RoutedEventArgs e)
        {
            btnDriver.Content = "Driver Mode";

            WriteLog("A5H SwitchMode(false)...");
            var i = a5h.SwitchMode(false);
            WriteLog("A5H SwitchMode(false) result = " + (i == 0));

            if (i != 0)
            {
                MessageBox.Show("Cannot switch to windows ink mode!");
            }
        }

        /// <summary>
        /// Acts only on arrival and remove-complete messages. It always returns zero and never sets
        /// handled, so WPF processes every message as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32.WM_DEVICECHANGE)
            {
                if (wParam.ToInt32() == Win32.DBT_DEVICEARRIVAL)
                {
                    try
                    {
                        // The header is read first because lParam points to the full
                        // device-interface record only when the header's type is
                        // DBT_DEVTYP_DEVICEINTERFACE.
                        var dbch_hdr = Marshal.PtrToStructure<Win32.DEV_BROADCAST_HDR>(lParam);

                        if (dbch_hdr.dbch_devicetype == Win32.DbtDeviceType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            var deviceInterface = Marshal.PtrToStructure<Win32.DevBroadcastDeviceinterface>(lParam);
                            WriteLog("Device plugged: " + deviceInterface.Name);

                            // The device is matched by a substring of its interface path, so any
                            // interface whose name contains this identifier matches.
                            if (deviceInterface.Name.Contains("VID_256C&PID_5101"))
                            {
                                WriteLog("A5H init...");
                                var ii = a5h.Initial();
                                WriteLog("A5H init return=" + ii);
                                WriteLog("A5H GetDeviceInfo...");
                                TabletInfo info;
                                ii = a5h.GetDeviceInfo(out info);
                                WriteLog("A5H GetDeviceInfo return=" + ii);
                                // Setting IsChecked to false raises Unchecked only if the toggle
                                // was checked, which then calls SwitchMode(false). This undoes the
                                // progress bar and the disabled toggle set on removal.
                                btnDriver.IsChecked = false;
                                progressBar.Visibility = Visibility.Hidden;
                                btnDriver.IsEnabled = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from marshalling or device calls are logged and swallowed, so
                        // they do not escape the message hook.
                        Console.WriteLine(ex);
                        WriteLog(ex.ToString());
                    }
                }
                else if (wParam.ToInt32() == Win32.DBT_DEVICEREMOVECOMPLETE)
                {
                    try
                    {
                        var dbch_hdr = Marshal.PtrToStructure<Win32.DEV_BROADCAST_HDR>(lParam);

                        if (dbch_hdr.dbch_devicetype == Win32.DbtDeviceType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            var deviceInterface = Marshal.PtrToStructure<Win32.DevBroadcastDeviceinterface>(lParam);
                            WriteLog("Device removed: " + deviceInterface.Name);

                            if (deviceInterface.Name.Contains("VID_256C&PID_5101"))
                            {
                                WriteLog("A5H uninit...");
                                // After Uninitial a later arrival can call Initial again. The
                                // progress bar stays visible and the toggle stays disabled until
                                // then.
                                var ii = a5h.Uninitial();
                                WriteLog("A5H uninit return=" + ii);
                                progressBar.Visibility = Visibility.Visible;
                                btnDriver.IsEnabled = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        WriteLog(ex.ToString());
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Prepends a line stamped with hours, minutes, seconds and milliseconds, so the newest
        /// entry is on top, and drops null or empty text. Calls from other threads go through
        /// Dispatcher.Invoke, which blocks the caller until the UI thread has updated the text.
        /// </summary>
        private void WriteLog(string log)
        {
            if (string.IsNullOrEmpty(log))
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                tbLog.Text = DateTime.Now.ToString("[HH:mm:ss:fff] ") + log + "\n" + tbLog.Text;
            }
            else
            {
                Dispatcher.Invoke(() => { tbLog.Text = DateTime.Now.ToString("[HH:mm:ss:fff] ") + log + "\n" + tbLog.Text; });
            }
        }

        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            tbLog.Text = null;
        }
    }
}
