/*
 * Collects a new card's name, bit length and hexadecimal number, and keeps Ok disabled until both
 * the bit length and the number are valid. Both edit boxes report each insert, delete and end of
 * edit through ValidateEvent handlers, which are hooked in Window_Loaded. The handlers read
 * BitsLen()/BytesLen(), which parse the bits box on every call, and then call validateCardNumber()
 * to recolour the number box and set the Ok button. Show() runs the dialog modally, and only when
 * Ok closed it does Show() build a CardInfo and save the bit length as the next default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfLib;
using WpfLib.Dialog;
using MelroFen.Objects;

namespace MelroFen.Dialog
{
   /// <summary>
   /// Interaction logic for AddNewCardDialog.xaml
   /// </summary>
   public partial class AddNewCardDialog : Window
   {
      private Brush ErrorBrush;
      private Brush OkBrush;

      private bool Result;

      public AddNewCardDialog()
      {
         InitializeComponent();
      }

      private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
      {
         // The brushes must be set before validateCardNumber() runs below, because it assigns one
         // of them to the number box.
         ErrorBrush = (Brush)FindResource("ErrorBackBrush");
         OkBrush = SystemColors.ControlLightLightBrush;

         bits.ValidateEvent += Bits_ValidateEvent;
         cardNumber.ValidateEvent += CardNumber_ValidateEvent;

         // Starts from the last bit length confirmed through Show(), and the check below gives Ok
         // its first state.
         bits.Text = Setup.Default.DefaultBits.ToString();
         validateCardNumber();
      }

      /// <summary>
      /// get bits length 
      /// </summary>
      public int BitsLen()
      {
         // Returns 0 for an empty or non-numeric box; 0 is outside the 16–128 range, so callers
         // treat it as invalid.
         int bits_len;
         string text = bits.Text;
         if (text.Length < 1)
            return 0;
         bool valid = int.TryParse(text, out bits_len);
         if (!valid)
            return 0;
         return bits_len;
      }

      /// <summary>
      /// get card required bytes count (valid only if BitsLen is valid
      /// </summary>
      private int BytesLen()
      {
         int bits_len = BitsLen();
         // Rounds up to whole bytes, e.g. 20 bits gives (20+7)/8 = 3 bytes, so 6 hex digits; 16
         // bits allows 4 digits and 128 bits allows 32.
         return (bits_len + 7)/8;
      }

      private void validateCardNumber()
      {
         // Ok needs 16 to 128 bits and 1 to BytesLen()*2 hex digits.
         int bits_len = BitsLen();
         bool ok = bits_len >= 16 && bits_len <= 128;
         
         // A 20-bit card accepts 1 to 6 digits; empty text or a longer text (for example, left
         // over after the bit length was lowered) colours the box as an error and disables Ok.
         int len = cardNumber.Text.Length;
         if ((BytesLen() * 2) < len ||  (len == 0))
         {
            cardNumber.EditControl.Background = ErrorBrush;
            ok = false;
         }
         else
            cardNumber.EditControl.Background = OkBrush;

         buttons.Enable(DialogButton.ButtonEvent.Ok, ok);

      }

       private bool CardNumber_ValidateEvent(WpfLib.Controls.FilteredEditBox.ValidateEventType type, int position, ref char insert, string text)
      {
         bool result = false;
         switch (type)
         {
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.Insert:
               // An insert is accepted only while the text passed in is shorter than BytesLen()*2
               // characters, and only for hex digits.
               if ((BytesLen()*2) > text.Length)
               {
                  if ((insert >= 'a') && (insert <= 'f'))
                     insert = Char.ToUpper(insert);
                  if (((insert >= '0') && (insert <= '9')) || ((insert >= 'A') && (insert <= 'F')))
                     result = true;
               }

               break;
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.Delete:
               // Deletes are always allowed; a number that becomes empty is caught by
               // validateCardNumber() on EndOfChanges.
               result = true;
               break;
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.EndOfChanges:
               // EndOfChanges comes after the edit, so the Ok state is checked against the new text.
               validateCardNumber();
               break;
         }

         return result;
      }

      private bool Bits_ValidateEvent(WpfLib.Controls.FilteredEditBox.ValidateEventType type, int position, ref char insert, string text)
      {
         bool result = false;
         switch (type)
         {
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.Insert:
               // Only the digits 0–9 can be inserted into the bit length.
               if (((BytesLen() * 2) >= text.Length) && (insert >= '0') && (insert <= '9'))
                  result = true;
               break;
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.Delete:
               result = true;
               break;
            case WpfLib.Controls.FilteredEditBox.ValidateEventType.EndOfChanges:
               int bits_len = BitsLen();
               // While the bit length is out of range, the number box is disabled, because its
               // digit limit depends on that length.
               if ((bits_len < 16) || (bits_len > 128))
               {
                  bits.EditControl.Background = ErrorBrush;
                  cardNumber.IsEnabled = false;
               }
               else
               {
                  bits.EditControl.Background = OkBrush;
                  cardNumber.IsEnabled = true;
               }
               // A new bit length changes the allowed number of digits, so the existing number is
               // checked again.
               validateCardNumber();
               break;
         }

         return result;
      }

      private void buttons_Click(DialogButton.ButtonEvent ev)
      {
         // Ok
         if (ev == DialogButton.ButtonEvent.Ok)
         {
            // Result is set only by Ok; any other button closes with Result still false, and
            // Show() then returns null.
            Result = true;
         }

         Close();
      }

      public static CardInfo Show(System.Windows.Window owner)
      {
         CardInfo result = null;
         AddNewCardDialog dlg = new AddNewCardDialog();
         dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
         dlg.Owner = owner;
         
         dlg.ShowDialog();
         // Returns null when the dialog was not confirmed.
         if (dlg.Result)
         {
            int bits_len;
            bool valid = int.TryParse(dlg.bits.Text, out bits_len);
            if (valid)
               Setup.Default.DefaultBits = bits_len;

            result = new CardInfo();
            result.Name = dlg.CardName.Text;
            result.HexNumber = dlg.cardNumber.Text;
            result.Bits = dlg.BitsLen();
         }

         return result;
      }
   }
}
