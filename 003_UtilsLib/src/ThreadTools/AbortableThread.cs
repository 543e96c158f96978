using System;
using System.Threading;

namespace UtilsLib
{
  public static class AbortableThread
  {
    /// <summary>Thread.Sleep that an interrupt or abort may end.</summary>
    public static void Sleep(int ms)
    {
      Thread.Sleep(ms);
    }

    /// <summary>
    /// Returns at once. On another thread: interrupts t, waits interrupt_ms for it to end, aborts it
    /// if it is still alive, waits abort_ms, then pulses signal. A signal of the handlers'
    /// Tuple&lt;int,Action&lt;bool&gt;&gt; is also told whether the thread ended.
    /// </summary>
    public static void AsyncThreadAbort(Thread t, int interrupt_ms, int abort_ms, object signal)
    {
      ThreadPool.QueueUserWorkItem(_ =>
      {
        bool ended = false;
        try
        {
          t.Interrupt();
          ended = t.Join(interrupt_ms);
          if(!ended)
          {
            t.Abort();
            ended = t.Join(abort_ms);
          }
        }
        catch(Exception ex)
        {
          Log.Write(ex);
        }

        if(signal != null)
        {
          lock(signal)
          {
            Tuple<int,Action<bool>> sh = signal as Tuple<int,Action<bool>>;
            if(sh != null) sh.Item2(ended);
            Monitor.PulseAll(signal);
          }
        }
      });
    }
  }
}
