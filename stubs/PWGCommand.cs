// STAND-IN for the Powergate device and its USB library (PWGCOMMAND), which can't be had here: an in-memory device.
// Files are kept by device path (case and leading separator ignored, '\' and '/' alike); settings, images, languages
// and the log are kept as device files too. Unlock_Device and Erase_PWG_SendKey refuse every key: no key is made here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommonResources;
using CRCCOMPUTE;
using MD5COMPUTE;

namespace PWGCOMMAND
{
    /// <summary>
    /// Device types
    /// </summary>
    public enum DEV_TYPE
    {
        NULL = 0,
        PWG3 = 1
    }

    /// <summary>
    /// Device information
    /// </summary>
    public struct s_DEVICE_INFO
    {
        public string SN;
    }

    /// <summary>
    /// A connected device
    /// </summary>
    public struct s_DEVICE
    {
        public DEV_TYPE Type;
        public s_DEVICE_INFO Info;

        public s_DEVICE(DEV_TYPE Type)
        {
            this.Type = Type;
            Info = new s_DEVICE_INFO();
            Info.SN = "";
        }
    }

    /// <summary>
    /// Device commands (stand-in)
    /// </summary>
    public class PWGCommand
    {
        public const int PWGCOMMSERR_NOERROR = 0;
        public const int PWGCOMMSERR_INVALIDFILE = 65;
        public const int PWGCOMMSERR_FILENOTFOUND = 73;
        public const int PWGCOMMSERR_KEYREFUSED = 90;

        private Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        private Random Rnd = new Random();
        private IntPtr MessageHandle = IntPtr.Zero;

        private static string DevicePath(string Path)
        {
            return Path.Replace('/', '\\').TrimStart('\\').ToUpperInvariant();
        }

        /// <summary>
        /// The signature of a seed, as the device makes it and the service checks it
        /// </summary>
        internal static byte[] SignatureFor(long Seed)
        {
            byte[] Signature = null;
            new MD5Comp().Calculate(Encoding.ASCII.GetBytes("PWG3 signature " + Seed), ref Signature);
            return Signature;
        }

        /// <summary>
        /// Text of an error code
        /// </summary>
        public string ErrorText(int Code)
        {
            switch (Code)
            {
                case PWGCOMMSERR_NOERROR: return "No error";
                case PWGCOMMSERR_INVALIDFILE: return "Invalid file";
                case PWGCOMMSERR_FILENOTFOUND: return "File not found";
                case PWGCOMMSERR_KEYREFUSED: return "Key refused by the device";
                default: return "Device error " + Code;
            }
        }

        /// <summary>
        /// Keep the window handle that receives the device messages
        /// </summary>
        public void SetMessageHandle(IntPtr Handle)
        {
            MessageHandle = Handle;
        }

