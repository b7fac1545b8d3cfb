using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Runtime;
using System.Xml.Serialization;
using Ionic.Crc;
using Ionic.Zlib;
using PWGBACKUPDEFS;
using CRCCOMPUTE;
using MD5COMPUTE;
using CommonResources;
using System.ComponentModel;

namespace PWGBACKUPDEFS
{
    /// <summary>
    /// This class represent the file structure of a PWG backup
    /// </summary>
    public class PWGSTRUCTURE : IDisposable
    {
        private ConvertValue CNV = new ConvertValue();

        #region Public Properties

        public s_INDEX INDEX;
        public s_DATA DATA, DATA_TCM;
        public s_ORI ORI;
        public s_MOD MOD1;
        public s_MOD MOD2;
        public s_MOD MOD3;
        public s_MOD MOD4;
        public s_MOD MOD5;
        public s_DIFF DIFF1;
        public s_DIFF DIFF2;
        public s_DIFF DIFF3;
        public s_DIFF DIFF4;
        public s_DIFF DIFF5;
        public s_ORI ORI_TCM;
        public s_MOD MOD1_TCM;
        public s_MOD MOD2_TCM;
        public s_DIFF DIFF1_TCM;
        public s_DIFF DIFF2_TCM;
        public s_CFG CFG;
        public s_PRT PRT;
        public s_SWPC SWPC;
        public s_OTHER OTHER;
        public s_SWPC SWPC_TCM;
        public s_OTHER OTHER_TCM;
        public s_ASSOCIATE ASSOCIATE;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public PWGSTRUCTURE()
        {
            INDEX =new s_INDEX();
            DATA =new s_DATA();
            DATA_TCM = new s_DATA();
            
            DATA.CarData.SerialNumber = new byte[8];
            DATA.CarData.Random = new byte[2];
            DATA.CarData.PrtFlags = new byte[4];
            DATA.CarData.DbDiff = new byte[6];
            DATA.CarData.FILEID = new byte[32];
            DATA.CarData.ECUUNIQUE = new byte[32];
            DATA.CarData.DBDIFFID = new byte[32];
            DATA.CarData.DIFFZONE = new byte[32];
            DATA.CarData.OriMd5 = new byte[16];
            DATA.CarData.PrtDesc = new byte[64];

            DATA_TCM.CarData.SerialNumber = new byte[8];
            DATA_TCM.CarData.Random = new byte[2];
            DATA_TCM.CarData.PrtFlags = new byte[4];
            DATA_TCM.CarData.DbDiff = new byte[6];
            DATA_TCM.CarData.FILEID = new byte[32];
            DATA_TCM.CarData.ECUUNIQUE = new byte[32];
            DATA_TCM.CarData.DBDIFFID = new byte[32];
            DATA_TCM.CarData.DIFFZONE = new byte[32];
            DATA_TCM.CarData.OriMd5 = new byte[16];
            DATA_TCM.CarData.PrtDesc = new byte[64];

            ORI = new s_ORI(); 
            MOD1 = new s_MOD(); 
            MOD2 = new s_MOD(); 
            MOD3 = new s_MOD(); 
            MOD4 = new s_MOD(); 
            MOD5 = new s_MOD(); 
            DIFF1 = new s_DIFF(); 
            DIFF2 = new s_DIFF(); 
            DIFF3 = new s_DIFF(); 
            DIFF4 = new s_DIFF(); 
            DIFF5 = new s_DIFF(); 
            ORI_TCM = new s_ORI(); 
            MOD1_TCM = new s_MOD(); 
            MOD2_TCM = new s_MOD(); 
            DIFF1_TCM = new s_DIFF(); 
            DIFF2_TCM = new s_DIFF();
            
            CFG = new s_CFG(); 
            PRT = new s_PRT(); 
            
            SWPC = new s_SWPC(); 
            SWPC_TCM = new s_SWPC();


            SWPC.Data.SerialNumber =new byte[8];
            SWPC.Data.PinCode = new byte[5];
            SWPC_TCM.Data.SerialNumber = new byte[8];
            SWPC_TCM.Data.PinCode = new byte[5];
            
            OTHER = new s_OTHER(); 
            OTHER_TCM = new s_OTHER();

            ASSOCIATE =new s_ASSOCIATE();
            ASSOCIATE.EcmTcm = new s_ECM_TCM[5];
            for (int i = 0; i < 5; i++)
            {
                ASSOCIATE.EcmTcm[i].Md5_ECM = new byte[16];
                ASSOCIATE.EcmTcm[i].Md5_TCM = new byte[16];
            }
            ASSOCIATE.ECmTcmLastWrite = new s_ECM_TCM();
            ASSOCIATE.ECmTcmLastWrite.Md5_ECM = new byte[16];
            ASSOCIATE.ECmTcmLastWrite.Md5_TCM = new byte[16];
        }
        #endregion

        #region Disposable Pattern
        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        private bool disposed = false;

        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    if (ORI.M != null)
                        { ORI.M.Dispose(); }
                    if (MOD1.M != null)
                        { MOD1.M.Dispose(); }
                    if (MOD2.M != null)
                        { MOD2.M.Dispose(); }
                    if (MOD3.M != null)
                        { MOD3.M.Dispose(); }
                    if (MOD4.M != null)
                        { MOD4.M.Dispose(); }
                    if (MOD5.M != null)
                        { MOD5.M.Dispose(); }

                    if (CFG.M != null)
                        { CFG.M.Dispose(); }
                    if (PRT.M != null)
                        { PRT.M.Dispose(); }

                    if (OTHER.M != null)
                        { OTHER.M.Dispose(); }

