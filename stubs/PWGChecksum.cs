// STAND-IN for the maker's checksum library (PWGChecksum.dll and its formula DLLs, found through SetDLLPath),
// which can't be had here. It knows one formula, number 1, the one the RgldbfDLL stand-in writes into its records.
using System;

namespace PWGCHECKSUM
{
    /// <summary>
    /// Checksum correction library (stand-in)
    /// </summary>
    public class CKS
    {
        /// <summary>
        /// Unknown formula
        /// </summary>
        public const int ERR_UNKNOWN_FORMULA = -1;

        private string DLLPath = "";

        /// <summary>
        /// Set the folder of the formula DLLs
        /// </summary>
        public void SetDLLPath(string Path)
        {
            DLLPath = Path;
        }

        /// <summary>
        /// Check the checksum of a modified file and, with Modify, correct it.
        /// Formula 1: 16-bit sum of the first Size-2 bytes, kept big-endian in the two bytes after them.
        /// </summary>
        /// <returns>1 when the stored checksum was wrong, 0 when it was right, a negative code for an unknown formula</returns>
        public int CalcolaChecksum(int Formula, byte[] Mod, byte[] Ori, int Size, bool Modify)
        {
            if (Formula != 1)
                return ERR_UNKNOWN_FORMULA;

            UInt16 Sum = 0;
            for (int i = 0; i < Size - 2; i++)
                Sum += Mod[i];

            if (Mod[Size - 2] == (byte)(Sum >> 8) && Mod[Size - 1] == (byte)Sum)
                return 0;

            if (Modify)
            {
                Mod[Size - 2] = (byte)(Sum >> 8);
                Mod[Size - 1] = (byte)Sum;
            }
            return 1;
        }
    }
}
