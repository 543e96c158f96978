/*
 * Selects non-overlapped or overlapped I/O for reading and writing a HID device.
 */
namespace HidLibrary
{
    public enum DeviceMode
    {
        NonOverlapped = 0,
        Overlapped = 1,
    }
}
