/*
 * One entry of a modifier combo box in ConfigWindow, holding a display name, the Key it stands for
 * and an IsSelectable flag. PropertyChanged is raised only when IsSelectable actually changes.
 * ToString returns Name, which a combo shows for an item when no template or DisplayMemberPath is
 * set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace KeyboardHook
{
    internal class ControlKeyModel : INotifyPropertyChanged
    {
        public string Name { get; set; }

        public Key Key { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        bool isSelectable = true;

        public bool IsSelectable
        {
            get { return isSelectable; }
            set
            {
                if (isSelectable != value)
                {
                    isSelectable = value;
                    Notify(nameof(IsSelectable));
                }
            }
        }

        private void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
