/*
 * Describes the byte layout of a sectioned backup file and the structs that hold its decoded
 * contents. A 16-byte header carries the section count and version. Index entries give each
 * section's type, 3-byte start, 3-byte length and CRC32, and the type values come from SECTION_ID.
 * The *_OFFSET enums give byte positions inside the header, index entries, description blocks and
 * the DATA, diff, ASSOCIATE and SWPC sections. The s_ structs mirror those fields, with a Present
 * flag for each optional section; nothing here reads or writes bytes itself.
 */
namespace PWGBACKUPDEFS {
    using System;
    using System.Collections.Generic;
    using System.IO;

    public enum HEADER_OFFSET
    {
        /// <summary>
        /// NUM_SECTIONS and VERSION are 2-byte slots matching the UInt16 fields of s_HEADER; bytes
        /// 0 to 11 of the 16-byte header have no named offset here.
        /// </summary>
        NUM_SECTIONS = 12,
        VERSION = 14,
        SIZE = 16
    }

    public enum INDEX_ENTRY_OFFSET
    {
        /// <summary>
        /// Offsets inside one 16-byte index entry. START and LENGTH are each 3 bytes wide (4 − 1
        /// and 7 − 4), so each tops out at 0xFFFFFF = 16,777,215 even though s_INDEX_ENTRY holds
        /// them as UInt32. Entry n sits n × 16 bytes into the entry list, e.g. entry 3 at 48.
        /// </summary>
        TYPE = 0,
        START = 1,
        LENGTH = 1 + 3,
        CRC32 = 1 + 3 + 3,
        SIZE = 16
    }

    public enum DESC_OFFSET
    {
        /// <summary>
        /// A 32-byte description block: one type byte, one length byte, then text from byte 2,
        /// which leaves room for at most 30 bytes of text.
        /// </summary>
        TYPE = 0,
        LENGTH = 1,
        DESC = 2,
        SIZE = 32
    }

    public enum DESC_TYPE
    {
        ASCII = 0,
        BINARY = 1,
        ASCIISWAP = 2
    }

    /// <summary>
    /// Every value fits in a byte (the largest, ASSOCIATE, is 161), matching the byte-wide Type of
    /// s_INDEX_ENTRY; members are declared out of numeric order, so match by value, not position.
    /// </summary>
    public enum SECTION_ID
    {
        DATA = 0,
        ORI = 1,
        DATA_TCM = 16,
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
        DIFF1_DB_TCM = 88,
        DIFF2_DB_TCM = 89,
        PRT = 3,
        CFG = 4,
        OTHER = 5,
        SWPC = 8,
        OTHER_TCM = 18,
        SWPC_TCM = 19,
        ASSOCIATE = 161
    }

    public enum DATA_FILEID_OFFSET
    {
        /// <summary>
        /// LEVEL sits at byte 1 and addresses begin at byte 4, three bytes after LEVEL.
        /// </summary>
        NUMSECT = 0,
        LEVEL = 1,
        ADDRESS = 1 + 3
    }

    public enum DATA_DIFF_OFFSET
    {
        NUMSECT = 3,
        ADDRESS = 8,
    }

    public enum DATA_MD5_OFFSET
    {
        NUMSECT = 1,
        PREDEFINED = 5,
        ADDRESS = 8
    }

    public enum DATA_MD5_PREDEFINED
    {
        FILE = 0,
        PROTOCOL = 1,
    }

    /// <summary>
    /// These codes are 0 and 1, unlike VELTETO.VerifyFile where ERROR is 0xFF, so the two enums
    /// cannot be cast into each other.
    /// </summary>
    public enum DATA_FILEID_LEVEL
    {
        ERROR = 0,
        WARNING = 1,
    }

    internal enum DIFF_OFFSET
    {
        /// <summary>
        /// Diff section header: CRC32_START occupies 0–2, CRC32_SIZE 3–5, CRC32_VALUE starts at 6,
        /// a 32-byte description block runs 16–47, NUM_BLOCKS sits at 48 and block records begin at
        /// 64.
        /// </summary>
        CRC32_START = 0,
        CRC32_SIZE = 0 + 1 + 2,
        CRC32_VALUE = 0 + 3 + 3,
        DESC = 16,
        NUM_BLOCKS = 16 + 32,
        BLOCKS_START = 64
    }

