using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidLibrary;
using UtilsLib;
using static UtilsLib.StringUtils;
using WpfLib;

namespace AppLib.Lib.Comm
{
    /// <summary>
    /// IIC HID device implementation, provide extension to common reports for auto decoding
    /// </summary>
    public class CommHid : ICommProvider, IConnectable, IDisposable
    {
        /// <summary>
        /// Wrapped HID device
        /// </summary>
        private HidDevice hidDevice;
        /// <summary>
        /// Configuration parameter list
        /// </summary>
        private ConfigParams configParams;
        /// <summary>
        /// Asynchronnous queue
        /// </summary>
        private Queue<HidDeviceData> asyncResultQueue;
        /// <summary>
        /// Optinal encoder instance
        /// </summary>
        private IHidReportEncoder encoder;

        /// <summary>
        /// Provider channel name
        /// </summary>
        public const string PROVIDER_NAME = "HID_DEVICE";
        /// <summary>
        /// Constructor
        /// </summary>
        public CommHid()
        {
            Timeouts = new CommTimeout
            {
                CharcterTime = 0.00001,
                ConnectTimeout = 1.0,
                InitTimeout = 1.0,
                MaxSpace = 1.00,
                TotalTimeout = 1.0
            };
            // Runs after the static constructor, so asyncEnabled already holds the configured
            // value; a null queue later selects the synchronous path.
            if(asyncEnabled)
            {
                asyncResultQueue = new Queue<HidDeviceData>();
            }

        }
        /// <summary>
        /// Get/set timeouts
        /// </summary>
        public CommTimeout Timeouts { get; set; }
        /// <summary>
        /// Itreface defined by ICommProvider
        /// </summary>
        public ICommProvider Interface { get { return this; } }
        /// <summary>
        /// Number of receved bytes
        /// </summary>
        public int Ready { get { return 0; } }

        /// <summary>
        /// Encoders keyed by the combined vendor and product ID (VID in the high 16 bits, PID in
        /// the low 16 bits), shared by all instances.
        /// </summary>
        private static Dictionary<int, IHidReportEncoder> registeredEncoders = new Dictionary<int,IHidReportEncoder>();
        /// <summary>
        /// Fallback encoder used for any device whose ID has no registered entry.
        /// </summary>
        private static IHidReportEncoder defaultEncoder = new MSP430ReportEncoder();

