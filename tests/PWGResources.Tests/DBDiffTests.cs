/*
 * Builds a diff database in memory from a 300-byte original, a copy with three changed bytes and
 * the diff between them, then checks the serialized bytes, reads them back, and exercises diffing,
 * rule parsing, checksum correction, the native record library and compressed elements. Database
 * chains Page, which builds the elements and the diff, then CalculateSoftwareDataPageIndex, which
 * fills sizes and offsets, then the four ToBuffer calls in header, index, page and rule order. The
 * asserted file offsets depend on that order. Each test makes its own PWGDBDiff, so only the
 * static OriData is shared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VELTETO;
using Xunit;

public class DBDiffTests
{
    /// <summary>
    /// Byte i is i*3 cut to a byte, so values wrap past 85. Index 11 holds 33, which the CRC check
    /// in DiffsAndRebuildsAModifiedFile expects between the two changed bytes.
    /// </summary>
    static readonly byte[] OriData = Enumerable.Range(0, 300).Select(x => (byte)(x * 3)).ToArray();

    static byte[] ModData()
    {
        // Cloning keeps OriData untouched. Changes at 10, 12 and 200 give two nearby differences
        // and one far one, so a full diff has blocks at those three addresses.
        byte[] mod = (byte[])OriData.Clone();
        mod[10] = 0xAA; mod[12] = 0xBB; mod[200] = 0xCC;
        return mod;
    }

    /// <summary>
    /// Asks the native record library for the rule of code 5 at the given size. The asserted return
    /// of 68 is the rule length every test here relies on.
    /// </summary>
    static byte[] NativeRule(uint size)
    {
        byte[] rule = new byte[68];
        Assert.Equal(68ul, PWGDBDiff.DBDiffGetDbRecord(5, size, rule));
        return rule;
    }

    /// <summary>One page with an ORI, its MOD1 and their DIFF1, as a database builder fills it</summary>
    static List<MiniIndex> Page(PWGDBDiff db, byte[] ori, out List<Index> indexes)
    {
        byte[] rule = NativeRule((uint)ori.Length);
        Element e0 = new Element { Id = 0x01 }, e1 = new Element { Id = 0x30 }, e2 = new Element { Id = 0x50 };
        e0.Ori.M = new MemoryStream(ori); e0.Ori.Rule = rule;
        db.StringToDesc("Original", ref e0.Ori.Desc);
        // The MOD is zero-padded to ori's length, so against the padded ORI of the device test the
        // extra bytes are equal on both sides.
        e1.Mod1.M = new MemoryStream(ModData().Concat(new byte[ori.Length - OriData.Length]).ToArray());
        db.StringToDesc("Stage 1", ref e1.Mod1.Desc);
        // The diff areas come from the rule, so CreateDiff compares only where the rule allows.
        // The resulting DIFF1 is stored on the third element, not on the MOD's.
        db.CreateDiff(db.RuleToDiff(rule), e0.Ori, ref e1.Mod1, ref e2.Diff1);
        // The diff takes the MOD's description; ReadsADatabaseFile expects "Stage 1" back on it.
        e2.Diff1.Data.Desc = e1.Mod1.Desc;
        // One index entry per page, keyed by the MD5 that OriginalMD5 computes over the ORI areas
        // the rule selects.
        indexes = new List<Index> { new Index { MD5 = db.OriginalMD5(ori, rule) } };
        return new List<MiniIndex> { new MiniIndex { Elements = new List<Element> { e0, e1, e2 } } };
    }

    static byte[] Database(PWGDBDiff db)
    {
        List<Index> indexes;
        List<MiniIndex> pages = Page(db, OriData, out indexes);
        // Fills the page size and offsets into indexes and pages. It must run before the buffers
        // are written, since the index bytes carry the size the file length is checked against.
        Assert.Equal(0, db.CalculateSoftwareDataPageIndex(ref pages, ref indexes));
        // The version is all zero, there is one index, and the master code is 12 34. These come
        // back at file offsets 10, 16 and 18.
        Header header = new Header { Version = new byte[2], Indexnumber = 1, MasterCode = new byte[] { 0x12, 0x34 } };
        return db.HeaderToBuffer(header).Concat(db.IndexToBuffer(indexes)).Concat(db.PageToBufferSoftware(pages, indexes))
                 .Concat(db.RuleToBuffer(pages, indexes)).ToArray();
    }

    [Fact]
    public void BuildsADatabaseFile()
    {
        PWGDBDiff db = new PWGDBDiff();
        byte[] file = Database(db);
        // Bytes 10 to 19 are the two version bytes, four 0xFF bytes, the index count 1 as two
        // bytes, then the master code.
        Assert.Equal(new byte[] { 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0, 1, 0x12, 0x34 }, file.Skip(10).Take(10));
        // The index section starts at 32 with the 16-byte MD5. A three-byte big-endian page offset
        // of 64 follows at 48, then the three-byte page size at 51.
        Assert.Equal(db.OriginalMD5(OriData, NativeRule(300)), file.Skip(32).Take(16));
        Assert.Equal(new byte[] { 0, 0, 64 }, file.Skip(48).Take(3));
        int pageSize = (file[51] << 16) | (file[52] << 8) | file[53];
        // The file is 64 bytes of header and index, one page, then one 68-byte rule, with no gaps.
        Assert.Equal(file.Length, 64 + pageSize + 68);
        // The page opens with 55 AA and the entry count 3, and its table of 8-byte entries starts
        // 8 bytes in.
        Assert.Equal(new byte[] { 0x55, 0xAA, 3 }, file.Skip(64).Take(3));
        // Each entry has the id at 0, a three-byte offset at 2 and a three-byte size at 5. The
        // first offset, 32, is the 8-byte page head plus the 24-byte table, so offsets count from
        // the page start.
        byte[] entries = file.Skip(64 + 8).Take(24).ToArray();
        Assert.Equal(new byte[] { 0x01, 0x30, 0x50 }, new[] { entries[0], entries[8], entries[16] });
        Assert.Equal(new byte[] { 0, 0, 32 }, entries.Skip(2).Take(3));
        int oriSize = (entries[5] << 16) | (entries[6] << 8) | entries[7];
        // Elements are packed back to back, so the MOD starts at 32 plus the ORI's size.
        Assert.Equal(32 + oriSize, (entries[10] << 16) | (entries[11] << 8) | entries[12]);
        // The DIFF's size is written as 64 + 3 * 4, in step with the three blocks of this diff.
        Assert.Equal(new byte[] { 0, 0, 64 + 3 * 4 }, entries.Skip(21).Take(3));
        Assert.Equal(NativeRule(300), file.Skip(file.Length - 68));
    }

    [Fact]
    public void ADeviceDatabaseOfABackupPageLeavesTheOriOut()
    {
        PWGDBDiff db = new PWGDBDiff();
        // The ORI is 512 bytes: the 300 data bytes followed by 212 zeros.
        byte[] ori = OriData.Concat(new byte[212]).ToArray();
        List<Index> indexes;
        List<MiniIndex> pages = Page(db, ori, out indexes);
        // The device layout drops the ORI, so the page holds two entries. The MOD's entry comes
        // first, with offset 24: the 8-byte head plus a 16-byte table.
        Assert.Equal(0, db.CalculateDeviceDataPageIndex(ref pages, ref indexes));
        byte[] page = db.PageToBufferDevice(pages, indexes);
        Assert.Equal(new byte[] { 0x55, 0xAA, 2 }, page.Take(3));
        Assert.Equal(new byte[] { 0x30, 0xFF, 0, 0, 24 }, page.Skip(8).Take(5));
        int modSize = (page[13] << 16) | (page[14] << 8) | page[15];
        Assert.Equal(0x50, page[16]);
        // The values at 18 and 21 belong to the DIFF. It starts right after the MOD, and its size
        // is the same as in the software page.
        Assert.Equal(new[] { 24 + modSize, 64 + 3 * 4 }, new[] { 18, 21 }.Select(x => (page[x] << 16) | (page[x + 1] << 8) | page[x + 2]));
        // The page length recorded in the index must equal the buffer actually produced.
        Assert.Equal(indexes[0].PageSize, page.Length);
    }

    [Fact]
    public void ReadsADatabaseFile()
    {
        PWGDBDiff db = new PWGDBDiff();
        byte[] file = Database(db);
        Header header = new Header();
        List<Index> indexes = new List<Index>();
        List<MiniIndex> pages = new List<MiniIndex>();
        // Read order follows the parameters: the header feeds BufferToIndex, the indexes feed
        // BufferToPage, and BufferToRule attaches rules to the pages just read.
        Assert.Equal(0, db.BufferToHeader(file, ref header, "P1234"));
        db.BufferToIndex(file, ref header, ref indexes);
        db.BufferToPage(file, ref indexes, ref pages);
        db.BufferToRule(file, ref pages);
        List<Element> elements = pages.Single().Elements;
        Assert.Equal(OriData, elements[0].Ori.M.ToArray());
        Assert.Equal("Original", elements[0].Ori.Desc.Descr);
        Assert.Equal(NativeRule(300), elements[0].Ori.Rule);
        Assert.Equal(ModData(), elements[1].Mod1.M.ToArray());
        Assert.Equal("Stage 1", elements[1].Mod1.Desc.Descr);
        // Only the block addresses are checked for the diff; they are the three changes of
        // ModData.
        Assert.Equal(new uint[] { 10, 12, 200 }, elements[2].Diff1.BlockList.Select(x => x.Address));
        Assert.Equal("Stage 1", elements[2].Diff1.Data.Desc.Descr);
    }

    [Fact]
    public void AHeaderOfAnotherVersionOrOwnerIsRefused()
    {
        PWGDBDiff db = new PWGDBDiff();
        byte[] file = Database(db);
        Header header = new Header();
        // The owner string is checked against master code 12 34. "P1235" gives -1, while "P0000"
        // is accepted too.
        Assert.Equal(-1, db.BufferToHeader(file, ref header, "P1235"));
        Assert.Equal(0, db.BufferToHeader(file, ref header, "P0000"));
        // Changing a version byte gives -2, even with the right owner.
        file[11] = 1;
        Assert.Equal(-2, db.BufferToHeader(file, ref header, "P1234"));
    }

    [Fact]
    public void DiffsAndRebuildsAModifiedFile()
    {
        PWGDBDiff db = new PWGDBDiff();
        Ori ori = new Ori { M = new MemoryStream(OriData) };
        Mod mod = new Mod { M = new MemoryStream(ModData()) }, rebuilt = new Mod();
        Diff diff = new Diff();
        // The area 0 to 100 covers the changes at 10 and 12 but not the one at 200, so the diff
        // has only two blocks.
        db.CreateDiff(new[] { new DiffArea { Start = 0, Size = 100 } }, ori, ref mod, ref diff);
        Assert.True(diff.Present);
        Assert.Equal(new uint[] { 10, 12 }, diff.BlockList.Select(x => x.Address));
        // The CRC covers the span from the first to the last changed byte of MOD, 10 to 12
        // inclusive: AA, the unchanged 33 at 11, then BB.
        Assert.Equal(new uint[] { 10, 3 }, new[] { diff.Data.CRC32Start, diff.Data.CRC32Size });
        Assert.Equal(new CRCCOMPUTE.CRC32().Calculate(new byte[] { 0xAA, 33, 0xBB }), diff.Data.CRC32Value);
        // Rebuilding from ORI and the diff gives ORI with only those two bytes changed; byte 200
        // keeps its original value.
        db.ApplyDiff(ori, ref rebuilt, ref diff);
        byte[] expected = (byte[])OriData.Clone();
        expected[10] = 0xAA; expected[12] = 0xBB;
        Assert.Equal(expected, rebuilt.M.ToArray());

        Mod other = new Mod { M = new MemoryStream(OriData.Select(x => (byte)~x).ToArray()) };
        // With every byte of the 75-byte area different, Present comes back false.
        db.CreateDiff(new[] { new DiffArea { Start = 0, Size = 75 } }, ori, ref other, ref diff);
        Assert.False(diff.Present);
    }

    [Fact]
    public void ReadsTheRulesOfARecord()
    {
        PWGDBDiff db = new PWGDBDiff();
        // The hand-built rule has count 2 at byte 1 with three-byte pairs from 8, count 2 at 35
        // with pairs from 40, and formula 7 at 64.
        byte[] rule = new byte[68];
        rule[1] = 2;
        new byte[] { 0, 0, 4, 0, 0, 6, 0, 0, 1, 0, 0, 2 }.CopyTo(rule, 8);
        rule[35] = 2;
        new byte[] { 0, 0, 16, 0, 0, 32, 0, 1, 0, 0, 1, 16 }.CopyTo(rule, 40);
        rule[64] = 7;
        byte[] data = Enumerable.Range(0, 10).Select(x => (byte)x).ToArray();
        byte[] expected = null;
        // The MD5 pairs are start and exclusive end: 4..6 takes bytes 4 and 5, and 1..2 takes byte
        // 1, giving {4, 5, 1}. The diff pairs 16..32 and 256..272 likewise become start and size
        // 16.
        new MD5COMPUTE.MD5Comp().Calculate(new byte[] { 4, 5, 1 }, ref expected);
        Assert.Equal(expected, db.OriginalMD5(data, rule));
        DiffArea[] areas = db.RuleToDiff(rule);
        Assert.Equal(new[] { 16, 16, 256, 16 }, new[] { areas[0].Start, areas[0].Size, areas[1].Start, areas[1].Size });
        Assert.Equal(7, db.ChecksumFormula(rule));
    }

    [Fact]
    public void CorrectsTheChecksumOfAModifiedFile()
    {
        PWGDBDiff db = new PWGDBDiff();
        // Formula 1 targets the last byte, here 6, which equals 1+2+3. The call returns 1 while
        // the checksum is wrong and writes the fix only when the flag is true. It returns 0 once
        // the checksum matches and a negative value for an unknown formula.
        byte[] data = { 1, 2, 3, 0, 0 };
        MemoryStream mod = new MemoryStream(data);
        Assert.Equal(1, db.ChecksumCorrection(1, ref mod, new MemoryStream(new byte[5]), false));
        Assert.Equal(new byte[] { 1, 2, 3, 0, 0 }, mod.ToArray());
        Assert.Equal(1, db.ChecksumCorrection(1, ref mod, new MemoryStream(new byte[5]), true));
        Assert.Equal(new byte[] { 1, 2, 3, 0, 6 }, mod.ToArray());
        Assert.Equal(0, db.ChecksumCorrection(1, ref mod, new MemoryStream(new byte[5]), true));
        Assert.True(db.ChecksumCorrection(99, ref mod, new MemoryStream(new byte[5]), true) < 0);
    }

    [Fact]
    public void UsesTheDatabaseRecordLibrary()
    {
        // Protocol "005" goes through the record library, "001" does not.
        Assert.True(PWGDBDiff.UseDBRegDLLForThisProtocol("005"));
        Assert.False(PWGDBDiff.UseDBRegDLLForThisProtocol("001"));
        byte[] rule = new byte[68];
        // For a 1000-byte file the rule holds 1000 as three big-endian bytes at 3 to 5, one diff
        // area from 0 of size 1000, and formula 1.
        Assert.Equal(68ul, PWGDBDiff.DBDiffGetDbRecordFile(5, new byte[1000], 1000, rule));
        PWGDBDiff db = new PWGDBDiff();
        Assert.Equal(new byte[] { 0, 0x03, 0xE8 }, rule.Skip(3).Take(3));
        Assert.Equal(new[] { 0, 1000 }, db.RuleToDiff(rule).SelectMany(x => new[] { x.Start, x.Size }));
        Assert.Equal(1, db.ChecksumFormula(rule));
        // A size of 0 yields no rule and a return of 0.
        Assert.Equal(0ul, PWGDBDiff.DBDiffGetDbRecord(5, 0, rule));

        byte[] buffer = Enumerable.Range(0, 40).Select(x => (byte)x).ToArray();
        // Applying DBDiffCript_File twice to 40 bytes restores them, so for this length it is its
        // own inverse.
        PWGDBDiff.DBDiffCript_File(buffer, 40);
        Assert.NotEqual(Enumerable.Range(0, 40).Select(x => (byte)x), buffer);
        PWGDBDiff.DBDiffCript_File(buffer, 40);
        Assert.Equal(Enumerable.Range(0, 40).Select(x => (byte)x), buffer);
    }

    [Fact]
    public void ACompressedElementWhoseCrcDoesNotMatchIsRefused()
    {
        PWGDBDiff db = new PWGDBDiff();
        Description desc = new Description { Descr = "" };
        MemoryStream packed = null, unpacked = null;
        // An empty description is packed with 3 data bytes. Flipping byte 6 of the packed form
        // makes the CRC check fail, so unpacking returns -2 and leaves the output null.
        Assert.Equal(0, db.CompressFileAndDesc(desc, new MemoryStream(new byte[] { 1, 2, 3 }), ref packed));
        byte[] bad = packed.ToArray();
        bad[6] ^= 0xFF;
        Assert.Equal(-2, db.DecompressFileAndDesc(new MemoryStream(bad), ref unpacked, ref desc));
        Assert.Null(unpacked);
    }
}
