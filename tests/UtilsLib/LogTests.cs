/*
 * Tests the static Log. It checks which providers get a write under LogMode and SpecialLogMode,
 * how DebugAssert treats an exception, and LogToFile's move of an oversized file to .bak. It also
 * checks the start-up Lib.Init does from settings. WithLog swaps in capturing providers and modes
 * and restores the old ones, and the Log collection keeps these tests from running alongside
 * others that change that state. The start-up test emits a small program whose entry point calls
 * LogStartProgram.Main and runs it in its own AppDomain and config file. The results come back
 * through domain data and the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using UtilsLib;
using Xunit;

namespace Tests.UtilsLib
{
  /// <summary>Tests that change the static Log state; others that do so join this collection.</summary>
  [Collection("Log")]
  public class LogTests
  {
    internal class Capture : LogInterface
    {
      /// <summary>
      /// The list is locked on each write, since Log may call providers from other threads.
      /// </summary>
      public List<string> Lines = new List<string>();
      public void Write(LogType type, string text) { lock(Lines) Lines.Add(text); }
      public void Flush() {}
      public void Close() {}
    }

    internal static void WithLog(LogType mode, LogType special_mode, Action<Capture, Capture> test)
    {
      // Saved here and restored in finally, so a failing assert doesn't leave the captures
      // installed for later tests.
      LogType m = Log.LogMode, sm = Log.SpecialLogMode;
      List<LogInterface> p = Log.LogProvider, sp = Log.SpecialLogProvider;
      Capture main = new Capture(), special = new Capture();
      try
      {
        Log.LogProvider = new List<LogInterface> { main };
        Log.SpecialLogProvider = new List<LogInterface> { special };
        Log.LogMode = mode;
        Log.SpecialLogMode = special_mode;
        test(main, special);
      }
      finally
      {
        Log.LogMode = m; Log.SpecialLogMode = sm;
        Log.LogProvider = p; Log.SpecialLogProvider = sp;
      }
    }

    [Fact]
    public void WriteGoesToTheProvidersWhoseModeHoldsTheType()
    {
      WithLog(LogType.Level_Normal, LogType.Verbose, (main, special) =>
      {
        Log.Write(LogType.Normal, "n {0}", 1);
        Log.Write(LogType.COMM_TX, "tx");
        Log.Write(LogType.Verbose, "v");
        Log.Write(LogType.Detail, "d");
        Log.Write(new InvalidOperationException("boom"));
        // Level_Normal takes Normal, COMM_TX and the exception, but not Verbose or Detail. The
        // special provider, in mode Verbose, gets only the Verbose line.
        Assert.Equal(3, main.Lines.Count);
        // Lines carry a leading part before the text, so only their ends are matched.
        Assert.EndsWith(" n 1", main.Lines[0]);
        // COMM_TX text is prefixed with "S:", and an exception is written as "EX:" and its
        // message.
        Assert.EndsWith(" S:tx", main.Lines[1]);
        Assert.Contains(" EX:boom", main.Lines[2]);
        Assert.Single(special.Lines);
        Assert.EndsWith(" v", special.Lines[0]);
      });
    }

    [Fact]
    public void DebugAssertOfExceptionFollowsTheAssertMode()
    {
      WithLog(LogType.Exception, LogType.Level_None, (main, special) =>
      {
        // With these two modes, DebugAssert of an exception writes nothing to the main provider,
        // though its mode includes Exception.
        Log.DebugAssert(new InvalidOperationException("not asserted"));
        Assert.Empty(main.Lines);
      });
    }

    [Fact]
    public void LogToFileMovesAnOversizedFileToBak()
    {
      string dir = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      try
      {
        string path = Path.Combine(dir, "t.log"), bak = Path.Combine(dir, "t.bak");
        // LastTest at long.MinValue makes the next Write test the size first. Between tests the
        // size isn't checked, so "same hour" goes into a file already at the 10-byte limit.
        var f = new LogToFile(path) { MaxFileSize = 10, LastTest = long.MinValue };
        f.Write(LogType.Normal, "0123456789");
        f.Write(LogType.Normal, "same hour");
        Assert.False(File.Exists(bak));
        f.LastTest = long.MinValue;
        // The size test runs before the line is written: the full file moves to t.bak, and "next"
        // starts a new one.
        f.Write(LogType.Normal, "next");
        Assert.Equal("0123456789\r\nsame hour\r\n", File.ReadAllText(bak));
        Assert.Equal("next\r\n", File.ReadAllText(path));
        f.Write(LogType.Normal, "0123456789");
        f.LastTest = long.MinValue;
        // A second move replaces the earlier t.bak, so only one backup is kept.
        f.Write(LogType.Normal, "last");
        Assert.Equal("next\r\n0123456789\r\n", File.ReadAllText(bak));
        Assert.Equal("last\r\n", File.ReadAllText(path));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void StartsFromSettings()
    {
      string dir = Path.Combine(Path.GetTempPath(), "logstart" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      try
      {
        // A program (the entry assembly that GlobalString.ExeDir needs) calling LogStartProgram.Main.
        AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Prog"), AssemblyBuilderAccess.Save, dir);
        TypeBuilder tb = ab.DefineDynamicModule("Prog", "Prog.exe").DefineType("Program");
        MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
        ILGenerator il = main.GetILGenerator();
        il.Emit(OpCodes.Call, typeof(LogStartProgram).GetMethod("Main"));
        il.Emit(OpCodes.Ret);
        tb.CreateType();
        ab.SetEntryPoint(main);
        ab.Save("Prog.exe");

        string log = Path.Combine(dir, "start.log"), config = Path.Combine(dir, "Prog.exe.config");
        // Settings for Lib.Init: logging to start.log, mode normal, verbose and exception,
        // Log.Exceptions true and a 77-byte size limit.
        File.WriteAllText(config, "<configuration><appSettings>"
          + "<add key='Log.To' value='file'/><add key='Log.File' value='" + log + "'/>"
          + "<add key='Log.Mode' value='normal, verbose, exception'/><add key='Log.Exceptions' value='true'/>"
          + "<add key='Log.File.MaxSize' value='77'/></appSettings></configuration>");
        // The domain keeps this test's base directory so it can load the libraries, and takes
        // Prog.exe.config as its configuration.
        AppDomain d = AppDomain.CreateDomain("Prog", null,
          new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
          d.ExecuteAssembly(Path.Combine(dir, "Prog.exe"));
          // Values set by the program: the mode parsed from the comma list, one provider, its size
          // limit, and the [$ExeDir a b.txt] path under the program's directory.
          Assert.Equal(LogType.Normal | LogType.Verbose | LogType.Exception, d.GetData("mode"));
          Assert.Equal(1, d.GetData("providers"));
          Assert.Equal(77L, d.GetData("max"));
          Assert.Equal(dir + "\\a\\b.txt", d.GetData("exedir"));
        }
        finally
        {
          AppDomain.Unload(d);
        }
        // Detail isn't in the configured mode, so only its line is missing; the unobserved task
        // exception reached the log too.
        string text = File.ReadAllText(log);
        Assert.Contains("verbose line", text);
        Assert.Contains("unobserved line", text);
        Assert.DoesNotContain("detail line", text);
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }
  }

  /// <summary>The program of LogTests.StartsFromSettings, run in a domain of its own with its settings.</summary>
  public static class LogStartProgram
  {
    public static void Main()
    {
      // Lib.Init reads this domain's settings, so the writes below already go to start.log.
      Lib.Init();
      Log.Write(LogType.Verbose, "verbose line");
      Log.Write(LogType.Detail, "detail line");
      // Mono raises no first-chance event; an unobserved task exception is logged as well.
      FaultedTask();
      // Repeated collections and finalizer runs let the faulted task be finalized, which raises
      // the unobserved task exception that the log records.
      for(int i = 0; i < 5; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
      AppDomain d = AppDomain.CurrentDomain;
      d.SetData("mode", Log.LogMode);
      d.SetData("providers", Log.LogProvider.Count);
      d.SetData("max", ((LogToFile)Log.LogProvider[0]).MaxFileSize);
      d.SetData("exedir", GlobalString.Format("[$ExeDir a b.txt]"));
      Lib.Exit();
    }

    static void FaultedTask()
    {
      // The task lives only in this local, so after the method returns nothing refers to it and
      // Main's collections can finalize it.
      var t = Task.Factory.StartNew(() => { throw new InvalidOperationException("unobserved line"); });
      while(!t.IsCompleted) Thread.Sleep(1);
    }
  }
}
