/*
 * Queries a temperature and humidity sensor over Spinel for measurements, serial-number data and
 * its clock. Each query sends one instruction through MasterSendAndReceive and, when the error
 * code is 0, parses the reply from byte offset 7. The results become MeasureResult,
 * MeasureResultExt, SnInfo or DateTime values. MeasureResult turns raw type, state and value
 * fields into scaled numbers, units and localized labels. MeasureResultExt shows a float and text
 * supplied by the device instead. Static methods take the protocol and address, and instance
 * wrappers use the object's own Protocol and Address.
 */
using AppLib.Lib.Protocol.Spinel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UtilsLib;

namespace AppLib.Lib.Device
{
    /// <summary>
    /// Snímač teploty a vlhkosti.
    /// </summary>
    public class ThtSpinel : DeviceSpinel
    {
        #region public Instructions
        /// <summary>
        /// Načítá data z registrů č1 - Teplota, č2 - Vlhost, č3 - Rosný bod.
        /// Výsledek: instr, adresa (2 byte), verze (2 byte), od indexu 7: data - Typ, Stav, Data 
        /// </summary>
        public const int INST_MEASURE = 0x51;
        public const int INST_MEASURE_EXT = 0x58;

        /// <summary>
        /// Načítá datum a čas
        /// </summary>
        public const int INST_TIME_READ = 0x71;

        /// <summary>
        /// Načítá LOG záznam podle daného indexu
        /// Výsledek: instr, adresa (2 byte), verze (2 byte), contrasum (2 byte), od indexu 7: 18x data 
        /// </summary>
        public const int INST_LOGREAD = 0x90;

        /// <summary>
        /// Načítá stav LOGového souboru
        /// </summary>
        public const int INST_LOGREADSTATE = 0x99;

        /// <summary>
        /// Nuluje index nepřeneseného LOG záznamu
        /// </summary>
        public const int INST_LOGZEROUNREAD = 0x89;

        /// <summary>
        /// Maže obsah LOGového souboru
        /// </summary>
        public const int INST_LOGCLEAR = 0x8E;

        /// <summary>
        /// Přečte informace o Seriovém čísle
        /// </summary>
        public const int INST_SERIAL_NUMBER = 0xFA;

        #endregion

        #region public Functions

        /// <summary>
        /// One measured quantity decoded from a 4-byte reply record. Type selects the scaling, unit
        /// and label, and State carries flag bits.
        /// </summary>
        public class MeasureResult
        {
            public const int TYPE_TEMP = 0x01;
            public const int TYPE_HUMIDITY = 0x02;
            public const int TYPE_DEW_POINT = 0x03;

            public int Type;
            public int State;
            public int Value;

            /// <summary>
            /// Types 1–3 arrive in tenths, so a Value of 235 yields 23.5; any other type returns
            /// Value unscaled. The property is virtual so that MeasureResultExt can supply its own
            /// float.
            /// </summary>
            public virtual double RealValue
            {
                get
                {
                    double mult = 1;
                    switch (Type)
                    {
                        case TYPE_TEMP:
                        case TYPE_HUMIDITY:
                        case TYPE_DEW_POINT:
                            mult = 0.1;
                            break;
                    }
                    return Value * mult;
                }
            }

            /// <summary>
            /// Bit 7 of State marks the value as valid, and ToString prints the number only when
            /// this bit is set.
            /// </summary>
            private bool IsValid { get { return (State & 0x80) == 0x80; } }

            /// <summary>
            /// Bits 0–1 of State code the measurement range, with 2 for over and 1 for under. Bits
            /// 2–3 code the limit state, with 8 for over and 4 for under; other combinations match
            /// none of these checks.
            /// </summary>
            private bool MeasureOverflow { get { return (State & 0x03) == 0x02; } }
            private bool MeasureUnderflow { get { return (State & 0x03) == 0x01; } }
            private bool LimitOverflow { get { return (State & 0x0C) == 0x08; } }
            private bool LimitUnderflow { get { return (State & 0x0C) == 0x04; } }

