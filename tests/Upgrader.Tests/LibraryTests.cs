/*
 * Exercises library calls directly. It builds .rbf/.rbfe files from .rom and .hex dumps with .ees,
 * .eep and change logs, then reads them back through BootFormat and its chunk printout. It also
 * covers the Crypto round trip and compare, and RbfManager's scan, sort and version choice. Each
 * instance gets its own temp folder and routes Base.il into lines, so printouts and log calls can
 * be compared as text. Dispose restores the saved loggers, DebugMode and RbfFiles list, and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Ralvorix;
using Ralvorix.Core;
using Ralvorix.IO;
using Ralvorix.RBF;
using Xunit;

namespace Upgrader.Tests
{
    /// <summary>
    /// Jobs 11 (build firmware files) and 12 (Crypto), through the library calls. Shares the static
    /// state of Base, RbfManager and ChangeLogManager, so it runs in one collection and restores it.
    /// </summary>
    [Collection("Library")]
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test starts with its own empty folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "LibraryTests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> lines = new List<string>();
        private readonly Base.InfoLogger oldIl = Base.il;
        private readonly Base.DebugLogger oldDl = Base.dl;
        private readonly bool oldDebugMode = Base.DebugMode;
        /// <summary>
        /// This is a copy, not the list itself, because Dispose clears RbfManager.RbfFiles before
        /// refilling it.
        /// </summary>
        private readonly List<RbfDescription> oldRbfFiles = new List<RbfDescription>(RbfManager.RbfFiles);

        public LibraryTests()
        {
            Directory.CreateDirectory(dir);
            // Every info log line lands in lines, where the Print_RBF output is compared.
            Base.il = lines.Add;
        }

        public void Dispose()
        {
            Base.il = oldIl;
            Base.dl = oldDl;
            Base.DebugMode = oldDebugMode;
            RbfManager.RbfFiles.Clear();
            RbfManager.RbfFiles.AddRange(oldRbfFiles);
            Directory.Delete(dir, true);
        }

        private static BootFormat ReadBack(string rbfe)
        {
            BootFormat bf = new BootFormat(null, null, null);
            bf.Set_RbfName(rbfe);
            // Flag must be 0 after Set_RbfName, so a file that did not read back fails here
            // instead of in later asserts.
            Assert.Equal(0u, bf.Flag);
            return bf;
        }

        private static void AssertApplication(RbfDescription d, ushort magic, string version, uint controller,
            string name, uint serial, string preU)
        {
            Assert.Equal(magic, d.AppMagixNumber);
            Assert.Equal(version, d.AppMajorVersion + "." + d.AppMinorVersion);
            Assert.Equal(controller, d.AppController);
            // The name is stored upper-case in a 16-character field, so "ralvorix" becomes
            // "RALVORIX" plus 8 spaces. The creation info is the name and version padded to 34.
            Assert.Equal(name.ToUpperInvariant().PadRight(16), d.AppName);
            Assert.Equal(serial, d.AppSerialNumber);
            // Only the U pre-version comes from the build arguments; the D pre-version must read
            // 0.0.
            Assert.Equal(preU + " 0.0", d.AppPreMajorVersU + "." + d.AppPreMinorVersU + " " + d.AppPreMajorVersD + "." + d.AppPreMinorVersD);
            Assert.Equal((name + " " + version).PadRight(34), d.AppCreationInfo);
        }

        private static string Line(string chunk, string rest)
        {
            // Matches the printout's line format: the chunk name padded to 16, then " : ", then
            // its data.
            return chunk.PadRight(16) + " : " + rest;
        }

        private int Count(string chunk)
        {
            // Line(chunk, "") ends in " : ", so counting WRITEFLASH does not also count
            // WRITEFLASHREADY.
            return lines.Count(l => l.StartsWith(Line(chunk, "")));
        }

        [Fact]
        public void RomDumpWithEesEepAndChangeLogBuildsAndReadsBack()
        {
            // Version 1.5 with pre-version 1.4 for magic 0xA1B2. EEPROM bytes 4 and 5 are marked,
            // and bytes 0x10–0x17 get three times their address.
            string rom = FirmwareFiles.WriteRom(dir, "ralvorix", 0xA1B2, 1, 5, 1, 4);
            FirmwareFiles.WriteEes(rom, new Dictionary<int, byte> { { 4, 0xFF }, { 5, 0xFF } });
            FirmwareFiles.WriteEep(rom, Enumerable.Range(0x10, 8).ToDictionary(a => a, a => (byte)(a * 3)));
            FirmwareFiles.WriteChangeLog(rom, 1, 5, "Übertragung für große Dateien repariert", "large file upload fixed");
            // built where the short date and time are longer than the 16-character creation time field
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            CultureInfo longDate = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            longDate.DateTimeFormat.ShortDatePattern = "dddd, dd MMMM yyyy";
            // The culture is restored in finally, so a failed build does not leave the long
            // pattern behind for later tests.
            Thread.CurrentThread.CurrentCulture = longDate;
            string rbfe;
            try { rbfe = FirmwareFiles.Build(rom, 4711); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            BootFormat bf = ReadBack(rbfe);

            AssertApplication(bf.rbfd, 0xA1B2, "1.5", 2, "ralvorix", 4711, "1.4");
            // Whatever the culture, the creation time must read yyyy.MM.dd HH:mm, exactly 16
            // characters.
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d$", bf.rbfd.RbfCreationTime);
            Assert.Equal("Übertragung für große Dateien repariert", ChangeLogManager.CultText(bf.rbfd.AppChangeLog, "de"));
            Assert.Equal("large file upload fixed", ChangeLogManager.CultText(bf.rbfd.AppChangeLog, "en"));
            // START, APPL_INFO, SERIALNR, PREVERSION, CREAINFO, CHANGE_LOG, WRITE_EEP(1)=0; 200 words in
            // 4 pages of 64 (marker + SETFLASHPAGE) and 25 WRITEFLASH of 8; WRITEFLASHREADY; marker +
            // MARK_EES + READ_EEP; marker + WRITE_EEP; WRITE_EEP(1)=20; final marker; STOP
            Assert.Equal(7 + 8 + 25 + 1 + 3 + 2 + 1 + 2, bf.ChunkCount);

            bf.Print_RBF();
            // Print_RBF logs exactly one line per chunk.
            Assert.Equal(bf.ChunkCount, lines.Count);
            // There are seven markers: four pages, the EES block, the EEPROM write block and the
            // final one. There are three WRITE_EEP chunks: the opening 1=0, the data and the
            // closing 1=20.
            Assert.Equal(new[] { 25, 7, 1, 1, 3 },
                new[] { "WRITEFLASH", "CONTINUE_MARKER", "MARK_EES", "READ_EEP", "WRITE_EEP" }.Select(Count));
            string firstWords = string.Concat(File.ReadLines(rom).Take(8).Select(l => l.Substring(7) + " "));
            // The first WRITEFLASH line carries the first eight .rom words, each taken after the
            // seven-character address column and followed by a space.
            Assert.Equal(Line("WRITEFLASH", firstWords), lines.First(l => l.StartsWith("WRITEFLASH ")));
            Assert.Contains(Line("MARK_EES", "0004 02 FF FF "), lines);
            Assert.Contains(Line("READ_EEP", "0004 02 "), lines);
            // Bytes 0x10–0x17 go out as one 8-byte WRITE_EEP at 0010: 0x10 × 3 = 0x30 up to 0x17 ×
            // 3 = 0x45.
            Assert.Contains(Line("WRITE_EEP", "0010 08 30 33 36 39 3C 3F 42 45 "), lines);

            // an .ees that does not parse (an empty last line) fails the build and leaves no .rbf
            File.AppendAllText(Path.ChangeExtension(rom, ".ees"), Environment.NewLine);
            Assert.Throws<ArgumentOutOfRangeException>(() => FirmwareFiles.Build(rom));
            // The build must leave no partial .rbf behind after the exception.
            Assert.False(File.Exists(Path.ChangeExtension(rom, ".rbf")));
        }

        [Fact]
        public void HexDumpWithEesBuildsAndReadsBack()
        {
            // Version 2.1 with pre-version 2.0 for magic 0xC3D4, with words 0x1234 and 0xABCD; the
            // .ees marks byte 1.
            string hex = FirmwareFiles.WriteHex(dir, "pic", 0xC3D4, 2, 1, 2, 0,
                new Dictionary<int, ushort> { { 0, 0x1234 }, { 1, 0xABCD } });
            FirmwareFiles.WriteEes(hex, new Dictionary<int, byte> { { 1, 0xFF } });
            // Built without a serial, so the serial field must read 0.
            BootFormat bf = ReadBack(FirmwareFiles.Build(hex));

            AssertApplication(bf.rbfd, 0xC3D4, "2.1", 1, "pic", 0, "2.0");
            // No change log file was written, so AppChangeLog stays null.
            Assert.Null(bf.rbfd.AppChangeLog);

            bf.Print_RBF();
            // program rows 0, 1 and 255 and EEPROM row 0, each behind a marker; the EEPROM row is
            // read, its mask sent (FLASHSET, 2 FLASHDATA, FLASHSAVE), then its data
            Assert.Equal(new[] { 1, 5, 1, 5, 3 * 4 + 2 + 2, 1, 4 },
                new[] { "PIC_ERASEAPPL", "CONTINUE_MARKER", "PIC_FLASHREAD", "PIC_FLASHSET", "PIC_FLASHDATA",
                    "PIC_FLASHSAVE", "PIC_FLASHWRITE" }.Select(Count));
            // 0x3FC0 is 255 × 64, where row 255 starts if each row has 64 words.
            Assert.Contains(Line("PIC_FLASHSET", "00003FC0 --> P"), lines);
            Assert.Contains(Line("PIC_FLASHREAD", "007F0000 --> E"), lines);
            // EEPROM byte 1 marked: mask entry 0 = 00FF; word 0x1234 goes as entry 3412 (low byte first)
            Assert.Contains(lines, l => l.StartsWith(Line("PIC_FLASHDATA", "00FF 0000 0000 ")));
            // Each word is followed by a 0000 entry, and the unused rest of the row reads FFFF.
            Assert.Contains(lines, l => l.StartsWith(Line("PIC_FLASHDATA", "3412 0000 CDAB 0000 FFFF ")));
        }

        [Fact]
        public void CryptoRoundTripsAndCheckFileTellsEqualFromDifferent()
        {
            // Seed 7 makes the 1000 bytes the same on every run.
            byte[] data = new byte[1000];
            new Random(7).NextBytes(data);
            string orig = Path.Combine(dir, "orig.bin"), enc = orig + "e", dec = orig + ".dec", other = orig + ".other";
            File.WriteAllBytes(orig, data);

            Crypto.EncodeFile(orig, enc);
            // Only the first 1000 bytes of the encoded file are compared with the plain data.
            Assert.NotEqual(data, File.ReadAllBytes(enc).Take(data.Length).ToArray());
            Crypto.DecodeFile(enc, dec);
            Assert.Equal(data, File.ReadAllBytes(dec));
            byte[] loaded;
            using (FileStream fs = new FileStream(enc, FileMode.Open, FileAccess.Read))
                loaded = Crypto.LoadEncodedFile(fs);
            Assert.Equal(data, loaded);

            // One flipped bit at byte 500 makes other differ from orig in a single position.
            data[500] ^= 1;
            File.WriteAllBytes(other, data);
            // CheckFile's verdicts are read through Base.dl, so DebugMode is switched on and dl is
            // routed into lines as well.
            Base.DebugMode = true;
            Base.dl = lines.Add;
            Crypto.CheckFile(orig, enc);
            Crypto.CheckFile(other, enc);
            // An equal pair is reported with " === " and a different pair with " !!! ".
            Assert.Equal(new[] { orig + " === " + enc, other + " !!! " + enc }, lines);
        }

        [Fact]
        public void ScanRbfFilesSortsAndGetLastVersionKeepsThePrerequisites()
        {
            string src = Path.Combine(dir, "src");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(Path.Combine(dir, "rbfe"));
            // file, magic, version, pre-version U, in scrambled order
            foreach (string f in new[] { "b31 2222 3.1 0.0", "a12 1111 1.2 1.1", "b30 2222 3.0 0.0", "a13 1111 1.3 1.0", "a10 1111 1.0 0.0" })
            {
                string[] p = f.Split(' ');
                // v holds the major, minor, pre-major and pre-minor bytes, so "1.2 1.1" gives 1,
                // 2, 1, 1.
                byte[] v = p[2].Split('.').Concat(p[3].Split('.')).Select(byte.Parse).ToArray();
                // Each firmware is built without a serial, and its .rbfe is copied under its short
                // name into dir/rbfe.
                string rbfe = FirmwareFiles.Build(FirmwareFiles.WriteRom(src, p[0], Convert.ToUInt16(p[1], 16), v[0], v[1], v[2], v[3]));
                File.Copy(rbfe, Path.Combine(dir, "rbfe", p[0] + ".rbfe"));
            }
            // a cut-off copy does not decode and is left out
            byte[] whole = File.ReadAllBytes(Path.Combine(dir, "rbfe", "a13.rbfe"));
            // Dropping the last three bytes leaves a copy the scan must skip, as the five-entry
            // result below shows.
            File.WriteAllBytes(Path.Combine(dir, "rbfe", "cut.rbfe"), whole.Take(whole.Length - 3).ToArray());

            RbfManager.ScanRbfFiles(dir, new BootFormat(null, null, null));

            // The list is sorted by magic, then by ascending version, regardless of the order the
            // files were built in.
            Assert.Equal(new[] { "1111 1.0", "1111 1.2", "1111 1.3", "2222 3.0", "2222 3.1" },
                RbfManager.RbfFiles.Select(d => d.AppMagixNumber.ToString("X4") + " " + d.strAppVersion));
            // GetNumbVersions counts the scanned files per magic: three for 0x1111, two for 0x2222
            // and none for the unknown 0x3333.
            Assert.Equal(new[] { 3, 2, 0 }, new ushort[] { 0x1111, 0x2222, 0x3333 }.Select(RbfManager.GetNumbVersions));
            // device 1.0: 1.2 needs 1.1, 1.3 needs 1.0; device 1.1: only 1.2; device 1.3: its own version
            // despite its prerequisite; 3.1 needs none; nothing newer or no such magic: null
            Assert.Equal(new[] { "1.3", "1.2", "1.3", "3.1", null, null },
                new[] { Last(0x1111, 0x100), Last(0x1111, 0x101), Last(0x1111, 0x103), Last(0x2222, 0x300),
                    Last(0x1111, 0x104), Last(0x3333, 0) });
        }

        /// <summary>
        /// The version is passed as major × 256 + minor, so 0x103 means 1.3. The result is the
        /// chosen version text, or null when nothing is chosen.
        /// </summary>
        private static string Last(ushort magic, int version)
        {
            RbfDescription d = RbfManager.GetLastVersion(magic, version);
            return d == null ? null : d.strAppVersion;
        }
    }
}
