/*
 * Two buttons that report signed steps through UpDownClick. Pressing a button raises one step at
 * once, captures the mouse, and starts a System.Threading.Timer that first fires after Delay
 * milliseconds and then every Interval milliseconds. Releasing the button stops the timer and
 * releases capture. Timer ticks run off the UI thread, so each tick adds the step to upDownCount
 * atomically and posts the running total to the dispatcher. There the total is raised only if no
 * newer tick has changed it, so ticks that pile up while the UI thread is busy arrive as one
 * batched count.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace WpfLib.Controls
{
    /// <summary>
    /// Interaction logic for UpDownBox.xaml
    /// </summary>
    public partial class UpDownBox : UserControl
    {
        /// <summary>
        /// count is the signed number of steps: +1 or -1 for one click, or larger after repeats
        /// that were batched.
        /// </summary>
        public delegate void UpDownClickEvent(object sender, int count);

        /// <summary>
        /// The default is RepeatButton's own Delay default, used as milliseconds by Timer.Change;
        /// the change callbacks only cast the sender and do nothing else.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
             DependencyProperty.Register("Delay", typeof(int), typeof(UpDownBox), new UIPropertyMetadata(RepeatButton.DelayProperty.DefaultMetadata.DefaultValue,
                 new PropertyChangedCallback(delegate(DependencyObject o, DependencyPropertyChangedEventArgs e)
                 {
                     UpDownBox upDwn = (UpDownBox)o;
                 })));

        public static readonly DependencyProperty IntervalProperty =
        DependencyProperty.Register("Interval", typeof(int), typeof(UpDownBox), new UIPropertyMetadata(RepeatButton.IntervalProperty.DefaultMetadata.DefaultValue,
               new PropertyChangedCallback(delegate(DependencyObject o, DependencyPropertyChangedEventArgs e)
               {
                   UpDownBox upDwn = (UpDownBox)o;
               })));

        /// <summary>
        /// Read only when a button is pressed, so a new Delay or Interval takes effect on the next
        /// press.
        /// </summary>
        public int Delay
        {
            get { return (int)GetValue(DelayProperty); }
            set { SetCurrentValue(DelayProperty, value); }
        }

        public int Interval
        {
            get { return (int)GetValue(IntervalProperty); }
            set { SetCurrentValue(IntervalProperty, value); }
        }


        private Timer timer;
        /// <summary>
        /// upDownStep is +1 or -1 for the button last pressed, and upDownCount is the total not yet
        /// raised; the timer thread and the UI thread both update them.
        /// </summary>
        private int upDownStep;
        private int upDownCount;

        public event UpDownClickEvent UpDownClick;

        public UpDownBox()
        {
            InitializeComponent();
            this.btnUp.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(this.BtnUp_MouseDown);
            this.btnDown.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(this.BtnDown_MouseDown);
            this.btnDown.PreviewMouseUp += new System.Windows.Input.MouseButtonEventHandler(this.btnMouseUp);
            this.btnUp.PreviewMouseUp += new System.Windows.Input.MouseButtonEventHandler(this.btnMouseUp);

            timer = new Timer(new TimerCallback(timerCallback));

        }

        private void doEvent(int count)
        {
            if (UpDownClick != null)
                UpDownClick(this, count);
        }
        private void timerCallback(object state)
        {
            // Example: two ticks before the dispatcher runs give totals 1 and 2. The first posted
            // callback sees c 1 against a total of 2 and skips, and the second raises 2.
            int count = Interlocked.Add(ref upDownCount, upDownStep);
            this.Dispatcher.BeginInvoke(new Action<int>(c =>
            {
                if (c == upDownCount)
                {
                    // Subtracting c instead of setting zero keeps any step added by a tick between
                    // the check and this line.
                    Interlocked.Add(ref upDownCount, -c);
                    doEvent(c);
                }
            }), System.Windows.Threading.DispatcherPriority.Send, count);
        }

        private void btnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Timeout.Infinite stops the timer, so repeating ends when the button is released.
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            System.Windows.Input.Mouse.Capture(null);
        }

        private void BtnDown_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Resetting the count stops leftovers from an earlier press from being raised, and the
            // immediate doEvent makes a quick click count as exactly one step.
            this.upDownCount = 0;
            this.upDownStep = -1;
            doEvent(-1);
            this.timer.Change(Delay, Interval);
            // Capturing the mouse keeps PreviewMouseUp on this button even if the pointer leaves
            // it, so the timer is still stopped.
            System.Windows.Input.Mouse.Capture(btnDown);
        }

        private void BtnUp_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.upDownCount = 0;
            this.upDownStep = 1;
            doEvent(1);
            this.timer.Change(Delay, Interval);
            System.Windows.Input.Mouse.Capture(btnUp);
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Delay = Delay;
        }
    }
}
