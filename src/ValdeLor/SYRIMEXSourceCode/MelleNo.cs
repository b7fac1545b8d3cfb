/*
 * Parses a binary device recording into a DataSet table of scaled signal values with a time
 * column. GetFileFromDevices runs the steps in a fixed order. ReadHeader sets the
 * version-dependent Shift and the signal count, and ReadSignals decodes one descriptor per signal.
 * The record layout in r_Index is then derived from those descriptors, ReadResults cuts the
 * remaining bytes into checksummed records, and BufferToDataset turns each kept record into a row.
 * Shift, Header and r_Index are fields shared by these steps and overwritten on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

namespace MELLENO
{
    public class MelleNo
    {
        private s_HEADER Header;
        private s_RESULT_INDEX r_Index;

        /// <summary>
        /// Extra bytes that prefix each 64-byte signal descriptor: 3 for file version 1.0,
        /// otherwise 0. ReadHeader sets it, and both the descriptor reads and the start of the
        /// records depend on it.
        /// </summary>
        private int Shift = 0;

        public MelleNo()
        {

        }

        /// <summary>
        /// Values must already refer to a DataSet, because its tables are replaced rather than the
        /// reference itself.
        /// </summary>
        public void GetFileFromDevices(byte[] DataFile, ref DataSet Values)
        {
            List<s_SIGNAL> Signals = new List<s_SIGNAL>();
            List<s_RESULT> Result = new List<s_RESULT>();

            this.ReadHeader(DataFile);

            this.ReadSignals(DataFile, ref Signals);

            r_Index = new s_RESULT_INDEX();
            // Each record holds the signals' data bytes, then a 4-byte timestamp, then a 2-byte
            // checksum. For signal lengths 2 and 1, DATALENGHT is 3, SIZE is 9, TIMESTAMP is 3 and
            // CHECKSUM is 7.
            Signals.ForEach(x => r_Index.DATALENGHT += x.Lenght);
            r_Index.SIZE = r_Index.DATALENGHT + 2 + 4;
            r_Index.CHECKSUM = r_Index.SIZE - 2;
            r_Index.TIMESTAMP = r_Index.SIZE - 2 - 4;

            this.ReadResults(DataFile, ref Result);

            this.BufferToDataset(Signals, Result, ref Values);
        }

        private void ReadHeader(byte[] Src)
        {
            Header.Version = new byte[2];
            Array.Copy(Src, 0, Header.Version, 0, 2);

            // Bytes 0 and 1 are taken as major and minor version, and only exactly 1.0 gets the
            // shift.
            Version Ver = new Version(Header.Version[0], Header.Version[1]);
            Shift = 0;
            if (Ver.Equals(new Version(1, 0)))
            {
                Shift = 3;
            }
            // The signal count is a single byte, so at most 255 signals.
            Header.Signal = Src[2];
        }

        private void ReadSignals(byte[] Src, ref List<s_SIGNAL> Signals)
        {
            // Descriptors start at offset 16 and each takes 64 + Shift bytes. After the Shift
            // prefix come start position, length and byte order at 0 to 2, four float coefficients
            // from 4, minimum at 20, maximum at 24 and a 32-byte description at 32.
            int index = 16;

            for (int i = 0; i < Header.Signal; i++)
            {
                s_SIGNAL Signal = new s_SIGNAL();

                Signal.StartPosition = Src[index + Shift];
                Signal.Lenght = Src[index + 1 + Shift];
                Signal.ByteOrder = Src[index + 2 + Shift];

                Signal.p1 = new byte[4];
                Signal.p2 = new byte[4];
                Signal.p3 = new byte[4];
                Signal.p4 = new byte[4];

                Array.Copy(Src, index + 4 + Shift, Signal.p1, 0, 4);
                Array.Copy(Src, index + 4 + 4 + Shift, Signal.p2, 0, 4);
                Array.Copy(Src, index + 4 + 4 + 4 + Shift, Signal.p3, 0, 4);
                Array.Copy(Src, index + 4 + 4 + 4 + 4 + Shift, Signal.p4, 0, 4);

                Signal.Minimum = new byte[4];
                Signal.Maximum = new byte[4];
                Array.Copy(Src, index + 4 + 4 + 4 + 4 + 4 + Shift, Signal.Minimum, 0, 4);
                Array.Copy(Src, index + 4 + 4 + 4 + 4 + 4 + 4 + Shift, Signal.Maximum, 0, 4);

                Signal.Description = new byte[32];
                Array.Copy(Src, index + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + Shift, Signal.Description, 0, 32);

                Signals.Add(Signal);

                index += 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 32 + Shift;
            }
        }

        private void ReadResults(byte[] Src, ref List<s_RESULT> Results)
        {
            // Records begin right after the last descriptor, so version 1.0 with 2 signals gives
            // 16 + 67 * 2 = 150.
            int HDRS = 16 + (64 + Shift) * Header.Signal;
            byte[] Buffer = new byte[Src.Length - HDRS];
            Array.Copy(Src, HDRS, Buffer, 0, Buffer.Length);

            int index = 0;

            // Records are taken back to back, SIZE bytes apart, and one whose checksum does not
            // match is dropped without error.
            while (index < Buffer.Length)
            {
                s_RESULT Result = new s_RESULT();

                Result.Data = new byte[r_Index.DATALENGHT];
                Result.Checksum = new byte[2];
                Result.TimeStamp = new byte[4];

                Array.Copy(Buffer, index + 0, Result.Data, 0, r_Index.DATALENGHT);
                Array.Copy(Buffer, index + r_Index.TIMESTAMP, Result.TimeStamp, 0, 4);
                Array.Copy(Buffer, index + r_Index.CHECKSUM, Result.Checksum, 0, 2);

                // The checksum covers the data and timestamp bytes but not the stored checksum.
                byte[] ChSumBuf = new byte[r_Index.DATALENGHT + 4];
                Array.Copy(Result.Data, 0, ChSumBuf, 0, r_Index.DATALENGHT);
                Array.Copy(Result.TimeStamp, 0, ChSumBuf, r_Index.TIMESTAMP, 4);

                if (this.ChecksumCorrect(ChSumBuf, Result.Checksum))
                {
                    Results.Add(Result);
                }
                index += (int)r_Index.SIZE;

            }
        }

        private bool ChecksumCorrect(byte[] Input, byte[] Comparer)
        {
            // The stored bytes are reversed before conversion, so on a little-endian host the
            // checksum is read high byte first.
            UInt16 ComChsm = (UInt16)System.BitConverter.ToInt16(Comparer.Reverse().ToArray(), 0);
            UInt16 chsm = this.Checksum(Input);
            return (chsm == ComChsm);
        }

        /// <summary>
        /// Sums every byte into a 16-bit value that wraps in the default unchecked context, so
        /// bytes 0xFF and 0x02 give 0x0101.
        /// </summary>
        private UInt16 Checksum(byte[] Buff)
        {
            UInt16 chsm = 0;

            for (int i = 0; i < Buff.Length; i++)
            {
                chsm += Buff[i];
            }
            return chsm;
        }

        /// <summary>
        /// Int16 variant of the scaling below, using the same formula.
        /// </summary>
        private float BinaryToPhysic(Int16 Value, byte[] P1, byte[] P2, byte[] P3, byte[] P4)
        {
            float par1 = BitConverter.ToSingle(P1, 0);
            float par2 = BitConverter.ToSingle(P2, 0);
            float par3 = BitConverter.ToSingle(P3, 0);
            float par4 = BitConverter.ToSingle(P4, 0);
            return (float)Math.Round((decimal)(((par1 * Value) + par2) / ((par3 * Value) + par4)), 2);
        }

        /// <summary>
        /// Applies (p1*v + p2) / (p3*v + p4) with coefficients stored as 4-byte floats, rounded to
        /// two decimals. With p1 = 0.5, p2 = 10, p3 = 0 and p4 = 1, a raw 100 gives 60. A zero
        /// denominator yields an infinite or NaN float, which the decimal cast rejects with an
        /// OverflowException.
        /// </summary>
        private float BinaryToPhysic(int Value, byte[] P1, byte[] P2, byte[] P3, byte[] P4)
        {
            float par1 = BitConverter.ToSingle(P1, 0);
            float par2 = BitConverter.ToSingle(P2, 0);
            float par3 = BitConverter.ToSingle(P3, 0);
            float par4 = BitConverter.ToSingle(P4, 0);
            return (float)Math.Round((decimal)(((par1 * Value) + par2) / ((par3 * Value) + par4)), 2);
        }

        /// <summary>
        /// Decodes the 32-byte description as ASCII and drops trailing NUL padding so it can name a
        /// column.
        /// </summary>
        private string DescryptionToString(byte[] Desc)
        {
            return System.Text.Encoding.ASCII.GetString(Desc).TrimEnd('\0');
        }

        private void BufferToDataset(List<s_SIGNAL> Signals, List<s_RESULT> Results, ref DataSet DataGrid)
        {
            DataTable dt = new DataTable();
            dt.Clear();
            dt.TableName = "Results";

            dt.Columns.Add("Time[s]", typeof(decimal));

            UInt32 PrvTime = 0;
            UInt32 Time = 0;
            UInt32 PrvRealTime = 0;

            foreach (s_SIGNAL Signal in Signals)
            {
                // Column names come from descriptions, so two signals with the same description
                // make Columns.Add throw a DuplicateNameException.
                dt.Columns.Add(DescryptionToString(Signal.Description), typeof(float));
            }

            foreach (s_RESULT rItem in Results)
            {
                int Colum = 1;
                DataRow rw = dt.NewRow();

                Time = (new CommonResources.ConvertValue()).ReverseUInt32(System.BitConverter.ToUInt32(rItem.TimeStamp, 0));
                // Unsigned difference from the previous record's timestamp; for the first record
                // PrvTime is 0.
                UInt32 IntTime = (UInt32)(Time - PrvTime);

                foreach (s_SIGNAL Signal in Signals)
                {
                    int value = 0;
                    float Minimum = BitConverter.ToSingle(Signal.Minimum, 0);
                    float Maximum = BitConverter.ToSingle(Signal.Maximum, 0);

                    // Multi-byte samples are zero-extended by padding with four zero bytes and
                    // reading the first four as Int32. A 2-byte FF FE with ByteOrder 0 is reversed
                    // to FE FF 00 00 and yields 65534 on a little-endian host, not a negative
                    // number.
                    if (Signal.Lenght > 1)
                    {
                        byte[] Resultbytes = new byte[Signal.Lenght];

                        Array.Copy(rItem.Data, Signal.StartPosition, Resultbytes, 0, Signal.Lenght);
                        // A non-zero ByteOrder uses the bytes in stored order, and zero uses them
                        // reversed.
                        if (Signal.ByteOrder != 0)
                        {
                            value = (int)System.BitConverter.ToInt32(Resultbytes.Concat(new byte[4]).ToArray(), 0);
                        }
                        else
                        {
                            value = (int)System.BitConverter.ToInt32(Resultbytes.Reverse().Concat(new byte[4]).ToArray(), 0);
                        }
                    }
                    else
                    {
                        // Single-byte samples are read unsigned, from 0 to 255.
                        value = (Int16)rItem.Data[Signal.StartPosition];
                    }
                    float PhValue = BinaryToPhysic(value, Signal.p1, Signal.p2, Signal.p3, Signal.p4);

                    // The scaled value is clamped to the descriptor's Minimum and Maximum.
                    if (PhValue > Maximum)
                    {
                        PhValue = Maximum;
                    }
                    else if (PhValue < Minimum)
                    {
                        PhValue = Minimum;
                    }
                    // Column 0 holds the time, so signal values fill columns from 1 in descriptor
                    // order.
                    rw[Colum++] = PhValue;
                }
                // Arrays compare by reference, so this finds the record's own position, and only
                // the first record gets time 0.
                if (Results.FindIndex(x => x.TimeStamp.Equals(rItem.TimeStamp)) > 0)
                {
                    // Each row's time builds on the previous row's time. Timestamps 1000, 1500 and
                    // 2250 give rows of 0, 0.5 and 1.25 seconds.
                    rw[0] = (decimal)Math.Round(((decimal)IntTime + (decimal)PrvRealTime) / 1000, 2);
                }
                else
                {
                    rw[0] = (decimal)0;
                }
                // The rounded seconds are turned back into thousandths and carried into the next
                // row.
                PrvRealTime = (UInt32)(decimal.Parse(rw[0].ToString()) * 1000);

                dt.Rows.Add(rw);
                PrvTime = Time;
            }
            // Any tables already in the caller's DataSet are removed, leaving only Results.
            DataGrid.Tables.Clear();
            DataGrid.Tables.Add(dt);
        }
    }
}