    internal enum DIFF_BLOCK_OFFSET
    {
        /// <summary>
        /// Each block record is SIZE = 4 bytes, a 3-byte address then one value byte. Block n
        /// starts at BLOCKS_START + 4n; block 2 has its address at 72–74 and its value at 75.
        /// </summary>
        ADDRESS = 0,
        VALUE = 0 + 2 + 1,
        SIZE = 0 + 2 + 1 + 1,
    }


    // DATA

    public enum DATA_OFFSET
    {
        /// <summary>
        /// Offsets inside the 1024-byte DATA record. Several names share a value
        /// (SERIAL_NUMBER_SIZE and OLD_CUSTOMER_CODE are both 8, DESC_ECU and DESC_ECU_TYPE both
        /// 96), so Enum.ToString on such a value may return either name; compare numbers, not
        /// names.
        /// </summary>
        SERIAL_NUMBER = 0,
        SERIAL_NUMBER_SIZE = 8,

        OLD_CUSTOMER_CODE = 8,

        CUSTOMER_CODE = 16,

        PWG_TYPE = 10,

        PWG_HW = 32,

        PWG_SW = 34,

        PWG_PRT_SW = 36,

        PWG_PROTOCOL = 48,

        ECU_FAM = 50,

        ECU_MODEL = 51,

        ECU_OPTION = 52,

        ECU_COMM_TYPE = 56,

        /// <summary>
        /// These two fields are 4 bytes apart, matching the UInt32 OriSize and DatSize of
        /// s_CAR_DATA.
        /// </summary>
        ECU_ORI_LENGTH = 64,

        ECU_DAT_LENGTH = 68,

        PRT_FLAGS = 72,

        PRT_FLAGS_SIZE = 4,

        CKS_CODE = 76,

        RANDOM = 80,

        RANDOM_SIZE = 2,

        DBDIFF = 88,

        DBDIFF_SIZE = 6,

        /// <summary>
        /// From here the record is a run of 32-byte blocks: the seven ECU descriptions (96, 128,
        /// 160, 192, 224, 256, 288) held by s_ECU_DESC, then FILEID 320, ECUUNIQUE 352, DBDIFFID
        /// 384 and DIFFZONE 416.
        /// </summary>
        DESC_ECU = 96,

        DESC_ECU_TYPE = 96,

        DESC_ECU_HW = 96 + 32,

        DESC_ECU_SW = 96 + 32 + 32,

        DESC_ECU_CAL = 96 + 32 + 32 + 32,

        DESC_ECU_VIN = 96 + 32 + 32 + 32 + 32,

        DESC_ECU1 = 96 + 32 + 32 + 32 + 32 + 32,

        DESC_ECU2 = 96 + 32 + 32 + 32 + 32 + 32 + 32,

        FILEID = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        FILEID_SIZE = 32,

        ECUUNIQUE = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        ECUUNIQUE_SIZE = 32,

        DBDIFFID = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        DBDIFFID_SIZE = 32,

        DIFFZONE = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        DIFFZONE_SIZE = 32,

        /// <summary>
        /// ORI_MD5 covers 448–463 and PRT_DESC 480–543; bytes 464–479 and 544–1023 have no named
        /// field.
        /// </summary>
        ORI_MD5 = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        ORI_MD5_SIZE = 16,

        PRT_DESC = 96 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32 + 32,

        PRT_DESC_SIZE = 64,

        SIZE = 1024
    }


    /// <summary>
    /// Bit numbers rather than masks; as a shift, CKS_WR_OFF is 1 &lt;&lt; 25 = 0x02000000.
    /// </summary>
    public enum MFLAG_BIT
    {
        CKS_RD_OFF = 27,
        CKS_RD_OFF_MSG = 26,
        CKS_WR_OFF = 25,
        CKS_WR_OFF_MSG = 24,
        MD5_DISABLED = 23
    }

    public enum ASSOCIATE_OFFSET
    {
        /// <summary>
        /// The ECM slot at 32 holds a code byte, a 4-byte CRC32 at 33 and a 16-byte MD5 at 48; the
        /// TCM slot at 64 repeats those relative positions (0, 1, 16), and so do the last-write
        /// slots at 352 (32 × 11) and 384 (32 × 12).
        /// </summary>
        VERSIONE = 0,
        PRT = 2,
        OCCORRENZE = 4,
        TIPO_GESTIONE = 5,
        CKS = 14,

