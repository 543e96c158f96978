/*
 * Wraps a TextBox so that every edit (typing, Space, Backspace, Delete, cut, paste and setting
 * Text) is broken into single-character steps, each offered to ValidateEvent before it is applied.
 * Each edit path ends in DeleteSelected and/or InsertText, which work through the TextBox
 * selection and caret one character at a time. After a batch in which at least one step was
 * accepted, subscribers get one EndOfChanges call. The same control also shows or hides a
 * companion up/down box according to UpDownVisibility and mouse hover.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WpfLib.Controls
{
    public partial class FilteredEditBox : UserControl
    {
        /// <summary>
        /// Return false to reject the step. For Insert the handler may replace the character
        /// through insert; for Delete and EndOfChanges the char is a placeholder. The text passed
        /// is the content before the step is applied.
        /// </summary>
        public delegate bool ValidateEventDelegate(ValidateEventType type, int position, ref char insert, string text);

        public enum ValidateEventType
        {
            Insert = 0,
            Delete = 1,
            EndOfChanges = 2,
        }

        /// <summary>
        /// Read by the mouse handlers, so OnMouseOver takes effect only through MouseEnter and
        /// MouseLeave.
        /// </summary>
        private UpDownVisibility upDownVisibility;

        public event ValidateEventDelegate ValidateEvent;

        public FilteredEditBox()
        {
            InitializeComponent();
            MouseEnter += FilteredEditBox_MouseEnter;
            MouseLeave += FilteredEditBox_MouseLeave;
        }

        private void tBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public string Text
        {
            get { return tBox.Text; }
            // Replaces the content through the same filtered delete-and-insert path as typing, so
            // the resulting Text can differ from value when the handler rejects or alters
            // characters.
            set
            {
                if (tBox.Text != value)
                {
                    tBox.SelectAll();
                    DeleteSelected();
                    InsertText(value);
                }
            }
        }

        public TextBox EditControl
        {
            get { return tBox; }
        }

        public UpDownBox UpDownControl
        {
            get { return upDownBox; }
        }

        /// <summary>
        /// Deletes the selection one character at a time at a fixed start index. An accepted
        /// character is removed and the next one shifts into place, while a rejected one is stepped
        /// over. With "abcdef", start 2, length 3 and 'd' rejected: c is removed, d is kept and
        /// start becomes 3, then e is removed, giving "abdf".
        /// </summary>
        private void DeleteSelected()
        {
            if (tBox.SelectionLength > 0)
            {
                bool changed = false;
                char dummy = '\0';
                int remaining = tBox.SelectionLength;
                int start = tBox.SelectionStart;
                for (; remaining > 0; remaining--)
                {
                    tBox.SelectionStart = start;
                    tBox.SelectionLength = 1;
                    if (ValidateEvent == null || ValidateEvent(ValidateEventType.Delete, tBox.SelectionStart, ref dummy, tBox.Text))
                    {
                        tBox.SelectedText = "";
                        changed = true;
                    }
                    else
                    {
                        start++;
                    }
                }
                // One EndOfChanges per batch, sent only when something was actually removed;
                // position is always 0.
                if (changed && ValidateEvent != null)
                    ValidateEvent(ValidateEventType.EndOfChanges, 0, ref dummy, tBox.Text);
            }
        }

        /// <summary>
        /// Inserts at the caret, which moves forward after each accepted character, so kept
        /// characters stay in order and rejected ones leave no gap.
        /// </summary>
        private void InsertText(string text)
        {
            bool changed = false;
            char dummy = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ValidateEvent == null || ValidateEvent(ValidateEventType.Insert, tBox.SelectionStart, ref ch, tBox.Text))
                {
                    tBox.SelectionLength = 0;
                    // Uses ch as the handler may have rewritten it, not the original character
                    // from text.
                    tBox.SelectedText = new string(ch, 1);
                    tBox.SelectionStart++;
                    tBox.SelectionLength = 0;
                    changed = true;
                }
            }
            if (changed && ValidateEvent != null)
                ValidateEvent(ValidateEventType.EndOfChanges, 0, ref dummy, tBox.Text);
        }

        /// <summary>
        /// Cancels the default input so that typed text, replacing any selection, takes the
        /// filtered path.
        /// </summary>
        private void tBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DeleteSelected();
            InsertText(e.Text);
            e.Handled = true;
        }

        private void tBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Copies the whole selection before the filtered delete, so characters the handler
            // refuses to delete are still on the clipboard. Cut is swallowed even when nothing is
            // selected.
            if (e.Command == ApplicationCommands.Cut)
            {
                if (tBox.SelectedText != string.Empty)
                {
                    Clipboard.SetText(tBox.SelectedText, TextDataFormat.Text);
                    DeleteSelected();
                }
                e.Handled = true;
                return;
            }
            // Commands other than Cut and Paste are left to the TextBox.
            if (e.Command == ApplicationCommands.Paste)
            {
                DeleteSelected();
                string pasted = Clipboard.GetText(TextDataFormat.Text);
                InsertText(pasted);
                e.Handled = true;
            }
        }

        private void tBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Space is handled here because it is not reliably delivered as text input; it is
                // inserted at the caret without clearing the selection.
                case Key.Space:
                    e.Handled = true;
                    InsertText(" ");
                    break;
                case Key.Back:
                    e.Handled = true;
                    // With no selection, the character before the caret is selected so the
                    // deletion still goes through the handler; nothing happens at position 0.
                    if (tBox.SelectedText == string.Empty)
                    {
                        if (tBox.SelectionStart > 0)
                        {
                            tBox.SelectionStart--;
                            tBox.SelectionLength = 1;
                            DeleteSelected();
                        }
                    }
                    else
                    {
                        DeleteSelected();
                    }
                    break;
                case Key.Delete:
                    e.Handled = true;
                    // Selects the character after the caret; nothing happens at the end of the
                    // text.
                    if (tBox.SelectedText == string.Empty)
                    {
                        if (tBox.SelectionStart < tBox.Text.Length)
                        {
                            tBox.SelectionLength = 1;
                            DeleteSelected();
                        }
                    }
                    else
                    {
                        DeleteSelected();
                    }
                    break;
            }
        }

        public UpDownVisibility UpDownVisibility
        {
            get { return upDownVisibility; }
            // Only Visible shows the box here; every other value collapses it, and OnMouseOver
            // then relies on the hover handlers.
            set
            {
                upDownVisibility = value;
                if (value == UpDownVisibility.Visible)
                {
                    upDownBox.Visibility = Visibility.Visible;
                    return;
                }
                upDownBox.Visibility = Visibility.Collapsed;
            }
        }

        private void FilteredEditBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (upDownVisibility == UpDownVisibility.OnMouseOver)
                UpDownControl.Visibility = Visibility.Collapsed;
        }

        private void FilteredEditBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (upDownVisibility == UpDownVisibility.OnMouseOver)
                UpDownControl.Visibility = Visibility.Visible;
        }

        private void tBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tBox.Focus();
        }
    }
}
