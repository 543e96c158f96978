using System.Linq;
using System.Text;
using System.IO.Ports;

using UtilsLib;

namespace AppLib.Lib.Comm
{
	/// <summary>
	/// Holds the delegate types for ISerialPort so they can be declared outside the interface.
	/// </summary>
	public class ISerialPort_Delegates
	{
		#region Connection delegates

		/// <summary>
		/// A single handler signature carries the sender, a pin change and an error.
		/// Implementations registered through SetModemEventHandler use it for both line changes and
		/// errors.
		/// </summary>
		public delegate void SerialModemEventDelegate(ISerialPort sender, SerialPinChange ev, SerialError err);
		#endregion

	}

	/// <summary>
	/// Serial port modem interface
	/// </summary>
	public interface ISerialPort
	{
		/// <summary>
		/// Serial port baudrate speed
		/// </summary>
		int BaudRate { get; set; }

		/// <summary>
		/// Serial port data bits count
		/// </summary>
		int DataBits { get; set; }

		/// <summary>
		/// Serial port parity bit
		/// </summary>
		Parity Parity { get; set; }

		/// <summary>
		/// Parity error replace symbol
		/// </summary>
		byte ParityReplace { get; set; }

		/// <summary>
		/// Serial port stop bits
		/// </summary>
		StopBits StopBits { get; set; }

		/// <summary>
		/// Discard NULL received from serial port line
		/// </summary>
		bool DiscardNull { get; set; }

		/// <summary>
		/// Encoding used to receive characters (text mode)
		/// </summary>
		Encoding Encoding { get; set; }

		/// <summary>
		/// Get/set break state on the serial port cable
		/// </summary>
		bool Break { get; set; }

		#region Line state

		/// <summary>
		/// Get carrier detect cable status
		/// </summary>
		bool CD { get; }

		/// <summary>
		/// Get cleat to send cable status
		/// </summary>
		bool Cts { get; }

		/// <summary>
		/// Get data set ready cable line
		/// </summary>
		bool Dsr { get; }

		/// <summary>
		/// Get/set data terminal ready cable line
		/// </summary>
		bool Dtr { get; set; }
		
		/// <summary>
		/// Get/set request to send cable line
		/// </summary>
		bool Rts { get; set; }
		#endregion

		#region Connection callbacks

		/// <summary>
		/// Set modem event handler
		/// </summary>
		/// <param name="handler"></param>
		void SetModemEventHandler(ISerialPort_Delegates.SerialModemEventDelegate handler);
		#endregion
	}
}
