// Stand-in for FishNet's serializers: a broadcast's fields go through these, little-endian, as the
// delegates registered with GenericWriter/GenericReader write and read them. Not FishNet.
using System;
using System.IO;
using System.Text;

namespace FishNet.Serializing
{
    public class Writer
    {
        // BinaryWriter is little-endian on every platform, which is the wire format.
        private readonly BinaryWriter _out = new BinaryWriter(new MemoryStream());

        public void WriteInt32(int value) => _out.Write(value);
        public void WriteUInt64(ulong value) => _out.Write(value);
        public void WriteUInt8Unpacked(byte value) => _out.Write(value);
        public void WriteBoolean(bool value) => _out.Write(value);
        public void WriteSingle(float value) => _out.Write(value);

        // An int32 byte count, then UTF-8; null is written as -1 so it reads back as null.
        public void WriteString(string value)
        {
            if (value == null)
            {
                _out.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            _out.Write(bytes.Length);
            _out.Write(bytes);
        }

        internal byte[] ToArray()
        {
            _out.Flush();
            return ((MemoryStream)_out.BaseStream).ToArray();
        }
    }

    public class Reader
    {
        private readonly BinaryReader _in;

        public Reader() : this(Array.Empty<byte>(), 0)
        {
        }

        internal Reader(byte[] data, int offset)
        {
            _in = new BinaryReader(new MemoryStream(data, offset, data.Length - offset));
        }

        public int Remaining => (int)(_in.BaseStream.Length - _in.BaseStream.Position);

        // Reading past the end throws EndOfStreamException; the transport drops such a packet.
        public int ReadInt32() => _in.ReadInt32();
        public ulong ReadUInt64() => _in.ReadUInt64();
        public byte ReadUInt8Unpacked() => _in.ReadByte();
        public bool ReadBoolean() => _in.ReadBoolean();
        public float ReadSingle() => _in.ReadSingle();

        public string ReadStringAllocated()
        {
            int length = ReadInt32();
            if (length < 0) return null;
            if (length > Remaining) throw new EndOfStreamException("String longer than the packet.");
            return Encoding.UTF8.GetString(_in.ReadBytes(length));
        }

        public void Skip(int value)
        {
            _in.BaseStream.Position += Math.Min(Math.Max(value, 0), Remaining);
        }
    }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> write) { Write = write; }
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> read) { Read = read; }
    }
}
