/*
 * Defines the contract for a log sink and a flag enum of log categories. Each base category is its
 * own bit, so categories can be OR-ed into masks, and the Level_ values are ready-made masks of
 * the categories to write.
 */
using System;

namespace UtilsLib
{
	public interface LogInterface 
	{
		void Write(LogType type,string text);
		void Flush();
		void Close();
	}

	public enum LogType : int
	{
		Fatal 			= (1 <<  0),
		Assert			= (1 <<  1),
		Exception		= (1 <<  2),
		Normal			= (1 <<  3),
		Error			= (1 <<  4),
		Verbose			= (1 <<  5),
		Detail			= (1 <<  6),
		CommunicationSend	= (1 <<  8),
		CommunicationReceive	= (1 <<  9),
		CommunicationError	= (1 << 10),
		File			= (1 << 11),
		Group1			= (1 << 12),
		Group2			= (1 << 13),
		Group3			= (1 << 14),
		Group4			= (1 << 15),

		/// <summary>
		/// Other names of the categories above, as the other libraries use them.
		/// </summary>
		ERROR			= Error,
		/// <summary>
		/// Aliases share the value of a base category, so turning such a value back into a name may
		/// give any of the names that share it.
		/// </summary>
		CHYBA			= Error,
		INTERNAL_ERROR		= Error,
		WARNING			= Normal,
		COMM_TRANSMIT		= CommunicationSend,
		COMM_TX			= CommunicationSend,
		COMM_WRITE		= CommunicationSend,
		COMMAND			= CommunicationSend,
		COMM_RECEIVE		= CommunicationReceive,
		COMM_RX			= CommunicationReceive,
		COMM_READ		= CommunicationReceive,
		RESPONSE		= CommunicationReceive,
		DebugLevel2		= Verbose,
		DebugLevel3		= Detail,

		/// <summary>
		/// Verbose, Detail and the Group bits are left out; each higher level adds one more bit.
		/// </summary>
		Level_Normal		= Fatal | Assert | Exception | Normal | Error | CommunicationSend | CommunicationReceive | CommunicationError | File,
		Level_Verbose		= Level_Normal | Verbose,
		Level_Detailed		= Level_Verbose | Detail,
		/// <summary>
		/// Sets bits 0 to 15, which is every category bit above, including the Group bits.
		/// </summary>
		Level_All		= (1 << 16) - 1,
		Level_None		= 0,
	}
}
