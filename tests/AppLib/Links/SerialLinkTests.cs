/*
 * Uses socat to make two linked pseudo-terminals and runs CommSerial over them. One Communication
 * opens each end, so bytes written at one end are read at the other. xUnit creates the PtyPair
 * fixture once and shares it among this class's tests. The fixture waits for socat's links to
 * appear and, on disposal, stops socat and deletes the directory. The tests cover the settings as
 * the port reports them, receive timeouts, reconnecting, writing settings to a config string and
 * reading them back, and parity names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using AppLib.Lib.Comm;
using UtilsLib;
using Xunit;

namespace Tests.AppLib
{
    /// <summary>
    /// A socat pseudo-terminal pair: the cable, with the far device on its second end.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// A new directory per fixture keeps the link paths from clashing with another run.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
        public string Near => Path.Combine(Dir, "near");
        public string Far => Path.Combine(Dir, "far");
        readonly Process socat;

        public PtyPair()
        {
            Directory.CreateDirectory(Dir);
            // Each pty address makes a pseudo-terminal in raw mode with echo off, and link= puts a
            // symlink to it at the given path. socat then copies bytes between the two.
            var psi = new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Far}") { UseShellExecute = false };
            // Removing LD_PRELOAD keeps a library preloaded into the test process out of socat.
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            socat = Process.Start(psi);
            // Waits up to about 5 s (100 × 50 ms) for both links. The constructor returns even if
            // they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Near) && File.Exists(Far)); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // socat is killed only if still running. WaitForExit lets it end before the directory
            // holding the links is deleted.
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit(2000);
            socat.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit create one PtyPair for all tests here and pass it to the
    /// constructor.
    /// </summary>
    public class SerialLinkTests : IClassFixture<PtyPair>
    {
        readonly PtyPair pty;
        public SerialLinkTests(PtyPair pty) { this.pty = pty; }

        static byte[] ReceiveAll(Communication c, int count)
        {
            var got = new System.Collections.Generic.List<byte>();
            byte[] b;
            // Unlike the HID helper, this loop stops on null, which is what Receive gives on a
            // timeout over this link.
            while (got.Count < count && (b = c.Receive(1.0)) != null)
                got.AddRange(b);
            return got.ToArray();
        }

        [Fact]
        public void SerialLinkExchangesBytesAndReconnects()
        {
            using (var link = new Communication($"provider=SERIAL_PORT;comport={pty.Near};baudrate=19200;databits=8;parity=none;stopbits=2;rts=false"))
            using (var far = new Communication($"provider=SERIAL_PORT;comport={pty.Far};baudrate=19200;stopbits=2"))
            {
                // A pty carries 8-bit bytes without parity: other data bits or a parity fail there.
                Assert.True(link.Connect());
                Assert.True(far.Connect());
                // The provider reports back what was set: 19200 baud, 8 data bits, no parity, two
                // stop bits and RTS off, while DTR is on.
                var port = (ISerialPort)link.Provider;
                Assert.Equal(new object[] { 19200, 8, Parity.None, StopBits.Two, false, true },
                    new object[] { port.BaudRate, port.DataBits, port.Parity, port.StopBits, port.Rts, port.Dtr });

                link.Transmit(new byte[] { 1, 2, 3, 4, 5 });
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, ReceiveAll(far, 5));

                // Nothing sent: Receive gives null after its timeout, ReceiveByte -1.
                Assert.Null(far.Receive(0.1));
                far.Transmit(new byte[] { 0x41, 0x42 });
                Assert.Equal(0x41, link.ReceiveByte(1.0));
                Assert.Equal(0x42, link.ReceiveByte(1.0));
                Assert.Equal(-1, link.ReceiveByte(0.1));

                // After Disconnect, Receive gives null. Connect then reopens the same port, and
                // the far side's bytes arrive again.
                Assert.True(link.Disconnect());
                Assert.False(link.IsConnected);
                Assert.Null(link.Receive(0.1));
                Assert.True(link.Connect());
                far.Transmit(new byte[] { 9, 8 });
                Assert.Equal(new byte[] { 9, 8 }, ReceiveAll(link, 2));
            }
        }

        [Fact]
        public void SerialSettingsRoundTrip()
        {
            var a = new CommSerial();
            // Short forms go in: parity=o, rts=0, dtr=1, handshake=xon.
            a.SetParameters(StringUtils.DecodeConfigString($"comport={pty.Near};baudrate=57600;databits=7;parity=o;stopbits=2;rts=0;dtr=1;handshake=xon"));
            string text = a.ToString();
            var cfg = StringUtils.DecodeConfigString(text);
            // ToString writes the provider name and full words: odd, False, True.
            Assert.Equal(new[] { "SERIAL_PORT", pty.Near, "57600", "7", "odd", "2", "False", "True" },
                new[] { cfg["provider"], cfg["comport"], cfg["baudrate"], cfg["databits"], cfg["parity"], cfg["stopbits"], cfg["rts"], cfg["dtr"] });
            var b = new CommSerial();
            b.SetParameters(cfg);
            // Reading the written string back and writing it again gives the same text, handshake
            // included.
            Assert.Equal(text, b.ToString());
            a.Dispose();
            b.Dispose();
        }

        /// <summary>
        /// Parsing accepts a letter, a word or a digit (1 for mark) in lower case. A capitalised
        /// "Odd" is not recognised and gives None.
        /// </summary>
        [Theory]
        [InlineData("o", Parity.Odd, "odd")]
        [InlineData("even", Parity.Even, "even")]
        [InlineData("1", Parity.Mark, "mark")]
        [InlineData("s", Parity.Space, "space")]
        [InlineData("Odd", Parity.None, "none")]
        public void ParityText(string text, Parity parity, string written)
        {
            Assert.Equal(parity, CommSerial.StringToParity(text));
            // Parity_ToString writes lower-case full names, which StringToParity reads back to the
            // same value.
            Assert.Equal(written, CommSerial.Parity_ToString(parity));
            Assert.Equal(parity, CommSerial.StringToParity(written));
        }
    }
}
