// Reads a PWG backup file and prints the description of its DATA section.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PWGBACKUPDEFS;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Example <backup file>");
                return 1;
            }

            byte[] Backup = File.ReadAllBytes(args[0]);
            PWGSTRUCTURE Structure = new PWGSTRUCTURE();
            // Reads the section index at offset 0 into Structure.INDEX; every later step finds the
            // DATA section through it.
            Structure.BufferToINDEX(Backup, 0, ref Structure.INDEX);

            // A zero Length stops here, so an empty DATA section is reported the same as a missing
            // one.
            s_INDEX_ENTRY Entry = Structure.INDEX.SectionList.FirstOrDefault(x => x.Type == (byte)SECTION_ID.DATA);
            if (Entry.Length == 0)
            {
                Console.Error.WriteLine("The backup has no DATA section");
                return 2;
            }

            // The section is copied out so that GenericDecompress can replace it through ref
            // without touching Backup.
            byte[] Section = new byte[Entry.Length];
            Array.Copy(Backup, Entry.Start, Section, 0, Entry.Length);
            // Only the COMPRESSED header version is decompressed, because && skips the call for
            // any other version. A non-zero result means failure.
            if (Structure.INDEX.Header.Version == (ushort)UNIQUE_VERSION.COMPRESSED && Structure.GenericDecompress(ref Section) != 0)
            {
                Console.Error.WriteLine("The DATA section doesn't decompress");
                return 2;
            }

            Structure.BufferToDATA(Section, 0, ref Structure.DATA);
            List<string> Lines = new List<string>();
            // DumpDATA appends text lines such as "Hardware: 3.00" to Lines.
            Structure.DumpDATA(Structure.DATA, ref Lines);
            Lines.ForEach(Console.WriteLine);
            return 0;
        }
    }
}
