/*
 * Defines the unit of work passed between handlers and a pool for reusing it. A Message carries an
 * integer code, two integer arguments, an object, an optional callback and a Next link.
 * MessagePool keeps spare messages in a free list chained by Next, and only a WeakReference holds
 * the head of that list. Create pops the head or allocates a new message, and Recycle clears a
 * message and pushes it; both run under the pool's lock.
 */
using System;

namespace UtilsLib.ThreadTools
{
	public sealed class Message
	{
		public int What;

		public int Arg1;

		public int Arg2;

		public Object Obj;

		public Func<Message,object> RunAction;

		public long ElapsedTime;

		public Handler PendingHandler;

		/// <summary>
		/// Single link used both by the pool's free list and by handler message queues, so a
		/// message can sit in only one such chain at a time.
		/// </summary>
		public Message Next;

		public Message Result;

		/// <summary>
		/// Resets every field except ElapsedTime, including Next, so a recycled message carries no
		/// payload or link.
		/// </summary>
		public void Clear()
		{
			this.What = 0;
			this.Arg1 = 0;
			this.Arg2 = 0;
			this.Obj = null;
			this.RunAction = null;
			this.Next = null;
			this.PendingHandler = null;
			this.Result = null;
		}

		public static MessagePool CreatePool()
		{
			return new MessagePool ();
		}

		public sealed class MessagePool
		{
			/// <summary>
			/// Head of the free list. Only the head is weakly held; the others are reachable only
			/// through its Next chain, so once the head is collected Target reads null and the
			/// whole list is gone.
			/// </summary>
			private WeakReference messages;

			public MessagePool()
			{
				messages = new WeakReference (null);
			}

			/// <summary>
			/// An empty or collected pool costs one fresh allocation.
			/// </summary>
			public Message Create()
			{
				Message msg = null;
				lock (this) {
					msg = messages.Target as Message;
					if (msg == null) {
						msg = new Message ();
					} else {
						messages.Target = msg.Next;
					}
				}
				return msg;
			}

			/// <summary>
			/// Every overload starts from Create(), so payload fields it does not set stay 0 or
			/// null.
			/// </summary>
			public Message Create (int what)
			{
				Message msg = Create ();
				msg.What = what;
				return msg;
			}
			public Message Create (int what, int arg1)
			{
				Message msg = Create ();
				msg.What = what;
				msg.Arg1 = arg1;
				return msg;
			}
			public Message Create (int what, int arg1, int arg2)
			{
				Message msg = Create ();
				msg.What = what;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				return msg;
			}
			public Message Create (int what, int arg1, int arg2, object obj)
			{
				Message msg = Create ();
				msg.What = what;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				msg.Obj = obj;
				return msg;
			}
			public Message Create (int what, object obj)
			{
				Message msg = Create ();
				msg.What = what;
				msg.Obj = obj;
				return msg;
			}
			public Message Create (Func<Message,object> run_action)
			{
				Message msg = Create ();
				msg.RunAction = run_action;
				return msg;
			}
			public Message Create (Func<Message,object> run_action, int arg1)
			{
				Message msg = Create ();
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				return msg;
			}
			public Message Create (Func<Message,object> run_action, int arg1, int arg2)
			{
				Message msg = Create ();
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				return msg;
			}
			public Message Create (Func<Message,object> run_action, int arg1, int arg2, object obj)
			{
				Message msg = Create ();
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				msg.Obj = obj;
				return msg;
			}
			public Message Create (Func<Message,object> run_action, object obj)
			{
				Message msg = Create ();
				msg.RunAction = run_action;
				msg.Obj = obj;
				return msg;
			}
			public Message Create (int what, Func<Message,object> run_action)
			{
				Message msg = Create ();
				msg.What = what;
				msg.RunAction = run_action;
				return msg;
			}
			public Message Create (int what, Func<Message,object> run_action, int arg1)
			{
				Message msg = Create ();
				msg.What = what;
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				return msg;
			}
			public Message Create (int what, Func<Message,object> run_action, int arg1, int arg2)
			{
				Message msg = Create ();
				msg.What = what;
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				return msg;
			}
			public Message Create (int what, Func<Message,object> run_action, int arg1, int arg2, object obj)
			{
				Message msg = Create ();
				msg.What = what;
				msg.RunAction = run_action;
				msg.Arg1 = arg1;
				msg.Arg2 = arg2;
				msg.Obj = obj;
				return msg;
			}
			public Message Create (int what, Func<Message,object> run_action, object obj)
			{
				Message msg = Create ();
				msg.What = what;
				msg.RunAction = run_action;
				msg.Obj = obj;
				return msg;
			}

			/// <summary>
			/// Pushes onto the front: with head A, Recycle(B) gives B.Next = A and head B, and the
			/// next Create returns B.
			/// </summary>
			public void Recycle (Message msg)
			{
				lock (this) {
					msg.Clear ();
					Message firstMsg = messages.Target as Message;
					msg.Next = firstMsg;
					messages.Target = msg;
				}
			}
		}
	}
}
