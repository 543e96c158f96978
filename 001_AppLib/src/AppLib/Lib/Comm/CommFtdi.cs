using System;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using UtilsLib;
using static UtilsLib.Lib;
using System.IO.Ports;
using static FTD2XX_NET.FTDI;

namespace AppLib.Lib.Comm
{
  using static ICommProvider_Delegates;
  using static UtilsLib.StringUtils;
  using static ISerialPort_Delegates;

  /// <summary>
  /// Komunukace s FTDI zařízením
  /// </summary>
  public class CommFtdi: ICommProvider, IConnectable, IDisposable, ISerialPort
  {
    /// <summary>
    /// Konstanta označuje CommProvider v cfg řetezci
    /// </summary>
    public const string PROVIDER_NAME = "FTDI_SERIAL";

    /// <summary>
    /// Jméno knihovny ovladače FTDI
    /// </summary>
    public const string DllName = "FTD2XX.DLL";

    /// <summary>
    /// Konstruktor
    /// </summary>
    public CommFtdi()
    {
      // Timeout values here are in seconds; Receive and Transmit turn a timeout into milliseconds
      // with CommTimeout.TimeoutToMs before passing it to the driver.
      var t = new CommTimeout();
      t.CharcterTime = 0.00001; // Čas přenosu jednoho znaku časech linky
      t.ConnectTimeout = 0.5;   // Časový limit připojení
      t.InitTimeout = 0.5;      // Inicializační doba před odesláním obsahu bufferu
      t.MaxSpace = 0.1;         // Maximální doba  uplynulá  od  začátku přenosu, která ještě
                                // nebude přenos ukončen
      t.TotalTimeout = 1.0;     // Celková doba  uplynulá  od  začátku přenosu, která ještě
                                // nebude přenos ukončen

      Timeouts_ = t;
    }

    /// <summary>
    /// Destruktor
    /// </summary>
    ~CommFtdi()
    {
      // The finalizer only acts when a handle is still open, so an object closed by Close or
      // Dispose finishes without logging.
      if (FtdiHandle != IntPtr.Zero)
      {
        Log.Write(LogType.CHYBA, "Destruktor CommFtdi("+ToString()+"): Handle neni uzavřeno! Před vyvolaním destruktoru je potřeba volat Close, nebo Dispose");
        Dispose();
      }
    }

    /// <summary>
    /// Reprezentace jako konfigurační řetězec
    /// </summary>
    /// <returns>Konfigurační řetezec</returns>
    public override string ToString()
    {
      // Builds the same keys that SetParameters reads, so the result can be fed back to recreate
      // the settings. Identifiers that are null, empty or zero are left out.
      var cfg = new ConfigParams();

      cfg.Add(NetUtils.cfgProvider, PROVIDER_NAME);

      if (!string.IsNullOrEmpty(CommPort))
        cfg.Add(NetUtils.cfgComPort, CommPort);

      if (!string.IsNullOrEmpty(SerialNumber))
        cfg.Add(NetUtils.cfgSerialNumber, SerialNumber);

      if (!string.IsNullOrEmpty(Description))
        cfg.Add(NetUtils.cfgDescription, Description);

      // Location 0 counts as unset here, in Connect and in LogNames.
      if (Location > 0)
        cfg.Add(NetUtils.cfgUsbLocation, Location.ToString());

      cfg.Add(NetUtils.cfgBaudrate, BaudRate.ToString());
      cfg.Add(NetUtils.cfgDataBits, DataBits.ToString());
      cfg.Add(NetUtils.cfgParity, CommSerial.Parity_ToString(Parity));
      cfg.Add(NetUtils.cfgStopBits, CommSerial.StopBits_ToInt(StopBits).ToString());
      cfg.Add(NetUtils.cfgRts, Rts.ToString());
      cfg.Add(NetUtils.cfgDtr, Dtr.ToString());
      cfg.Add(NetUtils.cfgUsbLatency, Latency.ToString());

      return cfg.ToString();
    }

