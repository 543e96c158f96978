// Stand-in for a Modbus slave device: answers RTU, ASCII or TCP framed requests over a TCP
// listener on 127.0.0.1, from coils, discrete inputs, holding and input registers held in memory.
// It can answer every request with an exception code, or stay silent.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
	/// <summary>
	/// Serves a Modbus slave on each accepted connection. Serve loops on the chosen framing, and
	/// each framing reader cuts one request and checks its CRC, LRC or length header. It then
	/// passes the body to Process, which reads or writes the four tables under a lock on the
	/// instance, and frames the reply. Failed checks, other addresses and Silent get no reply.
	/// </summary>
	public class ModbusSlave : DeviceListener
	{
		public enum Framing { Rtu, Ascii, Tcp }

		public readonly Framing Mode;
		public byte Address = 1;
		public readonly bool[] Coils = new bool[0x10000];
		public readonly bool[] DiscreteInputs = new bool[0x10000];
		public readonly ushort[] HoldingRegisters = new ushort[0x10000];
		public readonly ushort[] InputRegisters = new ushort[0x10000];
		/// <summary>When nonzero, every request is answered with this exception code.</summary>
		public byte ExceptionCode;
		/// <summary>When true, requests are taken but never answered.</summary>
		public bool Silent;

		public ModbusSlave(Framing mode)
		{
			Mode = mode;
		}

		protected override void Serve(NetworkStream stream)
		{
			while (true)
			{
				switch (Mode)
				{
				case Framing.Rtu: ServeRtu(stream); break;
				case Framing.Ascii: ServeAscii(stream); break;
				default: ServeTcp(stream); break;
				}
			}
		}

		/// <summary>
		/// Real RTU framing ends a frame after 3.5 character times of silence. Here the length
		/// comes only from the function code: a code other than 15 or 16 is read as 8 bytes, and
		/// after a bad CRC the next byte is taken as a new frame.
		/// </summary>
		private void ServeRtu(Stream stream)
		{
			// The function code tells the length: writes of several items carry a byte count.
			byte[] head = ReadBytes(stream, 2);
			byte[] more;
			if (head[1] == 15 || head[1] == 16)
			{
				more = ReadBytes(stream, 5);
				more = Join(more, ReadBytes(stream, more[4]));
			}
			else
			{
				more = ReadBytes(stream, 4);
			}
			byte[] body = Join(head, more);
			byte[] crc = ReadBytes(stream, 2);
			ushort c = Crc16(body, body.Length);
			if (crc[0] != (byte)c || crc[1] != (byte)(c >> 8)) return;
			byte[] reply = Process(body);
			if (reply == null) return;
			c = Crc16(reply, reply.Length);
			Write(stream, Join(reply, new byte[] { (byte)c, (byte)(c >> 8) }));
		}

		private void ServeAscii(Stream stream)
		{
			while (ReadByte(stream) != ':') { }
			StringBuilder hex = new StringBuilder();
			byte b;
			while ((b = ReadByte(stream)) != 13) hex.Append((char)b);
			if (ReadByte(stream) != 10 || hex.Length < 6 || (hex.Length & 1) != 0) return;
			byte[] frame = new byte[hex.Length / 2];
			byte sum = 0;
			for (int i = 0; i < frame.Length; i++)
			{
				frame[i] = Convert.ToByte(hex.ToString(2 * i, 2), 16);
				sum += frame[i];
			}
			if (sum != 0) return;
			byte[] body = new byte[frame.Length - 1];
			Array.Copy(frame, body, body.Length);
			byte[] reply = Process(body);
			if (reply == null) return;
			StringBuilder s = new StringBuilder(":");
			byte lrc = 0;
			foreach (byte r in reply)
			{
				lrc -= r;
				s.Append(r.ToString("X2"));
			}
			s.Append(lrc.ToString("X2")).Append("\r\n");
			Write(stream, Encoding.ASCII.GetBytes(s.ToString()));
		}

		private void ServeTcp(Stream stream)
		{
			byte[] head = ReadBytes(stream, 6);
			byte[] body = ReadBytes(stream, (head[4] << 8) | head[5]);
			byte[] reply = Process(body);
			if (reply == null || head[2] != 0 || head[3] != 0) return;
			head[4] = (byte)(reply.Length >> 8);
			head[5] = (byte)reply.Length;
			Write(stream, Join(head, reply));
		}

		/// <summary>
		/// Takes a request body (slave address, function code, data) and gives the reply body, or
		/// null when the request is for another slave or the slave is silent.
		/// </summary>
		private byte[] Process(byte[] req)
		{
			Interlocked.Increment(ref Requests);
			// Modbus defines address 0 as a broadcast that every slave carries out without
			// replying. This stub drops it like any other address that is not Address.
			if (req.Length < 6 || req[0] != Address || Silent) return null;
			int fc = req[1];
			int addr = (req[2] << 8) | req[3];
			int qty = (req[4] << 8) | req[5];
			if (ExceptionCode != 0) return Exception(fc, ExceptionCode);
			lock (this)
			{
				switch (fc)
				{
				case 1:
				case 2:
					{
						if (qty < 1 || qty > 2000) return Exception(fc, 3);
						if (addr + qty > 0x10000) return Exception(fc, 2);
						bool[] table = fc == 1 ? Coils : DiscreteInputs;
						byte[] reply = new byte[3 + (qty + 7) / 8];
						reply[2] = (byte)(reply.Length - 3);
						for (int i = 0; i < qty; i++)
							if (table[addr + i]) reply[3 + i / 8] |= (byte)(1 << (i % 8));
						return Head(reply, req);
					}
				case 3:
				case 4:
					{
						if (qty < 1 || qty > 125) return Exception(fc, 3);
						if (addr + qty > 0x10000) return Exception(fc, 2);
						ushort[] table = fc == 3 ? HoldingRegisters : InputRegisters;
						byte[] reply = new byte[3 + 2 * qty];
						reply[2] = (byte)(2 * qty);
						for (int i = 0; i < qty; i++)
						{
							reply[3 + 2 * i] = (byte)(table[addr + i] >> 8);
							reply[4 + 2 * i] = (byte)table[addr + i];
						}
						return Head(reply, req);
					}
				case 5:
					if (qty != 0xFF00 && qty != 0) return Exception(fc, 3);
					Coils[addr] = qty == 0xFF00;
					return Copy(req, 6);
				case 6:
					HoldingRegisters[addr] = (ushort)qty;
					return Copy(req, 6);
				case 15:
					if (qty < 1 || qty > 1968 || req.Length < 7 || req[6] != (qty + 7) / 8 || req.Length < 7 + req[6])
						return Exception(fc, 3);
					if (addr + qty > 0x10000) return Exception(fc, 2);
					for (int i = 0; i < qty; i++)
						Coils[addr + i] = (req[7 + i / 8] & (1 << (i % 8))) != 0;
					return Copy(req, 6);
				case 16:
					if (qty < 1 || qty > 123 || req.Length < 7 || req[6] != 2 * qty || req.Length < 7 + req[6])
						return Exception(fc, 3);
					if (addr + qty > 0x10000) return Exception(fc, 2);
					for (int i = 0; i < qty; i++)
						HoldingRegisters[addr + i] = (ushort)((req[7 + 2 * i] << 8) | req[8 + 2 * i]);
					return Copy(req, 6);
				default:
					return Exception(fc, 1);
				}
			}
		}

		private byte[] Exception(int fc, byte code)
		{
			return new byte[] { Address, (byte)(fc | 0x80), code };
		}

		private static byte[] Head(byte[] reply, byte[] req)
		{
			reply[0] = req[0];
			reply[1] = req[1];
			return reply;
		}

		private static byte[] Copy(byte[] data, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(data, result, count);
			return result;
		}

		private static byte[] Join(byte[] a, byte[] b)
		{
			byte[] result = new byte[a.Length + b.Length];
			a.CopyTo(result, 0);
			b.CopyTo(result, a.Length);
			return result;
		}

		/// <summary>CRC-16 of Modbus RTU: polynomial 0xA001 (reflected 0x8005), start 0xFFFF.</summary>
		private static ushort Crc16(byte[] data, int count)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < count; i++)
			{
				crc ^= data[i];
				for (int j = 0; j < 8; j++)
					crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
			}
			return crc;
		}
	}
}
