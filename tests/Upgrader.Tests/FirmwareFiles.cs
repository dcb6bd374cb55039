using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ralvorix.RBF;

namespace Upgrader.Tests
{
    /// <summary>
    /// Writes firmware dumps the way BootFormat reads them and builds .rbfe files from them.
    /// Header of both dump kinds: 32 words (BOOT_MAGIC_A, BOOT_MAGIC_B, magic, major*256+minor,
    /// controller, 8 name words, pre-version U, pre-version D 0, 17 creation info words), two
    /// characters per word, first character in the low byte. The name is name.ToUpperInvariant()
    /// padded to 16 characters, the creation info (name + " " + major + "." + minor) padded to 34.
    /// </summary>
    public static class FirmwareFiles
    {
        /// <summary>
        /// AVR .rom: one "AAAAAA VVVV" line per word 0..words-1, controller 2 (ATmega32, 64-word
        /// pages), header at word 0x20; other words are (addr * 0x101 + 0xF00) &amp; 0x3FFF.
        /// </summary>
        public static string WriteRom(string dir, string name, ushort magic, byte major, byte minor,
            byte preMajorU = 0, byte preMinorU = 0, int words = 200)
        {
            ushort[] header = Header(name, magic, major, minor, 2, preMajorU, preMinorU);
            string path = Path.Combine(dir, name + ".rom");
            List<string> lines = new List<string>();
            for (int a = 0; a < words; a++)
            {
                int v = (a >= 0x20 && a < 0x20 + header.Length) ? header[a - 0x20] : (a * 0x101 + 0xF00) & 0x3FFF;
                lines.Add(a.ToString("X6") + " " + v.ToString("X4"));
            }
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// dsPIC Intel HEX, controller 1. BuildMemRows halves byte addresses to entry addresses and
        /// reads each byte pair "LLHH" as one entry, so a 24-bit instruction at PC p sits at byte
        /// 2p as LL MM UU 00. Program rows 0 and 1 hold instructions (i * 0x10305 + 0xA0000) and row
        /// 255 (m_Address 0x3FC0, byte 0x7F80) the header, word k at byte 0x7F80 + 4k as LL HH 00 00.
        /// EEPROM word w sits at byte 0xFE0000 + 4w (entry 0x7F0000 + 2w, a type 04 record) as
        /// LL HH 00 00; DoPicFlashData(type 1) sends it as row bytes 2w, 2w+1 (mod 32) = LL, HH.
        /// </summary>
        public static string WriteHex(string dir, string name, ushort magic, byte major, byte minor,
            byte preMajorU = 0, byte preMinorU = 0, IDictionary<int, ushort> eepromWords = null)
        {
            Dictionary<int, byte> bytes = new Dictionary<int, byte>();
            for (int i = 0; i < 64; i++)
            {
                int v = (i * 0x10305 + 0xA0000) & 0xFFFFFF;
                Put(bytes, 4 * i, (byte)v, (byte)(v >> 8), (byte)(v >> 16));
            }
            ushort[] header = Header(name, magic, major, minor, 1, preMajorU, preMinorU);
            for (int k = 0; k < header.Length; k++) Put(bytes, 0x7F80 + 4 * k, (byte)header[k], (byte)(header[k] >> 8));
            foreach (KeyValuePair<int, ushort> w in eepromWords ?? new Dictionary<int, ushort>())
                Put(bytes, 0xFE0000 + 4 * w.Key, (byte)w.Value, (byte)(w.Value >> 8));
            string path = Path.Combine(dir, name + ".hex");
            WriteIntelHex(path, bytes);
            return path;
        }

        /// <summary>.eep beside the dump: EEPROM byte address -> value.</summary>
        public static void WriteEep(string dumpPath, IDictionary<int, byte> bytes)
        {
            WriteIntelHex(Path.ChangeExtension(dumpPath, ".eep"), bytes);
        }

        /// <summary>
        /// .ees beside the dump; a mark 0xFF keeps the device's byte. For a .rom the key is the EEPROM
        /// byte address. For a .hex the key is the dsPIC EEPROM byte b (word b/2, low byte when b is
        /// even): it is written at byte 0xFE0000 + 4*(b/2) + b%2, so InsertS puts it in mask entry
        /// 2*(b/2) (first byte = high byte of the entry), DoPicFlashData(type 1) unpacks it to row
        /// byte b % 32 and DoPicFlashMark to EEP_Mark[b % 32]. Marks count only in EEPROM rows that
        /// also hold data.
        /// </summary>
        public static void WriteEes(string dumpPath, IDictionary<int, byte> marks)
        {
            IDictionary<int, byte> bytes = marks;
            if (dumpPath.EndsWith(".hex"))
            {
                bytes = new Dictionary<int, byte>();
                foreach (int b in marks.Keys) Put(bytes, 0xFE0000 + 4 * (b / 2), 0, 0);
                foreach (KeyValuePair<int, byte> m in marks) bytes[0xFE0000 + 4 * (m.Key / 2) + m.Key % 2] = m.Value;
            }
            WriteIntelHex(Path.ChangeExtension(dumpPath, ".ees"), bytes);
        }

        /// <summary>&lt;dump&gt;.xml with the element V_major.minor holding &lt;de&gt; and &lt;en&gt;.</summary>
        public static void WriteChangeLog(string dumpPath, byte major, byte minor, string de, string en)
        {
            new XDocument(new XElement("ChangeLog", new XElement("V_" + major + "." + minor,
                new XElement("de", de), new XElement("en", en)))).Save(Path.ChangeExtension(dumpPath, ".xml"));
        }

        /// <summary>Builds &lt;dump-without-ext&gt;.rbf and .rbfe; returns the .rbfe path.</summary>
        public static string Build(string dumpPath, uint serial = 0)
        {
            string rbf = dumpPath.Substring(0, dumpPath.Length - 4) + ".rbf";
            BootFormat bf = new BootFormat(null, null, null);
            bf.ScanFile(dumpPath);
            bf.BuildRbfFile(dumpPath, rbf, serial);
            return rbf + "e";
        }

        private static ushort[] Header(string name, ushort magic, byte major, byte minor, ushort controller,
            byte preMajorU, byte preMinorU)
        {
            List<ushort> h = new List<ushort> { 0x4252, 0x0046, magic, (ushort)(major << 8 | minor), controller };
            h.AddRange(Chars(name.ToUpperInvariant(), 16));
            h.Add((ushort)(preMajorU << 8 | preMinorU));
            h.Add(0);
            h.AddRange(Chars(name + " " + major + "." + minor, 34));
            return h.ToArray();
        }

        private static IEnumerable<ushort> Chars(string s, int len)
        {
            s = s.PadRight(len).Substring(0, len);
            for (int i = 0; i < len; i += 2) yield return (ushort)(s[i + 1] << 8 | (s[i] & 0xFF));
        }

        private static void Put(IDictionary<int, byte> bytes, int addr, params byte[] values)
        {
            for (int i = 0; i < 4; i++) bytes[addr + i] = i < values.Length ? values[i] : (byte)0;
        }

        /// <summary>Data records of consecutive bytes within 16-byte blocks, type 04 where the upper address changes.</summary>
        private static void WriteIntelHex(string path, IDictionary<int, byte> bytes)
        {
            List<string> lines = new List<string>();
            int[] addrs = bytes.Keys.OrderBy(a => a).ToArray();
            int upper = 0;
            for (int i = 0; i < addrs.Length;)
            {
                int start = addrs[i];
                if ((start >> 16) != upper)
                {
                    upper = start >> 16;
                    lines.Add(Record(0, 4, new byte[] { (byte)(upper >> 8), (byte)upper }));
                }
                List<byte> data = new List<byte>();
                do
                {
                    data.Add(bytes[addrs[i++]]);
                }
                while (i < addrs.Length && addrs[i] == start + data.Count && addrs[i] % 16 != 0);
                lines.Add(Record(start & 0xFFFF, 0, data.ToArray()));
            }
            lines.Add(":00000001FF");
            File.WriteAllLines(path, lines);
        }

        private static string Record(int addr, int type, byte[] data)
        {
            StringBuilder sb = new StringBuilder(":" + data.Length.ToString("X2") + addr.ToString("X4") + type.ToString("X2"));
            int sum = data.Length + (addr >> 8) + (addr & 0xFF) + type;
            foreach (byte b in data)
            {
                sb.Append(b.ToString("X2"));
                sum += b;
            }
            return sb.Append((-sum & 0xFF).ToString("X2")).ToString();
        }
    }
}
