/*
 * Runs the HIDTool program's entry point with chosen arguments and checks its console lines, and
 * drives the HIDDevice class directly against the stub device. The arguments 0x1111, 0x2222,
 * 0x3333 and 0x4444 match the single simulated device, and other IDs find nothing. All tests share
 * Console.Out, Environment.ExitCode, that one static device and its stored color, so they run one
 * at a time.
 */
using HIDTool.HIDDevices;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

// The tests share the one simulated device and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HIDTool.Tests
{
    public class ProgramTests
    {
        private static string[] Run(params string[] args)
        {
            // The old writer is restored in finally, so a run that throws does not leave later
            // tests writing into this StringWriter.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(HIDDevice).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                // Resetting the exit code stops one run's failure code from staying on the test
                // host process.
                Environment.ExitCode = 0;
            }

            // Empty entries are dropped, so blank lines never take a slot in the arrays the tests
            // compare.
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        private static async Task<HIDDevice> Open()
        {
            var hidDevice = new HIDDevice();
            Assert.True(await hidDevice.Open(0x3333, 0x4444, 0x55, 0x1111, 0x2222));
            return hidDevice;
        }

        private static async Task<HidDevice> Device()
        {
            // This gives the same static stub instance that HIDDevice opened, so Unplugged and
            // SendInputReport act on the device under test.
            var devices = await DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(0x3333, 0x4444, 0x1111, 0x2222));
            return await HidDevice.FromIdAsync(devices[0].Id, Windows.Storage.FileAccessMode.ReadWrite);
        }

        [Fact]
        public void FewerThanSixArgumentsPrintUsage()
        {
            Assert.Equal("HIDTool.exe VID PID UsagePage UsageId ReportId Protocol", Run("0x1111", "0x2222").First());
        }

        [Fact]
        public void OtherIdsFindNoDevice()
        {
            Assert.Equal(new[] { "Hid device not found" }, Run("0x9999", "0x2222", "0x3333", "0x4444", "0x55", "0x6A", "color"));
        }

        [Fact]
        public void SetColorIsReadBackAndABadColorDoesNotStopTheNextArgument()
        {
            var output = Run("0x1111", "0x2222", "0x3333", "0x4444", "0x55", "0x6A", "color=XYZ", "color=FF8800", "color", "color=123456", "color");

            Assert.StartsWith("Set Color: ", output[0]);
            // Get Color prints the three stored bytes in reverse order behind FF, so FF8800 reads
            // back as 0xFF0088FF.
            Assert.Equal(new[] { "Set Color 0xFF8800", "Get Color: 0xFF0088FF", "Set Color 0x123456", "Get Color: 0xFF563412" }, output.Skip(1));
        }

        [Theory]
        [InlineData("0x5A")]
        [InlineData("0x6A")]
        public void NamedCommandsPrintFirmwareVersionAndSerial(string protocol)
        {
            // The stub reads a one-byte size field for 0x5A and a two-byte little-endian one for
            // 0x6A, and both must give the same output.
            var output = Run("0x1111", "0x2222", "0x3333", "0x4444", "0x55", protocol, "FWVer", "Serial");

            Assert.Equal(new[] { "FWVer: 0.36.220821.1930", "Serial: HT0123456789" }, output);
        }

        [Fact]
        public async Task UnpromptedReportIsKeptUntilCleared()
        {
            var hidDevice = await Open();
            var device = await Device();

            // The leading 0x55 is the report id, which WaitAndGetCallback leaves out of the bytes
            // it returns.
            device.SendInputReport(new byte[] { 0x55, 0x6A, 0x30, 0x01, 0x00, 0x07 });
            Assert.Equal(new byte[] { 0x6A, 0x30, 0x01, 0x00, 0x07 }, await hidDevice.WaitAndGetCallback(0));

            hidDevice.ClearCallback();
            Assert.Empty(await hidDevice.WaitAndGetCallback(0));
        }

        [Fact]
        public async Task UnansweredOrUnsentCommandDoesNotStopTheNextCommand()
        {
            var hidDevice = await Open();
            var device = await Device();
            var getColor = new byte[] { 0x6A, 0x49, 0x01, 0x00, 0x00 };

            // The stub has no answer for command 0x7F, so no reply arrives and the wait times out.
            await Assert.ThrowsAsync<TimeoutException>(() => hidDevice.SendData(new byte[] { 0x5A, 0x7F, 0x01, 0x00 }));
            device.Unplugged = true;
            await Assert.ThrowsAsync<IOException>(() => hidDevice.SendData(getColor));
            device.Unplugged = false;
            // WaitAsync turns a hang into a test failure after five seconds.
            var answer = await hidDevice.SendData(getColor).WaitAsync(TimeSpan.FromSeconds(5));

            // Only the mode, command, two-byte size 4 and echoed 0x00 are checked, since the three
            // color bytes depend on what earlier tests stored.
            Assert.Equal(new byte[] { 0x6A, 0x49, 0x04, 0x00, 0x00 }, answer.Take(5));
        }
    }
}