        ASSOCIA_CODICE_ECM = 32,
        ASSOCIA_CRC32_ECM = 33,
        ASSOCIA_CRC32_ECM_SIZE = 4,
        ASSOCIA_MD5_ECM = 48,
        ASSOCIA_MD5_ECM_SIZE = 16,

        ASSOCIA_CODICE_TCM = 64,
        ASSOCIA_CRC32_TCM = 65,
        ASSOCIA_MD5_TCM = 80,
        ASSOCIA_MD5_TCM_SIZE = 16,

        LAST_WRITE_CODICE_ECM = 32 * 11,
        LAST_WRITE_CRC32_ECM = 32 * 11 + 1,
        LAST_WRITE_MD5_ECM = 32 * 11 + 16,

        LAST_WRITE_CODICE_TCM = 32 * 12,
        LAST_WRITE_CRC32_TCM = 32 * 12 + 1,
        LAST_WRITE_MD5_TCM = 32 * 12 + 16,

        SIZE = 1024
    }

    public enum UNIQUE_VERSION
    {
        NOT_COMPRESSED = 0x100,
        COMPRESSED = 0x200
    }

    public enum SWPC_OFFSET
    {
        /// <summary>
        /// FILELOADED is one byte at 0 with COUNTER right after it; SERIALNUMBER spans 36–43, VIN
        /// 48–64, and PINCODE is 48 + 17 = 65, so its 5 bytes run 65–69 directly after the VIN.
        /// </summary>
        FILELOADED = 0,
        COUNTER = 0 + sizeof(byte),
        BYPASS = 16,
        VERSIONE = 32,
        PROTOCOL = 34,
        SERIALNUMBER = 36,
        SERIALNUMBER_SIZE = 8,
        CKS = 46,
        VIN = 48,
        VIN_SIZE = 17,
        PINCODE = 48 + 17 * sizeof(byte),
        PINCODE_SIZE = 5,
        SIZE = 128
    }

    public enum SWPC_FILE_LOADED
    {
        /// <summary>
        /// Only these two byte values are named; any other byte matches neither.
        /// </summary>
        LOAD = 0x01,
        NOTLOADED = 0xFF
    }


    /// <summary>
    /// Associate section offset (Ok)
    /// </summary>
    public struct s_ASSOCIATE
    {
        /// <summary>
        /// Like every struct here, a default instance has Present false and null arrays, so EcmTcm
        /// and the MD5 arrays must be allocated before use.
        /// </summary>
        public bool Present;
        public UInt16 Versione;
        public UInt16 Prt;
        public byte Occorrenze;
        public byte TipoGestione;
        public UInt16 Cks;
        public s_ECM_TCM[] EcmTcm;
        public s_ECM_TCM ECmTcmLastWrite;
    };

    /// <summary>
    /// Car data header (Ok)
    /// </summary>
    public struct s_CAR_DATA
    {
        /// <summary>
        /// Array widths come from DATA_OFFSET (SerialNumber 8, PrtFlags 4, Random 2, DbDiff 6, the
        /// four ID blocks 32, OriMd5 16, PrtDesc 64), but nothing in the struct enforces those
        /// lengths.
        /// </summary>
        public byte[] SerialNumber;
        public string CustomCode;
        public UInt16 PWG_Type;
        public UInt16 PWG_HW;
        public UInt16 PWG_SW;
        public UInt16 PWG_PRT_SW;
        public UInt16 PWG_Protocol;
        public byte EcuFam;
        public byte EcuModel;
        public byte EcuOption;
        public byte CommType;
        public UInt32 OriSize;
        public UInt32 DatSize;
        public byte[] PrtFlags;
        public UInt32 CksCode;
        public byte[] Random;
        public byte[] DbDiff;
        public s_ECU_DESC ECUDesc;
        public byte[] FILEID;
        public byte[] ECUUNIQUE;
        public byte[] DBDIFFID;
        public byte[] DIFFZONE;
        public byte[] OriMd5;
        public byte[] PrtDesc;
    };



    /// <summary>
    /// Data section (Ok)
    /// </summary>
    public struct s_DATA
    {
        public bool Present;
        /// <summary>
        /// Copying an s_DATA copies the struct fields but not the arrays they refer to, so copies
        /// share the same DiffArea, MD5Area and FileIDArea contents.
        /// </summary>
        public s_CAR_DATA CarData;
        public s_DIFF_AREA[] DiffArea;
        public MD5COMPUTE.MD5Area[] MD5Area;
        public s_FILEID[] FileIDArea;
    }

