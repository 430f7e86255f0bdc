/*
 * Pairs a Command with a display name and a hotkey stored as a Key array, and derives from that
 * array the Shift, Ctrl and Alt flags plus one other key. FriendlyKeys turns those flags into
 * readable text. The constructor and UpdateKeyFlags fill the flags, so UpdateKeyFlags must run
 * again after Keys is replaced, because FriendlyKeys reads only the flags and key3. Only Name
 * raises PropertyChanged.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;

using Utility;

namespace KeyboardHook
{
    /// <summary>
    /// Carries the Command that MessageHandler decoded from a window message to its event
    /// subscribers.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        public Command Command;
    }

    public class CommandPair : INotifyPropertyChanged
    {
        public Key[] Keys;
        private string name;
        public bool HasShift = false;
        public bool HasCtrl = false;
        public bool HasAlt = false;
        private Key key3 = Key.None;
        public readonly Command Command;
        public event PropertyChangedEventHandler PropertyChanged;

        public CommandPair(Command c, string name, Key[] k)
        {
            this.Keys = k;
            this.Command = c;
            this.Name = name;
            UpdateKeyFlags();
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                this.name = value; Notify(nameof(Name));
            }
        }

        /// <summary>
        /// Builds the text from the flags, with the modifiers first in a fixed order and key3 last.
        /// Example: Keys {LeftAlt, LeftCtrl, F5} gives "Ctrl + Alt + " followed by the friendly
        /// name of F5. With no keys at all it returns "---".
        /// </summary>
        public string FriendlyKeys
        {
            get
            {
                string r = string.Empty;
                if (HasShift && HasCtrl && HasAlt) r += "Ctrl + Shift + Alt";
                else if (HasShift && HasCtrl) r += "Ctrl + Shift";
                else if (HasShift && HasAlt) r += "Shift + Alt";
                else if (HasCtrl && HasAlt) r += "Ctrl + Alt";
                else if (HasShift) r += "Shift";
                else if (HasCtrl) r += "Ctrl";
                else if (HasAlt) r += "Alt";
                if(key3!= Key.None)
                    r += (r.Length > 0 ? " + " : "") + NativeMethods.KeyCodeToFriendlyString(key3);
                return string.IsNullOrEmpty(r) ? "---" : r;
            }
        }

        /// <summary>
        /// Only the left-side modifier keys count as modifiers. Any other key, RightCtrl included,
        /// becomes key3, and when there are several such keys the last one wins.
        /// </summary>
        public void UpdateKeyFlags()
        {
            HasShift = HasCtrl = HasAlt = false;
            key3 = Key.None;
            for (int i = 0; i < Keys.Length; i++)
            {
                if (Keys[i] == Key.LeftShift) HasShift = true;
                else if (Keys[i] == Key.LeftCtrl) HasCtrl = true;
                else if (Keys[i] == Key.LeftAlt) HasAlt = true;
                else key3 = Keys[i];
            }
        }

        protected void Notify([System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(propName));
        }
    }
}
