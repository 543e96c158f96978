using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UtilsLib;

namespace AppLib.Lib.Comm {
    /// <summary>
    /// Wraps a provider and adds byte-level buffering, locking on the provider, and a receive task
    /// used when the provider cannot receive asynchronously itself.
    /// </summary>
    public class Communication:ICommProvider, IConnectable {
        /// <summary>
        /// Set of log names that turn on traffic logging. A provider is logged when any of its
        /// LogNames is in the set.
        /// </summary>
        public static SortedSet<string> CommunicationLog=new SortedSet<string>();
        public static int CommunicationLog_Address=-1;
        public const string DETAIL_LOG="Detail";
        public static readonly string[] DETAIL_LOG_ARRAY=new String[] { "Detail" };

        public ICommProvider Provider;
        /// <summary>
        /// Vrací délku posledního datového paketu, který byl odeslán metodou Transmit
        /// </summary>
        public int LastTrasnmitBytes;
        //* Pro ReceivePorvider
        byte[] ReceiveBuffer;
        /// <summary>
        /// ReceiveBuffer holds the last block received and this is the next unread byte. Both reset
        /// to null and 0 together whenever the stream is reset.
        /// </summary>
        int ReceiveBuffer_index;
        private const string ReadInAsyncReceiveStr = "Pokus volat funkci Read ve chvíli kdy je povolen asynchronni příjem";
        public static bool CanLog(ICommProvider provider) {
            foreach (string key in provider.LogNames) {
                if (Communication.CommunicationLog.Contains(key))
                    return true;
            }
            return false;
        }

        public static bool CanLog(string[] names) {
            foreach (string key in names) {
                if (Communication.CommunicationLog.Contains(key))
                    return true;
            }
            return false;
        }

		/// <summary>
        /// Vytvoøí provider komunikace z již existujícího ICommProvider
        /// </summary>
        /// <param name="provider">Provider komunikace</param>
        public Communication(ICommProvider provider) {
			Provider = provider;
		}
        /// <summary>
        /// Vytvoøí komunikaèní provider z konfiguraèní struktury
        /// </summary>
        /// <param name="cfg">Konfiguraèní struktura</param>
        public Communication(StringUtils.ConfigParams cfg) {
			init(cfg);
        }
        /// <summary>
        /// Vytvoøí komunikaèní provider z konfiguraèního øetìzce
        /// </summary>
        /// <param name="config">Konfiguraèní øetìzec</param>
        public Communication(string config) {
			init(StringUtils.DecodeConfigString(config));
		}
        /// <summary>
        /// Inicilaizuje komunikaèní provider z konfiguraèní struktury
        /// </summary>
        /// <param name="cfg">Kofiguraèní struktura</param>
		void init(StringUtils.ConfigParams cfg) {
            // Picks the provider type from the configuration and creates it with its parameterless
            // constructor. If that fails, Provider stays null and every call becomes a no-op,
            // returns false, or returns null.
            Type intf = NetUtils.GetCommInterface(cfg);
			if (intf != null) {
				ICommProvider cp = Activator.CreateInstance(intf) as ICommProvider;
				if (cp != null) {
                    if (cp.SetParameters(cfg))
                        Provider = cp;
                    else
                        cp.Dispose();
				} else {
                    Log.Write(LogType.ERROR, "Communication.init() Neznámý provider {0}", intf.Name);
                }
            } else {
                Log.Write(LogType.ERROR, "Communication.init() Nenalezen provider, konf.řetězec:'{0}'", cfg.ToString());
            }
        }

        /// <summary>
        /// Nastaví a vrátí časy komunikace
        /// </summary>
        public CommTimeout Timeouts {
			// Returns the provider's own CommTimeout object, so changes made to it affect the
			// provider directly.
			get { CommTimeout t; if (Provider != null) lock (Provider) t = Provider.Timeouts; else return null; return t; } 
			set { if (Provider != null) lock (Provider) Provider.Timeouts = value; }
		}

        /// <summary>
        /// Vrací Provider komunikačního rozhraní
        /// </summary>
        public ICommProvider Interface { get { return Provider; } }
        /// <summary>
        /// Vrací informaci o tom, zda-li se providerovi daøí strojovì komunikovat s jeho protìjkem
        /// </summary>
        public bool IsConnected { get { bool res; if (Provider != null) lock (Provider) res = Provider.IsConnected; else return false; return res; } }

