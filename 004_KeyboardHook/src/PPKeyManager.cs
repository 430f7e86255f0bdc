/*
 * Keeps a table that maps each Command to a sorted key combination, stores it as JSON, and turns
 * keyboard input into CommandEvent notifications. InitV2 creates a MessageHandler window, starts
 * PPKeyHook, loads the table from KeySetting.json or falls back to defaults, then registers three
 * Alt hotkeys on that window; UnInitV2 undoes these steps. Hook events go to DoKeyWork, which
 * handles Delete, Escape and Shift+F1–F12 directly and otherwise looks the keys up in the table,
 * while WM_HOTKEY messages are passed straight on. The static fields are shared by every method,
 * and Save and Reload use the path that Load last set. The obsolete Init paths can instead start
 * an elevated server process and relay its key messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Utility;
using Key = System.Windows.Input.Key;

namespace KeyboardHook
{
    /// <summary>
    /// Static, so a process has one shared table, one hook and one set of registered hotkeys.
    /// </summary>
    public static class PPKeyManager
    {
        /// <summary>
        /// Written into every save; on load, a file with an older version goes through
        /// UpgradeKeyMap.
        /// </summary>
        private static readonly Version currentVersion = new Version(2, 0, 0, 0);
        /// <summary>
        /// Command to key combination. Each stored array is sorted by Key value, so lookups can
        /// compare with SequenceEqual whatever order the keys were pressed in; Load may replace the
        /// whole instance.
        /// </summary>
        private static Dictionary<Command, Key[]> table = new Dictionary<Command, Key[]>();
        /// <summary>
        /// Full path of KeySetting.json, set by Load and reused by Save and Reload; while it is
        /// null, Save fails inside its try block and returns false.
        /// </summary>
        private static string savePath;
        /// <summary>
        /// True only on the obsolete elevated-client path; when set, Save also tells the server
        /// process to reload.
        /// </summary>
        private static bool isClient;
        /// <summary>
        /// Owns the window handle used for hotkey registration and, in client mode, for talking to
        /// the server; created by InitV2 or InitClientAsync and disposed by the matching uninit.
        /// </summary>
        private static MessageHandler messageHandler;

        /// <summary>
        /// Obsolete path that runs the hook in this process: hook first, then settings. Returns
        /// false only when PPKeyHook.Init fails; a missing or unreadable settings file still
        /// succeeds, with defaults.
        /// </summary>
        [Obsolete("Use InitV2", true)]
        public static bool InitServer(string saveDirectory)
        {
            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer...");
            isClient = false;

            if (!PPKeyHook.Init())
            {
                return false;
            }

            // Subscribed only after the hook initialised, so a failed Init leaves no handler
            // attached.
            PPKeyHook.CompositeKeyEvent += PPKeyHook_CompositeKeyEvent;

            //Load setting from file
            if (Load(saveDirectory))
            {
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer done A.");
            }
            else
            {
                LoadDefault();
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer done B.");
            }
            return true;
        }

        /// <summary>
        /// Loads the key table without starting the hook, creating a message window or registering
        /// hotkeys. Always returns true, because a failed load falls back to defaults.
        /// </summary>
        public static bool InitSetting(string saveDirectory)
        {
            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer...");
            //Load setting from file
            if (Load(saveDirectory))
            {
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer done A.");
            }
            else
            {
                LoadDefault();
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitServer done B.");
            }
            return true;
        }

        /// <summary>
        /// Obsolete startup that prefers an elevated server process. Without admin rights, or when
        /// the user declines elevation, it falls back to InitServer and returns an AsUser result;
        /// otherwise it launches the server with this window's handle, waits about two seconds for
        /// it to report in, then relays its key messages and loads the table locally.
        /// </summary>
        [Obsolete("Use InitV2", true)]
        public static async Task<StartResult> InitClientAsync(string saveDirectory)
        {
            WriteLog(LOG_LEVEL.INFO, $"=========");
            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync...");

            if (!IsAdministrator()) //Not has admin right.
            {
                if (InitServer(saveDirectory))
                {
                    WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync start as normal user instead.");
                    return StartResult.AsUserSuccess;
                }
                else
                {
                    WriteLog(LOG_LEVEL.WARN, $"PPKeyManager InitClientAsync start as normal user fail!");
                    return StartResult.AsUserError;
                }
            }

            //Has admin right, start as client.
            isClient = true;
            // Created before launching the server because the server receives this handler's
            // window handle as its argument.
            messageHandler = new MessageHandler();

            //Request admin right to start server.
            StartResult start = StartServerExe(messageHandler.MyHandle);

            if (start == StartResult.AsAdminDenined)//Start server is denied, go back to normal.
            {
                // Released here because the in-process fallback does not use it.
                messageHandler.Dispose();
                messageHandler = null;

                //Start as normal instead.
                if (InitServer(saveDirectory))
                {
                    WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync start as normal user instead.");
                    return StartResult.AsUserSuccess;
                }
                else
                {
                    WriteLog(LOG_LEVEL.WARN, $"PPKeyManager InitClientAsync start as normal user fail!");
                    return StartResult.AsUserError;
                }
            }
            else if (start == StartResult.AsAdminError) //Cannot run server exe.
            {
                WriteLog(LOG_LEVEL.WARN, $"PPKeyManager InitClientAsync start as admin fail!");
                return start;
            }



            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync start as admin result={start.ToString()}");
            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync wait for server response...");

            //Wait for server to load setting
            //Wait for 2 sec.
            int counter = 0;
            while (counter < 20)
            {
                if (messageHandler.ServerStarted)
                {
                    break;
                }
                await Task.Delay(100);
                counter++;
            }

            //didn't get server started flag.
            if (counter == 20)
            {
                // counter reaches 20 only when the loop ran out without a break; a break leaves it
                // at 19 or less.
                WriteLog(LOG_LEVEL.WARN, $"PPKeyManager InitClientAsync wait for server timeout!");
                messageHandler.Dispose();
                messageHandler = null;
                return StartResult.AsAdminTimeout;
            }

            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync server has started.");

            // Subscribed only after the server is confirmed, so a timed-out start leaves no relay
            // in place.
            messageHandler.ServerKeyMessage += MessageHandler_ServerKeyMessage;

            //Load setting from file
            if (Load(saveDirectory))
            {
                // This early return skips the final log line but gives the same result as the
                // default path below.
                return StartResult.AsAdminSuccess;
            }
            else
            {
                LoadDefault();
            }

            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager InitClientAsync done.");
            return StartResult.AsAdminSuccess;
        }

        /// <summary>
        /// Current startup. The message handler comes first because the hotkeys are registered on
        /// its window and WM_HOTKEY arrives through it. A failed load falls back to defaults before
        /// the hotkeys are registered. Returns false only when PPKeyHook.Init fails.
        /// </summary>
        public static bool InitV2(string saveDirectory)
        {
            messageHandler = new MessageHandler();
            messageHandler.HotKeyMessage += MessageHandler_HotKeyMessage;
            if (!PPKeyHook.Init())
            {
                return false;
            }

            PPKeyHook.CompositeKeyEvent += PPKeyHook_CompositeKeyEvent;

            //Load setting from file
            if (!Load(saveDirectory))
            {
                LoadDefault();
            }

            RegisterHotkeys();
            return true;
        }

        /// <summary>
        /// Unregisters each hotkey under the id it was registered with, using messageHandler's
        /// handle before that handler is disposed. The set is then cleared, so GetCommandByKey
        /// stops skipping those commands. Returns whether PPKeyHook.Uninit succeeded.
        /// </summary>
        public static bool UnInitV2()
        {
            foreach (var item in registeredHotkeys)
            {
                NativeMethods.UnregisterHotKey(messageHandler.MyHandle, (int)item);
            }

            registeredHotkeys.Clear();

            if (messageHandler != null)
            {
                messageHandler.HotKeyMessage -= MessageHandler_HotKeyMessage;
                messageHandler.Dispose();
                messageHandler = null;
            }

            return PPKeyHook.Uninit();
        }

        /// <summary>
        /// Obsolete shutdown. In client mode it only stops the server and returns true, without
        /// touching the in-process hook; otherwise it stops the hook and returns that result.
        /// </summary>
        [Obsolete("Use UnInitV2", true)]
        //Stop PPKeyManager and possible send CommandKeyUp event.
        public static async Task<bool> UnInitAsync()
        {
            if (isClient)
            {
                // Clearing the flag before teardown means a Save made from here on no longer calls
                // NotifyServerUpdate on the handler that is being released.
                isClient = false;  //important!!!
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager UnInitAsync stopping server....");
                if (messageHandler != null)
                {
                    await messageHandler.StopServerAsync();
                    messageHandler.ServerKeyMessage -= MessageHandler_ServerKeyMessage;
                    messageHandler.Dispose();
                    messageHandler = null;
                }
                WriteLog(LOG_LEVEL.INFO, $"PPKeyManager UnInitAsync stopping server.... done.");
                return true;
            }
            WriteLog(LOG_LEVEL.INFO, $"PPKeyManager UnInitAsync stopped key hook.");
            return PPKeyHook.Uninit();
        }

        /// <summary>
        /// Raised with a null sender for each recognised command, whether it came from the hook, a
        /// registered hotkey or the server.
        /// </summary>
        public static event EventHandler<CommandEventArgs> CommandEvent;

        /// <summary>
        /// Passes server key messages on unchanged; attached only on the obsolete client path.
        /// </summary>
        private static void MessageHandler_ServerKeyMessage(object sender, CommandEventArgs e)
        {
            WriteLog(LOG_LEVEL.DEBUG, $"Sending server key event: " + e.Command.ToString());
            CommandEvent?.Invoke(null, e);
        }

        /// <summary>
        /// Passes on commands from WM_HOTKEY messages on the message window; these are invoked
        /// directly, not through ThreadAwareRaise.
        /// </summary>
        private static void MessageHandler_HotKeyMessage(object sender, CommandEventArgs e)
        {
            WriteLog(LOG_LEVEL.DEBUG, $"Sending WM_HOTKEY event: " + e.Command.ToString());
            CommandEvent?.Invoke(null, e);
        }
        /// <summary>
        /// Entry point for combinations reported by PPKeyHook. A null Keys array is dropped first,
        /// because both the log line and DoKeyWork read it.
        /// </summary>
        private static void PPKeyHook_CompositeKeyEvent(object sender, KeyEventArgs e)
        {
            if (e.Keys == null)
                return;
            WriteLog(LOG_LEVEL.DEBUG, $"PPKeyHook_CompositeKeyEvent raw={string.Join(",", e.Keys)}");
            // The key work runs on the hook's thread, the same thread that changes the table, and
            // CommandEvent is raised through ThreadAwareRaise.
            DoKeyWork(e);
            WriteLog(LOG_LEVEL.DEBUG, $"PPKeyHook_CompositeKeyEvent done.");
        }



        private static void RegisterHotkeys()
        {
            // Alt plus F13, F14 and F15, with auto-repeat suppressed. Each is registered on the
            // handler's window with its Command value as the id, which WM_HOTKEY hands back.
            const uint MOD_ALT = 0x0001;
            const uint MOD_NOREPEAT = 0x4000;
            const uint modFlags = MOD_ALT | MOD_NOREPEAT;
            // RegisterHotKey expects a Win32 virtual-key code, so the WPF Key is converted first.
            uint keyCode = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(Key.F13);
            // A failed registration, such as a combination already held elsewhere, is not
            // recorded, so that command can still be reached through the table lookup.
            if (NativeMethods.RegisterHotKey(messageHandler.MyHandle, (int)Command.A5H_A, modFlags, keyCode))
                registeredHotkeys.Add(Command.A5H_A);

            keyCode = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(Key.F14);
            if (NativeMethods.RegisterHotKey(messageHandler.MyHandle, (int)Command.A5H_B, modFlags, keyCode))
                registeredHotkeys.Add(Command.A5H_B);

            keyCode = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(Key.F15);
            if (NativeMethods.RegisterHotKey(messageHandler.MyHandle, (int)Command.A5H_Del, modFlags, keyCode))
                registeredHotkeys.Add(Command.A5H_Del);
        }

        /// <summary>
        /// Turns one reported combination into at most one CommandEvent. The checks run in order: a
        /// lone Delete or Escape, then Shift with F1–F12, then the user table; the first match
        /// raises and returns. An empty array falls into the length-below-two branch and is
        /// ignored.
        /// </summary>
        private static void DoKeyWork(KeyEventArgs e)
        {
            //Single key press
            if (e.Keys.Length == 1)
            {
                Command cmd;
                if (e.Keys[0] == Key.Delete)
                {
                    cmd = Command.Delete;
                }
                else if (e.Keys[0] == Key.Escape)
                {
                    cmd = Command.Escape;
                }
                else
                {
                    // Any other single key is ignored, so single keys never reach the table
                    // lookup.
                    return;
                }
                WriteLog(LOG_LEVEL.DEBUG, $"Sending single key event cmd=" + cmd.ToString());
                CommandEvent?.ThreadAwareRaise(null, new CommandEventArgs() { Command = cmd });
                WriteLog(LOG_LEVEL.DEBUG, $"Sending single key event done.");
                return;
            }
            else if (e.Keys.Length < 2) //Ignore
                return;

            //Composite key event, support F1-F12
            if (e.Keys.Length == 2)
            {
                // Starts as None, so a pair without a Shift fails the F-key range test below.
                Key virtualKey = Key.None;
                //Getting virtual key from 2 keys.
                if (e.Keys[0] == Key.LeftShift || e.Keys[0] == Key.RightShift)
                {
                    virtualKey = e.Keys[1];
                }
                // If both keys are Shift, this second test wins and virtualKey becomes a Shift.
                // That fails the F-key range test, and the pair goes on to the table lookup.
                if (e.Keys[1] == Key.LeftShift || e.Keys[1] == Key.RightShift)
                {
                    virtualKey = e.Keys[0];
                }

                if (virtualKey >= Key.F1 && virtualKey <= Key.F12)
                {
                    // Maps by offset from F1. For Shift+F3 the offset is F3 - F1 = 2, which gives
                    // Shift_F1 + 2, and that is Shift_F3 when those commands are consecutive.
                    var cmd = (Command)((int)virtualKey - (int)Key.F1 + (int)Command.Shift_F1);
                    CommandEvent?.ThreadAwareRaise(null, new CommandEventArgs() { Command = cmd });
                    return;
                }
            }

            // Reached for three or more keys, or for two keys that are not Shift plus F1–F12.
            // GetCommandByKey normalises and sorts e.Keys in place.
            var command = GetCommandByKey(e.Keys);
            if (command != Command.Undefined)
            {
                CommandEvent?.ThreadAwareRaise(null, new CommandEventArgs() { Command = command });
            }
        }

        /// <summary>
        /// Finds the command whose stored combination equals keys once both are in the same form.
        /// Left/right modifiers and numpad keys are normalised, then the array is sorted by Key
        /// value as the table stores it; the caller's array itself is changed. For example,
        /// RightCtrl+LeftShift+A becomes [A, LeftShift, LeftCtrl], which matches PenFountain's
        /// default. Commands registered as hotkeys are skipped, and Undefined means no match.
        /// </summary>
        internal static Command GetCommandByKey(Key[] keys)
        {
            if (keys == null || keys.Length == 0)
            {
                return Command.Undefined;
            }
            Normalize(ref keys);
            Array.Sort(keys);
            foreach (var pair in table)
            {
                if (pair.Value == null || pair.Value.Length == 0)
                {
                    continue;
                }
                // A cheap length filter before the element-by-element compare.
                if (pair.Value.Length != keys.Length)
                {
                    continue;
                }
                if (registeredHotkeys.Contains(pair.Key))
                {
                    continue;   //supress, because conflict with A5 driver's keys.
                }
                if (pair.Value.SequenceEqual(keys))
                {
                    return pair.Key;
                }
            }
            return Command.Undefined;
        }

        /// <summary>
        /// Returns the stored array itself, so a caller that modifies it changes the table; a
        /// command with no mapping gets a new empty array.
        /// </summary>
        public static Key[] GetKeyByCommand(Command command)
        {
            if (table.ContainsKey(command))
            {
                return table[command];
            }
            return new Key[] { };
        }


        //Normalize key combination.
        //Convert Rightalt->LeftAlt, RightCtrl-LeftCTrl, RightShift-LeftShift, RWin-LWin.
        public static void Normalize(ref Key[] keys)
        {
            // Each element is rewritten in place through the single-key overload, so the caller's
            // array itself changes; a null array is left alone.
            if (keys == null)
                return;

            for (int i = 0; i < keys.Length; i++)
            {
                Normalize(ref keys[i]);
            }
        }

        /// <summary>
        /// Maps keys that have a twin elsewhere on the keyboard onto one representative: right-hand
        /// modifiers to left, numpad digits to top-row digits, and numpad minus, slash and decimal
        /// point to their main-keyboard Oem keys. All other keys are unchanged.
        /// </summary>
        public static void Normalize(ref Key k)
        {
            switch (k)
            {
                case Key.RightAlt: //Alt and Ctrl side does not matter.
                    k = Key.LeftAlt;
                    break;
                case Key.RightCtrl:
                    k = Key.LeftCtrl;
                    break;
                case Key.RightShift: //Shift side does not matter.
                    k = Key.LeftShift;
                    break;
                case Key.RWin: //Win side doesnot matter.
                    k = Key.LWin;
                    break;
                case Key.Subtract:
                    k = Key.OemMinus;
                    break;
                case Key.Divide:
                    k = Key.Oem2;
                    break;
                case Key.NumPad0:
                    k = Key.D0;
                    break;
                case Key.NumPad1:
                    k = Key.D1;
                    break;
                case Key.NumPad2:
                    k = Key.D2;
                    break;
                case Key.NumPad3:
                    k = Key.D3;
                    break;
                case Key.NumPad4:
                    k = Key.D4;
                    break;
                case Key.NumPad5:
                    k = Key.D5;
                    break;
                case Key.NumPad6:
                    k = Key.D6;
                    break;
                case Key.NumPad7:
                    k = Key.D7;
                    break;
                case Key.NumPad8:
                    k = Key.D8;
                    break;
                case Key.NumPad9:
                    k = Key.D9;
                    break;
                case Key.Decimal:
                    k = Key.OemPeriod;
                    break;
                default:
                    break;
            }
        }

        //Check key validation
        internal static bool IsKeyValid(Key key)
        {
            // Accepts Enter plus these WPF Key ranges: Space through the arrows, PrintScreen
            // through Z (Insert, Delete, Help, digits, letters), the numpad and F1–F24, and the
            // Oem punctuation keys. Shift, Ctrl, Alt, the Win keys, Escape, Tab and Backspace fall
            // outside every range and return false.
            if (key == Key.Return)
                return true;

            if (key >= Key.Space && key <= Key.Down)
                return true;
            
            if (key >= Key.Snapshot && key <= Key.Z)
                return true;

            if (key >= Key.NumPad0 && key <= Key.F24)
                return true;

            if (key >= Key.Oem1 && key <= Key.Oem102)
                return true;

            return false;
        }

        /// <summary>
        /// Sets the combination for command. The command's old entry is removed first; then the
        /// first other command with the same sorted keys loses its mapping, and the new one is
        /// added. The caller's array is sorted in place and stored by reference. Returns false,
        /// with the table unchanged, for Undefined or a null or empty key list. Nothing is written
        /// to disk until Save.
        /// </summary>
        internal static bool Update(Command command, Key[] keys)
        {
            //Invalid
            if (command == Command.Undefined)
                return false;

            //Setting is empty.
            if (keys == null || keys.Length == 0)
                return false;

            //Should sort to put modifier at the end.
            Array.Sort(keys);

            //Remove old combination first
            if (table.ContainsKey(command))
            {
                table.Remove(command);
            }

            //Check conflict.
            //If there is conflict command, just remove it.
            foreach (var pair in table)
            {
                if (pair.Value == null || pair.Value.Length == 0)
                {
                    continue;
                }
                if (pair.Value.Length != keys.Length)
                {
                    continue;
                }
                if (pair.Value.SequenceEqual(keys))
                {
                    table.Remove(pair.Key);
                    // Leaving the loop right after Remove stops enumeration over the dictionary
                    // that was just changed; only the first matching command is removed.
                    break;
                }
            }

            // Add cannot hit a duplicate key here, because any entry for command was removed
            // above.
            table.Add(command, keys);
            return true;
        }

        /// <summary>
        /// Drops the command's mapping and ignores a command that has none. Not written to disk
        /// until Save.
        /// </summary>
        internal static void Clear(Command command)
        {
            if (table.ContainsKey(command))
            {
                table.Remove(command);
            }
        }

        /// <summary>
        /// Writes the whole table with currentVersion to savePath as JSON, replacing the file; in
        /// client mode it then asks the server to reload. Any failure is logged and returns false.
        /// </summary>
        public static bool Save()
        {
            SaveObject save = new SaveObject()
            {
                SettingTable = table,
                Version = currentVersion
            };
            try
            {
                var content = JsonConvert.SerializeObject(save);
                File.WriteAllText(savePath, content);
                if (isClient)
                {
                    messageHandler.NotifyServerUpdate();
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                WriteLog(LOG_LEVEL.ERROR, $"Save() error: " + e);
            }
            return false;
        }

        //Load key mapping file 
        public static bool Load(string saveDir)
        {
            // Points savePath at KeySetting.json in saveDir, creating the directory if needed,
            // then tries two formats. The versioned SaveObject form replaces the table and may
            // upgrade it. A bare Command-to-keys dictionary gains default CloudWhiteboard and
            // MinMaximize entries where missing and is rewritten in the versioned form. Returns
            // false when the file is missing, unreadable or fits neither format, and callers then
            // use LoadDefault.
            try
            {
                // A failure here only reaches the console; savePath keeps its previous value, and
                // File.Exists below decides what happens.
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                savePath = Path.Combine(saveDir, "KeySetting.json");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            if (File.Exists(savePath))
            {
                string content;
                try
                {
                    content = File.ReadAllText(savePath);
                }
                catch (Exception e)
                {
                    WriteLog(LOG_LEVEL.ERROR, $"Load() error: " + e);
                    return false;
                }

                //Use try/catch instead of checking version number because some old setting's json does not has version number.
                try
                {
                    var temp = JsonConvert.DeserializeObject<SaveObject>(content);
                    // A bare dictionary file deserialises to a SaveObject with neither property
                    // set, because Newtonsoft ignores its unknown keys, so control falls through
                    // to the old-format attempt.
                    if (temp?.Version != null || temp?.SettingTable != null)
                    {
                        WriteLog(LOG_LEVEL.DEBUG, $"Load() last setting version: " + temp.Version?.ToString());
                        // Undefined is dropped, so it never takes part in lookups or conflict
                        // checks.
                        temp.SettingTable.Remove(Command.Undefined);
                        table = temp.SettingTable;
                        // UpgradeKeyMap edits the same dictionary that table now holds, so
                        // upgrades take effect at once. Save then stores them under
                        // currentVersion, so the upgrade runs only once.
                        if (UpgradeKeyMap(temp.SettingTable, temp.Version))
                        {
                            Save();
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    WriteLog(LOG_LEVEL.ERROR, $"Load() SaveObject error: " + e);
                }

                //try old format without version
                try
                {
                    // This replaces table before the checks below, so once deserialisation
                    // succeeds this is the live table.
                    table = JsonConvert.DeserializeObject<Dictionary<Command, Key[]>>(content);
                    table.Remove(Command.Undefined);
                    if (!table.ContainsKey(Command.CloudWhiteboard))
                    {
                        // Sorted like every other stored combination, so lookups compare equal.
                        var keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.Y };
                        Array.Sort(keys);
                        table.Add(Command.CloudWhiteboard, keys);
                    }
                    if (!table.ContainsKey(Command.MinMaximize))
                    {
                        var keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.M };
                        Array.Sort(keys);
                        table.Add(Command.MinMaximize, keys);
                    }
                    // Rewrites the file in the versioned format, so this branch runs once per old
                    // file.
                    Save();
                    return true;
                }
                catch (JsonSerializationException e)
                {
                    // A file that fits neither format is deleted; Load then returns false and the
                    // caller falls back to defaults.
                    Console.WriteLine(e);
                    try
                    {
                        File.Delete(savePath);
                    }
                    catch (Exception e2)
                    {
                        Console.WriteLine(e2);
                    }
                }
                catch (Exception e)
                {
                    WriteLog(LOG_LEVEL.ERROR, $"Load() Dictionary error: " + e);
                }
            }
            else
            {
                WriteLog(LOG_LEVEL.INFO, $"Load() cannot find key setting file.");
            }
            return false;
        }

        //Reload key setting from file. If read fail, reset to default.
        public static void Reload()
        {
            // Rereads the file in the directory of the current savePath. If that fails, the
            // in-memory table is reset to defaults rather than keeping the previous settings.
            WriteLog(LOG_LEVEL.INFO, $"Reload()...");
            if (Load(Path.GetDirectoryName(savePath)))
            {
                WriteLog(LOG_LEVEL.INFO, $"Reload()... done.");
                return;
            }
            WriteLog(LOG_LEVEL.INFO, $"Reload() load default settings.");
            LoadDefault();
        }

        public static bool NotifyReload()
        {
            return false;
        }

        /// <summary>
        /// Rebuilds the table in memory from built-in defaults, without saving. It walks every
        /// Command value, so each one needs a case in the switch: commands without a default key
        /// sit in the empty group, and any other value throws ArgumentOutOfRangeException after the
        /// table is partly filled. Each default is sorted before it is stored; for example Alt+0
        /// becomes [D0, LeftAlt].
        /// </summary>
        public static void LoadDefault()
        {
            WriteLog(LOG_LEVEL.INFO, $"LoadDefault()...");

            table.Clear();

            //Load default key mapping.
            var list = Enum.GetValues(typeof(Command)).Cast<Command>();
            foreach (var cmd in list)
            {
                Key[] keys = null;
                switch (cmd)
                {
                    case Command.ShowAnotation:
                        keys = new Key[] { Key.LeftAlt, Key.D0 };
                        break;
                    case Command.CursorMode:
                        keys = new Key[] { Key.LeftAlt, Key.D1 };
                        break;
                    case Command.PenFountain:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.A };
                        break;
                    case Command.PenHightlighter:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.B };
                        break;
                    case Command.PenMarker:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.C };
                        break;
                    case Command.PenBrush:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D };
                        break;
                    case Command.PenChalk:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.E };
                        break;
                    case Command.PenWidth1:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D1 };
                        break;
                    case Command.PenWidth2:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D2 };
                        break;
                    case Command.PenWidth3:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D3 };
                        break;
                    case Command.PenWidth4:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D4 };
                        break;
                    case Command.PenWidth5:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.D5 };
                        break;
                    case Command.EraserSmall:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.S };
                        break;
                    case Command.EraserLarge:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.L };
                        break;
                    case Command.ShapeLine:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.F1 };
                        break;
                    case Command.ShapeEllipse:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.F2 };
                        break;
                    case Command.ShapeRectangle:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.F3 };
                        break;
                    case Command.ShapeArrow:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.F4 };
                        break;
                    case Command.ShapeDoubleArrow:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.F5 };
                        break;
                    case Command.HorizontalText:
                        keys = new Key[] { Key.LeftAlt, Key.T };
                        break;
                    case Command.Clear:
                        keys = new Key[] { Key.LeftAlt, Key.Delete };
                        break;
                    case Command.Undo:
                        keys = new Key[] { Key.LeftCtrl, Key.Z };
                        break;
                    case Command.WhiteBoard:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.W };
                        break;
                    case Command.BlackBoard:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.X };
                        break;
                    case Command.AnswerBoard:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.Q };
                        break;
                    case Command.Webcam:
                        keys = new Key[] { Key.LeftAlt, Key.C };
                        break;
                    case Command.Lazer:
                        keys = new Key[] { Key.LeftAlt, Key.P };
                        break;
                    case Command.ScreenShot:
                        keys = new Key[] { Key.LeftAlt, Key.S };
                        break;
                    case Command.ScreenRecorder:
                        keys = new Key[] { Key.LeftAlt, Key.R };
                        break;
                    case Command.ScreenRecorderStartStop:
                        keys = new Key[] { Key.LeftAlt, Key.LeftShift, Key.R };
                        break;
                    case Command.ScreenRecorderPauseResume:
                        keys = new Key[] { Key.LeftAlt, Key.LeftShift, Key.P };
                        break;
                    case Command.Magnifier:
                        keys = new Key[] { Key.LeftAlt, Key.M };
                        break;
                    // Delete and Escape get single-key entries, although DoKeyWork handles these
                    // two keys before any table lookup.
                    case Command.Delete:
                        keys = new Key[] { Key.Delete };
                        break;
                    case Command.Escape:
                        keys = new Key[] { Key.Escape };
                        break;
                    case Command.CloudWhiteboard:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.Y };
                        break;
                    case Command.MinMaximize:
                        keys = new Key[] { Key.LeftCtrl, Key.LeftShift, Key.M };
                        break;
                    case Command.Undefined:
                    // No default combination: Shift_F1–Shift_F12 are produced by DoKeyWork, and
                    // A5H_A, A5H_B and A5H_Del come from the registered hotkeys.
                    case Command.WebcamSetting:
                    case Command.Settings:
                    case Command.Shift_F1:
                    case Command.Shift_F2:
                    case Command.Shift_F3:
                    case Command.Shift_F4:
                    case Command.Shift_F5:
                    case Command.Shift_F6:
                    case Command.Shift_F7:
                    case Command.Shift_F8:
                    case Command.Shift_F9:
                    case Command.Shift_F10:
                    case Command.Shift_F11:
                    case Command.Shift_F12:
                    case Command.A5H_A:
                    case Command.A5H_B:
                    case Command.A5H_Del:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Unhandled command key:" + cmd.ToString());
                }
                if (keys != null)
                {
                    Array.Sort(keys);
                    table.Add(cmd, keys);
                }
            }
            
            WriteLog(LOG_LEVEL.INFO, $"LoadDefault() done.");
        }

        /// <summary>
        /// Looks up a display name in the KeyName resources under the command's enum name, and
        /// falls back to that name when there is no entry.
        /// </summary>
        public static string GetCommandName(Command command)
        {
            return KeyboardHook.Properties.KeyName.ResourceManager.GetString(command.ToString()) ?? command.ToString();
        }

        /// <summary>
        /// Commands whose RegisterHotKey call succeeded. UnInitV2 uses it to unregister them, and
        /// GetCommandByKey uses it to avoid returning them from the table.
        /// </summary>
        private static readonly HashSet<Command> registeredHotkeys = new HashSet<Command>();

        private static void WriteLog(LOG_LEVEL level, string log)
        {
            Logger.WriteLog("PPKeyManager", level, log);
        }



        //Upgrade key mapping for new version
        private static bool UpgradeKeyMap(Dictionary<Command, Key[]> settingTable, Version oldVersion)
        {
            bool changed = false;
            //check version
            if (oldVersion < new Version(2, 0, 0, 0))
            {
                //Add maximize app command Ctrl-Shift-M if missing.
                WriteLog(LOG_LEVEL.WARN, $"Upgrade setting from version " + oldVersion?.ToString());
                if (!settingTable.ContainsKey(Command.MinMaximize))
                {
                    var key = new Key[]{ Key.LeftCtrl, Key.LeftShift, Key.M};
                    Array.Sort(key);
                    settingTable.Add(Command.MinMaximize, key);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Launches PPKeyHookServer.exe through the shell with the runas verb, which requests
        /// elevation, and passes this window's handle as a decimal argument. Success means only
        /// that the process started; the caller's polling checks whether the server is ready.
        /// </summary>
        private static StartResult StartServerExe(IntPtr myHandle)
        {
            try
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = "PPKeyHookServer.exe",
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = myHandle.ToInt32().ToString()
                });
                return StartResult.AsAdminSuccess;
            }
            catch (Exception e)
            {
                // 1223 is the Win32 ERROR_CANCELLED code, which Process.Start raises when the user
                // declines the elevation prompt; the caller then falls back to running in-process.
                if (e is Win32Exception && ((Win32Exception)e).NativeErrorCode == 1223)
                {
                    WriteLog(LOG_LEVEL.WARN, $"StartServerExe() denined by user! " + e.Message);
                    return StartResult.AsAdminDenined;
                }
                else
                {
                    WriteLog(LOG_LEVEL.ERROR, $"StartServerExe() error: " + e);
                    return StartResult.AsAdminError;
                }
            }
        }

        /// <summary>
        /// Checks whether the current identity's claims include the built-in Administrators group
        /// SID, comparing by the SID's string form.
        /// </summary>
        private static bool IsAdministrator()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(id);
                string adminClaimID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                bool isAdmin = principal.Claims.Any(c => c.Value == adminClaimID);
                WriteLog(LOG_LEVEL.DEBUG, $"IsAdministrator() result: {isAdmin.ToString()}");
                return isAdmin;
            }
        }
    }
}
