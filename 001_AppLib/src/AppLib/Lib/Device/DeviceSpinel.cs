/*
 * Each command of a Spinel-addressed module is available twice: as a static method that takes the
 * protocol and address explicitly, and as an instance method that forwards the stored Protocol and
 * Address. Every command goes through MasterSendAndReceive. A result of 0 counts as success; any
 * other code is returned unchanged, and the out values keep their failure defaults. Replies are
 * parsed with the payload starting at byte 7 and the last two bytes left out. The instance owns
 * its protocol: Dispose disposes it, so a protocol shared by several devices is closed for all of
 * them.
 */
using System;
using System.Linq;
using System.Text;
using AppLib.Lib.Protocol.Spinel;
using UtilsLib;

namespace AppLib.Lib.Device
{
    public class DeviceSpinel : IDisposable
    {
        //Základní instrukce
        public const int INST_SET_STATUS = 0xe1;
        public const int INST_SET_USER_DATA = 0xe2;
        public const int INST_RESET = 0xe3;
        public const int INST_ENABLE_CONF = 0xe4;
        public const int INST_GET_STATUS = 0xf1;
        public const int INST_GET_USER_DATA = 0xf2;
        public const int INST_VERSION = 0xf3;
        public const int INST_COMM_ERRORS = 0xf4;
        public const int INST_SET_OUTPUT = 0x20;

        public const int INST_GET_DIGITAL_INPUTS = 0x31;
        public const int INST_GET_DIGITAL_OUTPUTS = 0x30;

        //Předpokládaný dostupný protokol pro komunikaci
        public SpinelProtocol Protocol;
        //Adresa zařízení
        public byte Address = SpinelProtocol.Address_Universal;

        public DeviceSpinel() {}
        public DeviceSpinel(SpinelProtocol protocol)
        {
            Protocol = protocol;
        }

        public DeviceSpinel(SpinelProtocol protocol, byte addr)
        {
            Protocol = protocol;
            Address = addr;
        }
        //Načtení komunikačních chyb
        public static int GetCommErrors(SpinelProtocol spinel, int addr, out int errors)
        {
            // errors stays -1 on any nonzero result; otherwise it becomes the first payload byte
            // of the reply.
            errors = -1;
            byte[] incoming;
            int res = spinel.MasterSendAndReceive(addr, INST_COMM_ERRORS, null, out incoming);
            if (res == 0)
            {
                errors = incoming[7] & 0xff;
            }
            return res;
        }

        public int GetCommErrors(out int errors)
        {
            return GetCommErrors(Protocol, Address, out errors);
        }

        //Odeslání resetu 
        public static int DeviceReset(SpinelProtocol spinel, int addr)
        {
            byte[] incoming;
            return spinel.MasterSendAndReceive(addr, INST_RESET, null, out incoming);
        }

        public int DeviceReset()
        {
            return DeviceReset(Protocol, Address);
        }

        //Povolení konfigurace
        public static int EnableConfig(SpinelProtocol spinel, int addr)
        {
            byte[] incoming;
            return spinel.MasterSendAndReceive(addr, INST_ENABLE_CONF, null, out incoming);
        }

        public int EnableConfig()
        {
            return EnableConfig(Protocol, Address);
        }

        //Načte stavovou proměnnou
        public static int GetStatus(SpinelProtocol spinel, int addr, out int status)
        {
            // Same pattern as GetCommErrors: status stays -1 on failure and otherwise holds the
            // first payload byte.
            status = -1;
            byte[] incoming;
            int res = spinel.MasterSendAndReceive(addr, INST_GET_STATUS, null, out incoming);
            if (res == 0)
                status = incoming[7] & 0xff;
            return res;
        }

        public int GetStatus(out int status)
        {
            return GetStatus (Protocol, Address, out status);
        }

        //Nastaví stavovou proměnnou
        public static int SetStatus(SpinelProtocol spinel, int addr, int status)
        {
            byte[] incoming;
            // Only the low 8 bits of status are sent, so 0x1FF goes out as 0xFF.
            return spinel.MasterSendAndReceive(addr, INST_SET_STATUS, new byte[] { (byte)status }, out incoming);
        }

        public int SetStatus(int status)
        {
            return SetStatus(Protocol, Address, status);
        }

        //Načte uživatelskou data
        public static int GetUserData(SpinelProtocol spinel, int addr, out byte[] data)
        {
            byte[] incoming;
            int res = spinel.MasterSendAndReceive(addr, INST_GET_USER_DATA, null, out incoming);
            if (res == 0)
            {
                // Payload length is the reply length minus the 7 leading bytes and the 2 trailing
                // bytes; a 12-byte reply copies bytes 7 to 9 into a 3-byte array.
                int len = incoming.Length - 7 - 2;
                data = new byte[len];
                Array.Copy(incoming, 7, data, 0, len);
                return res;
            }
            // On failure data is an empty array rather than null, so callers can read its Length
            // without a null check.
            data = new byte[] { };
            return res;
        }

        public int GetUserData(out byte[] data)
        {
           return GetUserData(Protocol, Address, out data);
        }

