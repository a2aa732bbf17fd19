// Stand-in for the Windows Runtime API (Windows.Storage, Windows.Storage.Streams) that HIDTool calls,
// beside the simulated HID device in HumanInterfaceDevice.cs; the real API runs only on Windows.
using System;
using System.Collections.Generic;

namespace Windows.Storage
{
    /// <summary>
    /// The Windows FileAccessMode has both Read and ReadWrite; this stub defines only ReadWrite,
    /// with value 0 rather than 1.
    /// </summary>
    public enum FileAccessMode
    {
        ReadWrite
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }

        void CopyTo(IBuffer destination);
    }

    internal class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }

        public void CopyTo(IBuffer destination)
        {
            Array.Copy(Bytes, ((Buffer)destination).Bytes, Bytes.Length);
        }
    }

    public class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((Buffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }

    public class DataWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        public void WriteByte(byte value)
        {
            bytes.Add(value);
        }

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}
