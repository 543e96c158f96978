using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace UtilsLib
{
  public static class ExceptionUtils
  {
    static bool started;
    [ThreadStatic] static bool writing;

    /// <summary>
    /// From now on unhandled, first-chance and unobserved task exceptions are written to the log.
    /// </summary>
    public static void Exceptions_StartLog()
    {
      if(started) return;
      started = true;
      AppDomain.CurrentDomain.UnhandledException += (s, e) => Write(e.ExceptionObject as Exception);
      AppDomain.CurrentDomain.FirstChanceException += (s, e) => Write(e.Exception);
      TaskScheduler.UnobservedTaskException += (s, e) => Write(e.Exception);
    }

    static void Write(Exception ex)
    {
      // Writing may itself raise a first-chance exception; that one is not logged again.
      if(ex == null || writing) return;
      try
      {
        writing = true;
        Log.Write(ex);
      }
      finally
      {
        writing = false;
      }
    }
  }
}
