/*
 * A spin lock whose holder is identified by a token. Each attempt draws a fresh token by
 * incrementing ownerId and setting the high bit, so a token is never 0, the value that marks
 * lockId free.
 */
using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
	public class SmallLock
	{
		public SmallLock(bool locked=false)
		{
			ownerId = 0;
			lockId = 0;
		}

		private int ownerId;
		private int lockId;

		const int ID_MASK = unchecked((int)0x80000000);

		static ArgumentException StateException()
		{
			return new ArgumentException ("The state must be 0");
		}

		public bool TryLock(ref int state)
		{
			if (state != 0) {
				throw StateException ();
			}
			state = Interlocked.Increment (ref ownerId) | ID_MASK;
			return Interlocked.CompareExchange (ref lockId, state, 0) == 0;
		}
		public void Lock(ref int state)
		{
			if (state != 0) {
				throw StateException ();
			}

			state = Interlocked.Increment (ref ownerId) | ID_MASK;
			int count = 0;
			// Yields on each failed try and sleeps 1 ms on every 20th.
			while (Interlocked.CompareExchange (ref lockId, state, 0) != 0) {
				if (++count == 20) {
					AbortableThread.Sleep (1);
					count = 0;
				} else {
					Thread.Yield ();
				}
			}
		}

		public bool Unlock(int state)
		{
			// Releases only when state matches the holder's token.
			return Interlocked.CompareExchange (ref lockId, 0, state) == state;
		}
	}
}
