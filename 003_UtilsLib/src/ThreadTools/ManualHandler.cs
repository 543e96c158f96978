using System;

namespace UtilsLib.ThreadTools
{
	/// <summary>
	/// Handler whose queue is drained only when the owner calls DoMessages or GetMessage; no
	/// background signalling or wait-time tracking is needed.
	/// </summary>
	public class ManualHandler : Handler
	{
		protected override void changeWaitTime(long elapse)
		{
		}
		protected override void sendEvent()
		{
		}

		/// <summary>
		/// Nothing runs in the background, so shutdown completes immediately and reports success.
		/// </summary>
		public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
		{
			shutdown_action (true);
		}

		public ManualHandler()
		{
		}

		public void DoMessages() { ProcessMessages (); }

		//
		// Summary:
		//     Immediately retrieve the next message from the handle's message queue.
		//
		// Parameters:
		//   time_message:
		//     If set to true, retrieve the next timed message.
		//
		// Returns:
		//     The message retrieved from the queue.
		public Message GetMessage(bool time_message = true)
		{
			Message msg = null;
			lock (this) {
				if (time_message) {
					msg = firstTimeMessage;
					if (msg != null) {
						firstTimeMessage = msg.Next;
					}
				} else {
					msg = firstMessage;
					if (msg != null) {
						firstMessage = msg.Next;
						// Removing the only queued message must also clear the tail, or the next
						// enqueue would append to a detached node.
						if (msg.Next == null) {
							lastMessage = null;
						}
					}
				}
			}
			return msg;
		}
	}
}
