using System.IO;

namespace CRCCOMPUTE
{
    /// <summary>
    /// Standard CRC-32
    /// </summary>
    public class CRC32
    {
        /// <summary>
        /// Calculate the CRC-32 of a buffer
        /// </summary>
        /// <param name="Data">The data</param>
        /// <returns>The CRC-32 value</returns>
        public uint Calculate(byte[] Data)
        {
            return (uint)new Ionic.Crc.CRC32().GetCrc32(new MemoryStream(Data));
        }
    }
}
