using System;
using System.Linq;
using AppLib.Lib.Protocol.Modbus;
using Stubs.Devices;
using Xunit;

namespace Tests.AppLib
{
	public class ModbusMasterTests
	{
		/// <summary>
		/// Picks the master class for the slave's framing, with TCP as the default branch. Connect
		/// must succeed before any request is sent.
		/// </summary>
		static ModbusMasterProtocol Master(ModbusSlave slave)
		{
			ModbusMasterProtocol m;
			switch (slave.Mode)
			{
			case ModbusSlave.Framing.Rtu: m = new ModbusRTUMasterProtocol(slave.Config); break;
			case ModbusSlave.Framing.Ascii: m = new ModbusASCIIMasterProtocol(slave.Config); break;
			default: m = new ModbusTCPMasterProtocol(slave.Config); break;
			}
			Assert.True(m.Connect());
			return m;
		}

		[Theory]
		[InlineData(ModbusSlave.Framing.Rtu)]
		[InlineData(ModbusSlave.Framing.Ascii)]
		[InlineData(ModbusSlave.Framing.Tcp)]
		public void Master_ReadsAndWritesTheSlaveTables(ModbusSlave.Framing framing)
		{
			using (var slave = new ModbusSlave(framing) { Address = 7 })
			using (var m = Master(slave))
			{
				slave.Coils[3] = slave.Coils[12] = true;
				slave.DiscreteInputs[101] = true;
				slave.HoldingRegisters[20] = 0x1234;
				slave.HoldingRegisters[21] = 0xABCD;
				slave.InputRegisters[5] = 999;

				// Eleven coils from address 2 cover 2 to 12, so coils 3 and 12 come back at
				// offsets 1 and 10.
				bool[] coils = m.ReadCoilStatus(7, 2, 11);
				Assert.Equal(new[] { 1, 10 }, Enumerable.Range(0, 11).Where(i => coils[i]).ToArray());
				// Inputs 100 to 102, of which only 101 is set.
				Assert.Equal(new[] { false, true, false }, m.ReadInputStatus(7, 100, 3));
				Assert.Equal(new ushort[] { 0x1234, 0xABCD }, m.ReadHoldingRegister(7, 20, 2));
				// Register 4 is unset and register 5 holds 999.
				Assert.Equal(new ushort[] { 0, 999 }, m.ReadInputRegister(7, 4, 2));

				Assert.True(m.ForceSingleCoil(7, 40, true));
				// Nine values from address 50 set coils 50, 52 and 58, which the check below finds
				// among coils 45 to 64.
				Assert.True(m.ForceMultipleCoils(7, 50, new[] { true, false, true, false, false, false, false, false, true }));
				Assert.True(m.PresetSingleRegister(7, 30, 0xBEEF));
				Assert.True(m.PresetMultipleRegisters(7, 60, new ushort[] { 1, 0x8000, 0xFFFF }));
				Assert.True(slave.Coils[40]);
				Assert.Equal(new[] { 50, 52, 58 }, Enumerable.Range(45, 20).Where(i => slave.Coils[i]).ToArray());
				Assert.Equal(0xBEEF, slave.HoldingRegisters[30]);
				Assert.Equal(new ushort[] { 1, 0x8000, 0xFFFF }, slave.HoldingRegisters.Skip(60).Take(3).ToArray());
			}
		}

