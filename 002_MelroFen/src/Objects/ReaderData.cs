/*
 * Holds one reader's saved settings and card list and round-trips them through XML. The password
 * is kept in memory as plain text but serialized only as an encrypted hex string. The
 * PasswordCrypt accessors and the static EncryptPassword/DecryptPassword pair build and parse the
 * same layout: a 16-byte IV, then the encrypted length byte, then the encrypted UTF-16 password
 * bytes, then the encrypted SHA-1 hash of those plaintext bytes. CreateFromXml deserializes and
 * then dedupes and renumbers the cards, so a loaded file's cards carry Ids 1..n.
 */
using System;
using System.Linq;
using System.Text;
using AppLib.Lib;
using UtilsLib;
using System.IO;
using System.Security.Cryptography;
using AppLib.Lib.IO;

namespace MelroFen.Objects
{
    public class ReaderData
    {
        #region Properties

        /// <summary>
        /// Address of Ethernet reader.
        /// </summary>

        [System.Xml.Serialization.XmlAttribute]
        public string ReaderAddress
        {
            get;
            set;
        }


        /// <summary>
        /// Reader password.
        /// </summary>

        [System.Xml.Serialization.XmlIgnore]
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Reader password encrypted using
        /// standard encryption algorithm.
        /// </summary>

        [System.Xml.Serialization.XmlAttribute("Password")]
        public string PasswordCrypt
        {
            // A null or empty Password serializes as null, which leaves the attribute out of the
            // XML.
            get
            {
                if (string.IsNullOrEmpty(Password))
                    return null;

                // A null IV lets the encryptor supply its own. That IV is written first so the
                // setter can rebuild the same cipher state.
                AesCFB encryptor = new AesCFB(GcrK, null, 128);

                using (MemoryStream stm = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stm))
                {
                    writer.Write(encryptor.InitVector);
                    byte[] buffer = Encoding.Unicode.GetBytes(Password);
                    // The length is stored as one byte holding the UTF-16 byte count, which is
                    // twice the character count; e.g. "abc" gives 6. It is encoded before the
                    // password because the same encryptor carries its state from one call to the
                    // next, so the pieces must be decoded in this exact order.
                    writer.Write(encryptor.Encode((byte)buffer.Length));
                    using (SHA1Managed sha1 = new SHA1Managed())
                    {
                        // The hash is taken over the plaintext bytes before they are encoded, so
                        // the setter can check its decoded result against it.
                        byte[] chk = sha1.ComputeHash(buffer);
                        encryptor.Encode(buffer);
                        writer.Write(buffer);
                        encryptor.Encode(chk);
                        writer.Write(chk);
                    }
                    writer.Close();
                    return (StringUtils.ToHexString(stm.ToArray(), '\0', int.MaxValue));
                }
            }
            set
            {
                // Empty input clears the password instead of being parsed.
                if (string.IsNullOrEmpty(value))
                {
                    Password = null;
                    return;
                }

                using (MemoryStream stm = new MemoryStream(StringUtils.ByteArrayFromHexString(value)))
                using (BinaryReader reader = new BinaryReader(stm))
                {
                    // The first 16 bytes are the IV written by the getter. The decryptor is built
                    // with it so that decoding starts from the same state encoding did.
                    byte[] iv = new byte[16];
                    reader.Read(iv, 0, iv.Length);
                    AesCFB encryptor = new AesCFB(GcrK, iv, 128);

                    // The length byte is decoded first, matching the encoding order, and it sizes
                    // the password buffer.
                    int l = encryptor.Decode((byte)reader.ReadByte());
                    byte[] buffer = new byte[l];
                    reader.Read(buffer, 0, buffer.Length);
                    encryptor.Decode(buffer);

                    using (SHA1Managed sha1 = new SHA1Managed())
                    {
                        byte[] crc = sha1.ComputeHash(buffer);
                        byte[] chk = new byte[crc.Length];
                        reader.Read(chk, 0, chk.Length);
                        encryptor.Decode(chk);

                        // A hash mismatch leaves an empty string rather than null. This setter has
                        // no catch, so exceptions from parsing reach the caller.
                        if (crc.SequenceEqual(chk))
                            Password = Encoding.Unicode.GetString(buffer);
                        else
                            Password = "";
                    }
                }
            }
        }
        #endregion

