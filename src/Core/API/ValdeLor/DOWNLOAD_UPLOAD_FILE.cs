using System;

namespace WELLEMEX {
    /// <summary>
    /// LOG file header struct.
    /// </summary>
    public struct s_LOG_HEADER {
        /// <summary>
        /// Log version.
        /// </summary>
        public byte             Version;
        /// <summary>
        /// EEprom section.
        /// </summary>
        public s_LOG_HEADER_SECTION EEprom;
        /// <summary>
        /// Backup section.
        /// </summary>
        public s_LOG_HEADER_SECTION Backup;
        /// <summary>
        /// History section.
        /// </summary>
        public s_LOG_HEADER_SECTION History;
        /// <summary>
        /// Microstrategy section.
        /// </summary>
        public s_LOG_HEADER_SECTION Micro;
        /// <summary>
        /// ECUDesc section.
        /// </summary>
        public s_LOG_HEADER_SECTION ECUDesc;
        /// <summary>
        /// TestData section.
        /// </summary>
        public s_LOG_HEADER_SECTION TestData;
    };
    /// <summary>
    /// LOG file header singol section struct.
    /// </summary>
    public struct s_LOG_HEADER_SECTION {
        /// <summary>
        /// TRUE if section is present.
        /// </summary>
        public bool Present;
        /// <summary>
        /// Size of uncompressed section.
        /// </summary>
        public uint Size;
        /// <summary>
        /// Section CRC16 value.
        /// </summary>
        public UInt16 CRC16;
    };
}
