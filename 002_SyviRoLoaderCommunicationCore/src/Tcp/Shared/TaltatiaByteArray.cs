/*
 * Serializes message fields into a growable byte buffer and reads them back with bounds checks,
 * returning error text instead of throwing on bad input. Writers advance Offset, grow Data through
 * ensureCapacity and raise LengthLimit through written. Readers advance Offset and check each step
 * with canRead against LengthLimit. Lengths and counts use the VarInt helpers. Nested values go
 * through ITaltatiaByteArraySerializable, which calls back into the same buffer, so one Offset
 * runs through the whole message. The Get methods allocate fresh arrays, and the Put methods have
 * empty bodies.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary>
    /// A message body is written and read field by field through this interface; both methods
    /// return null on success or an error text.
    /// </summary>
    public interface ITaltatiaByteArraySerializable
    {
        string FromTaltatiaByteArray(TaltatiaByteArray byteData);
        string ToTaltatiaByteArray(TaltatiaByteArray byteData);
    }

    /// <summary>
    /// A serializable that takes data (e.g. the peer's serialization version) before it is read.
    /// </summary>
    public interface ITaltatiaByteArraySerializableInit
    {
        /// <summary>
        /// Called by ReadTaltatiaByteArraySerializable on the new instance before
        /// FromTaltatiaByteArray, with the initData the caller passed.
        /// </summary>
        void SerializationInit(object initData);
    }

    /// <summary>
    /// Byte buffer of the TCP protocol. <see cref="Offset" /> is the read/write position and
    /// <see cref="LengthLimit" /> the end of the valid data; a buffer that is being written holds
    /// its length in <see cref="Offset" />. Writes grow <see cref="Data" /> as needed, reads never
    /// pass <see cref="LengthLimit" />. Every method returns null on success or an error text.
    /// <para>Encoding: Int little-endian 4 B, VarInt/VarLong 7 bits a byte (low first), String,
    /// ByteArray and lists as VarInt (length + 1, 0 = null) followed by the items, a nested
    /// serializable as a bool (present) followed by its own fields.</para>
    /// </summary>
    public class TaltatiaByteArray
    {
        private const int DefaultCapacity = 256;

        /// <summary>
        /// May be replaced by a larger array on write, so a reference to Data taken before a write
        /// can point at the old array.
        /// </summary>
        public byte[] Data;
        public int Offset;
        /// <summary>
        /// Never lowered by writes. It holds the highest Offset reached, or the size given at
        /// creation if that is larger.
        /// </summary>
        public int LengthLimit;

        public TaltatiaByteArray(byte[] data, int length, bool returnToPool)
        {
            // A null array becomes an empty one, and a negative length takes the whole array as
            // valid data.
            Data = data ?? [];
            LengthLimit = length < 0 ? Data.Length : length;
            Offset = 0;
        }

        #region Pool (plain allocation, the buffers are left to the GC)

        /// <summary> New buffer for at least <paramref name="size" /> bytes, LengthLimit = size (-1 = empty, growing). </summary>
        public static TaltatiaByteArray GetTaltatiaByteArray(int size = -1)
        {
            // Capacity is at least 256 bytes, while LengthLimit is the requested size. For
            // example, size 1000 gives a 1000-byte array with LengthLimit 1000, and size -1 gives
            // a 256-byte array with LengthLimit 0.
            return new TaltatiaByteArray(new byte[Math.Max(size, DefaultCapacity)], Math.Max(size, 0), true);
        }

        /// <summary> Wraps an existing buffer (length -1 = whole buffer) for reading. </summary>
        public static TaltatiaByteArray GetTaltatiaByteArray(byte[] data, int length, bool returnToPool)
        {
            return new TaltatiaByteArray(data, length, returnToPool);
        }

        public static void PutTaltatiaByteArray(TaltatiaByteArray byteArray, bool putData)
        {
        }

        public static byte[] GetByteArrayExact(int size)
        {
            return new byte[size];
        }

        public static void PutByteArray(byte[] data)
        {
        }

        #endregion

        private void ensureCapacity(int count)
        {
            var need = Offset + count;
            if (need > Data.Length)
            {
                // Grows to at least double the size, so repeated small writes copy rarely. For
                // example, a 256-byte array with Offset 250 and a 10-byte write becomes 512 bytes.
                var n = Math.Max(need, Data.Length * 2);
                var d = new byte[n];
                Buffer.BlockCopy(Data, 0, d, 0, Data.Length);
                Data = d;
            }
        }

        private void written()
        {
            // Raising LengthLimit to Offset keeps written data readable after Offset is reset, and
            // keeps a write in the middle from shrinking the valid length.
            if (Offset > LengthLimit)
                LengthLimit = Offset;
        }

        private string canRead(int count, string what)
        {
            // A negative count is rejected too, which catches length prefixes that decoded to a
            // negative number.
            if (count < 0 || Offset + count > LengthLimit)
                return $"TaltatiaByteArray read {what} error - end of data (offset={Offset} count={count} limit={LengthLimit})";
            return null;
        }

        #region Write

        public string WriteByte(byte b)
        {
            ensureCapacity(1);
            Data[Offset++] = b;
            written();
            return null;
        }

        public string WriteBool(bool b) => WriteByte(b ? (byte)1 : (byte)0);

        public string WriteInt(int value)
        {
            ensureCapacity(4);
            Data[Offset++] = (byte)value;
            Data[Offset++] = (byte)(value >> 8);
            Data[Offset++] = (byte)(value >> 16);
            Data[Offset++] = (byte)(value >> 24);
            written();
            return null;
        }

        /// <summary>
        /// Goes through uint, so a negative int takes 5 bytes instead of the 10 that sign extension
        /// to long would give. ReadVarInt casts back, so -1 round-trips.
        /// </summary>
        public string WriteVarInt(int value) => WriteVarLong((uint)value);

        public string WriteVarLong(long value) => writeVarULong((ulong)value);

        private string writeVarULong(ulong v)
        {
            // 10 bytes is the most a 64-bit value needs at 7 bits per byte, so the loop cannot
            // write past the array.
            ensureCapacity(10);
            do
            {
                // For example, 300 is written as 0xAC 0x02: the low 7 bits, 0x2C, get the
                // continuation bit 0x80, and then the remaining 2 goes out alone.
                var b = (byte)(v & 0x7F);
                v >>= 7;
                if (v != 0) b |= 0x80;
                Data[Offset++] = b;
            } while (v != 0);
            written();
            return null;
        }

        /// <summary>
        /// Enums travel as their Int32 value, and ReadEnum turns the number back with
        /// Enum.ToObject.
        /// </summary>
        public string WriteEnum<T>(T value) where T : struct, IConvertible => WriteVarInt(value.ToInt32(null));

        /// <summary>
        /// DateTime.ToBinary keeps the Kind, and ReadDateTime reverses it with FromBinary.
        /// </summary>
        public string WriteDateTime(DateTime value) => WriteVarLong(value.ToBinary());

        /// <summary>
        /// A null array writes nothing and succeeds here, while the three-argument overload returns
        /// an error for null.
        /// </summary>
        public string WriteBytes(byte[] bytes) => bytes == null ? null : WriteBytes(bytes, 0, bytes.Length);

        public string WriteBytes(byte[] bytes, int offset, int count)
        {
            if (bytes == null) return "TaltatiaByteArray WriteBytes error - bytes is null";
            // The range is checked before ensureCapacity, so a bad request leaves the buffer
            // unchanged.
            if (offset < 0 || count < 0 || offset + count > bytes.Length) return $"TaltatiaByteArray WriteBytes error - out of range (offset={offset} count={count} length={bytes.Length})";
            ensureCapacity(count);
            Buffer.BlockCopy(bytes, offset, Data, Offset, count);
            Offset += count;
            written();
            return null;
        }

        /// <summary> Copies from another buffer; count -1 = up to its <see cref="Offset" /> (its written length). </summary>
        public string WriteBytes(TaltatiaByteArray bytes, int offset, int count)
        {
            if (bytes == null) return "TaltatiaByteArray WriteBytes error - source is null";
            // A negative count copies up to the source's write position. For example, offset 4
            // with source Offset 20 copies 16 bytes.
            if (count < 0) count = bytes.Offset - offset;
            return WriteBytes(bytes.Data, offset, count);
        }

        public string WriteString(string value)
        {
            // The length prefix is the byte count plus one: null is 0, empty is 1, and "hi" is
            // 0x03 followed by its two UTF-8 bytes.
            if (value == null) return WriteVarInt(0);
            var bytes = Encoding.UTF8.GetBytes(value);
            string er;
            if ((er = WriteVarInt(bytes.Length + 1)) != null) return er;
            return WriteBytes(bytes, 0, bytes.Length);
        }

        /// <summary> As <see cref="WriteString(string)" />; a maxLength above 0 refuses longer text. </summary>
        public string WriteString(string value, int maxLength)
        {
            // maxLength counts UTF-16 chars, not the UTF-8 bytes that are written.
            if (maxLength > 0 && value != null && value.Length > maxLength)
                return $"TaltatiaByteArray WriteString error - length {value.Length} > {maxLength}";
            return WriteString(value);
        }

        public string WriteByteArray(byte[] value)
        {
            if (value == null) return WriteVarInt(0);
            string er;
            if ((er = WriteVarInt(value.Length + 1)) != null) return er;
            return WriteBytes(value, 0, value.Length);
        }

        public string WriteListString(List<string> list)
        {
            if (list == null) return WriteVarInt(0);
            string er;
            if ((er = WriteVarInt(list.Count + 1)) != null) return er;
            foreach (var s in list)
                if ((er = WriteString(s)) != null) return er;
            return null;
        }

        public string WriteTaltatiaByteArraySerializable<T>(T value) where T : ITaltatiaByteArraySerializable
        {
            string er;
            // The presence flag is always written. A null value writes only that 0 byte, and the
            // null-conditional call then returns null for success.
            if ((er = WriteBool(value != null)) != null) return er;
            return value?.ToTaltatiaByteArray(this);
        }

        public string WriteListSerializable<T>(List<T> list) where T : ITaltatiaByteArraySerializable
        {
            if (list == null) return WriteVarInt(0);
            string er;
            if ((er = WriteVarInt(list.Count + 1)) != null) return er;
            foreach (var item in list)
                if ((er = WriteTaltatiaByteArraySerializable(item)) != null) return er;
            return null;
        }

        #endregion

        #region Read

        public string ReadByte(out byte b)
        {
            // The out value is reset first, so a failed read leaves it at its default.
            b = 0;
            string er;
            if ((er = canRead(1, "Byte")) != null) return er;
            b = Data[Offset++];
            return null;
        }

        public string ReadBool(out bool value)
        {
            value = false;
            string er;
            if ((er = ReadByte(out var b)) != null) return er;
            // Any byte other than 0 or 1 is an error, not true.
            if (b > 1) return $"TaltatiaByteArray ReadBool error - invalid value {b}";
            value = b == 1;
            return null;
        }

        public string ReadInt(out int value)
        {
            value = 0;
            string er;
            if ((er = canRead(4, "Int")) != null) return er;
            // Little-endian, the reverse of WriteInt; the last byte, shifted by 24, sets the sign.
            value = Data[Offset] | (Data[Offset + 1] << 8) | (Data[Offset + 2] << 16) | (Data[Offset + 3] << 24);
            Offset += 4;
            return null;
        }

        public string ReadVarInt(out int value)
        {
            value = 0;
            string er;
            // Reads at most 5 bytes for an int. The cast keeps the low 32 bits, which restores
            // negative values written through uint.
            if ((er = readVarULong(out var v, 5)) != null) return er;
            value = (int)(uint)v;
            return null;
        }

        public string ReadVarLong(out long value)
        {
            value = 0;
            string er;
            if ((er = readVarULong(out var v, 10)) != null) return er;
            value = (long)v;
            return null;
        }

        private string readVarULong(out ulong value, int maxBytes)
        {
            value = 0;
            var shift = 0;
            for (var i = 0; i < maxBytes; i++)
            {
                string er;
                if ((er = ReadByte(out var b)) != null) return er;
                value |= (ulong)(b & 0x7F) << shift;
                // A clear high bit ends the number. A value still continuing after maxBytes bytes
                // is an error rather than being cut off.
                if ((b & 0x80) == 0) return null;
                shift += 7;
            }
            return "TaltatiaByteArray ReadVarInt error - too long";
        }

        public string ReadEnum<T>(out T value) where T : struct, Enum
        {
            value = default;
            string er;
            if ((er = ReadVarInt(out var i)) != null) return er;
            value = (T)Enum.ToObject(typeof(T), i);
            return null;
        }

        public string ReadDateTime(out DateTime value)
        {
            value = default;
            string er;
            if ((er = ReadVarLong(out var l)) != null) return er;
            try
            {
                // FromBinary throws ArgumentException for an out-of-range value, and that is
                // turned into error text like every other failure here.
                value = DateTime.FromBinary(l);
            }
            catch (ArgumentException e)
            {
                return "TaltatiaByteArray ReadDateTime error - " + e.Message;
            }
            return null;
        }

        public string ReadBytes(byte[] bytes, int offset, int count)
        {
            string er;
            if ((er = canRead(count, "Bytes")) != null) return er;
            if (bytes == null || offset < 0 || offset + count > bytes.Length) return "TaltatiaByteArray ReadBytes error - target out of range";
            Buffer.BlockCopy(Data, Offset, bytes, offset, count);
            Offset += count;
            return null;
        }

        public string ReadBytes(int count, out byte[] bytes)
        {
            bytes = null;
            string er;
            // Checked before allocating, so a length larger than the remaining data never
            // allocates its array.
            if ((er = canRead(count, "Bytes")) != null) return er;
            bytes = GetByteArrayExact(count);
            return ReadBytes(bytes, 0, count);
        }

        public string ReadString(out string value)
        {
            value = null;
            string er;
            if ((er = ReadVarInt(out var len)) != null) return er;
            // 0 decodes to null, and 1 to the empty string.
            if (len == 0) return null;
            len--;
            // A negative length after the decrement fails here too.
            if ((er = canRead(len, "String")) != null) return er;
            value = Encoding.UTF8.GetString(Data, Offset, len);
            Offset += len;
            return null;
        }

        /// <summary> As <see cref="ReadString(out string)" />; a maxLength above 0 refuses longer text. </summary>
        public string ReadString(out string value, int maxLength)
        {
            string er;
            if ((er = ReadString(out value)) != null) return er;
            if (maxLength > 0 && value != null && value.Length > maxLength)
            {
                value = null;
                return $"TaltatiaByteArray ReadString error - length > {maxLength}";
            }
            return null;
        }

        public string ReadByteArray(out byte[] value)
        {
            value = null;
            string er;
            if ((er = ReadVarInt(out var len)) != null) return er;
            // Same prefix as strings: 0 is null and 1 an empty array. A negative length fails in
            // ReadBytes.
            if (len == 0) return null;
            return ReadBytes(len - 1, out value);
        }

        public string ReadListString(out List<string> list)
        {
            list = null;
            string er;
            if ((er = ReadVarInt(out var count)) != null) return er;
            if (count == 0) return null;
            if ((er = canRead(count - 1, "ListString")) != null) return er; // every item takes at least one byte
            // The check above bounds count by the remaining bytes, so the capacity given here
            // cannot exceed the data left.
            list = new List<string>(count - 1);
            for (var i = 1; i < count; i++)
            {
                if ((er = ReadString(out var s)) != null) return er;
                list.Add(s);
            }
            return null;
        }

        public string ReadTaltatiaByteArraySerializable<T>(out T value, object initData = null) where T : ITaltatiaByteArraySerializable, new()
        {
            value = default;
            string er;
            if ((er = ReadBool(out var present)) != null) return er;
            // An absent value leaves value at its default, which is null for reference types.
            if (!present) return null;
            var v = new T();
            if (v is ITaltatiaByteArraySerializableInit init)
                init.SerializationInit(initData);
            // value is set only after the fields read without error, so a partly read object is
            // never returned.
            if ((er = v.FromTaltatiaByteArray(this)) != null) return er;
            value = v;
            return null;
        }

        public string ReadListSerializable<T>(out List<T> list, object initData = null) where T : ITaltatiaByteArraySerializable, new()
        {
            list = null;
            string er;
            if ((er = ReadVarInt(out var count)) != null) return er;
            if (count == 0) return null;
            // Each item takes at least its presence byte, so count is bounded by the remaining
            // data before the list is allocated.
            if ((er = canRead(count - 1, "ListSerializable")) != null) return er;
            list = new List<T>(count - 1);
            for (var i = 1; i < count; i++)
            {
                if ((er = ReadTaltatiaByteArraySerializable(out T item, initData)) != null) return er;
                list.Add(item);
            }
            return null;
        }

        #endregion

        /// <summary> Check byte over the bytes from 0 to <paramref name="length" /> (-1 = up to <see cref="Offset" />). </summary>
        public string GetCheckByte(out byte checkByte, int length)
        {
            checkByte = 0;
            // Runs from index 0 of Data regardless of Offset or LengthLimit, and is checked only
            // against the array size.
            if (length < 0) length = Offset;
            if (length > Data.Length) return $"TaltatiaByteArray GetCheckByte error - length {length} > {Data.Length}";
            byte c = 0x5A;
            for (var i = 0; i < length; i++)
                c = (byte)(((c << 1) | (c >> 7)) ^ Data[i]);
            checkByte = c;
            return null;
        }

        public override string ToString()
        {
            // Shows up to the larger of Offset and LengthLimit, so both a buffer being written and
            // one being read show their content.
            var len = Math.Max(Offset, LengthLimit);
            if (Data == null) return "TaltatiaByteArray (null)";
            return $"TaltatiaByteArray Offset={Offset} LengthLimit={LengthLimit} Data={Convert.ToBase64String(Data, 0, Math.Min(len, Data.Length))}";
        }
    }

    public static class TaltatiaByteArrayExtensions
    {
        public static string ToBase64(this byte[] bytes) => bytes == null ? null : Convert.ToBase64String(bytes);
    }
}
