/*
 * Lays out a 32-byte log header: after a version byte, each of six blocks (EEPROM, backup,
 * history, micro, ECU description, test data) has a 3-byte size and then a 2-byte CRC16, so block
 * k's size sits at 1 + 5k, e.g. TESTDATA at 26. s_LOG holds the six blocks; EEPROM records put
 * length at 2, flag at 3, a 4-byte time at 4 and data from 8.
 */
using System;

namespace WELLEMEX {
    public enum LOG_HEADER_OFFSET {
        VERSION = 0,
        EEPROM_SIZE = 1,
        EEPROM_CRC16 = 4,
        BACKUP_SIZE = 6,
        BACKUP_CRC16 = 9,
        HISTORY_SIZE = 11,
        HISTORY_CRC16 = 14,
        MICRO_SIZE = 16,
        MICRO_CRC16 = 19,
        ECUDESC_SIZE = 21,
        ECUDESC_CRC16 = 24,
        TESTDATA_SIZE = 26,
        TESTDATA_CRC16 = 29,
        SIZE = 32
    }

    enum EEPROM_RECORD_OFFSET {
        LENGTH = 2,
        FLAG = 2 + 1,
        TIME = 2 + 1 + 1,
        DATA = 2 + 1 + 1 + sizeof(UInt32)
    }

    /// <summary>
    /// Log section
    /// </summary>
    public struct s_LOG {
        public byte[] EEprom;
        public byte[] Backup;
        public byte[] History;
        public byte[] Micro;
        public byte[] ECUDesc;
        public byte[] TestData;
    };

    /// <summary>
    /// Eeprom records
    /// </summary>
    public struct s_EEPROM_RECORD {
        public byte Length;
        public byte Flag;
        public UInt32 Time;
        public byte[] Data;
        public byte Checksum;
    }

    public struct s_EEPROM_LINE {
        public bool Private;
        public String Text;
    }
}
