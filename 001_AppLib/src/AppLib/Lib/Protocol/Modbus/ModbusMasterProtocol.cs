/*
 * Builds Modbus request PDUs, sends them through the transport members that subclasses supply, and
 * decodes the replies for coils, discrete inputs, input registers and holding registers.
 * GetStatus, GetRegister, SetStatus and SetRegister map a flat address to a table through
 * AddressConfig and pick the function code. They split large counts into blocks no bigger than the
 * Max limits and convert between bits and 0/1 registers. Each request is one Transmit followed by
 * one Receive, after which TestAdress and TestFC check the slave and function bytes. The link
 * lives in Communication, which Close and Dispose detach.
 */
using System;
using System.Linq;

using AppLib.Lib;
using AppLib.Lib.Comm;
using static UtilsLib.StringUtils;

namespace AppLib.Lib.Protocol.Modbus
{
public abstract partial class ModbusMasterProtocol : IConnectable, IDisposable
{
		/// <summary>
		/// Result of mapping a flat address through AddressConfig; InvalidTable makes every Get and
		/// Set method return false without sending anything.
		/// </summary>
		public enum TableType
		{
				InvalidTable,
				DiscreteOutputCoils,
				DiscreteInputContacts,
				AnalogInputRegisters,
				AnalogOutputHoldingRegisters
		};
		/// <summary>
		/// Function codes are written to byte 1 of each request, and replies must carry the same
		/// code in byte 1. An exception reply (code with bit 0x80 set) therefore fails TestFC.
		/// </summary>
		const int fcReadCoilStatus				= 1;
		const int fcReadInputStatus				= 2;
		const int fcReadHoldingRegister		= 3;
		const int fcReadInputRegister			= 4;
		const int fcForceSingleCoil				= 5;
		const int fcPresetSingleRegister	= 6;
		const int fcForceMultipleCoils		= 15;
		const int fcPresetMultipleRegisters= 16;
		/// <summary>
		/// Replaced in the constructor by the five-digit layout. The offset and limit properties
		/// below read and write whichever config object is current, so assigning AddressConfig also
		/// changes what they return.
		/// </summary>
		private ModbusAddressConfig addressConfig = new ModbusAddressConfig();
		/// <summary>
		/// Transport hooks: MakePacket frames a PDU for the link, and Transmit sends a PDU built by
		/// the Make_ methods. Receive returns a reply starting at the slave address with framing
		/// removed, or null; its argument is the expected reply length.
		/// </summary>
		public abstract byte[] MakePacket(byte[] data);
		public abstract bool Transmit(byte[] command);
		public abstract byte[] Receive(int data_size);
		public Communication Communication
		{
				get;
				set;
		}
		/// <summary>
		/// Handed to Communication.Transmit by the subclasses; the constructor sets 1.0.
		/// </summary>
		public double ReceiveTimeout
		{
				get;
				set;
		}
		public ModbusAddressConfig AddressConfig
		{
				get { return addressConfig; }
				set { addressConfig = value; }
		}

		public int CoilStatusOffset
		{
			get { return addressConfig.CoilStatusOffset; }
			set { addressConfig.CoilStatusOffset = value; }
		}
		public int CoilStatusMax
		{
			get { return addressConfig.CoilStatusMax; }
			set { addressConfig.CoilStatusMax = value; }
		}
		public int InputStatusOffset
		{
			get { return addressConfig.InputStatusOffset; }
			set { addressConfig.InputStatusOffset = value; }
		}
		public int InputStatusMax
		{
			get { return addressConfig.InputStatusMax; }
			set { addressConfig.InputStatusMax = value; }
		}
		
