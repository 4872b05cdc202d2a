// Stand-in for Windows.Devices.HumanInterfaceDevice and Windows.Devices.SerialCommunication: a HID
// connection and a serial port to a stand-in reader, carrying the bytes both ways.
using System;
using Stubs;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.HumanInterfaceDevice
{
    public sealed class HidInputReport
    {
        internal HidInputReport(byte[] data)
        {
            Data = new ByteBuffer(data);
        }

        public IBuffer Data { get; }
    }

    public sealed class HidInputReportReceivedEventArgs
    {
        internal HidInputReportReceivedEventArgs(HidInputReport report)
        {
            Report = report;
        }

        public HidInputReport Report { get; }
    }

    public sealed class HidOutputReport
    {
        internal HidOutputReport(ushort id)
        {
            Id = id;
            Data = new ByteBuffer(new byte[StandInReader.REPORT_SIZE]);
        }

        public ushort Id { get; }
        public IBuffer Data { get; set; }
    }

    public sealed class HidDevice : IDisposable
    {
        internal const string INTERFACE = "System.Devices.InterfaceClassGuid:=\"{4D1E55B2-F16F-11CF-88CB-001111000030}\"";
        readonly StandInReader reader;

        internal HidDevice(StandInReader reader)
        {
            this.reader = reader;
        }

        public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> InputReportReceived;

        public static string GetDeviceSelector(ushort usagePage, ushort usageId)
        {
            return INTERFACE + " AND System.DeviceInterface.Hid.UsagePage:=" + usagePage + " AND System.DeviceInterface.Hid.UsageId:=" + usageId;
        }

        public static string GetDeviceSelector(ushort usagePage, ushort usageId, ushort vendorId, ushort productId)
        {
            return GetDeviceSelector(usagePage, usageId) + " AND System.DeviceInterface.Hid.VendorId:=" + vendorId + " AND System.DeviceInterface.Hid.ProductId:=" + productId;
        }

        public static IAsyncOperation<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            DeviceInformation device = Bus.byId(deviceId);
            return new AsyncOperation<HidDevice>(device == null ? null : device.reader.open(new HidDevice(device.reader)));
        }

        public HidOutputReport CreateOutputReport(ushort reportId)
        {
            return new HidOutputReport(reportId);
        }

        public IAsyncOperation<uint> SendOutputReportAsync(HidOutputReport outputReport)
        {
            byte[] report = ((ByteBuffer)outputReport.Data).bytes;
            reader.hidOutput(this, report);
            return new AsyncOperation<uint>((uint)report.Length);
        }

        internal void inputReport(byte[] report)
        {
            if (InputReportReceived != null) InputReportReceived(this, new HidInputReportReceivedEventArgs(new HidInputReport(report)));
        }

        public void Dispose()
        {
            reader.close(this);
        }
    }
}

namespace Windows.Devices.SerialCommunication
{
    public enum SerialParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum SerialStopBitCount
    {
        One,
        OnePointFive,
        Two
    }

    public enum SerialHandshake
    {
        None,
        RequestToSend,
        XOnXOff,
        RequestToSendXOnXOff
    }

    public sealed class SerialDevice : IDisposable, IInputStream, IOutputStream
    {
        internal const string INTERFACE = "System.Devices.InterfaceClassGuid:=\"{86E0D1E0-8089-11D0-9CE4-08003E301F73}\"";
        readonly StandInReader reader;

        internal SerialDevice(StandInReader reader)
        {
            this.reader = reader;
            PortName = reader.portName;
        }

        public string PortName { get; }
        public uint BaudRate { get; set; }
        public SerialParity Parity { get; set; }
        public ushort DataBits { get; set; }
        public SerialStopBitCount StopBits { get; set; }
        public SerialHandshake Handshake { get; set; }

        public IInputStream InputStream
        {
            get { return this; }
        }

        public IOutputStream OutputStream
        {
            get { return this; }
        }

        public static string GetDeviceSelector()
        {
            return INTERFACE;
        }

        public static string GetDeviceSelector(string portName)
        {
            return INTERFACE + " AND System.DeviceInterface.Serial.PortName:=\"" + portName + "\"";
        }

        public static IAsyncOperation<SerialDevice> FromIdAsync(string deviceId)
        {
            DeviceInformation device = Bus.byId(deviceId);
            return new AsyncOperation<SerialDevice>(device == null ? null : device.reader.open(new SerialDevice(device.reader)));
        }

        /// <summary>
        /// Waits a short while for the next piece the reader sent; an empty buffer if none came.
        /// </summary>
        IAsyncOperation<IBuffer> IInputStream.ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            return new AsyncOperation<IBuffer>(new ByteBuffer(reader.serialRead(this, (int)count)));
        }

        IAsyncOperation<uint> IOutputStream.WriteAsync(IBuffer buffer)
        {
            byte[] bytes = ((ByteBuffer)buffer).bytes;
            reader.received(bytes);
            return new AsyncOperation<uint>((uint)bytes.Length);
        }

        public void Dispose()
        {
            reader.close(this);
        }
    }
}
