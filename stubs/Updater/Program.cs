// STAND-IN for the maker's Updater.exe, which can't be had here. StartInstallation starts it beside the program with
// the installation name, the update folder and the program's name. It copies the update folder's files into the folder
// it runs from and ends; it doesn't start the program again.
using System;
using System.IO;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: Updater <installation> <update folder> <program>");
                return 1;
            }

            string Target = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            foreach (string Source in Directory.GetFiles(args[1], "*", SearchOption.AllDirectories))
            {
                string Destination = Path.Combine(Target, Source.Substring(args[1].TrimEnd('/', '\\').Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(Destination));
                File.Copy(Source, Destination, true);
            }
            return 0;
        }
    }
}
