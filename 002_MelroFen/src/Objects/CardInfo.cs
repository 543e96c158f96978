using System;
using System.Text;
using UtilsLib;
using System.ComponentModel;
using System.Xml.Serialization;

namespace MelroFen.Objects
{
    /// <summary>
    /// Informace o precetene karte v ctecce a zaznam v databazi
    /// </summary>
    public class CardInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Event na zmenu parametru
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Update ui v pripade zmeny nektere z hodnot
        /// </summary>
        /// <param name="name">nazev zmeneneho parametru</param>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Identifikacni cislo zaznamu databaze
        /// </summary>
        private int RecordId;

        /// <summary>
        /// Hodnota prectena karty
        /// </summary>
        private byte[] CardData;

        /// <summary>
        /// Nazev klienta
        /// </summary>
        private string CardName;

        /// <summary>
        /// Cas posledni zmeny nebo cas cteni karty
        /// </summary>
        private DateTime CreateTime;

        /// <summary>
        /// Inicializace dat karty
        /// </summary>
        /// <param name="data">data karty</param>
        /// <param name="offset">pozice prvniho bajtu v datech</param>
        /// <param name="count">kolik bajtu se ma prenest, musi byt 17</param>
        private void init(byte[] data, int offset, int count)
        {
            // A record is always 17 bytes. Byte 0 holds the bit count and bytes 1 to 16 hold the
            // number aligned to the end, giving at most 128 bits.
            if (count != 17)
                throw new ArgumentException(string.Format("Parametr count ma chybnou delku ({0})", count));

            CreateTime = DateTime.Now;
            CardData = new byte[count];
            CardName = string.Empty;
            // The bytes are copied, so later changes to the source array do not affect this card.
            Array.Copy(data, offset, CardData, 0, count);
        }

