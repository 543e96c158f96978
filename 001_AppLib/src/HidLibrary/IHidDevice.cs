/*
 * Contract for one HID device: open and close it with read, write and share modes, and read or
 * write raw data, reports and feature data. Each read or write comes in three forms: blocking,
 * with a timeout, or with a callback. The string getters return raw bytes through an out parameter
 * and report success as a bool. HidExtendedInfo opens a device non-overlapped with shared read and
 * write, decodes these bytes as UTF-16, then closes the device.
 */
using System;

namespace HidLibrary
{
    public interface IHidDevice : IDisposable
    {
        event InsertedEventHandler Inserted;
        event RemovedEventHandler Removed;

        IntPtr Handle { get; }
        bool IsOpen { get; }
        bool IsConnected { get; }
        string Description { get; }
        HidDeviceCapabilities Capabilities { get; }
        HidDeviceAttributes Attributes { get; }
        string DevicePath { get; }
        bool MonitorDeviceEvents { get; set; }

        void OpenDevice();
        void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode);
        void CloseDevice();

        HidDeviceData Read();
        void Read(ReadCallback callback);
        void Read(ReadCallback callback, int timeout);
        HidDeviceData Read(int timeout);

        void ReadReport(ReadReportCallback callback);
        void ReadReport(ReadReportCallback callback, int timeout);
        HidReport ReadReport(int timeout);
        HidReport ReadReport();

        bool ReadFeatureData(out byte[] data, byte reportId = 0);
        bool ReadProduct(out byte[] data);
        bool ReadManufacturer(out byte[] data);
        bool ReadSerialNumber(out byte[] data);
        
        void Write(byte[] data, WriteCallback callback);
        bool Write(byte[] data);
        bool Write(byte[] data, int timeout);
        void Write(byte[] data, WriteCallback callback, int timeout);
        
        void WriteReport(HidReport report, WriteCallback callback);
        bool WriteReport(HidReport report);
        bool WriteReport(HidReport report, int timeout);
        void WriteReport(HidReport report, WriteCallback callback, int timeout);
        
        HidReport CreateReport();
        bool WriteFeatureData(byte[] data);
    }
}
