using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
	/// <summary>
	/// Handler that runs its loop on whichever thread calls HandleMessages, blocking that thread
	/// until shutdown.
	/// </summary>
	public class ThisThreadHandler : Handler
	{
		protected override void changeWaitTime (long elapse)
		{
			messageEvent.Set ();
		}
		protected override void sendEvent ()
		{
			messageEvent.Set ();
		}

		public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
		{
			Tuple<int,Action<bool>> state = new Tuple<int, Action<bool>>(timeout, shutdown_action);
			// Queued after pending messages, so they are processed before the loop sees abort and
			// exits.
			Send (msg => {
				abort = true;
				return null;
			}, state);
			ThreadPool.QueueUserWorkItem (obj=>{
				Tuple<int,Action<bool>> shutdown = obj as Tuple<int,Action<bool>>;
				if(shutdown != null) {
					lock(shutdown) {
						if(shutdown!=null) {
							// Waits up to the timeout for the loop thread to finish; if it does
							// not, the thread is aborted and this worker waits until the abort
							// routine signals shutdown.
							if(thread.Join(shutdown.Item1)) {
								shutdown.Item2.Invoke(true);
							} else {
								AbortableThread.AsyncThreadAbort(thread, InterruptTimeout, AbortTimeout, shutdown);
								Monitor.Wait(shutdown);
							}
						}
					}
				}
			}, state);
		}

		protected Thread thread;
		protected bool abort;
		protected YieldEvent messageEvent = new YieldEvent(false, 5);
		public ThisThreadHandler ()
		{
			abort = false;
			// 60 000 ms, i.e. one minute.
			AbortTimeout = 60 * 1000;
		}
		public void HandleMessages()
		{
			this.thread = Thread.CurrentThread;
			while (!abort) {
				ProcessMessages();
				if (abort) break;
				int timeout = NextTimeout;
				messageEvent.Wait(timeout);
				// Reset after waking so the next Wait blocks until a new message or wait-time
				// change.
				messageEvent.Reset ();
			}
		}
	}
}
