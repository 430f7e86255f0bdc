using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace KeyboardHook
{
    public class KeyEventArgs : EventArgs
    {
        /// <summary>
        /// The keys held down, in the order they were pressed.
        /// </summary>
        public Key[] Keys;
    }

    /// <summary>
    /// A low-level keyboard hook on the thread that calls Init, which must pump messages. Each new
    /// key-down raises CompositeKeyEvent with all keys held; auto-repeat of a held key raises
    /// nothing.
    /// </summary>
    internal static class PPKeyHook
    {
        private static readonly NativeMethods.LowLevelKeyboardProc hookProc = HookCallback;
        private static readonly List<Key> pressedKeys = new List<Key>();
        private static IntPtr hookId = IntPtr.Zero;

        public static event EventHandler<KeyEventArgs> CompositeKeyEvent;

        public static bool Init()
        {
            if (hookId != IntPtr.Zero)
            {
                return true;
            }
            pressedKeys.Clear();
            using (var module = Process.GetCurrentProcess().MainModule)
            {
                hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, hookProc,
                    NativeMethods.GetModuleHandle(module.ModuleName), 0);
            }
            return hookId != IntPtr.Zero;
        }

        public static bool Uninit()
        {
            bool result = hookId != IntPtr.Zero && NativeMethods.UnhookWindowsHookEx(hookId);
            hookId = IntPtr.Zero;
            pressedKeys.Clear();
            return result;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var info = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                Key key = KeyInterop.KeyFromVirtualKey((int)info.vkCode);
                int message = wParam.ToInt32();
                if (message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN)
                {
                    if (!pressedKeys.Contains(key))
                    {
                        pressedKeys.Add(key);
                        CompositeKeyEvent?.Invoke(null, new KeyEventArgs() { Keys = pressedKeys.ToArray() });
                    }
                }
                else if (message == NativeMethods.WM_KEYUP || message == NativeMethods.WM_SYSKEYUP)
                {
                    pressedKeys.Remove(key);
                }
            }
            return NativeMethods.CallNextHookEx(hookId, nCode, wParam, lParam);
        }
    }
}