        //Uloží uživatelskou data
        public static int SetUserData(SpinelProtocol spinel, int addr, int data_adr, byte[] data)
        {
            byte[] incoming;
            // The parameters are the target offset as one byte followed by the data bytes; an
            // offset above 255 keeps only its low byte.
            byte[] param = new byte[1 + data.Length];
            param[0] = (byte)data_adr;
            Array.Copy(data, 0, param, 1, data.Length);
            return spinel.MasterSendAndReceive(addr, INST_SET_USER_DATA, param, out incoming);
        }

        public int SetUserData(int data_adr, byte[] data)
        {
            return SetUserData(Protocol, Address, data_adr, data);
        }

        //Načte identifikační řetězec
        public static int GetVersionInfo(SpinelProtocol spinel, int addr, out string info)
        {
            info = null;
            byte[] incoming;
            int res = spinel.MasterSendAndReceive(addr, INST_VERSION, null, out incoming);
            // A reply shorter than 12 bytes (fewer than 3 payload bytes) gives an empty string
            // even when res is 0.
            if ((res == 0) && (incoming.Length >= 12))
            {
                // Length - 9 is the same payload span that GetUserData copies, here decoded as
                // ASCII.
                info = Encoding.ASCII.GetString(incoming, 7, incoming.Length - 9);
                return res;
            }
            info = string.Empty;
            return res;
        }

        public int GetVersionInfo(out string info)
        {
            return GetVersionInfo(Protocol, Address, out info);
        }

        //Načte digitální vstupy nebo výstupy modulu
        public static int GetDigitalIO(SpinelProtocol spinel, int addr, byte inst, out bool [] inputs)
        {
            // Shared by GetDigitalInputs and GetDigitalOutputs, which differ only in the
            // instruction byte. inputs stays null when no reply arrives or the payload is empty,
            // even if res is 0, so callers must check the array as well as the code.
            int res = -1;
            inputs = null;

            byte[] incoming;
            res = spinel.MasterSendAndReceive(addr, inst, null, out incoming);
            if (null != incoming)
            {
                int count = incoming.Length - 7 - 2;
                if ((res == 0) && (count >= 1))
                {
                    // The array is 1-based: index 0 is always false and entries 1 to count*8 hold
                    // the bits, so channel n is inputs[n].
                    inputs = new bool[count * 8 + 1];
                    int inputCount = 1;
                    // The last payload byte holds channels 1 to 8, bit 0 first. For example,
                    // payload 0x01 0x80 gives 17 entries, with inputs[8] true (bit 7 of 0x80) and
                    // inputs[9] true (bit 0 of 0x01).
                    for (int i = 7 + count - 1; i >= 7; i--)
                    {
                        for (int j = 0; j < 8; j++)
                            inputs[inputCount++] = (incoming[i] & (1 << j)) != 0;
                    }
                }
            }
            return res;
        }
        public static int GetDigitalInputs(SpinelProtocol spinel, int addr, out bool [] inputs)
        {
            return GetDigitalIO(spinel, addr, INST_GET_DIGITAL_INPUTS, out inputs);
        }
        public virtual int GetDigitalInputs(out bool[] inputs)
        {
           return GetDigitalInputs(Protocol, Address, out inputs);
        }
        public static int GetDigitalOutputs(SpinelProtocol spinel, int addr, out bool [] outputs)
        {
            return GetDigitalIO(spinel, addr, INST_GET_DIGITAL_OUTPUTS, out outputs);
        }
        public virtual int GetDigitalOutputs(out bool[] outputs)
        {
            return GetDigitalOutputs(Protocol, Address, out outputs);
        }

        /// <summary>
        /// Turns a flat list of id/state pairs into one byte per output: the low 8 bits of the id,
        /// with 0x80 set when the state is true. For example, (3, true, 5, false) writes 0x83 and
        /// then 0x05.
        /// </summary>
        protected static ByteBuffer out_list(ByteBuffer param,params object[] outputs)
        {
            for (int i = 0; i + 1 < outputs.Length; i+=2)
            {
                // The id may be a boxed int, a boxed uint, or any value whose ToString parses as
                // an int, such as the string "4".
                int id = outputs[i] as Nullable<int> ?? 0;
                if (0 == id)
                {
                    id = (int)(outputs[i] as Nullable<uint> ?? 0);
                    if ((id == 0) && !int.TryParse(outputs[i].ToString(), out id))
                        id = 0;
                }
                Nullable<bool> state = outputs[i + 1] as Nullable<bool>;
                // A pair is skipped without error when its id is 0 or less or its second item is
                // not a bool. A trailing unpaired item falls outside the loop bound.
                if ((id > 0) && state.HasValue)
                {
                    byte data = (byte)id;
                    if (state ?? false)
                        data |= 0x80;
                    param.Write(data);
                }
            }
            return param;
        }

        //Nastaví výstup modulu
        public static int SetOutputs(SpinelProtocol spinel, int addr, params object[] outputs)
        {
            byte[] incoming;
            return spinel.MasterSendAndReceive(addr, INST_SET_OUTPUT, out_list(new ByteBuffer(), outputs).ToArray(), out incoming);
        }

        public int SetOutputs(params object [] outputs)
        {
            return SetOutputs(Protocol, Address, outputs);
        }

        public void Dispose()
        {
            // The null check and the reset make a second Dispose call do nothing.
            if (null != Protocol)
            {
                Protocol.Dispose();
                Protocol = null;
            }
        }
    }
}
