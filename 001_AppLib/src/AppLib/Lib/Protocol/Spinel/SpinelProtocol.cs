/*
 * Builds, parses and exchanges Spinel frames over a Communication link. A binary frame is prefix
 * 0x2A, format 0x61, a big-endian two-byte size, address, SIG, instruction or ACK, data, checksum
 * and a closing 0x0D; ASCII frames use format 0x42 and run to 0x0D. ReceiveEvent assembles frames
 * byte by byte in the shared RecBuffer. It is fed either by ReceivePacket polling the link or, in
 * async mode, by AsyncReceiveHandler, which queues replies in ResponseQueue and passes unsolicited
 * messages to a handler. MasterSendAndReceive serializes requests under lock(this) and matches
 * each reply by address and SIG, retrying on failure.
 */
using System;
using System.Text;
using System.Collections.Generic;
using AppLib.Lib.Comm;
using UtilsLib;
using WpfLib;
using System.Diagnostics;
using System.Threading;
using ConfigParams = UtilsLib.StringUtils.ConfigParams;

namespace AppLib.Lib.Protocol.Spinel
{
	public class SpinelProtocol : IDisposable
	{
		#region 定数定義

		private const byte PrefixByte = 0x2A;
		private const byte FormatByte = 0x61;     // バイナリ形式のフォーマットバイト
		private const byte FormatAsciiByte = 0x42;     // アスキー形式のフォーマットバイト

		public const byte Address_Broadcast = 0xff;
		public const byte Address_Universal = 0xfe;

		// 先頭からのオフセット
		public const int PrefixPosition = 0;
		public const int FormatPosition = 1;
		public const int SizePosition = 2;
		public const int AddressPosition = 4;
		public const int SigPosition = 5;
		public const int InstPosition = 6;
		/// <summary>
		/// Same offset as InstPosition: a request carries its instruction here and a reply its ACK
		/// code.
		/// </summary>
		public const int AckPosition = 6;
		public const int DataPosition = 7;

		/// <summary>
		/// The checksum byte plus the closing 0x0D.
		/// </summary>
		public const int TailSize = 2;

		public const int ACK_NO_RESPONSE = -1;					// エラー(受信なし)
		public const int ACK_OK = 0;							// 成功
		public const int ACK_ERROR = 1;							// データ異常(内容はcommand毎に定義)
		public const int ACK_INVALID_INST = 2;					// INST異常
		public const int ACK_INVALID_DATA = 3;					// データ異常
		public const int ACK_ACCESS_DENIED = 4;					// アクセス拒否
		public const int ACK_DEVICE_FAILURE = 5;				// デバイス障害(あるいはスキャナ運転時間上限)
		public const int ACK_NO_DATA = 6;						// (rSCAN) データ無し
		public const int ACK_RESPONSE_LIMIT = 8;				// 連続リクエスト制限
		public const int ACK_AUTO_TX_DATA = 0xC;				// (cSCAN) 自動伝送 / 新しいデータ
		public const int ACK_AUTO_TX_INPUT_CHNG = 0xD;			// (cSTS) 自動伝送 / 入力状態の変化
		public const int ACK_AUTO_TX_MEASURE = 0xE;				// (rDAT, rEXP, rEXPV, rMRP, rMS/rTMS, rRTP, rFS/rTFS) 自動伝送 / 計測の終了
		public const int ACK_AUTO_TX_OTHER = 0xF;				// (rMEM, rMLEN, rMST, rSTS) 自動伝送 / その他

		#endregion

		#region メンバー変数

		/// <summary>
		/// Expected total length of the binary frame in RecBuffer, set once both size bytes are in.
		/// The size counts from the address byte to the end, so the four header bytes are added.
		/// </summary>
		private int RecLength = 0;

		#endregion

		#region プロパティ

		public Communication Communication { get; set; }
		public ICommProvider CommProvider { get { return Communication; } }