        /// <summary>
        /// Write a file on the device
        /// </summary>
        public int UploadFile(int DeviceIndex, string Path, byte[] Data, int Length)
        {
            byte[] Content = new byte[Length];
            Array.Copy(Data, Content, Length);
            Files[DevicePath(Path)] = Content;
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Read a file from the device
        /// </summary>
        public int DownloadFile(int DeviceIndex, string Path, ref byte[] Data)
        {
            if (!Files.TryGetValue(DevicePath(Path), out Data))
                return PWGCOMMSERR_INVALIDFILE;
            Data = (byte[])Data.Clone();
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Tell if a file is on the device
        /// </summary>
        public int File_Exist(int DeviceIndex, string Folder, string Name)
        {
            return Files.ContainsKey(DevicePath(Folder + "\\" + Name)) ? PWGCOMMSERR_NOERROR : PWGCOMMSERR_FILENOTFOUND;
        }

        /// <summary>
        /// CRC-32 of a device file, its bytes reversed
        /// </summary>
        public int File_CRC32(int DeviceIndex, string Path, ref uint CRC)
        {
            byte[] Data;
            if (!Files.TryGetValue(DevicePath(Path), out Data))
                return PWGCOMMSERR_FILENOTFOUND;
            CRC = new ConvertValue().ReverseUInt32(new CRC32().Calculate(Data));
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Delete a device file
        /// </summary>
        public int Delete_File(int DeviceIndex, string Path)
        {
            return Files.Remove(DevicePath(Path)) ? PWGCOMMSERR_NOERROR : PWGCOMMSERR_FILENOTFOUND;
        }

        /// <summary>
        /// Store an image on the device
        /// </summary>
        public int Upload_Image(int DeviceIndex, MemoryStream Image, string Name)
        {
            byte[] Data = Image.ToArray();
            return UploadFile(DeviceIndex, "IMAGES\\" + Name, Data, Data.Length);
        }

        /// <summary>
        /// Store a language file, from memory
        /// </summary>
        public int Upload_Language(int DeviceIndex, byte[] Data, string Name)
        {
            return UploadFile(DeviceIndex, "LANGUAGE\\" + Name, Data, Data.Length);
        }

        /// <summary>
        /// Store a language file, from a file of the computer
        /// </summary>
        public int Upload_Language(int DeviceIndex, string PcFile, string Extension)
        {
            return Upload_Language(DeviceIndex, File.ReadAllBytes(PcFile), Extension);
        }

        /// <summary>
        /// Store a datalogging language file, from a file of the computer
        /// </summary>
        public int Upload_Datalogging_Language(int DeviceIndex, string PcFile, string Extension)
        {
            byte[] Data = File.ReadAllBytes(PcFile);
            return UploadFile(DeviceIndex, "DATALOG\\" + Extension, Data, Data.Length);
        }

        /// <summary>
        /// Set the display brightness
        /// </summary>
        public int Set_Brightness(int DeviceIndex, short Brightness)
        {
            byte[] Data = Encoding.ASCII.GetBytes(Brightness.ToString());
            return UploadFile(DeviceIndex, "SETTINGS\\BRIGHTNESS", Data, Data.Length);
        }

        /// <summary>
        /// Set the ECU management flags
        /// </summary>
        public int Set_EcuManagement(int DeviceIndex, byte ManageEcu, byte ManageType)
        {
            return UploadFile(DeviceIndex, "SETTINGS\\ECUMANAGEMENT", new byte[] { ManageEcu, ManageType }, 2);
        }

        /// <summary>
        /// Set the startup language
        /// </summary>
        public int Set_Language(int DeviceIndex, byte[] Language)
        {
            return UploadFile(DeviceIndex, "SETTINGS\\LANGUAGE", Language, Language.Length);
        }

        /// <summary>
        /// Append a code to the device log
        /// </summary>
        public int WriteLogMessage(int DeviceIndex, string Code)
        {
            byte[] Log = null;
            DownloadFile(DeviceIndex, "LOG\\PWG.LOG", ref Log);
            byte[] Data = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(Log ?? new byte[0]) + Code + "\r\n");
            return UploadFile(DeviceIndex, "LOG\\PWG.LOG", Data, Data.Length);
        }

        /// <summary>
        /// Sign a seed given by the service
        /// </summary>
        public int Generate_Signature(int DeviceIndex, long Seed, ref byte[] Signature)
        {
            Signature = SignatureFor(Seed);
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Get the challenge of the unlock
        /// </summary>
        public int Get_Unlock_Seed(int DeviceIndex, ref uint Challenge)
        {
            Challenge = (uint)Rnd.Next();
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Unlock the device with a key: the stand-in refuses every key
        /// </summary>
        public int Unlock_Device(int DeviceIndex, uint Response)
        {
            return PWGCOMMSERR_KEYREFUSED;
        }

        /// <summary>
        /// Get the seed of the erase: 3 bytes of header, then 640 bytes
        /// </summary>
        public int Erase_PWG_GetSeed(int DeviceIndex, ref byte[] Data)
        {
            Data = new byte[3 + 640];
            Rnd.NextBytes(Data);
            return PWGCOMMSERR_NOERROR;
        }

        /// <summary>
        /// Erase the device with a key: the stand-in refuses every key
        /// </summary>
        public int Erase_PWG_SendKey(int DeviceIndex, byte[] Key)
        {
            return PWGCOMMSERR_KEYREFUSED;
        }
    }
}
