/*
 * Encodes bytes into reports for a given HidDevice and decodes them back; Encode takes offset and
 * length by ref.
 */
using HidLibrary;

namespace AppLib.Lib.Comm {
	interface IHidReportEncoder {
		byte[] Encode(HidDevice device, byte[] data, ref int offset, ref int length);
		byte[] Decode(HidDevice device, byte[] data);
	}
}
