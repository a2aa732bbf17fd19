/*
 * Command-line front end that opens a HID device from six hexadecimal arguments and then runs each
 * further argument as a query against it. The protocol argument picks the 0x5A or 0x6A table of
 * named requests, and a color argument reads or sets a colour with 0x6A frames whatever that
 * choice. Each request goes through HIDDevice.SendData and blocks on its result, and a failure on
 * one argument is printed without stopping the rest.
 */
using HIDTool.HIDDevices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HIDTool
{
    class Program
    {

        /// <summary>
        /// Frames are protocol, command 0x09, a one-byte length and then the payload; the first
        /// payload byte also forms the reply key.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Commands5A = new Dictionary<string, byte[]>
        {
            { "FWVer", new byte[] { 0x5A, 0x09, 0x02, 0x01, 0x00} },
            { "Serial", new byte[] { 0x5A, 0x09, 0x01, 0x03 } },
        };

        /// <summary>
        /// Same requests in 0x6A framing, with a two-byte length before the payload.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Commands6A = new Dictionary<string, byte[]>
        {
            { "FWVer", new byte[] { 0x6A, 0x09, 0x02, 0x00, 0x01, 0x00} },
            { "Serial", new byte[] { 0x6A, 0x09, 0x01, 0x00, 0x03 } },
        };

        static void Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("HIDTool.exe VID PID UsagePage UsageId ReportId Protocol");
                Console.WriteLine("Eg. HIDTool.exe 0x1111 0x2222 0x3333 0x4444 0x5555 0x6A");
                return;
            }

            // Convert.ToUInt32 with base 16 accepts an optional 0x prefix, and the casts below
            // keep only the low bits, so ReportId 0x5555 becomes 0x55.
            UInt32 vid = Convert.ToUInt32(args[0], 16);
            UInt32 pid = Convert.ToUInt32(args[1], 16);
            UInt32 usagePage = Convert.ToUInt32(args[2], 16);
            UInt32 usageId = Convert.ToUInt32(args[3], 16);
            UInt32 reportId = Convert.ToUInt32(args[4], 16);
            UInt32 protocol = Convert.ToUInt32(args[5], 16);


            var hidDevice = new HIDDevice();
            if (!hidDevice.Open((UInt16)usagePage, (UInt16)usageId, (byte)reportId, (UInt16)vid, (UInt16)pid).GetAwaiter().GetResult())
            {
                Console.WriteLine("Hid device not found");
                return;
            }

            // Any protocol other than 0x5A or 0x6A leaves this empty, so only color arguments have
            // an effect.
            var commands = new Dictionary<string, byte[]>();

            if (protocol == 0x5A)
            {
                commands = Commands5A;
            }

            if (protocol == 0x6A)
            {
                commands = Commands6A;
            }

            if (args.Length > 6)
            {
                for (int i = 6; i < args.Length; i++)
                {
                    if (args[i].StartsWith("color"))
                    {
                        // A bare color argument reads. Any longer one is treated as a set, with
                        // the text after the last '=' (or the whole argument if it has none)
                        // parsed as hex.
                        if (args[i].Length == 5)
                        {

                            try
                            {
                                // Read request: protocol 0x6A, command 0x49, length 1, payload
                                // 0x00, giving the reply key {0x49,0x00}.
                                var cmd = new byte[] { 0x6A, 0x49, 0x01, 0x00, 0x00 };
                                var output = hidDevice.SendData(cmd).GetAwaiter().GetResult();
                                // Reply bytes 5 to 7 follow the four header bytes and the first
                                // payload byte. With 0xFF appended they read as a little-endian
                                // Int32, so 11 22 33 becomes 0xFF332211, which is also returned as
                                // the exit code.
                                var color = BitConverter.ToInt32(output.Skip(5).Take(3).Concat(new byte[] { 0xFF }).ToArray(), 0);
                                Console.WriteLine(string.Format("Get Color: 0x{0:X8}", color));
                                Environment.ExitCode = color;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Get Color: " + ex.Message);
                            }
                        }
                        else
                        {
                            try
                            {
                                var color = Convert.ToUInt32(args[i].Split('=').Last(), 16);
                                Console.WriteLine("Set Color 0x{0:X6}", color);
                                // On a little-endian host 0xFF8000 gives the bytes 00 80 FF 00, so
                                // the payload after the 0x01 byte is FF 80 00, most significant
                                // first.
                                var colorBytes = BitConverter.GetBytes(color);

                                var cmd = new byte[] { 0x6A, 0x49, 0x04, 0x00, 0x01, 0x00, 0x00, 0x00 };
                                cmd[5] = colorBytes[2];
                                cmd[6] = colorBytes[1];
                                cmd[7] = colorBytes[0];

                                hidDevice.SendData(cmd).GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Set Color: " + ex.Message);
                            }
                        }
                    }
                    else if (commands.ContainsKey(args[i]))
                    {
                        try
                        {
                            var cmd = commands[args[i]];
                            // The reply is cut by the request's length. For the 0x5A FWVer request
                            // that drops the 3-byte header and 2 payload bytes and leaves the
                            // value, and FWVer needs at least 4 bytes left.
                            var value = hidDevice.SendData(cmd).GetAwaiter().GetResult().Skip(cmd.Length).ToArray();
                            var text = args[i] == "FWVer" ? FirmwareModuleVersionConverter(BitConverter.ToUInt32(value, 0)) : Encoding.ASCII.GetString(value);
                            Console.WriteLine(string.Format("{0}: {1}", args[i], text));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(args[i] + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks fields from the low bit upward: bits 0-2, 3-4, 5-9, 10-14, 15-18, 19-22 (plus
        /// 16), 23-28 and 29-31. With those fields set from the top down to 1, 2, 3, 4, 5, 6, 1, 2,
        /// the result is "1.2.190405.0612".
        /// </summary>
        private static string FirmwareModuleVersionConverter(UInt32 hex)
        {
            UInt32 Bit25_27 = hex & 0x07;
            UInt32 Bit23_24 = (hex >> 3) & 0x03;
            UInt32 Bit18_22 = (hex >> 5) & 0x1F;
            UInt32 Bit13_17 = (hex >> 10) & 0x1F;
            UInt32 Bit9_12 = (hex >> 15) & 0x0F;
            UInt32 Bit5_8 = ((hex >> 19) & 0x0F) + 0x10;
            UInt32 Bit0_4 = (hex >> 23) & 0x3F;
            UInt32 Bit29_31 = (hex >> 29) & 0x07;

            return string.Format("{0}.{1}.{2:D2}{3:D2}{4:D2}.{5:D2}{6}{7}", Bit29_31, Bit0_4, Bit5_8, Bit9_12, Bit13_17, Bit18_22, Bit23_24, Bit25_27);
        }
    }
}
