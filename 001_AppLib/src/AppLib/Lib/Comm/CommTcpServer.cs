using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using UtilsLib;

namespace AppLib.Lib.Comm {
    /// <summary>
    /// Listens on ServerAddress:TcpPort and wraps each accepted socket in a CommTcpClient, which is
    /// then passed to AcceptEvent.
    /// </summary>
    public class CommTcpServer:IDisposable {
        TcpListener Listener;
        public IPAddress ServerAddress { get; set; } = IPAddress.Any;
        public int TcpPort { get; set; }
        public CommTcpServer() { }
        public CommTcpServer(int port) { TcpPort=port; }
        public ICommProvider_Delegates.ServerAcceptDelegate AcceptEvent { get; set; }
        /// <summary>
        /// Returns false when the server is already running. If Start or BeginAcceptSocket throws,
        /// the exception propagates and the new listener is stopped.
        /// </summary>
        public bool Start() {
            bool ok=false;
            TcpListener l=null;
            try {
                if (Listener == null) {
                    l = new TcpListener(ServerAddress, TcpPort);
                    l.Start();
                    l.BeginAcceptSocket(AcceptCalback, l);
                    Listener=l;
                    ok=true;
                }
            } finally {
                if (!ok && l != null) 
                    try { l.Stop(); } catch { }
            }
            return ok;
        }

        private void AcceptCalback(IAsyncResult ar) {
            TcpListener l=(TcpListener)ar.AsyncState;
            try {
                Socket s=l.EndAcceptSocket(ar);
                CommTcpClient client=new CommTcpClient();
                // The accept is answered immediately. AcceptEvent runs on the thread pool so a
                // slow handler does not delay the next BeginAcceptSocket.
                if(AcceptEvent!=null && client.Accept(s)) {
                    ThreadPool.QueueUserWorkItem((state) => {
                        CommTcpClient cl=(CommTcpClient)state;
                        // A false return or an exception rejects the connection and the client is
                        // disposed. A true return passes ownership to the application.
                        bool ok=false;
                        try { ok=AcceptEvent(cl); } catch (Exception ex) { Log.Write(ex); }
                        if(!ok) {
                            try { cl.Dispose(); } catch { }
                        }
                    }, client);
                }
                else {
                    try { client.Dispose(); } catch { }
                    try { s.Dispose(); } catch { }
                }
                // Only one accept is ever pending; this re-arms it.
                l.BeginAcceptSocket(AcceptCalback, l);
            } catch (Exception ex) {
                // Stop in Dispose makes EndAcceptSocket throw ObjectDisposedException; it ends up
                // here and only gets logged. Any other failure re-arms the accept.
                Log.Write(ex);
                if(!(ex is ObjectDisposedException))
                    try { l.BeginAcceptSocket(AcceptCalback, l); } catch (Exception e) { Log.Write(e); }
            }
        }
        public void Dispose() {
            if(Listener!=null) {
                Listener.Stop();
                Listener=null;
            }
        }
    }
}
