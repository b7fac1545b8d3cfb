using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MD5COMPUTE
{
    /// <summary>
    /// An area of a buffer taken into a MD5
    /// </summary>
    public struct MD5Area
    {
        public int Start;
        public int Size;
    }

    /// <summary>
    /// MD5 of buffers and of areas of them
    /// </summary>
    public class MD5Comp
    {
        /// <summary>
        /// Calculate the MD5 of a buffer
        /// </summary>
        /// <param name="Data">The data</param>
        /// <param name="MD5">The resulting 16 bytes</param>
        public void Calculate(byte[] Data, ref byte[] MD5)
        {
            using (HashAlgorithm Hash = System.Security.Cryptography.MD5.Create())
                MD5 = Hash.ComputeHash(Data);
        }

        /// <summary>
        /// Calculate the MD5 of the bytes of some areas of a buffer, taken in order
        /// </summary>
        /// <param name="Data">The data</param>
        /// <param name="Areas">The areas to hash</param>
        /// <param name="MD5">The resulting 16 bytes</param>
        public void Calculate(byte[] Data, MD5Area[] Areas, ref byte[] MD5)
        {
            MemoryStream AreaData = new MemoryStream();
            foreach (MD5Area Area in Areas)
                AreaData.Write(Data, Area.Start, Area.Size);
            Calculate(AreaData.ToArray(), ref MD5);
        }

        /// <summary>
        /// Compare the MD5 of a buffer with a known MD5
        /// </summary>
        /// <param name="Data">The data</param>
        /// <param name="MD5">The known MD5</param>
        /// <returns>True when the data's MD5 differs from the known one</returns>
        public bool Compare(byte[] Data, byte[] MD5)
        {
            byte[] DataMD5 = null;
            Calculate(Data, ref DataMD5);
            return !DataMD5.SequenceEqual(MD5);
        }
    }
}
