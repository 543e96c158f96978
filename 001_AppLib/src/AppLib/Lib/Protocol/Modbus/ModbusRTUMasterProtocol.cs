/*
 * Frames requests for Modbus RTU by appending a CRC to each PDU, and rebuilds replies one received
 * byte at a time until the expected length plus two CRC bytes arrive. An exception reply is
 * recognised by bit 0x80 in its function byte and cut to three data bytes. Receive checks the CRC
 * and returns the reply without it, or null. Transmit sends through Communication with
 * ReceiveTimeout.
 */
using System;
using System.Linq;

using AppLib.Lib;
using AppLib.Lib.Comm;
using static UtilsLib.StringUtils;

namespace AppLib.Lib.Protocol.Modbus
{
	public class ModbusRTUMasterProtocol : ModbusMasterProtocol
	{
		/// <summary>
		/// One CRC instance is shared by all objects of this class.
		/// </summary>
		static CRC Checksum = CRC.CreateMODBUS();
		protected static ConfigParams DefaultConfig(ConfigParams param)
		{
			// Adds the serial provider in first position when the configuration names none; the
			// passed object is changed, not copied.
			if (!param.ContainsKey("provider")) param.Insert(0, "provider", "SERIAL_PORT");
			return param;
		}
		private UtilsLib.ByteBuffer ReceiveBuffer = new UtilsLib.ByteBuffer();
		public ModbusRTUMasterProtocol(ConfigParams param, bool create_provider = true)
			: base(DefaultConfig(param), create_provider)
		{
		}
		public ModbusRTUMasterProtocol(string cfg_str, bool create_provider = true)
			: this(ConfigParams.Create(cfg_str), create_provider)
		{
		}
		public override byte[] MakePacket(byte[] data)
		{
			byte[] result = new byte[data.Length + 2];
			Array.Copy(data, result, data.Length);
			// The CRC is appended low byte first.
			uint csk = Checksum.BufferChecksum(data);
			result[data.Length] = (byte)(csk);
			result[data.Length + 1] = (byte)(csk >> 8);
			return result;
		}
		public override byte[] Receive(int data_size)
		{
			byte[] result = null;
			// Bytes left from an earlier call are discarded before a new reply is read.
			ReceiveBuffer.Clear();
			while (ReceiveBuffer.Count < data_size + 2)
			{
				byte[] received = Communication.Receive(1);
				// A null or empty read ends the loop, leaving Count short so the length test below
				// refuses the reply.
				if (received == null || received.Length == 0) break;
				ReceiveBuffer.Write(received);
				// From five bytes on, a set 0x80 bit in the function byte marks an exception reply
				// of slave, function and code plus CRC. data_size then drops to 3, and the loop
				// ends at 5 bytes.
				if (ReceiveBuffer.Count >= 5)
				{
					// pokud se jedna o chybovou odpoved, je delka pevne dana, jinak ne
					if ((ReceiveBuffer[1] & 0x80) == 0x80) data_size = 3;
				}
			}
			byte[] array = ReceiveBuffer.GetInternalBuffer();
			// The checksum covers only data_size bytes; a reply cut short by a timeout is refused,
			// as the internal buffer behind Count may still hold an earlier reply.
			uint csk = Checksum.BufferChecksum(array, 0, data_size);
			if ((ReceiveBuffer.Count >= data_size + 2) &&
				(array[data_size] == (byte)(csk)) &&
				(array[data_size + 1] == (byte)(csk >> 8)))
			{
				// The CRC bytes are left off.
				result = ReceiveBuffer.ToArray(0, data_size);
			}
			return result;
		}
		public override bool Transmit(byte[] command)
		{
			byte[] data = MakePacket(command);
			Communication.Transmit(data, data.Length, ReceiveTimeout);
			// Returns true in every case, so a missing reply only shows as a null from Receive.
			return true;
		}
	}
}
