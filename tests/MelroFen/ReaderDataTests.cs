/*
 * Checks ReaderData persistence. GetXml and CreateFromXml carry the reader address, password and
 * cards through XML; the password is stored encrypted, and a duplicate card is merged on the way.
 * It also checks that EncryptPassword's text decrypts only while unaltered.
 */
using System.Linq;
using System.Text;
using MelroFen.Objects;
using Xunit;

namespace Tests.MelroFen
{
    public class ReaderDataTests
    {
        [Fact]
        public void XmlRoundTripKeepsEncryptedPasswordAndDropsDuplicates()
        {
            var data = new ReaderData { ReaderAddress = "127.0.0.1", Password = "0123456789abcdef" };
            data.Cards.Add(new CardInfo { Bits = 26, HexNumber = "1ABCDEF" });
            data.Cards.Add(new CardInfo { Bits = 32, HexNumber = "12345678", Name = "Eva" });
            data.Cards.Add(new CardInfo { Bits = 26, HexNumber = "1ABCDEF", Name = "Jan" });

            byte[] xml = data.GetXml();
            Assert.DoesNotContain("0123456789abcdef", Encoding.UTF8.GetString(xml));

            // Loading keeps the named copy of the duplicated 26-bit card, drops the unnamed one
            // and numbers the cards from 1.
            var loaded = ReaderData.CreateFromXml(xml);
            Assert.Equal("127.0.0.1", loaded.ReaderAddress);
            Assert.Equal("0123456789abcdef", loaded.Password);
            Assert.Equal(new[] { "1 26:01ABCDEF Jan", "2 32:12345678 Eva" },
                loaded.Cards.Select(c => c.Id + " " + c + " " + c.Name));
        }

        [Fact]
        public void StoredPasswordDecryptsOnlyUnaltered()
        {
            string stored = ReaderData.EncryptPassword("heslo");
            Assert.Equal("heslo", ReaderData.DecryptPassword(stored));

            // The first byte after the IV and the length belongs to the password itself.
            char digit = stored[34] == '0' ? '1' : '0';
            // Switching that character between '0' and '1' always changes it. DecryptPassword then
            // reports failure as an empty string, not as a near copy of the password or as an
            // exception.
            string altered = stored.Substring(0, 34) + digit + stored.Substring(35);
            Assert.Equal("", ReaderData.DecryptPassword(altered));
        }
    }
}
