namespace MELLENO {
    using System;

    public enum e_HEADER { 
        // Struttura file
        SIZE = 16,
        VERSION = 0, VERSION_LENGHT = 2,
        SIGNAL = 2
    }

    public enum e_SIGNAL {
        // Lunghezza massima 64 bytes


        SIZE = 64,
        STARTPOSITION = 0,      // Size: 1 byte
        VALUE_LENGHT = 1,       // Size: 1 byte
        BYTEORDER = 2,          // Size: 1 byte -> 0x00 (HH LL) | 0x01 (LL HH)

        PARAMETERLENGHT = 4,    // Size: 4 bytes

        P1 = PARAMETERLENGHT,
        P2 = PARAMETERLENGHT * 2,
        P3 = PARAMETERLENGHT * 3,
        P4 = PARAMETERLENGHT * 4,

        DESCRIPTION = PARAMETERLENGHT * 8,
        DESCRIPTIONLENGHT = PARAMETERLENGHT * 8,

        MINSTART = PARAMETERLENGHT * 5,
        MAXSTART = PARAMETERLENGHT * 6,
        EXTREMELENGHT = PARAMETERLENGHT
    }

    public enum e_RESULT {
        DATA = 0,
        TIMESTAMPSIZE = 4,
        CHECKSUMLENGHT = 2
    }
    
    public enum BYTEORDER { HL = 0x00, LH = 0x01 }

    public struct s_HEADER {
        public byte[] Version;
        public byte Signal;
    }

    public struct s_SIGNAL {
        public byte StartPosition;      // Size: 1 byte
        public byte Lenght;             // Size: 1 byte
        public byte ByteOrder;          // Size: 1 byte -> 0x00 (HH LL) | 0x01 (LL HH)

        public byte[] p1;               // Size: 4 bytes
        public byte[] p2;               // Size: 4 bytes
        public byte[] p3;               // Size: 4 bytes
        public byte[] p4;               // Size: 4 bytes
        public byte[] Minimum;          // Size: 4 bytes
        public byte[] Maximum;          // Size: 4 bytes

        public byte[] Description;      // Size: 32 bytes

    }

    public struct s_RESULT {
        // Ciascun risultato avrà la seguente struttura

        public byte[] Data;             // Dimensione Variabile
        public byte[] TimeStamp;        // 0x04 Bytes
        public byte[] Checksum;         // 0x02 Bytes
    }

    public struct s_RESULT_INDEX {
        public int DATALENGHT;
        public int TIMESTAMP;
        public int CHECKSUM;
        public int SIZE;
    }
}
