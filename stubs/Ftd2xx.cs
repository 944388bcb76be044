// Stand-in for FTDI's managed D2XX driver wrapper (FTD2XX_NET.FTDI). No USB here: the devices are
// the ones a test attaches with FTDI.Attach(...). An attached device records every
// write and serves reads from a byte queue, which the test fills with QueueRead(...) or through the
// device's Reply function (called with each write; its result is queued for reading). It knows
// nothing of the library's protocol.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            /// <summary>
            /// FT_INVALID_PARAMETER is 5 in this stub, unlike the D2XX driver, whose status list
            /// puts FT_INSUFFICIENT_RESOURCES at 5 and FT_INVALID_PARAMETER at 6 and goes on with
            /// further codes, so a status cast to or from a number does not match the driver's.
            /// </summary>
            FT_INVALID_PARAMETER,
            FT_SUCCESS = FT_OK,
        }

        /// <summary>
        /// Only three device types, numbered 0 to 2, unlike FTDI's wrapper, which lists many more
        /// types and numbers FT_DEVICE_UNKNOWN and FT_DEVICE_232R differently, so cast values do
        /// not match the driver's.
        /// </summary>
        public enum FT_DEVICE { FT_DEVICE_UNKNOWN, FT_DEVICE_232R, FT_DEVICE_4222H_0 }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags { get; set; }
            public FT_DEVICE Type { get; set; }
            public uint ID { get; set; }
            public uint LocId { get; set; }
            public string SerialNumber { get; set; }
            public string Description { get; set; }
        }

        public static class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_RTS_CTS = 0x0100;
            public const ushort FT_FLOW_XON_XOFF = 0x0400;
        }

        public static class FT_PURGE
        {
            public const uint FT_PURGE_RX = 1;
            public const uint FT_PURGE_TX = 2;
        }

        // Driver, library and DLL version the stand-in reports.
        public const uint StandInVersion = 0x00010000;

        // One attached device: what the library wrote, what it will read, its GPIO levels.
        public sealed class AttachedDevice
        {
            private readonly object _sync = new object();
            private readonly List<byte[]> _writes = new List<byte[]>();
            private readonly Queue<byte> _reads = new Queue<byte>();
            private readonly Dictionary<int, bool> _gpio = new Dictionary<int, bool>();

            internal AttachedDevice(string serialNumber, string description, FT_DEVICE type, uint flags, uint id, uint locId, string comPort)
            {
                SerialNumber = serialNumber;
                Description = description;
                Type = type;
                Flags = flags;
                ID = id;
                LocId = locId;
                ComPort = comPort ?? "";
            }

            public string SerialNumber { get; }
            public string Description { get; }
            public FT_DEVICE Type { get; }
            public uint Flags { get; }
            public uint ID { get; }
            public uint LocId { get; }
            public string ComPort { get; }
            public bool IsAttached { get; internal set; } = true;
            public bool IsOpen => Owner != null;

            // Called with each write; a non-null result is queued for reading.
            public Func<byte[], byte[]> Reply { get; set; }

            public IReadOnlyList<byte[]> Writes { get { lock (_sync) return _writes.ToArray(); } }
            public int BytesToRead { get { lock (_sync) return _reads.Count; } }

            public void QueueRead(byte[] bytes)
            {
                lock (_sync)
                    foreach (byte b in bytes)
                        _reads.Enqueue(b);
            }

            public bool GetGpio(int port) { lock (_sync) return _gpio.TryGetValue(port, out bool level) && level; }

            internal FTDI Owner { get; set; }

            internal void SetGpio(int port, bool level) { lock (_sync) _gpio[port] = level; }

            internal void Write(byte[] buffer, int count)
            {
                byte[] written = buffer.Take(count).ToArray();
                lock (_sync)
                    _writes.Add(written);
                byte[] reply = Reply?.Invoke(written);
                if (reply != null)
                    QueueRead(reply);
            }

            internal int Read(byte[] buffer, int count)
            {
                lock (_sync)
                {
                    int n = Math.Min(Math.Min(count, buffer.Length), _reads.Count);
                    for (int i = 0; i < n; i++)
                        buffer[i] = _reads.Dequeue();
                    return n;
                }
            }

            internal void ClearReads() { lock (_sync) _reads.Clear(); }
        }

        private static readonly List<AttachedDevice> Attached = new List<AttachedDevice>();

        public static IReadOnlyList<AttachedDevice> AttachedDevices { get { lock (Attached) return Attached.ToArray(); } }

        public static AttachedDevice Attach(string serialNumber, string description, FT_DEVICE type,
            uint flags = 0, uint id = 0, uint locId = 0, string comPort = "")
        {
            var device = new AttachedDevice(serialNumber, description, type, flags, id, locId, comPort);
            lock (Attached)
                Attached.Add(device);
            return device;
        }

        // Unplugs the device: handles still open on it get FT_IO_ERROR from then on.
        public static void Detach(AttachedDevice device)
        {
            lock (Attached)
                Attached.Remove(device);
            device.IsAttached = false;
            device.ClearReads();
        }

        public static void DetachAll()
        {
            foreach (AttachedDevice device in AttachedDevices)
                Detach(device);
        }

        private AttachedDevice _device;

        public bool IsOpen => _device != null;

        // The opened device, or the status that keeps a call from using it.
        protected FT_STATUS Use(out AttachedDevice device)
        {
            device = _device;
            if (device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            return device.IsAttached ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            // Counts only the devices a test has attached and not yet detached, unlike the real
            // wrapper, which asks the driver for the FTDI devices present on USB; neither needs an
            // open handle.
            devcount = (uint)AttachedDevices.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            IReadOnlyList<AttachedDevice> devices = AttachedDevices;
            if (devicelist == null || devicelist.Length < devices.Count)
                return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < devices.Count; i++)
            {
                AttachedDevice d = devices[i];
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Flags = d.Flags, Type = d.Type, ID = d.ID, LocId = d.LocId,
                    SerialNumber = d.SerialNumber, Description = d.Description,
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            IReadOnlyList<AttachedDevice> devices = AttachedDevices;
            return index < devices.Count ? Open(devices[(int)index]) : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            AttachedDevice device = AttachedDevices.FirstOrDefault(d => d.SerialNumber == serialnumber);
            return device != null ? Open(device) : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        // A device is open on one handle at a time; opening again on this handle releases the old one.
        private FT_STATUS Open(AttachedDevice device)
        {
            lock (device)
            {
                if (device.Owner != null && device.Owner != this)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                if (_device != null && _device != device)
                    Close();
                device.Owner = this;
                _device = device;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Close()
        {
            AttachedDevice device = _device;
            if (device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            lock (device)
                if (device.Owner == this)
                    device.Owner = null;
            _device = null;
            return FT_STATUS.FT_OK;
        }

        // Re-enumerates the port: pending input is lost and the handle is closed.
        public FT_STATUS CyclePort()
        {
            FT_STATUS status = Use(out AttachedDevice device);
            if (status != FT_STATUS.FT_OK)
                return status;
            device.ClearReads();
            return Close();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            FT_STATUS status = Use(out AttachedDevice device);
            if (status != FT_STATUS.FT_OK)
                return status;
            if (dataBuffer == null || numBytesToWrite < 0 || numBytesToWrite > dataBuffer.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            device.Write(dataBuffer, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        // Returns at once with what is queued, up to numBytesToRead.
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            FT_STATUS status = Use(out AttachedDevice device);
            if (status != FT_STATUS.FT_OK)
                return status;
            if (dataBuffer == null)
                return FT_STATUS.FT_INVALID_PARAMETER;
            // Unlike the real Read, which blocks until numBytesToRead bytes have arrived or the
            // read timeout set through SetTimeouts runs out, this one never waits, so a read made
            // before the reply is queued returns fewer bytes, possibly none, still with FT_OK.
            numBytesRead = (uint)device.Read(dataBuffer, (int)Math.Min(numBytesToRead, int.MaxValue));
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            FT_STATUS status = Use(out AttachedDevice device);
            rxQueue = status == FT_STATUS.FT_OK ? (uint)device.BytesToRead : 0;
            return status;
        }

        // Writes reach the device at once, so nothing ever waits to be sent.
        public FT_STATUS GetTxBytesWaiting(ref uint txQueue)
        {
            txQueue = 0;
            return Use(out _);
        }

        public FT_STATUS Purge(uint purgemask)
        {
            FT_STATUS status = Use(out AttachedDevice device);
            if (status == FT_STATUS.FT_OK && (purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                device.ClearReads();
            return status;
        }

        public FT_STATUS GetSerialNumber(ref string SerialNumber)
        {
            FT_STATUS status = Use(out AttachedDevice device);
            SerialNumber = status == FT_STATUS.FT_OK ? device.SerialNumber : "";
            return status;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            FT_STATUS status = Use(out AttachedDevice device);
            ComPortName = status == FT_STATUS.FT_OK ? device.ComPort : "";
            return status;
        }

        public FT_STATUS GetDriverVersion(ref uint DriverVersion)
        {
            FT_STATUS status = Use(out _);
            DriverVersion = status == FT_STATUS.FT_OK ? StandInVersion : 0;
            return status;
        }

        public FT_STATUS GetLibraryVersion(ref uint LibraryVersion)
        {
            LibraryVersion = StandInVersion;
            return FT_STATUS.FT_OK;
        }

        // Port settings: accepted on an open handle; a stand-in has no line to configure.
        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) => Use(out _);
        public FT_STATUS SetLatency(byte Latency) => Use(out _);
        public FT_STATUS SetBaudRate(uint BaudRate) => Use(out _);
        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) => Use(out _);
        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) => Use(out _);
    }
}