        /// <summary>
        /// Jmeno klienta
        /// </summary>
        [XmlAttribute]
        public string Name
        {
            get
            {
                return CardName;
            }
            set
            {
                CardName = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Vraci this
        /// </summary>
        public CardInfo Instance
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Identifikacni index zaznamu v databazi ve ctecce
        /// </summary>
        [XmlIgnore]
        public int Id
        {
            get
            {
                return RecordId;
            }
            set
            {
                RecordId = value;
            }
        }

        /// <summary>
        /// Data nactene z ctecky (17B)
        /// </summary>
        [XmlIgnore]
        public byte[] Data
        {
            get
            {
                return CardData;
            }
            set
            {
                if (value.Length != 17)
                    throw new ArgumentException(string.Format("Data maji chybnou delku ({0})", value.Length));

                CardData = value;
            }
        }

        /// <summary>
        /// Vstup nebo vystup ze souboru v hexa tvaru
        /// </summary>
        [XmlAttribute(AttributeName="Data")]
        public string HexData
        {
            get
            {
                return StringUtils.ToHexString(CardData, '\0', int.MaxValue);
            }
            set
            {
                CardData = StringUtils.ByteArrayFromHexString(value);
            }
        }

        /// <summary>
        /// Konstruktor pro kopirovani
        /// </summary>
        /// <param name="data">data karty</param>
        /// <param name="offset">pozice prvniho bajtu v datech</param>
        /// <param name="count">kolik bajtu se ma prenest, musi byt 17</param>
        public CardInfo(byte[] data, int offset, int count)
        {
            init(data, offset, count);
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="data">data karty</param>
        public CardInfo(byte[] data)
        {
            // The whole array is taken, so it must be exactly 17 bytes or this throws.
            init(data, 0, data.Length);
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CardInfo()
        {
            init(new byte[17], 0, 17);
        }

        /// <summary>
        /// Cas vlozeni do databaze ve tvaru datum cas
        /// </summary>
        public string Time
        {
            get
            {
                return CreateTime.ToString("d") + " " + CreateTime.ToString("t");
            }
        }

        /// <summary>
        /// Cas vlozeni do databaze ve tvaru DateTime
        /// </summary>
        public DateTime Time_DateTimeFormat
        {
            get
            {
                return CreateTime;
            }
        }
        
        /// <summary>
        /// Cislo karty v hexa tvaru
        /// </summary>
        [XmlIgnore]
        public string HexNumber
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                // Only the last (bits + 7) / 8 bytes are shown. With 26 bits that is 4 bytes,
                // bytes 13 to 16, giving 8 hex digits. With 0 bits the result is empty.
                for (int i = CardData.Length - (CardData[0]+7)/8; i < CardData.Length; i++)
                {
                    sb.AppendFormat("{0:X2}", CardData[i]);
                }
                return sb.ToString();
            }
            set
            {
                if (value != null)
                {
                    int out_idx = 1;

                    // Bytes 1 to 16 are cleared and byte 0 is kept, so setting the number never
                    // changes the bit count.
                    for (; out_idx < CardData.Length; out_idx++)
                        CardData[out_idx] = 0;

                    // Digits are taken in pairs from the right and stored from byte 16 downward.
                    // An odd leading digit becomes its own byte, so "ABC" stores 0x0A, 0xBC.
                    // Digits beyond 16 bytes are ignored, and non-hex text throws.
                    for (int i = value.Length - 2; i >= -1 && out_idx>1; i -= 2)
                    {
                        string part;

                        if (i == -1)
                        {
                            part = value.Substring(0, 1);
                        }
                        else
                        {
                            part = value.Substring(i, 2);
                        }
                        
                        CardData[--out_idx] = Convert.ToByte(part, 16);
                    }

                    OnPropertyChanged("Bits");
                    OnPropertyChanged("HexNumber");
                }
            }
        }

        /// <summary>
        /// Pocet platnych bitu cisla karty
        /// </summary>
        [XmlIgnore]
        public int Bits
        {
            get
            {
                return Data[0];
            }
            set
            {
                // The range 0 to 128 covers the 16 number bytes of 8 bits each.
                if (value<0 || value>128)
                    throw new Exception(string.Format("Pocet bitu musi byt v rozsahu 0-128 (je {0})", value));
                Data[0] = (byte)value;
                OnPropertyChanged("Bits");
                OnPropertyChanged("HexNumber");
            }
        }

        /// <summary>
        /// Rika jestli se muze karta smazat
        /// </summary>
        [XmlIgnore]
        public bool CanDelete
        {
            get;
            set;
        }

        /// <summary>
        /// Rika jestli se muze karta smazat ze ctecky
        /// </summary>
        [XmlIgnore]
        public bool CanDeleteFromReader
        {
            get;
            set;
        }

        /// <summary>
        /// Rika jestli se muze zkopirovat
        /// </summary>
        [XmlIgnore]
        public bool CanCopy
        {
            get;
            set;
        }

        /// <summary>
        /// Rika jestli se muze zkopirovat do ctecky
        /// </summary>
        [XmlIgnore]
        public bool CanCopyToReader
        {
            get;
            set;
        }

        /// <summary>
        /// Rika jestli se muze zkopirovat do databaze
        /// </summary>
        [XmlIgnore]
        public bool CanCopyToDatabase
        {
            get;
            set;
        }

        /// <summary>
        /// Metoda pro cteni identifikatoru
        /// </summary>
        /// <returns>textove vyjadreni o aktualnim obsahu objektu</returns>
        public override string ToString()
        {
            // The form is "bits:hex", e.g. "26:01ABCDEF". It is used to tell consecutive reads
            // apart.
            return Data[0] + ":" + HexNumber;
        }

        public void MaskUnusedBits()
        {
            // Bits above the bit count are cleared while byte 0 stays untouched. With 26 bits, idx
            // is 13 and the mask is 0x03: byte 13 keeps its low 2 bits and bytes 1 to 12 are
            // zeroed. With 24 bits, the mask is 0, so byte 13 is cleared as well. With 128 bits,
            // nothing changes.
            int idx = (Data.Length-1) - Bits / 8;
            int mask = 0xff & ~(0xff << (Bits % 8));

            if (idx > 0)
            {
                Data[idx--] &= (byte)mask;

                while (idx>0)
                    Data[idx--] = 0;
            }
        }
    }
}
