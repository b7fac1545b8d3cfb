/*
 * Builds inputs byte by byte for SYRIMEXLog and MelleNo and checks what they decode. Record frames
 * one EEPROM entry (0x55 0xAA, length, flag, big-endian time, data, byte-sum checksum, 0x55 0xBB).
 * EEprom writes the log start at 4092 and the records there, and EcuDesc fills a 448-byte ECU
 * description. Log packs the zlib-compressed EEPROM and the description behind a 32-byte header,
 * XORing every byte after the first with 0x3C. Signal and Row build signal descriptors and
 * checksummed rows, which Datalog joins into a file and reads back as the Results table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MELLENO;
using WELLEMEX;
using Xunit;
using static Helpers;

public class LogTests
{
    const int LogSize = 0x3FF000;

    static byte[] Record(byte flag, uint time, byte[] data, bool goodChecksum = true)
    {
        // Data plus 11 framing bytes: 2 start bytes, length, flag, 4 time bytes, checksum and 2
        // end bytes.
        byte[] r = new byte[data.Length + 11];
        // The length byte counts itself, the flag, the time and the data: 6 plus the data length.
        r[0] = 0x55; r[1] = 0xAA; r[2] = (byte)(data.Length + 6); r[3] = flag;
        PutBE(r, 4, time, 4);
        data.CopyTo(r, 8);
        // The checksum is the low byte of the sum of bytes 2 to data.Length+7, and adding 1 makes
        // it wrong. For "before": 12 + 0xC0 + 627 = 831 = 0x33F, stored as 0x3F.
        r[data.Length + 8] = (byte)(r.Skip(2).Take(data.Length + 6).Sum(x => x) + (goodChecksum ? 0 : 1));
        r[data.Length + 9] = 0x55; r[data.Length + 10] = 0xBB;
        return r;
    }

    static byte[] EEprom(uint logStart = 4096)
    {
        // Unused space is 0xFF; the big-endian word at 4092 holds where the log starts, 4096 by
        // default.
        byte[] e = Filled(LogSize, 0xFF);
        PutBE(e, 4092, logStart, 4);
        // Sizes of 17, 25, 29, 12 and 15 bytes place the records at 0x1000, 0x1011, 0x102A, 0x1047
        // and 0x1053; the last one has a wrong checksum.
        byte[] records = Record(0xC0, 0, Encoding.ASCII.GetBytes("before"))
            .Concat(Record(0xC0, 1234, Encoding.ASCII.GetBytes("JP6 Boot start")))
            .Concat(Record(0x80, 2000, Enumerable.Range(0, 18).Select(x => (byte)x).ToArray()))
            .Concat(Record(0x00, 2500, new byte[] { 1 }))
            .Concat(Record(0xC0, 3000, Encoding.ASCII.GetBytes("lost"), false)).ToArray();
        records.CopyTo(e, 4096);
        return e;
    }

    static byte[] EcuDesc(string ecmType)
    {
        byte[] d = Filled(448, 0xFF);
        // 448 bytes are fourteen 32-byte slots; the first seven get two zero bytes, so a 224-byte
        // half covers exactly those seven and the rest stays 0xFF.
        for (int i = 0; i < 7; i++) { d[32 * i] = 0; d[32 * i + 1] = 0; }
        // Byte 1 holds the type's length and the ASCII type follows from byte 2.
        d[1] = (byte)ecmType.Length;
        Encoding.ASCII.GetBytes(ecmType).CopyTo(d, 2);
        return d;
    }

    /// <summary>A public log: header, EEPROM section (compressed) and ECU description, obfuscated with 0x3C</summary>
    static byte[] Log(byte version, byte[] eeprom, byte[] ecuDesc)
    {
        byte[] comp = Ionic.Zlib.ZlibStream.CompressBuffer(eeprom);
        byte[] section = new byte[8 + comp.Length];
        // The section starts with the uncompressed size in 3 big-endian bytes; bytes 3 to 7 stay
        // zero and the zlib data follows at offset 8.
        PutBE(section, 0, (uint)eeprom.Length, 3);
        comp.CopyTo(section, 8);
        byte[] header = new byte[32];
        header[0] = version;
        // The header holds the section length at bytes 1-3 with a 16-bit value at 4-5, and the
        // description length at 21-23 with another at 24-25; all other bytes are zero.
        PutBE(header, 1, (uint)section.Length, 3); PutBE(header, 4, 0x1234, 2);
        PutBE(header, 21, (uint)ecuDesc.Length, 3); PutBE(header, 24, 0x5678, 2);
        byte[] log = header.Concat(section).Concat(ecuDesc).ToArray();
        for (int i = 1; i < log.Length; i++) log[i] ^= 0x3C;
        return log;
    }

    [Fact]
    public void DecodesAPublicLog()
    {
        SYRIMEXLog log = new SYRIMEXLog();
        // In version 2, the 448 description bytes hold an ECM half (ME7) followed by a TCM half
        // (AL4).
        log.Decode(Log(2, EEprom(), EcuDesc("ME7").Take(224).Concat(EcuDesc("AL4").Take(224)).ToArray()), false);
        Assert.Equal("AL4", log.GetECUDescInfoTcm().Type.Description);
        // Bytes of 0x3C XOR back to zero, so both section lengths read as 0.
        log.Decode(new byte[] { 2 }.Concat(Filled(31, 0x3C)).ToArray(), false);     // a log with no sections keeps nothing of the last
        List<List<s_EEPROM_LINE>> sessions = null;
        log.DecodeSessions(ref sessions);
        Assert.Empty(sessions.SelectMany(x => x));
        Assert.Null(log.GetEEprom());
        Assert.Null(log.GetECUDescData());
        Assert.Null(log.GetECUDescInfoEcm().Type.Description);
        Assert.Null(log.GetECUDescInfoTcm().Type.Description);

        // A whole EcuDesc has 0xFF in its second half, so only the ECM type is read and the TCM
        // type stays null.
        log.Decode(Log(2, EEprom(), EcuDesc("ME7")), false);
        Assert.Equal(2, log.GetVersion());
        Assert.True(log.IsEEpromPresent() && log.IsEcuDescPresent());
        Assert.Equal(EEprom(), log.GetEEprom());
        Assert.Equal(EcuDesc("ME7"), log.GetECUDescData());
        Assert.Equal("ME7", log.GetECUDescInfoEcm().Type.Description);
        Assert.Null(log.GetECUDescInfoTcm().Type.Description);
    }

    [Fact]
    public void AVersion1LogHasOneEcuDescription()
    {
        SYRIMEXLog log = new SYRIMEXLog();
        // Version 1 takes a single 224-byte description, read as the ECM one.
        log.Decode(Log(1, EEprom(), EcuDesc("EDC16").Take(224).ToArray()), false);
        Assert.Equal("EDC16", log.GetECUDescInfoEcm().Type.Description);
    }

    [Fact]
    public void SplitsTheLogIntoSessions()
    {
        SYRIMEXLog log = new SYRIMEXLog();
        log.Decode(Log(2, EEprom(), EcuDesc("ME7")), false);
        List<List<s_EEPROM_LINE>> sessions = null;
        log.DecodeSessions(ref sessions);
        // The "before" record, with time 0, shows asterisks and forms session 0; the boot record
        // opens session 1, where 1234 ms prints as 00:00:01.234.
        Assert.Equal(new[] { "**:**:**:*** before" }, sessions[0].Select(x => x.Text));
        // The 18 data bytes print in hex, 16 per line, with the last two on an indented line; the
        // flag-0 record and the bad-checksum record add no lines.
        Assert.Equal(new[] { "00:00:01.234 JP6 Boot start", "00:00:02:000 00,01,02,03,04,05,06,07,08,09,0A,0B,0C,0D,0E,0F",
                             "             10,11" }, sessions[1].Select(x => x.Text));
        Assert.Equal(2, sessions.Count);
    }

    [Fact]
    public void ABadRecordIsKeptOnlyWithAddBadRecords()
    {
        SYRIMEXLog log = new SYRIMEXLog();
        List<List<s_EEPROM_LINE>> sessions = null;
        byte[] eeprom = EEprom(0x200000);                                   // the records lie after the log's wrap
        eeprom[0x1062] = 0x55; eeprom[0x1063] = 0xAA;                       // and a record with no end after them
        log.Decode(Log(2, eeprom, EcuDesc("ME7")), true);
        log.DecodeSessions(ref sessions);
        // 0x1053 = 4096 + 17 + 25 + 29 + 12, the start of the bad-checksum record; 0x1062 is where
        // the unended record begins.
        Assert.Contains(sessions[1], x => x.Text == "**:**:**:*** Bad record at 0x001053");
        Assert.Contains(sessions[1], x => x.Text == "**:**:**:*** Bad record at 0x001062");
        log.Decode(Log(2, EEprom(), EcuDesc("ME7")), false);
        log.DecodeSessions(ref sessions);
        Assert.DoesNotContain(sessions[1], x => x.Text.Contains("Bad record"));
    }

    [Fact]
    public void ALogWhosePartsDoNotFitIsRefused()
    {
        byte[] full = Log(2, EEprom(), EcuDesc("ME7"));
        // Dropping the last 10 bytes, or the whole description plus 10 section bytes, leaves
        // lengths that no longer fit the data.
        Assert.Throws<InvalidDataException>(() => new SYRIMEXLog().Decode(full.Take(full.Length - 448 - 10).ToArray(), false));
        Assert.Throws<InvalidDataException>(() => new SYRIMEXLog().Decode(full.Take(full.Length - 10).ToArray(), false));
        // An all-zero 4096-byte EEPROM and one whose log start is 100 are refused as well.
        Assert.Throws<InvalidDataException>(() => new SYRIMEXLog().Decode(Log(2, new byte[4096], EcuDesc("ME7")), false));
        Assert.Throws<InvalidDataException>(() => new SYRIMEXLog().Decode(Log(2, EEprom(100), EcuDesc("ME7")), false));
    }

    static byte[] Signal(byte start, byte length, byte order, float p1, float p2, float min, float max, string name)
    {
        byte[] s = new byte[64];
        s[0] = start; s[1] = length; s[2] = order;
        // The descriptor holds the start, length and byte order at bytes 0-2, six floats from byte
        // 4 in BitConverter's byte order (p1, p2, 0, 1, min, max), and the ASCII name from byte
        // 32.
        new[] { p1, p2, 0f, 1f, min, max }.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(s, 4);
        Encoding.ASCII.GetBytes(name).CopyTo(s, 32);
        return s;
    }

    static byte[] Row(uint time, bool goodChecksum, params byte[] data)
    {
        byte[] r = new byte[data.Length + 6];
        data.CopyTo(r, 0);
        PutBE(r, data.Length, time, 4);
        // Each row is the signal bytes, a big-endian time and a 16-bit big-endian sum of all the
        // bytes before it; adding 1 spoils the sum.
        PutBE(r, data.Length + 4, (uint)(r.Take(data.Length + 4).Sum(x => x) + (goodChecksum ? 0 : 1)), 2);
        return r;
    }

    /// <summary>A datalog of the given major version (1: version 1.0, with 3 more bytes before each signal's fields)</summary>
    static DataTable Datalog(MelleNo reader, byte version, params byte[][] rows)
    {
        byte[] header = new byte[16], pad = new byte[version == 1 ? 3 : 0];
        // Byte 0 is the major version and byte 2 the signal count (3); a version 1 file puts 3
        // padding bytes before each descriptor.
        header[0] = version; header[2] = 3;
        byte[] file = header.Concat(pad).Concat(Signal(0, 2, (byte)BYTEORDER.HL, 1, 0, 0, 10000, "RPM"))
            .Concat(pad).Concat(Signal(2, 1, 0, 1, -40, -40, 200, "Temp"))
            .Concat(pad).Concat(Signal(3, 2, (byte)BYTEORDER.LH, 0.01f, 0, 0, 5, "Boost"))
            .Concat(rows.SelectMany(x => x)).ToArray();
        DataSet values = new DataSet();
        reader.GetFileFromDevices(file, ref values);
        return values.Tables["Results"];
    }

    [Fact]
    public void TurnsADatalogIntoATable()
    {
        string[] columns = { "Time[s]", "RPM", "Temp", "Boost" };
        MelleNo reader = new MelleNo();
        DataTable empty = Datalog(reader, 1);                               // a 1.0 file with no rows, then a 2.0 file
        Assert.Equal(columns, empty.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
        Assert.Empty(empty.Rows);
        DataTable t = Datalog(reader, 2, Row(1000, true, 0x0B, 0xB8, 90, 0x2C, 0x01), Row(1500, true, 0x2E, 0xE0, 30, 0xFF, 0xFF));
        Assert.Equal(columns, t.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
        // RPM reads 0x0BB8 high-low as 3000; Temp is 90 + (-40) = 50; Boost reads 0x2C,0x01
        // low-high as 300 x 0.01 = 3. Time is in seconds from the first row: 1000 ms gives 0.
        Assert.Equal(new object[] { 0m, 3000f, 50f, 3f }, t.Rows[0].ItemArray);
        // 0x2EE0 = 12000 is capped at the maximum of 10000, 30 - 40 = -10, and 65535 x 0.01 is
        // capped at 5; 1500 ms gives 0.5.
        Assert.Equal(new object[] { 0.5m, 10000f, -10f, 5f }, t.Rows[1].ItemArray);
    }

    [Fact]
    public void ADatalogRowWithAWrongChecksumIsLeftOut()
    {
        // The middle row's checksum is off by one, so only the rows with RPM 1 and 3 remain.
        DataTable t = Datalog(new MelleNo(), 2, Row(1000, true, 0, 1, 40, 0, 0), Row(1200, false, 0, 2, 40, 0, 0), Row(1400, true, 0, 3, 40, 0, 0));
        Assert.Equal(new[] { 1f, 3f }, t.Rows.Cast<DataRow>().Select(x => (float)x["RPM"]));
    }
}
