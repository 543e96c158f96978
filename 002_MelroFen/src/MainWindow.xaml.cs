using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppLib;
using UtilsLib;
using WpfLib;
using Lib = WpfLib.Lib;
using WpfLib.Dialog;
using MelroFen.Objects;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using MelroFen.Dialog;
using MelroFen.Control;
using System.Reflection;
using System.ComponentModel;

namespace MelroFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Nova karta byla prectena v ctecce
        /// </summary>
        /// <param name="new_card"></param>
        public delegate void NewCardEventDelegate(CardList database, CardList last_cards, CardInfo new_card);

        /// <summary>
        /// Event pri nove karte v ctecce
        /// </summary>
        public NewCardEventDelegate NewCardEvent;

        /// <summary>
        /// Protokol ctecky, pokud je null, tak neni ctecka pripojena
        /// </summary>
        public ReaderProtocol Protocol;

        /// <summary>
        /// Data podle kterych se pripojuje
        /// </summary>
        public ReaderData Data;

        /// <summary>
        /// Karty, ktere patrily mezi posledni vlozene
        /// </summary>
        public CardList LastInsertedCards = new CardList(); // Karty, ktere patrily mezi posledni vlozene

        /// <summary>
        /// Aktualne precteni karta
        /// </summary>
        public CardInfo LastCard = new CardInfo();         // Aktualne precteni karta

        /// <summary>
        /// The current file exists but could not be read at startup, so closing does not save the
        /// empty data over it until a file is opened or saved
        /// </summary>
        private bool currentFileUnread;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public MainWindow()
        {
            Resources = Application.Current.Resources;
            InitializeComponent();
        }

        /// <summary>
        /// Kolik jeste zbyva volnych pozic v ctecce
        /// </summary>
        private void show_free_space()
        {
            // The reader holds at most 200 cards. With 190 cards in the list, 10 positions are
            // free, and that count already shows in the error colour because it must be above 10.
            string format = Lib.LStr("# volných pozic");
            int free = CardList.MAX_CARD_COUNT - Database.Count;

            freeCards.Text = string.Format(format, free);
            // If the brush resource cannot be found, the text keeps its current colour and no
            // error is raised.
            try
            {
                freeCards.Foreground = (Brush)FindResource(free > 10 ? "OkStatusBrush" : "ErrorStatusBrush");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Podle ip adresy serveru nebo adresy samotne vyhleda ip adresu.
        /// Pokud server neni platna ip adresa, tak se ukusi o preklad jmena na ip adresu
        /// </summary>
        /// <param name="server">server nebo ip</param>
        /// <returns>Vraci ip adresu, nebo null pokud se zadna adresa nenajde</returns>
        private IPAddress GetServerIP(string server)
        {
            IPAddress ret = null;

            // Only the first address the name resolves to is used. If the lookup returns no
            // addresses, the result is null.
            if (!IPAddress.TryParse(server, out ret))
            {
                ret = null;
                IPAddress[] addresses = System.Net.Dns.GetHostEntry(server).AddressList;

                foreach (IPAddress address in addresses)
                {
                    ret = address;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Nahoda tlacitka odpojeno -> pripojeno
        /// </summary>
        private void ConnectedButtons()
        {
            btnDisconnect.IsEnabled = true;
            txtStatus.Text = Lib.LStr("Čtečka připojena");
            txtStatus.Foreground = (Brush)FindResource("OkStatusBrush");
            txtLastCard.Text = "";
            LastCard = new CardInfo();
        }

        /// <summary>
        /// Nahoda tlacitka pripojeno -> odpojeno
        /// </summary>
        private void DisconnectedButtons()
        {
            btnDisconnect.IsEnabled = false;
            txtStatus.Text = Lib.LStr("Čtečka není připojena");
            txtStatus.Foreground = (Brush)FindResource("ErrorStatusBrush");
            txtLastCard.Text = "";
        }

        /// <summary>
        /// Nastavi titulek okna podle nazvu souboru
        /// </summary>
        /// <param name="fname"></param>
        private void UpdateAppTitle(string fname)
        {
            Title = Lib.AppTitle() + " - " + Path.GetFileNameWithoutExtension(fname);
        }

        private ReaderData OpenFile(string fname, bool not_found_message)
        {
            ReaderData ret = null;

            try
            {
                ret = ReaderData.CreateFromXml(File.ReadAllBytes(fname));
                // The remembered file name changes only after a successful read. After a failed
                // open, the previous file stays current and is the one saved on close.
                if (ret != null)
                {
                    currentFileUnread = false;
                    Setup.Default.FileName = fname;
                    UpdateAppTitle(fname);
                }
            }
            catch (Exception ex)
            {
                // The error is shown unless the file is simply missing and the caller asked not to
                // report that. At startup, a missing file therefore falls back to empty data
                // silently.
                if (!((ex is FileNotFoundException || ex is DirectoryNotFoundException) & !not_found_message))
                    Msg.Error(Lib.LStr("Soubor nelze otevřít") + "\r\n" + Lib.LStr("Chyba:") + "\r\n" + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Ulozi soubor s databazi karet
        /// </summary>
        /// <param name="fname">nazev souboru, kam se uloz</param>
        /// <returns>true - soubor byl uspesne ulozen</returns>
        private bool SaveFile(string fname)
        {
            bool ret = false;

            try
            {
                string dname = Path.GetDirectoryName(fname);

                // A missing target directory is created first, so saving into a directory that
                // does not exist yet still succeeds.
                if (!string.IsNullOrEmpty(dname) && !Directory.Exists(dname))
                    Directory.CreateDirectory(dname);

                // Data is written as it stands, so callers must copy the grid list into Data.Cards
                // before calling this.
                File.WriteAllBytes(fname, Data.GetXml());

                ret = true;

                currentFileUnread = false;
                Setup.Default.FileName = fname;
                UpdateAppTitle(fname);
            }
            catch (Exception ex)
            {
                Msg.Error(this, Lib.LStr("Soubor nelze uložit") + "\r\n" + Lib.LStr("Chyba") + ":\r\n" + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Vraci/nastavuje databazi karet
        /// </summary>
        public CardList Database
        {
            get
            {
                // This is null whenever the grid source is unset or is not a CardList.
                return CardsView.ItemsSource as CardList;
            }
            set
            {            
                // Every card in the main list may be deleted but not copied.
                foreach (CardInfo card in new CardList(value))
                {
                    card.CanCopy = false;
                    card.CanDelete = true;
                }
                CardsView.ItemsSource = value;
                // The free-position count is refreshed on every assignment, so replacing the list
                // is what keeps the counter current.
                show_free_space();
            }
        }

        /// <summary>
        /// Pokusi se o pripojeni ctecky
        /// </summary>
        /// <returns>Vraci true pokud se pripojeno</returns>
        public bool Connect()
        {
            string key;
            string ip;

            if (Dialog.ConnectDialog.Show(this, Data, out ip, out key))
            {
                // Any current connection is closed before a new protocol object replaces it.
                btnDisconnect_Click(null, null);
                Protocol = new ReaderProtocol(String.Format("provider=TCP_CLIENT;port={0};host={1}", ReaderProtocol.DefaultPort, ip));

                // A key is used only when it is exactly 16 characters long. Each character becomes
                // one byte from its low 8 bits, e.g. 'A' becomes 0x41. Any other length sets no
                // key.
                if (key.Length == 16)
                {
                    byte[] bin_key = new byte[16];

                    for (int i = 0; i < bin_key.Length; i++)
                    {
                        bin_key[i] = (byte)key[i];
                    }

                    Protocol.SetKey(bin_key);
                }
                else
                    Protocol.SetKey(null);

                // On failure the protocol is disposed and cleared, so a null Protocol keeps
                // meaning "not connected".
                if (Protocol.ConnectDialog(this))
                {
                    Protocol.StartCardLoading(CardCallback);
                    ConnectedButtons();
                }
                else
                {
                    if (Protocol?.CommException != null)
                    {
                        Msg.Error(this, Lib.LStr("Čtečku se nepodařilo připojit") + "\r\n" + Lib.LStr("Chyba") + ":\r\n" + Protocol.CommException.Message);
                    }
                    else
                    {
                        Msg.Error(Lib.LStr("Čtečku se nepodařilo připojit"));
                    }
                    if (Protocol != null)
                    {
                        Protocol.Dispose();
                    }
                    Protocol = null;
                    DisconnectedButtons();
                }
            }

            // If the dialog is cancelled, the existing connection is left as it was, and the
            // result reflects that connection.
            return Protocol != null;
        }

        /// <summary>
        /// Klik na tlacitko pripojit
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }


        /// <summary>
        /// Callback pro novou kartu
        /// </summary>
        /// <param name="card">nova karta, pokud null tak se prectene ztratilo spojeni</param>
        /// <param name="protocol"></param>
        private void CardCallback(CardInfo card, ReaderProtocol protocol)
        {
            // Reader callbacks may arrive off the UI thread, so they are run synchronously on the
            // dispatcher before touching controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => CardCallback(card, protocol)));
            }
            else
            {
                if (card != null && protocol == Protocol)
                {
                    if (LastCard == null)
                    {
                        Title = card.ToString();
                        LastCard = card;
                    }
                    else if (LastCard.ToString() != card.ToString())
                    {
                        // A card with zero bits carries no number, so the last-card text is
                        // cleared.
                        if (card.Bits > 0)
                        {
                            string card_no = card.HexNumber;
                            string card_name = string.Empty;

                            CardInfo dbcard = Database.FindByNumber(card);

                            if (dbcard != null)
                            {
                                card_name = dbcard.Name;
                            }

                            txtLastCard.Text = string.Format("{0}: {1} {2}", Lib.LStr("Poslední vložená karta"), card_no, card_name);
                        }
                        else
                            txtLastCard.Text = string.Empty;

                        LastCard = card;

                        // Any earlier entry with identical 17 data bytes is removed before
                        // appending. Each card then appears once, with the most recent last.
                        LastInsertedCards.RemoveAll(c => c.Data.SequenceEqual(card.Data));
                        LastInsertedCards.Add(card);

                        if (NewCardEvent != null)
                            NewCardEvent(CardsView.ItemsSource as CardList,LastInsertedCards,card);
                    }
                }
                else if (protocol == Protocol)
                {
                    // A null card means the connection was lost; a late call from a protocol that
                    // is no longer current is ignored. Errors while disposing are ignored, and the
                    // UI is switched to disconnected.
                    try
                    {
                        Protocol.Dispose();
                    }
                    catch (Exception)
                    {

                    }
                    Protocol = null;
                    DisconnectedButtons();
                }
            }
        }

        /// <summary>
        /// Tlacitko odpojit
        /// </summary>
        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (Protocol != null)
            {
                Protocol.Dispose();
                Protocol = null;
            }
            DisconnectedButtons();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // File loading is queued rather than done inside Loaded, so the window appears before
            // the file is read and any error box is shown.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Otevre soubor z prikazove radky, jinak naposledy pouzity soubor
                ReaderData rd = null;

                string[] cargs = Environment.GetCommandLineArgs();
                string filename = Setup.Default.FileName;

                // The first command-line argument after the program path overrides the remembered
                // file.
                if (cargs.Count() > 1)
                {
                    filename = cargs[1];
                }

                rd = OpenFile(filename, false);

                // Missing or unreadable files fall back to empty data, so Data is set after
                // loading; the empty data belongs to the file asked for, not to the last one. Closing
                // creates a missing file but leaves one that exists and was not read as it is.
                if (rd == null)
                {
                    rd = new ReaderData();
                    currentFileUnread = File.Exists(filename);
                    Setup.Default.FileName = filename;
                    UpdateAppTitle(filename);
                }

                Data = rd;
                Database = rd.Cards;

                CardsView.Grid_ViewMode = CardGrid.ViewMode.Normal;
                // Removing before adding keeps exactly one handler attached, however often this
                // code runs.
                CardsView.ButtonEvent -= CardsView_ButtonEvent;
                CardsView.ButtonEvent += CardsView_ButtonEvent;
                CardsView.Grid_ViewMode = CardGrid.ViewMode.Normal;
            }));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Protocol != null)
            {
                Protocol.Dispose();
                Protocol = null;
            }

            // Ulozi data do aktualniho souboru
            Data.Cards = Database;   
            if (!currentFileUnread)
                SaveFile(Setup.Default.FileName);
        }

        /// <summary>
        /// Synchronizuje databazi s ctecem, zapisuje a cte
        /// </summary>
        private void btnSynchronize_Click(object sender, RoutedEventArgs e)
        {
            // Connect returns true only with a non-null Protocol, so Protocol can be used below.
            if (Protocol != null || Connect())
            {
                // A failed download yields null and the synchronisation stops.
                CardList cardlist = Protocol.DownloadCards(this)?.RemoveUnused()?.SetRecordIds();

                if (cardlist != null)
                {
                    CardList database = Database.SortById();

                    // The dialog may replace either list. A null database means the current list
                    // is kept, and a null card list means nothing is uploaded.
                    SynchronizeDialog.ShowDialog(this, ref database, ref cardlist);

                    if (database != null)
                    {
                        Database = database.SortById().SetRecordIds();
                    }

                    // Reassigning a copy rebinds the grid and reapplies the main-list flags and
                    // free count, even when the dialog returned no database.
                    Database = new CardList(Database);

                    CardsView.Grid_ViewMode = CardGrid.ViewMode.Normal;

                    if (cardlist != null)
                        Protocol.UploadCards(this, cardlist);
                }
            }
        }

        /// <summary>
        /// Cteceni nove karty pomoci ctecky
        /// </summary>
        private void btnNewCard_Click(object sender, RoutedEventArgs e)
        {
            if (Protocol != null || Connect())
            {
                NewCardDialog dlg = new NewCardDialog(this);

                dlg.ShowDialog();

                Show();
            }
        }

        /// <summary>
        /// Save databaze do souboru
        /// </summary>
        private void btnFileSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            string cur_file = Setup.Default.FileName;
            dlg.FileName = Path.GetFileName(cur_file);// Default file name
            dlg.InitialDirectory = Path.GetDirectoryName(cur_file);
            dlg.Filter = "Soubory garvibex reader|*.ppgr|Všechny soubory|*.*";

            // If showing the dialog with the remembered path fails, it is shown again starting at
            // the default data directory and file.
            try
            {
                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result == true)
                {// Save document
                    Data.Cards = Database;
                    SaveFile(dlg.FileName);
                }
            }
            catch (Exception)
            {
                dlg.InitialDirectory = Setup.DefaultDataDirectory;
                dlg.FileName = Setup.DefaultFile;
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result == true)
                {// Save document
                    Data.Cards = Database;
                    SaveFile(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Otevreni databaze z jineho souboru
        /// </summary>
        private void btnFileOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            string cur_file = Setup.Default.FileName;
            // Set filter for file extension and default file extension 
            dlg.FileName = Path.GetFileName(cur_file); // Default file name
            dlg.InitialDirectory = Path.GetDirectoryName(cur_file);
            dlg.Filter = "Soubory garvibex reader|*.ppgr|Všechny soubory|*.*";

            // Display OpenFileDialog by calling ShowDialog method 
            bool? result = dlg.ShowDialog();

            // Get the selected file name and display in a TextBox 
            if (result == true)
            {
                // Passing true here means a missing file is reported. On any failure the current
                // data stay loaded.
                ReaderData rd = OpenFile(dlg.FileName, true);

                if (rd != null)
                {
                    Data = rd;
                    Database = rd.Cards;
                    CardsView.Grid_ViewMode = CardGrid.ViewMode.Normal;
                    CardsView.ButtonEvent -= CardsView_ButtonEvent;
                    CardsView.ButtonEvent += CardsView_ButtonEvent;
                }
            }
        }

        /// <summary>
        /// Event na mazani karty ze seznamu
        /// </summary>
        private bool CardsView_ButtonEvent(CardGrid.ButtonEventType btn_event, int index, CardInfo card)
        {
            bool ret;

            ret = Msg.Question_YesNo(this, Lib.LStr("Smazat kartu")+" "+card.Name+" ("+card.HexNumber+")");

            // The free count is refreshed at idle priority, so it runs after this handler returns
            // and the list has changed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() =>
            {
                show_free_space();
            }));

            return ret;
        }

        /// <summary>
        /// Ukaze dialog s info o aplikaci
        /// </summary>
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            string app_version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            AboutDialog.Show(this, Lib.AppTitle(), app_version);
        }

        /// <summary>
        /// Zavre program
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Pridani nove karty do seznamu z editoru
        /// </summary>
        private void btnAddCard_Click(object sender, RoutedEventArgs e)
        {
            CardInfo card = AddNewCardDialog.Show(this);

            if (card != null)
            {
                CardList dbc = new CardList(Database);

                // The new Id continues from the count: with 5 cards the new one gets Id 6.
                card.Id = dbc.Count() + 1;

                dbc.Add(card);

                // A new list is assigned so the grid rebinds and the free count updates.
                Database = dbc;

                // The new card was appended, so it is the last row.
                CardsView.SelectedRow = dbc.Count()-1;
            }
        }
    }
}
