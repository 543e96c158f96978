/*
 * Checks the Spinel master side against the stub device, in both binary and ASCII framing. The
 * checks cover reply matching, error codes, broadcasts and retries on a corrupted or missing
 * reply. The last test switches on asynchronous receive, where unsolicited frames go to a handler.
 * Synchronous requests still get their replies in that mode. The Connect helper is shared with the
 * device tests.
 */
using System.Collections.Concurrent;
using System.Threading;
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Spinel;
using Stubs.Devices;
using UtilsLib;
using Xunit;

namespace Tests.AppLib
{
	public class SpinelProtocolTests
	{
		/// <summary>
		/// Builds a protocol on the stub's own connection settings and fails the test at once if it
		/// cannot connect.
		/// </summary>
		internal static SpinelProtocol Connect(SpinelDevice dev)
		{
			var spinel = new SpinelProtocol(dev.Config);
			Assert.True(spinel.Communication.Connect());
			return spinel;
		}

		[Fact]
		public void Binary_RequestGetsItsReply()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido) { Status = 0x5A })
			using (var spinel = Connect(dev))
			{
				byte[] response;
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, 0xF1, null, out response));
				// TestChecksum gives 0 for a frame whose checksum is correct.
				Assert.Equal(0, SpinelProtocol.TestChecksum(response));
				Assert.Equal(new byte[] { 0x5A }, SpinelProtocol.GetPacketData(response).ToArray());
				Assert.Equal(0, dev.CommErrors);

				// An unsolicited message waiting before the reply has another SIG and is passed over.
				dev.SendUnsolicited(SpinelProtocol.ACK_AUTO_TX_INPUT_CHNG, new byte[] { 1 });
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, 0xE1, new byte[] { 9 }, out response));
				Assert.Equal(9, dev.Status);
				// An instruction code the stub does not know is answered with ACK_INVALID_INST
				// rather than left without a reply.
				Assert.Equal(SpinelProtocol.ACK_INVALID_INST, spinel.MasterSendAndReceive(0x31, 0x99, null, out response));

				// A broadcast waits for no reply.
				Assert.Equal(-1, spinel.MasterSendAndReceive(SpinelProtocol.Address_Broadcast, 0xE1, new byte[] { 3 }, out response));
				Assert.Null(response);
				Assert.True(SpinWait.SpinUntil(() => dev.Status == 3, 2000));
			}
		}

		[Fact]
		public void Ascii_RequestGetsItsReplyText()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido) { Status = 0x2C })
			using (var spinel = Connect(dev))
			{
				string response;
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, "F1", out response));
				// The whole reply text is returned, and the stub status 0x2C appears at its end.
				Assert.Equal("102C", response);
				Assert.Equal(SpinelProtocol.ACK_INVALID_INST, spinel.MasterSendAndReceive(0x31, "Z", out response));
				Assert.Equal("12", response);
			}
		}

		[Theory]
		[InlineData(1, SpinelProtocol.ACK_NO_RESPONSE, 1)]
		[InlineData(2, SpinelProtocol.ACK_OK, 2)]
		public void ReplyWithBadChecksum_IsAskedAgainUpToRepeatCount(int repeat, int result, int requests)
		{
			// Only the first reply is corrupted. With one attempt the call fails after a single
			// request; with two, the retry gets a good reply.
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido) { CorruptReplies = 1 })
			using (var spinel = Connect(dev))
			{
				spinel.RepeatCount = repeat;
				byte[] response;
				Assert.Equal(result, spinel.MasterSendAndReceive(0x31, 0xF1, null, out response));
				Assert.Equal(result == SpinelProtocol.ACK_OK, response != null);
				Assert.Equal(requests, dev.Requests);
			}
		}

		[Fact]
		public void SilentDevice_GivesNoResponseAfterRepeatCountRequests()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido) { Silent = true })
			using (var spinel = Connect(dev))
			{
				// Short timeouts keep the three unanswered attempts quick.
				spinel.Communication.Timeouts.InitTimeout = 0.2;
				spinel.Communication.Timeouts.TotalTimeout = 0.2;
				spinel.RepeatCount = 3;
				byte[] response;
				Assert.Equal(SpinelProtocol.ACK_NO_RESPONSE, spinel.MasterSendAndReceive(0x31, 0xF1, null, out response));
				Assert.Null(response);
				Assert.Equal(3, dev.Requests);
			}
		}

		[Fact]
		public void AsyncReceive_QueuesRepliesAndHandsUnsolicitedMessagesToTheHandler()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Garvibex) { Status = 4 })
			using (var spinel = Connect(dev))
			{
				dev.Counters.Add(new SpinelDevice.Counter { Channel = 1, Count = 12345, Decimals = 2, Unit = "kWh" });
				var messages = new BlockingCollection<ByteBuffer>();
				// The handler may be called with a null buffer, which is ignored so that only real
				// frames are queued.
				spinel.SetAsynchronousHandler((buffer, state) => { if (buffer != null) messages.Add(buffer); }, null);
				byte[] response;
				// A synchronous request first, whose reply must not stay in front of what comes next.
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, 0xF1, null, out response));
				spinel.AsyncReceive = true;
				Assert.True(spinel.AsyncReceive);

				// The stub pushes counter 1 without being asked; the frame must reach the handler
				// rather than a waiting request.
				dev.SendCounter(1);
				ByteBuffer message;
				Assert.True(messages.TryTake(out message, 5000));
				Assert.Equal(SpinelProtocol.ACK_AUTO_TX_DATA, message[SpinelProtocol.AckPosition]);
				GarvibexSpinel.Counter[] counters = GarvibexSpinel.DecodeCounterMessage(message.ToArray());
				Assert.Equal(12345u, Assert.Single(counters).Count);
				// 12345 with 2 decimals is shown as "123.45".
				Assert.Equal("123.45", counters[0].Value);
				Assert.Equal("kWh", counters[0].Unit);

				// With asynchronous receive on, both binary and ASCII requests still get their own
				// replies; status 4 shows as "1004".
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, 0xF1, null, out response));
				Assert.Equal(4, response[SpinelProtocol.DataPosition]);
				string text;
				Assert.Equal(SpinelProtocol.ACK_OK, spinel.MasterSendAndReceive(0x31, "F1", out text));
				Assert.Equal("1004", text);
			}
		}
	}
}
