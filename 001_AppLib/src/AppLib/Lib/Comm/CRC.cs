/*
 * Computes 8-, 16- and 32-bit CRCs with one table-driven engine that works most-significant-bit
 * first, set by a start value, a polynomial, a final XOR and a mode of flags. The constructor
 * fixes the width and the reflection, then fills a 256-entry table. BufferChecksum hashes a whole
 * buffer from the start value, while Update adds bytes to a running register that Value, Reset and
 * Clone read or restart. Reflected variants bit-reverse each input byte through a lookup table and
 * the finished register through Swap, so the table itself is never reflected.
 */
using System;

namespace AppLib.Lib.Comm {
	/// <summary>
	/// 'universal' model CRC calculation
	/// </summary>
	internal class CRC : ICloneable {

		#region CRC definitions

		public const uint CCITT_START = 0x0000;
		public const uint CCITT_POLYNOM = 0x1021;
		public const CrcMode CCITT_MODE = CrcMode.Normal;
		public const uint CCITT_FINAL_XOR = 0x0000;
		public const uint CCITT_FFFF_START = 0xFFFF;

		public const uint KERMIT_START = 0x0000;
		public const uint KERMIT_POLYNOM = 0x1021;
		public const CrcMode KERMIT_MODE = CrcMode.Reverse;
		public const uint KERMIT_FINAL_XOR = 0x0000;

		public const uint MODBUS_START = 0xFFFF;
		public const uint MODBUS_POLYNOM = 0x8005;
		public const CrcMode MODBUS_MODE = CrcMode.Reverse;
		public const uint MODBUS_FINAL_XOR = 0x0000;

		public const uint CRC16_START = 0x0000;
		public const uint CRC16_POLYNOM = 0x8005;
		public const CrcMode CRC16_MODE = CrcMode.Reverse;
		public const uint CRC16_FINAL_XOR = 0x0000;

		public const uint CRC8_START = 0x00;
		public const uint CRC8_POLYNOM = 0x07;
		public const CrcMode CRC8_MODE = CrcMode.CRC8;
		public const uint CRC8_FINAL_XOR = 0x00;

		public const uint CRC8_ITU_START = 0x00;
		public const uint CRC8_ITU_POLYNOM = 0x07;
		public const CrcMode CRC8_ITU_MODE = CrcMode.CRC8;
		public const uint CRC8_ITU_FINAL_XOR = 0x55;

		public const uint CRC8_MAXIM_START = 0x00;
		public const uint CRC8_MAXIM_POLYNOM = 0x31;
		public const CrcMode CRC8_MAXIM_MODE = CrcMode.CRC8 | CrcMode.Reverse;
		public const uint CRC8_MAXIM_FINAL_XOR = 0x00;



		public const uint CRC32_START = 0xFFFFFFFF;
		public const uint CRC32_POLYNOM = 0x04C11DB7;
		public const CrcMode CRC32_MODE = CrcMode.CRC32 | CrcMode.Reverse;
		public const uint CRC32_FINAL_XOR = 0xFFFFFFFF;


		/// <summary>
		/// The low two bits pick input and output reflection; bits 4 and 5 pick the width, and no
		/// width bit means 16. CRC16 and Normal are both zero, so they add nothing when combined
		/// with other flags.
		/// </summary>
		public enum CrcMode {
			Normal = 0,
			InputRev = 1,
			OutputRev = 2,
			Reverse = InputRev | OutputRev,
			CRC16 = 0,
			CRC32 = 1 << 4,
			CRC8 = 1 << 5,
		}

		#endregion

		#region Variables

		private uint CrcStart;
		/// <summary>
		/// The table and the byte-reversal map are filled once by InitTab and only read afterwards;
		/// Clone shares these arrays between instances.
		/// </summary>
		private uint[] CrcTab = new uint[256];
		private byte[] CrcBitrev = new byte[256];

		private uint CrcPolynom;
		private uint CrcOutputXor;

		private bool CrcInRev;
		private bool CrcOutRev;
		private uint CrcMask;

		private int CrcWidth;

		/// <summary>
		/// Running register for Update, kept unreflected and without the final XOR so that more
		/// bytes can be added; Result applies both when the value is read.
		/// </summary>
		private UInt32 CrcState;
		#endregion

		#region Methods

		public CRC(uint start, uint polynom, uint output_xor, CrcMode mode)
		{
			int width = 16;

			CrcStart = start;
			CrcPolynom = polynom;

			CrcState = start;

			// CRC8 is tested before CRC32, so a mode with both flags gives width 8.
			if ( (mode & CrcMode.CRC8) == CrcMode.CRC8)
			{
				width = 8;
			}
			else if ( (mode & CrcMode.CRC32) == CrcMode.CRC32)
			{
				width = 32;
			}

			CrcOutputXor = output_xor;

			// The reflection flags and the polynomial must be set before InitTab, because InitTab
			// builds CrcBitrev from CrcInRev and the table from CrcPolynom.
			CrcInRev = ((mode & CrcMode.InputRev) != 0);
			CrcOutRev = ((mode & CrcMode.OutputRev) != 0);

			InitTab(width);
		}

