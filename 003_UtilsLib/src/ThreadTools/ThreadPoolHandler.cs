using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
	/// <summary>
	/// Processes messages on pool threads; the working lock keeps one batch running at a time, and
	/// startWorking limits queued callbacks to one.
	/// </summary>
	public class ThreadPoolHandler : Handler
	{
		protected bool startWorking = false;
		protected SmallLock working;
		// This field is set when message processing in process this.
		protected Thread processThread;

		public ThreadPoolHandler()
		{
			sendTimer = new Timer(onTimerCallback,this,-1,-1);
			working = new SmallLock(false);
		}

		private Timer sendTimer;

		protected static void onTimerCallback(object obj)
		{
			ThreadPoolHandler hdlr = obj as ThreadPoolHandler;
			if( hdlr != null ) {
				bool needSend = true;
				lock( hdlr ) {
					if( hdlr.firstTimeMessage != null ) {
						// The timer can fire before the first timed message is due, because of
						// rounding to milliseconds; it is then rearmed instead of sending.
						if( hdlr.firstTimeMessage.ElapsedTime > DateTime.Now.Ticks ) {
							hdlr.changeWaitTime(hdlr.firstTimeMessage.ElapsedTime);
							needSend = false;
						}
					}
				}
				if( needSend ) {
					hdlr.activeTimeout = -1;
					hdlr.sendEvent();
				}
			}
		}
		private int activeTimeout = -1;

		protected override void changeWaitTime( long elapse )
		{
			// An elapse of zero means no timed message, so the timer is stopped.
			if( elapse == 0 ) {
				lock( this ) {
					activeTimeout = -1;
					sendTimer.Change(-1,-1);
				}
				return;
			}
			long wt = elapse-DateTime.Now.Ticks;
			if( wt <= 0 ) {
				wt = 0;
			}
			lock( this ) {
				// A past due time becomes zero, so the timer fires at once; the cast is to whole
				// milliseconds.
				int wtm = (int)(wt/MILLISECOND_TICKS);
				activeTimeout = wtm;
				sendTimer.Change(wtm,-1);
			}
		}

		protected void doShutdown( Tuple<int,Action<bool>> sht )
		{
			lock( sht ) {
				int timeout = sht.Item1;
				// First wait gives the shutdown message the timeout to pulse; if it did not, the
				// processing thread is aborted and a second wait of the same length gives the
				// message a last chance. A message no longer queued has already pulsed or waits for
				// this lock.
				bool rsp = !IsWaiting(sht) || Monitor.Wait(sht,timeout);
				Thread pt = processThread;
				if( ! rsp && pt != null ) {
					AbortableThread.AsyncThreadAbort(pt,InterruptTimeout,AbortTimeout,null);
				}
				sht.Item2(rsp || Monitor.Wait(sht,timeout));
			}
		}

		public override void BeginShutdown( Action<bool> shutdown_action, int timeout )
		{
			Tuple<int,Action<bool>> state = new Tuple<int,Action<bool>>(timeout,shutdown_action);
			Send(msg =>
			     {
						// Wakes doShutdown, which waits on the tuple.
						lock( state ) {
							Monitor.PulseAll(state);
						}
						Thread.CurrentThread.Abort();
						return null;
			     },state);
			ThreadPool.QueueUserWorkItem(obj => {
						Tuple<int,Action<bool>> shutdown = obj as Tuple<int,Action<bool>>;
						if( shutdown != null ) {
							doShutdown(shutdown);
						}
			     },state);
		}

		protected static void doMessageCallback( object obj )
		{
			ThreadPoolHandler hdlr = obj as ThreadPoolHandler;
			if( hdlr != null ) {
				do {
					int lk = 0;
					try {
						if( ! hdlr.working.TryLock(ref lk) ) {
							break;
						}
						// Cleared only by the pass that holds the lock, so a callback that finds it
						// taken leaves the flag to the running pass; a sendEvent arriving during
						// processing sets it again and the loop runs another pass.
						hdlr.startWorking = false;
						hdlr.processThread = Thread.CurrentThread;
						try { hdlr.ProcessMessages(); } finally { hdlr.processThread = null; }
					} finally {
						hdlr.working.Unlock(lk);
					}
				} while( hdlr.startWorking );
			}
		}

		protected override void sendEvent()
		{
			int lk = 0;
			lock( this ) {
				// Only the first sendEvent since the last pass queues a callback; later ones just
				// keep startWorking set.
				if( ! startWorking ) {
					startWorking = true;
					try {
						if( working.TryLock(ref lk) ) {
							working.Unlock(lk);
							lk = 0;
							ThreadPool.QueueUserWorkItem(doMessageCallback,this);
						}
						return;
					} finally {
						working.Unlock(lk);
					}
				}
			}
		}

		protected override void DisposeManaged()
		{
			if( sendTimer != null ) {
				sendTimer.Dispose();
				sendTimer = null;
			}
			base.DisposeManaged();
		}
	}
}
