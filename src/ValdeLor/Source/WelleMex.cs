namespace WELLEMEX
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using CommonResources;
    using PWGBACKUPDEFS;

    using Ionic.Zlib;

    /// <summary>
    /// Contains the structures and methods for handling Public Log files
    /// </summary>
    public class SYRIMEXLog
    {
        /// <summary>
        /// Contains a representation of the Log File header
        /// </summary>
        protected s_LOG_HEADER Header;

        /// <summary>
        /// Contains a representation of the Log
        /// </summary>
        protected s_LOG LogData;

        /// <summary>
        /// Contains the ECU Description
        /// </summary>
        protected s_ECU_DESC ECUDescInfoEcm;

        /// <summary>
        /// Contains the ECU Description
        /// </summary>
        protected s_ECU_DESC ECUDescInfoTcm;

        /// <summary>
        /// Contains the Type of Log Record
        /// </summary>
        protected ICollection<s_EEPROM_RECORD> RecordList = new List<s_EEPROM_RECORD>();

        /// <summary>
        /// The converter library
        /// </summary>
        protected ConvertValue CNV = new ConvertValue();

        /// <summary>
        /// Contains the Start of Session String
        /// </summary>
        protected const string START_SESSION_RECORD = "JP6 Boot start";

        /// <summary>
        /// Contains the key to pass to the Micro
        /// </summary>
        protected byte[] microKey;

        /// <summary>
        /// Handles Xoring bytes
        /// </summary>
        /// <param name="SrcBuffer">The src buffer.</param>
        /// <param name="SrcOffset">The src offset.</param>
        /// <param name="Length">The length.</param>
        /// <param name="Key">The key.</param>
        /// <param name="ExcludedKeys">The excluded keys.</param>
        /// <param name="DstBuffer">The DST buffer.</param>
        /// <param name="DstOffset">The DST offset.</param>
        protected void XorBuffer(byte[] SrcBuffer, uint SrcOffset, uint Length, byte Key, byte[] ExcludedKeys, byte[] DstBuffer, uint DstOffset)
        {
            for (uint i = 0; i < Length; i++)
            {
                if (ExcludedKeys != null && ExcludedKeys.Length > 0 && Array.IndexOf(ExcludedKeys, SrcBuffer[SrcOffset + i]) >= 0)
                {
                    DstBuffer[DstOffset + i] = SrcBuffer[SrcOffset + i];
                }
                else
                {
                    DstBuffer[DstOffset + i] = (byte)(SrcBuffer[SrcOffset + i] ^ Key);
                }
            }
        }

        /// <summary>
        /// Decodes the header.
        /// </summary>
        /// <param name="Data">The data.</param>
        protected void DecodeHeader(byte[] Data)
        {
            byte[] locHeader = new byte[32];
            Array.Copy(Data, 0, locHeader, 0, 32);

            this.Header.Version = locHeader[0];

            // in version 0 skip modifying the 0x00 and 0xff bytes
            if (this.Header.Version == 0)
            {
                this.XorBuffer(Data, 1, 31, 0x3C, new byte[] { 0x00, 0xFF }, locHeader, 1);
            }
            else
            {
                this.XorBuffer(Data, 1, 31, 0x3C, null, locHeader, 1);
            }

            this.DecodeHeaderSection(locHeader, ref this.Header.EEprom, 1, 4);
            this.DecodeHeaderSection(locHeader, ref this.Header.Backup, 6, 9);
            this.DecodeHeaderSection(locHeader, ref this.Header.History, 11, 14);
            this.DecodeHeaderSection(locHeader, ref this.Header.Micro, 16, 19);
            this.DecodeHeaderSection(locHeader, ref this.Header.ECUDesc, 21, 24);
            this.DecodeHeaderSection(locHeader, ref this.Header.TestData, 26, 29);

            this.microKey = new byte[4];
            this.microKey[0] = locHeader[4];
            this.microKey[1] = locHeader[5];

            // Default to the old V2 encoding
            if (locHeader[9] == 0 && locHeader[10] == 0)
            {
                this.microKey[2] = 0x2F;
                this.microKey[3] = 0xCD;
            }
            else
            {
                this.microKey[2] = locHeader[9];
                this.microKey[3] = locHeader[10];
            }
        }

        /// <summary>
        /// Decodes the header section.
        /// </summary>
        /// <param name="locHeader">The loc header.</param>
        /// <param name="Section">The section.</param>
        /// <param name="size_offset">The size_offset.</param>
        /// <param name="crc16_offset">The cr c16_offset.</param>
        private void DecodeHeaderSection(byte[] locHeader, ref s_LOG_HEADER_SECTION Section, uint size_offset, int crc16_offset)
        {
            // Check if the length is 3-bytes:
            Section.Size = this.CNV.ReadINT24(locHeader, size_offset);
            Section.CRC16 = CNV.ReverseUInt16(BitConverter.ToUInt16(locHeader, crc16_offset));

            // Filter-out NULL and INVALID sections
            bool Loc_invalid_A = (Section.CRC16 != 0xFFFF) || (Section.Size != 0xFFFFFF);
            bool Loc_invalid_B = Section.CRC16 != 0x0000;

            // Check if this section is non-NULL else
            // The section may be present but considered to be empty
            Section.Present = ((Loc_invalid_A) && (Loc_invalid_B));

            if (!Section.Present)
            {
                Section.Size = 0;
            }
        }

        /// <summary>
        /// Decodes the EEPROM or ECU Description.
        /// </summary>
        /// <param name="Data">The data.</param>
        /// <param name="Offset">The offset.</param>
        /// <param name="compSize">Size of the comp.</param>
        /// <param name="decodedData">The decoded data.</param>
        protected void DecodeSection(byte[] Data, uint Offset, uint compSize, ref byte[] decodedData)
        {
            // First 8 bytes correspond to the length of the data prior to compression
            if (compSize < 8 || (ulong)32 + Offset + compSize > (ulong)Data.Length)
            {
                throw new InvalidDataException("Section extends beyond the end of the log data.");
            }

            byte[] locArray = new byte[8];
            this.XorBuffer(Data, 32 + Offset, 8, 0x3C, null, locArray, 0);
            uint uLen = this.CNV.ReadINT24(locArray, 0);

            // Deobfuscate the data in the buffer
            byte[] tempArray = new byte[compSize - 8];
            this.XorBuffer(Data, 32 + Offset + 8, compSize - 8, 0x3C, null, tempArray, 0);

            // Initialise an inflate stream to decompress the data
            decodedData = new byte[uLen];
            ZlibStream InflateStream = new ZlibStream(new MemoryStream(tempArray), CompressionMode.Decompress);
            InflateStream.Read(decodedData, 0, decodedData.Length);
        }

        /// <summary>
        /// Decodes the public log.
        /// </summary>
        /// <param name="Data">The data.</param>
        /// <param name="addBadRecords">if set to <c>true</c> [add bad records].</param>
        public virtual void Decode(byte[] Data, bool addBadRecords)
        {
            this.RecordList.Clear();
            this.LogData = default(s_LOG);
            this.ECUDescInfoEcm = default(s_ECU_DESC);
            this.ECUDescInfoTcm = default(s_ECU_DESC);
            this.DecodeHeader(Data);

            if (this.Header.EEprom.Present)
            {
                this.DecodeSection(Data, 0, this.Header.EEprom.Size, ref this.LogData.EEprom);
                this.DecodeLogRecords(this.LogData.EEprom, addBadRecords);
            }

            if (this.Header.ECUDesc.Present)
            {
                // Save ECU Desc section:
                ulong ecuDescOffset = (ulong)32 + this.Header.EEprom.Size + this.Header.Backup.Size + this.Header.History.Size + this.Header.Micro.Size;
                if (ecuDescOffset + this.Header.ECUDesc.Size > (ulong)Data.Length)
                {
                    throw new InvalidDataException("ECU description extends beyond the end of the log data.");
                }

                this.LogData.ECUDesc = new byte[this.Header.ECUDesc.Size];
                this.XorBuffer(Data, (uint)32 + this.Header.EEprom.Size + this.Header.Backup.Size + this.Header.History.Size + this.Header.Micro.Size, this.Header.ECUDesc.Size, 0x3C, null, this.LogData.ECUDesc, 0);

                // Need to split this if it's V2
                if (this.Header.Version == 2)
                {
                    byte[] BufferTwo = new byte[this.Header.ECUDesc.Size / 2];
                    byte[] BufferThree = new byte[this.Header.ECUDesc.Size / 2];
                    Array.Copy(this.LogData.ECUDesc, 0, BufferTwo, 0, this.Header.ECUDesc.Size / 2);
                    Array.Copy(this.LogData.ECUDesc, this.Header.ECUDesc.Size / 2, BufferThree, 0, this.Header.ECUDesc.Size / 2);
                    bool AllFF = Array.TrueForAll(BufferTwo, (x) => x == 0xFF);
                    PWGSTRUCTURE SYRIMEXReader = new PWGSTRUCTURE();

                    // Decode it into separate arrays of Ecm and Tcm
                    if (!AllFF)
                    {
                        SYRIMEXReader.BufferToVehicleInfo(BufferTwo, 0, ref this.ECUDescInfoEcm);
                    }
                    else
                    {
                        // Use blank default with empty part numbers
                        this.ECUDescInfoEcm = default(s_ECU_DESC);
                    }

                    AllFF = Array.TrueForAll(BufferThree, (x) => x == 0xFF);
                    if (!AllFF)
                    {
                        SYRIMEXReader.BufferToVehicleInfo(BufferThree, 0, ref this.ECUDescInfoTcm);
                    }
                    else
                    {
                        // Use blank default with empty part numbers
                        this.ECUDescInfoTcm = default(s_ECU_DESC);
                    }
                }
                else
                {
                    // V1 logs are going to only have TCM section available
                    bool AllFF = Array.TrueForAll(LogData.ECUDesc, (x) => x == 0xFF);
                    if (!AllFF)
                    {
                        PWGSTRUCTURE SYRIMEXReader = new PWGSTRUCTURE();
                        SYRIMEXReader.BufferToVehicleInfo(LogData.ECUDesc, 0, ref ECUDescInfoEcm);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the information in the public log file
        /// </summary>
        /// <param name="EEprom">The e eprom.</param>
        /// <param name="addBadRecords">if set to <c>true</c> [add bad records].</param>
        private void DecodeLogRecords(byte[] EEprom, bool addBadRecords)
        {
            RecordList.Clear();

            int LogSize = 0x3FF000;
            if (EEprom == null || EEprom.Length < LogSize)
            {
                throw new InvalidDataException("EEPROM image is smaller than the log area.");
            }

            // Check for end of partial records at the top of the log
            int i = 4092;
            uint LogStart;

            // Locate the search pointer at the end of the log
            // Look for last non-FF long in the last 1K or so
            do
            {
                LogStart = CNV.ReverseUInt32(BitConverter.ToUInt32(EEprom, i));
                i -= 4;
            } while ((LogStart == 0xFFFFFFFF) && (i > 0));

            if (LogStart < 4096 || LogStart > LogSize)
            {
                throw new InvalidDataException("Log start pointer is outside the log area.");
            }

            // Allocate a buffer for the new "unbuffered" log
            byte[] TempLogBuffer = new byte[LogSize];
            Array.Copy(EEprom, LogStart, TempLogBuffer, 0, LogSize - LogStart);
            Array.Copy(EEprom, 4096, TempLogBuffer, LogSize - LogStart, LogStart - 4096);

            int j = 0;
            while (true)
            {
                // Search for a pattern then just copy each Pair of sequences to a new buffer, build a
                // List of these. The list can then be used to search for the right number of
                // outputs times.
                int SeqStart = FindSequence(TempLogBuffer, j, TempLogBuffer.Length, new byte[] { 0x55, 0xAA });
                if (SeqStart >= 0)
                {
                    int BlockLength = TempLogBuffer[SeqStart + 2];

                    int SeqEnd = SeqStart + BlockLength + 3;

                    // Make sure since we have a start, that we have the end
                    if ((SeqEnd + 1 < TempLogBuffer.Length) && (TempLogBuffer[SeqEnd] == 0x55) && (TempLogBuffer[SeqEnd + 1] == 0xBB))
                    {
                        // Validate the block's validity
                        if (BlockLength >= 6 && ValidateChecksum(TempLogBuffer, SeqStart + 2, SeqEnd - 1))
                        {
                            AddRecord(TempLogBuffer, SeqStart);
                        }
                        else if (addBadRecords)
                        {
                            AddBadRecord((int)LogStart + SeqStart - (SeqStart < LogSize - LogStart ? 0 : LogSize - 4096));
                        }

                        j = SeqStart + BlockLength + 5;
                    }
                    else
                    {
                        if (addBadRecords)
                        {
                            AddBadRecord((int)LogStart + SeqStart - (SeqStart < LogSize - LogStart ? 0 : LogSize - 4096));
                        }

                        j = SeqStart + 2;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a bad record into the Records
        /// </summary>
        /// <param name="RecordStart">The record start.</param>
        private void AddBadRecord(int RecordStart)
        {
            s_EEPROM_RECORD newRecord = default(s_EEPROM_RECORD);
            newRecord.Length = 0;
            newRecord.Flag = 0xC0;
            newRecord.Time = 0;

            string tempStr = "Bad record at 0x" + RecordStart.ToString("X6");
            newRecord.Data = new byte[tempStr.Length];
            newRecord.Data = Encoding.ASCII.GetBytes(tempStr);
            newRecord.Checksum = 0;

            this.RecordList.Add(newRecord);
        }

        /// <summary>
        /// Validates the checksum.
        /// </summary>
        /// <param name="Buffer">The buffer.</param>
        /// <param name="Start">The start.</param>
        /// <param name="End">The end.</param>
        /// <returns>true if valid else false</returns>
        private bool ValidateChecksum(byte[] Buffer, int Start, int End)
        {
            int i;
            byte tempChk = 0;

            // No need to check the checksum byte
            // It suffices checking End - 1
            // We are checking the Checksum space for the forewords as well
            for (i = Start; i < End; i++)
            {
                tempChk += Buffer[i];
            }

            return tempChk == Buffer[i];
        }

        /// <summary>
        /// Adds the record.
        /// </summary>
        /// <param name="SrcBuffer">The src buffer.</param>
        /// <param name="Offset">The offset.</param>
        private void AddRecord(byte[] SrcBuffer, int Offset)
        {
            s_EEPROM_RECORD newRecord = default(s_EEPROM_RECORD);
            newRecord.Length = SrcBuffer[Offset + 2];
            newRecord.Flag = SrcBuffer[Offset + 3];
            newRecord.Time = CNV.ReverseUInt32(BitConverter.ToUInt32(SrcBuffer, Offset + 4));
            newRecord.Data = new byte[newRecord.Length - 6];
            Array.Copy(SrcBuffer, Offset + 8, newRecord.Data, 0, newRecord.Data.Length);
            newRecord.Checksum = SrcBuffer[Offset + newRecord.Length + 2];
            this.RecordList.Add(newRecord);
        }

        /// <summary>
        /// Finds the sequence.
        /// </summary>
        /// <param name="Buffer">The buffer.</param>
        /// <param name="Start">The start.</param>
        /// <param name="End">The end.</param>
        /// <param name="Sequence">The sequence.</param>
        /// <returns>location of sequence else -1</returns>
        private int FindSequence(byte[] Buffer, int Start, int End, byte[] Sequence)
        {
            int i;
            for (i = Start; i < (End - Sequence.Length); i++)
            {
                int j;
                for (j = 0; j < Sequence.Length; j++)
                {
                    if (Buffer[i + j] != Sequence[j])
                    {
                        break;
                    }
                }

                if (j == Sequence.Length)
                {
                    break;
                }
            }

            return (i == (End - Sequence.Length)) ? -1 : i;
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns>the version number</returns>
        public byte GetVersion()
        {
            return this.Header.Version;
        }

        /// <summary>
        /// Gets a value indicating whether [e eprom present].
        /// </summary>
        /// <returns><c>true</c> if [e eprom present]; otherwise, <c>false</c>.</returns>
        public bool IsEEpromPresent()
        {
            return this.Header.EEprom.Present;
        }

        /// <summary>
        /// Gets a value indicating whether [ECU desc present].
        /// </summary>
        /// <returns><c>true</c> if [ECU desc present]; otherwise, <c>false</c>.</returns>
        public bool IsEcuDescPresent()
        {
            return this.Header.ECUDesc.Present;
        }

        /// <summary>
        /// Gets the e eprom.
        /// </summary>
        /// <returns>the e eprom</returns>
        public byte[] GetEEprom()
        {
            return this.LogData.EEprom;
        }

        /// <summary>
        /// Gets the ECM ECU desc info.
        /// </summary>
        /// <returns>the ECM ECU desc info</returns>
        public s_ECU_DESC GetECUDescInfoEcm()
        {
            return this.ECUDescInfoEcm;
        }

        /// <summary>
        /// Gets the TCM ECU desc info.
        /// </summary>
        /// <returns>the TCM ECU desc info</returns>
        public s_ECU_DESC GetECUDescInfoTcm()
        {
            return this.ECUDescInfoTcm;
        }

        /// <summary>
        /// Gets the ECU Description.
        /// </summary>
        /// <returns>the ECU Description</returns>
        public byte[] GetECUDescData()
        {
            return this.LogData.ECUDesc;
        }

        /// <summary>
        /// Decodes the sessions.
        /// </summary>
        /// <param name="SessionList">The session list.</param>
        public virtual void DecodeSessions(ref List<List<s_EEPROM_LINE>> SessionList)
        {
            SessionList = new List<List<s_EEPROM_LINE>>();
            SessionList.Add(new List<s_EEPROM_LINE>());

            // Break the log into sessions by searching for session records
            foreach (s_EEPROM_RECORD R in this.RecordList)
            {
                string[] Strings = null;
                if (this.DecodeRecord(R, ref Strings))
                {
                    if (Strings[0].Contains(SYRIMEXLog.START_SESSION_RECORD))
                    {
                        SessionList.Add(new List<s_EEPROM_LINE>());
                    }

                    foreach (string T in Strings)
                    {
                        s_EEPROM_LINE newLine = default(s_EEPROM_LINE);
                        newLine.Private = false;
                        newLine.Text = T.Replace('-', ',');
                        SessionList[SessionList.Count - 1].Add(newLine);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the record.
        /// </summary>
        /// <param name="R">R.</param>
        /// <param name="DstStrings">The DST strings.</param>
        /// <returns><c>true</c> if the record was decoded; otherwise, <c>false</c>.</returns>
        private bool DecodeRecord(s_EEPROM_RECORD R, ref string[] DstStrings)
        {
            byte[] dataCopy = new byte[R.Data.Length];

            // Ignore Bad Record
            if ((R.Flag & 0x80) != 0x80)
            {
                return false;
            }

            Array.Copy(R.Data, dataCopy, R.Data.Length);
            string Timestamp;

            // Decode the time into hh:mm:ss:ms, taking care of logs where time was always 0
            if (R.Time == 0)
            {
                Timestamp = "**:**:**:***";
            }
            else
            {
                Timestamp = TimeSpan.FromMilliseconds(R.Time).ToString();

                // We need to reformat, either chop of the milliseconds, or force it
                // to have ms, default would be to print 00:00:00
                // where it should be 00:00:00.000
                if ((R.Time % 1000) != 0)
                {
                    Timestamp = Timestamp.Substring(0, Timestamp.Length - 4);
                }
                else
                {
                    Timestamp += ":000";
                }
            }

            // ASCII print
            if ((R.Flag & 0x40) == 0x40)
            {
                DstStrings = new string[1];
                DstStrings[0] = Timestamp + (" ") + Encoding.ASCII.GetString(dataCopy);
            }
            else
            {
                // HEX Print
                // Check if we need to format it in blocks
                int MaxStrLen = 16;
                int Line = 0;
                DstStrings = new string[((dataCopy.Length - 1) / MaxStrLen) + 1];
                do
                {
                    int DstOffset = (Line * MaxStrLen);
                    int CopySize;
                    if (DstOffset + MaxStrLen < dataCopy.Length)
                    {
                        CopySize = MaxStrLen;
                    }
                    else
                    {
                        CopySize = dataCopy.Length - DstOffset;
                    }

                    byte[] HelperBuffer = new byte[CopySize];
                    Array.Copy(dataCopy, DstOffset, HelperBuffer, 0, CopySize);
                    DstStrings[Line] = BitConverter.ToString(HelperBuffer);

                    // If this isn't the first line, prepend spaces
                    if (Line == 0)
                    {
                        DstStrings[Line] = Timestamp + (" ") + DstStrings[Line];
                    }
                    else
                    {
                        DstStrings[Line] = new string(' ', Timestamp.Length + 1) + DstStrings[Line];
                    }

                    Line++;
                }
                while (Line < DstStrings.Length);
            }

            return true;
        }
    }
}