		[Fact]
		public void FlatAddresses_GoToTheTablesOfAddressConfig()
		{
			using (var slave = new ModbusSlave(ModbusSlave.Framing.Rtu))
			using (var m = Master(slave))
			{
				slave.Coils[4] = true;
				slave.DiscreteInputs[9] = true;
				slave.InputRegisters[2] = 77;
				slave.HoldingRegisters[3] = 5;
				bool[] bits;
				ushort[] regs;
				// Flat addresses count from 1. Addresses 1 to 9999 are coils, 10001 up are
				// discrete inputs, 30001 up are input registers and 40001 up are holding
				// registers. Here address 4 is coil 3 (false) and address 5 is coil 4 (true).
				Assert.True(m.GetStatus(1, 4, 2, out bits));
				Assert.Equal(new[] { false, true }, bits);
				// A bit read as a register gives 1: address 10010 is discrete input 9.
				Assert.True(m.GetRegister(1, 10010, 1, out regs));
				Assert.Equal(new ushort[] { 1 }, regs);
				Assert.True(m.GetRegister(1, 30003, 1, out regs));
				Assert.Equal(new ushort[] { 77 }, regs);
				// Registers read as bits give true when nonzero: holding register 2 is 0 and
				// register 3 is 5.
				Assert.True(m.GetStatus(1, 40003, 2, out bits));
				Assert.Equal(new[] { false, true }, bits);

				// Address 11 is coil 10, so coils 10 and 12 are set.
				Assert.True(m.SetStatus(1, 11, new[] { true, false, true }));
				Assert.True(m.SetRegister(1, 40011, new ushort[] { 300, 400 }));
				// A bit written to a register stores 1, here in holding register 20.
				Assert.True(m.SetStatus(1, 40021, new[] { true }));
				// Registers written to coils 20 and 21 set a coil for a nonzero value: 0 leaves
				// coil 20 clear, and 9 sets coil 21.
				Assert.True(m.SetRegister(1, 21, new ushort[] { 0, 9 }));
				Assert.Equal(new[] { 4, 10, 12, 21 }, Enumerable.Range(0, 30).Where(i => slave.Coils[i]).ToArray());
				Assert.Equal(new ushort[] { 300, 400 }, slave.HoldingRegisters.Skip(10).Take(2).ToArray());
				Assert.Equal(1, slave.HoldingRegisters[20]);

				// Read-only tables and addresses outside every table are refused without a request.
				int requests = slave.Requests;
				// Input registers and discrete inputs cannot be written, and 20001 lies outside
				// every table. Each of these calls returns false before any request is sent, so
				// the slave's count does not change.
				Assert.False(m.SetRegister(1, 30001, new ushort[] { 1 }));
				Assert.False(m.SetStatus(1, 10001, new[] { true }));
				Assert.False(m.GetRegister(1, 20001, 1, out regs));
				Assert.Equal(requests, slave.Requests);
			}
		}

		[Fact]
		public void RequestsOverTheModbusLimits_AreSplit()
		{
			using (var slave = new ModbusSlave(ModbusSlave.Framing.Tcp))
			using (var m = Master(slave))
			{
				for (int i = 0; i < 300; i++) slave.InputRegisters[i] = (ushort)(i + 1);
				slave.DiscreteInputs[2100] = true;
				ushort[] regs;
				bool[] bits;
				int requests = slave.Requests;
				Assert.True(m.GetRegister(1, 30001, 300, out regs));
				Assert.Equal(Enumerable.Range(1, 300).Select(i => (ushort)i), regs);
				Assert.True(m.GetStatus(1, 10001, 2500, out bits));
				Assert.Equal(new[] { 2100 }, Enumerable.Range(0, 2500).Where(i => bits[i]).ToArray());
				// Reads are split at 125 registers and 2000 bits. So 300 registers take 3 requests
				// (125+125+50), and 2500 inputs take 2 (2000+500).
				Assert.Equal(requests + 3 + 2, slave.Requests);

				ushort[] values = Enumerable.Range(0, 300).Select(i => (ushort)(i * 3)).ToArray();
				Assert.True(m.SetRegister(1, 40001, values));
				Assert.True(m.SetStatus(1, 1, Enumerable.Range(0, 2000).Select(i => i % 7 == 0).ToArray()));
				// Writes are split at 123 registers and 1968 coils. So 300 registers take 3
				// requests (123+123+54), and 2000 coils take 2 (1968+32).
				Assert.Equal(requests + 5 + 3 + 2, slave.Requests);
				Assert.Equal(values, slave.HoldingRegisters.Take(300));
				// i % 7 == 0 holds for 0, 7, … 1995 in 0 to 1999, which is 286 coils.
				Assert.Equal(286, slave.Coils.Take(2000).Count(c => c));

				// With multiple writes disabled every register goes in its own request.
				using (var single = new ModbusTCPMasterProtocol(slave.Config) { DisableForceMultipleRegisters = true })
				{
					Assert.True(single.Connect());
					Assert.True(single.SetRegister(1, 40501, new ushort[] { 8, 9, 10 }));
				}
				// The three single-register writes add 3 requests to the earlier 10, and this
				// master's Connect adds none.
				Assert.Equal(requests + 13, slave.Requests);
				Assert.Equal(new ushort[] { 8, 9, 10 }, slave.HoldingRegisters.Skip(500).Take(3).ToArray());
			}
		}

