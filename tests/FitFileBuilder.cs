/*
 * Builds FIT files in memory for the tests: Define writes a definition message and records the
 * byte order for its local type, and Data then writes values for that local type, sized by Value
 * and reversed when big-endian. Define must come before Data for the same local type, because Data
 * looks the order up in bigEndian. ToArray wraps the accumulated body in a header that carries the
 * body length and a header CRC, then appends a CRC over everything before it. Msg always reuses
 * local type 0, so each call replaces the previous definition of that type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes small FIT files for the tests: header, definition and data messages, CRC.
    /// A field is given as (field number, base type, value); value is a number, a string or a byte[].
    /// </summary>
    class FitFileBuilder
    {
        /// <summary>
        /// Base type codes written into definitions; Value sizes numbers by their low five bits.
        /// </summary>
        public const byte En = 0x00, U8 = 0x02, U16 = 0x84, S32 = 0x85, U32 = 0x86, Str = 0x07;
        /// <summary>
        /// Epoch for FIT timestamps; Time counts seconds from here.
        /// </summary>
        public static readonly DateTime Zero = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Definition and data messages in write order; ToArray copies it without consuming it, so
        /// ToArray and Save can be called repeatedly.
        /// </summary>
        private readonly MemoryStream body = new MemoryStream();
        /// <summary>
        /// Byte order per local type as set by the latest Define for that type; Data throws if the
        /// type was never defined.
        /// </summary>
        private readonly Dictionary<byte, bool> bigEndian = new Dictionary<byte, bool>();

        /// <summary>
        /// Whole seconds after Zero, with fractions truncated; for example Zero plus 90.5 seconds
        /// gives 90.
        /// </summary>
        public static uint Time(DateTime utc) { return (uint)(utc - Zero).TotalSeconds; }

        /// <summary>
        /// The triple is an object[], so f[0] and f[1] stay boxed bytes and the (byte) casts in
        /// Define and Data unbox them directly.
        /// </summary>
        public static object[] F(byte num, byte baseType, object value) { return new[] { num, baseType, value }; }

        /// <summary>Definition for local type 0 followed by one data message.</summary>
        public FitFileBuilder Msg(ushort global, params object[][] fields)
        {
            return Define(0, global, false, fields).Data(0, fields);
        }

        public FitFileBuilder Define(byte local, ushort global, bool big, params object[][] fields)
        {
            // Header bit 0x40 marks a definition; the byte after it is written as 0 and the next
            // one is 1 for big-endian.
            bigEndian[local] = big;
            body.WriteByte((byte)(0x40 | local));
            body.WriteByte(0);
            body.WriteByte((byte)(big ? 1 : 0));
            Write(global, 2, big);
            body.WriteByte((byte)fields.Length);
            foreach (object[] f in fields)
            {
                body.WriteByte((byte)f[0]);
                // Size comes from the same Value call that Data uses, so definition and data
                // agree; a byte[] of length 4 declares a 4-byte field whatever its base type.
                body.WriteByte((byte)Value(f).Length);
                body.WriteByte((byte)f[1]);
            }
            return this;
        }

        /// <summary>Data message for a local type; header 0x80 | local << 5 | offset when timeOffset is given.</summary>
        public FitFileBuilder Data(byte local, object[][] fields, int timeOffset = -1)
        {
            // Example: local 1 with offset 30 gives 0x80 | 0x20 | 0x1E = 0xBE; the offset needs to
            // fit in 0–31 and the local type in 0–3 for the bits not to overlap.
            body.WriteByte((byte)(timeOffset < 0 ? local : 0x80 | local << 5 | timeOffset));
            foreach (object[] f in fields)
            {
                byte[] b = Value(f);
                if (bigEndian[local])
                    Array.Reverse(b);
                body.Write(b, 0, b.Length);
            }
            return this;
        }

        /// <summary>
        /// Layout: four fixed header bytes, the body length as four little-endian bytes on a
        /// little-endian machine, ".FIT", then the header CRC; together these are 14 bytes.
        /// </summary>
        public byte[] ToArray()
        {
            MemoryStream file = new MemoryStream();
            file.Write(new byte[] { 14, 0x10, 0x2D, 0x08 }, 0, 4);
            byte[] size = BitConverter.GetBytes((uint)body.Length);
            file.Write(size, 0, 4);
            file.Write(Encoding.ASCII.GetBytes(".FIT"), 0, 4);
            // The header CRC covers the 12 bytes written so far.
            file.Write(BitConverter.GetBytes(Crc(file.ToArray())), 0, 2);
            body.WriteTo(file);
            // The file CRC covers the header, including its CRC, and the whole body.
            file.Write(BitConverter.GetBytes(Crc(file.ToArray())), 0, 2);
            return file.ToArray();
        }

        public string Save(string path)
        {
            File.WriteAllBytes(path, ToArray());
            return path;
        }

        private void Write(long value, int size, bool big)
        {
            byte[] b = BitConverter.GetBytes(value);
            // On a little-endian machine BitConverter puts the low bytes first, so the resize
            // keeps the low-order size bytes before any reversal.
            Array.Resize(ref b, size);
            if (big)
                Array.Reverse(b);
            body.Write(b, 0, size);
        }

        private static byte[] Value(object[] f)
        {
            // Strings are UTF-8 with a trailing NUL, so the size is in bytes: "Fénix ü" has 7
            // characters but takes 10 bytes.
            if (f[2] is string)
                return Encoding.UTF8.GetBytes((string)f[2] + "\0");
            if (f[2] is byte[])
                return (byte[])f[2];
            byte[] b = BitConverter.GetBytes(Convert.ToInt64(f[2]));
            // The size is indexed by the base type's low five bits: U16 0x84 gives index 4 and 2
            // bytes, U32 0x86 gives 6 and 4 bytes, En 0x00 gives 0 and 1 byte; negative values
            // keep their low two's-complement bytes.
            Array.Resize(ref b, new[] { 1, 1, 1, 2, 2, 4, 4, 0, 4, 8, 1, 2, 4 }[(byte)f[1] & 0x1F]);
            return b;
        }

        private static readonly ushort[] crcTable = { 0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };

        private static ushort Crc(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                // Each byte goes through two steps of the 16-entry table, its low four bits first
                // and then its high four bits.
                crc = (ushort)((crc >> 4) ^ crcTable[crc & 0xF] ^ crcTable[b & 0xF]);
                crc = (ushort)((crc >> 4) ^ crcTable[crc & 0xF] ^ crcTable[(b >> 4) & 0xF]);
            }
            return crc;
        }
    }
}