		/// <summary>
		/// Attempts per MasterSendAndReceive call when the caller passes a negative repeat_count;
		/// starts at 2.
		/// </summary>
		public int RepeatCount { get { return repeatCount; } set { repeatCount = value; } }

		#endregion

		#region スタティック メソッド

		/// <summary>
		/// Localized name of an ACK code; an unlisted code comes back as the localized "ACK_"
		/// followed by its decimal number.
		/// </summary>
		public static string ResponseCodeToText(int code)
		{
			switch (code)
			{
				case ACK_OK: return "ACK_OK".LStr();					//  0;				// 成功 , 0x00
				case ACK_NO_RESPONSE: return "ACK_NO_RESPONSE".LStr();  // -1;				// エラー(受信なし) , 0xFF
				case ACK_ERROR: return "ACK_ERROR".LStr();				//  1;             // データ異常(内容はcommand毎に定義) , 0x01
				case ACK_INVALID_DATA: return "ACK_INVALID_DATA".LStr();	//  3;		// データ異常 , 0x03
				case ACK_INVALID_INST: return "ACK_INVALID_INST".LStr();	//  2;		// INST異常 , 0x02
				case ACK_ACCESS_DENIED: return "ACK_ACCESS_DENIED".LStr();	//  4;		// アクセス拒否 , 0x04
				case ACK_DEVICE_FAILURE: return "ACK_DEVICE_FAILURE".LStr();	//  5;	// デバイス障害(あるいはスキャナ運転時間上限) , 0x05
				case ACK_NO_DATA: return "ACK_NO_DATA".LStr();			//  6;             // (rSCAN) データ無し , 0x06
				case ACK_AUTO_TX_DATA: return "ACK_AUTO_TX_DATA".LStr();				//  0xC;		// (cSCAN) 自動伝送 / 新しいデータ , 0x0C
				case ACK_AUTO_TX_INPUT_CHNG: return "ACK_AUTO_TX_INPUT_CHNG".LStr();	//  0xD;		// (cSTS) 自動伝送 / 入力状態の変化 , 0x0D
				case ACK_AUTO_TX_MEASURE: return "ACK_AUTO_TX_MEASURE".LStr();			//  0xE;		// (rDAT, rEXP, rEXPV, rMRP, rMS/rTMS, rRTP, rFS/rTFS) 自動伝送 / 計測の終了 , 0x0E
				case ACK_AUTO_TX_OTHER: return "ACK_AUTO_TX_OTHER".LStr();				//  0xF;		// (rMEM, rMLEN, rMST, rSTS) 自動伝送 / その他 , 0x0F
				default: return "ACK_".LStr() + code.ToString();
			}
		}

		/// <summary>
		/// Gives the bytes between the seven-byte header and the checksum/terminator pair; a null
		/// packet yields an empty buffer.
		/// </summary>
		public static ByteBuffer GetPacketData(byte[] packet)
		{
			return packet != null ? new ByteBuffer(packet, DataPosition, packet.Length - DataPosition - TailSize) : new ByteBuffer();
		}

		/// <summary>
		/// Starts at 0xff and subtracts every byte before the checksum position, prefix included,
		/// wrapping in a byte. Bytes summing to 0x110 give 0xff - 0x10 = 0xEF.
		/// </summary>
		public static byte GetChecksum(byte[] packet)
		{
			byte checksum = 0xff;
			for (int i = 0, size = packet.Length - TailSize; i < size; i++)
				checksum -= packet[i];
			return checksum;
		}

		public static byte GetChecksum(ByteBuffer packet)
		{
			byte checksum = 0xff;
			for (int i = 0, size = packet.Count - TailSize; i < size; i++)
				checksum -= packet[i];
			return checksum;
		}

		public static void SetChecksum(byte[] packet)
		{
			packet[packet.Length - TailSize] = GetChecksum(packet);
		}

