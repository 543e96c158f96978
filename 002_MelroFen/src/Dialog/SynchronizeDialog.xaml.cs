/*
 * Compares a card database with the cards on a reader and lets the user reconcile the two lists in
 * a modal window. The static ShowDialog entry point first checks whether either side has cards the
 * other lacks, comparing card Data byte by byte. If there is a difference, it opens the window,
 * which hides the main window while open. Bulk buttons or per-card grid actions then fill
 * ResultDatabase and ResultReader, which go back to the caller through the ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelroFen.Objects;
using WpfLib;
using WpfLib.Dialog;

namespace MelroFen.Dialog
{
    /// <summary>
    /// Interaction logic for SynchronizeDialog.xaml
    /// </summary>
    public partial class SynchronizeDialog : Window
    {
        /// <summary>
        /// Database and Reader point at the caller's own lists, so Add, Remove and AddRange change
        /// those lists directly.
        /// </summary>
        MainWindow MainWnd;
        CardList Database;
        CardList Reader;
        /// <summary>
        /// These stay null unless a button click assigns them, so a null result means that side was
        /// not chosen for saving.
        /// </summary>
        CardList ResultDatabase;
        CardList ResultReader;
        Boolean SaveDatabase;
        Boolean SaveReader;

        /// <summary>
        /// Protected, so callers go through the static ShowDialog.
        /// </summary>
        protected SynchronizeDialog(MainWindow main_wnd, CardList database, CardList reader)
        {
            InitializeComponent();
            MainWnd = main_wnd;
            Database = database;
            Reader = reader;
            App.CopyWindowPos(main_wnd, this);   
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {            
            // db_extra holds reader cards missing from the database, and reader_extra holds
            // database cards missing from the reader. For database {A,B} and reader {B,C},
            // databaseNewCards lists A and readerNewCards lists C.
            var db_extra = Reader.Where(c1 => !this.Database.Any(c2 => c2.Data.SequenceEqual(c1.Data)));
            var reader_extra = Database.Where(c1 => !this.Reader.Any(c2 => c2.Data.SequenceEqual(c1.Data)));
            databaseNewCards.ItemsSource = new CardList(reader_extra);
            readerNewCards.ItemsSource = new CardList(db_extra);

            readerNewCards.Grid_ViewMode    = Control.CardGrid.ViewMode.SynchronizeReader;
            databaseNewCards.Grid_ViewMode  = Control.CardGrid.ViewMode.SynchronizeDatabase;
            databaseNewCards.ButtonEvent += new Control.CardGrid.ButtonEventDelegate(DatabaseNewCards_ButtonEvent);
            readerNewCards.ButtonEvent += new Control.CardGrid.ButtonEventDelegate(ReaderNewCards_ButtonEvent);
            // Main window is shown again in Window_Unloaded.
            MainWnd.Hide();
        }

        /// <summary>
        /// After any single-card edit, the bulk choices are hidden, leaving only the button that
        /// stores the flagged changes.
        /// </summary>
        private void manual_update_mode()
        {
            btnCombine.Visibility       = Visibility.Collapsed;
            btnOnlyReader.Visibility    = Visibility.Collapsed;
            btnSaveDatabase.Visibility  = Visibility.Collapsed;
            btnStoreChanges.Visibility  = Visibility.Visible;
        }

        /// <summary>
        /// Grid callback for reader-only cards. It either copies the card into the database or
        /// removes it from the reader, and flags the changed side for saving.
        /// </summary>
        private Boolean ReaderNewCards_ButtonEvent(Control.CardGrid.ButtonEventType btn_event, int index, CardInfo card)
        {            
            switch (btn_event)
            {
                case Control.CardGrid.ButtonEventType.CopyToDatabase:
                    Database.Add(card);
                    SaveDatabase = true;
                    break;
                case Control.CardGrid.ButtonEventType.DeleteFromReader:
                    Reader.Remove(card);
                    SaveReader = true;
                    break;
            }
            this.manual_update_mode();

            return true;
        }

        private Boolean DatabaseNewCards_ButtonEvent(Control.CardGrid.ButtonEventType btn_event, int index, CardInfo card)
        {            
            switch (btn_event)
            {
                case Control.CardGrid.ButtonEventType.CopyToReader:
                    Reader.Add(card);
                    SaveReader = true;
                    break;
                case Control.CardGrid.ButtonEventType.DeleteFromDatabase:
                    Database.Remove(card);
                    SaveDatabase = true;
                    break;
            }
            this.manual_update_mode();
            
            return true;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            App.CopyWindowPos(this, MainWnd);
            MainWnd.Show();
        }

        /// <summary>
        /// Both refs are overwritten: set to null when the lists already match, otherwise set to
        /// the dialog's results.
        /// </summary>
        public static void ShowDialog(MainWindow main_wnd, ref CardList database, ref CardList reader)
        {
            CardList db = database;
            var extra1 = reader.Where(c1 => !db.Any(c2 => c2.Data.SequenceEqual(c1.Data)));
            CardList rd = reader;
            var extra2 = database.Where(c1 => !rd.Any(c2 => c2.Data.SequenceEqual(c1.Data)));
            // Where is lazy, so Count enumerates each comparison here.
            if ((extra1.Count() == 0) && (extra2.Count() == 0))
            {
                Msg.Info(main_wnd, App.LStr("Databaze a ctecka jsou shodne"));
                database    = null;
                reader      = null;
            }
            else
            {                
                SynchronizeDialog dialog = new SynchronizeDialog(main_wnd, database, reader);
                dialog.ShowDialog();
                // Closing the window without a button leaves both results null.
                database = dialog.ResultDatabase;
                reader = dialog.ResultReader;                
                main_wnd.Show();
            }
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender == btnCombine)
            {
                // Merging appends the database cards into the reader list, then removes duplicates
                // and renumbers. Both results refer to the same returned list.
                Reader.AddRange(Database);
                ResultDatabase = ResultReader = Reader.RemoveDuplicates().SetRecordIds();
            }
            else if (sender == btnOnlyReader)
            {
                // Only the database result is set here, and the reader result stays null.
                ResultDatabase = Reader.SetRecordIds();
            }
            else if(sender == btnSaveDatabase)
            {
                ResultReader = Database.SetRecordIds();
            }
            else if (sender == btnStoreChanges)
            {
                // Only sides changed by grid actions get a result.
                if (this.SaveDatabase)
                {
                    this.ResultDatabase = this.Database.SetRecordIds();
                }
                if (this.SaveReader)
                {
                    this.ResultReader = this.Reader.SetRecordIds();
                }
            }
            Close();
        }
    }
}