		public int InputRegisterOffset
		{
			get { return addressConfig.InputRegisterOffset; }
			set { addressConfig.InputRegisterOffset = value; }
		}
		public int InputRegisterMax
		{
			get { return addressConfig.InputRegisterMax; }
			set { addressConfig.InputRegisterMax = value; }
		}
		public int HoldingRegisterOffset
		{
			get { return addressConfig.HoldingRegisterOffset; }
			set { addressConfig.HoldingRegisterOffset = value; }
		}
		public int HoldingRegisterMax
		{
			get { return addressConfig.HoldingRegisterMax; }
			set { addressConfig.HoldingRegisterMax = value; }
		}
		
    /// <summary>
    /// Largest counts sent in one request; the Get and Set methods split longer runs into blocks of
    /// at most these sizes.
    /// </summary>
    public int MaxReadRegisters
    {
			get;
			set;
    }
    public int MaxReadBits
    {
			get;
			set;
    }
    public int MaxWriteRegisters
    {
			get;
			set;
    }
    public int MaxWriteBits
    {
			get;
			set;
    }
    /// <summary>
    /// Steer SetStatus and SetRegister between the single-item and multi-item function codes;
    /// disabling the multiple form makes them write item by item.
    /// </summary>
    public bool DisableForceMultipleCoils
    {
			get;
			set;
    }
    public bool DisableForceSingleCoil
    {
			get;
			set;
    }
    public bool DisableForceMultipleRegisters
    {
			get;
			set;
    }
    public bool DisableForceSingleRegister
    {
			get;
			set;
    }
		/// <summary>
		/// When true, write replies are checked beyond slave and function code: the full six-byte
		/// echo for single writes, and bytes 2 to 5 for multiple writes.
		/// </summary>
		private bool FullTestResponse
		{
			get;
			set;
		}

		public UtilsLib.ICommProvider CommProvider
		{
			get
			{
				return Communication;
			}
		}


		/// <summary>
		/// Parses the configuration string and continues in the ConfigParams constructor.
		/// </summary>
		public ModbusMasterProtocol(string cfg_str, bool create_provider)
			: this(UtilsLib.StringUtils.ConfigParams.Create(cfg_str), create_provider)
		{}

		/// <summary>
		/// Creates the link from param when create_provider is set (else the caller sets
		/// Communication), uses the five-digit address layout and the largest counts one Modbus
		/// request may carry.
		/// </summary>
		public ModbusMasterProtocol(ConfigParams param, bool create_provider)
		{
			if (create_provider)
				Communication = new Communication(param);
			ReceiveTimeout = 1.0;
			addressConfig = ModbusAddressConfig.Create_FiveDigitsAddress();
			// 125 registers and 2000 bits both fill 250 data bytes of a read reply. 123 registers
			// and 1968 bits both fill 246 bytes of a write request, whose byte count sits in one
			// byte.
			MaxReadRegisters = 125;
			MaxReadBits = 2000;
			MaxWriteRegisters = 123;
			MaxWriteBits = 1968;
		}

		/// <summary>
		/// Returns true at once when already connected, and false when no Communication is set.
		/// </summary>
		public bool Connect()
		{
			bool result = false;
			if (Communication != null)
			{
				if (Communication.IsConnected)
				{
					result = true;
				}
				else
				{
					result = Communication.Connect();
				}
			}
			return result;
		}
		/// <summary>
		/// Mirror of Connect: true when already disconnected, false without Communication.
		/// </summary>
		public bool Disconnect()
		{
			bool result = false;
			if (Communication != null)
			{
				if (!Communication.IsConnected)
				{
					result = true;
				}
				else
				{
					result = Communication.Disconnect();
				}
			}
			return result;
		}
		public bool IsConnected
		{
			get
			{
				return ((Communication != null) &&
								Communication.IsConnected);
			}
		}
		public bool Close()
		{
			bool result = false;
			if (Communication != null)
			{
				// Communication is cleared before closing, so later Connect and IsConnected calls
				// see no link even if Close throws; it must be set again before reuse.
				Communication d = Communication;
				Communication = null;
				result = d.Close();
			}
			return result;
		}
		// IDisposable
		public void Dispose()
		{
			// Detaches the link the same way as Close, then disposes it.
			if (Communication != null)
			{
				Communication d = Communication;
				Communication = null;
				d.Dispose();
			}
		}

