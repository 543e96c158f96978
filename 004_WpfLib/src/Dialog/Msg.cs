using System.Windows;

namespace WpfLib.Dialog
{
    /// <summary>
    /// Message boxes captioned with the application's title.
    /// </summary>
    public static class Msg
    {
        public static void Error(string text)
        {
            Error(null, text);
        }

        public static void Error(Window owner, string text)
        {
            show(owner, text, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Info(Window owner, string text)
        {
            show(owner, text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// True when the user answers Yes.
        /// </summary>
        public static bool Question_YesNo(Window owner, string text)
        {
            return show(owner, text, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Without an owner the box can be shown from any thread, with one only from the owner's.
        /// </summary>
        private static MessageBoxResult show(Window owner, string text, MessageBoxButton buttons, MessageBoxImage image)
        {
            if (owner == null)
                return MessageBox.Show(text, Lib.AppTitle(), buttons, image);
            return MessageBox.Show(owner, text, Lib.AppTitle(), buttons, image);
        }
    }
}
