/*
 * Holds the state shared by the byte-wise AES stream classes: a Rijndael encryptor in ECB mode,
 * the feedback block IV, the current keystream block XorBlock and the next unused position
 * XorIndex. Subclasses make keystream by encrypting IV into XorBlock and refill IV with fed-back
 * bytes. Only an encryptor is created, because decoding XORs with the same keystream. XorIndex
 * starts at BlockBytes, so the first byte processed forces a fresh keystream block.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace AppLib.Lib.IO
{
    public abstract class AesCrypto
    {
        protected byte[] IV;
        protected int BlockSize;
        protected int BlockBytes;        
        protected byte[] XorBlock;
        protected int XorIndex;
        protected ICryptoTransform Transform;

        /// <summary>
        /// Get returns a copy of the feedback block. Set needs exactly BlockBytes bytes and resets
        /// XorIndex, so the next byte encrypts the new IV instead of using the old keystream.
        /// </summary>
        public byte[] InitVector
        {
            get 
            {
                byte[] result = new byte[IV.Length];
                Array.Copy(IV, result, result.Length);
                return result;
            }
            set
            {
                if (value.Length != IV.Length)
                {
                    throw new ArgumentException("Delka inicializacniho vektoru neni " + IV.Length);
                }
                Array.Copy(value, IV, IV.Length);
                XorIndex = XorBlock.Length;
            }
        }

        public abstract void Encode(byte[] data);
        public abstract byte Encode(byte data);
        public abstract void Decode(byte[] data);
        public abstract byte Decode(byte data);

        public AesCrypto(byte[] key, byte[] iv = null, int block_size = 128)
        {
            BlockSize = block_size;
            // 128 bits give 16 bytes of IV and keystream.
            BlockBytes = block_size / 8;
            IV = new byte[BlockBytes];
            XorBlock = new byte[BlockBytes];
            XorIndex = BlockBytes;
            if (iv != null)
            {
                // Only the first BlockBytes bytes of iv are used; a shorter array makes Array.Copy
                // throw.
                Array.Copy(iv, IV, BlockBytes);
            }
            else
            {
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    rnd.GetBytes(IV);
                }
            }
            RijndaelManaged rdm = new RijndaelManaged();
            rdm.BlockSize = BlockSize;
            rdm.KeySize = BlockSize;
            rdm.Mode = CipherMode.ECB;
            rdm.Key = key;
            Transform = rdm.CreateEncryptor();
        }
    }
}