		/// <summary>
		/// 0 means the stored checksum matches the computed one; otherwise the result is the XOR of
		/// the two. Packets shorter than four bytes give 0xff.
		/// </summary>
		public static byte TestChecksum(byte[] packet)
		{
			return packet.Length >= 4 ? (byte)(packet[packet.Length - TailSize] ^ GetChecksum(packet)) : (byte)0xff;
		}

		public static byte TestChecksum(ByteBuffer packet)
		{
			return packet.Count >= 4 ? (byte)(packet[packet.Count - TailSize] ^ GetChecksum(packet)) : (byte)0xff;
		}

		/// <summary>
		/// The size field is 5 + data length: address, SIG, instruction, data, checksum and
		/// terminator. With 2 data bytes the size is 7 and the packet is 11 bytes, which matches
		/// ReceiveEvent's 4 + size. Only the low 8 bits of adr, sig and inst are kept.
		/// </summary>
		public static byte[] MakePacket(int adr, int sig, int inst, byte[] data = null)
		{
			int dataSize = data == null ? 0 : data.Length;
			byte[] packet = new byte[DataPosition + dataSize + TailSize];					// パケットを作る
			packet[PrefixPosition] = PrefixByte;											// [0]プリフィックス
			packet[FormatPosition] = FormatByte;											// [1]フォーマット
			packet[SizePosition] = (byte)((5 + dataSize) >> 8);							// [2]サイズ ( 指令(HOST->EXT)または応答(EXT->HOST) から CHECKSUM を除いたバイト数 )
			packet[SizePosition + 1] = (byte)(5 + dataSize);								// [3]
			packet[AddressPosition] = (byte)adr;											// [4]アドレス
			packet[SigPosition] = (byte)sig;												// [5]パケット識別情報(SIGX) (各パケットの最上位ビットが1になる)
			packet[InstPosition] = (byte)inst;												// [6]インストラクション
			if (dataSize > 0)
				Array.Copy(data, 0, packet, DataPosition, data.Length);						// [7]データ
			// 0x0D is CR; the constant only shares its value.
			packet[packet.Length - 1] = ACK_AUTO_TX_INPUT_CHNG;									// 終端 (CR)
			// Comes last, after the data is in place, since the checksum covers every byte before
			// its own slot.
			SetChecksum(packet);															// チェックサム設定
			return packet;
		}

		#endregion

		#region メンバー メソッド

		/// <summary>
		/// Detail logging also requires protocol logging. logAddress lets frames for one device
		/// address be logged even when protocol logging is off.
		/// </summary>
		private void init()
		{
			commLog = Communication.CanLog(logNames);
			commDetailLog = commLog && Communication.CanLog(Communication.DETAIL_LOG_ARRAY);
			logAddress = Communication.CommunicationLog_Address;
		}

		private readonly string[] logNames = new string[] { "SpinelProtocol" };
		private bool commLog;
		private bool commDetailLog;
		private ByteBuffer RecBuffer = new ByteBuffer();
		private int logAddress = -1;
		private int repeatCount = 2;
		/// <summary>
		/// Static, so all instances draw SIG numbers from one counter.
		/// </summary>
		private static int Sig = 1;

		public SpinelProtocol(ConfigParams cfg)
		{
			if (cfg.ContainsKey(NetUtils.cfgProvider))
				Communication = new Communication(cfg);
			init();
		}

		public SpinelProtocol(string cfg_str) : this(ConfigParams.Create(cfg_str)) { }

		public SpinelProtocol(ICommProvider provider)
		{
			Communication = new Communication(provider);
			init();
		}

		/// <summary>
		/// The length check guards the read of the address byte at index 4.
		/// </summary>
		private void log(byte[] data)
		{
			if (commLog || (data.Length >= 5 && logAddress == data[AddressPosition]))
				Log.Write(LogType.COMMAND, data.ToHexadecimalString(' ', 0x100));
		}

