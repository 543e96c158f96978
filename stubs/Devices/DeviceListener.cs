// Stand-in for the link to a device that is not here: a TCP listener on 127.0.0.1 with a free
// port, serving each client that connects on its own thread through Serve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.Devices
{
	public abstract class DeviceListener : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private volatile bool stopped;

		/// <summary>Number of requests the device has taken, counted by the subclass.</summary>
		public int Requests;

		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
		public string Config { get { return "provider=TCP_CLIENT;host=127.0.0.1;port=" + Port; } }

		protected DeviceListener()
		{
			listener.Start();
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		private void AcceptLoop()
		{
			while (!stopped)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch { break; }
				lock (clients) clients.Add(client);
				new Thread(() => Run(client)) { IsBackground = true }.Start();
			}
		}

		private void Run(TcpClient client)
		{
			try
			{
				client.NoDelay = true;
				Serve(client.GetStream());
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
			finally
			{
				lock (clients) clients.Remove(client);
				client.Close();
			}
		}

		/// <summary>Reads requests from the stream and answers them until the client leaves.</summary>
		protected abstract void Serve(NetworkStream stream);

		protected static byte ReadByte(Stream stream)
		{
			int b = stream.ReadByte();
			if (b < 0) throw new EndOfStreamException();
			return (byte)b;
		}

		protected static byte[] ReadBytes(Stream stream, int count)
		{
			byte[] data = new byte[count];
			for (int i = 0; i < count; i++) data[i] = ReadByte(stream);
			return data;
		}

		/// <summary>Writes one whole frame, never interleaved with another one.</summary>
		protected void Write(Stream stream, byte[] data)
		{
			lock (clients) stream.Write(data, 0, data.Length);
		}

		/// <summary>Writes bytes to every connected client (unsolicited messages).</summary>
		public void SendToClients(byte[] data)
		{
			lock (clients)
			{
				foreach (TcpClient c in clients)
				{
					try { c.GetStream().Write(data, 0, data.Length); }
					catch (Exception) { }
				}
			}
		}

		public void Dispose()
		{
			stopped = true;
			listener.Stop();
			lock (clients)
			{
				foreach (TcpClient c in clients) c.Close();
				clients.Clear();
			}
		}
	}
}
