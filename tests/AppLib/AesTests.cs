using System.Linq;
using AppLib.Lib.IO;
using Xunit;

namespace Tests.AppLib
{
  public class AesTests
  {
    static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();

    static AesCrypto Create(string mode, byte[] iv)
    {
      return mode == "CBC" ? (AesCrypto)new AesCBC(Key, iv) : new AesCFB(Key, iv);
    }

    [Theory]
    [InlineData("CBC", true)]
    [InlineData("CBC", false)]
    [InlineData("CFB", true)]
    [InlineData("CFB", false)]
    public void DecodeGivesBackWhatEncodeGotByByteAndByBlock(string mode, bool given_iv)
    {
      byte[] plain = Enumerable.Range(0, 45).Select(i => (byte)(i * 13 + 5)).ToArray();
      byte[] iv = given_iv ? Enumerable.Range(0, 16).Select(i => (byte)(200 - i)).ToArray() : null;

      AesCrypto encoder = Create(mode, iv);
      // The stream state moves on with every byte, so the start vector is taken before encoding.
      byte[] start = encoder.InitVector;
      if(given_iv) Assert.Equal(iv, start);

      // Blocks and single bytes mixed, across block boundaries: 20 bytes as one block, then bytes.
      byte[] cipher = plain.Take(20).ToArray();
      encoder.Encode(cipher);
      cipher = cipher.Concat(plain.Skip(20).Select(b => encoder.Encode(b))).ToArray();
      Assert.NotEqual(plain, cipher);

      AesCrypto decoder = Create(mode, start);
      byte[] tail = cipher.Skip(7).ToArray();
      byte[] head = cipher.Take(7).Select(b => decoder.Decode(b)).ToArray();
      decoder.Decode(tail);
      Assert.Equal(plain, head.Concat(tail).ToArray());
    }
  }
}