		public void SendPacket(Communication comm, byte[] packet)
		{
			log(packet);
			comm.Transmit(packet);
		}

		public void SendPacket(byte[] packet)
		{
			log(packet);
			Communication.Transmit(packet);
		}

		public void SendResponse(int addr, int msg_sig, int inst, byte[] data)
		{
			byte[] packet = MakePacket(addr, msg_sig, inst, data);
			log(packet);
			Communication.Transmit(packet);
		}

		/// <summary>
		/// Adds one byte to RecBuffer and returns RecBuffer itself once a frame is complete, or
		/// null before that. The caller has to clear RecBuffer before the next frame, or later
		/// bytes are appended to the finished one. A binary frame is tracked by count: prefix,
		/// format, two size bytes, then bytes up to RecLength. Once the format byte is 0x42, every
		/// byte is kept until a 0x0D arrives.
		/// </summary>
		public ByteBuffer ReceiveEvent(byte input)
		{
			ByteBuffer result = null;

			if(commDetailLog)
				Log.Write(LogType.RESPONSE, $"ReceiveEvent: {input:X2} {RecBuffer.Count}");
            
			if (RecBuffer.Count >= 2 && RecBuffer[1] == FormatAsciiByte)		// ascii format
			{
				RecBuffer.Write(input);
				if (input == Spinel.SpinelProtocol.ACK_AUTO_TX_INPUT_CHNG)
					result = RecBuffer;
			}
			else
			{
				switch (RecBuffer.Count)
				{
					case 0:	// プリフィックス受信していないとき
						if (input == PrefixByte)
							RecBuffer.Write(input);
						break;

					case 1:	// フォーマット受信していないとき
						// A wrong format byte drops the buffered prefix, so the search for a new
						// prefix starts again.
						if (input == FormatByte || input == FormatAsciiByte)
							RecBuffer.Write(input);
						else
							RecBuffer.Clear();
						break;

					case 2:	// サイズ受信バッファ MSB
						RecBuffer.Write(input);
						break;

					case 3:	// サイズ受信バッファ LSB
						RecBuffer.Write(input);
						// Size bytes 00 07 give RecLength 11, the whole frame from prefix to
						// terminator.
						RecLength = 4 + ((RecBuffer[2] << 8) + RecBuffer[3]);
						break;

					default:
						RecBuffer.Write(input);
                        if (RecBuffer.Count >= RecLength)
							result = RecBuffer;
						break;
				}
			}
            if (commDetailLog && result != null)
				Log.Write(LogType.RESPONSE, "ReceiveEvent: result=" + result);
			return result;
		}

		/// <summary>
		/// In async mode, takes a queued reply or waits once on ResponseQueue for up to
		/// TotalTimeout; Monitor.Wait releases the lock so AsyncReceiveHandler can enqueue and
		/// pulse. In polling mode, restarts RecBuffer and reads byte by byte until a frame
		/// completes or the link drops. It also stops when TotalTimeout has passed with nothing
		/// pending.
		/// </summary>
		private ByteBuffer ReceivePacket(Communication comm)
		{
			ByteBuffer result = null;
			if(AsyncReceive)
			{
				lock(ResponseQueue)
				{
					if (ResponseQueue.Count > 0)
					{
						result = new ByteBuffer(ResponseQueue.Dequeue(), true);
					}
					else
					{
						CommTimeout ts = comm.Timeouts;
						Monitor.Wait(ResponseQueue, CommTimeout.TimeoutToMs(ts.TotalTimeout));
						if (ResponseQueue.Count > 0)
							result = new ByteBuffer(ResponseQueue.Dequeue(), true);
					}
				}
			} else
			{
				CommTimeout ts = comm.Timeouts;
				RecBuffer.Clear();
				int total_timeout = CommTimeout.TimeoutToMs(ts.TotalTimeout);
				Stopwatch tick = new Stopwatch();
				tick.Start();
				// Bytes already waiting (Ready > 0) are still read after the total timeout has run
				// out.
				while (result == null && (comm.Ready > 0 || tick.ElapsedMilliseconds < total_timeout))
				{
					// The first byte may take the start timeout; once a frame has begun, each
					// further byte must arrive within the MaxSpace gap.
					double timeout = RecBuffer.Count == 0 ? ts.GetStartTimeout(0) : ts.MaxSpace;
					if (!comm.IsConnected)
						break;
					int data = comm.ReceiveByte(timeout);
					if (data >= 0)
					{
						result = ReceiveEvent((byte)data);
					}
				}
			}
			if (commDetailLog && result != null)
				Log.Write(LogType.RESPONSE, "ReceivePacket: result=" + result);
			return result;
		}		