		private CRC()
		{
		}


		public object Clone()
		{
			// The copy restarts from the start value rather than from the current register, and it
			// shares the table arrays with this instance.
			return new CRC()
			{
				CrcStart = this.CrcStart,
				CrcBitrev = this.CrcBitrev,
				CrcOutputXor = this.CrcOutputXor,
				CrcPolynom = this.CrcPolynom,
				CrcState = this.CrcStart,
				CrcInRev = this.CrcInRev,
				CrcOutRev = this.CrcOutRev,
				CrcTab = this.CrcTab,
				CrcMask = this.CrcMask,
				CrcWidth = this.CrcWidth
			};


		}


		private void InitTab(int width)
		{
			int i, j;
			UInt32 msb, mask;
			// Top bit of the register; when it is set before a shift, the polynomial is XORed in.
			uint topbit = 1U << (width - 1);

			switch (width)
			{
				case 8: mask = 0xFF; break;
				case 32: mask = 0xFFFFFFFF; break;
				default:
					width = 16;
					mask = 0xFFFF;
				break;
			}
			CrcMask = mask;
			CrcWidth = width;

			for (i = 0; i < 256; i++)
			{
				UInt32 r = 0;
				// Each entry is the register after byte i, placed in the top 8 bits, goes through
				// 8 polynomial steps. Example for width 8, polynomial 0x07 and i = 1: c reaches
				// the top bit only at the eighth step, where r becomes 0x07, so CrcTab[1] = 0x07.
				UInt32 c = (UInt32)(i << (width - 8)) & mask;

				for (j = 0; j < 8; j++)
				{
					if ( ((r ^ c) & topbit) != 0)
						r = (r << 1) ^ CrcPolynom;
					else
						r <<= 1;
					c <<= 1;
				}
				CrcTab[i] = r & mask;
			}

			// Input reflection maps each data byte through CrcBitrev; without reflection the map
			// is the identity, so the update code needs no branch.
			if (CrcInRev)
			{
				for (i = 0; i < 256; i++)
				{
					CrcBitrev[i] = Swap ((byte)i);
				}
			}
			else
			{
				for (i = 0; i < 256; i++)
				{
					CrcBitrev[i] = (byte)i;
				}
			}
		}

		/// <summary>
		/// Output reflection reverses only the width's bits, using the Swap overload of that size.
		/// The final XOR is applied after that, and the value is masked to the width.
		/// </summary>
		private uint Result(uint res)
		{
			uint rr = res;

			if (CrcOutRev)
			{
				switch (CrcWidth)
				{
					case 8:
						rr = Swap((byte) rr);
						break;
					case 32:
						rr = Swap(rr);
						break;
					default:
						rr = Swap((UInt16)rr);
						break;
				}

			}
			else rr = res;

			return (CrcOutputXor ^ rr) & CrcMask;
		}

		public uint BufferChecksum(byte[] data, int offset, int length)
		{
			// Starts from CrcStart and leaves CrcState untouched, so it can be called between
			// Update calls.
			uint crc = CrcStart;

			for (; length > 0; length--)
			{
				// XORs the input byte into the top 8 bits of the register, then uses those top
				// bits as the table index. The mask drops bits shifted above the width, which a
				// uint keeps for widths 8 and 16.
				crc = (crc ^ ((uint)CrcBitrev[ data[offset++] ] << (CrcWidth - 8))) & CrcMask;
				byte data1 = (byte)(crc >> (CrcWidth - 8));
				crc = ((crc << 8) ^ CrcTab[ data1 ]) & CrcMask;
			}
			return Result(crc);
		}

		public uint BufferChecksum(byte[] data)
		{
			return BufferChecksum(data, 0, data.Length);
		}


		public void Reset()
		{
			CrcState = CrcStart;
		}

		public UInt32 Update(byte data)
		{
			// Same step as BufferChecksum in one expression. Example: after CreateCRC8 or Reset,
			// Update(0x01) indexes entry 0x01 and the state becomes CrcTab[1] = 0x07; with
			// CreateCRC8_ITU the result is 0x07 ^ 0x55 = 0x52.
			CrcState = ((CrcState << 8) ^ CrcTab[ ((CrcState >> (CrcWidth - 8)) ^ CrcBitrev[data]) & 0xFF ]) & CrcMask;
			return Result(CrcState);
		}

