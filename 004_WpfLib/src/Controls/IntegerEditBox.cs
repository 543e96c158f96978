/*
 * An integer text box that filters typed characters, parses Text as an int with FreeStringValue as
 * the fallback, and passes the result through Lib.Sat with the bounds. It also steps Value by the
 * signed counts raised from an up/down box. The maximum text length comes from the character
 * widths of the two bounds. When the box is full, a leading zero is dropped to make room for the
 * typed digit.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using UtilsLib;
using System.Media;
using System.Windows.Automation.Provider;

namespace WpfLib.Controls
{
    public class IntegerEditBox : FilteredEditBox
    {
        private int maxValue;
        private int minValue;

        public int FreeStringValue
        { get; set; }

        public IntegerEditBox()
        {
            ValidateEvent += new ValidateEventDelegate(IntegerEditBox_ValidateEvent);
            LostFocus += new System.Windows.RoutedEventHandler(IntegerEditBox_LostFocus);
            FreeStringValue = 0;
            upDownBox.UpDownClick += new UpDownBox.UpDownClickEvent(UpDownBox_UpDownClick);
            // Setting each bound assigns Value to itself; with empty Text the getter falls back to
            // FreeStringValue 0, so the box starts out showing "0".
            MinValue = 0;
            MaxValue = 100;
        }

        private void IntegerEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Value = Value;
        }

        private bool IntegerEditBox_ValidateEvent(ValidateEventType type, int position, ref char insert, string text)
        {
            bool res = true;
            try
            {
                if (type == ValidateEventType.Insert)
                {
                    if (insert == '-')
                        res = (minValue < 0);
                    else
                        res = "0123456789".IndexOf(insert) >= 0;

                    // When the box is full, a leading zero is stripped directly from tBox and the
                    // caret moves left one place. With MaxValue 100, max_length is 3, so "012"
                    // becomes "12" and the typed digit is still allowed.
                    if (max_length() <= text.Length)
                    {
                        int caret = tBox.SelectionStart;
                        if (text.StartsWith("0"))
                        {
                            caret--;
                            text = text.Substring(1);
                            tBox.Text = text;
                        }
                        // Math.Max keeps the caret at zero or above when it sat at the start
                        // before the zero was removed.
                        tBox.SelectionStart = Math.Max(0, caret);
                        if (max_length() <= text.Length)
                            res = false;
                    }

                }
            }
            catch
            {

            }

            return res;
        }

        private int max_length()
        {
            // Character width of the longer bound, including any minus sign; MinValue -50 and
            // MaxValue 100 both give 3.
            return Math.Max(MaxValue.ToString().Length, MinValue.ToString().Length);
        }


        public string SetValueFormat
        { get; set; }

        public int Value
        {
            get { int res; if (!int.TryParse(Text, out res)) res = this.FreeStringValue; return UtilsLib.Lib.Sat(res, this.MinValue, this.MaxValue); }
            set 
            { 
                int val = UtilsLib.Lib.Sat(value, this.MinValue, this.MaxValue);
                Text = (this.SetValueFormat != null) ? val.ToString(this.SetValueFormat) : val.ToString();
            }
        }

        public int MaxValue
        {
            get 
            { return maxValue; }
            set
            {
                maxValue = value;
                Value = Value;
            }
        }

        public int MinValue
        {
            get { return minValue; }
            set 
            {
                minValue = value;
                Value = Value;
            }
        }

        private void UpDownBox_UpDownClick(object sender, int count)
        {
            // count can exceed one when timer repeats are batched; the compound assignment reads
            // Value, adds count and stores the sum through the setter.
            Value += count;
        }
    }
}
