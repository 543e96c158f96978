/*
 * Runs one ordering and shutdown check against four Handler kinds from UtilsLib.ThreadTools, then
 * tests ManualHandler, YieldEvent and SmallLock on their own. Create builds each kind. A
 * ThisThreadHandler gets a background thread running HandleMessages, and any exception escaping
 * that loop is collected so the test can require none. The probe subclasses expose processThread,
 * so the test can wait until the pool and task handlers have left their last pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UtilsLib.ThreadTools;
using Xunit;

namespace Tests.UtilsLib
{
  public class HandlerTests
  {
    // The pool handlers' thread in the middle of a pass, seen from a subclass.
    class PoolProbe : ThreadPoolHandler { public Thread Busy { get { return processThread; } } }
    class TaskProbe : TaskHandler { public Thread Busy { get { return processThread; } } }

    static HandlerTests()
    {
      // xunit runs tests on pool threads, and they block; with 2 cores the pool grows only about
      // every half second, which would delay the handlers' own pool work.
      ThreadPool.SetMinThreads(16, 16);
    }

    static Handler Create(string kind, List<Exception> escaped)
    {
      switch(kind)
      {
      case "Thread": return new ThreadHandler();
      case "Pool": return new PoolProbe();
      case "Task": return new TaskProbe();
      }
      // HandleMessages runs on the thread started here. The empty Invoke blocks until that loop
      // has handled a message, so the handler is running before it is returned.
      var h = new ThisThreadHandler();
      new Thread(() => { try { h.HandleMessages(); } catch(Exception ex) { lock(escaped) escaped.Add(ex); } }) { IsBackground = true }.Start();
      h.Invoke(m => null);
      return h;
    }

    [Theory]
    [InlineData("Thread")]
    [InlineData("Pool")]
    [InlineData("Task")]
    [InlineData("ThisThread")]
    public void RunsMessagesInOrderAndShutsDownPromptly(string kind)
    {
      var escaped = new List<Exception>();
      Handler h = Create(kind, escaped);
      var order = new List<string>();
      var done = new ManualResetEventSlim();
      Func<string, Func<Message, object>> note = s => m => { lock(order) order.Add(s); if(s == "late") done.Set(); return null; };
      // While the handler is held in the first message, the others queue up whatever the timing.
      var entered = new ManualResetEventSlim();
      var gate = new ManualResetEventSlim();
      h.Send(m => { entered.Set(); gate.Wait(); return null; });
      Assert.True(entered.Wait(2000));
      // "late" is due in 60 ms and "mid" in 30 ms, by absolute ticks. "removed" is due in 40 ms
      // with What 7.
      h.SendDelayed(60, note("late"));
      h.SendAtTime(DateTime.Now.Ticks + 30 * Handler.MILLISECOND_TICKS, note("mid"));
      h.SendDelayed(40, 7, note("removed"));
      // Removed before it could run, so it is no longer waiting.
      h.Remove(7);
      Assert.False(h.IsWaiting(7));
      // A plain Send runs before the timed messages, which gives the order now, mid, late.
      h.Send(note("now"));
      gate.Set();
      // MessageEvent handles messages sent without a delegate, so Invoke(21) returns 21 * 2. A
      // delegate passed to Invoke gets Arg1 and Arg2.
      h.MessageEvent = m => m.What * 2;
      Assert.Equal(10, (int)h.Invoke(m => m.Arg1 + m.Arg2, 4, 6));
      Assert.Equal(42, (int)h.Invoke(21));
      Assert.True(done.Wait(2000));
      Assert.Equal(new[] { "now", "mid", "late" }, order);

      // Still busy when the shutdown starts: its message waits in the queue.
      h.Send(m => { Thread.Sleep(100); return null; });
      var sw = Stopwatch.StartNew();
      // Shutdown returns whether the handler stopped within 2000 ms. Finishing in under a second
      // shows it doesn't wait out its whole limit.
      Assert.True(h.Shutdown(2000));
      Assert.InRange(sw.ElapsedMilliseconds, 0, 1000);
      Assert.Empty(escaped);
      // The pool and task handlers must clear processThread within a second. For the other kinds
      // both casts give null, and the check passes at once.
      Assert.True(SpinWait.SpinUntil(() => (h as PoolProbe)?.Busy == null && (h as TaskProbe)?.Busy == null, 1000));
      // An idle handler shuts down too.
      Assert.True(Create(kind, escaped).Shutdown(2000));
    }

    [Fact]
    public void ManualHandlerRunsOnDoMessages()
    {
      var h = new ManualHandler();
      var seen = new List<int>();
      h.MessageEvent = m => { seen.Add(m.What); return null; };
      object invoked = 0;
      var caller = new Thread(() => { invoked = h.Invoke(1); });
      caller.Start();
      // Waits until the caller's Invoke(1) is queued, so the Remove(1) below catches it.
      Assert.True(SpinWait.SpinUntil(() => h.IsWaiting(1), 1000));
      h.Send(1);
      h.Send(2);
      h.Send(1);
      // A negative delay sets a time already past, earlier than the plain sends, so 5 runs before
      // 2. 9, a minute away, stays queued.
      h.SendDelayed(-10, 5);
      h.SendDelayed(60000, 9);
      // Takes out every message with What 1: both sent copies and the waiting Invoke.
      h.Remove(1);
      // The Invoke whose message was removed wakes with no result.
      Assert.True(caller.Join(1000));
      Assert.Null(invoked);
      h.Send(3);
      h.DoMessages();
      Assert.Equal(new[] { 5, 2, 3 }, seen);
      // GetMessage hands back the waiting message even before its time, then null once the queue
      // is empty.
      Assert.Equal(9, h.GetMessage().What);
      Assert.Null(h.GetMessage());
      var sw = Stopwatch.StartNew();
      h.Dispose();
      Assert.InRange(sw.ElapsedMilliseconds, 0, 500);
    }

    [Fact]
    public void YieldEventWakesItsWaiter()
    {
      // Unset, Wait(50) times out after about 50 ms. Set from another thread wakes a wait early.
      var ev = new YieldEvent();
      var sw = Stopwatch.StartNew();
      ev.Wait(50);
      Assert.InRange(sw.ElapsedMilliseconds, 40, 1000);
      new Thread(() => { Thread.Sleep(50); ev.Set(); }).Start();
      sw.Restart();
      ev.Wait(5000);
      Assert.InRange(sw.ElapsedMilliseconds, 40, 2000);
      // Still set, so this returns at once. Reset makes the next wait time out again.
      ev.Wait();
      ev.Reset();
      sw.Restart();
      ev.Wait(50);
      Assert.InRange(sw.ElapsedMilliseconds, 40, 1000);
    }

    [Fact]
    public void SmallLockHoldsOneOwner()
    {
      // Ownership goes through an int token. A successful TryLock sets the token, since Unlock(b)
      // with b still 0 fails. TryLock with a token that already holds the lock throws. Lock blocks
      // until the owner unlocks.
      var l = new SmallLock();
      int a = 0, b = 0, c = 0;
      Assert.True(l.TryLock(ref a));
      Assert.False(l.TryLock(ref b));
      Assert.False(l.Unlock(b));
      Assert.Throws<ArgumentException>(() => l.TryLock(ref a));
      var t = new Thread(() => { l.Lock(ref c); l.Unlock(c); });
      t.Start();
      Assert.False(t.Join(50));
      Assert.True(l.Unlock(a));
      Assert.True(t.Join(1000));
    }
  }
}
