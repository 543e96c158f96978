/*
 * Runs the core of a message loop for one worker thread. Callers post messages into two singly
 * linked lists guarded by lock (this): a FIFO list for immediate work, and a list sorted by due
 * time in DateTime ticks. Send overloads append to the immediate list and signal through
 * sendEvent. SendAtTime and SendDelayed insert into the timed list and report a new earliest due
 * time through changeWaitTime. Invoke posts a message and blocks until its result is pulsed back.
 * A subclass's thread calls ProcessMessages, which runs due timed messages, then drains the
 * immediate list, releasing the lock around each message body; processed and removed messages go
 * back to the per-instance pool.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace UtilsLib.ThreadTools
{
  /// <summary>
  /// interrupt and abort timeouts used by the children are set here by setting the class properties
  /// </summary>
  public abstract class Handler
  {
    /// <summary>
    /// Thrown when a message is handled in a way the queue does not allow; DoMessage lets it
    /// propagate instead of routing it to ExceptionEvent.
    /// </summary>
    public class HandlerException : Exception
    {
      public HandlerException(string message):base(message)
       {}
    }

    /// <summary>
    /// Milliseconds. Shutdown adds this and AbortTimeout to its own timeout when waiting for the
    /// shutdown callback, and Dispose passes it as the shutdown timeout.
    /// </summary>
    public int InterruptTimeout { get; set; } = 3000;
    public int AbortTimeout { get; set; } = 1000;
    /// <summary>
    /// Per-handler pool that supplies every message the public Send, SendAtTime, SendDelayed and
    /// Invoke overloads create; processed and removed messages are recycled back into it.
    /// </summary>
    protected Message.MessagePool pool = Message.CreatePool(); 

    /// <summary>
    /// Called inside the lock each time send appends to the immediate list, so the subclass can
    /// wake its processing thread.
    /// </summary>
    protected abstract void sendEvent();

    /// <summary>
    /// Shutdown the handler which must be done before the application exits.
    /// <para>Since the supporting subclasses use system resources, this must be called or they may leak</para>
    /// </summary>
    /// <returns>A value indicating the result of the shutdown request</returns>
    public bool Shutdown(int timeout)
    {
      bool result = false;
      YieldEvent ev = new YieldEvent(false, 20);
      // The callback stores the outcome and releases the wait; if it does not arrive in time,
      // result stays false.
      BeginShutdown(ok => { result = ok; ev.Set(); }, timeout);
      // Example: Shutdown(2000) with the default properties waits at most 2000 + 3000 + 1000 =
      // 6000 ms.
      ev.Wait(timeout + InterruptTimeout + AbortTimeout);
      return result;
    }

    /// <summary>
    /// Shutdown relies on the implementation invoking shutdown_action with the outcome; if it is
    /// never invoked, Shutdown returns false once its wait expires.
    /// </summary>
    public abstract void BeginShutdown(Action<bool> shutdown_action, int timeout);

    protected Handler()
    {}

    /// <summary>
    /// Receives the absolute due time, in DateTime ticks, of the earliest timed message whenever
    /// that head changes; ProcessMessages passes 0 once the timed list is empty.
    /// </summary>
    protected abstract void changeWaitTime(long elapse);

    #region Dispose
    /// <summary>
    /// A DateTime tick is 100 ns, so one millisecond is 10,000 ticks; used to convert delays into
    /// due times and remaining waits back into milliseconds.
    /// </summary>
    public const long MILLISECOND_TICKS = 10000L;
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guards against repeated disposal and is set on both the explicit and the finalizer path.
    /// </summary>
    bool disposed = false;
    protected virtual void DisposeManaged()
    { }

    protected void Dispose(bool disposing)
    {
      if (disposed)
        return;
      // Only an explicit Dispose shuts down and releases managed resources; the finalizer path,
      // with disposing false, just marks the instance disposed.
      if (disposing)
      {
        // Blocks for up to InterruptTimeout twice plus AbortTimeout, which is 7000 ms with the
        // default values.
        Shutdown(InterruptTimeout);
        DisposeManaged();
      }
      disposed = true;
    }

    ~Handler()
    {
      Dispose(false);
    }

    protected HandlerException MessageInQueueException()
    {
      return new HandlerException("The message is already in the queue");
    }

    protected HandlerException MessageNotPendingException()
    {
      return new HandlerException("The message not pending in this handler");
    }

    protected HandlerException MessageNoDisableRecyclingException()
    {
      return new HandlerException("The message must have disabled recycling");
    }
    #endregion Dispose

    #region Queue messages
    /// <summary>
    /// Appends to the tail of the immediate FIFO list in constant time using lastMessage. A
    /// non-null PendingHandler, set here and cleared by DoMessage, means the message is already
    /// queued on this or another handler, and sending it again throws.
    /// </summary>
    protected void send(Message msg)
    {
      lock (this)
      {
        if (msg.PendingHandler != null)
          throw MessageInQueueException();
        // Clears any link left from earlier use, so the new tail ends the list.
        msg.Next = null;
        msg.PendingHandler = this;
        if (firstMessage == null)
        {
          firstMessage = msg;
          lastMessage = msg;
        }
        else
        {
          lastMessage.Next = msg;
          lastMessage = msg;
        }
        sendEvent();
      }
    }
    /// <summary>
    /// Head of the timed list, kept in ascending ElapsedTime order. firstMessage and lastMessage
    /// are the head and tail of the immediate list and are both null when it is empty. All three
    /// are read and written under lock (this).
    /// </summary>
    protected Message firstTimeMessage;
    protected Message firstMessage;
    protected Message lastMessage;

    public enum MessageChangeMode
    {
      NotChange = 0,
      Dequeue = 4096,
      ChangeTime = 4096,
      ChangeObject = 1
    }
    void changeMsg(Message msg, MessageChangeMode mode, object param)
    {
      if ((mode & MessageChangeMode.ChangeObject) == MessageChangeMode.ChangeObject)
        msg.Obj = param;
    }
    /// <summary>
    /// Inserts into the timed list sorted by absolute due time in DateTime.Now ticks, the same
    /// clock ProcessMessages compares against. changeWaitTime is called only when the message
    /// becomes the new head, because only then does the earliest wake-up move; sendEvent is not
    /// called here.
    /// </summary>
    protected void sendAtTime(Message msg, long elapse_time)
    {
      lock (this)
      {
        if (msg.PendingHandler != null)
          throw MessageInQueueException();
        msg.PendingHandler = this;
        msg.ElapsedTime = elapse_time;
        if (firstTimeMessage == null)
        {
          msg.Next = null;
          firstTimeMessage = msg;
          changeWaitTime(elapse_time);
          return;
        }
        // Only a strictly earlier time becomes the new head; an equal time falls through and is
        // placed after the existing head.
        if (elapse_time < firstTimeMessage.ElapsedTime)
        {
          msg.Next = firstTimeMessage;
          firstTimeMessage = msg;
          changeWaitTime(elapse_time);
          return;
        }
        Message nextmsg;
        // Walks past every message due at or before elapse_time, so equal times keep their send
        // order. Example: with queued times 10, 20, 20, a new 20 lands after both 20s and before
        // anything later.
        for (nextmsg = firstTimeMessage; nextmsg.Next != null && nextmsg.Next.ElapsedTime <= elapse_time; nextmsg = nextmsg.Next) ;
        msg.Next = nextmsg.Next;
        nextmsg.Next = msg;
      }
    }

    protected void sendDelayed(Message msg, int pause_ms)
    {
      // Example: pause_ms 250 gives 2,500,000 ticks added to the current local time. A negative
      // pause yields a time already past, so the message runs on the next ProcessMessages pass.
      var elapse_pause = MILLISECOND_TICKS * pause_ms;
      sendAtTime(msg, DateTime.Now.Ticks + elapse_pause);
    }

    /// <summary>
    /// Each Send overload builds a pooled message from its arguments and queues it for the next
    /// ProcessMessages pass; from then on the handler recycles the message.
    /// </summary>
    public void Send(int what)
    {
      send(pool.Create(what));
    }

    public void Send(Func<Message, object> action)
    {
      send(pool.Create(action));
    }

    public void Send(int what, Func<Message, object> action)
    {
      send(pool.Create(what, action));
    }

    public void Send(int what, int arg1)
    {
      send(pool.Create(what, arg1));
    }

    public void Send(Func<Message, object> action, int arg1)
    {
      send(pool.Create(action, arg1));
    }

    public void Send(int what, Func<Message, object> action, int arg1)
    {
      send(pool.Create(what, action, arg1));
    }

    public void Send(int what, int arg1, int arg2)
    {
      send(pool.Create(what, arg1, arg2));
    }

    public void Send(Func<Message, object> action, int arg1, int arg2)
    {
      send(pool.Create(action, arg1, arg2));
    }

    public void Send(int what, Func<Message, object> action, int arg1, int arg2)
    {
      send(pool.Create(what, action, arg1, arg2));
    }

    public void Send(int what, int arg1, int arg2, object obj)
    {
      send(pool.Create(what, arg1, arg2, obj));
    }

    public void Send(Func<Message, object> action, int arg1, int arg2, object obj)
    {
      send(pool.Create(action, arg1, arg2, obj));
    }

    public void Send(int what, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      send(pool.Create(what, action, arg1, arg2, obj));
    }

    public void Send(int what, object obj)
    {
      send(pool.Create(what, obj));
    }

    public void Send(Func<Message, object> action, object obj)
    {
      send(pool.Create(action, obj));
    }

    public void Send(int what, Func<Message, object> action, object obj)
    {
      send(pool.Create(what, action, obj));
    }

    /// <summary>
    /// time_elapsed is an absolute DateTime.Now.Ticks value, not a duration; the SendDelayed
    /// overloads take a relative delay in milliseconds instead.
    /// </summary>
    public void SendAtTime(long time_elapsed, int what)
    {
      sendAtTime(pool.Create(what), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, Func<Message, object> action)
    {
      sendAtTime(pool.Create(action), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, Func<Message, object> action)
    {
      sendAtTime(pool.Create(what, action), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, int arg1)
    {
      sendAtTime(pool.Create(what, arg1), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1)
    {
      sendAtTime(pool.Create(action, arg1), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1)
    {
      sendAtTime(pool.Create(what, action, arg1), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, int arg1, int arg2)
    {
      sendAtTime(pool.Create(what, arg1, arg2), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1, int arg2)
    {
      sendAtTime(pool.Create(action, arg1, arg2), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1, int arg2)
    {
      sendAtTime(pool.Create(what, action, arg1, arg2), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, int arg1, int arg2, object obj)
    {
      sendAtTime(pool.Create(what, arg1, arg2, obj), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      sendAtTime(pool.Create(action, arg1, arg2, obj), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      sendAtTime(pool.Create(what, action, arg1, arg2, obj), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, object obj)
    {
      sendAtTime(pool.Create(what, obj), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, Func<Message, object> action, object obj)
    {
      sendAtTime(pool.Create(action, obj), time_elapsed);
    }

    public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, object obj)
    {
      sendAtTime(pool.Create(what, action, obj), time_elapsed);
    }

    /// <summary>
    /// pause_ms is relative to the moment of the call and is converted to an absolute tick value by
    /// sendDelayed.
    /// </summary>
    public void SendDelayed(int pause_ms, int what)
    {
      sendDelayed(pool.Create(what), pause_ms);
    }

    public void SendDelayed(int pause_ms, Func<Message, object> action)
    {
      sendDelayed(pool.Create(action), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, Func<Message, object> action)
    {
      sendDelayed(pool.Create(what, action), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, int arg1)
    {
      sendDelayed(pool.Create(what, arg1), pause_ms);
    }

    public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1)
    {
      sendDelayed(pool.Create(action, arg1), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1)
    {
      sendDelayed(pool.Create(what, action, arg1), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, int arg1, int arg2)
    {
      sendDelayed(pool.Create(what, arg1, arg2), pause_ms);
    }

    public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1, int arg2)
    {
      sendDelayed(pool.Create(action, arg1, arg2), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1, int arg2)
    {
      sendDelayed(pool.Create(what, action, arg1, arg2), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, int arg1, int arg2, object obj)
    {
      sendDelayed(pool.Create(what, arg1, arg2, obj), pause_ms);
    }

    public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      sendDelayed(pool.Create(action, arg1, arg2, obj), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      sendDelayed(pool.Create(what, action, arg1, arg2, obj), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, object obj)
    {
      sendDelayed(pool.Create(what, obj), pause_ms);
    }

    public void SendDelayed(int pause_ms, Func<Message, object> action, object obj)
    {
      sendDelayed(pool.Create(action, obj), pause_ms);
    }

    public void SendDelayed(int pause_ms, int what, Func<Message, object> action, object obj)
    {
      sendDelayed(pool.Create(what, action, obj), pause_ms);
    }

    /// <summary>
    /// Posts a message and blocks the calling thread, with no timeout, until the handler processes
    /// or removes it, then returns the value left in the result message's Obj. It must not be
    /// called from the thread that runs ProcessMessages, because that thread would then wait on a
    /// message only it can run.
    /// </summary>
    public object Invoke(int what)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what);
      msginvoke.Result = msg;
      object r;
      // The result message is locked before send, so the handler cannot pulse it early. DoMessage
      // and recycleRemoved must take the same lock to pulse, and they can get it only once
      // Monitor.Wait has released it, so the wake-up cannot be missed.
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      // Only the result message is recycled here; the posted message itself is recycled by
      // DoMessage or recycleRemoved.
      pool.Recycle(msg);
      return r;
    }

    /// <summary>
    /// Uses the same handshake as Invoke(int); the overloads differ only in the arguments passed to
    /// pool.Create.
    /// </summary>
    public object Invoke(int what, int arg1)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, arg1);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, int arg1, int arg2)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, arg1, arg2);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, int arg1, int arg2, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, arg1, arg2, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, Func<Message, object> action)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, action);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, Func<Message, object> action, int arg1)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, action, arg1);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, Func<Message, object> action, int arg1, int arg2)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, action, arg1, arg2);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, Func<Message, object> action, int arg1, int arg2, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, action, arg1, arg2, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(int what, Func<Message, object> action, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(what, action, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    /// <summary>
    /// Overloads taking an action have it run on the handler thread in place of MessageEvent, and
    /// its return value becomes the Invoke result.
    /// </summary>
    public object Invoke(Func<Message, object> action)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(action);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(Func<Message, object> action, int arg1)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(action, arg1);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(Func<Message, object> action, int arg1, int arg2)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(action, arg1, arg2);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(Func<Message, object> action, int arg1, int arg2, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(action, arg1, arg2, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    public object Invoke(Func<Message, object> action, object obj)
    {
      Message msg = pool.Create();
      Message msginvoke = pool.Create(action, obj);
      msginvoke.Result = msg;
      object r;
      lock (msg)
      {
        send(msginvoke);
        Monitor.Wait(msg);
      }
      r = msg.Obj;
      pool.Recycle(msg);
      return r;
    }

    /// <summary>
    /// Predicate used by Remove and IsWaiting; returning true selects a message.
    /// </summary>
    public delegate bool MessageComparator(Message msg);

    /// <summary>
    /// Deletes every message with the given What from both lists and recycles each one, waking any
    /// Invoke caller waiting on it. The immediate list is pruned from the head first, then by
    /// unlinking successors, keeping lastMessage on the final survivor.
    /// </summary>
    public void Remove(int what)
    {
      lock (this)
      {
        Message msg;
        Message current = firstMessage;
        // remove from the head of list
        while ((current != null) && (current.What == what))
        {
          msg = current;
          current = current.Next;
          recycleRemoved(msg);
        }
        firstMessage = current;
        if (current == null)
          lastMessage = null;
        else
        {
          // A single surviving message is already the tail, and the loop below would not run to
          // set it.
          if (current.Next == null)
            lastMessage = current;
          while (current.Next != null)
          {
            if (current.Next.What == what)
            {
              msg = current.Next;
              current.Next = current.Next.Next;
              // Unlinking the old tail moves the tail back to current.
              if (current.Next == null)
                lastMessage = current;
              recycleRemoved(msg);
            }
            else
              current = current.Next;
          }
        }
        msg = firstTimeMessage;
        if (msg != null)
        {
          while ((msg != null) && (msg.What == what))
          {
            Message delmsg = msg;
            msg = msg.Next;
            recycleRemoved(delmsg);
          }
          // changeWaitTime is reported only when the timed head changed and a message remains; if
          // the timed list empties, no call is made here.
          if (msg != firstTimeMessage)
          {
            firstTimeMessage = msg;
            if (msg != null)
              changeWaitTime(msg.ElapsedTime);
          }
          if (msg != null)
          {
            // Removals after the head never change the earliest due time, so no changeWaitTime
            // call is needed for them.
            while (msg.Next != null)
            {
              if (msg.Next.What == what)
              {
                Message delmsg = msg.Next;
                msg.Next = msg.Next.Next;
                recycleRemoved(delmsg);
              }
              else
                msg = msg.Next;
            }
          }
        }
      }
    }

    /// <summary>
    /// Same traversal as Remove(int), with the predicate deciding which messages go. compare runs
    /// while lock (this) is held, so other senders are blocked until each call returns.
    /// </summary>
    public void Remove(MessageComparator compare)
    {
      lock (this)
      {
        Message msg;
        Message current = firstMessage;
        // remove from the head of list
        while ((current != null) && compare(current))
        {
          msg = current;
          current = current.Next;
          recycleRemoved(msg);
        }
        firstMessage = current;
        if (current == null)
          lastMessage = null;
        else
        {
          if (current.Next == null)
            lastMessage = current;
          while (current.Next != null)
          {
            if (compare(current.Next))
            {
              msg = current.Next;
              current.Next = current.Next.Next;
              if (current.Next == null)
                lastMessage = current;
              recycleRemoved(msg);
            }
            else
              current = current.Next;
          }
        }
        msg = firstTimeMessage;
        if (msg != null)
        {
          while ((msg != null) && compare(msg))
          {
            Message delmsg = msg;
            msg = msg.Next;
            recycleRemoved(delmsg);
          }
          if (msg != firstTimeMessage)
          {
            firstTimeMessage = msg;
            if (msg != null)
              changeWaitTime(msg.ElapsedTime);
          }
          if (msg != null)
          {
            while (msg.Next != null)
            {
              if (compare(msg.Next))
              {
                Message delmsg = msg.Next;
                msg.Next = msg.Next.Next;
                recycleRemoved(delmsg);
              }
              else
                msg = msg.Next;
            }
          }
        }
      }
    }

    /// <summary>
    /// Recycles a removed message; an Invoke caller waiting on it wakes and receives null.
    /// </summary>
    private void recycleRemoved(Message msg)
    {
      Message resmsg = msg.Result;
      if (resmsg != null)
        lock (resmsg)
          Monitor.Pulse(resmsg);
      pool.Recycle(msg);
    }

    public void Remove(object obj)
    {
      // Matches by reference equality on Obj, since both sides are typed object; a null obj
      // removes every message whose Obj is null.
      Remove(message => message.Obj == obj);
    }

    /// <summary>
    /// Scans the immediate list, then the timed list, under the lock; the answer can be stale as
    /// soon as the lock is released. A message currently running in DoMessage is in neither list,
    /// so it does not count.
    /// </summary>
    public bool IsWaiting(int what)
    {
      lock (this)
      {
        Message msg = firstMessage;
        while (msg != null)
        {
          if (msg.What == what)
            return true;
          msg = msg.Next;
        }
        msg = firstTimeMessage;
        while (msg != null)
        {
          if (msg.What == what)
            return true;
          msg = msg.Next;
        }
      }
      return false;
    }

    public bool IsWaiting(MessageComparator compare)
    {
      lock (this)
      {
        Message msg = firstMessage;
        while (msg != null)
        {
          if (compare(msg))
            return true;
          msg = msg.Next;
        }
        msg = firstTimeMessage;
        while (msg != null)
        {
          if (compare(msg))
            return true;
          msg = msg.Next;
        }
      }
      return false;
    }

    public bool IsWaiting(object obj)
    {
      return IsWaiting(message => message.Obj == obj);
    }
    #endregion

    /// <summary>
    /// Milliseconds until the earliest timed message is due. It is -1 when no timed message exists,
    /// and also when the remaining time does not fit in an int. It is 0 when the message is due
    /// within the next millisecond or is overdue. Example: 25,000 ticks left gives 25,000 / 10,000
    /// = 2 ms, truncated.
    /// </summary>
    protected int NextTimeout
    {
      get
      {
        int pause_timeout = -1;
        lock (this)
        {
          if (firstTimeMessage != null)
          {
            long now = DateTime.Now.Ticks;
            long pause_result = (firstTimeMessage.ElapsedTime - now) / MILLISECOND_TICKS;
            if (pause_result < 1L)
            {
              pause_timeout = 0;
              return pause_timeout;
            }
            if (pause_result < int.MaxValue)
              pause_timeout = (int)pause_result;
          }
        }
        return pause_timeout;
      }
    }

    /// <summary>
    /// Must be entered with lock (this) held, as ProcessMessages does. It releases the lock while
    /// the message runs so senders are not blocked, and the finally re-enters it on every path,
    /// including exceptions, so the caller's Monitor.Exit stays balanced.
    /// </summary>
    private void DoMessage(Message msg)
    {
      object res = null;
      if (msg.PendingHandler != this)
        throw MessageNotPendingException();
      // Clearing PendingHandler marks the message as no longer queued before its body runs.
      msg.PendingHandler = null;
      Monitor.Exit(this);
      try
      {
        // A message's own RunAction takes precedence over the shared MessageEvent; with neither
        // set, the result stays null.
        if (msg.RunAction != null)
          res = msg.RunAction(msg);
        else if (MessageEvent != null)
          res = MessageEvent(msg);
      }
      catch (ThreadAbortException aex)
      {
        // ThreadAbortException and HandlerException bypass ExceptionEvent and propagate out to the
        // caller of ProcessMessages.
        throw aex;
      }
      catch (HandlerException hex)
      {
        throw hex;
      }
      catch (Exception ex)
      {
        // Other exceptions go to ExceptionEvent if one is attached. The return still runs the
        // finally, so an Invoke caller is woken with a null result. Without a subscriber, the
        // exception is rethrown.
        if (ExceptionEvent != null)
          ExceptionEvent(ex, msg);
        else throw;
        return;
      }
      finally
      {
        // Runs on success and failure alike: any waiting Invoke caller is pulsed, then the message
        // goes back to the pool.
        Message resmsg = msg.Result;
        if (resmsg != null)
          lock (resmsg)
          {
            resmsg.Obj = res;
            Monitor.Pulse(resmsg);
          }
        pool.Recycle(msg);
        Monitor.Enter(this);
      }
    }

    public delegate object MessageHandler(Message msg);
    public delegate void ExceptionHandler(Exception exception, Message msg);

    /// <summary>
    /// Default handler for messages without a RunAction; its return value is handed back to Invoke
    /// callers.
    /// </summary>
    public MessageHandler MessageEvent;
    /// <summary>
    /// Receives exceptions thrown while a message runs; when it is null, those exceptions escape
    /// ProcessMessages.
    /// </summary>
    public ExceptionHandler ExceptionEvent;
    
    /// <summary>
    /// A method the handler repeatedly calls to execute outstanding work on the Thread of this handler
    /// </summary>
    protected void ProcessMessages()
    {
      // The lock is held only for list manipulation; DoMessage drops it around each message body.
      Monitor.Enter(this);
      try
      {
        bool recalculate_wait = false;
        if (firstTimeMessage != null)
        {
          // The clock is read once, so a timed message that becomes due while earlier ones run
          // waits for the next call.
          long ticks = DateTime.Now.Ticks;
          // The head is reread on each pass because another thread may insert an earlier message
          // while DoMessage has the lock released.
          while (firstTimeMessage != null && firstTimeMessage.ElapsedTime <= ticks)
          {
            Message msg = firstTimeMessage;
            firstTimeMessage = msg.Next;
            DoMessage(msg);
            recalculate_wait = true;
          }
          if (recalculate_wait)
            changeWaitTime(firstTimeMessage == null ? 0L : firstTimeMessage.ElapsedTime);
        }
        // The immediate list is drained completely, including messages posted by other threads or
        // by actions during this pass, because each iteration rereads firstMessage.
        while (firstMessage != null)
        {
          Message msg = firstMessage;
          firstMessage = msg.Next;
          // Taking the last node empties the list, so the tail is cleared before DoMessage
          // releases the lock; a concurrent send then starts a fresh list.
          if (msg.Next == null)
            lastMessage = null;
          DoMessage(msg);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
  }
}
