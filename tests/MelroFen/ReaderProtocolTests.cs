/*
 * Drives ReaderProtocol over TCP against a CardReader from the Reader namespace, dialling the port
 * the reader reports. Each test connects through the Connect helper, which passes the password as
 * the key. The tests then check stored and last-presented cards, a mismatched key and background
 * card loading. Both ends are disposed by using blocks, except where a test disposes one early to
 * see how the other reacts.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MelroFen.Objects;
using Reader;
using Xunit;

namespace Tests.MelroFen
{
    /// <summary>
    /// ReaderProtocol's non-dialog methods against the reader stand-in on a free port.
    /// </summary>
    public class ReaderProtocolTests
    {
        /// <summary>
        /// The key used on both sides in the encrypted cases; the wrong-key test uses these
        /// characters reversed.
        /// </summary>
        const string Password = "0123456789abcdef";

        /// <summary>
        /// Connects as MainWindow.Connect does: the address in the config string and each password
        /// character as one key byte.
        /// </summary>
        static ReaderProtocol Connect(CardReader reader, string password)
        {
            var protocol = new ReaderProtocol("provider=TCP_CLIENT;host=127.0.0.1;port=" + reader.Port);
            // A null password gives a null key, matching a reader made with a null password.
            // Connect succeeds even with a wrong key; the mismatch only shows on the first
            // request.
            protocol.SetKey(password?.Select(c => (byte)c).ToArray());
            Assert.True(protocol.Connect());
            return protocol;
        }

        [Theory]
        [InlineData(null)]
        [InlineData(Password)]
        public void CardsWrittenAndStoredAreReadBack(string password)
        {
            using (var reader = new CardReader(0, password))
            using (var protocol = Connect(reader, password))
            {
                // A slot never written reads back as a card with 0 bits, not as null.
                Assert.Equal(0, protocol.GetCard(1).Bits);
                Assert.True(protocol.SetCard(7, new CardInfo { Bits = 26, HexNumber = "1ABCDEF" }));
                // Slot 200 lies far from 7, so LoadAllCards has to cover the whole table to return
                // both.
                Assert.True(protocol.SetCard(200, new CardInfo { Bits = 40, HexNumber = "12345678AB" }));
                Assert.True(protocol.WriteCards());

                Assert.Equal("26:01ABCDEF", protocol.GetCard(7).ToString());
                var all = protocol.LoadAllCards();
                // LoadAllCards returns one entry per slot, LAST_CARD_INDEX in all, empty slots
                // included, until RemoveUnused filters them.
                Assert.Equal(CardList.LAST_CARD_INDEX, all.Count);
                Assert.Equal(new[] { "26:01ABCDEF", "40:12345678AB" },
                    all.RemoveUnused().Select(c => c.ToString()));
            }
        }

        [Fact]
        public void LastCardPresentedIsRead()
        {
            using (var reader = new CardReader(0))
            using (var protocol = Connect(reader, null))
            {
                // Before any card is presented, the last card is an empty one, shown as "0:".
                Assert.Equal("0:", protocol.GetLastCard().ToString());
                reader.PresentCard("34:3ABCDEF01");
                // The 34-bit number comes back padded to five bytes.
                Assert.Equal("34:03ABCDEF01", protocol.GetLastCard().ToString());
            }
        }

        [Fact]
        public void WrongKeyGetsNoAnswer()
        {
            using (var reader = new CardReader(0, Password))
            using (var protocol = Connect(reader, "fedcba9876543210"))
            {
                // With keys that don't match, requests yield null results rather than exceptions.
                Assert.Null(protocol.GetCard(1));
                Assert.Null(protocol.LoadAllCards());
            }
        }

        [Fact]
        public void CardLoadingReportsCardThenLostConnection()
        {
            // Lets the test wait, with a timeout, for each card the callback reports.
            var reported = new BlockingCollection<CardInfo>();
            // Not in a using block, because the test disposes the reader itself halfway through.
            var reader = new CardReader(0);
            using (var protocol = Connect(reader, null))
            {
                reader.PresentCard("26:1ABCDEF");
                protocol.StartCardLoading((card, p) => reported.Add(card));
                Assert.True(reported.TryTake(out var first, 5000));
                Assert.Equal("26:01ABCDEF", first.ToString());

                // Once the reader is gone, the callback reports a null card for the lost
                // connection. The loop lets any cards still queued arrive before that.
                reader.Dispose();
                CardInfo next;
                do
                    Assert.True(reported.TryTake(out next, 10000));
                while (next != null);
            }
        }

        [Fact]
        public void DisposeStopsCardLoadingAndDisconnects()
        {
            using (var reader = new CardReader(0))
            {
                int calls = 0;
                // Not in a using block, because the test calls Dispose itself and then watches the
                // reader.
                var protocol = Connect(reader, null);
                protocol.StartCardLoading((card, p) => Interlocked.Increment(ref calls));
                Assert.True(SpinWait.SpinUntil(() => calls > 0, 5000));
                // The loading adds no connection beyond the one Connect opened.
                Assert.Equal(1, reader.Connections);

                protocol.Dispose();
                int after = calls;
                Assert.True(SpinWait.SpinUntil(() => reader.Connections == 0, 5000));
                // Gives a loader that was still running time for another callback, which would
                // raise the count.
                Thread.Sleep(700);
                Assert.Equal(after, calls);
            }
        }
    }
}
