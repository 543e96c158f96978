/*
 * Shows a modal window with a title and a version, filled by the constructor from its arguments;
 * Show opens it and blocks until any click on its button panel closes it.
 */
using System;
using System.Windows;

namespace WpfLib.Dialog
{
    /// <summary>
    /// Modal window with the application's title and version.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog(Window owner, string title, string version)
        {
            InitializeComponent();
            // Lets the window's XAML find the application's texts and brushes.
            Lib.SetResources(this);
            buttonPanel.Click += buttonPanel_Click;
            Owner = owner;
            Title = title;
            this.title.Text = title;
            this.version.Text = Lib.LStr("Verze") + " " + version;
        }

        public static void Show(Window owner, string title, string version)
        {
            new AboutDialog(owner, title, version).ShowDialog();
        }

        private void buttonPanel_Click(DialogButton.ButtonEvent ev)
        {
            Close();
        }
    }
}
