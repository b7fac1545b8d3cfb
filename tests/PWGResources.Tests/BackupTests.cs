/*
 * Builds backups and section images byte by byte and checks that PWGSTRUCTURE reads, writes,
 * diffs, compresses and describes them. Backup puts a header and one index entry per section in
 * front of the section bodies, and the entries point at offsets in the whole buffer. DataSection,
 * AssociateSection and DiffSection start from 0xFF-filled images and set only the fields the
 * assertions read. Each test builds its own PWGSTRUCTURE objects. The round-trip test reads into
 * w, writes from w and reads the result into r, so no parsed state carries over between the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PWGBACKUPDEFS;
using Xunit;
using static Helpers;

public class BackupTests
{
    /// <summary>
    /// Entry i sits at 16+16*i and holds a type byte, then a 3-byte start, then a 3-byte length.
    /// The start is head.Length plus the bytes already in body, so it counts from the start of the
    /// whole buffer. With ten sections the head is 16+160 = 176 bytes, so the first section starts
    /// at 176.
    /// </summary>
    static byte[] Backup(params Tuple<SECTION_ID, byte[]>[] sections)
    {
        byte[] head = new byte[16 + 16 * sections.Length];
        // The section count goes at offset 12 in two bytes; the first test reads it back as
        // NumSections 10.
        PutBE(head, 12, (uint)sections.Length, 2);
        head[14] = 0x00; head[15] = 0x01;
        MemoryStream body = new MemoryStream();
        for (int i = 0; i < sections.Length; i++)
        {
            head[16 + 16 * i] = (byte)sections[i].Item1;
            PutBE(head, 17 + 16 * i, (uint)(head.Length + body.Length), 3);
            PutBE(head, 20 + 16 * i, (uint)sections[i].Item2.Length, 3);
            body.Write(sections[i].Item2, 0, sections[i].Item2.Length);
        }
        // Bodies follow the head with no padding, so each section is exactly as long as its byte
        // array.
        return head.Concat(body.ToArray()).ToArray();
    }

    static byte[] DataSection()
    {
        byte[] d = Filled(1024, 0xFF);
        // The first eight bytes are printed as the serial number "0011223344556677" in
        // DescribesTheDataSection.
        new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 }.CopyTo(d, 0);
        Encoding.ASCII.GetBytes("CUST1").CopyTo(d, 16);
        // 0x0300 and 0x0215 come out as "Hardware: 3.00" and "Firmware: 2.15". The 87 at offset 48
        // is read back as PWG_Protocol.
        PutBE(d, 10, 7, 2); PutBE(d, 32, 0x0300, 2); PutBE(d, 34, 0x0215, 2); PutBE(d, 48, 87, 2);
        // Bytes 48 to 51 become 00 57 1A 03, which DATAToEcuID gives as "00571A03". The four bytes
        // written at 72 are read as PrtFlags {8, 0, 0x10, 1}.
        d[50] = 0x1A; d[51] = 0x03; PutBE(d, 64, 0x200000, 4); PutBE(d, 72, 0x08001001, 4);
        // A descriptor is a type byte, a length byte and then the text; here it is type 0 with
        // "MED9", read as ECUDesc.Type.
        new byte[] { 0, 4, (byte)'M', (byte)'E', (byte)'D', (byte)'9' }.CopyTo(d, 96);
        d[320] = 1; d[321] = 0; PutBE(d, 324, 0x10, 3); d[327] = 4;          // FILEID: one area
        d[385] = 1; PutBE(d, 392, 0, 3); PutBE(d, 395, 0x100, 3);          // DBDIFFID: one MD5 area
        // The second value is read as an end address, so the area gets Size 0x40 - 0x20 = 0x20.
        // The MD5 area above gives 0x100 - 0 = 0x100 the same way.
        d[419] = 1; PutBE(d, 424, 0x20, 3); PutBE(d, 427, 0x40, 3);        // DIFFZONE: one diff area
        return d;
    }

    /// <summary>
    /// The value stored at 14 is 23130 minus the 16-bit sum of all 1024 bytes, taken while bytes 14
    /// and 15 still hold 0xFF. Any other change breaks this, and the section then reads as not
    /// Present.
    /// </summary>
    static byte[] AssociateSection()
    {
        byte[] a = Filled(1024, 0xFF);
        PutBE(a, 0, 0x0100, 2); PutBE(a, 2, 87, 2); a[4] = 1; a[5] = 2;
        // These bytes are read back as Crc32_ECM, SectionECM and SectionTCM.
        a[32] = 6; PutBE(a, 33, 0xCAFEBABE, 4); a[352] = 7; a[384] = 40;
        ushort sum = 0;
        foreach (byte b in a) sum += b;
        PutBE(a, 14, (ushort)(23130 - sum), 2);
        return a;
    }

    static byte[] DiffSection()
    {
        // The image has a 64-byte head followed by two 4-byte blocks.
        byte[] d = Filled(64 + 8, 0xFF);
        PutBE(d, 0, 0, 3); PutBE(d, 3, 16, 3); PutBE(d, 6, 0x01020304, 4);
        new byte[] { 0, 3, (byte)'S', (byte)'T', (byte)'1' }.CopyTo(d, 16);
        PutBE(d, 48, 2, 4);
        // Each block is a 3-byte address and then a value byte: (5, 0xAA) and (9, 0xBB).
        PutBE(d, 64, 5, 3); d[67] = 0xAA; PutBE(d, 68, 9, 3); d[71] = 0xBB;
        return d;
    }

    [Fact]
    public void ReadsEverySectionOfABackupThroughItsIndex()
    {
        byte[] swpc = Filled(128, 0xFF);
        swpc[0] = 1; PutBE(swpc, 32, 0x0100, 2); PutBE(swpc, 34, 87, 2);
        Encoding.ASCII.GetBytes("ZFA31200000123456").CopyTo(swpc, 48);
        // The MOD body starts at offset 32, after its descriptor area. So this 40-byte section
        // yields an 8-byte M that starts with 0x42.
        byte[] mod = new byte[40];
        new byte[] { 0, 2, (byte)'M', (byte)'1' }.CopyTo(mod, 0);
        mod[32] = 0x42;
        byte[] buf = Backup(Tuple.Create(SECTION_ID.DATA, DataSection()), Tuple.Create(SECTION_ID.ORI, new byte[] { 1, 2, 3 }),
            Tuple.Create(SECTION_ID.MOD1, mod), Tuple.Create(SECTION_ID.DIFF1, DiffSection()), Tuple.Create(SECTION_ID.PRT, new byte[] { 4 }),
            Tuple.Create(SECTION_ID.CFG, new byte[] { 5, 6 }), Tuple.Create(SECTION_ID.SWPC, swpc), Tuple.Create(SECTION_ID.SWPC_TCM, swpc),
            Tuple.Create(SECTION_ID.ASSOCIATE, AssociateSection()), Tuple.Create(SECTION_ID.OTHER, new byte[] { 7 }));
        // The copy lets the test check afterwards that reading left the buffer unchanged.
        byte[] saved = (byte[])buf.Clone();

        PWGSTRUCTURE p = new PWGSTRUCTURE();
        p.BufferToINDEX(buf, 0, ref p.INDEX);
        Assert.Equal(10, p.INDEX.Header.NumSections);
        Assert.Equal(1024, p.SectionSize(SECTION_ID.DATA));
        // A type with no index entry gives size 0.
        Assert.Equal(0, p.SectionSize(SECTION_ID.MOD2));
        // The assertions see the fields after the second pass. If a second read appended instead
        // of replacing, ORI would hold six bytes instead of three.
        for (int read = 0; read < 2; read++)       // the same buffer twice: reading leaves it as it was
        foreach (s_INDEX_ENTRY e in p.INDEX.SectionList)
        {
            // Each reader gets the entry's Start in the whole buffer; DATA is the only one read
            // without the entry's Length.
            switch ((SECTION_ID)e.Type)
            {
                case SECTION_ID.DATA: p.BufferToDATA(buf, e.Start, ref p.DATA); break;
                case SECTION_ID.ORI: p.BufferToORI(buf, e.Start, e.Length, ref p.ORI); break;
                case SECTION_ID.MOD1: p.BufferToMOD(buf, e.Start, e.Length, ref p.MOD1); break;
                case SECTION_ID.DIFF1: p.BufferToDIFF(buf, e.Start, e.Length, ref p.DIFF1); break;
                case SECTION_ID.PRT: p.BufferToPRT(buf, e.Start, e.Length, ref p.PRT); break;
                case SECTION_ID.CFG: p.BufferToCFG(buf, e.Start, e.Length, ref p.CFG); break;
                case SECTION_ID.SWPC: p.BufferToSWPC(buf, e.Start, e.Length, ref p.SWPC); break;
                case SECTION_ID.SWPC_TCM: p.BufferToSWPC(buf, e.Start, e.Length, ref p.SWPC_TCM); break;
                case SECTION_ID.ASSOCIATE: p.BufferToAssociate(buf, e.Start, e.Length, ref p.ASSOCIATE); break;
                case SECTION_ID.OTHER: p.BufferToOTHER(buf, e.Start, e.Length, ref p.OTHER); break;
            }
        }

        Assert.Equal(saved, buf);
        Assert.Equal(new byte[] { 8, 0, 0x10, 1 }, p.DATA.CarData.PrtFlags);
        Assert.Equal("CUST1", p.DATA.CarData.CustomCode);
        Assert.Equal(87, p.DATA.CarData.PWG_Protocol);
        Assert.Equal(0x200000u, p.DATA.CarData.OriSize);
        Assert.Equal("MED9", p.DATA.CarData.ECUDesc.Type.Description);
        Assert.Equal(new[] { 0x10, 4 }, new[] { p.DATA.FileIDArea[0].Start, p.DATA.FileIDArea[0].Size });
        Assert.Equal(new[] { 0, 0x100 }, new[] { p.DATA.MD5Area[0].Start, p.DATA.MD5Area[0].Size });
        Assert.Equal(new[] { 0x20, 0x20 }, new[] { p.DATA.DiffArea[0].Start, p.DATA.DiffArea[0].Size });
        Assert.Equal(new byte[] { 1, 2, 3 }, p.ORI.M.ToArray());
        Assert.Equal("M1", p.MOD1.Desc.Description);
        Assert.Equal(new byte[] { 0x42, 0, 0, 0, 0, 0, 0, 0 }, p.MOD1.M.ToArray());
        Assert.Equal(2u, p.DIFF1.Data.NumberOfBlocks);
        Assert.Equal("ST1", p.DIFF1.Data.Desc.Description);
        Assert.Equal(9u, p.DIFF1.BlockList.ElementAt(1).Address);
        Assert.Equal(0xBB, p.DIFF1.BlockList.ElementAt(1).Value);
        Assert.Equal(new byte[] { 4 }, p.PRT.M.ToArray());
        Assert.Equal(new byte[] { 5, 6 }, p.CFG.M.ToArray());
        Assert.Equal(new byte[] { 7 }, p.OTHER.M.ToArray());
        Assert.Equal("ZFA31200000123456", p.SWPC.Data.Vin);
        Assert.Equal(87, p.SWPC.Data.Protocol);
        Assert.Equal("ZFA31200000123456", p.SWPC_TCM.Data.Vin);
        Assert.True(p.ASSOCIATE.Present);
        Assert.Equal(0xCAFEBABEu, p.ASSOCIATE.EcmTcm[0].Crc32_ECM);
        Assert.Equal(7, p.ASSOCIATE.ECmTcmLastWrite.SectionECM);
        Assert.Equal(40, p.ASSOCIATE.ECmTcmLastWrite.SectionTCM);
    }

    /// <summary>
    /// Type 1 shows the bytes as hex. Type 2 swaps each byte pair, so "BADCFE" reads as "ABCDEF".
    /// Type 0 text holding the non-ASCII byte 0xC8 comes out as "*****".
    /// </summary>
    [Fact]
    public void DescriptorsDecodeBinarySwappedAndNonAsciiText()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        s_DESC d = new s_DESC();
        p.BufferToDesc(new byte[] { 1, 3, 0xDE, 0xAD, 0x01 }, 0, ref d);
        Assert.Equal("DEAD01", d.Description);
        p.BufferToDesc(new byte[] { 2, 6, (byte)'B', (byte)'A', (byte)'D', (byte)'C', (byte)'F', (byte)'E' }, 0, ref d);
        Assert.StartsWith("ABCD", d.Description);
        p.BufferToDesc(new byte[] { 0, 2, (byte)'O', 0xC8 }, 0, ref d);
        Assert.Equal("*****", d.Description);
    }

    [Fact]
    public void AssociateWithAWrongChecksumIsNotPresent()
    {
        byte[] a = AssociateSection();
        // Flipping one bit breaks the checksum relation that AssociateSection set up.
        a[100] ^= 1;
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        // The eight leading bytes make the reader work from a non-zero start offset.
        p.BufferToAssociate(new byte[8].Concat(a).ToArray(), 8, 1024, ref p.ASSOCIATE);
        Assert.False(p.ASSOCIATE.Present);
    }

    [Fact]
    public void WritesSectionsThatReadBackTheSame()
    {
        PWGSTRUCTURE w = new PWGSTRUCTURE(), r = new PWGSTRUCTURE();
        w.BufferToDATA(DataSection(), 0, ref w.DATA);
        byte[] data = w.DATAToBuffer(w.DATA);
        // PWG_Protocol 87 is written back big-endian at offset 48.
        Assert.Equal(new byte[] { 0, 87 }, data.Skip(48).Take(2).ToArray());
        r.BufferToDATA(data, 0, ref r.DATA);
        Assert.Equal(w.DATA.CarData.PWG_HW, r.DATA.CarData.PWG_HW);
        Assert.Equal("MED9", r.DATA.CarData.ECUDesc.Type.Description);
        Assert.Equal(0x20, r.DATA.DiffArea[0].Size);

        byte[] desc = w.DescToBuffer(new s_DESC { Type = 0, Length = 2, Description = "AB" });
        // Bytes after the text are filled with 0xFF.
        Assert.Equal(new byte[] { 0, 2, (byte)'A', (byte)'B', 0xFF }, desc.Take(5).ToArray());

        w.MOD1.M = new MemoryStream(new byte[] { 9, 8 });
        w.StringToDesc("Stage", ref w.MOD1.Desc);
        byte[] mod = w.MODToBuffer(w.MOD1);
        r.BufferToMOD(mod, 0, (uint)mod.Length, ref r.MOD1);
        Assert.Equal("Stage", r.MOD1.Desc.Description);
        Assert.Equal(new byte[] { 9, 8 }, r.MOD1.M.ToArray());

        w.BufferToDIFF(DiffSection(), 0, 72, ref w.DIFF1);
        // A DIFF read and then written must match the original byte for byte.
        Assert.Equal(DiffSection(), w.DIFFToBuffer(w.DIFF1));

        w.BufferToAssociate(AssociateSection(), 0, 1024, ref w.ASSOCIATE);
        // The image written from the parsed associate data must pass the checksum check again.
        r.BufferToAssociate(w.ASSOCIATEToBuffer(w.ASSOCIATE), 0, 1024, ref r.ASSOCIATE);
        Assert.True(r.ASSOCIATE.Present);
        Assert.Equal(0xCAFEBABEu, r.ASSOCIATE.EcmTcm[0].Crc32_ECM);

        w.SWPC.Data.Versione = 0x0100; w.SWPC.Data.Vin = "VIN0001"; w.SWPC.Data.Protocol = 5; w.SWPC.Data.FileLoaded = 1;
        byte[] swpc = w.SWPCToBuffer(w.SWPC);
        r.BufferToSWPC(swpc, 0, 128, ref r.SWPC);
        Assert.Equal(5, r.SWPC.Data.Protocol);
        Assert.StartsWith("VIN0001", r.SWPC.Data.Vin);
        // Cks equals the 16-bit sum of the 128 written bytes with bytes 46 and 47 counted as 0xFF.
        Assert.Equal((ushort)swpc.Take(46).Concat(new byte[] { 0xFF, 0xFF }).Concat(swpc.Skip(48)).Sum(x => x), r.SWPC.Data.Cks);

        byte[] raw = { 1, 2, 3, 4 };
        w.BufferToORI(raw, 0, 1, ref w.ORI);
        w.BufferToCFG(raw, 1, 1, ref w.CFG);
        w.BufferToPRT(raw, 2, 1, ref w.PRT);
        w.BufferToOTHER(raw, 3, 1, ref w.OTHER);
        // Each raw section reads one byte at its own offset, so putting the four outputs together
        // gives back {1, 2, 3, 4}.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, w.ORIToBuffer(w.ORI).Concat(w.CFGToBuffer(w.CFG)).Concat(w.PRTToBuffer(w.PRT)).Concat(w.OTHERToBuffer(w.OTHER)));
    }

    [Fact]
    public void DescribesTheDataSection()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        p.BufferToDATA(DataSection(), 0, ref p.DATA);
        List<string> lines = new List<string>();
        p.DumpDATA(p.DATA, ref lines);
        Assert.Contains("Ser.Number: 0011223344556677", lines);
        Assert.Contains("Hardware: 3.00", lines);
        Assert.Contains("Firmware: 2.15", lines);
        Assert.Contains("ECU Fam.: 0x1a", lines);
        Assert.Contains("ECU Type: MED9", lines);
        // The ID is the hex of data bytes 48 to 51.
        Assert.Equal("00571A03", p.DATAToEcuID(p.DATA));
    }

    [Fact]
    public void DiffsOriAndModInTheDiffAreasAndRebuildsMod()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        byte[] ori = Enumerable.Range(0, 64).Select(x => (byte)x).ToArray();
        byte[] mod = (byte[])ori.Clone();
        // Changes at 3 and 20 fall inside the 32-byte diff area; the change at 50 falls outside
        // it.
        mod[3] = 0xF3; mod[20] = 0xF4; mod[50] = 0xF5;
        p.ORI.M = new MemoryStream(ori);
        p.MOD1.M = new MemoryStream(mod);
        p.CreateDiff(new[] { new s_DIFF_AREA { Start = 0, Size = 32 } }, p.ORI, ref p.MOD1, ref p.DIFF1);
        Assert.True(p.DIFF1.Present);
        // Only the in-area changes become blocks, at addresses 3 and 20.
        Assert.Equal(new uint[] { 3, 20 }, p.DIFF1.BlockList.Select(x => x.Address));
        byte[] expected = (byte[])ori.Clone();
        expected[3] = 0xF3; expected[20] = 0xF4;
        // The CRC covers the rebuilt image, which is ORI with just the in-area changes applied.
        Assert.Equal(new CRCCOMPUTE.CRC32().Calculate(expected), p.DIFF1.Data.CRC32Value);

        p.ApplyDiff(p.ORI, ref p.MOD2, ref p.DIFF1);
        Assert.Equal(expected, p.MOD2.M.ToArray());

        // The FileID area is bytes 48 to 51. It matches ORI in expected but differs at byte 50 in
        // mod.
        p.DATA.FileIDArea = new[] { new s_FILEID { Start = 48, Size = 4 } };
        Assert.Equal(0, p.VerifyFileID(expected, ori, p.DATA));
        Assert.Equal(-1, p.VerifyFileID(mod, ori, p.DATA));
        // With FILEID[1] set to 1, the same mismatch gives 1 instead of -1.
        p.DATA.CarData.FILEID[1] = 1;
        Assert.Equal(1, p.VerifyFileID(mod, ori, p.DATA));

        PWGSTRUCTURE q = new PWGSTRUCTURE();
        q.ORI.M = new MemoryStream(ori);
        q.MOD1.M = new MemoryStream(ori.Select(x => (byte)~x).ToArray());
        // When every byte of the 20-byte area differs, no diff is made.
        q.CreateDiff(new[] { new s_DIFF_AREA { Start = 0, Size = 20 } }, q.ORI, ref q.MOD1, ref q.DIFF1);
        Assert.False(q.DIFF1.Present);
    }

    [Fact]
    public void AssignsASectionFromAFile()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        byte[] file = { 1, 2, 3, 4 };
        // The description is cut to its first 20 characters, and Length becomes 20.
        p.AssignSection(SECTION_ID.MOD2, file, "A description longer than twenty");
        // A null description is accepted.
        p.AssignSection(SECTION_ID.ORI, file, null);
        Assert.True(p.MOD2.Present && p.ORI.Present);
        Assert.Equal("A description longer", p.MOD2.Desc.Description);
        Assert.Equal(20, p.MOD2.Desc.Length);
        Assert.Equal(file, p.MOD2.M.ToArray());
        Assert.Equal(file, p.ORI.M.ToArray());
    }

    [Fact]
    public void CompressesAndDecompressesSections()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        byte[] data = Enumerable.Range(0, 5000).Select(x => (byte)(x * 7 % 251)).ToArray();
        byte[] packed = null, unpacked = null;
        Assert.Equal(0, p.Compress(data, ref packed));
        // The packed output starts with the unpacked length as 3 big-endian bytes: 5000 is
        // 0x001388.
        Assert.Equal(new byte[] { 0, 0x13, 0x88 }, packed.Take(3).ToArray());
        Assert.Equal(0, p.Decompress(packed, ref unpacked));
        Assert.Equal(data, unpacked);

        byte[] mod = data.Take(100).ToArray();
        Assert.Equal(0, p.CreateCompressedMod(ref mod));
        // The first 32 bytes, the MOD descriptor area, stay uncompressed.
        Assert.Equal(data.Take(32), mod.Take(32));
        Assert.Equal(0, p.DecompressMod(ref mod));
        Assert.Equal(data.Take(100), mod);

        // emptyDiff keeps only the 64-byte head with no blocks; it must come back unchanged too.
        byte[] diff = DiffSection(), emptyDiff = DiffSection().Take(64).ToArray();
        Assert.Equal(0, p.CreateCompressedDiff(ref diff));
        Assert.Equal(0, p.DecompressDiff(ref diff));
        Assert.Equal(DiffSection(), diff);
        Assert.Equal(0, p.CreateCompressedDiff(ref emptyDiff));
        Assert.Equal(0, p.DecompressDiff(ref emptyDiff));
        Assert.Equal(DiffSection().Take(64), emptyDiff);

        byte[] other = data.Take(300).ToArray();
        Assert.Equal(0, p.GenericCompress(ref other));
        Assert.Equal(0, p.GenericDecompress(ref other));
        Assert.Equal(data.Take(300), other);
    }

    [Fact]
    public void ACompressedSectionWhoseCrcDoesNotMatchIsRefused()
    {
        PWGSTRUCTURE p = new PWGSTRUCTURE();
        byte[] packed = null, unpacked = null;
        p.Compress(new byte[] { 1, 2, 3, 4 }, ref packed);
        // A flipped byte in the packed data makes Decompress return 97 and leave the output null.
        packed[6] ^= 0xFF;
        Assert.Equal(97, p.Decompress(packed, ref unpacked));
        Assert.Null(unpacked);
    }
}