		/// <summary>
		/// Odpojí portu a uvolní z pamìti dynamickou strukturu
		/// </summary>
        public bool Close() {
            ReceiveBuffer_index = 0;
            ReceiveBuffer = null;
            if (Provider != null) {
                Provider.Close();
            }
            // The provider is closed before the task is stopped, so a Receive the task is blocked
            // in returns or throws promptly instead of holding up Wait.
            ReceiveTask_Stop();
			return true;
		}
        /// <summary>
		/// Pøipojí port, musí být nakonfigurován
		/// </summary>
		public bool Connect() {
			bool ok=false;
			if (Provider != null) {
				lock (Provider) {
					ReceiveBuffer_index = 0;
					ReceiveBuffer = null;
					ok = Provider.Connect();
                    // Wakes the receive task from its one-second disconnected wait so receiving
                    // starts immediately after connecting.
                    if (ReceiveTask != null) {
                        lock (ReceiveTask) {
                            Monitor.Pulse(ReceiveTask);
                        }
                    }
				}
			}
            return ok;
		}

        /// <summary>
        /// Nabízí jména subjektù loggu, ke kterým má být pøiøazen výpis pøenosového kanálu
        /// </summary>
        public string[] LogNames { get { if (Provider != null) return UtilsLib.Lib.Join(Provider.LogNames, GetType().Name); else return new String[] { GetType().Name }; } }
        /// <summary>
        /// Odpojí port
		/// </summary>
		public bool Disconnect() {
			bool ok;
			if (Provider != null) {
				lock (Provider) {
					ok = Provider.Disconnect();
				}
			} else return false;
			return ok;
		}
        /// <summary>
        /// Provede odpojení komunikace a kompletní uvolnìní z pamìti
        /// </summary>
        public void Dispose() {
            ReceiveBuffer_index = 0;
            ReceiveBuffer = null;
            if (Provider != null) {
				Provider.Dispose();
				Provider=null;
			}
            ReceiveTask_Stop();
		}
        /// <summary>
        /// Vyèistí spolupracující FIFO bufery datového kanálu
        /// </summary>
        public void Purge(PurgeMode mode) {
			if (Provider != null) {
				lock (Provider) {
					Provider.Purge(mode);
					if((mode & (PurgeMode.Transmit))!=0)
						LastTrasnmitBytes=0;
                    if ((mode & (PurgeMode.Receive | PurgeMode.DriverReceiveBuffer)) != 0) {
                        ReceiveBuffer_index = 0;
                        ReceiveBuffer = null;
                    }
				}
			}
		}
        /// <summary>
        /// Provede pøíjem jedné zprávy z datového kanálu
        /// </summary>
        /// <param name="timeout">Timeout operace pøíjmu v sekundách</param>
        /// <returns>Received message as byte[] or null if any error (timeout,...)</returns>
        public byte[] Receive(double timeout) {
            // Reading directly would compete with the background task for data, so it is forbidden
            // while the task exists.
            if (ReceiveTask != null)
                throw new InvalidOperationException(ReadInAsyncReceiveStr);
            // Returns what ReceiveByte left unread before asking the provider for more.
            if (ReceiveBuffer != null && ReceiveBuffer_index < ReceiveBuffer.Length) {
                byte[] b = UtilsLib.Lib.SubArray(ReceiveBuffer, ReceiveBuffer_index);
                ReceiveBuffer = null;
                return b;
            } else {
                byte[] b;
                if (Provider != null) {
                    lock (Provider) {
                        b = Provider.Receive(timeout);
                    }
                } else return null;
                return b;
            }
		}

