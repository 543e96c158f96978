/*
 * An event for a single waiter. Set raises a flag that stays up until Reset, and pulses a monitor
 * only when a waiter is counted. Wait returns at once if the flag is up. Otherwise it spins with
 * Thread.Yield up to yieldCount times, then blocks on a lock object that is created when first
 * needed.
 */
using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
	public class YieldEvent
	{
		private volatile bool state;
		private int yieldCount;

		private object lockObject;
		private volatile int waitCount;

		public YieldEvent( bool init_state = false, int yield_count = 20 )
		{
			state = init_state;
			yieldCount = yield_count;
			lockObject = null;
			waitCount = 0;
		}

		public void Set()
		{
			state = true;
			// The barrier orders the state write before reading waitCount, so a waiter either sees
			// the flag or is counted and gets pulsed.
			Thread.MemoryBarrier();
			if( waitCount > 0 && lockObject != null ) {
				lock( lockObject ) {
					Monitor.Pulse(lockObject);
				}
			}
		}

		public void Reset()
		{
			state = false;
		}

		public void Wait()
		{
			if( state ) {
				return;
			}
			try {
				// Only one thread may wait at a time, and a second concurrent caller gets an
				// exception.
				if( Interlocked.Increment(ref waitCount) != 1 ) {
					throw new Exception("The YieldThread allows only one waiting thread");
				}
				for( int cnt = 0; cnt < yieldCount; cnt ++ ) {
					if( state ) {
						return;
					}
					// Yield returns true when another thread actually ran; spinning then stops and
					// the wait blocks.
					if( Thread.Yield() ) {
						break;
					}
				}
				if( lockObject == null ) {
					lockObject = new object();
				}
				lock( lockObject ) {
					Thread.MemoryBarrier();
					if( state ) {
						return;
					}
					Monitor.Wait(lockObject);
				}
			} finally {
				if( Interlocked.Decrement(ref waitCount) != 0 ) {
					throw new Exception("The locking mismatch.");
				}
			}
		}

		public void Wait( int timeout )
		{
			if( state ) {
				return;
			}
			try {
				if( Interlocked.Increment(ref waitCount) != 1 ) {
					throw new Exception("The YieldThread allows only one waiting thread");
				}
				long start_time = 0;
				if( timeout != -1 ) {
					start_time = DateTime.Now.Ticks;
				}
				for( int cnt = 0; cnt < yieldCount; cnt ++ ) {
					if( state ) {
						return;
					}
					if( Thread.Yield() ) {
						break;
					}
				}
				if( lockObject == null ) {
					lockObject = new object();
				}
				lock( lockObject ) {
					// State is checked again under the lock that Set pulses on, so a Set after
					// this check can only pulse once Monitor.Wait has released the lock.
					Thread.MemoryBarrier();
					if( state ) {
						return;
					}
					if( timeout != -1 ) {
						// Time spent yielding is deducted. For example, a 50 ms timeout after 12
						// ms of yielding waits 38 ms, and with nothing left the call returns
						// without blocking.
						int remaining = timeout - (int)((DateTime.Now.Ticks-start_time)/Handler.MILLISECOND_TICKS);
						if( remaining > 0 ) {
							Monitor.Wait(lockObject,remaining);
						}
					} else {
						Monitor.Wait(lockObject);
					}
				}
			} finally {
				if( Interlocked.Decrement(ref waitCount) != 0 ) {
					throw new Exception("The locking mismatch.");
				}
			}
		}
	}
}
