using System;
using System.Text;

namespace UtilsLib
{
//----------------------------------
/// <summary>
/// Growable byte buffer holding Count bytes, with a write position (Write puts bytes there and
/// moves it on) and a read position (the Read_* methods take bytes from there and move it on).
/// The indexer and the Get_* methods read at an absolute position and leave both positions.
/// The plain Read_* readers are little-endian, the _BE ones and Get_* (the Modbus TCP header)
/// big-endian.
/// </summary>
public class ByteBuffer : ICloneable
{
  byte[] Buffer;
  int Count_;
  int ReadIndex_;
  int WriteIndex_;

  public ByteBuffer()
  {
    Buffer = new byte[256];
  }

  /// <summary>
  /// The array itself becomes the content (Count = data.Length, both positions 0, so a Write
  /// overwrites it from the start).
  /// </summary>
  public ByteBuffer(byte[] data, bool attach)
  {
    Buffer = data;
    Count_ = data.Length;
  }

  /// <summary>
  /// The content is a copy of count bytes of src from offset.
  /// </summary>
  public ByteBuffer(byte[] src, int offset, int count)
  {
    Buffer = new byte[Math.Max(count, 16)];
    Array.Copy(src, offset, Buffer, 0, count);
    Count_ = count;
  }

  public int Count { get { return Count_; } }

  /// <summary>
  /// Bytes left to read from ReadIndex.
  /// </summary>
  public int Available { get { return Count_ - ReadIndex_; } }

  public int ReadIndex
  {
    get { return ReadIndex_; }
    set
    {
      if(value < 0 || value > Count_) throw new ArgumentOutOfRangeException("ReadIndex");
      ReadIndex_ = value;
    }
  }

  public int WriteIndex
  {
    get { return WriteIndex_; }
    set
    {
      if(value < 0 || value > Count_) throw new ArgumentOutOfRangeException("WriteIndex");
      WriteIndex_ = value;
    }
  }

  public byte this[int index]
  {
    get
    {
      CheckRange(index, 1);
      return Buffer[index];
    }
  }

  void CheckRange(int index, int count)
  {
    if(index < 0 || count < 0 || index + count > Count_)
      throw new ArgumentOutOfRangeException("index", string.Format("{0}+{1} > {2}", index, count, Count_));
  }

  void Reserve(int size)
  {
    if(size > Buffer.Length)
    {
      byte[] b = new byte[Math.Max(size, 2 * Buffer.Length)];
      Array.Copy(Buffer, b, Count_);
      Buffer = b;
    }
  }

  public void Write(byte value)
  {
    Reserve(WriteIndex_ + 1);
    Buffer[WriteIndex_++] = value;
    if(WriteIndex_ > Count_) Count_ = WriteIndex_;
  }

  public void Write(byte[] data)
  {
    Reserve(WriteIndex_ + data.Length);
    Array.Copy(data, 0, Buffer, WriteIndex_, data.Length);
    WriteIndex_ += data.Length;
    if(WriteIndex_ > Count_) Count_ = WriteIndex_;
  }

  /// <summary>
  /// Empties the buffer; the capacity is kept.
  /// </summary>
  public void Clear()
  {
    Count_ = 0;
    ReadIndex_ = 0;
    WriteIndex_ = 0;
  }

  /// <summary>
  /// Removes count bytes from index; the bytes behind move down, and so do the positions that
  /// pointed behind index.
  /// </summary>
  public void Remove(int index, int count)
  {
    CheckRange(index, count);
    Array.Copy(Buffer, index + count, Buffer, index, Count_ - index - count);
    Count_ -= count;
    ReadIndex_ = ShiftDown(ReadIndex_, index, count);
    WriteIndex_ = ShiftDown(WriteIndex_, index, count);
  }

  static int ShiftDown(int position, int index, int count)
  {
    if(position <= index) return position;
    return position - Math.Min(count, position - index);
  }

  /// <summary>
  /// Drops the last n bytes.
  /// </summary>
  public void DecreaseSize(int n)
  {
    if(n < 0 || n > Count_) throw new ArgumentOutOfRangeException("n");
    Count_ -= n;
    if(ReadIndex_ > Count_) ReadIndex_ = Count_;
    if(WriteIndex_ > Count_) WriteIndex_ = Count_;
  }

  public byte[] ToArray()
  {
    return ToArray(0, Count_);
  }

  public byte[] ToArray(int index, int count)
  {
    CheckRange(index, count);
    byte[] result = new byte[count];
    Array.Copy(Buffer, index, result, 0, count);
    return result;
  }

  /// <summary>
  /// The internal array itself: Count bytes of content and spare capacity behind them.
  /// </summary>
  public byte[] GetInternalBuffer()
  {
    return Buffer;
  }

  uint GetUInt(int index, int size, bool big_endian)
  {
    CheckRange(index, size);
    uint result = 0;
    for(int i=0; i<size; i++)
      result |= (uint)Buffer[index + i] << (8 * (big_endian ? size - 1 - i : i));
    return result;
  }

  uint ReadUInt(int size, bool big_endian)
  {
    uint result = GetUInt(ReadIndex_, size, big_endian);
    ReadIndex_ += size;
    return result;
  }

  static float ToSingle(uint value)
  {
    return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
  }

  public byte Read_Byte()
  {
    return (byte)ReadUInt(1, false);
  }

  public short Read_Int16()
  {
    return (short)ReadUInt(2, false);
  }

  public ushort Read_UInt16()
  {
    return (ushort)ReadUInt(2, false);
  }

  public uint Read_UInt32()
  {
    return ReadUInt(4, false);
  }

  public float Read_Single()
  {
    return ToSingle(ReadUInt(4, false));
  }

  public short Read_Int16_BE()
  {
    return (short)ReadUInt(2, true);
  }

  public float Read_Single_BE()
  {
    return ToSingle(ReadUInt(4, true));
  }

  /// <summary>
  /// Decodes len bytes from ReadIndex, ASCII unless an encoding is given.
  /// </summary>
  public string Read_String(int len, Encoding encoding = null)
  {
    string result = Get_String(ReadIndex_, len, encoding ?? Encoding.ASCII);
    ReadIndex_ += len;
    return result;
  }

  public short Get_Int16(int index)
  {
    return (short)GetUInt(index, 2, true);
  }

  public ushort Get_UInt16(int index)
  {
    return (ushort)GetUInt(index, 2, true);
  }

  public string Get_String(int index, int count, Encoding encoding)
  {
    CheckRange(index, count);
    return encoding.GetString(Buffer, index, count);
  }

  /// <summary>
  /// Deep copy: own array, same content and positions.
  /// </summary>
  public object Clone()
  {
    ByteBuffer result = new ByteBuffer(ToArray(), true);
    result.ReadIndex_ = ReadIndex_;
    result.WriteIndex_ = WriteIndex_;
    return result;
  }

  /// <summary>
  /// The content in hex, e.g. "2A 61 00 05 ".
  /// </summary>
  public override string ToString()
  {
    return StringUtils.ToHexString(Buffer, ' ', Count_);
  }
}

} // UtilsLib
