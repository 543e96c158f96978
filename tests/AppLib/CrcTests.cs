/*
 * Checks each CRC variant against its check value, the CRC of ASCII "123456789". The value is
 * computed three ways: by BufferChecksum, by one Update over the whole buffer, and by Update byte
 * by byte after Reset, read back through Value.
 */
using System;
using System.Reflection;
using System.Text;
using AppLib.Lib.Comm;
using Xunit;

namespace Tests.AppLib
{
  public class CrcTests
  {
    // CRC is internal to AppLib, so it is reached by name.
    static readonly Type Crc = typeof(Communication).Assembly.GetType("AppLib.Lib.Comm.CRC", true);

    /// <summary>
    /// GetMethod picks the overload by the runtime types of the arguments, so a byte[] and a single
    /// byte reach different Update overloads.
    /// </summary>
    static uint Call(object crc, string name, params object[] args)
    {
      Type[] types = Array.ConvertAll(args, a => a.GetType());
      return (uint)Crc.GetMethod(name, types).Invoke(crc, args);
    }

    [Theory]
    [InlineData("CreateCCITT", 0x31C3u)]
    [InlineData("CreateMODBUS", 0x4B37u)]
    [InlineData("CreateCRC8", 0xF4u)]
    [InlineData("CreateCRC8_ITU", 0xA1u)]
    [InlineData("CreateCRC8_MAXIM", 0xA1u)]
    [InlineData("CreateCRC32", 0xCBF43926u)]
    public void CheckValueOf123456789(string create, uint expected)
    {
      byte[] data = Encoding.ASCII.GetBytes("123456789");
      object crc = Crc.GetMethod(create).Invoke(null, null);

      Assert.Equal(expected, Call(crc, "BufferChecksum", data));
      Assert.Equal(expected, Call(crc, "Update", data));

      // Reset brings the state back to its start before the byte-wise pass.
      Crc.GetMethod("Reset").Invoke(crc, null);
      foreach(byte b in data)
        Call(crc, "Update", b);
      Assert.Equal(expected, (uint)Crc.GetProperty("Value").GetValue(crc));
    }
  }
}
