/*
 * Defines byte-exact layouts for a DBF file's 32-byte header and its 32-byte field descriptor.
 * Both use sequential order, no padding (Pack = 1) and ANSI strings, which lets them be marshalled
 * directly to and from file bytes.
 */
using System.Runtime.InteropServices;

#pragma warning disable CS1591,CS0108,CS0114,CS0162,CS0219,CS0414

namespace SyviRo.Utils
{
    [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    struct DbfHeaderStructure
    {
        public byte VersionNumber;
        public byte LastUpdateYear;
        public byte LastUpdateMonth;
        public byte LastUpdateDay;
        public int NumberOfRecords;
        public short HeaderSize;
        public short RecordSize;
        public short Reserved1;
        public byte  IncompleteTransaction;
        public byte  EncryptionFlag;
        public int  FreeRecordThreadReserved;
        public int  ReservedMultiUser1;
        public int  ReservedMultiUser2;
        public byte  MdxFlag;
        public byte  LanguageDriverId;
        public short Reserved2;

        /// <summary>
        /// This equals the sum of the fields: four bytes, an int, three shorts, two bytes, three
        /// ints, two bytes and a short make 32.
        /// </summary>
        public const int StructureSize = 32;
    }

    [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    struct DbfFieldHeaderStructure
    {
        /// <summary>
        /// ByValTStr with SizeConst 11 holds at most 10 characters plus the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string FieldName;
        /// <summary>
        /// With CharSet.Ansi this char marshals as one byte. The 11 name bytes, 1 type byte and 20
        /// bytes of remaining fields give the 32 of StructureSize.
        /// </summary>
        public char FieldType;
        public int  OffsetInRecord;
        public byte  TotalSize;
        public byte  DecimalPlaces;
        public short Reserved1;
        public byte  WorkAreaId;
        public short MultiUser;
        public byte  SetField;
        public int  Reserved21;
        public short Reserver22;
        public byte  Reserved23;
        public byte  IncludeInMdx;
        public const int StructureSize = 32;
    }
}
#pragma warning restore CS1591,CS0108,CS0114,CS0162,CS0219,CS0414
