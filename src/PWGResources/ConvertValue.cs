using System;

namespace CommonResources
{
    /// <summary>
    /// Byte order conversions for the big-endian fields of the PWG file formats
    /// </summary>
    public class ConvertValue
    {
        /// <summary>
        /// Swap the two bytes of a value
        /// </summary>
        public UInt16 ReverseUInt16(UInt16 Value)
        {
            return (UInt16)((Value >> 8) | (Value << 8));
        }

        /// <summary>
        /// Reverse the four bytes of a value
        /// </summary>
        public UInt32 ReverseUInt32(UInt32 Value)
        {
            return (Value >> 24) | ((Value >> 8) & 0x0000FF00) | ((Value << 8) & 0x00FF0000) | (Value << 24);
        }

        /// <summary>
        /// Read a 3-byte big-endian value
        /// </summary>
        /// <param name="SrcBuffer">The buffer holding the value</param>
        /// <param name="Offset">The position of its first byte</param>
        public uint ReadINT24(byte[] SrcBuffer, uint Offset)
        {
            return ((uint)SrcBuffer[Offset] << 16) | ((uint)SrcBuffer[Offset + 1] << 8) | SrcBuffer[Offset + 2];
        }

        /// <summary>
        /// Write the low 3 bytes of a value big-endian
        /// </summary>
        /// <param name="Value">The value to write</param>
        /// <param name="DstBuffer">The destination buffer</param>
        /// <param name="Offset">The position of the first byte</param>
        public void WriteINT24(uint Value, byte[] DstBuffer, uint Offset)
        {
            DstBuffer[Offset] = (byte)(Value >> 16);
            DstBuffer[Offset + 1] = (byte)(Value >> 8);
            DstBuffer[Offset + 2] = (byte)Value;
        }
    }
}
