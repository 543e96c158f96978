/*
 * Adds output, counter and sensor commands to the base module, using the same static-plus-instance
 * pattern and result codes. Counter replies are tag-coded. The decoder walks the payload tag by
 * tag, opens a new Counter on each tag 0 and fills it from the tags that follow. It rejects the
 * whole reply on any malformed item, which turns a successful exchange into ACK_INVALID_DATA.
 * Sensor replies hold one sensor number followed by fixed-size records, which are read in order
 * without tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;

namespace AppLib.Lib.Device
{
    public class GarvibexSpinel : DeviceSpinel
    {
        /// <summary>
        /// Redeclares the base constant of the same name with the same value, and INST_GET_OUTPUT
        /// equals the base INST_GET_DIGITAL_OUTPUTS, so both classes send the same instruction
        /// bytes for these commands.
        /// </summary>
        public const int INST_SET_OUTPUT = 0x20;
        public const int INST_GET_OUTPUT = 0x30;
        public const int INST_GET_COUNTER = 0x60;
        public const int INST_GET_SENSOR = 0x58;

        public GarvibexSpinel() { }
        public GarvibexSpinel(SpinelProtocol protocol) : base(protocol) { }

        public GarvibexSpinel(SpinelProtocol protocol, byte addr) : base(protocol, addr) { }

        public static int SetOutput(SpinelProtocol spinel, int addr, int output, bool state)
        {
            byte[] incoming;
            // Sends one parameter byte: 0x81 for on and 0x01 for off, the same byte that out_list
            // builds for output 1 with that state.
            byte[] param = new byte[]{(byte)(state ? 0x81 : 0x01)};
            return spinel.MasterSendAndReceive(addr, INST_SET_OUTPUT, param, out incoming);
        }

       public int SetOutput(int output, bool state)
        {
            return SetOutput(Protocol, Address, output, state);
        }

       public static int GetOutput(SpinelProtocol spinel, int addr, int output, out bool state)
       {
           int res = -1;
           state = false;

           byte[] incoming;
           res = spinel.MasterSendAndReceive(addr, INST_GET_OUTPUT, null, out incoming);
           if (res == 0)
           {
               // Even after a successful exchange, the reply must reach byte 7. A shorter reply
               // becomes ACK_INVALID_DATA with state false, and any nonzero byte reads as on.
               if (incoming.Length >= 8)
                   state = incoming[7] != 0;
               else
                    res = SpinelProtocol.ACK_INVALID_DATA;
           }
           return res;
       }

       public int GetOutput(int output, out bool state)
       {
           return GetOutput(Protocol, Address, output, out state);
       }

       /// <summary>
       /// One decoded counter. Fields whose tag is missing from the reply keep their defaults, so
       /// Value and RawValue stay "0" and Unit stays empty.
       /// </summary>
       public class Counter
       {
           public int Channel;

            public string Value = "0";
            public string Unit = string.Empty;


           public bool InputState;
           public int Status;
           public uint Count;
           public double FloatCount;

           public int Decimals;
           public string RawValue = "0";
           public uint RawCount;
       }

        //Načte celý paket (předpokládá jeden odečet na jeden paket)
       public static Counter [] DecodeCounterMessage(byte[] msg)
       {
           bool ok = true;
           List<Counter> counters = new List<Counter>(6);
           ByteBuffer counterPacket = new ByteBuffer(msg, true);
           // Reading starts at the payload offset 7 used throughout these classes, and the next
           // call shortens the buffer by the 2 trailing bytes left out elsewhere.
           counterPacket.ReadIndex = 7;
           Counter counter = null;
           counterPacket.DecreaseSize(2);
           //Dekodování všech položek zprávy
           try
           {
               // Every item is a tag byte plus at least one data byte, so a single leftover byte
               // ends the loop unread. An empty payload returns an empty array, not null.
               while (counterPacket.Available >= 2)
               {
                   byte tag = counterPacket.Read_Byte();
                   // A nonzero tag before the first tag 0 has no counter to fill and aborts the
                   // decode.
                   if (tag != 0 && counter == null)
                       throw new Exception();
                   switch (tag)
                   {
                       //Načíst všechny hodnoty
                       //Čítač definován - rozšířen o další položky
                       case 0x0:
                           // Tag 0 carries the channel byte. For example, payload 00 02 01 01
                           // yields one counter with Channel 2 and InputState true.
                           counter = new Counter();
                           counters.Add(counter);
                           counter.Channel = counterPacket.Read_Byte();
                           break;
                       // Stav vstupu
                       case 0x1:
                           counter.InputState =  counterPacket.Read_Byte() != 0;
                           break;
                       // Stav čítače
                       case 0x2:
                           counter.Status = counterPacket.Read_Byte();
                           break;
                       // Hodnota jako číslo
                       case 0x3:
                           // Fixed-size items check their length first: 4 bytes for tags 3, 4 and
                           // 8, and 10 bytes for the string tags 5, 6 and 9, whose text is
                           // trimmed.
                           if (counterPacket.Available < 4)
                               throw new Exception();
                           counter.Count = counterPacket.Read_UInt32();
                           break;
                       // Hodnota jako číslo s desetinou čárkou
                       case 0x4:
                           if (counterPacket.Available < 4)
                               throw new Exception();
                           counter.FloatCount = counterPacket.Read_Single();
                           break;
                       // Hodnota jako řetězec
                       case 0x5:
                            if (counterPacket.Available < 10)
                               throw new Exception();
                           counter.Value = counterPacket.Read_String(10).Trim();
                           break;
                       // Jednotka hodnoty
                       case 0x6:
                           if (counterPacket.Available < 10)
                               throw new Exception();
                           counter.Unit = counterPacket.Read_String(10).Trim();
                           break;
                       // Desetinné místo FloatValue
                       case 0x7:
                           counter.Decimals = counterPacket.Read_Byte();
                           break;
                       // Hodnota jako číslo (raw)
                       case 0x8:
                           if (counterPacket.Available < 4)
                               throw new Exception();
                           counter.RawCount = counterPacket.Read_UInt32();
                           break;
                       // Hodnota jako řetězec (raw)
                       case 0x9:
                           if (counterPacket.Available < 10)
                               throw new Exception();
                           counter.RawValue = counterPacket.Read_String(10).Trim();
                           break;
                       default:
                           throw new Exception();

                   }
               } 
           }
           catch
           {
               // Any exception, whether thrown above or by a ByteBuffer read, discards the
               // counters decoded so far and makes the method return null.
               ok = false;
           }
           if (!ok)
               return null;
           return counters.ToArray();
       }

       public static int GetCounter(SpinelProtocol spinel, int addr, int output, out Counter[] counts_array)
       {
           int res = -1;
           counts_array = null;

           byte[] incoming;
           // The channel number goes out as a single parameter byte.
           res = spinel.MasterSendAndReceive(addr, INST_GET_COUNTER, new byte [] {(byte)output}, out incoming);
           if (res == 0)
           {
               counts_array = DecodeCounterMessage(incoming);
               // A reply that fails to decode leaves counts_array null and changes the result to
               // ACK_INVALID_DATA, so a result of 0 always comes with a non-null array.
               if (counts_array == null)
                   res = SpinelProtocol.ACK_INVALID_DATA;
           }
           return res;
       }

       public int GetCounter(int output, out Counter[] counts_array)
       {
           return GetCounter(Protocol, Address, output, out counts_array);
       }

       /// <summary>
       /// One 30-byte sensor record: four single-byte fields, a 10-byte unit text, a 16-bit
       /// integer, a 4-byte float and a 10-byte value text.
       /// </summary>
       public class SensorValue
       {
           public int SensorNumber;
           public int ValueNumber;
           public int Type;
           public int Status;
           public int Unit;
           public string UnitText = string.Empty;
           public int ValueInt;
           public double Value;
           public string ValueText = string.Empty;
       }

       public static int GetSensorValue(SpinelProtocol spinel, int addr, int sensor, out SensorValue[] values)
       {
           byte[] incoming;
           int res = spinel.MasterSendAndReceive(addr, INST_GET_SENSOR, new byte[] { (byte)sensor }, out incoming);
           if (res == 0)
           {
               ByteBuffer bb = SpinelProtocol.GetPacketData(incoming);
               // The first payload byte is the sensor number shared by all records; the rest is
               // split into whole 30-byte records, and any remainder is not read. For example, a
               // Count of 61 gives (61 - 1) / 30 = 2 records, and so does 70.
               int count = (bb.Count -1) / 30;
               int si = bb.Read_Byte();
               // A reply too short for one record gives an empty array; values is null only when
               // the exchange itself fails.
               values = new SensorValue[count];
               for (int i = 0; i < count; i++)
               {
                   SensorValue item = new SensorValue();
                   item.SensorNumber = si;
                   item.ValueNumber = bb.Read_Byte();
                   item.Type = bb.Read_Byte();
                   item.Status = bb.Read_Byte();
                   item.Unit = bb.Read_Byte();
                   item.UnitText = bb.Read_String(10, Encoding.UTF8);
                   item.ValueInt = bb.Read_Int16_BE();
                   item.Value =  bb.Read_Single_BE();
                   item.ValueText = bb.Read_String(10, Encoding.UTF8);
                   values[i] = item;
               }
           }
           else
               values = null;
           return res;
       }

       public int GetSensorValue(int sensor, out SensorValue[] values)
       {
           return GetSensorValue(Protocol, Address, sensor, out values);
       }

    }
}
