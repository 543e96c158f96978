// Stand-in for the other part of the FTD2XX_NET wrapper's FTDI class (outside code, not served
// here): only the nested types that CommFtdi and FtdiException use. CommFtdi calls the native
// D2XX driver (FTD2XX.DLL) itself; these types carry its status codes, chip types and
// device-list entries.
using System;

namespace FTD2XX_NET
{
	public partial class FTDI
	{
		/// <summary>
		/// Status returned by every D2XX call, a 4-byte value; only FT_OK is success.
		/// </summary>
		public enum FT_STATUS : uint
		{
			FT_OK = 0,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_OTHER_ERROR
		}

		/// <summary>
		/// Chip type of a device-list entry, a 4-byte value.
		/// </summary>
		public enum FT_DEVICE : uint
		{
		}

		/// <summary>
		/// One entry of the driver's device list (CommFtdi.GetDeviceList fills it).
		/// </summary>
		public class FT_DEVICE_INFO_NODE
		{
			public uint Flags;
			public FT_DEVICE Type;
			public uint ID;
			public uint LocId;
			public string SerialNumber;
			public string Description;
			public IntPtr ftHandle;
		}
	}
}