		public UInt32 Update(byte[] data, int offset, int length)
		{
			for (; length > 0; length--)
			{
				CrcState = ( (CrcState << 8) ^ CrcTab[((CrcState >> (CrcWidth - 8)) ^ CrcBitrev[data[offset++]]) & 0xFF]) & CrcMask;
			}

			return Result(CrcState);
		}

		public UInt32 Update(byte[] data)
		{
			return Update(data, 0, data.Length);
		}

		public UInt32 Value
		{
			get
			{
				return Result(CrcState);
			}
		}

		#endregion

		#region Static

		public static CRC CreateCCITT()
		{
			return new CRC(CCITT_START, CCITT_POLYNOM, CCITT_FINAL_XOR, CCITT_MODE);
		}

		public static CRC CreateCCITT_FFFF()
		{
			return new CRC(CCITT_FFFF_START, CCITT_POLYNOM, CCITT_FINAL_XOR, CCITT_MODE);
		}

		public static CRC CreateKERMIT()
		{
			return new CRC( KERMIT_START, KERMIT_POLYNOM, KERMIT_FINAL_XOR, KERMIT_MODE);
		}

		public static CRC CreateMODBUS()
		{
			return new CRC( MODBUS_START, MODBUS_POLYNOM, MODBUS_FINAL_XOR, MODBUS_MODE);
		}

		public static CRC CreateCRC16()
		{
			return new CRC( CRC16_START, CRC16_POLYNOM, CRC16_FINAL_XOR, CRC16_MODE);
		}

		public static CRC CreateCRC8()
		{
			return new CRC( CRC8_START, CRC8_POLYNOM, CRC8_FINAL_XOR, CRC8_MODE);
		}

		public static CRC CreateCRC8_ITU()
		{
			return new CRC(CRC8_ITU_START, CRC8_ITU_POLYNOM, CRC8_ITU_FINAL_XOR, CRC8_ITU_MODE);
		}

		public static CRC CreateCRC8_MAXIM()
		{
			return new CRC(CRC8_MAXIM_START, CRC8_MAXIM_POLYNOM, CRC8_MAXIM_FINAL_XOR, CRC8_MAXIM_MODE);
		}

		public static CRC CreateCRC8_DALLAS()
		{
			// Builds the same parameters as CreateCRC8_MAXIM.
			return new CRC(CRC8_MAXIM_START, CRC8_MAXIM_POLYNOM, CRC8_MAXIM_FINAL_XOR, CRC8_MAXIM_MODE);
		}

		public static CRC CreateCRC32()
		{
			return new CRC( CRC32_START, CRC32_POLYNOM, CRC32_FINAL_XOR, CRC32_MODE);
		}

		/// <summary>
		/// Reverses the bit order by swapping ever smaller groups: 16-bit halves, then bytes,
		/// nibbles, bit pairs and single bits.
		/// </summary>
		public static uint Swap(uint data)
		{
			uint rslt = data;

			rslt = ((rslt & 0xFFFF0000) >> 16) | ((rslt & 0xFFFF) << 16);
			rslt = ((rslt & 0xFF00FF00) >> 8) | ((rslt & 0x00FF00FF) << 8);
			rslt = ((rslt & 0xF0F0F0F0) >> 4) | ((rslt & 0x0F0F0F0F) << 4);
			rslt = ((rslt & 0xCCCCCCCC) >> 2) | ((rslt & 0x33333333) << 2);
			rslt = ((rslt & 0xAAAAAAAA) >> 1) | ((rslt & 0x55555555) << 1);

			return rslt;
		}
		
		public static UInt16 Swap(UInt16 data)
		{
			uint rslt = data ;

			rslt = ((rslt & 0xFF00) >> 8) | ((rslt & 0x00FF) << 8);
			rslt = ((rslt & 0xF0F0) >> 4) | ((rslt & 0x0F0F) << 4);
			rslt = ((rslt & 0xCCCC) >> 2) | ((rslt & 0x3333) << 2);
			rslt = ((rslt & 0xAAAA) >> 1) | ((rslt & 0x5555) << 1);

			return (UInt16)rslt;
		}

		public static byte Swap(byte data)
		{
			uint rslt = data;

			rslt = ((rslt & 0xF0) >> 4) | ((rslt & 0x0F) << 4);
			rslt = ((rslt & 0xCC) >> 2) | ((rslt & 0x33) << 2);
			// Example: 0x01 becomes 0x10 after the nibble swap, 0x40 after the pair swap and 0x80
			// after the bit swap.
			rslt = ((rslt & 0xAA) >> 1) | ((rslt & 0x55) << 1);

			return (byte)rslt;
		}

		#endregion

	}
}
