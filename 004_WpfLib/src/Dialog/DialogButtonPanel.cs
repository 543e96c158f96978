using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WpfLib.Dialog
{
    /// <summary>
    /// Right-aligned row of the dialog buttons named by Buttons, in the order Ok, Reset, Cancel.
    /// A click raises Click with the button's event.
    /// </summary>
    public class DialogButtonPanel : StackPanel
    {
        public delegate void ButtonClickEvent(DialogButton.ButtonEvent ev);

        private static readonly DialogButton.ButtonEvent[] order =
            { DialogButton.ButtonEvent.Ok, DialogButton.ButtonEvent.Reset, DialogButton.ButtonEvent.Cancel };

        private DialogButton.ButtonEvent buttons_;
        private Dictionary<DialogButton.ButtonEvent, DialogButton> button_map = new Dictionary<DialogButton.ButtonEvent, DialogButton>();

        public event ButtonClickEvent Click;

        public DialogButtonPanel()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            Buttons = DialogButton.ButtonEvent.Ok | DialogButton.ButtonEvent.Cancel;
        }

        /// <summary>
        /// The buttons shown, Ok and Cancel by default. Setting it builds the row again, with every
        /// button enabled.
        /// </summary>
        public DialogButton.ButtonEvent Buttons
        {
            get { return buttons_; }
            set
            {
                buttons_ = value;
                Children.Clear();
                button_map.Clear();
                foreach (DialogButton.ButtonEvent ev in order)
                {
                    if ((value & ev) == 0)
                        continue;
                    DialogButton b = new DialogButton();
                    b.Content = Lib.LStr(label(ev));
                    b.Margin = new Thickness(4);
                    b.VerticalAlignment = VerticalAlignment.Center;
                    DialogButton.ButtonEvent clicked = ev;
                    b.Click += (sender, e) => doClick(clicked);
                    button_map[ev] = b;
                    Children.Add(b);
                }
            }
        }

        /// <summary>
        /// The text key of a button; like the application's keys, these are the Czech texts.
        /// </summary>
        private static string label(DialogButton.ButtonEvent ev)
        {
            switch (ev)
            {
                case DialogButton.ButtonEvent.Cancel: return "Zrušit";
                case DialogButton.ButtonEvent.Reset: return "Vymazat";
                default: return "OK";
            }
        }

        private void doClick(DialogButton.ButtonEvent ev)
        {
            if (Click != null)
                Click(ev);
        }

        /// <summary>
        /// Enables or disables the button of ev; a button the panel does not show is ignored.
        /// </summary>
        public void Enable(DialogButton.ButtonEvent ev, bool enabled)
        {
            DialogButton b;
            if (button_map.TryGetValue(ev, out b))
                b.IsEnabled = enabled;
        }
    }
}