		private ByteBuffer ReceivePacket()
		{
			return ReceivePacket(Communication);
		}

		/// <summary>
		/// Accepts a checksum-valid binary frame of at least 7 bytes sent to addr, to the universal
		/// or broadcast address, or to any address when addr is below 1. Anything else yields null.
		/// </summary>
		public ByteBuffer ReceivePacketSlave(int addr)
		{
			ByteBuffer result = null;
			ByteBuffer data = ReceivePacket(Communication);
			if (data != null && data.Count >= 7 && data[FormatPosition] == FormatByte && TestChecksum(data) == 0)	// ack
			{
				if (addr < 1 || addr == data[AddressPosition] || data[AddressPosition] == Address_Universal || data[AddressPosition] == Address_Broadcast)
				{
					result = data;
				}
			}
			return result;
		}

		// 自動送信対応 (自動送信メッセージ 0x0C - 0x0F を受信メッセージの途中に挟んだ場合に対応)
		// CSTS 連続複数回受信に対応できていなかった不具合の対策
		private ByteBuffer ReceiveAndCheckPacket(int addr, int sig)
		{
			// A SIG mismatch reads again, up to five reads in all, so stale replies and
			// interleaved auto messages are skipped. A missing frame, a bad checksum, or only an
			// address or terminator mismatch ends the loop with null.
			bool again = false;
			int count = 0;
			ByteBuffer recvBuffer = null;
			do
			{
				again = false;
				ByteBuffer data = ReceivePacket(Communication);
				if (data != null && data.Count >= 7 && data[FormatPosition] == FormatByte && TestChecksum(data) == 0)	// ack
				{
					bool flag = true;
					// A negative addr or the universal and broadcast addresses skip the address
					// check.
					if (addr >= 0 && addr < Address_Universal)
					{
						if (addr != data[AddressPosition])
						{	// 受信データとIDが異なる場合は処理を継続する
							flag = false;
						}
					}
					if (sig >= 0 && sig != data[SigPosition])
					{
						flag = false;
						if (++count < 5)
							again = true;
					}
					if(data[data.Count-1] != Spinel.SpinelProtocol.ACK_AUTO_TX_INPUT_CHNG)
					{
						flag = false;
					}
					if (flag)
					{
                        recvBuffer = data;
						if (commLog || data[AddressPosition] == logAddress)
							Log.Write(LogType.RESPONSE, data.ToString());
					}
					else
					{
						recvBuffer = null;
					}
				}
			} while (again);
			return recvBuffer;
		}

		#region AsynchronousReceiver

		public delegate void AsynchronousPacketHandler(ByteBuffer buffer, object state);

		private AsynchronousPacketHandler AsynchronousPacketEvent;
		private object AsynchronousPacketState;

		/// <summary>
		/// The handler receives unsolicited binary frames (ACK above ACK_RESPONSE_LIMIT), and a
		/// null buffer when the provider hands over an empty read.
		/// </summary>
		public void SetAsynchronousHandler(AsynchronousPacketHandler handler, object state)
		{
			AsynchronousPacketEvent = handler;
			AsynchronousPacketState = state;
		}

