using System;
using System.Windows;
using System.Windows.Controls;

namespace WpfLib.Dialog
{
    /// <summary>
    /// Button of a dialog's button row, with the usual minimum size.
    /// </summary>
    public class DialogButton : Button
    {
        /// <summary>
        /// The button a DialogButtonPanel reports. The values are flags, so the panel's Buttons can
        /// name several, e.g. Buttons="Ok,Cancel".
        /// </summary>
        [Flags]
        public enum ButtonEvent
        {
            Ok = 1,
            Cancel = 2,
            Reset = 4,
        }

        public DialogButton()
        {
            MinWidth = 75;
            MinHeight = 23;
            Padding = new Thickness(8, 1, 8, 1);
        }
    }
}