		// <summary>
		// vytvori prikaz pro cteni registru
		// </summary>
		public virtual byte[] Make_ReadRegisters(int fc, int slave, int address, int count)
		{
			// Six bytes: slave, function, address high and low, count high and low; the casts keep
			// only the low eight bits. Slave 1, function 3, address 0x0102 and count 10 give 01 03
			// 01 02 00 0A.
			return new byte[] { (byte)slave, (byte)fc, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
		}
		// <summary>
		// vytvori prikaz pro zapis jednoho registru
		// </summary>
		public virtual byte[] Make_WriteSingleRegister(int fc, int slave, int address, int value)
		{
			// A single write has the same layout with the value in place of the count, so
			// ForceSingleCoil's 0xFF00 becomes bytes FF 00.
			return Make_ReadRegisters(fc, slave, address, value);
		}
		// <summary>
		// vytvori prikaz pro zapis vice bitu
		// </summary>
		public virtual byte[] Make_WriteMultipleCoils(int fc, int slave, int address, bool[] values)
		{
			// Bits round up to whole bytes: 10 values give (7 + 10) >> 3 = 2 data bytes after the
			// 7-byte header.
			int bytes_count = (7 + values.Length) >> 3;
			byte[] result = new byte[7 + bytes_count];
			result[0] = (byte)slave;
			result[1] = (byte)fc;
			result[2] = (byte)(address >> 8);
			result[3] = (byte)(address);
			result[4] = (byte)(values.Length >> 8);
			result[5] = (byte)(values.Length);
			result[6] = (byte)(bytes_count);
			for (int i = 0; i < values.Length; i++)
			{
				// Bit i goes to data byte i / 8 at bit i % 8, lowest bit first, so value 9 sets
				// bit 1 of the second data byte. Unset bits stay zero from allocation.
				if (values[i]) result[7 + (i >> 3)] |= (byte)(1 << (i & 7));
			}
			return result;
		}
		// <summary>
		// vytvori prikaz pro zapis vice celych cisel
		// </summary>
		public virtual byte[] Make_WriteMultipleRegisters(int fc, int slave, int address, ushort[] values)
		{
			// The header is 7 bytes, and each value follows high byte first, so 0x1234 is sent as
			// 12 34. The byte count field holds 2 * n truncated to one byte.
			int index = 7;
			int bytes_count = 2 * values.Length;
			byte[] result = new byte[index + (bytes_count)];
			result[0] = (byte)slave;
			result[1] = (byte)fc;
			result[2] = (byte)(address >> 8);
			result[3] = (byte)(address);
			result[4] = (byte)(values.Length >> 8);
			result[5] = (byte)(values.Length);
			result[6] = (byte)bytes_count;
			for (int i = 0; i < values.Length; i++)
			{
				result[index++] = (byte)(values[i] >> 8);
				result[index++] = (byte)(values[i]);
			}
			return result;
		}
		/// <summary>
		/// Returns null when sending fails, nothing arrives or the reply fails DecodeBitStatus.
		/// </summary>
		public bool[] ReadBitStatus(int fc, int slave, int address, int count)
		{
			bool[] result = null;
			if (Transmit(Make_ReadRegisters(fc, slave, address, count)))
			{
				// The expected reply is slave, function, byte count, then the packed bits; 10 bits
				// need 3 + 2 = 5 bytes.
				byte[] response = Receive(3 + ((count + 7) >> 3));
				if (response != null)
				{
					result = DecodeBitStatus(slave, fc, response, 0, count);
				}
			}
			return result;
		}
		protected ushort[] ReadRegisterStatus(int fc, int slave, int address, int count)
		{
			ushort[] result = null;
			if (Transmit(Make_ReadRegisters(fc, slave, address, count)))
			{
				// Two bytes per register follow the three header bytes, so 10 registers need 23
				// bytes.
				byte[] response = Receive(3 + 2 * count);
				if (response != null)
				{
					result = DecodeRegisterStatus(slave, fc, response, 0, count);
				}
			}
			return result;
		}
		public bool WriteSingleRegister(int fc, int slave, int address, int value)
		{
			bool result = false;
			byte[] cmd = Make_WriteSingleRegister(fc, slave, address, value);
			if (Transmit(cmd))
			{
				// Single writes are answered by an echo of the six request bytes.
				byte[] response = Receive(6);
				if (response != null)
				{
					if (FullTestResponse)
					{
						// cmd is the unframed PDU, matching the framing-free reply that Receive
						// returns.
						result = response.SequenceEqual(cmd);
					}
					else if (TestAdress(slave, response, 0) &&
									 TestFC(fc, response, 1))
					{
						result = true;
					}
				}
			}
			return result;
		}
		private static int Sig = 1;
	
		/// <summary>
		/// Cte stav 1 bitovych rezistru.
		/// </summary>
		public bool[] ReadCoilStatus(int slave, int address, int count)
		{
			return ReadBitStatus(fcReadCoilStatus, slave, address, count);
		}
		public bool[] ReadInputStatus(int slave, int address, int count)
		{
			return ReadBitStatus(fcReadInputStatus, slave, address, count);
		}
		public ushort[] ReadInputRegister(int slave, int address, int count)
		{
			return ReadRegisterStatus(fcReadInputRegister, slave, address, count);
		}
		public ushort[] ReadHoldingRegister(int slave, int address, int count)
		{
			return ReadRegisterStatus(fcReadHoldingRegister, slave, address, count);
		}

		public bool ForceSingleCoil(int slave, int address, bool state)
		{
			// 0xFF00 switches the coil on and 0x0000 off.
			return WriteSingleRegister(fcForceSingleCoil, slave, address, state ? 0xFF00 : 0x0000);
		}
		/// <summary>
		/// The reply to function 15 or 16 is slave, function, start address and quantity. Null data
		/// or a wrong slave or function gives false, and only with FullTestResponse are the address
		/// and quantity bytes compared with the request.
		/// </summary>
		private bool test_write_multiple(int fc, int slave, int address, byte[] data, byte[] command)
		{
			bool result = false;
			if ((data != null) &&
					TestAdress(slave, data, 0) &&
					TestFC(fc, data, 1))
			{
				if (!FullTestResponse)
				{
					result = true;
				}
				else if ((data[2] == command[2]) &&
								 (data[3] == command[3]) &&
					       (data[4] == command[4]) &&
				         (data[5] == command[5]) )
				{
					result = true;
				}
			}
			return result;
		}
		public bool ForceMultipleCoils(int slave, int address, bool[] values)
		{
			bool result = false;
			byte[] cmd = Make_WriteMultipleCoils(fcForceMultipleCoils, slave, address, values);
			if (Transmit(cmd))
			{
				// Multiple-write replies are six bytes long however many items were written.
				byte[] response = Receive(6);
				result = test_write_multiple(fcForceMultipleCoils, slave, address, response, cmd);
			}
			return result;
		}
		public bool PresetSingleRegister(int slave, int address, int value)
		{
			return WriteSingleRegister(fcPresetSingleRegister, slave, address, value);
		}
		public bool PresetMultipleRegisters(int slave, int address, ushort[] values)
		{
			bool result = false;
			byte[] cmd = Make_WriteMultipleRegisters(fcPresetMultipleRegisters, slave, address, values);
			if (Transmit(cmd))
			{
				byte[] response = Receive(6);
				result = test_write_multiple(fcPresetMultipleRegisters, slave, address, response, cmd);
			}
			return result;
		}
		/// <summary>
		/// table_address receives the address inside the chosen table, which becomes the Modbus
		/// start address.
		/// </summary>
		public TableType DecodeTable(int address, out int table_address)
		{
			return AddressConfig.DecodeTable(address, out table_address);
		}
		/// <summary>
		/// Reads any table as booleans, where register values are true when nonzero. It fails with
		/// value null on an invalid address, a failed request or a short block.
		/// </summary>
		public bool GetStatus(int slave, int address, int count, out bool[] value)
		{
			bool result = false;
			value = null;
			int m = 0;
			TableType table = DecodeTable(address, out m);
			switch (table)
			{
			case TableType.DiscreteOutputCoils:
			case TableType.DiscreteInputContacts:
				{
					int fc = (table == TableType.DiscreteInputContacts) ? 
						fcReadInputStatus : fcReadCoilStatus;
					// Up to the limit, one request is enough; longer runs go block by block.
					if (count <= MaxReadBits)
					{
						value = ReadBitStatus(fc, slave, m, count);
					}
					else
					{
						value = new bool[count];
						int index = 0;
						while (index < count)
						{
							// With MaxReadBits 2000, a count of 4500 reads 2000, 2000 and 500
							// items starting at m, m + 2000 and m + 4000.
							int block = Math.Min(count - index, MaxReadBits);
							bool[] b = ReadBitStatus(fc, slave, m, block);
							// A missing or short block discards everything read so far, so value
							// ends either complete or null.
							if ((b == null) || (b.Length != block))
							{
								value = null;
								break;
							}
							Array.Copy(b, 0, value, index, block);
							index += block;
							m += block;
						}
					}
					result = (value != null);
					break;
				}
			case TableType.AnalogInputRegisters:
			case TableType.AnalogOutputHoldingRegisters:
				{
					int fc = (table == TableType.AnalogInputRegisters) ? 
						fcReadInputRegister : fcReadHoldingRegister;
					if (count <= MaxReadRegisters)
					{
						ushort[] ushort_value = ReadRegisterStatus(fc, slave, m, count);
						if (ushort_value != null)
						{
							value = new bool[ushort_value.Length];
							for (int i = 0; i < ushort_value.Length; i++)
							{
								value[i] = (ushort_value[i] != 0) ? true : false;
							}
							result = true;
						}
					}
					else
					{
						value = new bool[count];
						int index = 0;
						while (index < count)
						{
							int block = Math.Min(count - index, MaxReadRegisters);
							ushort[] ushort_value = ReadRegisterStatus(fc, slave, m, block);
							if ((ushort_value == null) || 
								(ushort_value.Length != block))
							{
								value = null;
								break;
							}
							for (int i = 0; i < ushort_value.Length; i++)
							{
								value[index + i] = (ushort_value[i] != 0) ? true : false;
							}
							index += block;
							m += block;
						}
						result = (value != null);
					}
					break;
				}
			}
			return result;
		}
		/// <summary>
		/// Reads any table as 16-bit values, with coils and inputs becoming 1 or 0. It uses the
		/// same splitting and all-or-nothing rule as GetStatus.
		/// </summary>
		public bool GetRegister(int slave, int address, int count, out ushort[] value)
		{
			bool result = false;
			value = null;
			int m = 0;
			TableType table = DecodeTable(address, out m);
			switch (table)
			{
			case TableType.InvalidTable:
				{
					break;
				}
			case TableType.DiscreteOutputCoils:
			case TableType.DiscreteInputContacts:
				{
					int fc = (table == TableType.DiscreteInputContacts) ? 
						fcReadInputStatus : fcReadCoilStatus;
					if (count <= MaxReadBits)
					{
						bool[] bool_value = ReadBitStatus(fc, slave, m, count);
						if (bool_value != null)
						{
							value = new ushort[bool_value.Length];
							for (int i = 0; i < bool_value.Length; i++)
							{
								value[i] = (ushort)(bool_value[i] ? 1 : 0);
							}
						}
					}
					else
					{
						value = new ushort[count];
						int index = 0;
						while (index < count)
						{
							int block = Math.Min(count - index, MaxReadBits);
							bool[] bool_value = ReadBitStatus(fc, slave, m, block);
							if ((bool_value == null) || 
								(bool_value.Length != block))
							{
								value = null;
								break;
							}
							for (int i = 0; i < block; i++)
							{
								value[index + i] = (ushort)(bool_value[i] ? 1 : 0);
							}
							index += block;
							m += block;
						}
					}
					result = (value != null);
					break;
				}
			case TableType.AnalogInputRegisters:
			case TableType.AnalogOutputHoldingRegisters:
				{
					int fc = (table == TableType.AnalogInputRegisters) ? 
						fcReadInputRegister : fcReadHoldingRegister;
					if (count <= MaxReadRegisters)
					{
						value = ReadRegisterStatus(fc, slave, m, count);
					}
					else
					{
						value = new ushort[count];
						int index = 0;
						while (index < count)
						{
							int block = Math.Min(count - index, MaxReadRegisters);
							ushort[] ushort_value = ReadRegisterStatus(fc, slave, m, block);
							if ((ushort_value == null) || 
								(ushort_value.Length != block))
							{
								value = null;
								break;
							}
							Array.Copy(ushort_value, 0, value, index, block);
							index += block;
							m += block;
						}
					}
					
					result = (value != null);
					break;
				}
			}
			return result;
		}
		/// <summary>
		/// Writes booleans to coils or holding registers, with true sent as 1; read-only and
		/// invalid tables return false with nothing sent.
		/// </summary>
		public bool SetStatus(int slave, int address,bool[] values)
		{
			bool result = false;
			int m = 0;
			switch (DecodeTable(address, out m))
			{
			case TableType.InvalidTable:
			case TableType.DiscreteInputContacts:
			case TableType.AnalogInputRegisters:
				{
					break;
				}
			case TableType.DiscreteOutputCoils:
				{
					// Item-by-item writes are used for exactly one value unless single writes are
					// disabled, and always when multiple writes are disabled. The loop stops at
					// the first failure, and earlier items stay written. An empty array on this
					// path sends nothing and returns false.
					if ((values.Length == 1 && !DisableForceSingleCoil) ||
							DisableForceMultipleCoils)
					{
						for (int i = 0; i < values.Length; i++)
						{
							result = ForceSingleCoil(slave, m++, values[i]);
							if (!result) break;
						}
					}
					else if (values.Length < MaxWriteBits)
					{
						result = ForceMultipleCoils(slave, m, values);
					}
					else
					{
						int index = 0;
						// The buffer is reused for full blocks and replaced for a shorter last
						// block, because the request takes its quantity from the array length.
						// 4000 values with MaxWriteBits 1968 send 1968, 1968 and 64.
						bool[] subset = new bool[MaxWriteBits];
						while(index < values.Length)
						{
							int block = Math.Min(values.Length - index, MaxWriteBits);
							if (block != subset.Length)
							{
								subset = new bool[block];
							}
							Array.Copy(values, index, subset, 0, block);
							result = ForceMultipleCoils(slave, m, subset);
							if (!result) break;
							index += block;
							m += block;
						}
					}
					break;
				}
			case TableType.AnalogOutputHoldingRegisters:
				{
					if ((values.Length == 1 && !DisableForceSingleRegister) ||
							DisableForceMultipleRegisters)
					{
						for (int i = 0; i < values.Length; i++)
						{
							// Each boolean becomes register value 1 or 0.
							result = PresetSingleRegister(slave, m++, (values[i] ? 1 : 0));
							if (!result) break;
						}
					}
					else if (values.Length < MaxWriteRegisters)
					{
						ushort[] subset = new ushort[values.Length];
						for (int i = 0; i < values.Length; i++)
						{
							subset[i] = (ushort)(values[i] ? 1 : 0);
						}
						result = PresetMultipleRegisters(slave, m, subset);
					}
					else
					{
						int index = 0;
						ushort[] subset = new ushort[MaxWriteRegisters];
						while(index < values.Length)
						{
							int block = Math.Min(values.Length - index, MaxWriteRegisters);
							if (block != subset.Length)
							{
								subset = new ushort[block];
							}
							for (int i = 0; i < block; i++)
							{
								subset[i] = (ushort)(values[index + i] ? 1 : 0);
							}
							result = PresetMultipleRegisters(slave, m, subset);
							if (!result) break;
							index += block;
							m += block;
						}
					}
					
					break;
				}
			}
			return result;
		}
		/// <summary>
		/// Writes 16-bit values, where for coils any nonzero value means on. The choice between
		/// single and multiple writes, and the splitting, follow SetStatus.
		/// </summary>
		public bool SetRegister(int slave, int address, ushort[] values)
		{
			bool result = false;
			int m = 0;
			switch (DecodeTable(address, out m))
			{
			case TableType.InvalidTable:
			case TableType.DiscreteInputContacts:
			case TableType.AnalogInputRegisters:
				{
					break;
				}
			case TableType.DiscreteOutputCoils:
				{
					if ((values.Length == 1 && !DisableForceSingleCoil) ||
							DisableForceMultipleCoils)
					{
						for (int i = 0; i < values.Length; i++)
						{
							result = ForceSingleCoil(slave, m++, values[i] != 0);
							if (!result) break;
						}
					}
					else if (values.Length < MaxWriteBits)
					{
						bool[] subset = new bool[values.Length];
						for (int i = 0; i < values.Length; i++)
						{
							subset[i] = (values[i] != 0);
						}
						result = ForceMultipleCoils(slave, m, subset);
					}
					else
					{
						int index = 0;
						bool[] subset = new bool[MaxWriteBits];
						while(index < values.Length)
						{
							int block = Math.Min(values.Length - index, MaxWriteBits);
							if (block != subset.Length)
							{
								subset = new bool[block];
							}
							for (int i = 0; i < block; i++)
							{
								subset[i] = (values[index + i] != 0);
							}
							result = ForceMultipleCoils(slave, m, subset);
							if (!result) break;
							index += block;
							m += block;
						}
					}
					break;
				}
			case TableType.AnalogOutputHoldingRegisters:
				{
					if ((values.Length == 1 && !DisableForceSingleRegister) ||
							DisableForceMultipleRegisters)
					{
						for (int i = 0; i < values.Length; i++)
						{
							result = PresetSingleRegister(slave, m++, values[i]);
							if (!result) break;
						}
					}
					else if (values.Length < MaxWriteRegisters)
					{
						result = PresetMultipleRegisters(slave, m, values);
					}
					else
					{
						int index = 0;
						ushort[] subset = new ushort[MaxWriteRegisters];
						while(index < values.Length)
						{
							int block = Math.Min(values.Length - index, MaxWriteRegisters);
							if (block != subset.Length)
							{
								subset = new ushort[block];
							}
							Array.Copy(values, index, subset, 0, block);
							result = PresetMultipleRegisters(slave, m, subset);
							if (!result) break;
							index += block;
							m += block;
						}
					}
					
					break;
				}
			}
			return result;
		}
		#region Rozliseni chyby
		/// <summary>
		/// Compares the low byte of slave with data[offset]; a mismatch or a too-short array is
		/// logged and gives false rather than throwing.
		/// </summary>
		private bool TestAdress(int slave, byte[] data, int offset)
		{
			bool result = false;
			if (data.Length > offset)
			{
				if ((byte)slave == data[offset])
				{
					result = true;
				}
				else
				{
        	UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel3,
						String.Format("Chybna adresa modbus zarizeni {0}, ocekavana {1}", 
						((uint)data[offset]), 
						((uint)slave)));
				}
			}
			else
			{
				UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2, 
							String.Format("Kratka data pri testu adresy. " +
				                          "Pozadovano {0}, delka {1}", 
					offset + 1, 
					data.Length));
			}
			return result;
		}
		/// <summary>
		/// Same check for the function code; an exception reply carries the code with 0x80 added
		/// and fails here.
		/// </summary>
		private bool TestFC(int fc, byte[] data, int offset)
		{
			bool result = false;
			if (data.Length > offset)
			{
				if ((byte)fc == data[offset])
				{
					result = true;
				}
				else
				{
        	UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel3,
						String.Format("Neocekavany kod modbus funkce {0}, ocekavany {1}", 
						((uint)data[offset]), 
						((uint)fc)));
				}
			}
			else
			{
				UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2, 
							String.Format("Kratka data pri testu funkce. " +
				                          "Pozadovano {0}, delka {1}", 
					offset + 1, 
					data.Length));
			}
			return result;
		}
		#endregion
		#region Dekodovani stavu
		/// <summary>
		/// Dekoduje data zpravy o stavu
		/// </summary>
		protected virtual bool[] DecodeBitStatus(int slave, int fc, byte[] data, int offset, int coil_count)
		{
			// Address and function are checked before the byte count is read, so an exception
			// reply is rejected before its third byte is taken as a length.
			if (!TestAdress(slave, data, offset)) {return null;}
			if (!TestFC(fc, data, offset + 1)) {return null;}
			if (data.Length < offset + 3)
			{
				UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2, 
							String.Format("Kratka data pri testu delky. " +
				                          "Pozadovano {0}, delka {1}", 
					offset + 3, 
					data.Length));
				return null;
			}
			// Usable bits come from the smaller of the declared byte count and the bytes present.
			// For 10 coils, a reply 01 01 02 xx yy yields 16, but one that declares 2 and carries
			// 1 yields 8 and is rejected.
			int dataLength = 8 * Math.Min(data[offset + 2], data.Length - offset - 3);
			if (dataLength < coil_count)
			{
       	UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2,
					String.Format("Malo vysledku ve zprave modbus {0}, ocekavano {1}", 
					((uint)dataLength), 
					((uint)coil_count)));
				return null;
			}
			bool[] result = new bool[coil_count];
			offset += 3;
			for(int i = 0; i < coil_count; i++)
			{
				// Same packing as Make_WriteMultipleCoils: bit i is bit i % 8 of data byte i / 8.
				result[i] = ((data[offset + (i >> 3)] & (1 << (i & 7))) != 0);
			}
			return result;
		}
		protected virtual ushort[] DecodeRegisterStatus(int slave, int fc, byte[] data, int offset, int reg_count)
		{
			if (!TestAdress(slave, data, offset)) {return null;}
			if (!TestFC(fc, data, offset + 1)) {return null;}
			if (data.Length < offset + 3)
			{
				UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2, 
							String.Format("Kratka data pri testu delky. " +
				                          "Pozadovano {0}, delka {1}", 
					offset + 3, 
					data.Length));
				return null;
			}
			// Registers are whole byte pairs, so an odd count rounds down: 5 bytes available give
			// 2 registers.
			int dataLength = Math.Min(data[offset + 2], data.Length - offset - 3) / 2;
			if (dataLength < reg_count)
			{
       	UtilsLib.Log.Write(UtilsLib.LogType.DebugLevel2,
					String.Format("Malo vysledku ve zprave modbus {0}, ocekavano {1}", 
					((uint)dataLength), 
					((uint)reg_count)));
				return null;
			}
			ushort[] result = new ushort[reg_count];
			offset += 3;
			for(int i = 0; i < reg_count; i++)
			{
				// Each register is high byte first, so 12 34 gives 0x1234.
				result[i] = (ushort)((data[offset] << 8) | data[offset + 1]); 
				offset += 2;
			}
			return result;
		}
		#endregion

  }
}
