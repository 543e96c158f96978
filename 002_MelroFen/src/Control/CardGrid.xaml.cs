using System.Windows;
using System.Windows.Controls;
using MelroFen.Objects;

namespace MelroFen.Control
{
    /// <summary>
    /// Seznam karet s tlacitky podle rezimu zobrazeni
    /// </summary>
    public partial class CardGrid : UserControl
    {
        /// <summary>
        /// Rezim zobrazeni, urcuje ktera tlacitka radek nabizi
        /// </summary>
        public enum ViewMode
        {
            Normal,                 // hlavni seznam: smazat, jmeno lze editovat
            NewCard,                // nove karty: kopirovat do databaze
            SynchronizeReader,      // karty navic ve ctecce: do databaze, smazat ze ctecky
            SynchronizeDatabase,    // karty navic v databazi: do ctecky, smazat z databaze
        }

        /// <summary>
        /// Tlacitko stisknute v radku
        /// </summary>
        public enum ButtonEventType
        {
            CopyToReader,
            CopyToDatabase,
            DeleteFromReader,
            DeleteFromDatabase,
        }

        /// <summary>
        /// Stisk tlacitka v radku, pri navratu true se karta ze seznamu odebere
        /// </summary>
        public delegate bool ButtonEventDelegate(ButtonEventType btn_event, int index, CardInfo card);

        /// <summary>
        /// Event pri stisku tlacitka v radku
        /// </summary>
        public event ButtonEventDelegate ButtonEvent;

        private ViewMode Mode = ViewMode.Normal;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CardGrid()
        {
            InitializeComponent();
            colId.Header = App.LStr("Id");
            colName.Header = App.LStr("Jméno");
            colBits.Header = App.LStr("Bitů");
            colNumber.Header = App.LStr("Číslo karty");
            colTime.Header = App.LStr("Čas");
            Grid_ViewMode = ViewMode.Normal;
        }

        public string TextCopyToReader
        {
            get { return App.LStr("Do čtečky"); }
        }

        public string TextCopyToDatabase
        {
            get { return App.LStr("Do databáze"); }
        }

        public string TextDeleteFromReader
        {
            get { return App.LStr("Smazat ze čtečky"); }
        }

        public string TextDeleteFromDatabase
        {
            get { return App.LStr(Mode == ViewMode.Normal ? "Smazat" : "Smazat z databáze"); }
        }

        /// <summary>
        /// Zobrazeny seznam karet
        /// </summary>
        public CardList ItemsSource
        {
            get
            {
                return grid.ItemsSource as CardList;
            }
            set
            {
                EndEdit();
                grid.ItemsSource = value;
                UpdateView();
            }
        }

        /// <summary>
        /// Rezim zobrazeni
        /// </summary>
        public ViewMode Grid_ViewMode
        {
            get
            {
                return Mode;
            }
            set
            {
                Mode = value;
                // Only the main list lets the user edit a card's name.
                colName.IsReadOnly = Mode != ViewMode.Normal;
                colCopyToReader.Visibility = Mode == ViewMode.SynchronizeDatabase ? Visibility.Visible : Visibility.Collapsed;
                colCopyToDatabase.Visibility = (Mode == ViewMode.NewCard || Mode == ViewMode.SynchronizeReader) ? Visibility.Visible : Visibility.Collapsed;
                colDeleteFromReader.Visibility = Mode == ViewMode.SynchronizeReader ? Visibility.Visible : Visibility.Collapsed;
                colDeleteFromDatabase.Visibility = (Mode == ViewMode.Normal || Mode == ViewMode.SynchronizeDatabase) ? Visibility.Visible : Visibility.Collapsed;
                EndEdit();
                UpdateView();
            }
        }

        /// <summary>
        /// Vybrany radek, pri nastaveni se radek vybere a posune do zobrazeni
        /// </summary>
        public int SelectedRow
        {
            get
            {
                return grid.SelectedIndex;
            }
            set
            {
                if (value >= 0 && value < grid.Items.Count)
                {
                    grid.SelectedIndex = value;
                    grid.UpdateLayout();
                    grid.ScrollIntoView(grid.SelectedItem);
                }
                else
                    grid.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Ukonci editaci jmena, jinak nelze seznam obnovit
        /// </summary>
        private void EndEdit()
        {
            if (!grid.CommitEdit(DataGridEditingUnit.Row, true))
                grid.CancelEdit(DataGridEditingUnit.Row);
        }

        /// <summary>
        /// Nastavi kartam priznaky, ktere jinde nikdo nenastavuje, a obnovi radky
        /// </summary>
        private void UpdateView()
        {
            CardList list = ItemsSource;

            // The main list's CanDelete is set by its owner, and the database cards of the
            // synchronisation come from that list. The other flags belong to the mode alone.
            if (list != null)
            {
                foreach (CardInfo card in list)
                {
                    switch (Mode)
                    {
                        case ViewMode.NewCard:
                            card.CanCopyToDatabase = true;
                            break;
                        case ViewMode.SynchronizeReader:
                            card.CanCopyToDatabase = true;
                            card.CanDeleteFromReader = true;
                            break;
                        case ViewMode.SynchronizeDatabase:
                            card.CanCopyToReader = true;
                            break;
                    }
                }
            }
            grid.Items.Refresh();
        }

        /// <summary>
        /// Preda stisk tlacitka a pri souhlasu odebere kartu ze seznamu
        /// </summary>
        private void RaiseButtonEvent(ButtonEventType btn_event, object sender)
        {
            CardInfo card = (sender as FrameworkElement)?.DataContext as CardInfo;
            CardList list = ItemsSource;

            if (card == null || list == null || ButtonEvent == null)
                return;

            if (ButtonEvent(btn_event, list.IndexOf(card), card))
            {
                EndEdit();
                list.Remove(card);
                grid.Items.Refresh();
            }
        }

        private void CopyToReader_Click(object sender, RoutedEventArgs e)
        {
            RaiseButtonEvent(ButtonEventType.CopyToReader, sender);
        }

        private void CopyToDatabase_Click(object sender, RoutedEventArgs e)
        {
            RaiseButtonEvent(ButtonEventType.CopyToDatabase, sender);
        }

        private void DeleteFromReader_Click(object sender, RoutedEventArgs e)
        {
            RaiseButtonEvent(ButtonEventType.DeleteFromReader, sender);
        }

        private void DeleteFromDatabase_Click(object sender, RoutedEventArgs e)
        {
            RaiseButtonEvent(ButtonEventType.DeleteFromDatabase, sender);
        }
    }
}
