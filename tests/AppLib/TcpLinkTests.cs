/*
 * Tests the TCP transport behind Communication with real loopback sockets. The client tests cover
 * byte exchange, reconnecting, Dispose, and asynchronous delivery of data followed by the close.
 * The server tests check that an accepted link is handed to AcceptEvent, that the link is logged,
 * and that a client whose handler throws is closed. TaskProvider replaces the socket where the
 * background receive task itself is under test. Two tests run in separate AppDomains so that
 * provider registration and app settings start fresh there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppLib.Lib.Comm;
using UtilsLib;
using Xunit;

namespace Tests.AppLib
{
  [Collection("Log")]
  public class TcpLinkTests
  {
    /// <summary>
    /// A provider that is always connected and has no receive of its own, so Communication
    /// receives from it with its task; each Receive calls OnReceive.
    /// </summary>
    class TaskProvider : ICommProvider
    {
      /// <summary>
      /// Called on every Receive; each test sets it to throw, block or return null.
      /// </summary>
      public Func<byte[]> OnReceive;
      public CommTimeout Timeouts { get; set; } = new CommTimeout();
      public ICommProvider Interface { get { return this; } }
      public bool IsConnected { get { return true; } }
      public int Ready { get { return 0; } }
      public bool AsyncReceiveSupport { get { return false; } }
      public bool AsyncReceive { get; set; }
      public string[] LogNames { get { return new string[0]; } }
      public bool SetParameters(StringUtils.ConfigParams cfg_par) { return true; }
      public byte[] Receive(double timeout) { return OnReceive(); }
      public void Transmit(byte[] buffer, int size, double timeout) { }
      public void Purge(PurgeMode mode) { }
      public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state) { }
      public bool Connect() { return true; }
      public bool Disconnect() { return true; }
      public bool Close() { return true; }
      public void Dispose() { }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, and binding to loopback keeps the listener local.
    /// </summary>
    static TcpListener Listen()
    {
      TcpListener l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      return l;
    }

    static int PortOf(TcpListener l)
    {
      return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// A single Receive may return fewer bytes than asked for, so the loop collects until n arrive.
    /// A return of 0 means the link closed and fails the test.
    /// </summary>
    static byte[] ReadExactly(Socket s, int n)
    {
      byte[] b = new byte[n];
      s.ReceiveTimeout = 5000;
      for(int got = 0; got < n; )
      {
        int r = s.Receive(b, got, n - got, SocketFlags.None);
        Assert.True(r > 0);
        got += r;
      }
      return b;
    }

    [Fact]
    public void ClientExchangesBytesAndConnectsAgainAfterDisconnect()
    {
      TcpListener listener = Listen();
      try
      {
        Communication comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + PortOf(listener));
        // Two rounds show that the same Communication connects again after Disconnect.
        for(int round = 0; round < 2; round++)
        {
          Assert.True(comm.Connect());
          Assert.True(comm.IsConnected);
          using(Socket peer = listener.AcceptSocket())
          {
            // Only the first 3 bytes of the 4-byte buffer are sent, because size bounds the
            // transmit.
            comm.Transmit(new byte[] { 1, 2, 3, 4 }, 3, 1.0);
            Assert.Equal(new byte[] { 1, 2, 3 }, ReadExactly(peer, 3));

            peer.Send(new byte[] { 10, 11 });
            // The two bytes are read one at a time; Ready counts the bytes still buffered, so it
            // goes from 1 to 0.
            Assert.Equal(10, comm.ReceiveByte(2.0));
            Assert.Equal(1, comm.Ready);
            Assert.Equal(11, comm.ReceiveByte(2.0));
            Assert.Equal(0, comm.Ready);
            // With nothing buffered, ReceiveByte returns -1 once its 0.1 s timeout runs out.
            Assert.Equal(-1, comm.ReceiveByte(0.1));

            peer.Send(new byte[] { 20, 21, 22 });
            Assert.Equal(new byte[] { 20, 21, 22 }, comm.Receive(2.0));
          }
          Assert.True(comm.Disconnect());
          Assert.False(comm.IsConnected);
        }
        Assert.True(comm.Connect());
        // After Dispose the link reports not connected and Receive returns null instead of
        // throwing.
        comm.Dispose();
        Assert.False(comm.IsConnected);
        Assert.Null(comm.Receive(0.1));
      }
      finally
      {
        listener.Stop();
      }
    }

    [Fact]
    public void ServerHandsOverTheAcceptedLinkThatExchangesBytesAndIsLogged()
    {
      // A listener is opened and stopped only to find a free port for the server to bind.
      TcpListener probe = Listen();
      int port = PortOf(probe);
      probe.Stop();

      BlockingCollection<ICommProvider> accepted = new BlockingCollection<ICommProvider>();
      Tests.UtilsLib.LogTests.WithLog(LogType.Level_Normal, LogType.Fatal, (log, special) =>
      {
        // An accepted link has no Server, so only its class name can turn its log on.
        Communication.CommunicationLog = new SortedSet<string> { "CommTcpClient" };
        try
        {
          using(CommTcpServer server = new CommTcpServer(port) { ServerAddress = IPAddress.Loopback })
          {
            // Returning true tells the server the handler accepted the link; the test then owns
            // and disposes it.
            server.AcceptEvent = client => { accepted.Add(client); return true; };
            Assert.True(server.Start());
            // A second Start on a running server returns false.
            Assert.False(server.Start());
            using(Communication comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + port))
            {
              Assert.True(comm.Connect());
              ICommProvider link;
              Assert.True(accepted.TryTake(out link, 5000));
              using(link)
              {
                Assert.True(link.IsConnected);
                link.Transmit(new byte[] { 5, 6 }, 2, 1.0);
                Assert.Equal(new byte[] { 5, 6 }, comm.Receive(2.0));
                comm.Transmit(new byte[] { 7 }, 1, 1.0);
                Assert.Equal(new byte[] { 7 }, link.Receive(2.0));
              }
            }
          }
        }
        finally
        {
          // The log set is emptied again in finally so that later tests do not log their TCP
          // clients.
          Communication.CommunicationLog = new SortedSet<string>();
        }
        // Other tests' TCP clients may log at the same time.
        lock(log.Lines)
        {
          // Sent bytes are logged with "S:" and received ones with "R:", each as hex after the
          // class name.
          Assert.Contains(log.Lines, l => l.Contains("S:CommTcpClient 05 06"));
          Assert.Contains(log.Lines, l => l.Contains("R:CommTcpClient 07"));
        }
      });
    }

    [Fact]
    public void ServerClosesTheClientWhoseHandlerThrowsAndAcceptsTheNext()
    {
      TcpListener probe = Listen();
      int port = PortOf(probe);
      probe.Stop();

      BlockingCollection<ICommProvider> accepted = new BlockingCollection<ICommProvider>();
      int calls = 0;
      using(CommTcpServer server = new CommTcpServer(port) { ServerAddress = IPAddress.Loopback })
      {
        server.AcceptEvent = client =>
        {
          // Only the first accepted client makes the handler throw; later clients are queued as
          // usual.
          if(Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("handler failed");
          accepted.Add(client);
          return true;
        };
        Assert.True(server.Start());
        using(Socket first = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
          first.Connect(IPAddress.Loopback, port);
          first.ReceiveTimeout = 5000;
          // The server closes the client whose handler threw, so Receive returns 0 within the 5 s
          // timeout.
          Assert.Equal(0, first.Receive(new byte[1]));
        }
        using(Communication comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + port))
        {
          // The server must still accept after the failed handler, so this second client reaches
          // the queue.
          Assert.True(comm.Connect());
          ICommProvider link;
          Assert.True(accepted.TryTake(out link, 5000));
          link.Dispose();
        }
      }
    }

    [Fact]
    public void AsyncReceiveHandsTheDataAndThenTheCloseToTheHandler()
    {
      TcpListener listener = Listen();
      try
      {
        BlockingCollection<byte[]> got = new BlockingCollection<byte[]>();
        object state = new object();
        object seen = null;
        using(Communication comm = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=" + PortOf(listener)))
        {
          // A null buffer marks the end of the link and is queued as an empty array. The handler
          // also records the state object it was given.
          comm.SetAsyncReceiveHandler((buffer, count, st) =>
          {
            seen = st;
            got.Add(buffer == null ? new byte[0] : buffer.SubArray(0, count));
          }, state);
          // AsyncReceive is switched on before Connect, and it is allowed at that point.
          comm.AsyncReceive = true;
          Assert.True(comm.AsyncReceive);
          Assert.True(comm.Connect());
          // Once connected, switching asynchronous receive off throws and leaves it on.
          Assert.Throws<InvalidOperationException>(() => comm.AsyncReceive = false);
          Assert.True(comm.AsyncReceive);
          using(Socket peer = listener.AcceptSocket())
          {
            peer.Send(new byte[] { 1, 2, 3 });
            byte[] data;
            Assert.True(got.TryTake(out data, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            Assert.Same(state, seen);
            // Shutting the peer down should lead to one more handler call with a null buffer.
            peer.Shutdown(SocketShutdown.Both);
          }
          byte[] end;
          Assert.True(got.TryTake(out end, 5000));
          Assert.Empty(end);
        }
      }
      finally
      {
        listener.Stop();
      }
    }

    [Fact]
    public void ReceiveTaskLogsAFailingReceiveAndWaitsBeforeTheNext()
    {
      int calls = 0;
      // Every Receive throws, so the test can count how often the task tries again.
      TaskProvider provider = new TaskProvider { OnReceive = () => { Interlocked.Increment(ref calls); throw new IOException("receive failed"); } };
      Tests.UtilsLib.LogTests.WithLog(LogType.Level_Normal, LogType.Fatal, (log, special) =>
      {
        using(Communication comm = new Communication(provider))
        {
          comm.AsyncReceive = true;
          // Waits up to about 2 s for the first call, then 200 ms more; a second call in that
          // window would mean the task retried without waiting.
          for(int i = 0; i < 100 && calls == 0; i++)
            Thread.Sleep(20);
          Thread.Sleep(200);
          Assert.Equal(1, calls);
        }
        lock(log.Lines)
          Assert.Contains(log.Lines, l => l.Contains("receive failed"));
      });
    }

    [Fact]
    public void ReceiveTaskThatStopGaveUpOnEndsWhenAsyncReceiveStartsAgain()
    {
      ManualResetEvent blocked = new ManualResetEvent(false), release = new ManualResetEvent(false);
      HashSet<int> threads = new HashSet<int>();
      TaskProvider provider = new TaskProvider();
      provider.OnReceive = () =>
      {
        // Calls made before the release block in it; later ones note their thread.
        if(release.WaitOne(0))
          lock(threads) threads.Add(Thread.CurrentThread.ManagedThreadId);
        else
        {
          blocked.Set();
          release.WaitOne(5000);
        }
        // The short sleep paces the receive loops so they do not spin.
        Thread.Sleep(10);
        return null;
      };
      using(Communication comm = new Communication(provider))
      {
        comm.AsyncReceive = true;
        Assert.True(blocked.WaitOne(5000));
        // The task is blocked in Receive, so the stop gives up on it after 2 s.
        comm.AsyncReceive = false;
        // A new task starts while the old one is still blocked. After the release, a second thread
        // id would mean the abandoned task kept receiving.
        comm.AsyncReceive = true;
        release.Set();
        for(int i = 0; i < 100 && threads.Count == 0; i++)
          Thread.Sleep(20);
        Thread.Sleep(100);
        lock(threads)
          Assert.Single(threads);
      }
    }

    [Fact]
    public void StandardProviderIsFoundWhenAnotherWasRegisteredFirst()
    {
      // A domain of its own, where no lookup has been made yet.
      AppDomain domain = AppDomain.CreateDomain("NetUtils", null, AppDomain.CurrentDomain.SetupInformation);
      try
      {
        domain.DoCallBack(RegisterTaskProviderThenLookUpTcpClient);
        // The result crosses back through domain data, because the callback runs in the other
        // domain.
        Assert.Equal("CommTcpClient", domain.GetData("found"));
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    static void RegisterTaskProviderThenLookUpTcpClient()
    {
      // TASK is registered before any lookup, and the standard TCP_CLIENT must still resolve.
      NetUtils.RegisterCommInterface("TASK", typeof(TaskProvider));
      AppDomain.CurrentDomain.SetData("found", NetUtils.GetCommInterface(StringUtils.DecodeConfigString("provider=TCP_CLIENT"))?.Name);
    }

    [Fact]
    public void AsyncReceiveStaysOffWhenTheAsyncDriverIsDisabled()
    {
      string config = Path.GetTempFileName();
      // The setting turns off the TCP client's async driver; the file becomes the new domain's
      // configuration so the setting is read fresh there.
      File.WriteAllText(config, "<configuration><appSettings><add key=\"CommTcpClient.AsyncDriver\" value=\"false\" /></appSettings></configuration>");
      AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
      setup.ConfigurationFile = config;
      AppDomain domain = AppDomain.CreateDomain("AsyncDriver", null, setup);
      try
      {
        domain.DoCallBack(SetAsyncReceiveOfTcpClient);
        Assert.Equal("NotSupportedException False", domain.GetData("result"));
      }
      finally
      {
        AppDomain.Unload(domain);
        File.Delete(config);
      }
    }

    static void SetAsyncReceiveOfTcpClient()
    {
      // Port 1 is never connected to; the test only reads the provider and tries to switch on its
      // asynchronous receive.
      ICommProvider client = new Communication("provider=TCP_CLIENT;host=127.0.0.1;port=1").Provider;
      string thrown = "nothing";
      try { client.AsyncReceive = true; } catch(Exception ex) { thrown = ex.GetType().Name; }
      // The result joins the exception name, or "nothing", with the value AsyncReceive keeps
      // afterwards.
      AppDomain.CurrentDomain.SetData("result", thrown + " " + client.AsyncReceive);
    }
  }
}
