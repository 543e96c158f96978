/*
 * Exercises CardList on small hand-built lists: dropping duplicate numbers and empty slots,
 * numbering records, filtering unused cards, lookup by number and the six sort orders. Results are
 * compared by projecting the cards to their names or to their "bits:number" text. SetRecordIds and
 * the sorts return a CardList, so calls can be chained in an initializer.
 */
using System.Linq;
using MelroFen.Objects;
using Xunit;

namespace Tests.MelroFen
{
    public class CardListTests
    {
        [Fact]
        public void RemoveDuplicatesKeepsNamedCardAndDropsEmptySlots()
        {
            var list = new CardList
            {
                new CardInfo { Bits = 26, HexNumber = "1ABCDEF", Name = "Jan" },
                new CardInfo { Bits = 26, HexNumber = "1ABCDEF" },
                new CardInfo(),
                new CardInfo { Bits = 32, HexNumber = "12345678" },
                new CardInfo { Bits = 32, HexNumber = "12345678", Name = "Eva" },
            };
            // Of each pair with the same bits and number, the named card stays whether it comes
            // first or second. The blank CardInfo() is dropped.
            Assert.Equal(new[] { "Jan", "Eva" }, list.RemoveDuplicates().Select(c => c.Name));
        }

        [Fact]
        public void SetRecordIdsNumbersFromOneAndMasksUnusedBits()
        {
            var list = new CardList
            {
                new CardInfo { Bits = 26, HexNumber = "FFFFFFFF" },
                new CardInfo { Bits = 8, HexNumber = "1FF" },
            }.SetRecordIds();
            // Ids start at 1 in list order. The 26-bit card set from FFFFFFFF is masked to
            // 03FFFFFF, and the 8-bit "1FF" to FF.
            Assert.Equal(new[] { "1 26:03FFFFFF", "2 8:FF" }, list.Select(c => c.Id + " " + c));
            // Masking reaches the raw Data bytes, not only the shown text.
            Assert.Equal(0, list[1].Data[15]);
        }

        [Fact]
        public void RemoveUnusedKeepsOnlyCardsWithBits()
        {
            var list = new CardList
            {
                new CardInfo(),
                new CardInfo { Bits = 26, HexNumber = "1ABCDEF" },
                new CardInfo { HexNumber = "12" },
            };
            // Only a card with a non-zero bit count survives. A number set without bits counts as
            // unused, like the blank card.
            Assert.Equal(new[] { "26:01ABCDEF" }, list.RemoveUnused().Select(c => c.ToString()));
        }

        [Fact]
        public void FindByNumberMatchesTheNumber()
        {
            var list = new CardList
            {
                new CardInfo { Bits = 26, HexNumber = "1ABCDEF", Name = "Jan" },
                new CardInfo { Bits = 32, HexNumber = "12345678", Name = "Eva" },
            };
            // The probe carries no name, so lookup goes by bits and number. A number one higher
            // finds nothing and gives null.
            Assert.Equal("Eva", list.FindByNumber(new CardInfo { Bits = 32, HexNumber = "12345678" }).Name);
            Assert.Null(list.FindByNumber(new CardInfo { Bits = 32, HexNumber = "12345679" }));
        }

        [Fact]
        public void SortsByNameNumberAndId()
        {
            var list = new CardList
            {
                new CardInfo { Bits = 32, HexNumber = "20000000", Name = "Cyril" },
                new CardInfo { Bits = 32, HexNumber = "30000000", Name = "Adam" },
                new CardInfo { Bits = 32, HexNumber = "10000000", Name = "Bara" },
            }.SetRecordIds();
            // After Reverse the list runs by id 3, 2, 1. The numbers, in the order written, are 2,
            // 3 and 1 (as their leading digits), so each key gives a different order.
            list.Reverse();
            Assert.Equal("Adam Bara Cyril", Names(list.SortByName()));
            Assert.Equal("Cyril Bara Adam", Names(list.SortByNameDesc()));
            // The numbers compare by value: 10000000, then 20000000, then 30000000.
            Assert.Equal("Bara Cyril Adam", Names(list.SortByNumber()));
            Assert.Equal("Adam Cyril Bara", Names(list.SortByNumberDesc()));
            Assert.Equal("Cyril Adam Bara", Names(list.SortById()));
            Assert.Equal("Bara Adam Cyril", Names(list.SortByIdDesc()));
        }

        /// <summary>
        /// Joins the names in list order with single spaces, so a whole order is compared as one
        /// string.
        /// </summary>
        static string Names(CardList list)
        {
            return string.Join(" ", list.Select(c => c.Name));
        }
    }
}
