/*
 * Wraps one Windows HID device so that each request sent as an output report is answered by the
 * matching input report. SendData records a key taken from the request, sends it while holding a
 * one-slot semaphore and waits up to three seconds on a TaskCompletionSource. The
 * InputReportReceived handler trims each incoming report, derives a key from it and completes the
 * first pending entry with an equal key. Reports that match no pending entry pile up in a shared
 * buffer, which callers poll with WaitAndGetCallback and reset with ClearCallback. Open must
 * succeed before SendData is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;

namespace HIDTool.HIDDevices
{
    /// <summary>
    /// Pairs the key that a reply must carry with the completion source its sender awaits.
    /// </summary>
    public class HIDCommandInfo
    {
        public byte[] CommandKey { get; set; }
        public TaskCompletionSource<byte[]> TaskCompletionSource { get; set; }
    }

    public class HIDDevice
    {
        HidDevice hidDevice;
        /// <summary>
        /// Pending requests, added by SendData and removed when a matching reply arrives or the
        /// send throws.
        /// </summary>
        private List<HIDCommandInfo> commandInfoList = new List<HIDCommandInfo>();
        /// <summary>
        /// Held from just before a report is sent until TimeoutAfter sees the reply or the timeout,
        /// so only one request is on the wire at a time.
        /// </summary>
        private SemaphoreSlim mutex = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan CALLTIMEOUT = new TimeSpan(0, 0, 3);
        private byte reportId;
        /// <summary>
        /// Concatenation of every trimmed report that matched no pending request.
        /// </summary>
        private byte[] callback = new byte[0];

        public async Task<Boolean> Open(ushort usagePage, ushort usageId, byte reportId, ushort vendorId, ushort productId)
        {
            // Only the first matching device is opened; no match, or a null from FromIdAsync,
            // returns false.
            var hidDevices = await DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(usagePage, usageId, vendorId, productId));
            if (hidDevices.Count > 0)
            {
                this.hidDevice = await HidDevice.FromIdAsync(hidDevices.ElementAt(0).Id, Windows.Storage.FileAccessMode.ReadWrite);
                if (this.hidDevice != null)
                {
                    this.hidDevice.InputReportReceived += HidDevice_InputReportReceived;
                    this.reportId = reportId;
                    return true;
                }
            }

            return false;
        }

        private void HidDevice_InputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
        {
            Thread.Sleep(100);
            var report = args.Report;

            DataReader dataReader = DataReader.FromBuffer(report.Data);
            byte[] data = new byte[report.Data.Length];
            dataReader.ReadBytes(data);
            // data[0] is the report ID and data[1] the protocol byte. A 0x5A frame has a one-byte
            // length at data[3], while any other frame has a two-byte length at data[3..4]. The
            // trimmed frame holds protocol, command, length field and payload, so a 0x5A frame
            // with length 4 keeps 2+1+4 = 7 bytes.
            var sizeLength = data[1] == 0x5A ? 1 : 2;
            ushort size = sizeLength == 1 ? data[3] : BitConverter.ToUInt16(data, 3);
            byte[] result = data.Skip(1).Take(size + 2 + sizeLength).ToArray();
            var commandInfo = GetCommandInfo(result);
            if (commandInfo != null)
            {
                commandInfo.TaskCompletionSource.SetResult(result);
                commandInfoList.Remove(commandInfo);
            }
            else
            {
                callback = callback.Concat(result).ToArray();
            }
        }

        public async Task<byte[]> SendData(byte[] data)
        {
            var message = new DataWriter();
            message.WriteByte(reportId);
            message.WriteBytes(data);

            var report = hidDevice.CreateOutputReport(reportId);
            message.DetachBuffer().CopyTo(report.Data);

            var commandInfo = PrepareCommandInfo(data);
            commandInfoList.Add(commandInfo);

            await mutex.WaitAsync();
            try
            {
                await hidDevice.SendOutputReportAsync(report);
            }
            catch
            {
                commandInfoList.Remove(commandInfo);
                mutex.Release();
                throw;
            }

            // TimeoutAfter releases the semaphore on both outcomes, and a timeout surfaces as a
            // TimeoutException.
            var result = await TimeoutAfter(commandInfo.TaskCompletionSource.Task, CALLTIMEOUT);

            await Task.Delay(500);

            return result;
        }

        private async Task<TResult> TimeoutAfter<TResult>(Task<TResult> task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    mutex.Release();
                    return await task;
                }
                mutex.Release();
                throw new TimeoutException("The operation has timed out.");
            }
        }

        /// <summary>
        /// The key is the command byte data[1], plus the first payload byte when the request is
        /// long enough: data[3] after the one-byte length of 0x5A, or data[4] after the two-byte
        /// length of 0x6A. For {0x5A,0x09,0x01,0x03} the key is {0x09,0x03}; other protocols keep
        /// only the command byte.
        /// </summary>
        private HIDCommandInfo PrepareCommandInfo(byte[] data)
        {
            byte mode = data[0];
            byte[] cmdKey = new byte[] { data[1] };
            if (mode == 0x5A)
            {
                if (data.Length >= 4)
                {
                    cmdKey = cmdKey.Concat(new byte[] { data[3] }).ToArray();
                }
            }
            else if (mode == 0x6A)
            {
                if (data.Length >= 5)
                {
                    cmdKey = cmdKey.Concat(new byte[] { data[4] }).ToArray();
                }
            }

            return new HIDCommandInfo
            {
                CommandKey = cmdKey,
                TaskCompletionSource = new TaskCompletionSource<byte[]>()
            };
        }

        /// <summary>
        /// Mirrors PrepareCommandInfo on the trimmed reply, where result[0] is the protocol byte.
        /// Command 0x02 replies are keyed on payload bytes one and three instead, and commands 0x03
        /// and 0x42 on the command byte alone, whatever the protocol. An unknown protocol with any
        /// other command leaves the key empty; since stored keys hold at least one byte, that
        /// report goes to the callback buffer.
        /// </summary>
        private HIDCommandInfo GetCommandInfo(byte[] result)
        {
            byte mode = result[0];
            byte[] cmdKey = new byte[0];
            if (mode == 0x5A)
            {
                cmdKey = new byte[] { result[1], result[3] };
            }

            if (mode == 0x6A)
            {
                cmdKey = new byte[] { result[1], result[4] };
            }
            if (mode == 0x5A && result[1] == 0x02)
            {
                cmdKey = new byte[] { result[3], result[5] };
            }
            else if (mode == 0x6A && result[1] == 0x02)
            {
                cmdKey = new byte[] { result[4], result[6] };
            }
            else if (result[1] == 0x03 || result[1] == 0x42)
            {
                cmdKey = new byte[] { result[1] };
            }
            return commandInfoList.FirstOrDefault(c => c.CommandKey.SequenceEqual(cmdKey));
        }

        /// <summary>
        /// Returns whatever unmatched reports arrived by the end of the delay, without clearing the
        /// buffer.
        /// </summary>
        public async Task<byte[]> WaitAndGetCallback(int waitDuration)
        {
            await Task.Delay(waitDuration);
            return callback;
        }

        public void ClearCallback()
        {
            callback = new byte[0];
        }
    }
}