        /// <summary>
        /// Pokusí se pøeèíst jeden byte z bufferu, pokud je buffer prázdný, pokusí se pøeèíst dalí blok
        /// </summary>
        /// <param name="timeout">Timeout pro èíení</param>
        /// <returns>Pøeèítaný byte</returns>
        public int ReceiveByte(double timeout) {
            if (ReceiveTask != null)
                throw new InvalidOperationException(ReadInAsyncReceiveStr);
            if (ReceiveBuffer != null) {
                if (ReceiveBuffer_index < ReceiveBuffer.Length) {
                    return ReceiveBuffer[ReceiveBuffer_index++];
                } else {
                    ReceiveBuffer = null;
                    ReceiveBuffer_index = 0;
                }
            }
            if (Provider != null) {
                lock (Provider) {
                    try {
                        // Only TimeoutException is caught. Socket errors from the provider still
                        // propagate to the caller.
                        ReceiveBuffer = Provider.Receive(timeout);
                        if (ReceiveBuffer != null && ReceiveBuffer.Length > 0) {
                            ReceiveBuffer_index = 1;
                            // -1 means no data, which keeps it apart from byte values 0 to 255, as
                            // with Stream.ReadByte.
                            return ReceiveBuffer[0];
                        }
                    } catch (TimeoutException ex) {
                        Log.Write(ex);
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Vrací informaci o tom, e je zpráva v bufferu
        /// </summary>
        public int Ready {
            get {
                // Counts only buffered bytes, not bytes waiting in the provider.
                if (!IsConnected || ReceiveBuffer == null || ReceiveBuffer.Length <= ReceiveBuffer_index)
                    return 0;
                return ReceiveBuffer.Length - ReceiveBuffer_index;
            }
        }
        /// <summary>
        /// Nastaví parametry komunikaèního rozhraní
        /// </summary>
        /// <param name="cfg_par">Parametry komunikace</param>
        public bool SetParameters(StringUtils.ConfigParams cfg_par) {
            bool res;
            if (Provider != null) {
                lock (Provider) {
                     res = Provider.SetParameters(cfg_par);
                }
            } else return false;
            return res;
        }
        /// <summary>
        /// Vysílá pole bytù put or push string
        /// </summary>
        /// <param name="buffer">Buffer se stringem</param>
        /// <param name="size">Velikost vysílaného bloku dat</param>
        /// <param name="timeout">Doba pro získání pøipojení a vstupu pro vysílání dat</param>
        public void Transmit(byte[] buffer, int size, double timeout) {
			if (Provider != null) {
				lock (Provider) {
					Provider.Transmit(buffer,size, timeout);
					LastTrasnmitBytes=size;
				}
			}
		}
        /// <summary>
        /// Vysílá pole bytù znakovou øadu s timeoutem z ar.SetTimeouts, timeout v sekundách
        /// </summary>
        /// <param name="buffer">Buffer se stringem</param>
        public void Transmit(byte[] buffer) {
            CommTimeout ct = Timeouts;
            if(ct!=null)
                Transmit(buffer,buffer.Length,ct.TransmitTimeout + ct.CharcterTime * buffer.Length);
        }

        // Asynchronní pøíjem

        ICommProvider_Delegates.AsyncReceiveDelegate ReceiveHandler;
        object ReceiveState;
        Task<int> ReceiveTask;
        CancellationTokenSource ReceiveTask_Abort;

        public bool AsyncReceiveSupport { get { return true; } }
        public bool AsyncReceive {
            get {
                if(Provider!=null && Provider.AsyncReceiveSupport)
                    return Provider.AsyncReceive;
                return (ReceiveTask!=null);
            }
            set {
                if(Provider!=null && Provider.AsyncReceiveSupport)
                    Provider.AsyncReceive=value;
                else {
                    if(value) {
                        if(ReceiveTask==null) {
                            // Each task gets its own abort flag, so a task that ReceiveTask_Stop gave
                            // up on stays aborted when a new one is started.
                            CancellationToken abort=(ReceiveTask_Abort=new CancellationTokenSource()).Token;
                            // LongRunning gives the task its own thread, because it blocks in
                            // Receive for as long as it runs.
                            ReceiveTask=new Task<int>(() => ReceiveTask_Run(abort), TaskCreationOptions.LongRunning);
                            ReceiveTask.Start();
                        }
                    }else {
                        ReceiveTask_Stop();
                    }
                }
            }
        }
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state) {
            if(Provider!=null && Provider.AsyncReceiveSupport)
                Provider.SetAsyncReceiveHandler(handler, state);
            else {
                ReceiveHandler=handler;
                ReceiveState=state;
            }
        }
        /// <summary>
        /// Waits until connected, then loops over Receive with TotalTimeout, or 2 s when none is
        /// set. An exception is logged and restarts the outer loop after the same wait as a
        /// disconnected link.
        /// </summary>
        int ReceiveTask_Run(CancellationToken abort) {
            while(!abort.IsCancellationRequested) {
                // Locks the same ReceiveTask object that Connect and ReceiveTask_Stop pulse.
                while(!IsConnected && !abort.IsCancellationRequested) {
                    lock(ReceiveTask) {
                        Monitor.Wait(ReceiveTask,1000);
                    }
                }
                try {
                    while(IsConnected && !abort.IsCancellationRequested) {
                        ICommProvider icomm=Provider;
                        if(icomm!=null) {
                            double tout=2.0;
                            CommTimeout ct=icomm.Timeouts;
                            if(ct!=null)
                                tout=ct.TotalTimeout;
                            byte[] b=icomm.Receive(tout);
                            if(b!=null && b.Length>0 && ReceiveHandler!=null)
                                ReceiveHandler(b,b.Length,ReceiveState);
                        }
                    }
                } catch(Exception ex) {
                    Log.Write(ex);
                    if(!abort.IsCancellationRequested)
                        lock(ReceiveTask) {
                            Monitor.Wait(ReceiveTask,1000);
                        }
                }
            }
            return 0;
        }
        void ReceiveTask_Stop() {
            if(ReceiveTask!=null) {
                ReceiveTask_Abort.Cancel();
                lock(ReceiveTask) {
                    Monitor.Pulse(ReceiveTask);
                }
                // Waits at most 2 s, longer than one wait cycle. A task stuck in Receive is only
                // logged and then forgotten.
                if(!ReceiveTask.Wait(2000))
                    Log.Write(LogType.ERROR | LogType.WARNING,"Communication.ReceiveTask_Stop() Chyba při ukončocání úlohy");
                ReceiveTask=null;
            }
        }
    }
}
