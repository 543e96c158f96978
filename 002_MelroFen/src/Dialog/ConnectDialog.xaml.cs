/*
 * Edits the reader address and password for the local reader, which are stored in Setup.Default,
 * or for the remote reader, which are stored in the passed ReaderData. Each pair is copied into
 * private fields on load. selectLocal switches which pair the two editors show, storing the edited
 * values before loading the other pair. Ok writes only the currently shown pair back to its store
 * and hands it to Show() through out parameters.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfLib.Dialog;
using MelroFen.Objects;

namespace MelroFen.Dialog
{
   /// <summary>
   /// Interaction logic for ConnectDialog.xaml
   /// </summary>
   public partial class ConnectDialog : Window
   {
      private ReaderData ReaderData;
      private bool Result;
      private string ResultServer;
      private string ResultPassword;

      private string LocalServer;
      private string RemoteServer;
      private string LocalPassword;
      private string RemotePassword;
      /// <summary>
      /// Chooses which pair the editors show; it stays false until selectLocal is clicked, so the
      /// remote pair is shown first.
      /// </summary>
      private bool LocalReader;

      public ConnectDialog(Window owner, ReaderData data)
      {
         InitializeComponent();
         Password.PasswordChanged += PasswordChanged;
         ReaderData = data;
         Owner = owner;
      }

      /// <summary>
      /// load password into password editor
      /// </summary>
      private void LoadPassword()
      {
         Password.PasswordText = "\x0";

         if (LocalReader)
         {
            Password.PasswordText = LocalPassword;
            DeviceAddress.Text = LocalServer;
         }
         else
         {
            Password.PasswordText = RemotePassword;
            DeviceAddress.Text = RemoteServer;
         }
      }

      /// <summary>
      /// load password from password editor
      /// </summary>
      private void StorePassword()
      {
         // Must run before LocalReader changes, as in selectLocal_Click, or the edits would be
         // written into the other pair's fields.
         if (LocalReader)
         {
            LocalPassword = Password.PasswordText;
            LocalServer = DeviceAddress.Text;
         }
         else
         {
            RemotePassword = Password.PasswordText;
            RemoteServer = DeviceAddress.Text;
         }
      }

      private void Window_Loaded(object sender, RoutedEventArgs e)
      {
         LocalPassword = Setup.Default.Password;
         LocalServer = Setup.Default.Reader;
         RemotePassword = ReaderData.Password;
         RemoteServer = ReaderData.ReaderAddress;
         // Loads the pair chosen by LocalReader, the remote pair at this point.
         LoadPassword();
      }

      private void PasswordChanged(string new_password)
      {
         // An empty password or one of 16 or more characters enables Ok; 1 to 15 characters
         // disables it. The last two branches show different messages for lengths below and at
         // Password.MaxLength.
         if (new_password.Length == 0)
         {
            txtInfo.Text = App.LStr("Heslo není zadáno. Přenos dat nebude šifrován.");
            btnOk.IsEnabled = true;
         }
         else if (new_password.Length < 16)
         {
            txtInfo.Text = App.LStr("Heslo je příliš krátké");
            btnOk.IsEnabled = false;
         }
         else if (new_password.Length < Password.MaxLength)
         {
            txtInfo.Text = App.LStr("Heslo je kratší než 16 znaků.\nŠiforvací klíč bude z hesla vygenerován.");
            btnOk.IsEnabled = true;
         }
         else
         {
            txtInfo.Text = App.LStr("Heslo má 16 znaků, bude použito pro šifrování.");
            btnOk.IsEnabled = true;
         }
      }

      private void Ok_Click(object sender, RoutedEventArgs e)
      {
         Result = true;
         ResultPassword = Password.PasswordText;
         ResultServer = DeviceAddress.Text;
         // Only the pair shown when Ok is pressed is persisted; edits held in the other pair's
         // fields are dropped.
         if (LocalReader)
         {
            Setup.Default.Password = ResultPassword;
            Setup.Default.Reader = ResultServer;
         }
         else
         {
            ReaderData.Password = ResultPassword;
            ReaderData.ReaderAddress = ResultServer;
         }
         this.Close();
      }

      private void Cancel_Click(object sender, RoutedEventArgs e)
      {
         this.Close();
      }

      public static bool Show(MainWindow main_wnd, ReaderData data,  out string reader_address, out string password)
      {
         ConnectDialog dlg = new ConnectDialog(main_wnd, data);
         // Both out values stay null unless the dialog ended through Ok, which is also the return
         // value.
         reader_address = null;
         password = null;
         dlg.ShowDialog();
         if (dlg.Result)
         {
            reader_address = dlg.ResultServer;
            password = dlg.ResultPassword;
         }

         return dlg.Result;
      }

      private void selectLocal_Click(object sender, RoutedEventArgs e)
      {
         StorePassword();
         LocalReader = selectLocal.IsChecked ?? false;
         LoadPassword();
      }

   }
}
