/*
 * Owns a message-only window that talks with a separate server process through a registered window
 * message and also receives WM_HOTKEY. From the server it learns the server's window handle and
 * whether the server is running. It turns server keyboard commands and hotkey ids into Command
 * values, raised on ServerKeyMessage and HotKeyMessage. StopServerAsync and NotifyServerUpdate
 * post requests to the stored server handle, which stays zero until a GetHandle message arrives.
 * Events are raised directly on the thread that pumps this window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Utility;

namespace KeyboardHook
{
    class MessageHandler : System.IDisposable
    {
        private readonly HwndSource _hwndSource;

        private IntPtr myHandle;
        private IntPtr serverHandle = IntPtr.Zero;
        private readonly uint messageId;
        private bool serverStarted;

        const string MESSAGE_NAME = "PP_KEY_HOOK";
        const int WM_HOTKEY = 0x0312;

        public event EventHandler<CommandEventArgs> ServerKeyMessage;
        public event EventHandler<CommandEventArgs> HotKeyMessage;
        public IntPtr MyHandle => myHandle;
        public IntPtr ServerHandle => serverHandle;
        public bool ServerStarted => serverStarted;

        public MessageHandler()
        {
            // HWND_MESSAGE as the parent makes a message-only window, which is never shown but can
            // receive posted messages. The hook is attached before the handle is read.
            _hwndSource = new HwndSource(0, 0, 0, 0, 0, 0, 0, null, NativeMethods.HWND_MESSAGE);
            _hwndSource.AddHook(WndProc);
            myHandle = _hwndSource.Handle;

            // Both processes must register the same name to get the same message number, which is
            // only known at run time, so WndProc compares against this field rather than a
            // constant.
            messageId = NativeMethods.RegisterWindowMessage(MESSAGE_NAME);

            serverStarted = false;

            WriteLog(Utility.LOG_LEVEL.DEBUG, "MessageHandler started.");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg,
                                IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == messageId)
            {
                // For the registered message, wParam selects the kind of notice and lParam carries
                // its data: the server's handle for GetHandle, or a Command number for
                // KeyboardCommand.
                ServerToClientWparam message = (ServerToClientWparam)wParam.ToInt32();
                switch (message)
                {
                    case ServerToClientWparam.GetHandle:
                        serverHandle = lParam;
                        serverStarted = true;
                        WriteLog(Utility.LOG_LEVEL.DEBUG,
                            "MessageHandler get server handle=" + lParam.ToString());
                        break;

                    case ServerToClientWparam.Closed:
                    case ServerToClientWparam.OtherError:
                        serverHandle = IntPtr.Zero;
                        serverStarted = false;
                        WriteLog(Utility.LOG_LEVEL.DEBUG,
                            "MessageHandler get server close message: " + message.ToString());
                        break;

                    case ServerToClientWparam.KeyboardCommand:
                        ServerKeyMessage?.Invoke(this, new CommandEventArgs { Command = (Command)lParam.ToInt32() });
                        break;
                    default:
                        break;
                }
            }
            else if (msg == WM_HOTKEY) //Hot key
            {
                // The hotkey id carried in wParam is read directly as a Command value.
                Command command = (Command)wParam.ToInt32();
                HotKeyMessage?.Invoke(this, new CommandEventArgs { Command = command });
            }
            // handled is never set, so every message still passes on to default processing.
            return IntPtr.Zero;
        }

        public async Task StopServerAsync()
        {
            // Sends ExitProcess with this window's handle, then polls every 100 ms, 20 times,
            // about two seconds in all. serverStarted is cleared only by WndProc when Closed or
            // OtherError arrives. A timeout is logged, not thrown.
            int command = (int)MessageCommand.ExitProcess;
            NativeMethods.PostMessage(serverHandle, messageId, new IntPtr(command), myHandle);
            for (int i = 0; i < 20; i++)
            {
                if (serverStarted)
                    await Task.Delay(100);
                else
                    return;
            }
            WriteLog(Utility.LOG_LEVEL.ERROR, "StopServerAsync() timeout!");
        }

        public void NotifyServerUpdate()
        {
            WriteLog(Utility.LOG_LEVEL.DEBUG, "MessageHandler NotifyServerUpdate.");
            int command = (int)MessageCommand.LoadConfig;
            NativeMethods.PostMessage(serverHandle, messageId, new IntPtr(command), IntPtr.Zero);
        }

        public void Dispose()
        {
            if (_hwndSource != null)
            {
                NativeMethods.PostMessage(_hwndSource.Handle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                _hwndSource.Dispose();
            }

            WriteLog(Utility.LOG_LEVEL.DEBUG, "MessageHandler disposed.");
        }

        static private void WriteLog(Utility.LOG_LEVEL level, string log)
        {
            // All messages from this class go to the "PPKeyManager" log file.
            Logger.WriteLog("PPKeyManager", level, log);
        }
    }

}
