/*
 * Runs AES from the base class as a byte-wise stream cipher whose keystream is the ECB encryption
 * of IV, but the byte written back into IV is the plain byte. Encode stores its input before the
 * XOR, and Decode stores its output after it. Both directions therefore refill IV with the same
 * sequence and produce matching keystreams when started from the same key and IV. The overloads
 * share IV and XorIndex, so a stream can be split across array and single-byte calls.
 */
using System.Security.Cryptography;

namespace AppLib.Lib.IO
{
    public class AesCFB : AesCrypto
    {
        public AesCFB(byte[] key, byte[] iv = null, int block_size = 128)
            : base(key, iv, block_size)
        {
        }

        public override void Encode(byte[] data)
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                if (XorIndex >= BlockBytes)
                {
                    Transform.TransformBlock(IV, 0, IV.Length, XorBlock, 0);
                    XorIndex = 0;
                }
                // Storing before the XOR keeps the unmodified input byte, which is the byte Decode
                // later recovers and feeds back.
                IV[XorIndex] = data[ix];
                data[ix] ^= XorBlock[XorIndex];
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
            IV[XorIndex] = data;
            data ^= XorBlock[XorIndex];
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
                // The XOR runs first here so that IV receives the recovered byte, matching the
                // value Encode stored.
                data[ix] ^= XorBlock[XorIndex];
                IV[XorIndex] = data[ix];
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
            data ^= XorBlock[XorIndex];
            IV[XorIndex] = data;
            XorIndex += 1;
            return data;
        }
    }
}