        #region Static

        /// <summary>
        /// Encrypt unencrypted password.
        /// </summary>
        /// <param name="password">Reader password</param>
        /// <returns>Encrypted password as string</returns>

        public static string EncryptPassword(string password)
        {
            // Produces the same layout as the PasswordCrypt getter, so its output can be read back
            // by DecryptPassword or by assigning it to PasswordCrypt.
            if (string.IsNullOrEmpty(password))
                return null;

            AesCFB encryptor = new AesCFB(GcrK, null, 128);

            using (MemoryStream stm = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stm))
            {
                writer.Write(encryptor.InitVector);
                byte[] buffer = Encoding.Unicode.GetBytes(password);
                writer.Write(encryptor.Encode((byte)buffer.Length));
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] chk = sha1.ComputeHash(buffer);
                    encryptor.Encode(buffer);
                    writer.Write(buffer);
                    encryptor.Encode(chk);
                    writer.Write(chk);
                }
                writer.Close();
                return (StringUtils.ToHexString(stm.ToArray(), '\0', int.MaxValue));
            }
        }

        /// <summary>
        /// Decrypt passoword to concrete encoding.
        /// </summary>
        /// <param name="value">encrypted password</param>
        /// <returns>string with readable password</returns>

        public static string DecryptPassword(string value)
        {
            // There are three outcomes: null for empty input or any exception, an empty string
            // when the stored hash does not match, and the password otherwise.
            try
            {
                if (string.IsNullOrEmpty(value))
                    return null;

                using (MemoryStream stm = new MemoryStream(StringUtils.ByteArrayFromHexString(value)))
                using (BinaryReader reader = new BinaryReader(stm))
                {
                    byte[] iv = new byte[16];
                    reader.Read(iv, 0, iv.Length);
                    AesCFB encryptor = new AesCFB(GcrK, iv, 128);

                    int l = encryptor.Decode((byte)reader.ReadByte());
                    byte[] buffer = new byte[l];
                    reader.Read(buffer, 0, buffer.Length);
                    encryptor.Decode(buffer);

                    using (SHA1Managed sha1 = new SHA1Managed())
                    {
                        byte[] crc = sha1.ComputeHash(buffer);
                        byte[] chk = new byte[crc.Length];
                        reader.Read(chk, 0, chk.Length);
                        encryptor.Decode(chk);

                        if (crc.SequenceEqual(chk))
                            return (Encoding.Unicode.GetString(buffer));
                        else
                            return string.Empty;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion


        #region Internal

        /// <summary>
        /// Static encryption key.
        /// </summary>

        static private byte[] GcrK
        {
            // A new array is built on each read, so no caller can change the key used by later
            // calls.
            get { return new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                      0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}; }
        }

        public byte[] GetXml()
        {
            AppLib.Lib.IO.XmlStore store = new AppLib.Lib.IO.XmlStore(
                this.GetType(),
                "GarvibexReader", null);
            return store.ObjectToArray(this);
        }

        public static ReaderData CreateFromXml(byte[] xml_data)
        {
            AppLib.Lib.IO.XmlStore store = new AppLib.Lib.IO.XmlStore(
                typeof(ReaderData), "GarvibexReader", null);
            // The as cast yields null when the data deserializes to something else. In that case
            // no card processing runs and null is returned.
            ReaderData d = store.ArrayToObject(xml_data) as ReaderData;
            // Duplicates by card number are dropped before numbering. Ids therefore run 1..n in
            // the order RemoveDuplicates returns, which is sorted by each card's string form.
            if (d != null)
                d.Cards = d.Cards.RemoveDuplicates().SetRecordIds();
            return d;
        }

        #endregion
        #region Variables

        /// <summary>
        /// Card list.
        /// </summary>

        public CardList Cards = new CardList();
        #endregion
    }
}
