using System.Windows;
using System.Windows.Controls;

namespace MelroFen.Control
{
    /// <summary>
    /// Editor hesla ctecky
    /// </summary>
    public partial class PasswordEditor : UserControl
    {
        /// <summary>
        /// Zmena hesla
        /// </summary>
        /// <param name="new_password">nove heslo</param>
        public delegate void PasswordChangedDelegate(string new_password);

        /// <summary>
        /// Event pri zmene hesla psanim i nastavenim
        /// </summary>
        public event PasswordChangedDelegate PasswordChanged;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public PasswordEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Heslo, nikdy null
        /// </summary>
        public string PasswordText
        {
            get
            {
                return pwdBox.Password ?? string.Empty;
            }
            set
            {
                // The PasswordBox raises PasswordChanged for this as for typing.
                pwdBox.Password = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Nejvetsi delka hesla, 16 znaku je delka klice AES-128
        /// </summary>
        public int MaxLength
        {
            get
            {
                return pwdBox.MaxLength;
            }
            set
            {
                pwdBox.MaxLength = value;
            }
        }

        private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (PasswordChanged != null)
                PasswordChanged(PasswordText);
        }
    }
}