    /// <summary>
    /// Configuration file (Ok)
    /// </summary>
    public struct s_CFG
    {
        public bool Present;
        /// <summary>
        /// Copies of this struct share one MemoryStream, so reading through one copy moves the
        /// Position the other sees.
        /// </summary>
        public MemoryStream M;
    }

    /// <summary>
    /// Modifies file (Ok)
    /// </summary>
    public struct s_MOD
    {
        public bool Present;
        public s_DESC Desc;
        public MemoryStream M;
    }

    /// <summary>
    /// Diff file (Ok)
    /// </summary>
    public struct s_DIFF
    {
        public bool Present;
        /// <summary>
        /// Data.NumberOfBlocks and BlockList.Count are separate values; nothing here keeps them
        /// equal.
        /// </summary>
        public s_DIFF_DATA Data;
        public ICollection<s_DIFF_BLOCK> BlockList;
    }

    /// <summary>
    /// Diff description struct (Ok)
    /// </summary>
    public struct s_DIFF_DATA
    {
        public UInt32 CRC32Start;
        public UInt32 CRC32Size;
        public UInt32 CRC32Value;
        public s_DESC Desc;
        public UInt32 NumberOfBlocks;
    }

    /// <summary>
    /// Diff area description (Ok)
    /// </summary>
    public struct s_DIFF_BLOCK
    {
        /// <summary>
        /// The stored record gives Address only 3 bytes, so values above 0xFFFFFF do not fit it.
        /// </summary>
        public UInt32 Address;
        public byte Value;
    }

    /// <summary>
    /// Description (Ok)
    /// </summary>
    public struct s_DESC
    {
        public byte Type;
        public byte Length;
        public string Description;
    }


    /// <summary>
    /// Original File (Ok)
    /// </summary>
    public struct s_ORI
    {
        public bool Present;
        public MemoryStream M;
    }

    /// <summary>
    /// Printer File (Ok)
    /// </summary>
    public struct s_PRT
    {
        public bool Present;
        public MemoryStream M;
    }

    /// <summary>
    /// Other File (Ok)
    /// </summary>
    public struct s_OTHER
    {
        public bool Present;
        public MemoryStream M;
    }

    public struct s_HEADER
    {
        public UInt16 NumSections;
        public UInt16 Version;
    }

    /// <summary>
    /// Index section (Ok)
    /// </summary>
    public struct s_INDEX
    {
        /// <summary>
        /// Header.NumSections and SectionList.Count are independent; nothing here keeps them in
        /// step.
        /// </summary>
        public s_HEADER Header;
        public ICollection<s_INDEX_ENTRY> SectionList;
    };

    /// <summary>
    /// Index section entry (Ok)
    /// </summary>
    public struct s_INDEX_ENTRY
    {
        public byte Type;
        public UInt32 Start;
        public UInt32 Length;
        public UInt32 CRC32;
    };

    public struct s_FILEID
    {
        public int Start;
        public int Size;
    };

    public struct s_DIFF_AREA
    {
        public int Start;
        public int Size;
    };

    public struct s_ECM_TCM
    {
        /// <summary>
        /// One ECM/TCM pair in ASSOCIATE layout: a section byte, a CRC32 and a 16-byte MD5 for each
        /// side.
        /// </summary>
        public byte SectionECM;
        public UInt32 Crc32_ECM;
        public byte[] Md5_ECM;
        public byte SectionTCM;
        public UInt32 Crc32_TCM;
        public byte[] Md5_TCM;
    };

    public struct s_ECU_DESC
    {
        public s_DESC Type;
        public s_DESC HW;
        public s_DESC SW;
        public s_DESC CAL;
        public s_DESC VIN;
        public s_DESC ECU1;
        public s_DESC ECU2;
    };





    /// <summary>
    /// Pincode section (Ok)
    /// </summary>
    public struct s_SWPC
    {
        public bool Present;
        public s_SWPC_DATA Data;
    };

    public struct s_SWPC_DATA
    {
        /// <summary>
        /// Vin maps to the 17-byte VIN slot and PinCode to the 5-byte PINCODE slot of SWPC_OFFSET.
        /// </summary>
        public UInt16 Counter;
        public byte FileLoaded;
        public byte Bypass;
        public UInt16 Versione;
        public UInt16 Protocol;
        public byte[] SerialNumber;
        public UInt16 Cks;
        public string Vin;
        public byte[] PinCode;
    };
}
