/*
 * Resolves host names to IP addresses and maps the provider name in a configuration to a
 * communication class. GetCommInterface reads the provider key and adds the four built-in classes
 * under a lock on first use. It then returns the registered Type, or null. RegisterCommInterface
 * adds other classes under the same lock.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;

using System.Management;
using HidLibrary;

using UtilsLib;
using System.Net;
using System.Net.Sockets;

namespace AppLib.Lib.Comm
{
	public static class NetUtils
	{
		/// <summary>
		/// Key names for StringUtils.ConfigParams; cfgProvider is the only one read in this file.
		/// </summary>
		public static readonly String cfgProvider = "provider";
		public static readonly String cfgHost = "host";
		public static readonly String cfgPort = "port";
		public static String cfgReceiveBuffer = "receive buffer";

		public static String cfgSerialNumber = "serial number";
		public static String cfgDescription = "description";
		public static String cfgUsbLocation = "usb location";
		public static String cfgUsbLatency = "usb latency";

		public static String cfgComPort = "comport";
		public static String cfgBaudrate = "baudrate";
		public static String cfgStopBits = "stopbits";
		public static String cfgDataBits = "databits";
		public static String cfgParity = "parity";
		public static String cfgHandshake = "handshake";
		public static String cfgRts = "rts";
		public static String cfgDtr = "dtr";

		/// <summary>
		/// Get IP address from hostname
		/// </summary>
		public static IPAddress[] GetServerIP(string server)
		{
			IPAddress[] addr = null;
			IPAddress s;

			// A literal address is returned as it is, without a DNS query. Any other string goes
			// to Dns.GetHostEntry, which throws when the name can't be resolved. An empty address
			// list gives null.
			if (IPAddress.TryParse(server, out s))
			{
				addr = new[] { s };
			}
			else
			{
				addr = null;
				IPHostEntry info = Dns.GetHostEntry(server);
				
				if( (info?.AddressList != null) && (info.AddressList.Length > 0) )
				{
					addr = info.AddressList;
				}
			}

			return addr;
		}

		#region Interfaces

		static SortedList<String, Type> CommInterfaceList = new SortedList<string,Type>();

		/// <summary>
		/// Set once the built-in interfaces are in CommInterfaceList
		/// </summary>
		static bool BuiltInInterfacesRegistered;

		public static void RegisterCommInterface(String name, Type type)
		{
			lock (CommInterfaceList)
			{
				// SortedList.Add throws on a name that is already present, and that includes the
				// four built-in names once the first lookup has added them.
				CommInterfaceList.Add(name, type);
			}
		}

		static void register_interfaces()
		{
			RegisterCommInterface("TCP_CLIENT", typeof(CommTcpClient));
			RegisterCommInterface("SERIAL_PORT", typeof(CommSerial));
			RegisterCommInterface("FTDI_SERIAL", typeof(CommFtdi));
			RegisterCommInterface("HID_DEVICE", typeof(CommHid));
		}

		public static Type GetCommInterface(StringUtils.ConfigParams cfg)
		{
			Type type = null;

			if(cfg.ContainsKey(cfgProvider) == true)
			{
				lock (CommInterfaceList)
				{
					// The built-in interfaces are added at the first lookup, also when others were
					// registered earlier through RegisterCommInterface.
					if (!BuiltInInterfacesRegistered)
					{
						BuiltInInterfacesRegistered = true;
						register_interfaces();
					}

					// An unknown provider name gives null, the same as a missing provider key.
					if(CommInterfaceList.ContainsKey(cfg[cfgProvider]) == true)
					{
						type = CommInterfaceList[cfg[cfgProvider]];
					}
				}
			}

			return type;
		}

		#endregion
	}
}
