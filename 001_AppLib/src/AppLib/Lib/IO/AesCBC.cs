/*
 * Runs AES from the base class as a byte-wise stream cipher. Each keystream block is the ECB
 * encryption of IV. The ciphertext byte (the output of Encode, the input of Decode) is written
 * back into IV at the same position, so after a block's worth of bytes IV holds the last
 * ciphertext block and is encrypted to give the next keystream. The array and single-byte
 * overloads share IV and XorIndex, so a stream can be split across calls of either kind.
 */
using System.Security.Cryptography;

namespace AppLib.Lib.IO
{
    public class AesCBC : AesCrypto
    {
        public AesCBC(byte[] key, byte[] iv = null, int block_size = 128)
            : base(key, iv, block_size)
        {
        }

        public override void Encode(byte[] data)
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                // A spent keystream block is replaced first, as after construction or a new
                // InitVector; with 128-bit blocks the 17th byte triggers this.
                if (XorIndex >= BlockBytes)
                {
                    Transform.TransformBlock(IV, 0, IV.Length, XorBlock, 0);
                    XorIndex = 0;
                }
                data[ix] ^= XorBlock[XorIndex];
                IV[XorIndex] = data[ix];
                XorIndex += 1;
            }
        }
        public override byte Encode(byte data)
        {
            if (XorIndex >= BlockBytes)
            {
                Transform.TransformBlock(IV, 0, IV.Length, XorBlock, 0);
                XorIndex = 0;
            }
            data ^= XorBlock[XorIndex];
            IV[XorIndex] = data;
            XorIndex += 1;
            return data;
        }
        public override void Decode(byte[] data)
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                if (XorIndex >= BlockBytes)
                {
                    Transform.TransformBlock(IV, 0, IV.Length, XorBlock, 0);
                    XorIndex = 0;
                }
                // IV takes the ciphertext byte before the XOR overwrites it, which keeps the
                // feedback identical to Encode's.
                IV[XorIndex] = data[ix];
                data[ix] ^= XorBlock[XorIndex];
                XorIndex += 1;
            }
        }
        public override byte Decode(byte data)
        {
            if (XorIndex >= BlockBytes)
            {
                Transform.TransformBlock(IV, 0, IV.Length, XorBlock, 0);
                XorIndex = 0;
            }
            IV[XorIndex] = data;
            data ^= XorBlock[XorIndex];
            XorIndex += 1;
            return data;
        }
    }
}