    /// <summary>
    /// Nastaví parametry komunikace - umožní nastavit pomocí konfiguračního řetezce.
    /// Přítomnost parametrů je volitelná, ty které nejsou přítomné zůstavají v původních hodnotách.
    /// </summary>
    /// <param name="cfg_par">Konfigurační řetezec</param>
    public bool SetParameters(ConfigParams cfg_par)
    {
      string str;
      int val;
      bool bval;
      // Each key is applied only when present. Missing keys keep their current values, so this
      // method can patch an existing setup.
      if (cfg_par.GetString(NetUtils.cfgComPort, out str))
        CommPort = str;
      if (cfg_par.GetString(NetUtils.cfgSerialNumber, out str))
        SerialNumber = str;
      if (cfg_par.GetString(NetUtils.cfgDescription, out str))
        Description = str;
      // A negative number wraps to a large unsigned location when cast.
      if (cfg_par.GetInt(NetUtils.cfgUsbLocation, out val))
        Location = (uint)val;

      if (cfg_par.GetInt(NetUtils.cfgBaudrate, out val))
        BaudRate = val;
      if (cfg_par.GetInt(NetUtils.cfgDataBits, out val))
        DataBits = val;
      if (cfg_par.GetLowerTrimString(NetUtils.cfgParity, out str))
        Parity = CommSerial.StringToParity(str);
      // Any value other than 2 selects one stop bit, so 1.5 cannot be set from a config string.
      if (cfg_par.GetInt(NetUtils.cfgStopBits, out val))        
        StopBits = val == 2 ? StopBits.Two : StopBits.One;      
      if (cfg_par.GetBool(NetUtils.cfgRts, out bval))
        Rts = bval;
      if (cfg_par.GetBool(NetUtils.cfgDtr, out bval))
        Dtr = bval;
      // Capped at 255 to fit a byte, so 300 becomes 255.
      if (cfg_par.GetInt(NetUtils.cfgUsbLatency, out val))
        Latency = (byte)Math.Min(255, val);

      return true;
    }

    /******************************************************************************************/
    /* Singleton rozhraní tohoto providera pro Communication                                  */
    /******************************************************************************************/
    /// <summary>
    /// Singleton rozhraní tohoto providera pro Communication
    /// </summary>
    public ICommProvider Interface => this;

    /// <summary>
    /// Jméno COM portu, při CommOpen lze použít jako identifikátor
    /// </summary>
    public string CommPort;

    /// <summary>
    /// Sériové číslo, při CommOpen lze použít jako identifikátor
    /// </summary>
    public string SerialNumber { set; get; }

    /// <summary>
    /// Popisek, při CommOpen lze použít jako identifikátor
    /// </summary>
    public string Description { set; get; }

    /// <summary>
    /// Fyzická cesta USB zařízení, při CommOpen lze použít jako identifikátor
    /// </summary>
    public uint Location { set; get; }

    /// <summary>
    /// Příznak, že se loguje komunikace. Pro interní použití.
    /// </summary>
    protected bool CommLog;
    
    private IntPtr FtdiHandle = IntPtr.Zero;

    /// <summary>
    /// Text logu
    /// </summary>
    protected string LogName = "FTDI";

    /// <summary>
    /// Příznak, že je připojeno
    /// </summary>
    public bool IsConnected { get => FtdiHandle != IntPtr.Zero; }

    /// <summary>
    /// In milliseconds. This value and the write timeout go to the driver together in one
    /// FT_SetTimeouts call.
    /// </summary>
    int _ReadTimeout = 1000;

