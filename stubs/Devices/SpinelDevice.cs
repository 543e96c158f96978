// Stand-in for a Spinel device (I/O module, temperature/humidity sensor or counter unit) over a
// TCP listener on 127.0.0.1. It answers binary frames (*a) and ASCII frames (*B, whose text is
// the instruction and its data in hex) from the state it holds, and sends unsolicited messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
	/// <summary>
	/// Answers Spinel requests on each accepted connection. Serve skips to the 0x2A start byte and
	/// picks the binary or ASCII reader. Only the binary reader checks a checksum. Both accept
	/// Address or the two group addresses, and pass the instruction and data to Execute. Execute,
	/// under a lock on the instance, handles the shared instructions, then hands others to the
	/// handler for Type. The 0xFF and '%' forms, and Silent, get no reply. SendUnsolicited pushes
	/// frames to all connected clients, with a signature that counts up and wraps at 0x7F.
	/// </summary>
	public class SpinelDevice : DeviceListener
	{
		public enum Kind { Quido, Tht, Garvibex }

		public class Counter
		{
			public byte Channel;
			public bool Input;
			public byte Status;
			public uint Count;
			public byte Decimals;
			public string Unit = string.Empty;
		}

		public class Sensor
		{
			public byte Number;
			public byte Type;
			public byte Status;
			public byte Unit;
			public string UnitText = string.Empty;
			public double Value;
		}

		public readonly Kind Type;
		public byte Address = 0x31;
		/// <summary>When true, requests are taken but never answered.</summary>
		public bool Silent;
		/// <summary>The next this many replies are sent with a wrong checksum.</summary>
		public int CorruptReplies;
		/// <summary>Requests received with a wrong checksum.</summary>
		public int CommErrors;
		public int Status;
		public bool ConfigEnabled;
		public byte[] UserData = new byte[16];
		public string Version = "Spinel stand-in v1.0";
		// Index 0 is unused, as in the device classes.
		public bool[] Inputs = new bool[9];
		public bool[] Outputs = new bool[9];
		public byte[] PulseTimes = new byte[9];
		public double[] Temperatures = new double[9];
		// Temperature, humidity and dew point in tenths (measure types 1, 2 and 3).
		public short[] Measures = { 235, 451, 108 };
		public ushort ProductNumber = 0x1234;
		public ushort SerialNumber = 0x0567;
		public DateTime Made = new DateTime(2021, 11, 5);
		public DateTime Clock = new DateTime(2024, 3, 9, 14, 25, 36);
		public List<Counter> Counters = new List<Counter>();
		public List<Sensor> Sensors = new List<Sensor>();
		private int sig;

		public SpinelDevice(Kind type)
		{
			Type = type;
		}

		protected override void Serve(NetworkStream stream)
		{
			while (true)
			{
				while (ReadByte(stream) != 0x2A) { }
				byte format = ReadByte(stream);
				if (format == 0x61)
					ServeBinary(stream);
				else if (format == 0x42)
					ServeAscii(stream);
			}
		}

		private void ServeBinary(Stream stream)
		{
			byte[] size = ReadBytes(stream, 2);
			byte[] rest = ReadBytes(stream, (size[0] << 8) | size[1]);
			byte[] frame = new byte[4 + rest.Length];
			frame[0] = 0x2A;
			frame[1] = 0x61;
			size.CopyTo(frame, 2);
			rest.CopyTo(frame, 4);
			Interlocked.Increment(ref Requests);
			if (frame.Length < 9 || frame[frame.Length - 2] != Checksum(frame, frame.Length - 2))
			{
				Interlocked.Increment(ref CommErrors);
				return;
			}
			int addr = frame[4];
			if (addr != Address && addr != 0xFE && addr != 0xFF) return;
			byte[] data = new byte[frame.Length - 9];
			Array.Copy(frame, 7, data, 0, data.Length);
			byte[] reply;
			int ack = Execute(frame[6], data, out reply);
			if (Silent || addr == 0xFF) return;
			byte[] packet = Frame(frame[5], ack, reply);
			if (CorruptReplies > 0)
			{
				CorruptReplies--;
				packet[packet.Length - 2] ^= 0xFF;
			}
			Write(stream, packet);
		}

		private void ServeAscii(Stream stream)
		{
			StringBuilder text = new StringBuilder();
			byte b;
			while ((b = ReadByte(stream)) != 13) text.Append((char)b);
			Interlocked.Increment(ref Requests);
			if (text.Length < 1) return;
			char addr = text[0];
			if (addr != (char)Address && addr != '$' && addr != '%') return;
			string hex = text.ToString(1, text.Length - 1);
			byte[] reply = null;
			int ack = 2;
			if (hex.Length >= 2 && (hex.Length & 1) == 0)
			{
				try
				{
					byte[] req = new byte[hex.Length / 2];
					for (int i = 0; i < req.Length; i++)
						req[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
					byte[] data = new byte[req.Length - 1];
					Array.Copy(req, 1, data, 0, data.Length);
					ack = Execute(req[0], data, out reply);
				}
				catch (FormatException) { ack = 2; }
			}
			if (Silent || addr == '%') return;
			StringBuilder s = new StringBuilder("*B");
			s.Append((char)Address).Append((char)('0' + ack));
			if (reply != null)
				foreach (byte r in reply) s.Append(r.ToString("X2"));
			s.Append('\r');
			Write(stream, Encoding.ASCII.GetBytes(s.ToString()));
		}

		/// <summary>Sends an unsolicited frame (ACK 0x0C-0x0F) to every connected master.</summary>
		public void SendUnsolicited(int ack, byte[] data)
		{
			SendToClients(Frame(Interlocked.Increment(ref sig) & 0x7F, ack, data));
		}

		/// <summary>Sends the record of one counter as an unsolicited "new data" message.</summary>
		public void SendCounter(int channel)
		{
			SendUnsolicited(0x0C, CounterRecord(channel));
		}

		private byte[] Frame(int msg_sig, int ack, byte[] data)
		{
			int n = data == null ? 0 : data.Length;
			byte[] packet = new byte[9 + n];
			packet[0] = 0x2A;
			packet[1] = 0x61;
			packet[2] = (byte)((5 + n) >> 8);
			packet[3] = (byte)(5 + n);
			packet[4] = Address;
			packet[5] = (byte)msg_sig;
			packet[6] = (byte)ack;
			if (n > 0) data.CopyTo(packet, 7);
			packet[7 + n] = Checksum(packet, 7 + n);
			packet[8 + n] = 0x0D;
			return packet;
		}

		private static byte Checksum(byte[] packet, int count)
		{
			byte sum = 0xFF;
			for (int i = 0; i < count; i++) sum -= packet[i];
			return sum;
		}

		/// <summary>Carries out one instruction; gives the ACK code and the reply data.</summary>
		private int Execute(byte inst, byte[] data, out byte[] reply)
		{
			reply = null;
			lock (this)
			{
				switch (inst)
				{
				case 0xE1:
					if (data.Length < 1) return 3;
					Status = data[0];
					return 0;
				case 0xE2:
					if (data.Length < 1 || data[0] + data.Length - 1 > UserData.Length) return 3;
					Array.Copy(data, 1, UserData, data[0], data.Length - 1);
					return 0;
				case 0xE3:
					return 0;
				case 0xE4:
					ConfigEnabled = true;
					return 0;
				case 0xF1:
					reply = new byte[] { (byte)Status };
					return 0;
				case 0xF2:
					reply = (byte[])UserData.Clone();
					return 0;
				case 0xF3:
					reply = Encoding.ASCII.GetBytes(Version);
					return 0;
				case 0xF4:
					reply = new byte[] { (byte)CommErrors };
					return 0;
				case 0x20:
					foreach (byte b in data)
					{
						if ((b & 0x7F) < 1 || (b & 0x7F) >= Outputs.Length) return 3;
						Outputs[b & 0x7F] = (b & 0x80) != 0;
					}
					return 0;
				case 0x30:
					reply = Bits(Outputs);
					return 0;
				case 0x31:
					reply = Bits(Inputs);
					return 0;
				}
				switch (Type)
				{
				case Kind.Quido: return Quido(inst, data, out reply);
				case Kind.Tht: return Tht(inst, out reply);
				default: return Garvibex(inst, data, out reply);
				}
			}
		}

		private int Quido(byte inst, byte[] data, out byte[] reply)
		{
			reply = null;
			MemoryStream m = new MemoryStream();
			switch (inst)
			{
			case 0x23:
				if (data.Length < 1) return 3;
				for (int i = 1; i < data.Length; i++)
				{
					int output = data[i] & 0x7F;
					if (output < 1 || output >= Outputs.Length) return 3;
					Outputs[output] = (data[i] & 0x80) != 0;
					PulseTimes[output] = data[0];
				}
				return 0;
			case 0x33:
				if (data.Length < 1 || data[0] >= Outputs.Length) return 3;
				for (int i = 1; i < Outputs.Length; i++)
				{
					if (data[0] != 0 && data[0] != i) continue;
					m.WriteByte((byte)(i | (Outputs[i] ? 0x80 : 0)));
					m.WriteByte(PulseTimes[i]);
				}
				break;
			case 0x58:
				// One count byte, then per input 18 bytes: number and state, the value in tenths,
				// the value as a float and as text, the numbers high byte first.
				List<int> inputs = new List<int>();
				foreach (byte b in data) inputs.Add(b);
				if (inputs.Count == 0)
					for (int i = 1; i < Inputs.Length; i++) inputs.Add(i);
				m.WriteByte((byte)inputs.Count);
				foreach (int i in inputs)
				{
					if (i < 1 || i >= Inputs.Length) return 3;
					m.WriteByte((byte)(i | (Inputs[i] ? 0x80 : 0)));
					short tenths = (short)Math.Round(Temperatures[i] * 10);
					m.WriteByte((byte)(tenths >> 8));
					m.WriteByte((byte)tenths);
					Put(m, BigEndian(BitConverter.GetBytes((float)Temperatures[i])));
					Put(m, Text(Temperatures[i].ToString("0.0", CultureInfo.InvariantCulture), 11));
				}
				break;
			default:
				return 2;
			}
			reply = m.ToArray();
			return 0;
		}

		private int Tht(byte inst, out byte[] reply)
		{
			reply = null;
			MemoryStream m = new MemoryStream();
			switch (inst)
			{
			case 0x51:
			case 0x58:
				// Per reading: type, state (bit 7 valid), value in tenths low byte first, and for
				// the extended form the value as a float and as 10 characters of text.
				for (int i = 0; i < Measures.Length; i++)
				{
					m.WriteByte((byte)(i + 1));
					m.WriteByte(0x80);
					Put(m, BitConverter.GetBytes(Measures[i]));
					if (inst == 0x58)
					{
						double value = Measures[i] / 10.0;
						Put(m, BitConverter.GetBytes((float)value));
						Put(m, Text(value.ToString("0.0", CultureInfo.InvariantCulture) + (i == 1 ? " %" : " C"), 10));
					}
				}
				break;
			case 0x71:
				Put(m, new byte[] { (byte)Clock.Hour, (byte)Clock.Minute, (byte)Clock.Second, (byte)Clock.DayOfWeek,
					(byte)Clock.Day, (byte)Clock.Month, (byte)(Clock.Year % 100) });
				break;
			case 0xFA:
				Put(m, BitConverter.GetBytes(ProductNumber));
				Put(m, BitConverter.GetBytes(SerialNumber));
				Put(m, BitConverter.GetBytes((uint)((Bcd(Made.Year) << 16) | (Bcd(Made.Month) << 8) | Bcd(Made.Day))));
				break;
			default:
				return 2;
			}
			reply = m.ToArray();
			return 0;
		}

		private int Garvibex(byte inst, byte[] data, out byte[] reply)
		{
			reply = null;
			switch (inst)
			{
			case 0x60:
				if (data.Length < 1) return 3;
				reply = CounterRecord(data[0]);
				return reply == null ? 3 : 0;
			case 0x58:
				{
					if (data.Length < 1) return 3;
					MemoryStream m = new MemoryStream();
					m.WriteByte(data[0]);
					int number = 0;
					foreach (Sensor s in Sensors)
					{
						if (s.Number != data[0]) continue;
						Put(m, new byte[] { (byte)++number, s.Type, s.Status, s.Unit });
						Put(m, Text(s.UnitText, 10));
						short whole = (short)Math.Round(s.Value);
						Put(m, new byte[] { (byte)(whole >> 8), (byte)whole });
						Put(m, BigEndian(BitConverter.GetBytes((float)s.Value)));
						Put(m, Text(s.Value.ToString("0.00", CultureInfo.InvariantCulture), 10));
					}
					if (number == 0) return 3;
					reply = m.ToArray();
					return 0;
				}
			default:
				return 2;
			}
		}

		/// <summary>
		/// Tagged record of one counter: channel, input, status, count, count as a float and as
		/// text, unit, decimals, raw count and raw text; numbers low byte first.
		/// </summary>
		private byte[] CounterRecord(int channel)
		{
			Counter c = Counters.Find(x => x.Channel == channel);
			if (c == null) return null;
			double value = c.Count / Math.Pow(10, c.Decimals);
			MemoryStream m = new MemoryStream();
			Put(m, new byte[] { 0, c.Channel, 1, (byte)(c.Input ? 1 : 0), 2, c.Status, 3 });
			Put(m, BitConverter.GetBytes(c.Count));
			m.WriteByte(4);
			Put(m, BitConverter.GetBytes((float)value));
			m.WriteByte(5);
			Put(m, Text(value.ToString("F" + c.Decimals, CultureInfo.InvariantCulture), 10));
			m.WriteByte(6);
			Put(m, Text(c.Unit, 10));
			Put(m, new byte[] { 7, c.Decimals, 8 });
			Put(m, BitConverter.GetBytes(c.Count));
			m.WriteByte(9);
			Put(m, Text(c.Count.ToString(CultureInfo.InvariantCulture), 10));
			return m.ToArray();
		}

		/// <summary>Items 1..n packed least significant bit first, the last byte holding 1-8.</summary>
		private static byte[] Bits(bool[] items)
		{
			byte[] result = new byte[(items.Length - 1 + 7) / 8];
			for (int i = 1; i < items.Length; i++)
				if (items[i]) result[result.Length - 1 - (i - 1) / 8] |= (byte)(1 << ((i - 1) % 8));
			return result;
		}

		private static int Bcd(int value)
		{
			int result = 0;
			for (int shift = 0; value > 0; shift += 4, value /= 10)
				result |= (value % 10) << shift;
			return result;
		}

		private static byte[] BigEndian(byte[] little)
		{
			if (BitConverter.IsLittleEndian) Array.Reverse(little);
			return little;
		}

		private static byte[] Text(string s, int length)
		{
			return Encoding.ASCII.GetBytes(s.PadRight(length).Substring(0, length));
		}

		private static void Put(MemoryStream m, byte[] data)
		{
			m.Write(data, 0, data.Length);
		}
	}
}
