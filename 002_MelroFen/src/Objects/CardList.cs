using System;
using System.Collections.Generic;
using System.Linq;

namespace MelroFen.Objects
{
    /// <summary>
    /// Card slots read from or written to the reader, in slot order. Sort and filter methods return
    /// new lists; MaskUnusedBits and SetRecordIds change the cards in place and return this list.
    /// </summary>
    public class CardList : List<CardInfo>
    {

        #region Constructors
        /// <summary>
        /// Create new instance.
        /// </summary>

        public CardList() : base() {; }
        /// <summary>
        /// Create new instance with initial capacity.
        /// </summary>
        /// <param name="capacity">Initial capacity</param>

        public CardList(int capacity)
            : base(capacity) { ; }
        /// <summary>
        /// Create new instance from other list.
        /// </summary>
        /// <param name="collection">List of items</param>

        public CardList(IEnumerable<CardInfo> collection)
            : base(collection) { ; }
        #endregion

        #region Constants
        /// <summary>
        /// Reader slots are 1-based. GetCard, SetCard, DownloadCards and UploadCards loop from
        /// FIRST_CARD_INDEX to LAST_CARD_INDEX inclusive, so a full transfer is 200 slots.
        /// </summary>
        public const int FIRST_CARD_INDEX = 1;
        public const int LAST_CARD_INDEX = 200;

        public const int MAX_CARD_COUNT = 200;
        #endregion

        #region Methods

        /// <summary>
        /// Mask out unused bits of cards stored in list.
        /// </summary>
        /// <returns>Set of cards</returns>

        public CardList MaskUnusedBits()
        {
            // Changes each card in place and returns this same list, so calls can be chained.
            foreach (var card in this)
                card.MaskUnusedBits();
            return this;
        }

        /// <summary>
        /// Assign record IDs.
        /// </summary>
        /// <returns>Set of cards with assigned IDs</returns>

        public CardList SetRecordIds()
        {
            // Ids follow the current list order, 1..Count. Reorder the list first if Ids should
            // follow a different order.
            int i = 1;
            foreach (var card in this)
            {
                card.Id = i++;
                card.MaskUnusedBits();
            }
            return this;
        }

        /// <summary>
        /// Remove not used cards from card list.
        /// </summary>
        /// <returns>Reduced card list</returns>

        public CardList RemoveUnused()
        {
            // Keeps the same card instances, not copies. Cards with Bits == 0 count as empty
            // slots.
            var newList = new CardList(Count);
            foreach (var card in this)
                if (card.Bits > 0)
                    newList.Add(card);
            return newList;
        }

        /// <summary>
        /// Remove duplicates - for each card number keep
        /// card in list with the longer name assigned.
        /// </summary>
        /// <returns>List without duplicates</returns>

        public CardList RemoveDuplicates()
        {
            // Keyed by card.ToString(), so the result comes out ordered by that key string, not by
            // the input order. Cards with Bits == 0 are dropped.
            var newList = new SortedList<string, CardInfo>();
            foreach (var card in this)
                if (card.Bits > 0)
                {
                    var card_number = card.ToString();
                    if (newList.ContainsKey(card_number))
                    {
                        // A named card always replaces the one kept so far, so the last named
                        // duplicate wins. An unnamed card replaces it only if the kept one is
                        // unnamed too.
                        if (!string.IsNullOrEmpty(card.Name))
                            newList[card_number] = card;
                        else
                            if (string.IsNullOrEmpty(newList[card_number].Name))
                                newList[card_number] = card;
                    }
                    else
                        newList.Add(card_number, card);
                }
            return new CardList(newList.Values);
        }

        /// <summary>
        /// Sort cards a list by name.
        /// </summary>
        /// <returns>New list sorted by name</returns>

        public CardList SortByName()
        {
            // OrderBy is stable, so cards with equal names keep their current relative order. The
            // source list is not changed.
            return new CardList(this.OrderBy(o => o.Name));
        }

        /// <summary>
        /// Sort cards a list by name descending.
        /// </summary>
        /// <returns>New list sorted by name descending</returns>

        public CardList SortByNameDesc()
        {
            return new CardList(this.OrderByDescending(o => o.Name));
        }

        /// <summary>
        /// Sort cards a list by number.
        /// </summary>
        /// <returns>New list sorted by number</returns>
        public CardList SortByNumber()
        {
            return new CardList(this.OrderBy(o => o.HexNumber));
        }

        /// <summary>
        /// Sort cards a list by number descending.
        /// </summary>
        /// <returns>New list sorted by number descending</returns>
        public CardList SortByNumberDesc()
        {
            return new CardList(this.OrderByDescending(o => o.HexNumber));
        }

        /// <summary>
        /// Sort cards a list by record id.
        /// </summary>
        /// <returns>New list sorted by record id</returns>
        public CardList SortById()
        {
            return new CardList(this.OrderBy(o => o.Id));
        }

        /// <summary>
        /// Sort cards a list by record id descending.
        /// </summary>
        /// <returns>New list sorted by record id descending</returns>

        public CardList SortByIdDesc()
        {
            return new CardList(this.OrderByDescending(o => o.Id));
        }

        /// <summary>
        /// Sort cards a list by insert time.
        /// </summary>
        /// <returns>New list sorted by insert tme</returns>
        public CardList SortByTime()
        {
            return new CardList(this.OrderBy(o => o.Time_DateTimeFormat));
        }
        /// <summary>
        /// Sort cards a list by insert time descending.
        /// </summary>
        /// <returns>New list sorted by insert tme descending</returns>

        public CardList SortByTimeDesc()
        {
            return new CardList(this.OrderByDescending(o => o.Time_DateTimeFormat));
        }

        /// <summary>
        /// Search for card with the same number.
        /// </summary>
        /// <param name="find_card">Card number to search for</param>
        /// <returns>Found card or null if no card was found</returns>

        public CardInfo FindByNumber(CardInfo find_card)
        {
            // Matches on HexNumber only and returns the first match in list order. find_card must
            // not be null.
            var list = from c in this
                       where find_card.HexNumber == c.HexNumber
                       select c;
            if (list.Count() > 0)
                return list.First();
            return null;
        }

        /// <summary>
        /// Export to XML format.
        /// </summary>
        /// <returns>XML data</returns>

        public byte[] GetXml()
        {
            // The root name must match the one used in ReaderData, so the same XmlStore settings
            // apply to both.
            AppLib.Lib.IO.XmlStore store = new AppLib.Lib.IO.XmlStore(this.GetType(),
                "GarvibexReader", null);
            return store.ObjectToArray(this);
        }

        #endregion
    }
}
