using System.Runtime.CompilerServices;

using AppLib.Lib.Comm;

namespace UtilsLib {
	public class ICommProvider_Delegates {
		
		#region Connection event delegates

		/// <summary>
		/// Async receive callback
		/// </summary>
		public delegate void AsyncReceiveDelegate(byte[] buffer, int count, object state);

		/// <summary>
		/// Called with the link of each client a server accepted; false rejects the client
		/// </summary>
		public delegate bool ServerAcceptDelegate(ICommProvider client);
		#endregion
	}



	/// <summary>
	/// The values are distinct bits, so several modes can be combined in one Purge call.
	/// </summary>
	public enum PurgeMode {
		Transmit = 1,
		Receive = 2,
		BeforeTransmit = 4,
		AfterTransmit = 8,
		BeforeReceive = 16,
		AfterReceive = 32,
		DriverReceiveBuffer = 64
	};

	public interface ICommProvider:IConnectable {
		CommTimeout Timeouts { get; set; }

		ICommProvider Interface { get; }

		bool SetParameters(StringUtils.ConfigParams cfg_par);

		/// <summary>
		/// Reported as an int rather than a bool.
		/// </summary>
		int Ready { get; }

		/// <summary>
		/// Timeouts are given as double for both Receive and Transmit.
		/// </summary>
		byte[] Receive(double timeout);
		void Transmit(byte[] buffer, int size, double timeout);

		void Purge(PurgeMode mode);

		#region Async receive

		/// <summary>
		/// True if interface implements asynchronous receive. If set to true
		/// the event handler SetAsyncReceiveHandler always fires regardless
		/// the interface active state
		/// </summary>
		bool AsyncReceiveSupport { get; }

		/// <summary>
		/// True if the interface is in asynchronous receive mode
		/// </summary>
		bool AsyncReceive { get; set; }

		/// <summary>
		/// Set the receive callback on the interface
		/// </summary>
		/// <param name="handler"></param>
		void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state);
		#endregion

		string[] LogNames { get; }
	}
}