            public string ValueUnit
            {
                get
                {
                    switch (Type)
                    {
                        case TYPE_TEMP:
                            return "°C";
                        case TYPE_HUMIDITY:
                            return "%";
                        case TYPE_DEW_POINT:
                            return "°C";
                        default:
                            return string.Empty;
                    }
                }
            }
            /// <summary>
            /// Labels go through WpfLib.Lib.LStr for localization. An unknown type gets the
            /// localized word for type followed by its number.
            /// </summary>
            public string ValueName
            {
                get
                {
                    switch (Type)
                    {
                        case TYPE_TEMP:
                            return WpfLib.Lib.LStr("Teplota");
                        case TYPE_HUMIDITY:
                            return WpfLib.Lib.LStr("Vlhkost");
                        case TYPE_DEW_POINT:
                            return WpfLib.Lib.LStr("Rosný bod");
                        default:
                            return string.Format("{0} {1}", WpfLib.Lib.LStr("Typ"), Type);
                    }
                }
            }

            /// <summary>
            /// Builds the name, scaled value and unit. For example, a temperature with Value 235
            /// and State 0x80 prints its name followed by 23.5 °C.
            /// </summary>
            public override string ToString()
            {
                var s = new StringBuilder();
                s.Append(ValueName).Append(' ');
                if (IsValid)
                {
                    s.Append(RealValue).Append(' ').Append(ValueUnit);
                }
                else
                {
                    s.Append(WpfLib.Lib.LStr("Neplatná hodnota"));
                }
                return s.ToString();
            }
        }

        /// <summary>
        /// A record from the extended measurement that adds a device-supplied float and 10-byte
        /// text. These override RealValue and ToString, so neither Value nor the tenths scaling
        /// affects what is shown.
        /// </summary>
        public class MeasureResultExt : MeasureResult
        {
            public double FloatResult;
            public string StringResult;

            public override double RealValue { get { return FloatResult; } }

            public override string ToString()
            {
                return StringResult;
            }
        }

        /// <summary>
        /// The serial-number reply: two 16-bit numbers and a 32-bit date packed in BCD.
        /// </summary>
        public struct SnInfo
        {
            public int ProductNumber;
            public int SerialNumber;
            public uint Date;

            /// <summary>
            /// Reads each 4-bit nibble as one decimal digit, lowest first. For example, 0x0412
            /// gives 2 + 1*10 + 4*100 = 412, and an input of zero returns 0.
            /// </summary>
            private int BCD(uint value)
            {
                int a = 0;
                uint mult = 1;
                while (value > 0)
                {
                    a += (int)(value & 0xF) * (int)mult;
                    mult *= 10;
                    value >>= 4;
                }
                return a;
            }

            /// <summary>
            /// The upper 16 bits hold the year, bits 8–13 the month and bits 0–5 the day, each in
            /// BCD. The DateTime constructor throws when these decode to an impossible date,
            /// including a Date of 0, and ToString throws with it.
            /// </summary>
            public DateTime RealDate
            {
                get
                {
                    return new DateTime(BCD((Date >> 16) & 0xffff),
                        BCD((Date >> 8) & 0x3f),
                        BCD(Date & 0x3f));
                }
            }

            public override string ToString()
            {
                // The output is product/serial, then two spaces, then day.month.year.
                return string.Format("{0}/{1}  {2:dd.M.yyyy}", ProductNumber, SerialNumber, RealDate);
            }
        }

        /// <summary>
        /// Načte data jako v Instrukci INST_MEASURE.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="data"></param>
        static public int Measure(SpinelProtocol spinel, int addr, out MeasureResult[] data)
        {
            int err = -1;
            data = null;

            byte[] d;
            // The request carries a single zero byte as its parameter.
            err = spinel.MasterSendAndReceive(addr, INST_MEASURE, (new byte[1]), out d);
            if (err == 0)
            {
                // Capacity 4 is only an initial size; the loop adds as many records as the reply
                // holds.
                List<MeasureResult> r = new List<MeasureResult>(4);
                var dat = new ByteBuffer(d,true);
                // Records start at offset 7, after the header bytes.
                dat.ReadIndex = 7;
                // Each record is 4 bytes: type, state and a 16-bit value. A tail shorter than 4
                // bytes is ignored.
                while (dat.Available >= 4)
                {
                    MeasureResult n = new MeasureResult();
                    n.Type = dat.Read_Byte();
                    n.State = dat.Read_Byte();
                    n.Value = dat.Read_Int16();
                    r.Add(n);
                }
                // data stays null when err is non-zero.
                data = r.ToArray();
            }
            return err;
        }

