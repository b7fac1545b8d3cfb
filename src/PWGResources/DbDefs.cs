/*
 * Describes the layout of a DB file and the structs that hold its parts. A 32-byte header holds a
 * 10-byte crypt field, a 2-byte version and a 2-byte master code; 32-byte index entries pair a
 * 16-byte MD5 with a 3-byte page start and size; a mini index lists elements by id, 3-byte start
 * and 3-byte size. Elements carry ORI, MOD and DIFF content, each with a raw and a compressed
 * stream, and 68-byte rule records describe MD5 and diff areas. CompressionErrors uses 0 for Ok
 * and negatives for failures; CheckCodes has only negative values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELTETO
{
    public enum CheckCodes
    {
        WRONG_MASTER = -1,
        WRONG_VERSION = -2
    }

    public enum CompressionErrors
    {
        Ok = 0,
        CompressionError = -1,
        DecompressError = -2
    }

    /// <summary>
    /// DB File creation structure
    /// </summary>
    public enum HeaderOffset
    {
        CRYPT = 0,
        VER = 0 + 10,
        /// <summary>
        /// VER takes 10–11, then 5 unnamed bytes precede RECORD at 17; MASTER_CODE takes 18–19 and
        /// 12 more bytes bring TOT_SIZE to 32.
        /// </summary>
        RECORD = 0 + 10 + 2 + 5,
        MASTER_CODE = 0 + 10 + 2 + 5 + 1,

        TOT_SIZE = 0 + 10 + 2 + 5 + 1 + 2 + 12,
        CRYPT_SIZE = 0 + 10,
        VER_SIZE = 0 + 2,
        MASTER_CODE_SIZE = 0 + 2,
        CLEAR_AREA = 16
    }

    public enum IndexOffset
    {
        MD5 = 0,
        /// <summary>
        /// Each index entry is 32 bytes: MD5 0–15, PAGE_START 16–18, PAGE_DIM 19–21 and 10 unnamed
        /// bytes. The 3-byte page fields cap at 16,777,215, well inside the int fields of Index.
        /// </summary>
        PAGE_START = 0 + 16,
        PAGE_DIM = 0 + 16 + 3,
        TOT_SIZE = 0 + 16 + 3 + 3 + 10,
        MD5_SIZE = 16,
        PAGE_START_SIZE = 3,
        PAGE_DIM_SIZE = 3
    }

    public enum MiniIndexOffset
    {
        /// <summary>
        /// The two markers are single bytes at 0 and 1 with ELEMENTS at 2. The ELEMENT_ offsets are
        /// relative to one 8-byte element record: id 0–1, start 2–4, dim 5–7.
        /// </summary>
        FIST_MARKER = 0,
        SECOND_MARKER = 0 + 1,
        ELEMENTS = 0 + 1 + 1,
        ELEMENT_ID = 0,
        ELEMENT_START = 0 + 2,
        ELEMENT_DIM = 0 + 2 + 3,
        TOT_SIZE = 0 + 2 + 3 + 3,
        ELEMENT_SIZE = 0 + 2 + 3 + 3,
        ELEMENT_START_SIZE = 3,
        ELEMENT_DIM_SIZE = 3
    }

    public enum RuleOffset
    {
        /// <summary>
        /// OriSize spans 3–5. MD5 start/end pairs begin at 8 and take 24 bytes, four 6-byte pairs
        /// covering 8–31. Diff pairs begin at 40 and run up to ChecksumCode at 64, again room for
        /// 24 / 6 = 4 pairs; pair n starts at 40 + 6n, e.g. pair 2 at 52.
        /// </summary>
        RuleSize = 68,
        Md5Mode = 0,
        Md5Zone = 0 + 1,
        OriSize = 1 + 2,
        SizeLen = 3,
        Md5Predef = 1 + 2 + 3,
        StartEndMd5 = 1 + 2 + 3 + 2,
        Md5AreaLen = 24,  // 3 DWORD * 8
        Md5StartEndLen = 6,  // 2 * 3
        DiffAreaNumber = 35,
        AreaStartOffset = 40,
        DiffStartEndLen = 6,  // 2 * 3 
        ChecksumCode = 64
    }

    public enum MD5
    {
        Read = 0,
        Noread = 1,
        Predefined = 5
    }

    public enum VerifyFile
    {
        /// <summary>
        /// ERROR is 0xFF and WARNING 0x00, not the 0 and 1 of PWGBACKUPDEFS.DATA_FILEID_LEVEL.
        /// </summary>
        ERROR = 0xFF,
        WARNING = 0x00,
        BYTEPOSITION = 0x20,
    }

    public enum MarkerValue
    {
        /// <summary>
        /// Two byte constants named like the two marker slots of MiniIndexOffset.
        /// </summary>
        FIRST = 0x55,
        SECOND = 0xAA
    }

    public enum ElementId
    {
        /// <summary>
        /// Values equal the same-named PWGBACKUPDEFS.SECTION_ID members (DIFF1_TCM_DB here is
        /// DIFF1_DB_TCM there, both 88); changing one side alone makes them disagree.
        /// </summary>
        ORI = 1,
        ORI_TCM = 17,
        MOD1 = 6,
        MOD2 = 7,
        MOD3 = 32,
        MOD4 = 33,
        MOD5 = 34,
        MOD1_TCM = 40,
        MOD2_TCM = 41,

        MOD1_DB = 48,
        MOD2_DB = 49,
        MOD3_DB = 50,
        MOD4_DB = 51,
        MOD5_DB = 52,
        MOD1_TCM_DB = 56,
        MOD2_TCM_DB = 57,

        DIFF1 = 64,
        DIFF2 = 65,
        DIFF3 = 66,
        DIFF4 = 67,
        DIFF5 = 68,
        DIFF1_TCM = 72,
        DIFF2_TCM = 73,

        DIFF1_DB = 80,
        DIFF2_DB = 81,
        DIFF3_DB = 82,
        DIFF4_DB = 83,
        DIFF5_DB = 84,
        DIFF1_TCM_DB = 88,
        DIFF2_TCM_DB = 89,
    }

    public struct Header
    {
        public byte[] Crypt;
        public byte[] Version;
        public byte Indexnumber;
        public byte[] MasterCode;
    }

    public struct MiniIndex
    {
        public byte ElementNumber;
        public List<Element> Elements;
    }

    public struct Index
    {
        public byte[] MD5;
        public int PageStart;
        public int PageSize;
    }

    /// <summary>
    /// One slot per content kind. A default Element has IsPresent false and null ElementStart and
    /// ElementSize, whose stored widths are 3 bytes each.
    /// </summary>
    public struct Element
    {

        //  Comuni

        public byte Id;
        public byte[] ElementStart;
        public byte[] ElementSize;
        public bool IsPresent;

        // Contenuto

        public Ori Ori;
        public Ori Ori_tcm;
        public Mod Mod1;
        public Mod Mod2;
        public Mod Mod3;
        public Mod Mod4;
        public Mod Mod5;
        public Mod Mod1_tcm;
        public Mod Mod2_tcm;
        public Diff Diff1;
        public Diff Diff2;
        public Diff Diff3;
        public Diff Diff4;
        public Diff Diff5;
        public Diff Diff1_tcm;
        public Diff Diff2_tcm;
    }

    /// <summary>
    /// Original Ecu Area (Ok)
    /// </summary>
    public struct Ori
    {
        /// <summary>
        /// Copying an Ori shares both M and Compressed with the copy, since only the stream
        /// references are copied.
        /// </summary>
        public MemoryStream M;
        public MemoryStream Compressed;
        public bool Present;
        public Description Desc;
        public byte[] Rule;
    }

    public struct Rule
    {
        /// <summary>
        /// Widths follow RuleOffset: OriginalSize 3 bytes, StartEndAreas the 6-byte area pairs,
        /// Checksum from byte 64.
        /// </summary>
        public byte Md5Mode;
        public byte Zone;
        public byte[] OriginalSize;
        public byte Md5Predefined;
        public byte[] StartEndAreas;
        public byte[] Checksum;
    }

    /// <summary>
    /// Diff description struct (Ok)
    /// </summary>
    public struct DiffData
    {
        public UInt32 CRC32Start;
        public UInt32 CRC32Size;
        public UInt32 CRC32Value;
        public Description Desc;
        public UInt32 NumberOfBlocks;
    }

    /// <summary>
    /// Diff area description (Ok)
    /// </summary>
    public struct DiffBlock
    {
        public UInt32 Address;
        public byte Value;
    }

    public struct Diff
    {
        public bool Present;
        public DiffData Data;
        public List<DiffBlock> BlockList;
    }

    /// <summary>
    /// Modifies file (Ok)
    /// </summary>
    public struct Mod
    {
        public MemoryStream M;
        public MemoryStream Compressed;
        public Description Desc;
        public bool Present;
    }


    public struct Description
    {
        public byte Type;
        public byte Length;
        public string Descr;
    }

    // Enumerators

    public enum CommonOffset
    {
        CRC32 = 4
    };

    /// <summary>
    /// Description Offset (Ok)
    /// </summary>
    public enum DescriptionOffset
    {
        TYPE = 0,
        LENGTH = 1,
        DESC = 2,
        SIZE = 32
    }

    public enum DescriptionType
    {
        ASCII = 0,
        BINARY = 1,
        ASCIISWAP = 2
    }

    /// <summary>
    /// Diff section offset (Ok)
    /// </summary>
    enum DiffOffset
    {
        /// <summary>
        /// Same numbers as PWGBACKUPDEFS.DIFF_OFFSET and DIFF_BLOCK_OFFSET; this enum and
        /// DiffBlockOffset have no access modifier, so they are internal to the assembly.
        /// </summary>
        CRC32_START = 0,
        CRC32_SIZE = 0 + 1 + 2,
        CRC32_VALUE = 0 + 3 + 3,
        DESC = 16,
        NUM_BLOCKS = 16 + 32,
        BLOCKS_START = 64
    }

    enum DiffBlockOffset
    {
        ADDRESS = 0,
        VALUE = 0 + 2 + 1,
        SIZE = 0 + 2 + 1 + 1,
    }

    public struct DiffArea
    {
        public int Start;
        public int Size;
    }
}
