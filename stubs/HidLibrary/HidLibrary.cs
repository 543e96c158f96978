// Stand-in for the HidLibrary USB HID package (outside code, not served here). There is no USB HID
// device either: HidDevices.Enumerate lists the devices a caller made with
// new HidDevice(vid, pid, manufacturer, product, serial, report_length) and put in with
// HidDevices.Register. Each is a loopback: every output report written while it is open comes
// back as an input report with the same bytes (a shorter report is padded with zeros to the
// report length, a longer one is refused), read with Read(timeout) or Read(callback).
// Only the members this project calls do anything; the rest of IHidDevice throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace HidLibrary
{
    public class HidDeviceAttributes
    {
        public int VendorId { get; internal set; }
        public int ProductId { get; internal set; }
    }

    public class HidDeviceCapabilities
    {
        /// <summary>
        /// Length of a whole report, the report ID byte included.
        /// </summary>
        public short OutputReportByteLength { get; internal set; }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success = 0,
            WaitTimedOut = 1,
            NotConnected = 2,
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
    }

    /// <summary>
    /// Named by IHidDevice only; reports are not used here.
    /// </summary>
    public class HidReport
    {
    }

    public static class HidDevices
    {
        static readonly List<HidDevice> Devices = new List<HidDevice>();

        /// <summary>
        /// Plugs the device in: Enumerate lists it and IsConnected is true until Unregister.
        /// </summary>
        public static void Register(HidDevice device)
        {
            lock (Devices)
            {
                if (!Devices.Contains(device)) Devices.Add(device);
            }
        }

        /// <summary>
        /// Unplugs the device; it is closed first.
        /// </summary>
        public static void Unregister(HidDevice device)
        {
            device.CloseDevice();
            lock (Devices)
            {
                Devices.Remove(device);
            }
        }

        internal static bool IsRegistered(HidDevice device)
        {
            lock (Devices)
            {
                return Devices.Contains(device);
            }
        }

        public static IEnumerable<IHidDevice> Enumerate()
        {
            lock (Devices)
            {
                return Devices.ToArray();
            }
        }
    }

    public class HidDevice : IHidDevice
    {
        private readonly object sync = new object();
        private readonly Queue<byte[]> inputReports = new Queue<byte[]>();
        private readonly Queue<ReadCallback> pendingReads = new Queue<ReadCallback>();
        private readonly string manufacturer;
        private readonly string product;
        private readonly string serialNumber;
        private bool isOpen;

        public HidDevice(int vendorId, int productId, string manufacturer, string product, string serialNumber, short reportLength)
        {
            Attributes = new HidDeviceAttributes { VendorId = vendorId, ProductId = productId };
            Capabilities = new HidDeviceCapabilities { OutputReportByteLength = reportLength };
            this.manufacturer = manufacturer;
            this.product = product;
            this.serialNumber = serialNumber;
        }

        public HidDeviceAttributes Attributes { get; private set; }
        public HidDeviceCapabilities Capabilities { get; private set; }
        public bool IsOpen { get { lock (sync) return isOpen; } }
        /// <summary>
        /// Plugged in, open or not.
        /// </summary>
        public bool IsConnected { get { return HidDevices.IsRegistered(this); } }

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
        {
            if (!IsConnected) throw new InvalidOperationException("HID device is not connected");
            lock (sync) isOpen = true;
        }

        /// <summary>
        /// Reports not read yet are dropped; reads still waiting fail with NotConnected before
        /// this returns.
        /// </summary>
        public void CloseDevice()
        {
            ReadCallback[] waiting;
            lock (sync)
            {
                isOpen = false;
                inputReports.Clear();
                waiting = pendingReads.ToArray();
                pendingReads.Clear();
            }
            foreach (ReadCallback callback in waiting)
                callback(new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.NotConnected));
        }

        /// <summary>
        /// Waits up to timeout ms for an input report.
        /// </summary>
        public HidDeviceData Read(int timeout)
        {
            lock (sync)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
                while (isOpen && inputReports.Count == 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.WaitTimedOut);
                    Monitor.Wait(sync, left);
                }
                if (!isOpen) return new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.NotConnected);
                return new HidDeviceData(inputReports.Dequeue(), HidDeviceData.ReadStatus.Success);
            }
        }

        /// <summary>
        /// Calls callback on a thread of its own with the next input report; on a pool thread it
        /// could wait behind pool threads that other tests block. On a closed device the read is
        /// dropped.
        /// </summary>
        public void Read(ReadCallback callback)
        {
            lock (sync)
            {
                if (!isOpen) return;
                if (inputReports.Count > 0) Deliver(callback, inputReports.Dequeue());
                else pendingReads.Enqueue(callback);
            }
        }

        private static void Deliver(ReadCallback callback, byte[] report)
        {
            new Thread(() => callback(new HidDeviceData(report, HidDeviceData.ReadStatus.Success))) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The loopback: the report comes back as the next input report.
        /// </summary>
        public bool Write(byte[] data, int timeout)
        {
            lock (sync)
            {
                if (!isOpen || data.Length > Capabilities.OutputReportByteLength) return false;
                byte[] report = new byte[Capabilities.OutputReportByteLength];
                Array.Copy(data, report, data.Length);
                if (pendingReads.Count > 0) Deliver(pendingReads.Dequeue(), report);
                else
                {
                    inputReports.Enqueue(report);
                    Monitor.PulseAll(sync);
                }
                return true;
            }
        }

        /// <summary>
        /// The strings are given in UTF-16 with a closing NUL, as the device holds them.
        /// </summary>
        private bool ReadString(string value, out byte[] data)
        {
            data = Encoding.Unicode.GetBytes((value ?? "") + "\0");
            return IsOpen;
        }

        public bool ReadManufacturer(out byte[] data) { return ReadString(manufacturer, out data); }
        public bool ReadProduct(out byte[] data) { return ReadString(product, out data); }
        public bool ReadSerialNumber(out byte[] data) { return ReadString(serialNumber, out data); }

        public void Dispose() { CloseDevice(); }

        #region Not used by this project
        event InsertedEventHandler IHidDevice.Inserted { add { throw new NotSupportedException(); } remove { } }
        event RemovedEventHandler IHidDevice.Removed { add { throw new NotSupportedException(); } remove { } }
        IntPtr IHidDevice.Handle { get { throw new NotSupportedException(); } }
        string IHidDevice.Description { get { throw new NotSupportedException(); } }
        string IHidDevice.DevicePath { get { throw new NotSupportedException(); } }
        bool IHidDevice.MonitorDeviceEvents { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        void IHidDevice.OpenDevice() { throw new NotSupportedException(); }
        HidDeviceData IHidDevice.Read() { throw new NotSupportedException(); }
        void IHidDevice.Read(ReadCallback callback, int timeout) { throw new NotSupportedException(); }
        void IHidDevice.ReadReport(ReadReportCallback callback) { throw new NotSupportedException(); }
        void IHidDevice.ReadReport(ReadReportCallback callback, int timeout) { throw new NotSupportedException(); }
        HidReport IHidDevice.ReadReport(int timeout) { throw new NotSupportedException(); }
        HidReport IHidDevice.ReadReport() { throw new NotSupportedException(); }
        bool IHidDevice.ReadFeatureData(out byte[] data, byte reportId) { throw new NotSupportedException(); }
        void IHidDevice.Write(byte[] data, WriteCallback callback) { throw new NotSupportedException(); }
        bool IHidDevice.Write(byte[] data) { throw new NotSupportedException(); }
        void IHidDevice.Write(byte[] data, WriteCallback callback, int timeout) { throw new NotSupportedException(); }
        void IHidDevice.WriteReport(HidReport report, WriteCallback callback) { throw new NotSupportedException(); }
        bool IHidDevice.WriteReport(HidReport report) { throw new NotSupportedException(); }
        bool IHidDevice.WriteReport(HidReport report, int timeout) { throw new NotSupportedException(); }
        void IHidDevice.WriteReport(HidReport report, WriteCallback callback, int timeout) { throw new NotSupportedException(); }
        HidReport IHidDevice.CreateReport() { throw new NotSupportedException(); }
        bool IHidDevice.WriteFeatureData(byte[] data) { throw new NotSupportedException(); }
        #endregion
    }
}
