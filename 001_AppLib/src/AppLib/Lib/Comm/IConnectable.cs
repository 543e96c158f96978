using System;
using System.Linq;

namespace AppLib.Lib.Comm
{
	/// <summary>
	/// Disconnect and Close report success as bool. Dispose comes from IDisposable.
	/// </summary>
	public interface IConnectable:IDisposable
	{
		/// <summary>
		/// Connect to server
		/// </summary>
		/// <returns>True if connected successfully</returns>
		bool Connect();

		/// <summary>
		/// True if connected
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Disconnect from a server (like shutdown)
		/// </summary>
		bool Disconnect();

		/// <summary>
		/// Close the communication (like close)
		/// </summary>
		bool Close();
	}
}
