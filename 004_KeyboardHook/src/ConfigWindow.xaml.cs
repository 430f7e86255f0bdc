/*
 * A dialog that edits the hotkey of one CommandPair, which the caller must assign to
 * CurrentCommand before the window loads. Two combo boxes each pick Shift, Ctrl, Alt or undefined
 * (indexes 0 to 3 in both lists), and the third key is captured by clicking its field and pressing
 * a key while isWaitingKey is set. Picking a modifier in one combo marks the same modifier
 * unselectable in the other, and every change re-checks the combination against reserved system
 * shortcuts. OK validates the result and hands it to PPKeyManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;
using System.Windows.Media;

namespace KeyboardHook
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public CommandPair CurrentCommand { get; set; }
        /// <summary>
        /// The two lists hold separate ControlKeyModel objects, so the IsSelectable flags of one
        /// combo's items can change without touching the other combo.
        /// </summary>
        List<ControlKeyModel> KeyList1 { get; set; } = new List<ControlKeyModel>();
        List<ControlKeyModel> KeyList2 { get; set; } = new List<ControlKeyModel>();
        /// <summary>
        /// The chosen non-modifier key. Key.None means none is set, which OK treats as incomplete
        /// unless both modifiers are empty too.
        /// </summary>
        Key key3 = Key.None;

        /// <summary>
        /// true: Wait for key select. false: stop
        /// </summary>
        bool isWaitingKey = false;

        /// <summary>
        ///     Creates and initializes a new instance of ConfigWindow.
        /// </summary>
        public ConfigWindow()
        {
            InitializeComponent();
            // Turns off the input method editor so key presses arrive as plain keys while a hotkey
            // is being captured.
            InputMethod.SetIsInputMethodEnabled(this, false);

            KeyList1.Add(new ControlKeyModel() { Name = "Shift", Key = Key.LeftShift });
            KeyList1.Add(new ControlKeyModel() { Name = "Ctrl", Key = Key.LeftCtrl });
            KeyList1.Add(new ControlKeyModel() { Name = "Alt", Key = Key.LeftAlt });
            // Index 3 in each list is the undefined entry with Key.None. The selection handlers
            // and IsSystemShortcut rely on this index order.
            KeyList1.Add(new ControlKeyModel() { Name = Properties.Resource.ComboUndefined, Key = Key.None });

            KeyList2.Add(new ControlKeyModel() { Name = "Shift", Key = Key.LeftShift });
            KeyList2.Add(new ControlKeyModel() { Name = "Ctrl", Key = Key.LeftCtrl });
            KeyList2.Add(new ControlKeyModel() { Name = "Alt", Key = Key.LeftAlt });
            KeyList2.Add(new ControlKeyModel() { Name = Properties.Resource.ComboUndefined, Key = Key.None });

            this.Loaded += ConfigWindow_Loaded;
        }

        private void ConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            cbKey1.ItemsSource = KeyList1;
            cbKey2.ItemsSource = KeyList2;

            // Maps the stored Keys back into the controls. The branches below only recognise
            // LeftShift, LeftCtrl and LeftAlt as modifiers.
            lbCommandName.Text = PPKeyManager.GetCommandName(CurrentCommand.Command);
            if (CurrentCommand.Keys.Length == 0)
            {
                cbKey1.SelectedIndex = 3;
                cbKey2.SelectedIndex = 3;
            }
            else
            {
                var tklist = CurrentCommand.Keys.ToList();

                // With three or more keys, two modifiers are assumed. Ctrl with Shift and Ctrl
                // with Alt are matched, and any other mix is shown as Shift with Alt. keyIndex
                // ends on the last non-modifier key: {LeftCtrl, LeftAlt, Delete} gives combos 1
                // and 2 and keyIndex 2.
                if (tklist.Count >= 3)
                {
                    bool hasCtrl = false;
                    bool hasShift = false;
                    bool hasAlt = false;
                    int keyIndex = 0;

                    for (int i = 0; i < tklist.Count; i++)
                    {
                        if (tklist[i] == Key.LeftShift) hasShift = true;
                        else if (tklist[i] == Key.LeftCtrl) hasCtrl = true;
                        else if (tklist[i] == Key.LeftAlt) hasAlt = true;
                        else keyIndex = i;
                    }

                    if (hasCtrl && hasShift)
                    {
                        cbKey1.SelectedIndex = 1;
                        cbKey2.SelectedIndex = 0;
                    }
                    else if (hasCtrl && hasAlt)
                    {
                        cbKey1.SelectedIndex = 1;
                        cbKey2.SelectedIndex = 2;
                    }
                    else
                    {
                        cbKey1.SelectedIndex = 0;
                        cbKey2.SelectedIndex = 2;
                    }
                    tbKey3.Text = NativeMethods.KeyCodeToFriendlyString(tklist[keyIndex]);
                    this.key3 = tklist[keyIndex];
                }
                else if (tklist.Count >= 2)
                {
                    // With two keys only the first combo gets a modifier. The scan runs from the
                    // end, removes the last modifier it finds and takes the first remaining key as
                    // key3, so {LeftShift, F5} selects Shift and leaves [F5].
                    cbKey2.SelectedIndex = 3;
                    for (int i = tklist.Count - 1; i >= 0; i--)
                    {
                        if (tklist[i] == Key.LeftShift)
                        {
                            cbKey1.SelectedIndex = 0;
                            tklist.RemoveAt(i);
                            break;
                        }
                        else if (tklist[i] == Key.LeftCtrl)
                        {
                            cbKey1.SelectedIndex = 1;
                            tklist.RemoveAt(i);
                            break;
                        }
                        else if (tklist[i] == Key.LeftAlt)
                        {
                            cbKey1.SelectedIndex = 2;
                            tklist.RemoveAt(i);
                            break;
                        }
                    }
                    tbKey3.Text = NativeMethods.KeyCodeToFriendlyString(tklist.First());
                    this.key3 = tklist.First();
                }
            }
        }

        #region UI Events

        /// <summary>
        /// Stops the second combo from offering the modifier chosen here, then re-checks the
        /// reserved shortcuts against the current key3.
        /// </summary>
        private void CbKey1_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbKey1.SelectedIndex == 0)   //Shift
            {
                KeyList2[0].IsSelectable = false;
                KeyList2[1].IsSelectable = true;
                KeyList2[2].IsSelectable = true;
            }
            else if (cbKey1.SelectedIndex == 1)  //Ctrl
            {
                KeyList2[0].IsSelectable = true;
                KeyList2[1].IsSelectable = false;
                KeyList2[2].IsSelectable = true;
            }
            else if (cbKey1.SelectedIndex == 2)  //Alt
            {
                KeyList2[0].IsSelectable = true;
                KeyList2[1].IsSelectable = true;
                KeyList2[2].IsSelectable = false;
            }
            else //Undefined
            {
                KeyList2[0].IsSelectable = true;
                KeyList2[1].IsSelectable = true;
                KeyList2[2].IsSelectable = true;
            }

            // A reserved combination puts the window back into key-capture mode with OK disabled.
            // OK stays off until a valid key is pressed, Escape is pressed or Clear is used.
            if (IsSystemShortcut(key3, out string key))
            {
                ShowWrongKeyAlert(string.Format(Properties.Resource.HintInvalidKey, key));
                this.lbKeyHint.Visibility = Visibility.Visible;
                btnOK.IsEnabled = false;
                isWaitingKey = true;
            }
        }

        /// <summary>
        /// Mirrors CbKey1_OnSelectionChanged, working on the other combo and the other list.
        /// </summary>
        private void CbKey2_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbKey2.SelectedIndex == 0)   //Shift
            {
                KeyList1[0].IsSelectable = false;
                KeyList1[1].IsSelectable = true;
                KeyList1[2].IsSelectable = true;
            }
            else if (cbKey2.SelectedIndex == 1)  //Ctrl
            {
                KeyList1[0].IsSelectable = true;
                KeyList1[1].IsSelectable = false;
                KeyList1[2].IsSelectable = true;
            }
            else if (cbKey2.SelectedIndex == 2)  //Alt
            {
                KeyList1[0].IsSelectable = true;
                KeyList1[1].IsSelectable = true;
                KeyList1[2].IsSelectable = false;
            }
            else //Undefined
            {
                KeyList1[0].IsSelectable = true;
                KeyList1[1].IsSelectable = true;
                KeyList1[2].IsSelectable = true;
            }

            if (IsSystemShortcut(key3, out string key))
            {
                ShowWrongKeyAlert(string.Format(Properties.Resource.HintInvalidKey, key));
                this.lbKeyHint.Visibility = Visibility.Visible;
                btnOK.IsEnabled = false;
                isWaitingKey = true;
            }
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            // Keys are collected in combo order and then key3, so the stored array always has the
            // modifiers first and the non-modifier key last.
            List<Key> comboKeys = new List<Key>();

            ControlKeyModel key1 = cbKey1.SelectedItem as ControlKeyModel;
            if (key1 != null && key1.Key != Key.None)
                comboKeys.Add(key1.Key);
            ControlKeyModel key2 = cbKey2.SelectedItem as ControlKeyModel;
            if (key2 != null && key2.Key != Key.None)
                comboKeys.Add(key2.Key);
            if (this.key3 != Key.None)
                comboKeys.Add(this.key3);

            // No keys at all means the user cleared the hotkey. It is removed and the dialog
            // closes with a true result.
            if (comboKeys.Count == 0) //Clear hotkey
            {
                PPKeyManager.Clear(this.CurrentCommand.Command);
                DialogResult = true;
                return;
            }
            else if (comboKeys.Count < 2 || this.key3 == Key.None)
                return;

            // Reaching this line means there is at least one modifier plus key3. A lone key, or
            // modifiers without key3, returned above and left the dialog open.
            Key[] ks = comboKeys.ToArray();
            // Command.None from this lookup means no command uses the combination yet.
            Command theSameHotKey = PPKeyManager.GetCommandByKey(ks);
            if (theSameHotKey != Command.None && theSameHotKey != this.CurrentCommand.Command) //Already in used
            {
                SystemSounds.Question.Play();
                string infoStr = string.Format(Properties.Resource.MsgConfirmOverride,
                    PPKeyManager.GetCommandName(theSameHotKey));
                if (MessageBox.Show(this, infoStr,
                    Properties.Resource.TitleMsg, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Keeping the same combination closes the dialog without setting DialogResult, so the
            // caller does not get a true result.
            if (theSameHotKey == this.CurrentCommand.Command) //Not change
            {
                Close();
                return;
            }

            PPKeyManager.Update(this.CurrentCommand.Command, ks);   //Override whatever

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Used to detect valid key inputs
        /// </summary>
        private void ConfigWindow_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key presses are captured only after the key field has been clicked.
            if (!isWaitingKey)
                return;

            if (e.Key == Key.Escape)
            {
                ExitKeyMode();
                return;
            }

            Key newKey = e.Key;
            // PPKeyManager may adjust the key before the checks. The reserved check comes first,
            // so a reserved combination is reported even when the key itself would be valid.
            PPKeyManager.Normalize(ref newKey);

            if (IsSystemShortcut(newKey, out string key))
            {
                ShowWrongKeyAlert(string.Format(Properties.Resource.HintInvalidKey, key));
            }

            else if (PPKeyManager.IsKeyValid(newKey)) //Valid key selected
            {
                key3 = newKey;
                tbKey3.Text = NativeMethods.KeyCodeToFriendlyString(newKey);
                ExitKeyMode();
            }
            else //Wrong key selected
            {
                // WPF reports keys pressed with Alt as Key.System and puts the real key in
                // SystemKey, so the warning names the key the user actually pressed.
                if (newKey == Key.System)
                    newKey = e.SystemKey;
                ShowWrongKeyAlert(String.Format(Properties.Resource.HintInvalidKey,
                    NativeMethods.KeyCodeToFriendlyString(newKey)));
            }
            this.Focus(); //Or the "ESC" button will be selected
        }

        /// <summary>
        /// Set background color and show warning.
        /// </summary>
        /// <param name="errorKeys">String for displaying on warning label</param>
        private void ShowWrongKeyAlert(string errorKeys)
        {
            // isWaitingKey is left set, so the window keeps waiting for another key after the
            // warning.
            borderKey3.Background =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9898"));
            lbKeyWarning.Content = errorKeys;
            lbKeyWarning.Visibility = Visibility.Visible;
            SystemSounds.Asterisk.Play();
        }

        private void Key3_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Entering capture mode disables OK until ExitKeyMode runs after a valid key, Escape
            // or Clear.
            if (!isWaitingKey)
            {
                this.Focus();
                borderKey3.Background =
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0F2D0"));
                lbKeyHint.Visibility = Visibility.Visible;
                btnOK.IsEnabled = false;
                isWaitingKey = true;
            }
        }

        private void ExitKeyMode()
        {
            // Only the capture state, the OK button and the warning visuals are reset; key3 and
            // its text stay as they are.
            isWaitingKey = false;
            btnOK.IsEnabled = true;
            borderKey3.Background = System.Windows.Media.Brushes.White;
            lbKeyWarning.Visibility = lbKeyHint.Visibility = Visibility.Hidden;
        }

        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            ExitKeyMode();
            // Every modifier becomes selectable again. Pressing OK afterwards finds no keys and
            // clears the stored hotkey.
            KeyList1[0].IsSelectable = KeyList1[1].IsSelectable = KeyList1[2].IsSelectable = true;
            KeyList2[0].IsSelectable = KeyList2[1].IsSelectable = KeyList2[2].IsSelectable = true;
            // Selecting index 3 in each combo also fires the selection handlers, so key3 is cleared
            // first and the reserved check cannot run against the old key.
            key3 = Key.None;
            cbKey1.SelectedIndex = cbKey2.SelectedIndex = 3;
            this.tbKey3.Text = null;
        }

        private void TitleGrid_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        #endregion
        /// <summary>
        /// Checks key k together with the current combo indexes against the reserved combinations,
        /// and each rule accepts the modifier in either combo. Ctrl+Alt+Delete needs both combos
        /// set. Alt+F4 and Alt+Tab need Alt with the other combo undefined. Shift+F1..F12 needs
        /// Shift alone. keyName receives the warning text, or null when nothing matches.
        /// </summary>
        private bool IsSystemShortcut(Key k, out string keyName)
        {
            Console.WriteLine("k=" + k.ToString());
            Console.WriteLine("cbKey1.SelectedIndex=" + cbKey1.SelectedIndex.ToString());
            Console.WriteLine("cbKey2.SelectedIndex=" + cbKey2.SelectedIndex.ToString());
            if (k == Key.Delete)
            {
                if ((cbKey1.SelectedIndex == 1 && cbKey2.SelectedIndex == 2)
                    || (cbKey1.SelectedIndex == 2 && cbKey2.SelectedIndex == 1))
                {
                    keyName = "Ctrl+Alt+" + NativeMethods.KeyCodeToFriendlyString(k);
                    return true;
                }
            }
            else if (k == Key.F4)
            {
                if ((cbKey1.SelectedIndex == 2 && cbKey2.SelectedIndex == 3)
                    || (cbKey1.SelectedIndex == 3 && cbKey2.SelectedIndex == 2))
                {
                    keyName = "Alt+" + NativeMethods.KeyCodeToFriendlyString(k);
                    return true;
                }
            }
            else if (k == Key.Tab || k == Key.OemBackTab)
            {
                if ((cbKey1.SelectedIndex == 2 && cbKey2.SelectedIndex == 3)
                    || (cbKey1.SelectedIndex == 3 && cbKey2.SelectedIndex == 2))
                {
                    keyName = "Alt+" + NativeMethods.KeyCodeToFriendlyString(k);
                    return true;
                }
            }

            // This is a separate if, not another else branch, so an F4 that failed the Alt test
            // still reaches this test: Shift alone with F4 is reported as Shift+F4.
            if (k >= Key.F1 && k <= Key.F12)
            {
                if ((cbKey1.SelectedIndex == 0 && cbKey2.SelectedIndex == 3)
                    || (cbKey1.SelectedIndex == 3 && cbKey2.SelectedIndex == 0))
                {
                    keyName = "Shift+" + NativeMethods.KeyCodeToFriendlyString(k);
                    return true;
                }
            }

            keyName = null;
            return false;
        }

    }
}