		[Theory]
		[InlineData(ModbusSlave.Framing.Rtu)]
		[InlineData(ModbusSlave.Framing.Ascii)]
		[InlineData(ModbusSlave.Framing.Tcp)]
		public void ExceptionReply_GivesNullOrFalse(ModbusSlave.Framing framing)
		{
			// With ExceptionCode set, every request gets an exception reply. Reads then give null
			// and writes false, and once the code is cleared the same master reads normally again.
			using (var slave = new ModbusSlave(framing) { ExceptionCode = 2 })
			using (var m = Master(slave))
			{
				Assert.Null(m.ReadHoldingRegister(1, 0, 4));
				Assert.Null(m.ReadCoilStatus(1, 0, 4));
				Assert.False(m.PresetSingleRegister(1, 0, 1));
				Assert.False(m.PresetMultipleRegisters(1, 0, new ushort[] { 1, 2 }));
				slave.ExceptionCode = 0;
				slave.HoldingRegisters[0] = 5;
				Assert.Equal(new ushort[] { 5 }, m.ReadHoldingRegister(1, 0, 1));
			}
		}

		[Theory]
		[InlineData(ModbusSlave.Framing.Rtu)]
		[InlineData(ModbusSlave.Framing.Ascii)]
		[InlineData(ModbusSlave.Framing.Tcp)]
		public void SilentSlave_TimesOutWithNull(ModbusSlave.Framing framing)
		{
			// While Silent, the request gets no reply, so the read gives null after the master's
			// timeout. The next request after that is answered as usual.
			using (var slave = new ModbusSlave(framing))
			using (var m = Master(slave))
			{
				slave.InputRegisters[1] = 3;
				Assert.Equal(new ushort[] { 0, 3 }, m.ReadInputRegister(1, 0, 2));
				slave.Silent = true;
				Assert.Null(m.ReadInputRegister(1, 0, 2));
				slave.Silent = false;
				slave.InputRegisters[1] = 4;
				Assert.Equal(new ushort[] { 0, 4 }, m.ReadInputRegister(1, 0, 2));
			}
		}

		[Fact]
		public void Tcp_LateReplyIsSkipped()
		{
			using (var slave = new ModbusSlave(ModbusSlave.Framing.Tcp) { Silent = true })
			using (var m = Master(slave))
			{
				slave.InputRegisters[1] = 4;
				Assert.Null(m.ReadInputRegister(1, 0, 2));
				slave.Silent = false;
				// The reply to that read (transaction 1) comes late, ahead of the next replies.
				slave.SendToClients(new byte[] { 0, 1, 0, 0, 0, 7, 1, 4, 4, 0, 0, 0, 3 });
				// Each of the three reads gets {0, 4}, so the stale reply is never taken as an
				// answer.
				for (int i = 0; i < 3; i++)
					Assert.Equal(new ushort[] { 0, 4 }, m.ReadInputRegister(1, 0, 2));
			}
		}
	}
}
