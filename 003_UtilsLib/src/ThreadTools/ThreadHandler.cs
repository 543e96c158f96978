/*
 * Runs a Handler's message processing on one dedicated thread. The thread loops forever: it
 * processes messages, then sleeps on a YieldEvent until the next timed message is due or a send or
 * timeout change sets the event. Shutdown sends a message that aborts the thread from inside,
 * while a pool worker joins the thread and forces an abort when the timeout runs out.
 */
using System;
using System.Threading;
using UtilsLib;

namespace UtilsLib.ThreadTools
{
	public class ThreadHandler : Handler
	{
		protected Thread thread;
		protected YieldEvent messageEvent = new YieldEvent(false,5);

		public ThreadHandler( bool background=true )
		{
			thread = new Thread(run);
			thread.IsBackground = background;
			thread.Start();
		}

		protected void run()
		{
			for(;;) {
				ProcessMessages();
				int timeout = NextTimeout;
				messageEvent.Wait(timeout);
				// Reset comes before the next ProcessMessages, so a Set landing between Wait and
				// Reset is still covered by that pass.
				messageEvent.Reset();
			}
		}

		protected override void changeWaitTime( long elapse )
		{
			// The new time is not stored here; waking the loop makes it read NextTimeout again.
			messageEvent.Set();
		}
		
		protected override void sendEvent()
		{
			messageEvent.Set();
		}

		public override void BeginShutdown( Action<bool> shutdown_action, int timeout )
		{
			Tuple<int,Action<bool>> state = new Tuple<int,Action<bool>>(timeout,shutdown_action);
			Send(msg =>
			     {
				     Thread.CurrentThread.Abort();
				     return null;
			     },state);
			ThreadPool.QueueUserWorkItem(obj => { 
				     Tuple<int,Action<bool>> shutdown = obj as Tuple<int,Action<bool>>; 
				     if( shutdown != null ) {
					     lock( shutdown ) {
						     if( shutdown != null ) {
							     // The action gets true if the thread ends within the timeout;
							     // otherwise the tuple goes to AsyncThreadAbort and the worker
							     // waits on it for a pulse.
							     if( thread.Join(shutdown.Item1) ) {
								     shutdown.Item2(true);
							     } else {
								     AbortableThread.AsyncThreadAbort(thread,InterruptTimeout,AbortTimeout,shutdown);
								     Monitor.Wait(shutdown);
							     }
						     }
					     }
				     }
			     },state);
		}
	}
}
