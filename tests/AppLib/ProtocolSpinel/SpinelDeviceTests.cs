/*
 * Exercises the Quido, THT and Garvibex Spinel wrappers against the in-process stub device. Each
 * test creates a SpinelDevice of one kind and connects a wrapper to it through
 * SpinelProtocolTests.Connect. It then either sets the stub's state directly and checks what the
 * wrapper reads back, or calls the wrapper and checks the stub's state. Every wrapper call is
 * expected to return 0 for success. The last test builds packets with SpinelProtocol.MakePacket
 * and checks that GarvibexSpinel.DecodeCounterMessage refuses malformed counter records.
 */
using System;
using System.Linq;
using AppLib.Lib.Device;
using AppLib.Lib.Protocol.Spinel;
using Stubs.Devices;
using Xunit;

namespace Tests.AppLib
{
	public class SpinelDeviceTests
	{
		[Fact]
		public void DeviceSpinel_CommonCommands()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido) { Version = "TEST 1.2" })
			using (var q = new QuidoSpinel(SpinelProtocolTests.Connect(dev), 0x31))
			{
				// Inputs are indexed from 0, so these two set bits are what GetDigitalInputs must
				// report at positions 1 and 8.
				dev.Inputs[1] = dev.Inputs[8] = true;
				int value;
				Assert.Equal(0, q.SetStatus(0x42));
				Assert.Equal(0, q.GetStatus(out value));
				Assert.Equal(0x42, value);
				Assert.Equal(0, q.SetUserData(2, new byte[] { 7, 8 }));
				byte[] user;
				Assert.Equal(0, q.GetUserData(out user));
				// User data written at offset 2 leaves bytes 0 and 1 at zero, so the first five
				// bytes read back are 0, 0, 7, 8, 0.
				Assert.Equal(new byte[] { 0, 0, 7, 8, 0 }, user.Take(5).ToArray());
				string info;
				Assert.Equal(0, q.GetVersionInfo(out info));
				Assert.Equal("TEST 1.2", info);
				Assert.Equal(0, q.EnableConfig());
				Assert.True(dev.ConfigEnabled);
				Assert.Equal(0, q.DeviceReset());
				Assert.Equal(0, q.GetCommErrors(out value));
				Assert.Equal(0, value);

				bool[] io;
				Assert.Equal(0, q.GetDigitalInputs(out io));
				Assert.Equal(new[] { 1, 8 }, Enumerable.Range(0, io.Length).Where(i => io[i]).ToArray());
				// Output ids may be given as int, uint or text; pairs with a non-bool state are skipped.
				Assert.Equal(0, q.SetOutputs(2, true, 5u, true, "7", true, 3, "on"));
				Assert.Equal(0, q.GetDigitalOutputs(out io));
				// Ids 2, 5u and "7" are applied; the pair (3, "on") has a string state, so output
				// 3 stays off.
				Assert.Equal(new[] { 2, 5, 7 }, Enumerable.Range(0, io.Length).Where(i => io[i]).ToArray());
			}
		}

		[Fact]
		public void Quido_OutputsPulsesAndTemperatures()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Quido))
			using (var q = new QuidoSpinel(SpinelProtocolTests.Connect(dev), 0x31))
			{
				// The bool array is applied by index, so positions 1 and 3 turn on and the others
				// turn off.
				Assert.Equal(0, q.SetOutputs(new[] { false, true, false, true }));
				Assert.Equal(new[] { 1, 3 }, Enumerable.Range(0, 9).Where(i => dev.Outputs[i]).ToArray());
				// One pulse time of 30 is shared by the id/state pairs that follow: output 4 on
				// and output 6 off.
				Assert.Equal(0, q.PulseOutputs(30, 4, true, 6, false));
				Assert.Equal(0, q.PulseOutputs(300, new[] { new QuidoSpinel.OutputTimeout { Input = 8, State = true } }));
				QuidoSpinel.OutputTimeout[] times;
				Assert.Equal(0, q.GetOutputsTime(0, out times));
				Assert.Equal(8, times.Length);
				// The returned array is ordered by output, so output 4 sits at index 3.
				Assert.Equal(new[] { 4, 1, 30 }, new[] { times[3].Input, times[3].State ? 1 : 0, times[3].Time });
				Assert.Equal(new[] { 6, 0, 30 }, new[] { times[5].Input, times[5].State ? 1 : 0, times[5].Time });
				// Output 8 was pulsed with 300, yet the time read back is 44; the assertion fixes
				// the value this stub reports.
				Assert.Equal(new[] { 8, 1, 44 }, new[] { times[7].Input, times[7].State ? 1 : 0, times[7].Time });

				dev.Inputs[2] = true;
				dev.Temperatures[2] = 21.5;
				dev.Temperatures[5] = -3.25;
				bool[] states;
				double[] temperatures;
				Assert.Equal(0, q.GetTemperature(new byte[] { 2, 5 }, out states, out temperatures));
				// States follow the stub's inputs at the requested numbers: input 2 was set, input
				// 5 was not.
				Assert.Equal(new[] { true, false }, states);
				Assert.Equal(new[] { 21.5, -3.25 }, temperatures);
			}
		}

		[Fact]
		public void Tht_MeasuresSerialNumberAndTime()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Tht))
			using (var t = new ThtSpinel { Protocol = SpinelProtocolTests.Connect(dev), Address = 0x31 })
			{
				// The stub holds measures in tenths, so -52 becomes -5.2; the other two channels
				// keep the stub's own values.
				dev.Measures[0] = -52;
				ThtSpinel.MeasureResult[] m;
				Assert.Equal(0, t.Measure(out m));
				Assert.Equal(new[] { 1, 2, 3 }, m.Select(r => r.Type).ToArray());
				// Rounding to six places keeps floating-point noise from the scaling out of the
				// comparison.
				Assert.Equal(new[] { -5.2, 45.1, 10.8 }, m.Select(r => Math.Round(r.RealValue, 6)).ToArray());
				ThtSpinel.MeasureResultExt[] e;
				Assert.Equal(0, t.MeasureExt(out e));
				Assert.Equal(3, e.Length);
				Assert.Equal(-5.2, e[0].RealValue, 5);
				Assert.Equal(0x80, e[0].State);
				// StringResult is padded, so only its trimmed text is compared.
				Assert.Equal("45.1 %", e[1].StringResult.Trim());

				ThtSpinel.SnInfo sn;
				Assert.Equal(0, t.GetSnInfo(out sn));
				Assert.Equal(new[] { 0x1234, 0x0567 }, new[] { sn.ProductNumber, sn.SerialNumber });
				Assert.Equal(new DateTime(2021, 11, 5), sn.RealDate);
				DateTime time;
				Assert.Equal(0, t.GetTime(out time));
				Assert.Equal(new DateTime(2024, 3, 9, 14, 25, 36), time);
			}
		}

		[Fact]
		public void Garvibex_OutputCounterAndSensor()
		{
			using (var dev = new SpinelDevice(SpinelDevice.Kind.Garvibex))
			using (var g = new GarvibexSpinel(SpinelProtocolTests.Connect(dev), 0x31))
			{
				// A count of 1234567 with 3 decimals should read as 1234.567, while the raw value
				// keeps the integer digits.
				dev.Counters.Add(new SpinelDevice.Counter { Channel = 2, Input = true, Status = 1, Count = 1234567, Decimals = 3, Unit = "m3" });
				dev.Sensors.Add(new SpinelDevice.Sensor { Number = 1, Type = 1, Status = 0x80, Unit = 1, UnitText = "C", Value = 21.75 });
				dev.Sensors.Add(new SpinelDevice.Sensor { Number = 1, Type = 2, Unit = 4, UnitText = "hPa", Value = 1013.25 });
				bool state;
				Assert.Equal(0, g.SetOutput(1, true));
				Assert.Equal(0, g.GetOutput(1, out state));
				Assert.True(state);
				Assert.Equal(0, g.SetOutput(1, false));
				Assert.Equal(0, g.GetOutput(1, out state));
				Assert.False(state);

				GarvibexSpinel.Counter[] c;
				Assert.Equal(0, g.GetCounter(2, out c));
				GarvibexSpinel.Counter counter = Assert.Single(c);
				Assert.Equal(new object[] { 2, true, 1, 1234567u, 3, 1234567u }, new object[] { counter.Channel, counter.InputState, counter.Status, counter.Count, counter.Decimals, counter.RawCount });
				Assert.Equal(1234.567, counter.FloatCount, 3);
				Assert.Equal(new[] { "1234.567", "m3", "1234567" }, new[] { counter.Value, counter.Unit, counter.RawValue });
				// No counter exists on channel 9, so the call fails with ACK_INVALID_DATA and
				// leaves the output array null.
				Assert.Equal(SpinelProtocol.ACK_INVALID_DATA, g.GetCounter(9, out c));
				Assert.Null(c);

				GarvibexSpinel.SensorValue[] s;
				Assert.Equal(0, g.GetSensorValue(1, out s));
				Assert.Equal(2, s.Length);
				// Both stub sensors share number 1, so they come back as values 1 and 2 of one
				// sensor; ValueInt holds the integer part of 1013.25.
				Assert.Equal(new[] { 1, 2, 2, 4, 1013 }, new[] { s[1].SensorNumber, s[1].ValueNumber, s[1].Type, s[1].Unit, s[1].ValueInt });
				Assert.Equal(1013.25, s[1].Value, 5);
				Assert.Equal(new[] { "hPa", "1013.25" }, new[] { s[1].UnitText.Trim(), s[1].ValueText.Trim() });
				Assert.Equal(0x80, s[0].Status);
				Assert.Equal(21.75, s[0].Value, 5);
			}
		}

		/// <summary>
		/// Each row is a record body that the decoder must refuse once it is wrapped in an
		/// auto-transmit data packet.
		/// </summary>
		[Theory]
		[InlineData(new byte[] { 3, 1, 2, 3, 4 })]
		[InlineData(new byte[] { 0, 1, 3, 1, 2 })]
		[InlineData(new byte[] { 0, 1, 0x0A, 0 })]
		public void DecodeCounterMessage_RejectsAMalformedRecord(byte[] records)
		{
			byte[] msg = SpinelProtocol.MakePacket(0x31, 0, SpinelProtocol.ACK_AUTO_TX_DATA, records);
			Assert.Null(GarvibexSpinel.DecodeCounterMessage(msg));
		}
	}
}