                    if (ORI_TCM.M != null)
                        { ORI_TCM.M.Dispose(); }
                    if (MOD1_TCM.M != null)
                        { MOD1_TCM.M.Dispose(); }
                    if (MOD2_TCM.M != null)
                        { MOD2_TCM.M.Dispose(); }
                    if (OTHER_TCM.M != null)
                        { OTHER_TCM.M.Dispose(); }
                }

                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed, 
                // but before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.
            }
            disposed = true;
        }


        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // Do not provide destructors in types derived from this class.
        ~PWGSTRUCTURE()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion

        public void DumpDATA(s_DATA DATA,ref List<string> DstList)
        {
            DstList.Add("Ser.Number: " + BitConverter.ToString(DATA.CarData.SerialNumber).Replace("-", string.Empty));

            DstList.Add("Customer: " + DATA.CarData.CustomCode);
            DstList.Add("Type: " + Convert.ToString(DATA.CarData.PWG_Type));
            DstList.Add("Hardware: " + Convert.ToString(DATA.CarData.PWG_HW, 16).Insert(1, "."));
            DstList.Add("Firmware: " + Convert.ToString(DATA.CarData.PWG_SW, 16).Insert(1, "."));
            DstList.Add("Protocol: " + Convert.ToString(DATA.CarData.PWG_Protocol));
            DstList.Add("Prt SW: " + Convert.ToString(DATA.CarData.PWG_PRT_SW, 16).Insert(1, "."));
            DstList.Add("ECU Fam.: 0x" + Convert.ToString(DATA.CarData.EcuFam, 16));
            DstList.Add("ECU Model: 0x" + Convert.ToString(DATA.CarData.EcuModel, 16));
            DstList.Add("ECU Type: " + DATA.CarData.ECUDesc.Type.Description);
            DstList.Add("ECU HW: " + DATA.CarData.ECUDesc.HW.Description);
            DstList.Add("ECU SW: " + DATA.CarData.ECUDesc.SW.Description);
            DstList.Add("CAL: " + DATA.CarData.ECUDesc.CAL.Description);
            DstList.Add("VIN/SN: " + DATA.CarData.ECUDesc.VIN.Description);
            DstList.Add("ECU1: " + DATA.CarData.ECUDesc.ECU1.Description);
            DstList.Add("ECU2: " + DATA.CarData.ECUDesc.ECU2.Description);
        }

        #region Private Reading methods

        #region Other

        /// <summary>
        /// Read a string descriptor and assign it to the filestructure property
        /// </summary>
        /// <param name="SrcBuffer">The buffer where the descriptor is located</param>
        /// <param name="Offset">The buffer position where search the descriptor</param>
        /// <param name="Desc">The destination descriptor</param>
        public void BufferToDesc(byte[] SrcBuffer,uint Offset, ref s_DESC Desc)
        {
            Desc.Type = SrcBuffer[Offset];
            Desc.Length = SrcBuffer[Offset+1];
            Desc.Description = "";
            if (Desc.Length == 0) { return; }
            
            byte[] temp = new byte[Desc.Length];
            Array.Copy(SrcBuffer, Offset + 2, temp, 0, Desc.Length);
            
            if (Desc.Type == 0x01)
            {
                Desc.Description = BitConverter.ToString(temp).Replace("-", "");
                return;
            }

            if (Desc.Type == 0x02)
            {
                if ((Desc.Length & 0x01) == 0x01)
                    Desc.Length--;

                for (int i = 0; i < Desc.Length - 0x02; i += 0x02)
                { Array.Reverse(temp, i, 0x02); }
            }
            
            if ((Desc.Length <= 32) && Array.TrueForAll(temp, delegate(byte c) { return ((c & 0x80) == 0x00); }))
                Desc.Description = Encoding.ASCII.GetString(temp);
            else
                Desc.Description = "*****";
        }
        
        /// <summary>
        /// Convert a string string to descriptor structure
        /// </summary>
        /// <param name="SrcString">The source string</param>
        /// <param name="Desc">The destination descriptor</param>
        /// <remarks>
        /// If more than 20 char still converted only 20 char
        /// </remarks>
        public void StringToDesc(string SrcString, ref s_DESC Desc)
        {
            if (SrcString.Length > 20)
                SrcString = SrcString.Substring(0, 20);

            Desc.Type = 0x00;
            Desc.Length = (byte)SrcString.Length;
            Desc.Description = SrcString;
        }
                
        #endregion

        #region INDEX
        /// <summary>
        /// Read the buffer containing INDEX and fill the INDEX property
        /// </summary>
        /// <param name="SrcBuffer">The source buffer that contains INDEX datas</param>
        /// <param name="Offset">The source buffer position for the first INDEX sector</param>
        public void BufferToINDEX(byte[] SrcBuffer, uint Offset, ref s_INDEX INDEX)
        {
            // Read number of sections
            INDEX.Header.NumSections = (CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 12)));
            // Read header version
            INDEX.Header.Version = (BitConverter.ToUInt16(SrcBuffer, (int)Offset + 14));
            // Read sections list
            INDEX.SectionList = new List<s_INDEX_ENTRY>();
            for (int i = 0; i < INDEX.Header.NumSections; i++)
            {
                s_INDEX_ENTRY iE = new s_INDEX_ENTRY();
                long iPos = Offset + 16 + i * 16;
                iE.Type = SrcBuffer[iPos];
                iE.Start = (UInt32)CNV.ReadINT24(SrcBuffer, (uint)iPos + 1);
                iE.Length = (UInt32)CNV.ReadINT24(SrcBuffer, (uint)iPos + 4);
                iE.CRC32 = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)iPos + 7));
                INDEX.SectionList.Add(iE);
            }
        }

        public int SectionSize(SECTION_ID SectionID)
        {
            foreach (s_INDEX_ENTRY idx in INDEX.SectionList)
            {
                if (idx.Type == (byte)SectionID)
                {
                    return (int)idx.Length;
                }
            }
            return 0;
        }
        
        #endregion
               
        #region MOD        
        /// <summary>
        /// Build the MOD section based on a predefine ORI and DIFF section
        /// </summary>
        /// <param name="ORI">The Origin section that will serve to build the MOD section</param>
        /// <param name="MOD">The destination section</param>
        /// <param name="DIFF">The differences from ORI to MOD</param>
        public void ApplyDiff(s_ORI ORI, ref s_MOD MOD, ref s_DIFF DIFF)
        {
            byte[] oriData = ORI.M.ToArray();

            for (int i = 0; i < (int)DIFF.BlockList.Count; i++)
            {
                s_DIFF_BLOCK Block = DIFF.BlockList.ElementAt(i);
                oriData[Block.Address] = Block.Value;
            }
            
            MOD.M = new MemoryStream(oriData);
            MOD.Desc = DIFF.Data.Desc;
            MOD.Present = true;

            return;
        }
        #endregion

        #region DIFF

        /// <summary>
        /// Build the DIFF section based on ORI and MOD sections
        /// </summary>
        /// <param name="DiffArea">The area where differences must be computed</param>
        /// <param name="ORI">The ORI section</param>
        /// <param name="MOD">The MOD section</param>
        /// <param name="DIFF">The destination section that will contain the differencies between ORI and MOD</param>
        /// <remarks>
        /// If number of difference is more than the 25% the differencies are discarded
        /// and the resulting section is considered not present
        /// </remarks>
        public void CreateDiff(s_DIFF_AREA[] DiffArea, s_ORI ORI, ref s_MOD MOD, ref s_DIFF DIFF)
        {
            List<s_DIFF_BLOCK> resultDiffBlockList = new List<s_DIFF_BLOCK>();
            byte[] oriData = ORI.M.ToArray();
            byte[] modData = MOD.M.ToArray();

            foreach (s_DIFF_AREA diffArea in DiffArea)
            {
                for (int iPos = diffArea.Start; iPos < (diffArea.Start + diffArea.Size); iPos++)
                {
                    if (oriData[iPos] != modData[iPos])
                    {
                        s_DIFF_BLOCK DiffBlock=new s_DIFF_BLOCK();
                        DiffBlock.Address = (uint)iPos;
                        DiffBlock.Value = modData[iPos];
                        resultDiffBlockList.Add(DiffBlock);
                    }
                }
            }

            if ((resultDiffBlockList.Count * 4) > oriData.Length)
            {
                DIFF.Present = false;
                return;
            }

            DIFF.BlockList = new List<s_DIFF_BLOCK>(resultDiffBlockList);
            
            byte[] testData = new byte[oriData.Length];
            Array.Copy(oriData, testData, testData.Length);
            
            foreach (s_DIFF_BLOCK DiffBlock in DIFF.BlockList)
            {
                testData[DiffBlock.Address] = DiffBlock.Value;
            }

            DIFF.Data.CRC32Start = 0;
            DIFF.Data.CRC32Size = (uint)ORI.M.Length;
            DIFF.Data.CRC32Value = new CRCCOMPUTE.CRC32().Calculate(testData);
            DIFF.Data.NumberOfBlocks = (uint)DIFF.BlockList.Count;
            DIFF.Data.Desc = MOD.Desc;
            DIFF.Present = true;
        }
        #endregion
        
        #region DATA
        /// <summary>
        /// Verify if FileID area with MOD have the same data as area in the ORI section
        /// </summary>
        /// <param name="ModData">The MOD data. Usually from file</param>
        /// <param name="OriData">The ORI data. Usually from file</param>
        /// <param name="DATA">The DATA section that determin how to compare data</param>
        /// <returns>Status
        /// 0 if match
        /// 1 if match but strict test is off
        /// -1 if not match
        /// </returns>
        public int VerifyFileID(byte[] ModData, byte[] OriData, s_DATA DATA)
        {
            int iRv = 0;
            foreach (s_FILEID filearea in DATA.FileIDArea)
            {
                byte[] testOri=new byte[filearea.Size];
                byte[] testMod = new byte[filearea.Size];

                Array.Copy(OriData, filearea.Start, testOri, 0, filearea.Size);
                Array.Copy(ModData, filearea.Start, testMod, 0, filearea.Size);

                if (!testMod.SequenceEqual(testOri))
                {
                    if (DATA.CarData.FILEID[1] == 1)
                        { iRv=1; }
                    else
                        { iRv=-1; }
                    
                    break;
                }
            }
            return iRv;
        }
        
        /// <summary>
        /// Convert a buffer to a DATA section structure
        /// </summary>
        /// <param name="SrcBuffer">The buffer containing the DATA section</param>
        /// <param name="Offset">The position in the buffer of the DATA section</param>
        /// <param name="DATA">The destination structure</param>
        public void BufferToDATA(byte[] SrcBuffer, uint Offset, ref s_DATA DATA)
        {
            Array.Copy(SrcBuffer, Offset, DATA.CarData.SerialNumber, 0, 8);
            DATA.CarData.CustomCode = Encoding.Default.GetString(SrcBuffer, (int)Offset + 16, 5);
            DATA.CarData.PWG_Type = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 10));
            DATA.CarData.PWG_HW = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 32));
            DATA.CarData.PWG_SW = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 34));
            DATA.CarData.PWG_PRT_SW = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 36));
            DATA.CarData.PWG_Protocol = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 48));
            DATA.CarData.EcuFam = SrcBuffer[Offset + 50];
            DATA.CarData.EcuModel = SrcBuffer[Offset + 51];
            DATA.CarData.EcuOption = SrcBuffer[Offset + 52];
            DATA.CarData.CommType = SrcBuffer[Offset + 56];
            DATA.CarData.OriSize = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 64));
            DATA.CarData.DatSize = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 68));
            Array.Copy(SrcBuffer, Offset + 72, DATA.CarData.PrtFlags, 0, 4);
            DATA.CarData.CksCode = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 76));
            Array.Copy(SrcBuffer, Offset + 80, DATA.CarData.Random, 0, 2);
            Array.Copy(SrcBuffer, Offset + 88, DATA.CarData.DbDiff, 0, 6);
            BufferToVehicleInfo(SrcBuffer, Offset + 96, ref DATA.CarData.ECUDesc);
            Array.Copy(SrcBuffer, Offset + 320, DATA.CarData.FILEID, 0, 32);
            // Decode FILEID to populate the necessary area
            int count = DATA.CarData.FILEID[0];
            DATA.FileIDArea = new s_FILEID[count];
            for (int i = 0; i < count; i++)
            {
                DATA.FileIDArea[i].Start = (int)CNV.ReadINT24(DATA.CarData.FILEID, (uint)4 + (uint)(i * 4));
                DATA.FileIDArea[i].Size = DATA.CarData.FILEID[4 + (i * 4) + 3];
            }
            Array.Copy(SrcBuffer, Offset + 352, DATA.CarData.ECUUNIQUE, 0, 32);
            Array.Copy(SrcBuffer, Offset + 384, DATA.CarData.DBDIFFID, 0, 32);
            // Decode DBDIFFID to populate the necessary area
            count = DATA.CarData.DBDIFFID[1];
            DATA.MD5Area = new MD5Area[count];
            for (int i = 0; i < count; i++)
            {
                DATA.MD5Area[i].Start = (int)CNV.ReadINT24(DATA.CarData.DBDIFFID, (uint)8 + (uint)(i * 6));
                DATA.MD5Area[i].Size = (int)CNV.ReadINT24(DATA.CarData.DBDIFFID, (uint)8 + (uint)(i * 6) + 3) - DATA.MD5Area[i].Start;
            }
            Array.Copy(SrcBuffer, Offset + 416, DATA.CarData.DIFFZONE, 0, 32);
            // Decode DIFFZONE to populate the necessary area
            count = DATA.CarData.DIFFZONE[3];
            DATA.DiffArea = new s_DIFF_AREA[count];
            for (int i = 0; i < count; i++)
            {
                DATA.DiffArea[i].Start = (int)CNV.ReadINT24(DATA.CarData.DIFFZONE, (uint)8 + (uint)(i * 6));
                DATA.DiffArea[i].Size = (int)CNV.ReadINT24(DATA.CarData.DIFFZONE, (uint)8 + (uint)(i * 6) + 3) - DATA.DiffArea[i].Start;
            }
            Array.Copy(SrcBuffer, Offset + 448, DATA.CarData.OriMd5, 0, 16);
            Array.Copy(SrcBuffer, Offset + 480, DATA.CarData.PrtDesc, 0, 64);
            DATA.Present = true;
        }

        /// <summary>
        /// Extract vehicle informations from a predefined buffer and fill the property
        /// </summary>
        /// <param name="SrcBuffer">Buffer containing the source data</param>
        /// <param name="Offset">Buffer offset where start reading</param>
        /// <remarks>See s_ECU_DESC</remarks>
        public void BufferToVehicleInfo(byte[] SrcBuffer, uint Offset, ref s_ECU_DESC ECUDesc)
        {
            uint iPos = 0;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.Type);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.HW);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.SW);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.CAL);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.VIN);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.ECU1);iPos++;
            BufferToDesc(SrcBuffer, Offset + (32 * iPos), ref ECUDesc.ECU2);iPos++;
        }
        #endregion
        
        #region ORI
        /// <summary>
        /// Convert a predefined buffer to a ORI section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the ORI section at predefined position</param>
        /// <param name="Offset">The offset of the first ORI byte</param>
        /// <param name="Size">The size of the ORI data stored in the buffer</param>
        /// <param name="ORI">Destination ORI section structure</param>
        public void BufferToORI(byte[] SrcBuffer, uint Offset, uint Size, ref s_ORI ORI)
        {
            ORI.M = new MemoryStream();
            ORI.M.Write(SrcBuffer, (int)Offset, (int)Size);
            ORI.Present = true;
        }
        #endregion

        #region MOD
        /// <summary>
        /// Convert a predefined buffer to a MOD section structure
        /// </summary>
        /// <param name="SrcBuffer">The buffer containing section datas</param>
        /// <param name="Offset">The offset in the buffer where a MOD section start</param>
        /// <param name="Size">The size of the MOD section</param>
        /// <param name="MOD">The destination MOD structure</param>
        public void BufferToMOD(byte[] SrcBuffer, uint Offset, uint Size, ref s_MOD MOD)
        {
            MOD.M = new MemoryStream();
            BufferToDesc(SrcBuffer, Offset, ref MOD.Desc);
            MOD.M.Write(SrcBuffer, (int)Offset + 32, (int)Size - 32);
            MOD.Present = true;
        }

        public void AssignSection(SECTION_ID SectionID, byte[] SrcBuffer, string Desc)
        {
            switch (SectionID)
            {
                case SECTION_ID.ORI:
                    ORI.M = new MemoryStream(SrcBuffer);
                    ORI.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    ORI.Present = true;
                    break;
                case SECTION_ID.MOD1:
                    StringToDesc(Desc, ref MOD1.Desc);
                    MOD1.M = new MemoryStream(SrcBuffer);
                    MOD1.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD1.Present = true;
                    break;
                case SECTION_ID.MOD2:
                    StringToDesc(Desc, ref MOD2.Desc);
                    MOD2.M = new MemoryStream(SrcBuffer);
                    MOD2.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD2.Present = true;
                    break;
                case SECTION_ID.MOD3:
                    StringToDesc(Desc, ref MOD3.Desc);
                    MOD3.M = new MemoryStream(SrcBuffer);
                    MOD3.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD3.Present = true;
                    break;
                case SECTION_ID.MOD4:
                    StringToDesc(Desc,ref MOD4.Desc);
                    MOD4.M = new MemoryStream(SrcBuffer);
                    MOD4.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD4.Present = true;
                    break;
                case SECTION_ID.MOD5:
                    StringToDesc(Desc,ref MOD5.Desc);
                    MOD5.M = new MemoryStream(SrcBuffer);
                    MOD5.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD5.Present = true;
                    break;
                case SECTION_ID.MOD1_TCM:
                    StringToDesc(Desc,ref MOD1_TCM.Desc);
                    MOD1_TCM.M = new MemoryStream(SrcBuffer);
                    MOD1_TCM.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD1_TCM.Present = true;
                    break;
                case SECTION_ID.MOD2_TCM:
                    StringToDesc(Desc,ref MOD2_TCM.Desc);
                    MOD2_TCM.M = new MemoryStream(SrcBuffer);
                    MOD2_TCM.M.Write(SrcBuffer, 0, SrcBuffer.Length);
                    MOD2_TCM.Present = true;
                    break;
            }
        }
        #endregion
        
        #region DIFF
        /// <summary>
        /// Convert a predefined buffer to a DIFF section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the DIFF section at predefined position</param>
        /// <param name="Offset">The offset of the first DIFF byte</param>
        /// <param name="Size">The size of the DIFF data stored in the buffer</param>
        /// <param name="DIFF">Destination DIFF section structure</param>
        public void BufferToDIFF(byte[] SrcBuffer, uint Offset, uint Size,ref s_DIFF DIFF)
        {
            // Extract number of blocks
            DIFF.Data.CRC32Start = CNV.ReadINT24(SrcBuffer, Offset);
            DIFF.Data.CRC32Size = CNV.ReadINT24(SrcBuffer, Offset+3);
            DIFF.Data.CRC32Value = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 6));
            BufferToDesc(SrcBuffer, Offset + 16, ref DIFF.Data.Desc);
            DIFF.Data.NumberOfBlocks = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 48));
            DIFF.BlockList = new List<s_DIFF_BLOCK>();
            // Extract data blocks
            for (int i = 0; i < DIFF.Data.NumberOfBlocks; i++)
            {
                s_DIFF_BLOCK DiffBlock=new s_DIFF_BLOCK();
                long iPos = Offset + 64 + (i * 4);
                DiffBlock.Address = CNV.ReadINT24(SrcBuffer, (uint)iPos);
                DiffBlock.Value = SrcBuffer[iPos + 3];
                DIFF.BlockList.Add(DiffBlock);
            }
            DIFF.Present=true;
        }
        #endregion
         
        #region PRT
        /// <summary>
        /// Convert a predefined buffer to a PRT section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the PRT section at predefined position</param>
        /// <param name="Offset">The offset of the first PRT byte</param>
        /// <param name="Size">The size of the PRT data stored in the buffer</param>
        /// <param name="PRT">Destination PRT section structure</param>
        public void BufferToPRT(byte[] SrcBuffer, uint Offset, uint Size, ref s_PRT PRT)
        {
            PRT.M = new MemoryStream();
            PRT.M.Write(SrcBuffer, (int)Offset, (int)Size);
            PRT.Present = true;
        }
        #endregion
        
        #region CFG
        /// <summary>
        /// Convert a predefined buffer to a CFG structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the CFG section at predefined position</param>
        /// <param name="Offset">The offset of the first CFG byte</param>
        /// <param name="Size">The size of the CFG data stored in the buffer</param>
        /// <param name="CFG">Destination CFG section structure</param>
        public void BufferToCFG(byte[] SrcBuffer, uint Offset, uint Size, ref s_CFG CFG)
        {
            CFG.M = new MemoryStream();
            CFG.M.Write(SrcBuffer, (int)Offset, (int)Size);
            CFG.Present = true;
        }
        #endregion
        
        #region SWPC
        /// <summary>
        /// Convert a predefined buffer to a SWPC section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the SWPC section at predefined position</param>
        /// <param name="Offset">The offset of the first SWPC byte</param>
        /// <param name="Size">The size of the SWPC data stored in the buffer</param>
        /// <param name="SWPC">Destination SWPC section structure</param>
        public void BufferToSWPC(byte[] SrcBuffer, uint Offset, uint Size, ref s_SWPC SWPC)
        {
            SWPC.Data.FileLoaded = SrcBuffer[Offset];
            SWPC.Data.Counter = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 1));
            SWPC.Data.Bypass = SrcBuffer[Offset + 16];
            SWPC.Data.Versione = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 32));
            if (SWPC.Data.Versione == 0x0100)
            {
                SWPC.Data.Protocol = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 34));
                Array.Copy(SrcBuffer, Offset + 36, SWPC.Data.SerialNumber, 0, 8);
                byte[] tempVin = new byte[17];
                Array.Copy(SrcBuffer, Offset + 48, tempVin, 0, 17);
                SWPC.Data.Vin = Encoding.ASCII.GetString(tempVin);
                Array.Copy(SrcBuffer, Offset + 65, SWPC.Data.PinCode, 0, 5);
                SWPC.Data.Cks = CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 46));
            }
            SWPC.Present = true;
        }
        #endregion
        
        #region ASSOCIATE
        /// <summary>
        /// Convert a predefined buffer to a ASSOCIATE section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the ASSOCIATE section at predefined position</param>
        /// <param name="Offset">The offset of the first ASSOCIATE byte</param>
        /// <param name="Size">The size of the ASSOCIATE data stored in the buffer</param>
        /// <param name="ASSOCIATE">Destination ASSOCIATE section structure</param>
        public void BufferToAssociate(byte[] SrcBuffer, uint Offset, uint Size, ref s_ASSOCIATE ASSOCIATE)
        {
            UInt16 cks = 0xFFFF;
            // Check CKS
            ASSOCIATE.Cks=(CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer, (int)Offset + 14)));
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(cks)), 0, SrcBuffer, Offset + 14, 2);
            cks = 0;
            for (int i = 0; i < 1024; i++)
            {
                cks += SrcBuffer[Offset + i];
            }
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(ASSOCIATE.Cks)), 0, SrcBuffer, Offset + 14, 2);
            cks = (UInt16)(23130 - cks);
            if (cks != ASSOCIATE.Cks)
            {
                ASSOCIATE.Present = false;
                return;
            }

            ASSOCIATE.Versione=CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer,(int)Offset));
            ASSOCIATE.Prt=CNV.ReverseUInt16(BitConverter.ToUInt16(SrcBuffer,(int)Offset+2));
            ASSOCIATE.Occorrenze=SrcBuffer[Offset+4];
            ASSOCIATE.TipoGestione=SrcBuffer[Offset+5];
            for (int i = 0; i < 5; i++)
            {
                ASSOCIATE.EcmTcm[i].SectionECM = SrcBuffer[Offset + 32 + (i * 64)];
                ASSOCIATE.EcmTcm[i].Crc32_ECM = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 33 + (i * 64)));
                Array.Copy(SrcBuffer, Offset + 48 + (i * 64), ASSOCIATE.EcmTcm[i].Md5_ECM, 0, 16);
                ASSOCIATE.EcmTcm[i].SectionTCM = SrcBuffer[Offset + 64 + (i * 64)];
                ASSOCIATE.EcmTcm[i].Crc32_TCM = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 65 + (i * 64)));
                Array.Copy(SrcBuffer, Offset + 80 + (i * 64), ASSOCIATE.EcmTcm[i].Md5_TCM, 0, 16);
            }
            
            ASSOCIATE.ECmTcmLastWrite.SectionECM=SrcBuffer[Offset + 352];
            ASSOCIATE.ECmTcmLastWrite.Crc32_ECM=CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 353));
            Array.Copy(SrcBuffer,Offset+368,ASSOCIATE.ECmTcmLastWrite.Md5_ECM,0,16);
            ASSOCIATE.ECmTcmLastWrite.SectionTCM=SrcBuffer[Offset + 384];
            ASSOCIATE.ECmTcmLastWrite.Crc32_TCM=CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, (int)Offset + 385));
            Array.Copy(SrcBuffer,Offset+400,ASSOCIATE.ECmTcmLastWrite.Md5_TCM,0,16);
            ASSOCIATE.Present = true;
        }
        #endregion
        
        #region OTHER
        /// <summary>
        /// Convert a predefined buffer to a OTHER section structure
        /// </summary>
        /// <param name="SrcBuffer">A buffer containing the OTHER section at predefined position</param>
        /// <param name="Offset">The offset of the first OTHER byte</param>
        /// <param name="Size">The size of the OTHER data stored in the buffer</param>
        /// <param name="OTHER">Destination OTHER section structure</param>
        public void BufferToOTHER(byte[] SrcBuffer, uint Offset, uint Size, ref s_OTHER OTHER)
        {
            OTHER.M = new MemoryStream();
            OTHER.M.Write(SrcBuffer, (int)Offset, (int)Size);
            OTHER.Present = true;
        }
        #endregion

        #endregion

        #region Private Writing methods
        /// <summary>
        /// Convert a DATA structure to a byte data buffer
        /// </summary>
        /// <param name="DATA">A DATA structure</param>
        /// <returns>A converted data buffer</returns>
        public byte[] DATAToBuffer(s_DATA DATA)
        {
            byte[] dstBuffer = Enumerable.Repeat((byte)0xFF, 1024).ToArray();

            Array.Copy(DATA.CarData.SerialNumber, 0, dstBuffer, 0, 8);
            Array.Copy(Enumerable.Repeat((byte)0x00, 4).ToArray(), 0, dstBuffer, 8, 4);
            Array.Copy(Encoding.Default.GetBytes(DATA.CarData.CustomCode), 0, dstBuffer, 16, 5);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(DATA.CarData.PWG_Type)), 0, dstBuffer, 10, 2);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(DATA.CarData.PWG_HW)), 0, dstBuffer, 32, 2);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(DATA.CarData.PWG_SW)), 0, dstBuffer, 34, 2);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(DATA.CarData.PWG_PRT_SW)), 0, dstBuffer, 36, 2);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(DATA.CarData.PWG_Protocol)), 0, dstBuffer, 48, 2);
            dstBuffer[50] = DATA.CarData.EcuFam;
            dstBuffer[51] = DATA.CarData.EcuModel;
            dstBuffer[52] = DATA.CarData.EcuOption;
            dstBuffer[56] = DATA.CarData.CommType;
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(DATA.CarData.OriSize)), 0, dstBuffer, 64, 4);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(DATA.CarData.DatSize)), 0, dstBuffer, 68, 4);
            Array.Copy(DATA.CarData.PrtFlags,0, dstBuffer, 72, 4);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(DATA.CarData.CksCode)), 0, dstBuffer, 76, 4);
            Array.Copy(DATA.CarData.Random, 0, dstBuffer, 80, 2);
            Array.Copy(DATA.CarData.DbDiff, 0, dstBuffer, 88, 6);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.Type), 0, dstBuffer, 96, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.HW), 0, dstBuffer, 128, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.SW), 0, dstBuffer, 160, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.CAL), 0, dstBuffer, 192, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.VIN), 0, dstBuffer, 224, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.ECU1), 0, dstBuffer, 256, 32);
            Array.Copy(DescToBuffer(DATA.CarData.ECUDesc.ECU2), 0, dstBuffer, 288, 32);
            Array.Copy(DATA.CarData.FILEID, 0, dstBuffer, 320, 32);
            Array.Copy(DATA.CarData.ECUUNIQUE, 0, dstBuffer, 352, 32);
            Array.Copy(DATA.CarData.DBDIFFID, 0, dstBuffer, 384, 32);
            Array.Copy(DATA.CarData.DIFFZONE, 0, dstBuffer, 416, 32);
            Array.Copy(DATA.CarData.OriMd5, 0, dstBuffer, 448, 16);
            Array.Copy(DATA.CarData.PrtDesc, 0, dstBuffer, 480, 64);
            return dstBuffer;
        }

        public string DATAToEcuID(s_DATA DATA)
        {
            return String.Format("00{0:X2}{1:X2}{2:X2}", DATA.CarData.PWG_Protocol, DATA.CarData.EcuFam, DATA.CarData.EcuModel);
        }
        
        #region Other
        /// <summary>
        /// Convert a descriptor in a binary data block
        /// </summary>
        /// <param name="Desc">The source descriptor</param>
        /// <returns>A byte array containing data block</returns>
        public byte[] DescToBuffer(s_DESC Desc)
        {
            byte[] dstBuffer = Enumerable.Repeat((byte)0xFF, 32).ToArray();
            dstBuffer[0] = Desc.Type;
            dstBuffer[1] = Desc.Length;
            byte[] bytes = Encoding.ASCII.GetBytes(Desc.Description);
            Array.Copy(bytes, 0, dstBuffer, 2, bytes.Length);
            return dstBuffer;
        }
        #endregion

        #region ORI

        /// <summary>
        /// Convert a ORI section to a byte data block
        /// </summary>
        /// <param name="ORI">A reference to a ORI structure</param>
        /// <returns>A byte array containing the ORI datas</returns>
        /// <remarks>A ORI section does not have a descriptor at the top of datas</remarks>
        public byte[] ORIToBuffer(s_ORI ORI)
        {
            byte[] dstBuffer = ORI.M.ToArray();
            return dstBuffer;
        }
        #endregion

        #region MOD
        /// <summary>
        /// Convert a MOD section to a byte data block
        /// </summary>
        /// <param name="MOD">A reference to a MOD structure</param>
        /// <returns>A byte array containing the MOD datas</returns>
        public byte[] MODToBuffer(s_MOD MOD)
        {
            byte[] dstBuffer = Enumerable.Repeat((byte)0xFF, ((int)MOD.M.Length + 32)).ToArray();
            Array.Copy(DescToBuffer(MOD.Desc), 0, dstBuffer, 0, 32);
            MOD.M.Position = 0;
            MOD.M.Read(dstBuffer, 32,(int)MOD.M.Length);
            return dstBuffer;
        }
        #endregion

        #region DIFF
        /// <summary>
        /// Convert a DIFF section to a byte data block
        /// </summary>
        /// <param name="DIFF">A reference to a DIFF structure</param>
        /// <returns>A byte array containing the DIFF datas</returns>
        public byte[] DIFFToBuffer(s_DIFF DIFF)
        {
            int iSize=64+(4*DIFF.BlockList.Count);
            byte[] buffer = Enumerable.Repeat((byte)0xFF, iSize).ToArray();
            Array.Copy(DescToBuffer(DIFF.Data.Desc), 0, buffer, 16, 32);
            CNV.WriteINT24(DIFF.Data.CRC32Start, buffer, 0);
            CNV.WriteINT24(DIFF.Data.CRC32Size, buffer,3);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(DIFF.Data.CRC32Value)), 0, buffer, 6, 4);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(DIFF.Data.NumberOfBlocks)), 0, buffer, 48, 4);
            for (int i = 0; i < DIFF.BlockList.Count; i++)
            {
                uint iPos = (uint)(64 + (i * 4));
                CNV.WriteINT24(DIFF.BlockList.ElementAt(i).Address,buffer,iPos);
                buffer[iPos + 3] = DIFF.BlockList.ElementAt(i).Value;
            }
            return buffer;
        }
        #endregion

        #region CFG
        /// <summary>
        /// Convert a CFG section to a byte data block
        /// </summary>
        /// <param name="CFG">A reference to a CFG structure</param>
        /// <returns>A byte array containing the CFG datas</returns>
        /// <remarks>A CFG section does not have a descriptor at the top of datas</remarks>
        public byte[] CFGToBuffer(s_CFG CFG)
        {
            byte[] buffer = Enumerable.Repeat((byte)0xFF, (int)CFG.M.Length).ToArray();
            Array.Copy(CFG.M.GetBuffer(), buffer, (int)CFG.M.Length);
            return buffer;
        }
        #endregion

        #region PRT
        /// <summary>
        /// Convert a PRT section to a byte data block
        /// </summary>
        /// <param name="PRT">A reference to a PRT structure</param>
        /// <returns>A byte array containing the PRT datas</returns>
        /// <remarks>A PRT section does not have a descriptor at the top of datas</remarks>
        public byte[] PRTToBuffer(s_PRT PRT)
        {
            byte[] buffer = Enumerable.Repeat((byte)0xFF, (int)PRT.M.Length).ToArray();
            Array.Copy(PRT.M.GetBuffer(), buffer,(int)PRT.M.Length);
            return buffer;
        }
        #endregion

        #region OTHER
        /// <summary>
        /// Convert a OTHER section to a byte data block
        /// </summary>
        /// <param name="OTHER">A reference to a OTHER structure</param>
        /// <returns>A byte array containing the OTHER datas</returns>
        /// <remarks>A OTHER section does not have a descriptor at the top of datas</remarks>
        public byte[] OTHERToBuffer(s_OTHER OTHER)
        {
            byte[] buffer = Enumerable.Repeat((byte)0xFF, (int)OTHER.M.Length).ToArray();
            Array.Copy(OTHER.M.GetBuffer(), buffer,(int)OTHER.M.Length);
            return buffer;
        }
        #endregion
        
        #region ASSOCIATE
        /// <summary>
        /// Convert a ASSOCIATE section to a byte data block
        /// </summary>
        /// <param name="ASSOCIATE">A reference to a ASSOCIATE structure</param>
        /// <returns>A byte array containing the ASSOCIATE datas</returns>
        public byte[] ASSOCIATEToBuffer(s_ASSOCIATE ASSOCIATE)
        {
            byte[] dstBuffer = Enumerable.Repeat((Byte)0xFF,1024).ToArray();

            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(ASSOCIATE.Versione)), 0, dstBuffer, 0, 2);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(ASSOCIATE.Prt)), 0, dstBuffer, 2, 2);
            dstBuffer[4] = ASSOCIATE.Occorrenze;
            dstBuffer[5] = ASSOCIATE.TipoGestione;
            for (int i = 0; i < ASSOCIATE.Occorrenze; i++)
            {
                dstBuffer[32 + (i * 64)] = ASSOCIATE.EcmTcm[i].SectionECM;
                Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(ASSOCIATE.EcmTcm[i].Crc32_ECM)), 0, dstBuffer, 33 + (i * 64), 4);
                Array.Copy(ASSOCIATE.EcmTcm[i].Md5_ECM,0, dstBuffer, 48 + (i*64), 16);
                dstBuffer[64 + (i * 64)] = ASSOCIATE.EcmTcm[i].SectionTCM;
                Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(ASSOCIATE.EcmTcm[i].Crc32_TCM)), 0, dstBuffer, 65 + (i * 64), 4);
                Array.Copy(ASSOCIATE.EcmTcm[i].Md5_TCM, 0, dstBuffer, 80 + (i * 64), 16);
            }
            dstBuffer[352] = ASSOCIATE.ECmTcmLastWrite.SectionECM;
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(ASSOCIATE.ECmTcmLastWrite.Crc32_ECM)), 0, dstBuffer, 353, 4);
            Array.Copy(ASSOCIATE.ECmTcmLastWrite.Md5_ECM,0,dstBuffer,368,16);
            dstBuffer[384] = ASSOCIATE.ECmTcmLastWrite.SectionTCM;
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt32(ASSOCIATE.ECmTcmLastWrite.Crc32_TCM)), 0, dstBuffer, 385, 4);
            Array.Copy(ASSOCIATE.ECmTcmLastWrite.Md5_TCM,0,dstBuffer,400,16);

            UInt16 cks = 0;
            for (int i = 0; i < 1024; i++)
            {
                cks += dstBuffer[i];
            }
            cks = (UInt16)(23130 - cks);
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(cks)), 0, dstBuffer, 14, 2);

            return dstBuffer;
        }
        #endregion

        #region SWPC
        /// <summary>
        /// Convert a SWPC section to a byte data block
        /// </summary>
        /// <param name="SWPC">A reference to a SWPC structure</param>
        /// <returns>A byte array containing the SWPC data</returns>
        public byte[] SWPCToBuffer(s_SWPC SWPC)
        {
            byte[] dstBuffer = Enumerable.Repeat((Byte)0xFF, 128).ToArray();

            dstBuffer[0] = SWPC.Data.FileLoaded;
            dstBuffer[16] = SWPC.Data.Bypass;
            Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(SWPC.Data.Counter)), 0, dstBuffer, 1, 2);
            if (SWPC.Data.Versione == 0x0100)
            {
                Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(SWPC.Data.Versione)), 0, dstBuffer, 32, 2);
                Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(SWPC.Data.Protocol)), 0, dstBuffer, 34, 2);
                Array.Copy(SWPC.Data.SerialNumber, 0, dstBuffer, 36, 8);
                byte[] tempVin = Encoding.ASCII.GetBytes(SWPC.Data.Vin);
                Array.Copy(tempVin, 0, dstBuffer, 48, tempVin.Length);
                Array.Copy(SWPC.Data.PinCode, 0, dstBuffer, 65, 5);

                UInt16 calcCks = 0;
                for (int i = 0; i < 128; i++)
                {
                    calcCks += dstBuffer[i];
                }
                Array.Copy(BitConverter.GetBytes(CNV.ReverseUInt16(calcCks)), 0, dstBuffer, 46, 2);
            }
            return dstBuffer;
        }
        #endregion
        
        #region Zlib (de)compress functions
        /// <summary>
        /// Try to compress a Mod section buffer
        /// </summary>
        /// <param name="Buff">Buffer containing uncompressed data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        /// <remarks>
        /// For a MOD section the first 32 byte classified as header and not compressed.
        /// After the compressing it remains unchanged and the datas compressed are
        /// enterely contained in the buffer with a prefix of 8 bytes.
        /// The result of operation is a buffer with header untouched and
        /// compressed data scaled by the value of 8 bytes from header.
        /// The buffer lenght is changed so check for this after operation.
        /// </remarks>
        public int CreateCompressedMod(ref byte[] Buff)
        {
            int iRv;
            byte[] dstHeader = new byte[32];
            byte[] srcBuffer = new byte[Buff.Length - dstHeader.Length];
            Array.Copy(Buff, 0, dstHeader, 0, dstHeader.Length);
            Array.Copy(Buff, dstHeader.Length, srcBuffer, 0, srcBuffer.Length);
            byte[] dstBuffer = null;
            iRv = Compress(srcBuffer, ref dstBuffer);
            if (iRv != 0) { return iRv; }
            Buff = new byte[dstHeader.Length + dstBuffer.Length];
            Array.Copy(dstHeader, 0, Buff, 0, dstHeader.Length);
            Array.Copy(dstBuffer, 0, Buff, dstHeader.Length, dstBuffer.Length);
            return 0;
        }

        /// <summary>
        /// Try to decompress a Mod section buffer. For info see differences in CreateCompressedMod
        /// </summary>
        /// <param name="Buff">Buffer containing compressed data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        public int DecompressMod(ref byte[] Buff)
        {
            int iRv;
            byte[] dstHeader = new byte[32];
            byte[] srcBuffer = new byte[Buff.Length - dstHeader.Length];
            Array.Copy(Buff, 0, dstHeader, 0, dstHeader.Length);
            Array.Copy(Buff, dstHeader.Length, srcBuffer, 0, srcBuffer.Length);
            byte[] dstBuffer = null;
            iRv = Decompress(srcBuffer, ref dstBuffer);
            if (iRv != 0) { return iRv; }
            Buff = new byte[dstHeader.Length + dstBuffer.Length];
            Array.Copy(dstHeader, 0, Buff, 0, dstHeader.Length);
            Array.Copy(dstBuffer, 0, Buff, dstHeader.Length, dstBuffer.Length);
            return 0;
        }

        /// <summary>
        /// DIFF section have a header of 64 bytes this function try to apply compression
        /// </summary>
        /// <param name="Buff">Buffer containing uncompressed data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        public int CreateCompressedDiff(ref byte[] Buff)
        {
            int iRv;
            byte[] dstHeader = null;
            byte[] srcBuffer=null;
            if (Buff.Length == 64)
            {
                srcBuffer = new byte[64];
                dstHeader = Enumerable.Repeat((Byte)0xFF, 16).ToArray();
                Array.Copy(Buff, 0, srcBuffer, 0, srcBuffer.Length);
            }
            else
            {
                srcBuffer = new byte[64];
                dstHeader = new byte[Buff.Length - srcBuffer.Length];
                Array.Copy(Buff, 0, srcBuffer, 0, srcBuffer.Length);
                Array.Copy(Buff, srcBuffer.Length, dstHeader, 0, dstHeader.Length);
            }
            byte[] dstBuffer = null;
            iRv = Compress(dstHeader, ref dstBuffer);
            if (iRv != 0) { return iRv; }
            Buff = new byte[srcBuffer.Length + dstBuffer.Length];
            Array.Copy(srcBuffer, 0, Buff, 0, srcBuffer.Length);
            Array.Copy(dstBuffer, 0, Buff, srcBuffer.Length, dstBuffer.Length);
            return 0;
        }
        public int DecompressDiff(ref byte[] Buff)
        {
            int iRv;
            byte[] srcHeader = new byte[64];
            byte[] dstHeader = new byte[Buff.Length - srcHeader.Length];
            Array.Copy(Buff, 0, srcHeader, 0, srcHeader.Length);
            Array.Copy(Buff, srcHeader.Length, dstHeader, 0, dstHeader.Length);
            byte[] dstBuffer = null;
            iRv = Decompress(dstHeader, ref dstBuffer);
            if (iRv != 0) { return iRv; }
            if ((dstBuffer.Length == 16) && dstBuffer.All(x => x.Equals((Byte)0xFF)))
                Buff = srcHeader;
            else
            {
                Buff = new byte[srcHeader.Length + dstBuffer.Length];
                Array.Copy(srcHeader, 0, Buff, 0, srcHeader.Length);
                Array.Copy(dstBuffer, 0, Buff, srcHeader.Length, dstBuffer.Length);
            }
            return 0;
        }
        /// <summary>
        /// Generic decompressions function for all other sections
        /// </summary>
        /// <param name="Buff">Buffer containing compressed data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        public int GenericDecompress(ref byte[] Buff)
        {
            int iRv = Decompress(Buff, ref Buff);
            if (iRv != 0) { return iRv; }
            return 0;
        }


        public int GenericCompress(ref byte[] Buff)
        {
            int iRv = Compress(Buff, ref Buff);
            if (iRv != 0) { return iRv; }
            return 0;
        }

        /// <summary>
        /// Compress a data buffer into a buffer prefixed by 8 byte of data descriptor.
        /// The descriptor holds the uncompressed size and the CRC32 of the source data.
        /// </summary>
        /// <param name="Data">Buffer containing uncompressed datas</param>
        /// <param name="Compressed">Buffer for the compressed data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        public int Compress(byte[] Data, ref byte[] Compressed)
        {
            byte[] header=new byte[8];
            MemoryStream srcStream = new MemoryStream(Data);
            MemoryStream dstStream = new MemoryStream();
            header[0]=(byte)(srcStream.Length >> 16);
            header[1]=(byte)(srcStream.Length >> 8);
            header[2]=(byte)(srcStream.Length);
            UInt32 crc=(UInt32)(new Ionic.Crc.CRC32().GetCrc32(srcStream));
            header[3]=(byte)(crc >> 24);
            header[4]=(byte)(crc >> 16);
            header[5]=(byte)(crc >> 8);
            header[6]=(byte)crc;
            header[7]=(byte)0x00;
            try
            {
                Stream stream = new Ionic.Zlib.ZlibStream(dstStream, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.Default, true);
                stream.Write(Data, 0, Data.Length);
                stream.Close();
            }
            catch (Exception e)
            {
                string xd;
                xd=e.Message;
                srcStream.Dispose();
                dstStream.Dispose();
                return 97;
            }
            Compressed = new byte[header.Length + dstStream.ToArray().Length];
            Array.Copy(header, 0, Compressed, 0, header.Length);
            Array.Copy(dstStream.ToArray(),0,Compressed,header.Length,dstStream.ToArray().Length);
            return 0;
        }

        /// <summary>
        /// Decompress a zip file buffer and returns the decompressed data (if there is no error returns 0).
        /// </summary>
        /// <param name="Data">The source data</param>
        /// <param name="Decompressed">The destination data</param>
        /// <returns>0 if operation success
        /// or another Unzip.UzpErrors error</returns>
        public int Decompress(byte[] Data, ref byte[] Decompressed)
        {
            Ionic.Crc.CRC32 dCRC32 = new Ionic.Crc.CRC32();
            UInt32 srcUInt32;
            byte[] dstByteArray = new byte[8];
            byte[] srcByteArray = new byte[Data.Length - dstByteArray.Length];
            Array.Copy(Data, 0, dstByteArray, 0, dstByteArray.Length);
            Array.Copy(Data, dstByteArray.Length, srcByteArray, 0, srcByteArray.Length);
            MemoryStream srcMemoryStream = new MemoryStream(srcByteArray);
            MemoryStream dstMemoryStream = new MemoryStream();
            
            srcUInt32 = (UInt32)(dstByteArray[3]);
            srcUInt32 <<= 8;
            srcUInt32 |= (UInt32)(dstByteArray[4]);
            srcUInt32 <<= 8;
            srcUInt32 |= (UInt32)(dstByteArray[5]);
            srcUInt32 <<= 8;
            srcUInt32 |= (UInt32)(dstByteArray[6]);
            try
            {
                ZlibStream dstStream = new ZlibStream(dstMemoryStream,
                                                Ionic.Zlib.CompressionMode.Decompress,
                                                Ionic.Zlib.CompressionLevel.Default, true
                                                );
                dstStream.Write(srcByteArray, 0, srcByteArray.Length);
                dCRC32.SlurpBlock(dstMemoryStream.ToArray(), 0, dstMemoryStream.ToArray().Length);
                if (dCRC32.Crc32Result != (int)srcUInt32)
                {
                    srcMemoryStream.Dispose();
                    dstMemoryStream.Dispose();
                    return 97;
                }

                dCRC32.Reset();
                Decompressed = new byte[dstMemoryStream.ToArray().Length];
                Array.Copy(dstMemoryStream.ToArray(), 0, Decompressed, 0, Decompressed.Length);
                dstStream.Close();
                return 0;
            }
            catch (Exception e)
            {
                string xd;
                xd = e.Message;
                srcMemoryStream.Dispose();
                dstMemoryStream.Dispose();
                return 97;
            }
        }
        #endregion
        #endregion
    }
}
