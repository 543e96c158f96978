/*
 * Wraps a System.IO.Ports SerialPort as a communication provider. SetParameters maps configuration
 * keys onto the port, Connect opens it and turns on traffic logging when Communication.CanLog
 * allows, Transmit writes straight to the port's base stream, and Receive returns whatever arrives
 * within a timeout. When AsyncReceive is switched on, incoming data is pushed to the handler given
 * to SetAsyncReceiveHandler from the port's DataReceived event instead, which is allowed only
 * while the static AsyncDriver flag is true. Modem pin and error events go to one handler set by
 * SetModemEventHandler, and Dispose closes and releases the port and clears the field.
 */
using System;
using System.Text;
using System.IO.Ports;


using UtilsLib;
using static UtilsLib.StringUtils;
using WpfLib;

namespace AppLib.Lib.Comm
{
    /// <summary>
    /// Comm port implementation
    /// </summary>
    public class CommSerial : ICommProvider, IConnectable, IDisposable, ISerialPort
    {
        /// <summary>
        /// PRovider channel name
        /// </summary>
        public const string PROVIDER_NAME = "SERIAL_PORT";


        /// <summary>
        /// Connector communication loging flag
        /// </summary>
        protected bool CommLog;
        /// <summary>
        /// Timeouts storage
        /// </summary>
        private CommTimeout Timeouts_;
        /// <summary>
        /// Get/Set
        /// </summary>
        public CommTimeout Timeouts
        {
            get { return Timeouts_; }
            set { Timeouts_ = value; }
        }
        /// <summary>
        /// Connection state flag, true if connected
        /// </summary>
        public bool IsConnected
        {
            // CommPort is null after Dispose, so the null test keeps this property usable on a
            // disposed instance.
            get { return CommPort == null ? false : CommPort.IsOpen; }
        }
        /// <summary>
        /// Provider interface, defined in ICommProvider
        /// </summary>
        public ICommProvider Interface { get { return this; } }
        /// <summary>
        /// Number bytes readable by Receive function
        /// </summary>
        public int Ready
        {
            // BytesToRead is only asked while the port is open; a closed or disposed port reports
            // 0.
            get { return IsConnected ? CommPort.BytesToRead : 0; }
        }


