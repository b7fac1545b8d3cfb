// STAND-IN for the maker's web service client (PWGSERVICE), which can't be had here. Packages come from this machine:
// the environment variable PWGSERVICE_DIR names a folder with one sub-folder per package ID, holding the package's files
// and a file VERSION with its 4-digit version. The licence server (GetUnlockKey, GetEraseKey) always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CRCCOMPUTE;
using MD5COMPUTE;

namespace PWGSERVICE
{
    /// <summary>
    /// Contracts of the service
    /// </summary>
    public enum CONTRACTS
    {
        CARS,
        BIKE,
        TRACTOR,
        BOAT
    }

    /// <summary>
    /// A vehicle group the user has
    /// </summary>
    public struct s_GROUP
    {
        public string ID;
    }

    /// <summary>
    /// A licence the user has
    /// </summary>
    public struct s_LICENSE
    {
    }

    /// <summary>
    /// A file of a package
    /// </summary>
    public struct s_UPDFILEINFO
    {
        public string Name;
        public byte[] MD5;
        public uint CRC32;
    }

    /// <summary>
    /// A protocol already run
    /// </summary>
    public struct s_REPORT
    {
        public string FileName;
        public uint CRC32;
    }

    /// <summary>
    /// Tool service client (stand-in)
    /// </summary>
    public class CPWGToolService
    {
    }

    /// <summary>
    /// Web service client (stand-in)
    /// </summary>
    public class CPWGService
    {
        public const int PWGSERR_NOERROR = 0;
        public const int PWGSERR_NOPACKAGE = -1;
        public const int PWGSERR_NOFILE = -2;
        public const int PWGSERR_SIGNATURE = -3;
        public const int PWGSERR_LICENSE = -4;

        private string PackageID = "";
        private long LastSeed;
        private bool SeedGiven = false;
        private Random Rnd = new Random();
        private IntPtr MessageHandle = IntPtr.Zero;

        private string PackageDir()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("PWGSERVICE_DIR") ?? "", PackageID);
        }

        /// <summary>
        /// Text of an error code
        /// </summary>
        public string ErrorText(int Code)
        {
            switch (Code)
            {
                case PWGSERR_NOERROR: return "No error";
                case PWGSERR_NOPACKAGE: return "Package not found: " + PackageID;
                case PWGSERR_NOFILE: return "File not found in package " + PackageID;
                case PWGSERR_SIGNATURE: return "Signature refused";
                case PWGSERR_LICENSE: return "Licence refused";
                default: return "Service error " + Code;
            }
        }

        /// <summary>
        /// Keep the window handle that receives the service messages
        /// </summary>
        public void SetMessageHandle(IntPtr Handle)
        {
            MessageHandle = Handle;
        }

        /// <summary>
        /// Select the package
        /// </summary>
        public void SetPackageID(string ID)
        {
            PackageID = ID;
        }

        /// <summary>
        /// List the files of the package and give its version
        /// </summary>
        public int MakeDownloadList(ref List<s_UPDFILEINFO> List, ref string Version)
        {
            string Dir = PackageDir();
            if (!File.Exists(Path.Combine(Dir, "VERSION")))
                return PWGSERR_NOPACKAGE;

            Version = File.ReadAllText(Path.Combine(Dir, "VERSION")).Trim();
            foreach (string FileName in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).Where(x => x != Path.Combine(Dir, "VERSION")))
            {
                byte[] Data = File.ReadAllBytes(FileName);
                s_UPDFILEINFO Info = new s_UPDFILEINFO();
                Info.Name = FileName.Substring(Dir.Length + 1);
                new MD5Comp().Calculate(Data, ref Info.MD5);
                Info.CRC32 = new CRC32().Calculate(Data);
                List.Add(Info);
            }
            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Get the bytes of a file of the package
        /// </summary>
        public int DownloadFile(s_UPDFILEINFO Info, ref byte[] Data)
        {
            string FileName = Path.Combine(PackageDir(), Info.Name);
            if (!File.Exists(FileName))
                return PWGSERR_NOFILE;
            Data = File.ReadAllBytes(FileName);
            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Give a new seed for the device to sign
        /// </summary>
        public int GetSignatureSeed(ref long Seed)
        {
            LastSeed = ((long)Rnd.Next() << 31) | (long)Rnd.Next();
            SeedGiven = true;
            Seed = LastSeed;
            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Check the device's signature of the last seed
        /// </summary>
        public int ValidateSignature(byte[] Signature)
        {
            if (SeedGiven && Signature != null && Signature.SequenceEqual(PWGCOMMAND.PWGCommand.SignatureFor(LastSeed)))
                return PWGSERR_NOERROR;
            return PWGSERR_SIGNATURE;
        }

        /// <summary>
        /// Licence server: the key of an unlock challenge. The stand-in always refuses.
        /// </summary>
        public int GetUnlockKey(uint Challenge, ref uint Response)
        {
            return PWGSERR_LICENSE;
        }

        /// <summary>
        /// Licence server: the key of an erase seed. The stand-in always refuses.
        /// </summary>
        public int GetEraseKey(string SerialNumber, byte[] Seed, ref byte[] Key)
        {
            return PWGSERR_LICENSE;
        }
    }
}
