using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppLib.Lib.Comm;
using HidLibrary;
using Xunit;

namespace Tests.AppLib
{
    /// <summary>
    /// Runs CommHid on two loopback devices of the HidLibrary stand-in, 64-byte reports.
    /// </summary>
    public sealed class HidLinkTests : IDisposable
    {
        /// <summary>
        /// The configs below use VID=8263 and PID=769, and the search test shows these match both
        /// devices.
        /// </summary>
        readonly HidDevice a = new HidDevice(MSP430ReportEncoder.VID, MSP430ReportEncoder.PID, "Maker A", "Board A", "A1", 64);
        readonly HidDevice b = new HidDevice(MSP430ReportEncoder.VID, MSP430ReportEncoder.PID, "Maker B", "Board B", "B2", 64);

        public HidLinkTests()
        {
            HidDevices.Register(a);
            HidDevices.Register(b);
        }

        public void Dispose()
        {
            HidDevices.Unregister(a);
            HidDevices.Unregister(b);
        }

        /// <summary>
        /// Data may arrive in several pieces, one per report, so Receive is called until count
        /// bytes are in. An empty array after the 1 s timeout ends the loop early.
        /// </summary>
        static byte[] ReceiveAll(Communication c, int count)
        {
            var got = new List<byte>();
            byte[] r;
            while (got.Count < count && (r = c.Receive(1.0)).Length > 0)
                got.AddRange(r);
            return got.ToArray();
        }

        [Fact]
        public void HidLinkCarriesDataLongerThanAReportAndReconnects()
        {
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            using (var link = new Communication("provider=HID_DEVICE;VID=8263;PID=769;SerialNumber=B2"))
            {
                Assert.True(link.Connect());
                // Only the device with serial B2 is opened.
                Assert.True(b.IsOpen && !a.IsOpen);
                link.Transmit(data);
                Assert.Equal(data, ReceiveAll(link, 100));

                Assert.True(link.Disconnect());
                Assert.False(link.IsConnected);
                Assert.False(b.IsOpen);
                // While disconnected the data does not go round the loop, so nothing comes back.
                link.Transmit(data);
                Assert.Empty(link.Receive(0.05));

                Assert.True(link.Connect());
                Assert.True(link.IsConnected);
                // Only the first 3 of the 100 bytes are sent, as the receive confirms.
                link.Transmit(data, 3, 1.0);
                Assert.Equal(data.Take(3), ReceiveAll(link, 3));
            }
        }

        /// <summary>
        /// VID and PID alone match both devices, and A1 is chosen. Manufacturer and Product
        /// together pick B2, and a Product no device has means no connection and neither device
        /// opened.
        /// </summary>
        [Theory]
        [InlineData("VID=8263;PID=769", "A1")]
        [InlineData("Manufacturer=Maker B;Product=Board B", "B2")]
        [InlineData("VID=8263;SerialNumber=A1", "A1")]
        [InlineData("PID=769;Product=Board C", null)]
        public void HidLinkFindsDevice(string config, string serial)
        {
            using (var link = new Communication("provider=HID_DEVICE;" + config))
            {
                Assert.Equal(serial != null, link.Connect());
                Assert.Equal(serial == "A1", a.IsOpen);
                Assert.Equal(serial == "B2", b.IsOpen);
            }
        }

        [Fact]
        public void HidEnumerateReadsStringsOnlyWhenAsked()
        {
            // Only VID and PID are set, so both registered devices match.
            var search = new[] { new HidExtendedInfo { VendorId = MSP430ReportEncoder.VID, ProductId = MSP430ReportEncoder.PID } };
            // Without the flag the device strings are left null.
            Assert.Equal(new string[] { null, null }, HidExtendedInfo.Enumerate(search, false).Select(i => i.SerialNumber));
            var found = HidExtendedInfo.Enumerate(search, true).ToArray();
            Assert.Equal(new[] { "Maker A/Board A/A1", "Maker B/Board B/B2" }, found.Select(i => i.Manufacturer + "/" + i.Product + "/" + i.SerialNumber));
            Assert.Same(b, found[1].Device);
            // Enumerating leaves both devices closed, even when it reads their strings.
            Assert.False(a.IsOpen || b.IsOpen);
        }

        [Fact]
        public void HidLinkReceivesThroughCommunicationTask()
        {
            var got = new List<byte>();
            using (var link = new Communication("provider=HID_DEVICE;SerialNumber=A1"))
            {
                Assert.True(link.Connect());
                link.Timeouts.TotalTimeout = 0.1;
                // The handler adds only the first count bytes of the buffer. The lock guards the
                // list against the polling loop below, which reads its count.
                link.SetAsyncReceiveHandler((buffer, count, state) => { lock (got) got.AddRange(buffer.Take(count)); }, null);
                link.AsyncReceive = true;
                link.Transmit(new byte[] { 7, 8, 9 });
                // Polls for up to about 2 s (100 × 20 ms) for the three bytes.
                for (int i = 0; i < 100 && got.Count < 3; i++)
                    Thread.Sleep(20);
                link.AsyncReceive = false;
            }
            Assert.Equal(new byte[] { 7, 8, 9 }, got);
        }
    }
}