		/// <summary>
		/// Reading reports the provider's mode. Setting true prepares the queue and stopwatch and
		/// registers AsyncReceiveHandler before the provider is switched on. Setting false switches
		/// the provider off first, then drops pending replies and unregisters. With no provider,
		/// setting does nothing.
		/// </summary>
		public bool AsyncReceive
		{
			get
			{
				return CommProvider != null && CommProvider.AsyncReceive;
			}
			set
			{
				if (CommProvider != null)
				{
					if (value)
					{
						if (ResponseQueue == null)
							ResponseQueue = new Queue<byte[]>(8);
						else
							ResponseQueue.Clear();

						if (AsyncStopwatch == null)
							AsyncStopwatch = new Stopwatch();

						// The last synchronous reply is still in RecBuffer.
						RecBuffer.Clear();
						CommProvider.SetAsyncReceiveHandler(AsyncReceiveHandler, this);
						CommProvider.AsyncReceive = value;
					}
					else
					{
						if (CommProvider.AsyncReceive)
							CommProvider.AsyncReceive = false;

						if (ResponseQueue != null)
							ResponseQueue.Clear();

						if (AsyncStopwatch != null)
							AsyncStopwatch.Stop();

						CommProvider.SetAsyncReceiveHandler(null, null);
					}
				}
			}
		}

		/// <summary>
		/// Time a partial frame has spent in RecBuffer; started on its first byte and reset when a
		/// frame completes.
		/// </summary>
		private Stopwatch AsyncStopwatch;
		/// <summary>
		/// Replies waiting for ReceivePacket; it also serves as the lock and monitor between the
		/// handler and ReceivePacket.
		/// </summary>
		private Queue<byte[]> ResponseQueue;

		/// <summary>
		/// Every byte of the chunk goes through ReceiveEvent, so one chunk can finish a frame and
		/// start the next.
		/// </summary>
		private void AsyncReceiveHandler(byte[] buffer, int count, object state)
		{
			if (commDetailLog)
				Log.Write(LogType.RESPONSE, "AsyncReceiveHandler: " + UtilsLib.StringUtils.ToHexadecimalString(buffer, ' ', count));

			if (buffer == null || count == 0)
			{
				if (AsynchronousPacketEvent != null)
					AsynchronousPacketEvent(null, state);
				return;
			}

			// A partial frame older than TotalTimeout (1 when the provider has no Timeouts) is
			// dropped, so its bytes cannot merge with a new frame.
			if (RecBuffer.Count > 0)
			{
				double total_timeout = 1;
				CommTimeout ts = CommProvider?.Timeouts;
				if (ts != null)
				{
					total_timeout = ts.TotalTimeout;
				}
				if (AsyncStopwatch.ElapsedMilliseconds > CommTimeout.TimeoutToMs(total_timeout))
				{
					RecBuffer.Clear();
					AsyncStopwatch.Reset();
                }
			}

			for (int i = 0; i < count; i++)
			{
				ByteBuffer frame = ReceiveEvent(buffer[i]);
				if (frame != null)
				{
					byte[] response = frame.ToArray();
					// ACK codes up to ACK_RESPONSE_LIMIT are replies to requests and are queued
					// for ReceivePacket. Higher codes (0x0C-0x0F) are unsolicited messages and go
					// to the handler. An ASCII reply carries its ACK as the digit at index 3.
					if ((response[FormatPosition] == FormatAsciiByte ? response[3] - '0' : response[AckPosition]) <= ACK_RESPONSE_LIMIT)
					{
						lock (ResponseQueue)
						{
							ResponseQueue.Enqueue(response);
							Monitor.Pulse(ResponseQueue);
						}
					}
					else
					{
						// Only checksum-valid binary frames reach the handler, as a clone because
						// RecBuffer is cleared right after.
						if (AsynchronousPacketEvent != null && frame != null && frame.Count >= 7 && frame[FormatPosition] == FormatByte && TestChecksum(frame) == 0)
						{
							if (commLog || frame[AddressPosition] == logAddress)
								Log.Write(LogType.RESPONSE, "Async Message: " + frame.ToString());
							AsynchronousPacketEvent((frame.Clone() as ByteBuffer), state);
						}
					}
					// Cleared for every completed frame, queued or not, so the next byte starts a
					// new frame.
					RecBuffer.Clear();
					AsyncStopwatch.Reset();
				}
				else if(RecBuffer.Count == 1 && !AsyncStopwatch.IsRunning)
				{
					// Count 1 means the prefix has just arrived, so timing of the new frame starts
					// here.
					AsyncStopwatch.Start();
				}
			}
		}

