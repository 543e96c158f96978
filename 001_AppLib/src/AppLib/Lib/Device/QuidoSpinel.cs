/*
 * Sends output and temperature commands to a Spinel device through
 * SpinelProtocol.MasterSendAndReceive and decodes the replies. Each operation is a static method
 * that takes the protocol and address, plus an instance wrapper that passes the object's own
 * Protocol and Address. SetOutputs and the OutputTimeout pulse overloads send one byte per output:
 * the output number, with bit 7 set when the output is on. Pulse requests put a single time byte
 * in front of that list. Every method returns the error code from MasterSendAndReceive, and
 * replies are decoded only when that code is 0 and data came back.
 */
using AppLib.Lib.Protocol.Spinel;
using System.Collections.Generic;
using System.Linq;
using UtilsLib;

namespace AppLib.Lib.Device
{
    public class QuidoSpinel : DeviceSpinel
    {
        #region public Instructions

        public const int INST_PULSE_OUTPUT = 0x23;
        public const int INST_GET_OUTPUT_TIME = 0x33;

        public const int INST_GET_TEMPERATURE = 0x58;

        #endregion

        #region public Functions

        public QuidoSpinel() { }

        public QuidoSpinel(SpinelProtocol protocol) : base(protocol) { }

        public QuidoSpinel(SpinelProtocol protocol, byte addr) : base(protocol, addr) { }

        /// <summary>
        /// One output entry. Input is the output number and State is the on flag carried in bit 7
        /// of its byte. Time is the per-output byte read back by GetOutputsTime; the pulse
        /// overloads send only Input and State, with one shared time.
        /// </summary>
        public struct OutputTimeout
        {
            public int Input;
            public bool State;
            public int Time;
        }

        /// <summary>
        /// Appends one byte per output, starting at index 1, with bit 7 set when the output is on.
        /// For {false, true, false} it writes 0x81 and then 0x02. It returns the same buffer so the
        /// call can be chained into ToArray.
        /// </summary>
        private static ByteBuffer out_list(ByteBuffer param, bool[] outputs)
        {
            for (int i = 1; i < outputs.Length; i++)
            {
                param.Write(outputs[i] ? (byte)(0x80 | i) : (byte)i);
            }

            return param;
        }
        /// <summary>
        /// Nastaví výstupy na zařízení.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="outputs">Pole stavů výstupů, index 0 se nepoužívá</param>
        /// <returns></returns>
        static public int SetOutputs(SpinelProtocol spinel, int addr, bool[] outputs)
        {
            byte[] data;
            // The reply data is discarded, so only the error code reaches the caller.
            return spinel.MasterSendAndReceive(addr, INST_SET_OUTPUT, out_list(new ByteBuffer(), outputs).ToArray(), out data);
        }

        public int SetOutputs(bool[] outputs) { return SetOutputs(Protocol, Address, outputs); }

        /// <summary>
        /// Dočasně nastaví výstupy na zařízení.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="time">čas pulzu</param>
        /// <param name="outputs">výstupy</param>
        static public int PulseOutputs(SpinelProtocol spinel, int addr, int time, params object[] outputs)
        {
            byte[] data;
            ByteBuffer pars = new ByteBuffer();

            // Only the low 8 bits of time are sent, so the value must stay within 0–255; 300, for
            // example, would go out as 44.
            pars.Write((byte) time);

            // The output list is appended by the base class's out_list overload, which takes
            // object arguments.
            DeviceSpinel.out_list(pars, outputs);
            
            return spinel.MasterSendAndReceive(addr, INST_PULSE_OUTPUT, pars.ToArray(), out data);
        }

        public int PulseOutputs(int time, params object[] outputs) { return PulseOutputs(Protocol, Address, time, outputs); }

        static public int PulseOutputs(SpinelProtocol spinel, int addr, int time, OutputTimeout[] outputs)
        {
            byte[] data;

            ByteBuffer pars = new ByteBuffer();
            pars.Write((byte)time);
            foreach (OutputTimeout item in outputs)
            {
                // Uses the same encoding as out_list: the output number plus 0x80 for the on
                // state. item.Time is not sent.
                byte t = (byte) item.Input;
                if (item.State) t |= 0x80;
                pars.Write(t);
            }

            return spinel.MasterSendAndReceive(addr, INST_PULSE_OUTPUT, pars.ToArray(), out data);
        }
        
