using System;
using System.IO;
using Ralvorix.IO;
using Ralvorix.RBF;

namespace BuildRbf
{
    /// <summary>
    /// Turns a firmware dump (.rom with optional .ees, .eep and changelog .xml beside it, or .hex
    /// with optional .ees) into dump.rbf and the encrypted dump.rbfe for the Upgrader's rbfe folder,
    /// then lists the chunks of the .rbfe.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !(args[0].EndsWith(".rom") || args[0].EndsWith(".hex")) || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: BuildRbf.exe <dump.rom|dump.hex> [serial number]");
                return 1;
            }
            string dump = Path.GetFullPath(args[0]);
            string rbf = dump.Substring(0, dump.Length - 4) + ".rbf";
            uint serial = args.Length > 1 ? uint.Parse(args[1]) : 0;

            Base.il = Console.WriteLine;

            BootFormat bf = new BootFormat(null, null, null);
            bf.ScanFile(dump);
            if (bf.rbfd.AppMagixNumber == 0xFFFF)
            {
                Console.Error.WriteLine("no application header found in " + dump);
                return 2;
            }
            bf.BuildRbfFile(dump, rbf, serial);
            bf.Set_RbfName(rbf + "e");
            if (bf.Flag != BootFormat.RBF_SUCCESS)
            {
                Console.Error.WriteLine("could not build " + rbf + "e");
                return 3;
            }
            bf.Print_RBF();
            Console.WriteLine("written: " + rbf + " and " + rbf + "e");
            return 0;
        }
    }
}