        public int Measure(out MeasureResult[] data) { return Measure(Protocol, Address, out data); }

        /// <summary>
        /// Načte data jako v Instrukci INST_MEASURE_EXT.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="data"></param>
        static public int MeasureExt(SpinelProtocol spinel, int addr, out MeasureResultExt[] data)
        {
            int err = -1;
            data = null;

            byte[] d;
            err = spinel.MasterSendAndReceive(addr, INST_MEASURE_EXT, (new byte[1]), out d);
            if (err == 0)
            {
                List<MeasureResultExt> r = new List<MeasureResultExt>(4);
                var dat = new ByteBuffer(d, true);
                dat.ReadIndex = 7;
                // Extended records are 18 bytes: type, state, a 16-bit value, a 4-byte float and a
                // 10-byte string. A shorter tail ends the loop.
                while (dat.Available >= 4 + 4 + 10)
                {
                    MeasureResultExt n = new MeasureResultExt();
                    n.Type = dat.Read_Byte();
                    n.State = dat.Read_Byte();
                    n.Value = dat.Read_Int16();
                    n.FloatResult = dat.Read_Single();
                    n.StringResult = dat.Read_String(10);
                    r.Add(n);
                }
                data = r.ToArray();
            }
            return err;
        }

        public int MeasureExt(out MeasureResultExt[] data) { return MeasureExt(Protocol, Address, out data); }

        /// <summary>
        /// Načte data o seriovém číslu - Instrukce INST_SERIAL_NUMBER.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="info"></param>
        static public int GetSnInfo(SpinelProtocol spinel, int addr, out SnInfo info)
        {
            info = new SnInfo();

            byte[] d;
            // No parameters are sent. The reply must have at least 17 bytes so that the 8 bytes
            // read from offset 7 fit. Otherwise, or when err is non-zero, info keeps its zero
            // fields.
            int err = spinel.MasterSendAndReceive(addr,INST_SERIAL_NUMBER, null, out d);
            if (err == 0 && d.Length >= 17)
            {
                ByteBuffer b = new ByteBuffer(d, true);
                b.ReadIndex = 7;
                info.ProductNumber = b.Read_UInt16();
                info.SerialNumber = b.Read_UInt16();
                info.Date = b.Read_UInt32();
            }

            return err;
        }

        /// <summary>
        /// Načte data o seriovém číslu.
        /// </summary>
        /// <param name="info"></param>
        public int GetSnInfo(out SnInfo info) { return GetSnInfo(Protocol, Address, out info); }

        /// <summary>
        /// Načte čas - Instrukce INST_TIME_READ.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="date"></param>
        static public int GetTime(SpinelProtocol spinel, int addr, out DateTime date)
        {
            byte[] d;
            int err = spinel.MasterSendAndReceive(addr, INST_TIME_READ, null, out d);
            // The bytes from offset 7 are hour, minute, second, one skipped byte, day, month and
            // year. The year is a single byte counted from 2000.
            if (err == 0 && d.Length >= 10 + 6)
            {
                int o = 7;
                // The arguments map the offsets to DateTime(year, month, day, hour, minute,
                // second). The constructor throws if the bytes do not form a valid date and time.
                date = new DateTime(2000 + d[o + 6], d[o + 5], d[o+ 4], d[o], d[o + 1], d[o + 2]);
                return err;
            }
            // After an error or a short reply, date falls back to the start of the year 2000 while
            // err is still returned, so callers must check err before using the date.
            date = new DateTime(2000, 1, 1);
            return err;
        }


        public int GetTime(out DateTime date) { return GetTime(Protocol, Address, out date); }

        #endregion
    }
}