		#endregion

		/// <summary>
		/// Each attempt sends a fresh SIG, so a late reply to an earlier attempt fails the SIG
		/// match. The loop test compares before it decrements, so repeat_count 2 gives two attempts
		/// and 0 or 1 gives one. Returns the reply's ACK byte, or -1 for a broadcast (no reply is
		/// awaited) or when every attempt fails.
		/// </summary>
		public int MasterSendAndReceive(int addr, byte inst, byte[] data, out byte[] response, int repeat_count = -1)
		{
			int result = -1;
			lock (this)
			{
				if (repeat_count < 0)
					repeat_count = repeatCount;

				do
				{
					response = null;

					// Interlocked gives each caller its own count; the mask keeps the low byte, so
					// SIGs wrap within 0–255.
					int sig = 255 & Interlocked.Increment(ref Sig);

					byte[] packet = MakePacket(addr, sig, inst, data);
					SendPacket(packet);

					if (addr == Address_Broadcast)
						break;

					ByteBuffer buffer = ReceiveAndCheckPacket(addr, sig);
					if (buffer != null)
					{
						response = buffer.ToArray();
						result = buffer[AckPosition];
						break;
					}
				} while (repeat_count-- > 1); // 受信エラー時に Repeat
			}
			return result;
		}

		/// <summary>
		/// The request is "*B", an address character, the command and CR. Broadcast is sent as '%'
		/// with no reply awaited, and universal as '$'. Returns the reply's ACK digit, or -1.
		/// </summary>
		public int MasterSendAndReceive(int addr, string command, out string response, int repeat_count = -1)
		{
			int result = -1;
			lock (this)
			{
				if (repeat_count < 0)
					repeat_count = repeatCount;

				do
				{
					response = null;
					// Mapping happens inside the loop but holds steady: a mapped value is left as
					// it is on later attempts.
					if (addr == Address_Broadcast)
						addr = 0x25; // '%';
					else if (addr == Address_Universal)
						addr = 0x24; // '$';
					SendPacket(Encoding.ASCII.GetBytes($"*B{(char)addr}{command}\r"));

					if (addr == 0x25) // '%'
						break;

					ByteBuffer buffer = ReceivePacket();
					if (buffer != null && buffer.Count >= 4 && buffer[FormatPosition] == FormatAsciiByte)
					{
						// The reply's fourth character is the ACK digit; a reply whose fourth
						// character is not a digit counts as a failed attempt. The text from
						// index 2 is returned without the closing CR.
						char c = (char)buffer[3];
						if (Char.IsDigit(c))
						{
							result = c - '0';
							// A 7-byte reply yields the 4 characters at indexes 2–5.
							response = buffer.Get_String(2, buffer.Count - 3, Encoding.ASCII);
							break;
						}
					}
				} while (repeat_count-- > 1); // 受信エラー時に Repeat
			}
			return result;
		}

		/// <summary>
		/// Setting Communication to null makes a second Dispose do nothing.
		/// </summary>
		public void Dispose()
		{
			if(Communication != null)
			{
				Communication.Dispose();
				Communication = null;
			}
		}

		#endregion
	}
}
