using System;
using static UtilsLib.StringUtils;

namespace AppLib.Lib.Protocol.Modbus
{
	public class ModbusTCPMasterProtocol : ModbusMasterProtocol
	{
		private UInt16 TransactionID = 0;
		
		protected static ConfigParams DefaultConfig(ConfigParams param)
		{
			// Port 502 is the standard Modbus/TCP port and is used when no port is configured.
			if (!param.ContainsKey("port")) param.Add("port", "502");
			if (!param.ContainsKey("provider")) param.Insert(0, "provider", "TCP_CLIENT");
			return param;
		}
		private UtilsLib.ByteBuffer ReceiveBuffer = new UtilsLib.ByteBuffer();
		public ModbusTCPMasterProtocol(ConfigParams param, bool create_provider = true)
			: base(DefaultConfig(param), create_provider)
		{
		}
		public ModbusTCPMasterProtocol(string cfg_str, bool create_provider = true)
			: this(ConfigParams.Create(cfg_str), create_provider)
		{
		}
		public override byte[] MakePacket(byte[] data)
		{
			// The ID is incremented before each request and wraps at 65535; Receive skips
			// replies with another ID.
			TransactionID++;
			byte[] result = new byte[6 + data.Length];
			result[0] = (byte)(TransactionID >> 8);
			result[1] = (byte)TransactionID;
			// Protocol identifier is 0 for Modbus; the length field counts only the body that
			// follows the 6-byte header.
			result[2] = 0;
			result[3] = 0;
			result[4] = (byte)(data.Length >> 8);
			result[5] = (byte)(data.Length);
			data.CopyTo(result, 6);
			return result;
		}
		public override bool Transmit(byte[] command)
		{
			byte[] data = MakePacket(command);
			Communication.Transmit(data, data.Length, ReceiveTimeout);
			return true;
		}
		public override byte[] Receive(int data_size)
		{
			while (true)
			{
				int write_index = ReceiveBuffer.Count;
				if (write_index >= 6)
				{
					// Waits until the header plus len_pdu body bytes are buffered before taking a
					// frame.
					int len_pdu = ReceiveBuffer.Get_Int16(4);
					if (len_pdu + 6 <= write_index)
					{
						// mame komplet packet, test spravneho TransactionID
						bool answered_error = false;
						if (ReceiveBuffer.Get_UInt16(0) != TransactionID)
						{
							// A late reply to an earlier request is dropped and the wait goes on.
							ReceiveBuffer.Remove(0, len_pdu + 6);
							continue;
						}
						if (ReceiveBuffer.Get_UInt16(2) != 0)
						{
							answered_error = true;
						}
						// A frame with a nonzero protocol identifier is removed and gives null.
						byte[] data = answered_error ? null : ReceiveBuffer.ToArray(6, len_pdu);
						ReceiveBuffer.Remove(0, len_pdu + 6);
						return data;
					}
				}
				byte[] received = Communication.Receive(1);
				if (received == null)
				{
					return null;
				}
				ReceiveBuffer.WriteIndex = ReceiveBuffer.Count;
				ReceiveBuffer.Write(received);
			}
		}
	}
}
