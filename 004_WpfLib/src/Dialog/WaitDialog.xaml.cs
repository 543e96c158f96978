/*
 * Modal-style progress window owned by another window, with a message, a progress bar and a button
 * panel whose Cancel starts an abort. Abort, DialogMessage and SetProgress can be called from
 * other threads: they either marshal onto the dispatcher or hand off work to it. A user Cancel
 * only sets the Aborting flag and runs the registered callback, while Abort also closes the
 * window. If Abort runs before the window has loaded, Window_Loaded closes it as soon as it
 * appears.
 */
using System;
using System.Windows;

namespace WpfLib.Dialog
{
    public partial class WaitDialog : Window
    {
        public delegate void AbortCallbackEvent(WaitDialog dialog, object param);

        private bool dialog_loaded;
        private double actual_value;
        private bool aborting_;
        private AbortCallbackEvent abort_event;
        private object abort_event_param;
        /// <summary>
        /// Initialised far in the past so the first SetProgress call is never throttled.
        /// </summary>
        private DateTime last_progress = new DateTime(1900, 1, 1);

        public WaitDialog(Window owner)
        {
            InitializeComponent();
            Lib.SetResources(this);
            Owner = owner;
            buttonPanel.Click += AbortClick;
        }

        public bool IsShown
        {
            get { return dialog_loaded; }
        }

        public bool Aborting
        {
            get { return aborting_; }
        }

        public string DialogCaption
        {
            get { return Title; }
            set { Title = value; }
        }

        public string DialogMessage
        {
            get { return message.Text; }
            set
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Invoke is synchronous, so the caller waits until the text is set.
                    Dispatcher.Invoke(new Action(() => message.Text = value));
                    return;
                }
                message.Text = value;
            }
        }

        /// <summary>
        /// Does not close the window; the callback or caller must end the work and close it.
        /// </summary>
        private void abort_begin()
        {
            aborting_ = true;
            buttonPanel.IsEnabled = false;
            if (abort_event != null)
                abort_event(this, abort_event_param);
        }

        private void abort_internal()
        {
            aborting_ = true;
            buttonPanel.IsEnabled = false;
            if (dialog_loaded)
                Close();
        }

        /// <summary>
        /// Queued on the dispatcher; if the window has not loaded yet, the flag makes Window_Loaded
        /// close it instead.
        /// </summary>
        public void Abort()
        {
            Dispatcher.BeginInvoke(new Action(() => abort_internal()));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (aborting_)
            {
                Close();
                return;
            }
            dialog_loaded = true;
            Lib.Window_RemoveSysmenu(this);
        }

        public void AbortClick(DialogButton.ButtonEvent ev)
        {
            if (ev == DialogButton.ButtonEvent.Cancel)
                abort_begin();
        }

        public void SetAbortEvent(AbortCallbackEvent ev, object param)
        {
            // Callbacks accumulate, but each call replaces the shared parameter, so all callbacks
            // receive the latest one.
            abort_event += ev;
            abort_event_param = param;
        }

        public void set_progress_internal(double min, double max, double value)
        {
            if (progress.Minimum != min)
                progress.Minimum = min;
            if (progress.Maximum != max)
                progress.Maximum = max;
            if (progress.Value != value)
                progress.Value = value;
        }

        /// <summary>
        /// Throttles updates to at most one every 150 ms, and dropped calls are not queued. Calls
        /// at 0, 100 and 200 ms send the first and third. A value equal to the last one sent is
        /// skipped even with force; as actual_value starts at 0, an initial value of 0 is never
        /// sent.
        /// </summary>
        public void SetProgress(double min, double max, double value, bool force = false)
        {
            if (value != actual_value)
            {
                DateTime now = DateTime.Now;
                TimeSpan elapsed = now - last_progress;
                if (force || elapsed.TotalMilliseconds > 150d)
                {
                    last_progress = now;
                    actual_value = value;
                    Dispatcher.BeginInvoke(new Action(() => set_progress_internal(min, max, value)));
                }
            }
        }

        public void HideProgress()
        {
            // Shrinks the window by the element's own Height so the remaining layout keeps its
            // size.
            double height = progress.Height;
            progress.Visibility = Visibility.Collapsed;
            Height -= height;
        }

        public void HideButtons()
        {
            double height = buttonPanel.Height;
            buttonPanel.Visibility = Visibility.Collapsed;
            Height -= height;
        }
    }
}
