using System;
using System.Linq;
using AppLib.Lib.Comm;
using UtilsLib;
using Xunit;
using static FTD2XX_NET.FTDI;

namespace Tests.AppLib
{
    /// <summary>
    /// Runs CommFtdi on the D2XX stand-in (stubs/ftd2xx) with two loopback devices.
    /// </summary>
    public class FtdiLinkTests
    {
        static FtdiLinkTests()
        {
            // Read by the stand-in at its first call.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "FT01|Loop A|4353|7;FT02|Loop B|4354");
        }

        /// <summary>
        /// In the last case the serial number matches no device, yet the description still finds
        /// Loop A at index 0.
        /// </summary>
        [Theory]
        [InlineData("serial number=FT01", 0)]
        [InlineData("description=Loop B", 1)]
        [InlineData("usb location=4354", 1)]
        [InlineData("comport=COM7", 0)]
        [InlineData("serial number=NONE;description=Loop A", 0)]
        public void FtdiLinkOpensDeviceAndLoopsBytesBack(string id, int index)
        {
            using (var link = new Communication("provider=FTDI_SERIAL;" + id))
            {
                Assert.True(link.Connect());
                Assert.Equal(FT_STATUS.FT_OK, CommFtdi.GetDeviceList(out FT_DEVICE_INFO_NODE[] devices));
                // Only the opened device has a nonzero handle, so this shows which one Connect
                // chose.
                Assert.Equal(new[] { index }, Enumerable.Range(0, devices.Length).Where(i => devices[i].ftHandle != IntPtr.Zero));

                link.Transmit(new byte[] { 0x10, 0x20, 0x30 });
                Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, link.Receive(1.0));
                // A first byte that times out gives nothing, not the previous call's byte.
                Assert.Empty(link.Receive(0.05));

                link.Transmit(new byte[] { 1, 2 });
                // Bytes looped back by the two-byte transmit are dropped by the purge, so Ready is
                // 0 and the receive returns nothing.
                link.Purge(PurgeMode.Receive);
                Assert.Equal(0, link.Provider.Ready);
                Assert.Empty(link.Receive(0.05));
            }
        }

        [Fact]
        public void FtdiDeviceList()
        {
            Assert.Equal(FT_STATUS.FT_OK, CommFtdi.GetDeviceList(out FT_DEVICE_INFO_NODE[] devices));
            Assert.Equal(new[] { "FT01/Loop A/4353", "FT02/Loop B/4354" }, devices.Select(d => d.SerialNumber + "/" + d.Description + "/" + d.LocId));
        }

        [Fact]
        public void FtdiMissingDeviceDoesNotConnect()
        {
            // Neither the serial number NONE nor COM9 matches a listed device.
            using (var link = new Communication("provider=FTDI_SERIAL;serial number=NONE;comport=COM9"))
            {
                Assert.False(link.Connect());
                Assert.False(link.IsConnected);
            }
        }
    }
}
