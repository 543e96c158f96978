/*
 * Checks how CardInfo stores a card number through its properties. HexNumber, set after Bits,
 * reads back as two hex digits for each started byte of the bit count, padded or cut on the left.
 * Bits outside 0 to 128 throw and keep the old value. MaskUnusedBits clears the bits above the
 * count.
 */
using System;
using MelroFen.Objects;
using Xunit;

namespace Tests.MelroFen
{
    public class CardInfoTests
    {
        [Theory]
        [InlineData(12, "ABC", "0ABC")]
        [InlineData(8, "1FF", "FF")]
        public void HexNumberIsStoredAlignedToTheEndAndShownByBits(int bits, string number, string shown)
        {
            // Bits is set first in the initializer. With 12 bits, two bytes are shown, so "ABC"
            // gains a leading zero. With 8 bits, one byte is shown, so "1FF" loses its top digit.
            var card = new CardInfo { Bits = bits, HexNumber = number };
            Assert.Equal(bits, card.Bits);
            Assert.Equal(shown, card.HexNumber);
        }

        [Fact]
        public void HexNumberReplacesTheWholeNumber()
        {
            var card = new CardInfo { Bits = 32, HexNumber = "FFFFFFFF" };
            // The new value replaces all eight old digits, not just the last one.
            card.HexNumber = "1";
            Assert.Equal("00000001", card.HexNumber);
            Assert.Throws<FormatException>(() => card.HexNumber = "XY");
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(129)]
        public void BitsOutOfRangeThrow(int bits)
        {
            var card = new CardInfo();
            Assert.Throws<Exception>(() => card.Bits = bits);
            // The failed set leaves Bits at its default 0.
            Assert.Equal(0, card.Bits);
        }

        [Theory]
        [InlineData(26, "3FFFFFF")]
        [InlineData(128, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")]
        public void MaskUnusedBitsClearsBitsAboveTheCount(int bits, string kept)
        {
            var card = new CardInfo { Bits = 128, HexNumber = new string('F', 32) };
            card.Bits = bits;
            card.MaskUnusedBits();
            Assert.Equal(bits, card.Bits);
            // Widening back to 128 bits shows the whole stored number, so the check sees what the
            // mask kept. For 26 bits, that is the low 26 bits, "3FFFFFF".
            card.Bits = 128;
            Assert.Equal(kept.PadLeft(32, '0'), card.HexNumber);
        }
    }
}
