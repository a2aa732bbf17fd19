// Stand-in for the Windows Runtime HID API (Windows.Devices.HumanInterfaceDevice) that HIDTool calls, and the
// simulated HID device behind it: the real API runs only on Windows, and no device is attached here.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Devices.HumanInterfaceDevice
{
    public class HidInputReport
    {
        public IBuffer Data { get; internal set; }
    }

    public class HidOutputReport
    {
        public IBuffer Data { get; internal set; }
    }

    public class HidInputReportReceivedEventArgs
    {
        public HidInputReport Report { get; internal set; }
    }

    public class HidDevice
    {
        // The one device present, and what it answers.
        private const ushort VendorId = 0x1111, ProductId = 0x2222, UsagePage = 0x3333, UsageId = 0x4444;
        private const uint FirmwareVersion = 0x12345678;
        private const string SerialNumber = "HT0123456789";
        private const int ReportLength = 64;
        private static readonly string ColorFile = Path.Combine(Path.GetTempPath(), "HIDTool-simulated-device-color");
        internal static readonly string DeviceId = GetDeviceSelector(UsagePage, UsageId, VendorId, ProductId);
        private static readonly HidDevice Device = new HidDevice();

        public event Action<HidDevice, HidInputReportReceivedEventArgs> InputReportReceived;

        // Set to simulate the device being unplugged: sending an output report then fails.
        public bool Unplugged { get; set; }

        public static string GetDeviceSelector(ushort usagePage, ushort usageId, ushort vendorId, ushort productId)
        {
            return string.Format("HID\\VID_{0:X4}&PID_{1:X4}&UP_{2:X4}&U_{3:X4}", vendorId, productId, usagePage, usageId);
        }

        /// <summary>
        /// The access mode is ignored here, while Windows opens the device with the mode asked for.
        /// </summary>
        public static Task<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            return Task.FromResult(deviceId == DeviceId ? Device : null);
        }

        public HidOutputReport CreateOutputReport(ushort reportId)
        {
            // This stub's report is fixed at 64 bytes; Windows sizes it from the device's report
            // descriptor.
            var data = new byte[ReportLength];
            data[0] = (byte)reportId;
            return new HidOutputReport { Data = new Buffer(data) };
        }

        // Output report: report id, mode, command, size (0x6A: two bytes little-endian, else one), payload.
        // The answer has the same form, padded like the output report to ReportLength bytes.
        public Task SendOutputReportAsync(HidOutputReport report)
        {
            if (Unplugged)
            {
                return Task.FromException(new IOException("The device is not connected."));
            }

            var data = ((Buffer)report.Data).Bytes;
            var sizeLength = data[1] == 0x6A ? 2 : 1;
            var size = sizeLength == 2 ? BitConverter.ToUInt16(data, 3) : data[3];
            var payload = data.Skip(3 + sizeLength).Take(size).ToArray();
            var value = Answer(data[2], payload);
            if (value != null)
            {
                var answer = payload.Concat(value).ToArray();
                var sizeBytes = BitConverter.GetBytes((ushort)answer.Length).Take(sizeLength);
                var reply = new byte[] { data[0], data[1], data[2] }.Concat(sizeBytes).Concat(answer).Concat(new byte[ReportLength]).Take(ReportLength).ToArray();
                Task.Run(() => SendInputReport(reply));
            }

            return Task.CompletedTask;
        }

        // The value that follows the echoed payload, or null for a command the device does not know.
        private static byte[] Answer(byte command, byte[] payload)
        {
            switch (payload.Length > 0 ? command << 8 | payload[0] : -1)
            {
                case 0x4901:
                    File.WriteAllBytes(ColorFile, payload.Skip(1).Take(3).ToArray());
                    return new byte[0];
                case 0x4900:
                    return File.Exists(ColorFile) ? File.ReadAllBytes(ColorFile) : new byte[3];
                case 0x0901:
                    return BitConverter.GetBytes(FirmwareVersion);
                case 0x0903:
                    return Encoding.ASCII.GetBytes(SerialNumber);
                default:
                    return null;
            }
        }

        // The device sends an input report: its answers, or a report of its own.
        public void SendInputReport(byte[] data)
        {
            var handler = InputReportReceived;
            if (handler != null)
            {
                handler(this, new HidInputReportReceivedEventArgs { Report = new HidInputReport { Data = new Buffer(data) } });
            }
        }
    }
}
