/*
 * Maps flat Modbus register numbers onto the four Modbus tables and frames Modbus ASCII master
 * traffic. ModbusAddressConfig holds an inclusive offset-to-max range per table. The five- or
 * six-digit presets fill those ranges, and DecodeTable turns an address into a table plus a
 * zero-based index. ModbusASCIIMasterProtocol sends bytes as ':' followed by upper-case hex pairs,
 * an LRC and CR LF, and decodes replies over Communication with a byte-by-byte state machine.
 * MakeBuffer and ReceiveBuffer are reused across calls and cleared at the start of each.
 */
using AppLib.Lib.Comm;
using UtilsLib;
using ConfigParams = UtilsLib.StringUtils.ConfigParams;

namespace AppLib.Lib.Protocol.Modbus
{
	/// <summary>
	/// An address belongs to a table when Offset &lt;= address &lt;= Max; all fields stay zero
	/// until a preset or caller fills them.
	/// </summary>
	public struct ModbusAddressConfig
	{
		// Modbus Coil Status 0x
		public int CoilStatusOffset;
		public int CoilStatusMax;

		// Modbus Contact Status 1x
		public int InputStatusOffset;
		public int InputStatusMax;

		// Modbus Input Register 3x
		public int InputRegisterOffset;
		public int InputRegisterMax;

		// Modbus Holding Register 4x
		public int HoldingRegisterOffset;
		public int HoldingRegisterMax;

		/// <summary>
		/// Fills this struct for five-digit numbering and returns a copy of it. With the default 1,
		/// coils are 1–9999, input status 10001–19999, input registers 30001–39999 and holding
		/// registers 40001–49999, since 0x270e is 9998.
		/// </summary>
		public ModbusAddressConfig FiveDigitsAddreses(int first_register=1)
		{
			CoilStatusOffset = first_register;
			CoilStatusMax = CoilStatusOffset + 0x270e;
			InputStatusOffset = CoilStatusOffset + 10000;
			InputStatusMax = InputStatusOffset + 0x270e;
			InputRegisterOffset = InputStatusOffset + 20000;
			InputRegisterMax = InputRegisterOffset + 0x270e;
			HoldingRegisterOffset = InputRegisterOffset + 10000;
			HoldingRegisterMax = HoldingRegisterOffset + 0x270e;
			return this;
		}

		public static ModbusAddressConfig Create_FiveDigitsAddress(int first_register = 1)
		{
			ModbusAddressConfig cfg = new ModbusAddressConfig();
			return cfg.FiveDigitsAddreses(first_register);
		}

		/// <summary>
		/// Each table is 65536 addresses wide (offset plus 0xffff). With the default 1, coils are
		/// 1–65536, input status 100001–165536, input registers 300001–365536 and holding registers
		/// 400001–465536.
		/// </summary>
		public ModbusAddressConfig SixDigitsAddreses(int first_register=1)
		{
			CoilStatusOffset = first_register;
			CoilStatusMax = CoilStatusOffset + 0xffff;
			InputStatusOffset = CoilStatusOffset + 100000;
			InputStatusMax = InputStatusOffset + 0xffff;
			InputRegisterOffset = InputStatusOffset + 200000;
			InputRegisterMax = InputRegisterOffset + 0xffff;
			HoldingRegisterOffset = InputRegisterOffset + 100000;
			HoldingRegisterMax = HoldingRegisterOffset + 0xffff;
			return this;
		}

		public static ModbusAddressConfig Create_SixDigitsAddress(int first_register = 1)
		{
			ModbusAddressConfig cfg = new ModbusAddressConfig();
			return cfg.SixDigitsAddreses(first_register);
		}

		/// <summary>
		/// Returns the table that contains address and its zero-based index there; with the
		/// five-digit preset, 40005 gives AnalogOutputHoldingRegisters and 4. An address outside
		/// every range gives InvalidTable and leaves table_address equal to address. The preset
		/// ranges never overlap, so the order of the tests only matters for custom layouts.
		/// </summary>
		public ModbusMasterProtocol.TableType DecodeTable(int address, out int table_address)
		{
			ModbusMasterProtocol.TableType table = ModbusMasterProtocol.TableType.InvalidTable;
			table_address = address;
			if (CoilStatusOffset <= address && address <= CoilStatusMax)
			{
				table = ModbusMasterProtocol.TableType.DiscreteOutputCoils;
				table_address = address - CoilStatusOffset;
			}
			else if (HoldingRegisterOffset <= address && address <= HoldingRegisterMax)
			{
				table = ModbusMasterProtocol.TableType.AnalogOutputHoldingRegisters;
				table_address = address - HoldingRegisterOffset;
			}
			else if (InputStatusOffset <= address && address <= InputStatusMax)
			{
				table = ModbusMasterProtocol.TableType.DiscreteInputContacts;
				table_address = address = address - InputStatusOffset;
			}
			else if (InputRegisterOffset <= address && address <= InputRegisterMax)
			{
				table = ModbusMasterProtocol.TableType.AnalogInputRegisters;
				table_address = address - InputRegisterOffset;
			}
			return table;
		}
	}

