using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using HidLibrary;

namespace AppLib.Lib.Comm
{
	/// <summary>
	/// Get information about devices connected to USB
	/// </summary>
	public class HidExtendedInfo
	{
		public int VendorId;
		public int ProductId;

		public string Manufacturer;
		public string Product;
		public string SerialNumber;

		public HidDevice Device;

		/// <summary>
		/// Enumerates all HID devices with vendor and product Id filter
		/// </summary>
		/// <param name="search">HID device filter (matching vendor and product Id only)</param>
		/// <returns>List of HID devices that comply with the criteria</returns>
		public static IEnumerable<HidExtendedInfo> Enumerate(IEnumerable<HidExtendedInfo> search, bool compareStrings)
		{
			var retVal = new List<HidExtendedInfo>();

			foreach (IHidDevice device in HidDevices.Enumerate())
			{
				foreach(var srch in search)
				{
					if( ((srch.VendorId == 0) || (srch.VendorId == device.Attributes.VendorId)) &&
						((srch.ProductId == 0) || (srch.ProductId == device.Attributes.ProductId)))
					{
						bool IsMatching = false;
						HidDevice persisted_dev = device as HidDevice;

						string man = null;
						string prod = null;
						string serial = null;

						if (persisted_dev != null)
						{
							if (compareStrings == true)
							{
								try
								{
									// Opens with shared read and write so that other handles on
									// the device are not blocked while its strings are read.
									persisted_dev.OpenDevice( DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);

									if (persisted_dev.ReadManufacturer(out byte[] data)) man = DeviceString(data);
									if (persisted_dev.ReadProduct(out data)) prod = DeviceString(data);
									if (persisted_dev.ReadSerialNumber(out data)) serial = DeviceString(data);

									if ( ((srch.Manufacturer == null) || (srch.Manufacturer == man)) &&
										((srch.Product == null) || (srch.Product == prod)) &&
										((srch.SerialNumber == null) || (srch.SerialNumber == serial)) )
									{
										IsMatching = true;
									}
								}
								catch
								{
								}
								finally
								{
									// The device is always closed after probing, so callers must
									// open the returned Device themselves.
									try
									{
										if(persisted_dev.IsOpen)
										{
											persisted_dev.CloseDevice();
										}
									}
									catch
									{
									}
								}
							}
							else
							{
								// Without string comparison, Manufacturer, Product and
								// SerialNumber stay null in the result.
								IsMatching = true;
							}
						}

						if(IsMatching == true)
						{
							HidExtendedInfo info = new HidExtendedInfo
							{
								VendorId = device.Attributes.VendorId,
								ProductId = device.Attributes.ProductId,

								Manufacturer = man,
								Product = prod,
								SerialNumber = serial,

								Device = device as HidDevice
							};

							retVal.Add(info);
							// A device that matches several filters is listed once.
							break;
						}
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// The device gives its strings in UTF-16, ended by a NUL or by the end of the data
		/// </summary>
		static string DeviceString(byte[] data)
		{
			string s = Encoding.Unicode.GetString(data);
			int end = s.IndexOf('\0');
			return end < 0 ? s : s.Substring(0, end);
		}
	}
}
