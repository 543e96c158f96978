/*
 * Shows the cards in the main window's LastInsertedCards whose Data matches no card in the main
 * window's Database, and lets the user add them to that database. The main window is hidden while
 * the dialog is open and shown again at its position when the dialog closes. NewCardEvent from the
 * main window refreshes the list while the dialog is open, and Reset empties the shared list of
 * recent cards.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfLib;
using WpfLib.Dialog;
using MelroFen.Control;
using MelroFen.Objects;

namespace MelroFen.Dialog
{
   /// <summary>
   /// Interaction logic for NewCardDialog.xaml
   /// </summary>
   public partial class NewCardDialog : Window
   {
      private MainWindow MainWnd;
      /// <summary>
      /// Holds the list the grid currently shows, and UpdateCards compares against it.
      /// </summary>
      private CardList NewCards = new CardList();

      public NewCardDialog(MainWindow main_wnd)
      {
         InitializeComponent();
         MainWnd = main_wnd;
         App.CopyWindowPos(main_wnd, this);
      }

      /// <summary>
      /// datasource list for cards grid
      /// </summary>
      private void set_list(CardList new_list)
      {
         NewCards = new_list;
         CardsView.ItemsSource = new_list;

         CardsView.Grid_ViewMode = CardGrid.ViewMode.NewCard;
      }

      /// <summary>
      /// update card list
      /// </summary>
      public void  UpdateCards(CardList database, CardList last_cards)
      {

         // Cards are matched by their Data byte sequence only, and the unmatched ones are ordered
         // by Time_DateTimeFormat.
         var unknown_cards = last_cards.Where((c1) =>  database.Any((c2) =>
         {
            return c2.Data.SequenceEqual((c1.Data));

         }) == false).OrderBy((crd) => crd.Time_DateTimeFormat);
       
         // --- v novem seznamu najdu prvek ktery neni v puvodnim

         CardList list = new CardList();
         foreach (var  card in unknown_cards )
         {
            list.Add(card);
         }

         // count difference against shown list must be 0
         int count_diff = list.Count - NewCards.Count;
         // The grid is rebuilt only when the count or any card's Data differs from the shown list.
         // For example, shown [A,B] against new [A,B] leaves it as is, while new [A,C] replaces
         // it.
         if (count_diff != 0)
         {
            set_list(list);
            return;
         }
         // for all cards
         for (int c = 0; c < list.Count; c++)
         {
            // card differs from shown list
            bool all_ok = list[c].Data.SequenceEqual(NewCards[c].Data);
            if (!all_ok)
            {
               set_list(list);
               return;
            }
         }
      }

      /// <summary>
      /// add callback from main window
      /// </summary>
      private void NewCardCallback(CardList database, CardList last_cards, CardInfo new_card)
      {
         UpdateCards(database, last_cards);
      }

      // analyzuj co uzivatel udelal v gridu
      public bool ButtonEventCallBack(CardGrid.ButtonEventType btn_event, int index, CardInfo card)
      {
         // add new card

         // max 200 cards allowed
         if (MainWnd.Database.Count() >= CardList.MAX_CARD_COUNT)
         {
            Msg.Error(this, String.Format(App.LStr("Více karet se nevejde"), CardList.MAX_CARD_COUNT));
            return false;
         }

         // Works on a copy sorted by id, appends the card, renumbers ids with SetRecordIds and
         // assigns the result back to MainWnd.Database.
         var database = new CardList(MainWnd.Database).SortById();
         database.Add(card);
         MainWnd.Database = database.SetRecordIds();

         return true;
      }

      private void Window_Loaded(object sender, RoutedEventArgs e)
      {
         MainWnd.NewCardEvent += NewCardCallback;
         CardsView.ButtonEvent += ButtonEventCallBack;
         UpdateCards(MainWnd.Database, MainWnd.LastInsertedCards);
         MainWnd.Hide();
      }

      private void Window_Closed(object sender, EventArgs e)
      {
         // Unsubscribes so the main window no longer calls UpdateCards on a closed dialog.
         MainWnd.NewCardEvent -= NewCardCallback;
         App.CopyWindowPos(this, MainWnd);
         MainWnd.Show();
      }

      private void DialogButtonPanel_Click(DialogButton.ButtonEvent ev)
      {
         switch (ev)
         {
            case DialogButton.ButtonEvent.Ok: // close dialog
               Close();
               break;
            case DialogButton.ButtonEvent.Reset: // clear all new cards
               // Clears the main window's own list, so these cards are no longer offered, and then
               // refreshes the grid to an empty list.
               MainWnd.LastInsertedCards.Clear();
               UpdateCards(MainWnd.Database, MainWnd.LastInsertedCards);
               break;
         }
      }
   }
}