        public int PulseOutputs(int time, OutputTimeout[] outputs) { return PulseOutputs(Protocol, Address, time, outputs); }

        static public int PulseOutputs(SpinelProtocol spinel, int addr, int time, IList<OutputTimeout> outputs)
        {
            // Copies the list and delegates to the array overload.
            return PulseOutputs(spinel, addr, time, outputs.ToArray());
        }

        public int PulseOutputs(int time, IList<OutputTimeout> outputs) { return PulseOutputs(Protocol, Address, time, outputs); }

        static public int GetOutputsTime(SpinelProtocol spinel, int addr, int output, out List<OutputTimeout> outputs)
        {
            outputs = null;
            byte[] data;
            // The request carries the queried output number as its only byte.
            int err = spinel.MasterSendAndReceive(addr, INST_GET_OUTPUT_TIME, new byte[] { (byte) output }, out data);
            if (err == 0 && data != null)
            {
                outputs = new List<OutputTimeout>();
                var p = SpinelProtocol.GetPacketData(data);
                // The payload is read as byte pairs; the pair 0x83, 0x0A gives Input 3, State true
                // and Time 10. The i + 1 < Count bound drops a trailing odd byte.
                for (int i = 0; i + 1 < p.Count; i+=2)
                {
                    OutputTimeout t = new OutputTimeout();
                    t.Input = p[i] & 0x7f;
                    t.State = (p[i] & 0x80) == 0x80;
                    t.Time = p[i + 1];
                    outputs.Add(t);
                }
            }
            return err;
        }

        public int GetOutputsTime(int output, out List<OutputTimeout> outputs) { return GetOutputsTime(Protocol, Address, output, out outputs); }

        static public int GetOutputsTime(SpinelProtocol spinel, int addr, int output, out OutputTimeout[] outputs)
        {
            List<OutputTimeout> o;
            int err = GetOutputsTime(spinel, addr, output, out o);
            // outputs is null whenever the error code is non-zero or no reply data came back.
            if (err == 0 && o != null)
            {
                outputs = o.ToArray();
                return err;
            }
            else
            {
                outputs = null;
                return err;
            }            
        }

        public int GetOutputsTime(int output, out OutputTimeout[] outputs) { return GetOutputsTime(Protocol, Address, output, out outputs); }
        
        /// <summary>
        /// Načte stavy a teploty ze zadaných vstupů.
        /// </summary>
        /// <param name="spinel"></param>
        /// <param name="addr"></param>
        /// <param name="inputs"></param>
        static public int GetTemperature(SpinelProtocol spinel, int addr, byte[] inputs, out bool[] states, out double[] temperatures)
        {
            // On failure the method returns empty arrays rather than null, so callers can iterate
            // without a null check.
            states = new bool[0]; temperatures = new double[0];
            byte[] data;
            int err = spinel.MasterSendAndReceive(addr, INST_GET_TEMPERATURE, inputs, out data);
            if (err == 0 && data != null)
            {
                var p = SpinelProtocol.GetPacketData(data);
                // Each input takes an 18-byte record. With 36 bytes available, count is 2, and
                // integer division drops any partial record.
                int count = p.Available / (1 + 4 + 13);
                states = new bool[count];
                temperatures = new double[count];
                for (int i = 0; i < count; i++ )
                {
                    // Each record is read from the absolute position 1 + i * 18, that is, offsets
                    // 1, 19, 37 and so on. Bytes after the fields read below are skipped.
                    p.ReadIndex = 1 + i * 18;
                    // Bit 7 of the record's first byte is the state. The next two bytes are
                    // skipped, and a big-endian float follows as the temperature.
                    states[i] = (p.Read_Byte() & 0x80) == 0x80;
                    p.Read_Int16();
                    temperatures[i] = p.Read_Single_BE();
                }

            }
            return err;
        }

        public int GetTemperature(byte[] inputs, out bool[] states, out double[] temperatures) { return GetTemperature(Protocol, Address, inputs, out states, out temperatures); }

        #endregion

    }
}
