/*
 * A text box for decimal values that filters each typed character through the base class's
 * validate event. Value parses Text with the invariant culture, falls back to FreeStringValue when
 * parsing fails, and passes the result through Lib.Sat with MinValue and MaxValue. The setter
 * writes that result back as an optionally formatted string. Changing either bound, or losing
 * focus, assigns Value to itself so Text is recomputed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Globalization;
using System.Media;
using UtilsLib;

namespace WpfLib.Controls
{
    public class DoubleEditBox : FilteredEditBox
    {
        private int MaxValue_;
        private double MinValue_;

        public double FreeStringValue
        { get; set; }

        public int MaxLength
        { get; set; }

        public DoubleEditBox()
        {
            base.ValidateEvent += new ValidateEventDelegate(DoubleEditBox_ValidateEvent);
            LostFocus += new System.Windows.RoutedEventHandler(DoubleEditBox_LostFocus);
            FreeStringValue = 0;
            MinValue = 0;
            MaxValue = 100;
            MaxLength = 6;
        }

        private void DoubleEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Round-trips through the getter and setter, so unparsable text is replaced by
            // FreeStringValue after Lib.Sat, and valid text is rewritten in SetValueFormat.
            this.Value = Value;
        }
        private bool DoubleEditBox_ValidateEvent(ValidateEventType type, int position, ref char insert, string text)
        {
            bool res = true;
            try
            {
                if (type == ValidateEventType.Insert)
                {
                    // A comma becomes a point because Value parses with the invariant culture,
                    // where '.' is the decimal separator; insert is passed by ref, so the caller
                    // sees the replacement.
                    if (insert == ',')
                        insert = '.';
                    // A minus is accepted only when MinValue allows negatives; its position in the
                    // text is not checked here.
                    if (insert == '-')
                        res = (MinValue_ < 0);
                    else if (insert == '.')
                        res = text.IndexOf('.') < 0;
                    else
                        res = "-0123456789".IndexOf(insert) >= 0;
                    // Applied after the character checks, so once the text has MaxLength
                    // characters every insert is refused; with the default 6, "123.45" accepts
                    // nothing more.
                    if (MaxLength <= text.Length)
                        res = false;
                }
            }
            catch
            {

            }

            return res;
        }

        public string SetValueFormat
        { get; set; }

        public double Value
        {
            get { double res; if (!double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out res)) res = this.FreeStringValue; return UtilsLib.Lib.Sat(res, this.MinValue, this.MaxValue); }
            set
            {
                double val = UtilsLib.Lib.Sat(value, this.MinValue, this.MaxValue);
                Text = (this.SetValueFormat != null) ? val.ToString(this.SetValueFormat, CultureInfo.InvariantCulture) : val.ToString(CultureInfo.InvariantCulture);
            }
        }

        public int MaxValue
        {
            get
            { return MaxValue_; }
            set
            {
                MaxValue_ = value;
                // Reassigning Value runs the setter again, so the shown text is recomputed against
                // the new bound immediately.
                Value = Value;
            }
        }

        public double MinValue
        {
            get { return MinValue_; }
            set
            {
                MinValue_ = value;
                Value = Value;
            }
        }
    }
}
