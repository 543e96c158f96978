/*
 * Checks that AppLib.Init reads the Communication.Log setting from tests/App.config. The names are
 * split at the comma, the semicolon and the tab, "#12" also sets the logged address to 12, and
 * CanLog is true when any given name is in the set.
 */
using System.Collections.Generic;
using AppLib.Lib.Comm;
using Xunit;

namespace Tests.AppLib
{
  /// <summary>
  /// Tests in the same xUnit collection never run in parallel, which matters because this one
  /// changes static Communication state.
  /// </summary>
  [Collection("Log")]
  public class AppLibInitTests
  {
    [Fact]
    public void InitReadsTheCommunicationLogSetting()
    {
      // tests/App.config: Communication.Log = "TestLogA, #12;TestLogB	#x"
      try
      {
        global::AppLib.AppLib.Init();
        Assert.True(Communication.CommunicationLog.SetEquals(new[] { "TestLogA", "#12", "TestLogB", "#x" }));
        Assert.Equal(12, Communication.CommunicationLog_Address);
        Assert.True(Communication.CanLog(new[] { "Other", "TestLogB" }));
      }
      finally
      {
        // Puts the static settings back to an empty set and address -1, so the following tests
        // start from that state.
        Communication.CommunicationLog = new SortedSet<string>();
        Communication.CommunicationLog_Address = -1;
      }
    }
  }
}