        #region internal
        /// <summary>
        /// Wrapped implementation
        /// </summary>
        private SerialPort CommPort = new SerialPort();
        /// <summary>
        /// Static constructor, loads async driver setting
        /// </summary>
        static CommSerial()
        {
            // Static field initializers run before this body, so AsyncDriver starts as true and is
            // then updated from configuration once per process. The flag is shared by all
            // instances and is read by AsyncReceiveSupport and the AsyncReceive setter.
            Config.Setting("CommSerial.AsyncDriver", ref AsyncDriver);
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public CommSerial()
        {
            // These defaults are what callers get until they assign Timeouts. Receive and Transmit
            // in this class take their timeout as an argument and do not read these values.
            Timeouts = new CommTimeout()
            {
                CharcterTime = 0.0000100,
                ConnectTimeout = 0.5,
                InitTimeout = 0.5,
                MaxSpace = 0.1,
                TotalTimeout = 1.0
            };
        }
        /// <summary>
        /// Destructor, object must be explicitly Closed/Disposed, not solved is child class
        /// </summary>
        ~CommSerial()
        {
            // The finalizer acts only when the instance was never closed or disposed: it logs an
            // error with the port settings and then disposes. It runs on the finalizer thread, so
            // this is a last resort.
            if (CommPort != null && CommPort.IsOpen)
            {
                Log.Write(LogType.ERROR, "Destruktor CommSerial(" + ToString() + "): Handle neni uzavřeno! Před vyvolaním destruktoru je potřeba volat Close, nebo Dispose");
                Dispose();
            }
        }
        /// <summary>
        /// Config Setting
        /// </summary>
        /// <returns>Setting</returns>
        public override string ToString()
        {
            // The result uses most of the keys SetParameters reads, but not handshake. Stop bits
            // pass through StopBits_ToInt, so 1.5 stop bits are written as 2 and read back by
            // SetParameters as StopBits.Two.
            ConfigParams cfg = new ConfigParams();
            cfg.Add(NetUtils.cfgProvider, PROVIDER_NAME);
            // An unset or empty port name is left out of the output.
            if (CommPort.PortName != null && CommPort.PortName != "") cfg.Add(NetUtils.cfgComPort, CommPort.PortName);
            cfg.Add(NetUtils.cfgBaudrate, BaudRate.ToString());
            cfg.Add(NetUtils.cfgDataBits, DataBits.ToString());
            cfg.Add(NetUtils.cfgParity, Parity_ToString(Parity));
            cfg.Add(NetUtils.cfgStopBits, StopBits_ToInt(StopBits).ToString());
            cfg.Add(NetUtils.cfgRts, Rts.ToString());
            cfg.Add(NetUtils.cfgDtr, Dtr.ToString());
            return cfg.ToString();
        }

        #endregion

        #region IConnectable members
        /// <summary>
        /// Close communication
        /// </summary>
        /// <returns>True if OK</returns>
        public bool Close()
        {
            // Closing with no port, or with a port already closed, counts as success; false comes
            // only when SerialPort.Close throws, and that exception is swallowed.
            bool result = true;
            if (CommPort != null)
            {
                try
                {
                    if (CommPort.IsOpen) CommPort.Close();
                } catch
                {
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Open communication
        /// </summary>
        /// <returns>OK</returns>
        public bool Connect()
        {
            // SerialPort.Open throws when the port cannot be opened, so failures reach the caller
            // as exceptions. CommLog is only ever set here and is never reset to false on Close.
            CommPort.Open();
            if (CommPort.IsOpen)
            {
                if (Communication.CanLog(this)) CommLog = true;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Log names provider
        /// </summary>
        public string[] LogNames { get { return new string[] { CommPort.PortName, GetType().Name }; } }

        /// <summary>
        /// Close communication
        /// </summary>
        /// <returns>True if OK</returns>
        public bool Disconnect()
        {
            return Close();
        }
        /// <summary>
        /// Disposel pattern
        /// </summary>
        public void Dispose()
        {
            // The port is closed before it is disposed, and clearing the field lets a second
            // Dispose pass through Close and the null check without touching the old port.
            Disconnect();
            if (CommPort != null)
            {
                CommPort.Dispose();
                CommPort = null;
            }
        }
        #endregion

        #region PerformDataProvider interface methods

        /// <summary>
        /// Purge
        /// </summary>
        /// <param name="mode">Mode, not used in current implementation</param>
        public void Purge(PurgeMode mode)
        {
        }
        #endregion

        #region Configuration setting
        /// <summary>
        /// Convert string to parity
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>Parity</returns>
        public static Parity StringToParity(string text)
        {
            // Matching is exact and case-sensitive; SetParameters lowercases and trims the value
            // first. Any unknown text, for example "n", gives Parity.None.
            switch (text)
            {
                case "o":
                case "odd": return Parity.Odd;
                case "e":
                case "even": return Parity.Even;
                case "m":
                case "mark":
                case "1":
                    return Parity.Mark;
                case "s":
                case "space":
                case "0":
                    return Parity.Space;
                default: return Parity.None;
            }
        }
        /// <summary>
        /// Convert parity to string
        /// </summary>
        /// <param name="parity">Parity</param>
        /// <returns>Text info</returns>
        public static string Parity_ToString(Parity parity)
        {
            // Produces the lowercase names StringToParity accepts, so each parity survives a round
            // trip through ToString and SetParameters.
            switch (parity)
            {
                case Parity.Odd:
                    return "odd";
                case Parity.Even:
                    return "even";
                case Parity.Mark:
                    return "mark";
                case Parity.Space:
                    return "space";
                default:
                    return "none";
            }
        }
        /// <summary>
        /// Convert stop bits to integer
        /// </summary>
        /// <param name="stop">Stops bits</param>
        /// <returns>Integer</returns>
        public static int StopBits_ToInt(StopBits stop)
        {
            // Only two results exist: OnePointFive and Two give 2, while One and None give 1.
            switch (stop)
            {
                case StopBits.OnePointFive:
                case StopBits.Two: return 2;
                default: return 1;
            }
        }
        #endregion

        #region Performe data provider interface
        /// <summary>
        /// Reusable receive buffer, allocated on the first Receive; its 1024 bytes cap how much one
        /// call can return.
        /// </summary>
        private byte[] _ReadBuffer;
        /// <summary>
        /// Receive
        /// </summary>
        /// <param name="timeout">Timeout</param>
        /// <returns>Buffer</returns>
        public byte[] Receive(double timeout)
        {
            byte[] RCVBuffer = null;
            if (IsConnected)
            {
                if (_ReadBuffer == null) _ReadBuffer = new byte[1024];
                // ReadTimeout is written only when it differs, so repeated calls with the same
                // timeout leave the port setting alone.
                int to_ms = CommTimeout.TimeoutToMs(timeout);
                if (CommPort.ReadTimeout != to_ms) CommPort.ReadTimeout = to_ms;
                int already = 0;
                // Blocks for the first byte until the read timeout, then takes whatever is already
                // buffered without waiting. A timeout leaves no byte.
                int firstByte;
                // ReadByte returns -1 at end of stream and throws TimeoutException when the read
                // timeout passes; both cases end up as a negative value here.
                try { firstByte = CommPort.BaseStream.ReadByte(); } catch (TimeoutException) { firstByte = -1; }
                if (firstByte >= 0)
                {
                    already = 1;
                    _ReadBuffer[0] = (byte)firstByte;
                    int total = CommPort.BytesToRead;
                    if (total > 0)
                    {
                        // One slot is taken by the first byte. Example: with 1500 bytes waiting,
                        // total is cut to 1023 and the call returns 1024 bytes, leaving the rest
                        // for the next Receive.
                        if (total > _ReadBuffer.Length - 1) total = _ReadBuffer.Length - 1;
                        // Read may return fewer bytes than requested, so the count actually read
                        // is added.
                        already += CommPort.Read(_ReadBuffer, 1, total);
                    }
                }
                // The result is copied out because _ReadBuffer is reused by the next call.
                if (already > 0)
                {
                    RCVBuffer = new byte[already];
                    System.Array.Copy(_ReadBuffer, RCVBuffer, already);    
                    if (CommLog) Log.Write(LogType.COMM_RX, "{0} {1}", CommPort.PortName, StringUtils.ToHexadecimalString(RCVBuffer, ' ', int.MaxValue));
                }
            }
            // Null, not an empty array, is returned when the port is closed or the timeout passed
            // with no data.
            return RCVBuffer;
        }
        /// <summary>
        /// Set communication parameters
        /// </summary>
        /// <param name="cfg_par">Parameters</param>
        /// <returns>True if OK</returns>
        public bool SetParameters(ConfigParams cfg_par)
        {
            // The port name is required and applied only while the port is closed; an open port
            // keeps its current name. A missing key raises ArgumentException.
            if (!IsConnected)
            {
                if (!cfg_par.ContainsKey(NetUtils.cfgComPort)) throw new ArgumentException(WpfLib.Lib.LStr("Komunikační port musí být zadán"));
                CommPort.PortName = cfg_par[NetUtils.cfgComPort];
            }
            int i;
            // Each setting below changes the port only when its key is present and parses;
            // otherwise the current value stays, except RTS and DTR, which default to on.
            if (cfg_par.GetInt(NetUtils.cfgBaudrate, out i)) CommPort.BaudRate = i;
            string h;
            if (cfg_par.GetLowerTrimString(NetUtils.cfgHandshake, out h))
            {
                // The value arrives lowercased and trimmed, so "XON/XOFF" matches "xon/xoff" and
                // gives XOnXOff. Any unlisted text turns handshake off.
                switch (h)
                {
                    case "xon":
                    case "xoff":
                    case "xon xoff":
                    case "xon/xoff":
                        CommPort.Handshake = Handshake.XOnXOff;
                        break;
                    case "rts":
                        CommPort.Handshake = Handshake.RequestToSend;
                        break;
                    case "all":
                    case "rts/xon/xoff":
                    case "xon/xoff/rts":
                        CommPort.Handshake = Handshake.RequestToSendXOnXOff;
                        break;
                    default:
                        CommPort.Handshake = Handshake.None;
                        break;
                }
            }
            if (cfg_par.GetInt(NetUtils.cfgDataBits, out i)) CommPort.DataBits = i;
            if (cfg_par.GetLowerTrimString(NetUtils.cfgParity, out h)) CommPort.Parity = StringToParity(h);
            // Only 2 selects two stop bits; any other number, such as 1 or 3, selects one.
            if (cfg_par.GetInt(NetUtils.cfgStopBits, out i)) 
                CommPort.StopBits = (i == 2) ? StopBits.Two : StopBits.One;
            bool en;
            // With RequestToSend handshake the RTS line is left to the handshake; in other modes
            // it follows the rts key or defaults to on.
            if (CommPort.Handshake != Handshake.RequestToSend)
            {
                if (cfg_par.GetBool(NetUtils.cfgRts, out en))
                    CommPort.RtsEnable = en;
                else
                    CommPort.RtsEnable = true;
            }
            // DTR is set on every call, defaulting to on when the key is absent.
            if (cfg_par.GetBool(NetUtils.cfgDtr, out en))
                CommPort.DtrEnable = en;
            else
                CommPort.DtrEnable = true;
            return true;
        }



        /// <summary>
        /// Synchronous transmit
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="size">Transmited size</param>
        /// <param name="timeout">Transmit timeout</param>
        public void Transmit(byte[] buffer, int size, double timeout)
        {
            // Null or empty buffers and a closed port make this a no-op. The write goes to the
            // base stream, so the port's Encoding plays no part.
            if (buffer != null && buffer.Length > 0 && IsConnected)
            {
                if (CommLog) Log.Write(LogType.COMM_TX, "{0} {1}", CommPort.PortName, StringUtils.ToHexadecimalString(buffer, ' ', int.MaxValue));
                CommPort.BaseStream.Write(buffer, 0, size);
            }
        }

        /// <summary>
        /// Set asynchronous receive callback
        /// </summary>
        /// <param name="handler">Handler</param>
        /// <param name="state">State parameter send by callback</param>
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state)
        {
            // The handler and state are only used by CommPort_DataReceived, which is subscribed
            // only while AsyncReceive is true. Replacing them takes effect on the next event.
            ReceiveHander = handler;
            ReceiveState = state;
        }

        private ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHander;
        private object ReceiveState;
        /// <summary>
        /// Flag, that provider supports async reseive tunneling
        /// </summary>
        public bool AsyncReceiveSupport { get { return AsyncDriver; } }
        /// <summary>
        /// Flag, that provider supports async reseive tunneling
        /// </summary>
        private bool _AsyncReceive = false;
        /// <summary>
        /// Flag, that provider supports async reseive tunneling
        /// </summary>
        public bool AsyncReceive
        {
            get { return _AsyncReceive; }
            set
            {
                // Subscription happens only on a false to true change, and removal only on true to
                // false, so the event handler is never attached twice. When AsyncDriver is false,
                // enabling throws and _AsyncReceive stays unchanged.
                if(value)
                {
                    if (!AsyncDriver) throw new NotSupportedException("Asynchronní driver zakázán!");
                    if(!_AsyncReceive) CommPort.DataReceived += CommPort_DataReceived;
                } else
                {
                    if(_AsyncReceive)  CommPort.DataReceived -= CommPort_DataReceived;
                }
                _AsyncReceive = value;
            }
        }
        /// <summary>
        /// Receive fired when set
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Receive argument</param>
        private void CommPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises DataReceived on a worker thread. The loop drains the port until
            // BytesToRead is zero, passing each new array with the count actually read to the
            // handler.
            do
            {
                int size = CommPort.BytesToRead;
                if (size < 1) break;
                byte[] data = new byte[size];
                // Read may return fewer bytes than BytesToRead reported.
                size = CommPort.Read(data, 0, size);
                if (CommLog) Log.Write(LogType.COMM_RX, "{0} {1}", CommPort.PortName, StringUtils.ToHexadecimalString(data, ' ', size));
                if (ReceiveHander != null) ReceiveHander(data, size, ReceiveState);
            } while (true);
        }
        #endregion

        #region ISerialPort members

        public int BaudRate { get { return CommPort.BaudRate; } set { CommPort.BaudRate = value; } }
        public int DataBits { get { return CommPort.DataBits; } set { CommPort.DataBits = value; } }
        public Parity Parity { get { return CommPort.Parity; } set { CommPort.Parity = value; } }
        public byte ParityReplace { get { return CommPort.ParityReplace; } set { CommPort.ParityReplace = value; } }
        public StopBits StopBits {  get { return CommPort.StopBits; } set { CommPort.StopBits = value;} }
        public bool DiscardNull { get { return CommPort.DiscardNull; } set { CommPort.DiscardNull = value; } }
        public Encoding Encoding { get { return CommPort.Encoding; } set { CommPort.Encoding = value; } }
        public bool Break { get { return CommPort.BreakState; } set { CommPort.BreakState = value; } }
        public bool CD { get { return CommPort.CDHolding; } }
        public bool Cts { get { return CommPort.CtsHolding; } }
        public bool Dsr { get { return CommPort.DsrHolding; } }
        public bool Dtr { get { return CommPort.DtrEnable; } set { CommPort.DtrEnable = value; } }
        public bool Rts { get { return CommPort.RtsEnable; } set { CommPort.RtsEnable = value; } }

        private ISerialPort_Delegates.SerialModemEventDelegate CurrentPinHandler;

        public void SetModemEventHandler(ISerialPort_Delegates.SerialModemEventDelegate handler)
        {
            // Setting the same handler again does nothing. Null removes both event subscriptions;
            // a first non-null handler adds them.
            if(CurrentPinHandler!=handler)
            {
                // A handler that replaces another one uses the events already subscribed.
                bool subscribed = CurrentPinHandler != null;
                CurrentPinHandler = handler;
                if(CurrentPinHandler==null)
                {
                    CommPort.PinChanged -= CommPort_PinChanged;
                    CommPort.ErrorReceived -= CommPort_ErrorReceived;
                } else if(!subscribed)
                {
                    CommPort.PinChanged += CommPort_PinChanged;
                    CommPort.ErrorReceived += CommPort_ErrorReceived;
                }
            }
        }

        /// <summary>
        /// Error events reach the shared handler with 0 in the pin argument; pin changes below pass
        /// 0 in the error argument.
        /// </summary>
        private void CommPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (CurrentPinHandler!=null)
                CurrentPinHandler(this, 0, e.EventType);
        }

        private void CommPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (CurrentPinHandler != null)
                CurrentPinHandler(this, e.EventType, 0);
        }
        #endregion
        /// <summary>
        /// Flag allow async driver - some damaged drivers hang during Close
        /// </summary>
        public static bool AsyncDriver = true;

    }
}
