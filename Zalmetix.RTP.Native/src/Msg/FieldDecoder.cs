using System;
using System.IO;
using System.Text;

namespace Zalmetix.RTP.Native.Msg
{
    /// <summary>
    /// Reads and writes one field value of a frame body. Numbers are little endian like the frame
    /// header; a string (UTF-8) or byte array runs to the end of the body, which is why such fields
    /// come last. A field the body no longer holds throws, and the frame leaves it out.
    /// </summary>
    public abstract class FieldDecoder
    {
        public static readonly FieldDecoder Byte = new NumberDecoder(r => r.ReadByte(), (w, o) => w.Write(Convert.ToByte(o)));
        public static readonly FieldDecoder UInt32 = new NumberDecoder(r => r.ReadUInt32(), (w, o) => w.Write(Convert.ToUInt32(o)));
        public static readonly FieldDecoder Int32 = new NumberDecoder(r => r.ReadInt32(), (w, o) => w.Write(Convert.ToInt32(o)));
        public static readonly FieldDecoder String = new StringDecoder();
        public static readonly FieldDecoder Bytes = new BytesDecoder();

        public abstract object decode(BinaryReader reader);
        public abstract void encode(BinaryWriter writer, object value);

        public virtual string asString(object value)
        {
            return Convert.ToString(value);
        }

        private static byte[] ReadRest(BinaryReader reader)
        {
            var left = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
            if (left <= 0)
                throw new EndOfStreamException();
            return reader.ReadBytes(left);
        }

        private class NumberDecoder : FieldDecoder
        {
            private readonly Func<BinaryReader, object> _read;
            private readonly Action<BinaryWriter, object> _write;

            public NumberDecoder(Func<BinaryReader, object> read, Action<BinaryWriter, object> write)
            {
                _read = read;
                _write = write;
            }

            public override object decode(BinaryReader reader) => _read(reader);
            public override void encode(BinaryWriter writer, object value) => _write(writer, value);
        }

        private class StringDecoder : FieldDecoder
        {
            public override object decode(BinaryReader reader) => Encoding.UTF8.GetString(ReadRest(reader));
            public override void encode(BinaryWriter writer, object value) => writer.Write(Encoding.UTF8.GetBytes((string)value));
        }

        private class BytesDecoder : FieldDecoder
        {
            public override object decode(BinaryReader reader) => ReadRest(reader);
            public override void encode(BinaryWriter writer, object value) => writer.Write((byte[])value);
            public override string asString(object value) => BitConverter.ToString((byte[])value);
        }
    }
}
