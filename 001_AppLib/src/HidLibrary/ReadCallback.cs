/*
 * Receives the HidDeviceData from an asynchronous IHidDevice Read.
 */
namespace HidLibrary
{
    public delegate void ReadCallback(HidDeviceData data);
}