        /// <summary>
        /// Static fields are initialized before this body runs, so defaultEncoder already exists
        /// when it is registered here.
        /// </summary>
        static CommHid()
        {
            registeredEncoders.Add(MSP430ReportEncoder.VID_PID, defaultEncoder);
            // Read once per process; every instance created afterwards sees the same setting.
            asyncEnabled = Config.Setting("Hid.AsyncEnabled", true);
        }
        /// <summary>
        /// Get report encoder
        /// </summary>
        private IHidReportEncoder ReportEncoder
        {
            get
            {
                IHidReportEncoder enc = null;
                // An explicitly set encoder wins over the lookup by device ID.
                if (encoder != null)
                {
                    enc = encoder;
                }
                else
                {
                    if (hidDevice != null)
                    {
                        // Example: VID 0x2047 and PID 0x301 give 0x20470301, which is
                        // MSP430ReportEncoder.VID_PID.
                        int vid_pid = hidDevice.Attributes.VendorId << 16 | hidDevice.Attributes.ProductId;
                        if (registeredEncoders.ContainsKey(vid_pid)) enc = registeredEncoders[vid_pid];
                    }
                    // With no device or no registered match, the default encoder is returned, so
                    // this getter never yields null.
                    if (enc == null) enc = defaultEncoder;
                }
                return enc;
            }
        }
        /// <summary>
        /// True, if connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return hidDevice?.IsOpen ?? false;
            }
        }
        /// <summary>
        /// Close
        /// </summary>
        /// <returns>True, if OK</returns>
        public bool Close()
        {
            bool result = false;
            try
            {
                if (hidDevice?.IsOpen ?? false)
                {
                    hidDevice.CloseDevice();
                    result = true;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return result;
        }
        /// <summary>
        /// True, if communication will be logged
        /// </summary>
        private bool commLog = false;
        /// <summary>
        /// Connect after setting device
        /// </summary>
        private void connectInternal()
        {
            if (Communication.CanLog(this))
            {
                commLog = true;
            }
            // Queue presence decides the open mode: overlapped I/O is required for the callback
            // read chain started next.
            if (asyncResultQueue != null)
            {
                hidDevice.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
                // Starts the first asynchronous read; readCallback re-arms the next read after
                // each completed one.
                hidDevice.Read(readCallback);
            } else
            {
                hidDevice.OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
            }
        }
        /// <summary>
        /// Connect according SetParams
        /// </summary>
        /// <returns>True, if connected</returns>
        public bool Connect()
        {
            bool result = false;
            try
            {
                if(hidDevice!=null)
                {
                    // Reconnecting an already chosen device skips enumeration, even if the
                    // parameters have changed since.
                    if (!hidDevice.IsOpen) connectInternal();
                    result = true;
                } else  if(configParams!=null)
                {
                    List<HidExtendedInfo> devInfo = new List<HidExtendedInfo>();
                    HidExtendedInfo info = new HidExtendedInfo();
                    configParams.Get("VID", ref info.VendorId);
                    configParams.Get("PID", ref info.ProductId);
                    configParams.Get("Manufacturer", ref info.Manufacturer);
                    configParams.Get("Product", ref info.Product);
                    configParams.Get("SerialNumber", ref info.SerialNumber);
                    devInfo.Add(info);
                    // Names are matched only when at least one of manufacturer, product or serial
                    // number was configured; otherwise VID and PID alone select the device.
                    HidExtendedInfo[] enm_result = HidExtendedInfo.Enumerate(devInfo, info.Manufacturer!=null || info.Product!=null || info.SerialNumber!=null).ToArray();
                    if(enm_result.Length>0)
                    {
                        // With several matches, the first enumerated device is taken.
                        hidDevice = enm_result[0].Device;
                        connectInternal();
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                // The error is logged and then rethrown, so callers see the exception rather than
                // a false result.
                throw;
            }
            return result;
        }
        /// <summary>
        /// Disconnect
        /// </summary>
        /// <returns>True if OK</returns>
        public bool Disconnect()
        {
            return Close();
        }
        /// <summary>
        /// Purge function - nothing to do
        /// </summary>
        /// <param name="mode">Nuot used</param>
        public void Purge(PurgeMode mode)
        {
        }
        /// <summary>
        /// Receive from async
        /// </summary>
        /// <param name="timeout">Receive timout</param>
        /// <returns>Received bytes</returns>
        public byte[] Receive(double timeout)
        {
            if (hidDevice?.IsOpen ?? false)
            {
                if (asyncResultQueue != null)
                {
                    lock (asyncResultQueue)
                    {
                        HidDeviceData res = null;
                        // Data queued before the call is returned at once without waiting.
                        if (asyncResultQueue.Count > 0) res = asyncResultQueue.Dequeue();
                        if (res == null)
                        {
                            // Wait releases the lock so readCallback can enqueue; after a timeout
                            // the queue may still be empty and an empty array is returned.
                            Monitor.Wait(asyncResultQueue, CommTimeout.TimeoutToMs(timeout));
                            if (asyncResultQueue.Count > 0) res = asyncResultQueue.Dequeue();
                        }
                        // Reports with a failed read status are dropped and reported as an empty
                        // result.
                        if (res != null && res.Status == HidDeviceData.ReadStatus.Success)
                        {
                            byte[] data = ReportEncoder.Decode(hidDevice, res.Data);
                            ByteBuffer rb = new ByteBuffer(data, true);
                            if (commLog) Log.Write(LogType.COMM_RX, rb.ToString());
                            return data;
                        }
                    }
                } else
                {
                    HidDeviceData res = hidDevice.Read(CommTimeout.TimeoutToMs(timeout));
                    if (res.Status == HidDeviceData.ReadStatus.Success)
                    {
                        return ReportEncoder.Decode(hidDevice, res.Data);
                    }
                }
            }
            // Disconnected or unsuccessful reads give an empty array, never null.
            return new byte[0];
        }
        /// <summary>
        /// Set async receive callback
        /// </summary>
        /// <param name="data">Received data</param>
        private void readCallback(HidDeviceData data)
        {
            // After Close, Disconnect or Dispose, incoming data is ignored and the read chain stops
            // until connectInternal starts it again. The field is read once, as Dispose may clear it.
            HidDevice device = hidDevice;
            if(device?.IsOpen ?? false)
            {
                lock(asyncResultQueue)
                {
                    int items = asyncResultQueue.Count();
                    asyncResultQueue.Enqueue(data);
                    // Pulse only on the empty-to-non-empty transition, since a waiter exists only
                    // when the queue was empty.
                    if(items==0) Monitor.Pulse(asyncResultQueue);
                    device.Read(readCallback);
                }
            }
        }
        /// <summary>
        /// Async is not supported - please use direct call readCallback
        /// </summary>
        /// <param name="handler">Handler</param>
        /// <param name="state">State parameter</param>
        public void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, object state)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Set communition provider parameters
        /// </summary>
        /// <param name="cfg_par">Parameters</param>
        /// <returns>True if OK</returns>
        public bool SetParameters(ConfigParams cfg_par)
        {
            configParams = cfg_par;
            return true;
        }
        /// <summary>
        /// Synchronous transmit
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="size">Transmited size</param>
        /// <param name="timeout">Transmit timeout</param>
        public void Transmit(byte[] buffer, int size, double timeout)
        {
            if (hidDevice?.IsOpen ?? false)
            {
                int offset = 0;
                // Each Encode call must reduce size, or set it to zero, or this loop never ends.
                while (size > 0)
                {
                    byte[] res = ReportEncoder.Encode(hidDevice, buffer, ref offset, ref size);
                    if (res.Length > 0)
                    {
                        hidDevice.Write(res, CommTimeout.TimeoutToMs(timeout));
                        if (commLog)
                        {
                            Log.Write(LogType.COMM_TX, StringUtils.ToHexadecimalString(res, ' ', 256));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flag, that provider supports async reseive tunneling
        /// </summary>
        public bool AsyncReceiveSupport { get { return false; } }


        /// <summary>
        /// Async enabled - on damaged (MSP430 over LLUSB) devices is sometimes problem
        /// </summary>
        static private bool asyncEnabled;
        /// <summary>
        /// Flag, that provider supports async reseive tunneling
        /// </summary>
        public bool AsyncReceive { get; set; }
        /// <summary>
        /// Become log names
        /// </summary>
        public string[] LogNames { get { return new string[] { "HID" }; } }
        /// <summary>
        /// Disposel pattern
        /// </summary>
        public void Dispose()
        {
            Close();
            hidDevice = null;
        }
    }

    /// <summary>
    /// MSP430 HID device - reaport encoder
    /// </summary>
    public class MSP430ReportEncoder : IHidReportEncoder
    {
        /// <summary>
        /// Only devices is accepted
        /// </summary>
        public const int DATA_REPORT = 63;
        /// <summary>
        /// MSP430 PID
        /// </summary>
        public const int PID = 0x301;
        /// <summary>
        /// MSP430 VID
        /// </summary>
        public const int VID = 0x2047;
        /// <summary>
        /// VID_PID
        /// </summary>
        public const int VID_PID = VID << 16 | PID;
        /// <summary>
        /// Decode IIC
        /// </summary>
        /// <param name="device">HID device</param>
        /// <param name="data">Data buffer</param>
        /// <returns>Data block</returns>
        public byte[] Decode(HidDevice device, byte[] data)
        {
            // Byte 0 is the report ID and byte 1 the payload length; the length must fit after the
            // two header bytes. Example: a 64-byte report with length 10 yields bytes 2..11.
            if (data.Length >= 3 && data[1] <= data.Length - 2) return UtilsLib.Lib.SubArray(data, 2, data[1]);
            return new byte[0];
        }
        /// <summary>
        /// Encode IIC network block
        /// </summary>
        /// <param name="device">HID device</param>
        /// <param name="data">Data buffer</param>
        /// <param name="offset">Current work offset</param>
        /// <param name="length">Frame remain length</param>
        /// <returns>Encoded block</returns>
        public byte[] Encode(HidDevice device, byte[] data, ref int offset, ref int length)
        {
            byte[] res;
            // One report carries at most the device's output report length less the two header
            // bytes. Example: 100 bytes with a length of 64 give chunks of 62 and 38.
            int s = Math.Min(length, device.Capabilities.OutputReportByteLength - 2);
            if (s <= 0)
            {
                res = new byte[0];
                // Zeroing the remaining length ends the caller's transmit loop when nothing can be
                // encoded.
                length = 0;
            } else
            {
                res = new byte[2 + s];
                res[0] = DATA_REPORT;
                // The length fits in one byte only while the output report length stays at or
                // below 255.
                res[1] = (byte)s;
                Array.Copy(data, offset, res, 2, s);
                offset += s;
                length -= s;
            }
            return res;
        }
    }
}
