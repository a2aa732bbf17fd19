// Stand-in for the Windows Runtime API (Windows.Devices.Enumeration) that HIDTool calls: it finds
// only the simulated HID device of HumanInterfaceDevice.cs; the real API runs only on Windows.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.HumanInterfaceDevice;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
        {
            var devices = new List<DeviceInformation>();
            // This stub matches the exact text; Windows parses selectors as queries.
            if (selector == HidDevice.DeviceId)
            {
                devices.Add(new DeviceInformation { Id = selector });
            }

            return Task.FromResult<IReadOnlyList<DeviceInformation>>(devices);
        }
    }
}