	public class ModbusASCIIMasterProtocol : ModbusMasterProtocol
	{
		/// <summary>
		/// Inserts provider=SERIAL_PORT as the first entry when none is named; the passed
		/// ConfigParams is changed in place before the base constructor sees it.
		/// </summary>
		protected static ConfigParams DefaultConfig(ConfigParams param)
		{
			if (!param.ContainsKey("provider"))
				param.Insert(0, "provider", "SERIAL_PORT");
			return param;
		}
		public ModbusASCIIMasterProtocol(ConfigParams param, bool create_provider=true) : base(DefaultConfig(param), create_provider) { }

		public ModbusASCIIMasterProtocol(string cfg_str, bool create_provider = true) : this(ConfigParams.Create(cfg_str), create_provider) { }

		private ByteBuffer ReceiveBuffer = new ByteBuffer();
		private ByteBuffer MakeBuffer = new ByteBuffer();

		/// <summary>
		/// Masks to the low four bits first, so the unshifted byte can be passed for the low digit;
		/// 10–15 become 'A'–'F'.
		/// </summary>
		private void WriteHalf(byte b)
		{
			b &= 0xf;
			MakeBuffer.Write((byte)(b > 9 ? ('A' + (b - 10)) : '0' + b));
        }

		private void WriteByte(byte b)
		{
			WriteHalf((byte)(b >> 4));
			WriteHalf(b);
		}

		/// <summary>
		/// The LRC is the two's complement of the byte sum modulo 256, built by subtracting each
		/// byte from 0. For data 01 03 the LRC is 0xFC, and the frame is ":0103FC" followed by CR
		/// LF.
		/// </summary>
		public override byte[] MakePacket(byte[] data)
		{
			byte lrc = 0;
			MakeBuffer.Clear();
			MakeBuffer.Write((byte)':');
			foreach(byte b in data)
			{
				lrc -= b;
				WriteByte(b);
			}
			WriteByte(lrc);
			MakeBuffer.Write((byte)13);
			MakeBuffer.Write((byte)10);
			return MakeBuffer.ToArray();
		}

		/// <summary>
		/// Shifts one hex digit, in either case, into res. Two calls fill the byte and push out
		/// whatever res held, so the caller need not reset it between bytes. Returns false for any
		/// other character.
		/// </summary>
		private bool ReceiveHalf(int data, ref byte res)
		{
			if ('0' <= data && data <= '9')
			{
				res = (byte)((res << 4) | (data - '0'));
				return true;
			}
			if ('A' <= data && data <= 'F')
			{
				res = (byte)((res << 4) | (data - 'A' + 10));
				return true;
			}
			if ('a' <= data && data <= 'f')
			{
				res = (byte)((res << 4) | (data - 'a' + 10));
				return true;
			}
			return false;
		}

		/// <summary>
		/// State 0 skips bytes until ':'. State 1 takes a first hex digit or CR, state 2 takes the
		/// second digit and stores the byte, and state 3 takes the byte after CR. A timeout or a
		/// non-hex character gives null, and the data is returned only if the byte after CR is LF.
		/// Every pair before CR is stored, so the result ends with the received LRC byte.
		/// </summary>
		public override byte[] Receive(int data_size)
		{
			int state = 0;
			byte buf = 0;
			ReceiveBuffer.Clear();
			int data;
			do
			{
				data = Communication.ReceiveByte(1);
				if (data < 0)
					return null;
				switch (state)
				{
                    case 0:
						if (data == ':')
							state = 1;
						break;

					case 1:
						if (data == 13)
						{
							state = 3;
						}
						else if(ReceiveHalf(data, ref buf))
						{
							state = 2;
						}
						else
						{
							return null;
						}
						break;

					case 2:
						if (!ReceiveHalf(data, ref buf))
							return null;
						ReceiveBuffer.Write(buf);
						state = 1;
						break;

					case 3:
						state = 4;
						break;

                    default:
						break;
				}
			} while (state < 4);
			return data == 10 ? ReceiveBuffer.ToArray() : null;
		}

		/// <summary>
		/// Sends the framed command with ReceiveTimeout as the timeout argument and returns true
		/// whatever Transmit does.
		/// </summary>
		public override bool Transmit(byte[] command)
		{
			byte[] packet = MakePacket(command);
			Communication.Transmit(packet, packet.Length, ReceiveTimeout);
			return true;
		}

	}
}
