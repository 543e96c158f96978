/*
 * Wraps a TCP socket as a communication provider that either dials the configured server and port
 * or adopts a socket passed in through Accept. Connect resolves the server and waits on an event
 * that the connect callback sets, so it can give up after ConnectTimeout. When asynchronous
 * receive is enabled, a successful connect starts a chain of BeginReceive calls that passes each
 * chunk to the registered handler. Otherwise Receive and Transmit block on the socket, using
 * timeouts converted from seconds. Traffic logging as hex is switched on at connect or accept when
 * Communication.CanLog matches one of LogNames.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using UtilsLib;
using System.Windows;

namespace AppLib.Lib.Comm{
    class CommTcpClient : ICommProvider, IConnectable {
        /// <summary>
        /// Windows Sockets error code for a timed-out connection; connect_with_timeout throws it as
        /// a SocketException when no exception came from the callback.
        /// </summary>
        public const int WSAETIMEDOUT = 10060;
        public const string PROVIDER_NAME="TCP_CLIENT";	// jazyk konfiguraèního øetìzce pro komunikaci

        private Socket CommSocket;
        public string Server;
        public int Port;
        protected bool CommLog;
		/// <summary>
		/// Shared by all instances and set in the static constructor (default true, then passed to
		/// Config.Setting); AsyncReceive can be turned on only while it is true.
		/// </summary>
		public static bool AsyncDriver;

        static CommTcpClient() {
            AsyncDriver = true;
            Config.Setting("CommTcpClient.AsyncDriver", ref AsyncDriver);
        }

		public CommTimeout Timeouts {
			get { return Timeouts_; }
			set { Timeouts_ = value; }
		}
		private CommTimeout Timeouts_;
		private bool IsConnected_;
		/// <summary>
		/// True only while the flag set by Connect or Accept is on and the socket itself reports a
		/// connection.
		/// </summary>
		public bool IsConnected { get { if (!IsConnected_ || CommSocket == null) return false; return CommSocket.Connected; } }
		public ICommProvider Interface { get { return this; } }
		/// <summary>
		/// Bytes the socket has already buffered, or 0 when not connected.
		/// </summary>
		public int Ready { get { if (!IsConnected) return 0; return CommSocket.Available; } }

        /// <summary>
        /// Parametry èasových prodlev pro LAN (nastavuje Timeouts)
        /// </summary>
        public void LanTimeouts() {
            // CommTimeout is a class, so ct is the same object as Timeouts_ and these assignments
            // change it in place.
            CommTimeout ct = Timeouts_;
            ct.CharcterTime = 10e-6; //10us
            ct.ConnectTimeout = 5.0;
            ct.InitTimeout = 4.0;
            ct.MaxSpace = 0.1; //100ms
            ct.TotalTimeout = 5.0;
        }

        /// <summary>
        /// Scratch buffer for blocking Receive; SetParameters can resize it, and each call returns
        /// a new array holding only the bytes read.
        /// </summary>
        private byte[] ReceiveBuffer = new byte[2048];

		public CommTcpClient() {
            Timeouts_ = new CommTimeout();
            LanTimeouts();
		}
		/// <summary>
		/// Uzavøìt port, není možné po jeho uzavøení pou¾ít Close
		/// </summary>
		public bool Close() {
			bool ok = true;
			// The field is cleared before shutdown so IsConnected and Ready report false at once;
			// failures in Shutdown or Close give false, a Dispose failure is ignored.
			Socket s = CommSocket;
            if (s != null) {
				CommSocket = null;
				IsConnected_ = false;
				try { s.Shutdown(SocketShutdown.Both); }
				catch {
					ok = false;
				}

				try { s.Close(); }
				catch {
					ok = false;
				}

				try { s.Dispose(); }
				catch {
				}

			}
			return ok;
		}

        /// <summary>
        /// Hand-off between connect_with_timeout and ConnectCalback: the callback records success
        /// or the exception, then sets the event the caller waits on.
        /// </summary>
        private ManualResetEvent ConnectEvent;
        private bool ConnectResult;
        private Exception ConnectException;

        /// <summary>
        /// ASynchronní volání s èasovým limitem
        /// </summary>
        private void connect_with_timeout(IPAddress[] ipaddress) {
            if (ConnectEvent == null)
                ConnectEvent = new ManualResetEvent(false);  //non-signaled state (blocking NE)
            else
                ConnectEvent.Reset();
            ConnectResult = false;
            ConnectException = null;

            CommSocket.BeginConnect(ipaddress, Port, ConnectCalback, CommSocket);
            // Fails when the wait runs out, the callback reported failure, or the socket is not
            // connected; for example ConnectTimeout 5.0 gives WaitOne(5000).
            if (!ConnectEvent.WaitOne(CommTimeout.TimeoutToMs(Timeouts_.ConnectTimeout)) || !ConnectResult || !CommSocket.Connected) {
                CommSocket.Close();
                // An exception from EndConnect is rethrown in preference to the generic timeout
                // error.
                if (ConnectException != null) throw ConnectException;
                throw new SocketException(WSAETIMEDOUT); //timeout
            }
        }

        private void ConnectCalback(IAsyncResult ar) {
            try {
                ConnectResult = false;
                Socket s=ar.AsyncState as Socket;

                if(s!=null){
                    s.EndConnect(ar);
                    ConnectResult = true;
                }

            } catch (Exception ex) {
                ConnectResult = false;
                ConnectException = ex;
            } finally {
                // Set in finally so the waiting thread is released on success and failure alike.
                ConnectEvent.Set();
            }
        }
		public bool Connect() {
			bool ok = false;
			if (IsConnected) Disconnect();
			IPAddress[] ipaddress;

            //preklad adresy serveru
            ipaddress = NetUtils.GetServerIP(Server);

			// If the server cannot be resolved, no socket work is done and false is returned.
			if (ipaddress != null) {
				// A socket kept by Disconnect(true) is connected again; otherwise a new one is made.
				Socket s = CommSocket;
				if (s == null) {
					s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
				}
				CommSocket = s;
                try {
                    connect_with_timeout(ipaddress);
                } catch(Exception ex) {
                    // The closed socket is forgotten so a later Connect starts fresh.
                    // throw ex resets the stack trace of the original exception.
                    CommSocket = null;
                    throw ex;
                }
                if (Communication.CanLog(this)) CommLog = true;
                IsConnected_ = true;
                ok = true;
			}
            // The receive chain starts only after IsConnected_ is set, since StartAsyncReceive
            // checks IsConnected.
            if (ok) StartAsyncReceive();
            else CommSocket = null;
            return ok;
		}

        /// <summary>
        /// Pøevzít pøipojený socket jako "klientský" pøi pøijetí spojení
        /// </summary>
		public bool Accept(Socket socket) {
            // Adopts an already connected socket, such as one from CommTcpServer, without
            // resolving or connecting; Server is not set here.
            CommSocket = socket;
            if (Communication.CanLog(this)) CommLog = true;
			IsConnected_=true;
            StartAsyncReceive();
            return true;
		}
		#region Implementace ICommProvider
        public string[] LogNames { get { return new string[] { Server, GetType().Name }; } }

		public bool Disconnect() {
			bool ok = false;
			// Returns false when not connected or when the socket disconnect throws.
			if (IsConnected_) {
				try {
					// Disconnect(true) keeps the socket, and the next Connect reuses it.
					CommSocket.Disconnect(true);
					IsConnected_ = false;
					ok = true;
				} catch {
				}
			}
			return ok;
		}

		public void Dispose() {
			Close();
		}
		public void Purge(PurgeMode mode) {
		}

		public byte[] Receive(double timeout) {
			byte[] data = null;
            if (IsConnected) {
                int time_ms = CommTimeout.TimeoutToMs(timeout);
                // Written only when changed; a timeout of 0 or less converts to 0 ms, which the
                // socket treats as no limit.
                if (CommSocket.ReceiveTimeout != time_ms) CommSocket.ReceiveTimeout = time_ms;
                SocketError error;
                // This overload reports errors through the out parameter instead of throwing a
                // SocketException; zero bytes leaves the result null.
                int len = CommSocket.Receive(ReceiveBuffer, 0, ReceiveBuffer.Length, SocketFlags.None, out error);
				if (len > 0) {
					data = new byte[len];
					Array.Copy(ReceiveBuffer, data, len);
                    if (CommLog) Log.Write(LogType.COMM_RECEIVE, "{0} {1}", Server ?? GetType().Name, StringUtils.ToHexadecimalString(data, ' ', len));
				}
			}
			return data;
		}
		public bool SetParameters(StringUtils.ConfigParams cfg_par) {
            // Keys missing from cfg_par keep the current values; a non-numeric port or buffer size
            // makes int.Parse throw.
            if (cfg_par.ContainsKey(NetUtils.cfgHost)) {
                Server = cfg_par[NetUtils.cfgHost];
            }
            if (cfg_par.ContainsKey(NetUtils.cfgPort)) {
                Port = int.Parse(cfg_par[NetUtils.cfgPort]);
            }
            if (cfg_par.ContainsKey(NetUtils.cfgReceiveBuffer)) {
                ReceiveBuffer = new byte[int.Parse(cfg_par[NetUtils.cfgReceiveBuffer])];
            }
            return true;
		}

		public void Transmit(byte[] buffer, int size, double timeout) {
            if (IsConnected) {
                // In asynchronous mode the send is only started, the timeout is not used, and
                // errors reach SendCallback rather than the caller.
                if (AsyncReceive_) {
                    CommSocket.BeginSend(UtilsLib.Lib.SubArray(buffer,0,size), 0, size, SocketFlags.None, SendCallback, CommSocket);
                    if (CommLog) Log.Write(LogType.COMM_TRANSMIT, "{0} {1}",Server ?? GetType().Name, StringUtils.ToHexadecimalString(buffer, ' ', size));
                } else {
                    int time_ms = CommTimeout.TimeoutToMs(timeout);
                    if (CommSocket.SendTimeout != time_ms) CommSocket.SendTimeout = time_ms;
                    CommSocket.Send(buffer, size, SocketFlags.None);
                    if (CommLog) Log.Write(LogType.COMM_TRANSMIT, "{0} {1}", Server ?? GetType().Name, StringUtils.ToHexadecimalString(buffer, ' ', size));
                }
			}
		}
        /// <summary>
        /// Completes a send started by Transmit; an error is only logged.
        /// </summary>
        static void SendCallback(IAsyncResult ar) {
            try {
                Socket s = (Socket)ar.AsyncState;
                s.EndSend(ar);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }
        #endregion

        ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler;
        object ReceiveState;
        public bool AsyncReceiveSupport { get { return AsyncDriver; } }
		private bool AsyncReceive_;
        public bool AsyncReceive {
            get { return AsyncReceive_; }
            set {
                // The flag is changed only after the checks, so a rejected change leaves it as it was.
                if (value) {
                    if (!AsyncDriver) throw new NotSupportedException("Asynchronní driver zakázán!");
                    AsyncReceive_ = value;
                    StartAsyncReceive();
                } else {
                    // Turning the mode off is refused while a link is up, since a receive chain
                    // may be running.
                    if (IsConnected) throw new InvalidOperationException("Vlastnost AsyncReceive nemůže být nastavena na false v době kdy je aktivní asynchronní příjem");
                    AsyncReceive_ = value;
                }
            }
        }
        private void StartAsyncReceive() {
            if (AsyncReceive_ && CommSocket!=null) {
                // Same lock as AsyncReceiveCallback, so socket setup and BeginReceive do not
                // interleave with the callback's EndReceive.
                lock (this) {
                    if(CommSocket.ReceiveTimeout>0)
                        CommSocket.ReceiveTimeout=0;
                    if(CommSocket.Blocking)
                        CommSocket.Blocking=false;
                    if (IsConnected) {
                        // Each BeginReceive gets a new buffer, passed as its state, so the handler
                        // may keep a chunk while the next one is filled.
                        byte[] buf = new byte[2048];
                        CommSocket.BeginReceive(buf, 0, buf.Length, SocketFlags.None, new AsyncCallback(AsyncReceiveCallback), buf);
                    }
                }
            }
        }
        private void AsyncReceiveCallback(IAsyncResult ar) {
            bool cont = false;  //indikuje pokraèování pøíjmu (resp. odpojení)
            try {
                int receieved=0;
                byte[] buf=null;
                lock (this) {
                    // A null socket means Close ran meanwhile; buf stays null and the chain ends.
                    if (CommSocket != null) {
                        receieved = CommSocket.EndReceive(ar);
                        buf=(byte[])ar.AsyncState;
                    }
                }
                // Zero bytes means the peer closed the connection, so cont stays false.
                if (buf!=null && receieved>0) {
                    cont = true;
                    if (CommLog) Log.Write(LogType.COMM_RECEIVE, "{0} {1}", Server ?? GetType().Name, StringUtils.ToHexadecimalString(buf, ' ', receieved));
                    try {
                        if(ReceiveHandler!=null)
                            ReceiveHandler(buf, receieved, ReceiveState);
                    } catch (Exception ex) {
                        Log.Write(ex);
                    }
                }
                lock (this) {
                    if (cont) {
                        buf = new byte[2048];
                        CommSocket.BeginReceive(buf, 0, buf.Length, SocketFlags.None, new AsyncCallback(AsyncReceiveCallback), buf);
                    }
                }
            } catch (Exception) {
                Disconnect();
                cont = false;
            }
            // When the chain ends, the handler is called once more with null and 0 to signal that
            // the link is gone.
            if (!cont) {
                try {
                    if(ReceiveHandler!=null)
                        ReceiveHandler(null, 0, ReceiveState);
                    Disconnect();
                } catch (Exception ex) {
                    Log.Write(ex);
                }
            }
        }
        /// <summary>
        /// The handler runs on the socket callback thread for each received chunk.
        /// </summary>
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state) {
            ReceiveHandler = handler;
            ReceiveState = state;
        }
    }
}