    /// <summary>
    /// Doba čtení v ms souhlasící s timeouty_.TotalTimeout.
    /// </summary>
    public int ReadTimeout
    {
      get => _ReadTimeout;
      set
      {
        // The driver is called only when the value changes. Receive sets this on every call, so
        // repeating the same timeout costs no driver call.
        if (_ReadTimeout != value)
        {
          _ReadTimeout = value;
          FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));
        }
      }
    }

    int _WriteTimeout = 1000;

    /// <summary>
    /// Doba zápisu v ms souhlasící s timeouty_.TotalTimeout.
    /// </summary>
    public int WriteTimeout
    {
      get => _WriteTimeout;
      set
      {
        if (_WriteTimeout != value)
        {
          _WriteTimeout = value;
          FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));
        }
      }
    }

    /// <summary>
    /// Vrací počet připravených znaků ve vstupní frontě linky
    /// </summary>
    public int Ready
    {
      get
      {
        // Returns 0 when the port is closed instead of calling the driver.
        uint val = 0;
        if (FtdiHandle != IntPtr.Zero)
          FT_GetQueueStatus(FtdiHandle, ref val);
        return (int)val;
      }
    }

    /// <summary>
    /// FirstChar holds the single byte from the blocking read in Receive. ReceiveBuffer limits any
    /// single read to 1024 bytes and is shared with the background task.
    /// </summary>
    byte[] FirstChar = new byte[1];
    byte[] ReceiveBuffer = new byte[1024];
    /// <summary>
    /// An empty array returned by Receive when a read yields nothing, so callers get no null.
    /// </summary>
    byte[] FreeBuff = new byte[0];
    CommTimeout Timeouts_;
    object ReceiveState;
    /// <summary>
    /// Cached value in milliseconds. It is pushed to the device on Connect and refreshed from the
    /// device by the getter while the port is open.
    /// </summary>
    byte Latency_ = 5;

    /******************************************************************************************/
    /* Časování                                                                               */
    /******************************************************************************************/

    /// <summary>
    /// Nastavení parametrů časování komunikace
    /// </summary>
    public CommTimeout Timeouts
    {
      get => Timeouts_;
      set => Timeouts_ = value;
    }

    /// <summary>
    /// Impuls latence komunikačních operací. Hodnota v mS. Může být využito managerem linek.
    /// </summary>
    public byte Latency
    {
      get
      {
        byte val = 0;

        // While open, the getter reports the device's own timer. If the read fails, it keeps the
        // last cached value.
        if (FtdiHandle != IntPtr.Zero)
          if (FT_GetLatencyTimer(FtdiHandle, ref val) == FT_STATUS.FT_OK)
            Latency_ = val;

        return Latency_;
      }
      set
      {
        // The value is cached even while closed, so Connect can apply it later.
        Latency_ = value;

        if (FtdiHandle != IntPtr.Zero)
          FtdiException.StateTest(FT_SetLatencyTimer(FtdiHandle, value));
      }
    }

    /// <summary>
    /// Připojení se k zařízení FTDI
    /// </summary>
    /// <returns>True, pokud se připojení podařilo</returns>
    public bool Connect()
    {
      FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;

      // A repeated Connect closes the old handle first, so only one handle is ever held.
      if (IsConnected)
        Disconnect();

      // Identifiers are tried in a fixed order: serial number, description, USB location, COM
      // port. The first one that opens wins and becomes the log name.
      if (SerialNumber != null)
      {
        status = FT_OpenEx(SerialNumber, FT_OPEN_BY_SERIAL_NUMBER, ref FtdiHandle);
        if (status == FT_STATUS.FT_OK)
          LogName = SerialNumber;
      }

      if (status != FT_STATUS.FT_OK)
        if (Description != null)
        {
          status = FT_OpenEx(Description, FT_OPEN_BY_DESCRIPTION, ref FtdiHandle);
          if (status == FT_STATUS.FT_OK)
            LogName = Description;
        }

      if (status != FT_STATUS.FT_OK)
        if (Location > 0)
        {
          status = FT_OpenExLoc(Location, FT_OPEN_BY_LOCATION, ref FtdiHandle);
          if (status == FT_STATUS.FT_OK)
            LogName = Location.ToString();
        }

      // A COM port cannot be opened directly. Every listed device is asked for its port number,
      // and the match is opened by its location.
      if (status != FT_STATUS.FT_OK)
        if (CommPort != null)
          if (GetDeviceList(out FT_DEVICE_INFO_NODE[] devices) == FT_STATUS.FT_OK)
          {
            foreach (var dev in devices)
            {
              int com_port = GetPortNumber(dev);
              if (com_port > 0)
                if ("COM" + com_port == CommPort)
                {
                  status = FT_OpenExLoc(dev.LocId, FT_OPEN_BY_LOCATION, ref FtdiHandle);
                  if (status == FT_STATUS.FT_OK)
                  {
                    LogName = CommPort;
                    break;
                  }
                }
            }
          }

      if (status == FT_STATUS.FT_OK)
      {
        // Settings made while closed were only cached, so they are pushed to the new handle here.
        // The timeouts go first so the following calls run with them.
        FtdiException.StateTest(FT_SetTimeouts(FtdiHandle, (uint)_ReadTimeout, (uint)_WriteTimeout));

        BaudRate = BaudRate_;
        // DataBits, Parity and StopBits setters only cache, so the data format reaches the device
        // only here.
        update_data_format();
        Rts = Rts_;
        Dtr = Dtr_;
        Latency = Latency_;

        // Records the starting pin state, so the first modem event reports only lines that change
        // after connecting.
        FT_GetModemStatus(FtdiHandle, ref ComparePinState);

        // Event notification belongs to the handle, so it must be registered again on each new
        // handle.
        AsyncUpdateEvents();
      }
      else
        FtdiHandle = IntPtr.Zero;

      if (status == FT_STATUS.FT_OK)
      {
        if (Communication.CanLog(this))
          CommLog = true;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Jméno ladící stopy. 
    /// </summary>
    public string[] LogNames
    {
      get
      {
        var lst = new List<string>(4);
        if (CommPort != null)
          lst.Add(CommPort);
        if (SerialNumber != null)
          lst.Add(SerialNumber);
        if (Description != null)
          lst.Add(Description);
        if (Location > 0)
          lst.Add(string.Format("USB_LOC{0}", Location));
        // The type name is always last, so the list is never empty.
        lst.Add(GetType().Name);

        return lst.ToArray();
      }
    }

    /// <summary>
    /// Odpojení od zařízení
    /// </summary>
    public bool Disconnect() => Close();

    /// <summary>
    /// Uvolní objekt - je přemapovánao na Close() pro zajištění kompatibility
    /// metodami ICommProvider.
    /// </summary>
    public bool Close()
    {
      // Safe to call repeatedly; after the first call it only returns true. The background
      // task's lock keeps the handle open while the task calls the driver with it.
      lock (this)
        if (FtdiHandle != IntPtr.Zero)
        {
          FT_Close(FtdiHandle);
          FtdiHandle = IntPtr.Zero;
        }

      return true;
    }

    /// <summary>
    /// Doba čekáni na znak, který již timeout nenuluje. Jakýkoliv znak, takže pokud source bude znaky postupně
    /// produkovat bez časové mezery, lze funkci Receive využít pro načtení celé zprávy. Ostatní timeouty lze 
    /// pro tuto funkci vypnout.
    /// </summary>
    /// <param name="timeout">Timeout v sekundách</param>
    /// <returns>Přijatý obsah bufferu.</returns>
    public byte[] Receive(double timeout)
    {
      // Returned unchanged if a read yields nothing, also when the first byte times out.
      byte[] bytes = FreeBuff;
      uint got = 0;

      ReadTimeout = CommTimeout.TimeoutToMs(timeout);

      // If data is already queued, it is read without blocking, up to the buffer size. Otherwise
      // one byte is awaited with the read timeout, then whatever arrived behind it is taken, and
      // the first byte is placed at the front of the result.
      if (Ready > 0)
      {
        // Ready is read again for the length, so bytes that arrived after the test are included,
        // capped at 1024.
        FtdiException.StateTest(FT_Read(FtdiHandle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, Ready), ref got));
        if (got > 0)
          bytes = ReceiveBuffer.SubArray(0, (int)got);
      }
      else
      {
        // This is the only place that blocks. The timeout set above applies here to the first byte
        // only.
        FtdiException.StateTest(FT_Read(FtdiHandle, FirstChar, 1, ref got));

        if (got == 0)
          bytes = FreeBuff;
        else if (Ready > 0)
        {
          FtdiException.StateTest(FT_Read(FtdiHandle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, Ready), ref got));
          
          if (got > 0)
          {
            bytes = new byte[1 + got];
            bytes[0] = FirstChar[0];
            Array.Copy(ReceiveBuffer, 0, bytes, 1, got);
          }
          else
            bytes = new byte[] { FirstChar[0] };
        }
        else
          bytes = new byte[] { FirstChar[0] };
      }

      if (CommLog && bytes != null && bytes.Length > 0)
        Log.Write(LogType.COMM_READ, "{0} {1}", LogName, bytes.ToHexadecimalString(' ', int.MaxValue), 32);

      return bytes;
    }

    /// <summary>
    /// Odeslání dat.
    /// </summary>
    public void Transmit(byte[] buffer, int size, double timeout)
    {
      uint put = 0;

      // While the background task is running, writes take the same lock as the task, so a write
      // and a task read never use the handle at once.
      if (AsyncReceive)
        lock (this)
        {
          WriteTimeout = CommTimeout.TimeoutToMs(timeout);
          FtdiException.StateTest(FT_Write(FtdiHandle, buffer, (uint)size, ref put));
        }
      else
      {
        WriteTimeout = CommTimeout.TimeoutToMs(timeout);
        FtdiException.StateTest(FT_Write(FtdiHandle, buffer, (uint)size, ref put));
      }

      if (CommLog)
        Log.Write(LogType.COMM_WRITE, "{0} {1}", LogName, buffer.ToHexadecimalString(' ', int.MaxValue), 32);
    }

    /// <summary>
    /// Purges rx a/nebo tx buffers in the device.
    /// </summary>
    /// <param name="mode">Režim čištění bufferů</param>
    public void Purge(PurgeMode mode)
    {
      uint fl = 0;

      // Both flags can be combined to clear both directions in one call. When the port is closed,
      // nothing is sent to the driver.
      if ((mode & PurgeMode.Receive) != 0)
        fl |= FT_PURGE_RX;
      if ((mode & PurgeMode.Transmit) != 0)
        fl |= FT_PURGE_TX;

      if (FtdiHandle != IntPtr.Zero)
        FT_Purge(FtdiHandle, fl);
    }

    /******************************************************************************************/
    /* ICommProvider: Asynchronní příjem                                                      */
    /******************************************************************************************/

    /// <summary>
    /// Příjem probíhá asynchronně a indikuje to tato proměnná
    /// </summary>
    public bool AsyncReceiveSupport { get { return true; } }

    /// <summary>
    /// Registers the current mask and event with the driver. It does nothing until the port is open
    /// and the event exists, and Connect calls it again after opening.
    /// </summary>
    private void AsyncUpdateEvents()
    {
      if (FtdiHandle != IntPtr.Zero && AsyncEventHandle != null)
        FT_SetEventNotification(FtdiHandle, AsyncEventMask, AsyncEventHandle.SafeWaitHandle);
    }

    private void AsyncStartTask()
    {
      // Created signaled, so the task's first wait returns at once and checks for data that may
      // already be pending.
      if (AsyncEventHandle == null)
        AsyncEventHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

      // One task serves both receive and modem events for the life of the object. LongRunning asks
      // for a dedicated thread, because the task spends most of its time blocked.
      if (AsyncTask == null)
      {
        AsyncTask = new Task(AsyncTask_Run, TaskCreationOptions.LongRunning);
        AsyncTask.Start();
      }
    }

    /// <summary>
    /// Povoluje asynchronní příjem
    /// </summary>
    public bool AsyncReceive
    {
      set
      {
        if (value)
        {
          // Receive and modem events share one mask. Turning one off keeps the other, and the task
          // stays alive either way.
          AsyncEventMask |= EVENT_RXCHAR;
          AsyncStartTask();
        }
        else
          AsyncEventMask &= ~EVENT_RXCHAR;

        AsyncUpdateEvents();
      }
      get { return (AsyncEventMask & EVENT_RXCHAR) != 0; }
    }

    /// <summary>
    /// Nastavuje metodu pro asynchronní příjem volanou z vlákna asynchronní příjmové úlohy.
    /// Metoda <u>neblokuje</u> čtení.
    /// </summary>
    /// <param name="handler">Metoda odpovědné třídy, nastaveno na <c>null</c> ukončuje asynchronní příjem.</param>
    /// <param name="state">Stav, který bude metoda dostávat</param>
    public void SetAsyncReceiveHandler(AsyncReceiveDelegate handler, object state)
    {
      // The handler is called outside the lock on the task thread, so it may call Transmit on this
      // object.
      ReceiveHandler = handler;
      ReceiveState = state;
    }

    uint AsyncEventMask = 0;
    EventWaitHandle AsyncEventHandle = null;
    Task AsyncTask = null;
    bool AsyncTask_Abort = false;
    AsyncReceiveDelegate ReceiveHandler = null;

    /// <summary>
    /// Asynchronní příjmová úloha
    /// </summary>
    void AsyncTask_Run()
    {
      while(true)
      {
        // The event is auto-reset, so several driver signals can merge into one wake-up. The inner
        // loop therefore keeps going until a pass finds nothing to do.
        AsyncEventHandle.WaitOne();

        // Set by Dispose together with the event, so the task leaves at the next wake-up.
        if (AsyncTask_Abort)
          return;

        // A local copy keeps the same handle for the whole pass; under the lock it is compared
        // with the field, so the pass ends once Close has closed it.
        var handle = FtdiHandle;

        if (handle != IntPtr.Zero)
          while (true)
          {
            bool repeat = false;
            uint rx = 0;
            uint tx = 0;
            uint eventstatus = 0;
            // The lock is held for driver calls only. It is released around each callback and
            // taken again in finally, so the outer finally always has exactly one hold to release.
            Monitor.Enter(this);
            try
            {
              if (handle == FtdiHandle && FT_GetStatus(handle, ref rx, ref tx, ref eventstatus) == FT_STATUS.FT_OK)
              {
                // Příjem
                if (rx > 0 && AsyncReceive)  // Volat příjmovou metodu?
                  if (FT_Read(handle, ReceiveBuffer, (uint)Math.Min(ReceiveBuffer.Length, rx), ref rx) == FT_STATUS.FT_OK)
                    if (rx > 0)
                    {
                      if (ReceiveHandler != null)
                        try
                        {
                          Monitor.Exit(this);
                          ReceiveHandler(ReceiveBuffer, (int)rx, ReceiveState);
                          if (CommLog)
                            Log.Write(LogType.COMM_READ, "{0} {1}", LogName, ReceiveBuffer.ToHexadecimalString(' ', (int)Math.Min(rx, 32u)));
                        }
                        finally
                        {
                          Monitor.Enter(this);
                        }
                      repeat = true;
                    }

                // Změny stavu
                eventstatus &= EVENT_MODEM_STATUS_CHANGE | EVENT_LINE_STATUS_CHANGE;

                eventstatus &= AsyncEventMask;

                if (eventstatus!=0)
                {
                  repeat = true;
                  
                  uint val = 0;
                  if (handle == FtdiHandle && FT_GetModemStatus(handle, ref val) == FT_STATUS.FT_OK)
                    if (CurrentPinHandler != null)
                    {
                      SerialPinChange spc = 0;
                      SerialError err = 0;

                      // XOR marks the lines that changed since the last report. For example, a
                      // previous state of 0x10 and a new state of 0x30 give 0x20, which reports
                      // DsrChanged.
                      uint xor = val ^ ComparePinState;

                      // The stored state is updated before the callback, so a slow handler cannot
                      // see the same change reported twice.
                      ComparePinState = val;

                      // The line status is the second byte: overrun 0x200, parity 0x400, framing
                      // 0x800 and break 0x1000.
                      if ((xor & (BIT_4 << 8)) != 0) spc |= SerialPinChange.Break;
                      // Error flags come from the current state, not from the change, so they are
                      // reported on every event for as long as they are set.
                      if ((val & (BIT_3 << 8)) != 0) err |= SerialError.Frame;  // (FTDI nepopisuje línii CE flag)
                      if ((val & (BIT_1 << 8)) != 0) err |= SerialError.RXOver;
                      if ((val & (BIT_2 << 8)) != 0) err |= SerialError.RXParity;
                      if ((xor & BIT_4) != 0) spc |= SerialPinChange.CtsChanged;
                      if ((xor & BIT_7) != 0) spc |= SerialPinChange.CDChanged;
                      if ((xor & BIT_5) != 0) spc |= SerialPinChange.DsrChanged;
                      if ((xor & BIT_6) != 0) spc |= SerialPinChange.Ring;

                      if (CurrentPinHandler != null)
                        try
                        {
                          Monitor.Exit(this);
                          CurrentPinHandler(this, spc, err);
                        }
                        finally
                        {
                          Monitor.Enter(this);
                        }
                    }
                }
              }
            }
            finally
            {
              Monitor.Exit(this);
            }

            if (!repeat)
              break;                                    
          }
      }
    }

    /// <summary>
    /// Destruktor objektu. Zavře otevřené porty.
    /// </summary>
    public void Dispose()
    {
      // The handle is closed before the task is stopped. The task checks the abort flag right
      // after waking, so it does not start a new pass.
      Close();

      if (AsyncTask != null)
      {
        AsyncTask_Abort = true;
        // Wakes the task, which is blocked on the event, so it can see the abort flag.
        AsyncEventHandle.Set();

        // Čekání na ukončení asynchronní úlohy
        if (!AsyncTask.Wait(2000))
          Log.Write(LogType.INTERNAL_ERROR, "CommFtdi.Dispose() chyba pži ukončování asynchronní úlohy");
        else
        {
          // Released only once the task has ended; a task still running keeps waiting on it.
          AsyncEventHandle.Dispose();
          AsyncEventHandle = null;
        }

        //  Vyhození proměných, které mohou držet stav úlohy
        AsyncTask = null;
      }
    }

    #region ISerialPort

    int BaudRate_ = 9600;  
    int DataBits_ = 8;
    StopBits StopBits_ = StopBits.One;
    Parity Parity_ = Parity.None;
    bool Break_ = false;
    bool Dtr_ = true;
    bool Rts_ = true;
    SerialModemEventDelegate CurrentPinHandler = null;
    uint ComparePinState;

    /// <summary>
    /// Nastavení rychlosti linky
    /// </summary>
    public int BaudRate
    {
      get { return BaudRate_; }
      set
      {
        BaudRate_ = value;

        if (FtdiHandle != IntPtr.Zero)
          FtdiException.StateTest(FT_SetBaudRate(FtdiHandle, (uint)value));
      }
    }

    /// <summary>
    /// Počet dat. bitů.
    /// </summary>
    public int DataBits { get { return DataBits_; } set { DataBits_ = value; } }

    /// <summary>
    /// Nastavení parity
    /// </summary>
    public Parity Parity { get { return Parity_; } set { Parity_ = value; } }

    /// <summary>
    /// Nelze nastavit
    /// </summary>
    public byte ParityReplace { get { return 0; } set { } }

    /// <summary>
    /// Nastaveí počtu stopbitů
    /// </summary>
    public StopBits StopBits { get { return StopBits_; } set { StopBits_ = value; } }

    /// <summary>
    /// Nepoužívá se. Vždy nastaveno false.
    /// </summary>
    public bool DiscardNull { get { return false; } set { } }

    /// <summary>
    /// Vždy nastaveno na ASCII KOdování. Nelze jinak nastavit.
    /// </summary>
    public Encoding Encoding { get { return Encoding.ASCII; } set { } }

    /// <summary>
    /// Zapíná nebo vypíná stav, ve  kterém FTDI zařízení  provadí  break  nebo reset.
    /// </summary>
    public bool Break
    {
      get { return Break_; }
      set
      {
        Break_ = value;

        if (FtdiHandle != IntPtr.Zero)
          if (value)
            FtdiException.StateTest(FT_SetBreakOn(FtdiHandle));
          else
            FtdiException.StateTest(FT_SetBreakOff(FtdiHandle));
      }
    }

    /// <summary>
    /// Přečte a vrací stav linky - linka CD - data carrier detect. 
    /// </summary>
    public bool CD { get { return (get_modem_status() & BIT_7) != 0; } }

    /// <summary>
    /// Přečte a vrací stav linky CTS - clear to send. 
    /// </summary>
    public bool Cts { get { return (get_modem_status() & BIT_4) != 0; } }

    /// <summary>
    /// Přečte a vrací stav linky DSR - data set ready. 
    /// </summary>
    public bool Dsr { get { return (get_modem_status() & BIT_5) != 0; } }

    /// <summary>
    /// Přečte a vrací stav linky DTR - data terminal ready. 
    /// </summary>
    public bool Dtr
    {
      get { return Dtr_; }
      set
      {
        Dtr_ = value;

        if (FtdiHandle != IntPtr.Zero)
          if (value)
            FtdiException.StateTest(FT_SetDtr(FtdiHandle));
          else
            FtdiException.StateTest(FT_ClrDtr(FtdiHandle));
      }
    }

    /// <summary>
    /// Přečte a vrací stav linky RTS - request to send. 
    /// </summary>  
    public bool Rts
    {
      get { return Rts_; }
      set
      {
        Rts_ = value;

        if (FtdiHandle != IntPtr.Zero)
          if (value)
            FtdiException.StateTest(FT_SetRts(FtdiHandle));
          else
            FtdiException.StateTest(FT_ClrRts(FtdiHandle));
      }
    }

    /// <summary>
    /// Nastavuje metodu volanou z vlákna asynchronní úlohy při změně stavu modemových linek.
    /// <para>Metoda <u>neblokuje</u> události na lince.</para>
    /// </summary>
    /// <param name="handler">Metoda odpovědné třídy, nastaveno na <c>null</c> ukončuje asynchronní příjem.</param>
    public void SetModemEventHandler(SerialModemEventDelegate handler)
    {
      // Setting the same handler again does nothing, so the baseline is not reset by a repeated
      // call.
      if (CurrentPinHandler != handler)
      {
        // The handler is cleared while the baseline is reread, so the task cannot report a change
        // measured against the old baseline.
        CurrentPinHandler = null;
        if (FtdiHandle != IntPtr.Zero)
          FT_GetModemStatus(FtdiHandle, ref ComparePinState);
        CurrentPinHandler = handler;

        if (handler != null)
        {
          AsyncEventMask |= EVENT_MODEM_STATUS_CHANGE | EVENT_LINE_STATUS_CHANGE;
          AsyncStartTask();
        }
        else
          AsyncEventMask &= ~(EVENT_MODEM_STATUS_CHANGE | EVENT_LINE_STATUS_CHANGE);

        AsyncUpdateEvents();
      }
    }

    /// <summary>
    /// Načte a vrací aktuální stav linek status linek
    /// </summary>
    /// <returns>Stav linek FT_GetModemStatus</returns>
    uint get_modem_status()
    {
      uint val = 0;
      if (FtdiHandle != IntPtr.Zero && FT_GetModemStatus(FtdiHandle, ref val) != FT_STATUS.FT_OK)
        val = BIT_1 | BIT_2 | BIT_3;
      return val;
    }

    void update_data_format()
    {
      if (FtdiHandle != IntPtr.Zero)
      {
        // Any value other than 7 selects 8 data bits.
        byte uWordLength = (byte)(DataBits_ == 7 ? 7 : 8);

        byte uStopBits;
        switch (StopBits_)
        {
          case StopBits.Two:
          // 1.5 stop bits is sent with the same code as two.
          case StopBits.OnePointFive:
            uStopBits = 2;
            break;
          default:
            uStopBits = 0;
            break;
        }

        byte uParity;
        switch (Parity_)
        {
          case Parity.Even: uParity = 2; break;
          case Parity.Odd: uParity = 1; break;
          case Parity.Mark: uParity = 3; break;
          case Parity.Space: uParity = 4; break;
          default: uParity = 0; break;
        }

        // Called only from Connect, so changes to the format while open take effect at the next
        // Connect.
        FtdiException.StateTest(FT_SetDataCharacteristics(FtdiHandle, uWordLength, uStopBits, uParity));
      }
    }
    #endregion

    #region FTDI low-level volání

    const uint FT_PURGE_RX = 1;
    const uint FT_PURGE_TX = 2;

    const uint EVENT_RXCHAR = 1;
    const uint EVENT_MODEM_STATUS_CHANGE = 2;
    const uint EVENT_LINE_STATUS_CHANGE = 4;

    const uint BIT_0 = 0x01;     /** bit 0 as per byte **/
    const uint BIT_1 = 0x02;     /** bit 1 as per byte **/
    const uint BIT_2 = 0x04;     /** bit 2 as per byte **/
    const uint BIT_3 = 0x08;     /** bit 3 as per byte **/
    const uint BIT_4 = 0x10;     /** bit 4 as per byte **/
    const uint BIT_5 = 0x20;     /** bit 5 as per byte **/
    const uint BIT_6 = 0x40;     /** bit 6 as per byte **/
    const uint BIT_7 = 0x80;     /** bit 7 as per byte **/

    const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
    const uint FT_OPEN_BY_DESCRIPTION = 2;
    const uint FT_OPEN_BY_LOCATION = 4;

    /// <summary>
    /// Získá informace o podporovaných zařízeních
    /// </summary>
    /// <param name="devices">Informace o podporovaných zařízeních. Null pokud selže.</param>
    /// <returns>FTD2XX.DLL chybový kód</returns>
    public static FT_STATUS GetDeviceList(out FT_DEVICE_INFO_NODE[] devices)
    {
      uint dev_count = 0;
      devices = null;
      FT_STATUS status = FT_STATUS.FT_OTHER_ERROR; 
      // The driver's device list is shared by the whole process, so building and reading it is
      // serialized across all instances.
      lock (FtdiLock)
      {
        status = FT_CreateDeviceInfoList(ref dev_count);
        if (status != FT_STATUS.FT_OK)
          return status;

        // If a detail call fails partway, the partly filled array stays in devices while the
        // status is returned.
        devices = new FT_DEVICE_INFO_NODE[dev_count];

        // Both buffers are reused for every device. Each string is cut at the first NUL, so a
        // leftover longer value from an earlier device does not leak into a shorter one.
        byte[] sn_str = new byte[16];
        byte[] desc_str = new byte[64];
        for (uint i = 0; i < dev_count; i++)
        {
          devices[i] = new FT_DEVICE_INFO_NODE();
          
          status = FT_GetDeviceInfoDetail(i, ref devices[i].Flags, ref devices[i].Type, ref devices[i].ID, ref devices[i].LocId, sn_str, desc_str, ref devices[i].ftHandle);
          if (status != FT_STATUS.FT_OK)
            return status;

          devices[i].SerialNumber = ASCIIEncoding.ASCII.GetString(sn_str);
          devices[i].Description = ASCIIEncoding.ASCII.GetString(desc_str);
          
          // For example, bytes "AB" followed by zeros give "AB".
          int ii = devices[i].SerialNumber.IndexOf("\0");
          if (ii != -1)
            devices[i].SerialNumber = devices[i].SerialNumber.Substring(0, ii);
          
          ii = devices[i].Description.IndexOf("\0");
          if (ii != -1)
            devices[i].Description = devices[i].Description.Substring(0, ii);
        }
      }

      return status;
    }

    /// <summary>
    /// Získá COM port k zařízení
    /// </summary>
    /// <param name="info">Info o zařízení</param>
    /// <returns>COM port, nebo -1 pokud zařízení nemá COM port</returns>
    public static int GetPortNumber(FT_DEVICE_INFO_NODE info)
    {
      int portnumber = -1;
      IntPtr ftHandle = IntPtr.Zero;

      try
      {
        // A device already opened elsewhere is asked through its existing handle. Otherwise it is
        // opened briefly by location and always closed in finally.
        if (info.ftHandle != IntPtr.Zero)
        {
          if (FT_GetComPortNumber(info.ftHandle, ref portnumber) == FT_STATUS.FT_OK)
            return portnumber;
          else
          {
            portnumber = -1;
            return portnumber;
          }
        }
        else
        {
          if (FT_OpenExLoc(info.LocId, FT_OPEN_BY_LOCATION, ref ftHandle) == FT_STATUS.FT_OK)
            if (FT_GetComPortNumber(ftHandle, ref portnumber) != FT_STATUS.FT_OK)
              portnumber = -1;
        }
      }
      finally
      {
        if (ftHandle != IntPtr.Zero)
          FT_Close(ftHandle);
      }

      return portnumber;
    }

    /// <summary>
    /// Statický objekt synchronní s DLL
    /// </summary>
    static object FtdiLock = new object();

    #region DLL vstup do L2

    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_CreateDeviceInfoList(ref uint numdevs);

    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetDeviceInfoDetail(uint index, ref uint flags,
      ref FT_DEVICE chiptype, ref uint id, ref uint locid, byte[] serialnumber, byte[] description, ref IntPtr ftHandle);

    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_Open(uint index, ref IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_OpenEx(string devstring, uint dwFlags, ref IntPtr ftHandle);
    /// <summary>
    /// The same driver entry point as FT_OpenEx, declared with a numeric first argument so a
    /// location can be passed instead of a string.
    /// </summary>
    [DllImport("FTD2XX.DLL", EntryPoint = "FT_OpenEx", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_OpenExLoc(uint devloc, uint dwFlags, ref IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_Close(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_Read(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_Write(IntPtr ftHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetTimeouts(IntPtr ftHandle, uint dwReadTimeout, uint dwWriteTimeout);

    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetComPortNumber(IntPtr ftHandle, ref int dwComPortNumber);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetBaudRate(IntPtr ftHandle, uint dwBaudRate);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, byte uWordLength, byte uStopBits, byte uParity);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetBreakOn(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetBreakOff(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref uint lpdwModemStatus);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetQueueStatus(IntPtr ftHandle, ref uint lpdwAmountInRxQueue);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetStatus(IntPtr ftHandle, ref uint lpdwAmountInRxQueue, ref uint lpdwAmountInTxQueue, ref uint lpdwEventStatus);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetDtr(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_ClrDtr(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetRts(IntPtr ftHandle);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_ClrRts(IntPtr ftHandle);

    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte ucLatency);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle, ref byte ucLatency);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_SetEventNotification(IntPtr ftHandle, uint dwEventMask, SafeHandle hEvent);
    [DllImport("FTD2XX.DLL", CallingConvention = CallingConvention.StdCall)]
    private static extern FT_STATUS FT_Purge(IntPtr ftHandle, uint dwMask);
    #endregion
    #endregion
  }
}
