/*
 * Turns a firmware image into a chunked boot file, reads such files back into an RbfDescription,
 * and plays them to a device over a Connection. ScanFile parses either a .hex image into MemRows
 * or a .rom word dump, filling rbfd from the application header. BuildRbfFile then writes START,
 * application info, change log, memory chunks with numbered continue markers and STOP, and hands
 * the file to Crypto.EncodeFile. Set_RbfName and Print_RBF walk an existing file through Scan_RBF.
 * StartBootAction loads the file and calls BootAction, which reads chunks until one transmits an
 * order; HandleBootAck and the read handlers clear WaitAck and call BootAction again, so the chunk
 * reader, EEP_Save, EEP_Mark and the FlashData row buffer are state shared across those calls.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;
using Ralvorix.Core;
using Ralvorix.IO;


namespace Ralvorix.RBF
{
    /// <summary>
    /// Dispose and the finalizer both close fsRbf, the stream opened by Scan_RBF or
    /// StartBootAction; no other resource is held between calls.
    /// </summary>
    public class BootFormat : IDisposable
    {
        /// <summary>
        /// Values stored in Flag: Scan_RBF and StartBootAction set RBF_WRONG_PATH when the file
        /// cannot be opened or loaded, and Scan_RBF sets RBF_SUCCESS after it reaches STOP.
        /// </summary>
        public const int RBF_SUCCESS = 0;
        public const int RBF_WRONG_PATH = 1;

        /// <summary>
        /// Written into the START chunk by both builders, and read back by Scan_RBF into
        /// rbfd.RbfMajorVersion and RbfMinorVersion.
        /// </summary>
        public const int RBF_MAJOR = 2;
        public const int RBF_MINOR = 0;


        // ATMEGA
        public const int RBF_START = 500;
        /// <summary>
        /// Chunk ids run without gaps from 500 to 519, so GetChunkName can index ChunkNames by the
        /// offset from RBF_START; a new id added after 519 also needs a ChunkNames entry, or it
        /// prints as its plain number.
        /// </summary>
        public const int RBF_STOP = 501;
        public const int RBF_SETFLASHPAGE = 502;
        public const int RBF_WRITEFLASH = 503;
        public const int RBF_WRITEFLASHREADY = 504;
        public const int RBF_WRITE_EEP = 505;
        public const int RBF_MARK_EES = 506;  // Mark EEPROM spezial for USERPARAMETER
        public const int RBF_READ_EEP = 507;
        public const int RBF_APPL_INFO = 508;
        /// <summary>
        /// Payload is one long. The builders number markers from 0 upward and close every file with
        /// a marker of value 0 just before STOP.
        /// </summary>
        public const int RBF_CONTINUE_MARKER = 509;

        //Mikrcochip dsPIC
        public const int RBF_PIC_FLASHSET = 510;
        /// <summary>
        /// SET, WRITE, READ and SAVE carry an address long and a memory-type long, 8 bytes in all;
        /// FLASHDATA carries 16 longs of row data.
        /// </summary>
        public const int RBF_PIC_FLASHDATA = 511;
        public const int RBF_PIC_FLASHWRITE = 512;
        public const int RBF_PIC_ERASEAPPL = 513;
        public const int RBF_PIC_FLASHREAD = 514;
        public const int RBF_PIC_FLASHSAVE = 515;

        //Sub chunks
        public const int RBF_APPL_SERIALNR = 516;

        // SDO chunks
        public const int RBF_CHANGE_LOG = 517;
        public const int RBF_APPL_PREVERSION = 518;
        public const int RBF_APPL_CREAINFO = 519;
        /// <summary>
        /// The creation info is 17 two-character words in both scanners, so 34 characters; both
        /// builders cut it to this length and Scan_RBF reads exactly this many.
        /// </summary>
        public const int RBF_APPL_CREAINFO_SIZE = 34;


        // ATMEGA
        public const byte STARTAPPLICATION = 0x64;
        /// <summary>
        /// STARTAPPLICATION, GETBOOTDATA and READFLASH have no case in HandleBootAck, so an
        /// acknowledgement carrying any of them stops the upload.
        /// </summary>
        public const byte GETBOOTDATA = 0x65;
        public const byte SETFLASHPAGE = 0x66;
        public const byte WRITEFLASH = 0x67;
        public const byte WRITEFLASHREADY = 0x68;
        public const byte READFLASH = 0x69;
        public const byte WRITE_EEP = 0x6A;
        public const byte READ_EEP = 0x6B;

        // Microchip dsPIC
        public const byte WRITE_PM = 0x70;	// Write Program memory
        public const byte WRITE_EE = 0x71;	// Write EEPROM memory
        public const byte WRITE_CM = 0x72;	// Write Constant memory

        /// <summary>
        /// The read codes sit 3 above the matching write codes, so READ_PM plus the memory type
        /// picks the read order in the same way, e.g. type 1 gives 0x74, READ_EE.
        /// </summary>
        public const byte READ_PM = 0x73;	// Read Program memory
        public const byte READ_EE = 0x74;	// Read EEPROM memory
        public const byte READ_CM = 0x75;	// Read Constant memory

        public const byte ERASE_AP = 0x76;	// Erase Application Code Space

        /// <summary>
        /// These bounds equal GETBOOTDATA and ERASE_AP, spanning order codes 0x65 through 0x76.
        /// </summary>
        public const byte FIRST_ID = 0x65;
        public const byte LAST_ID = 0x76;

        public const byte SECCLOCK = 0x03;

        // Controller
        public const int RBF_ATMEL_AVR = 20;

        /// <summary>
        /// Controller numbers start again at 0 in each family, so a controller number only has
        /// meaning together with its family (ContTyp); GetControllerName and GetControllerPageSize
        /// switch on the family first.
        /// </summary>
        public const int RBF_MEGA_8 = 0;
        public const int RBF_MEGA_16 = 1;
        public const int RBF_MEGA_32 = 2;
        public const int RBF_MEGA_64 = 3;
        public const int RBF_MEGA_128 = 4;
        public const int RBF_MEGA_2560 = 5;
        public const int RBF_MEGA_644 = 6;

        public const int RBF_MICROCHIP_dsPIC = 40;

        public const int RBF_30F3011 = 0;
        public const int RBF_30F4011 = 1;

        // EEPROM default setup
        public const int MAX_EEPROM_SIZE = 4096;

        /// <summary>
        /// The two words that open the application header. ScanRomFile needs them on consecutive
        /// lines, and ScanHexFile needs them at getWord(0) and getWord(2) of a candidate row.
        /// </summary>
        public const int BOOT_MAGIC_A = 0x4252;
        public const int BOOT_MAGIC_B = 0x0046;


        /// <summary>
        /// Twenty entries in the order of ids 500 to 519, each padded to 16 characters so the text
        /// after the name starts in the same column on every printed line.
        /// </summary>
        static string[] ChunkNames = new string[] {
			"START           ",
			"STOP            ",
			"SETFLASHPAGE    ",
			"WRITEFLASH      ",
			"WRITEFLASHREADY ",
			"WRITE_EEP       ",
			"MARK_EES        ",
            "READ_EEP        ",
            "APPLICATIONINFO ",
            "CONTINUE_MARKER ",

            "PIC_FLASHSET    ",
            "PIC_FLASHDATA   ",
            "PIC_FLASHWRITE  ",
            "PIC_ERASEAPPL   ",
            "PIC_FLASHREAD   ",
            "PIC_FLASHSAVE   ",

            "APP_SERIAL      ",
            "CHANGE_LOG      ",
            "APP_PREVERSION  ",
            "APP_CREAINFOS   "
		};
        /// <summary>
        /// Indexed by memory type 0, 1 or 2 in Scan_RBF; any other type prints no suffix.
        /// </summary>
        static string[] PicFlashNames = new string[] {
            " --> P",
            " --> E",
            " --> C"
        };

        static string[] OrderNames = new string[] {
            "STARTAPPLICATION",
            "GETBOOTDATA     ",
            "SETFLASHPAGE    ",
            "WRITEFLASH      ",
            "WRITEFLASHREADY ",
            "READFLASH       ",
            "WRITE_EEP       ",
            "READ_EEP        ",
            "SETDATAPAGE     ",
            "READDATASEGMENT ",
            "DISABLEDATAFLASH",
            "SETBAUDRATE     "
        };


        /// <summary>
        /// StopBootAction passes RBF_SUCCESS to the AbortHandler both when the run ends normally
        /// and when it is aborted, so only the InfoHandler text tells the two outcomes apart.
        /// </summary>
        public delegate void AbortHandler(int flag);
        public delegate void ActionHandler(int act);
        public delegate void InfoHandler(string s);

        /// <summary>
        /// Each of these may be null; every call site tests for null before invoking.
        /// </summary>
        private AbortHandler abh = null;
        private ActionHandler ah = null;
        private InfoHandler ih = null;

        public uint Flag = 0;
        /// <summary>
        /// Filled by the scanners and read by the builders; ScanFile and Set_RbfName replace it
        /// with a new instance, while Scan_RBF overwrites fields of the current one.
        /// </summary>
        public RbfDescription rbfd = new RbfDescription(null);
        /// <summary>
        /// When false, DoWriteEEP and DoPicFlashWrite send the file bytes unchanged, but marking
        /// and reading back from the device still take place.
        /// </summary>
        public bool SaveUserPara = true;
        /// <summary>
        /// Only DoWriteEEP logs a line for each substituted byte; the row-based path in
        /// DoPicFlashWrite logs whatever this value is.
        /// </summary>
        public bool LogSaveUserPara = false;
        public string ScanName = null;
        /// <summary>
        /// Checked on every pass of the BootAction loop, so setting it from outside stops the run
        /// the next time BootAction runs; StartBootAction resets it.
        /// </summary>
        public bool ManualAbort = false;
        /// <summary>
        /// Counts every chunk Scan_RBF reads, including the closing STOP.
        /// </summary>
        public int ChunkCount = 0;
        /// <summary>
        /// The value of the last continue marker read during playback; StopBootAction reports an
        /// abort when this is above 0.
        /// </summary>
        public int ContMarker = 0;
        /// <summary>
        /// The marker to resume at; BootAction clears it to 0 once that marker is reached, so
        /// skipping happens only once per run.
        /// </summary>
        public int ContinueAt = 0;


        /// <summary>
        /// True while an order is waiting for its reply. BootAction reads chunks only while it is
        /// false, and the reply handlers clear it before calling BootAction again.
        /// </summary>
        private bool WaitAck = false;
        /// <summary>
        /// Counts chunks read during playback, including those passed over while resuming.
        /// </summary>
        private int ActionCnt = 0;

        /// <summary>
        /// Set by StartBootAction and cleared by StopBootAction; every Do method that transmits
        /// goes through it.
        /// </summary>
        private Connection con = null;
        /// <summary>
        /// Passed to every OrderPool.NewOrder call; StartBootAction replaces the default of 3.
        /// </summary>
        private byte HeadLen = 3;
        private FileStream fsRbf = null;
        private RbfReader rbfr = null;

        /// <summary>
        /// One builder shared by the scanners, the printer, PrintRomArea and DoPicFlashWrite; each
        /// resets Length before appending.
        /// </summary>
        StringBuilder s = new StringBuilder(128);

        /// <summary>
        /// Device EEPROM bytes read back before writing. HandleEEP stores them at their EEPROM
        /// address, while Handle_PIC_EE stores a row at offsets from 0, so the two paths index the
        /// same array in different ways.
        /// </summary>
        private byte[] EEP_Save = new byte[MAX_EEPROM_SIZE];
        /// <summary>
        /// A byte of 0xFF marks a position whose device value is kept. Entries are only ever
        /// overwritten, never cleared, so marks remain for the life of the instance.
        /// </summary>
        private byte[] EEP_Mark = new byte[MAX_EEPROM_SIZE];
        /// <summary>
        /// Address of the row held in EEP_Save by Handle_PIC_EE; 0xFFFFFFFF means no row is held.
        /// </summary>
        private uint EEP_PIC_Save_Addr = 0xffffffff;

        /// <summary>
        /// The whole file after loading, either raw or as returned by Crypto.LoadEncodedFile; it is
        /// filled before the RbfReader is created.
        /// </summary>
        public byte[] RbfBuf = null;
        public int RbfIX = 0;
        /// <summary>
        /// Rebuilt by BuildMemRows: program rows, then EEPROM rows, then configuration rows, in
        /// that order.
        /// </summary>
        public ArrayList MemRows = null;

        /// <summary>
        /// The row being put together during playback; FlashLen counts the bytes placed in
        /// FlashData so far.
        /// </summary>
        private uint FlashAddr = 0;
        private ushort FlashTyp = 0;
        private ushort FlashLen = 0;
        /// <summary>
        /// 96 bytes holds one program row: four FLASHDATA chunks of 24 bytes each.
        /// </summary>
        private byte[] FlashData = new byte[96];


        /// <summary>
        /// sTime is set at start and eTime at stop or in CheckLoading; sLoadingAction is refreshed
        /// on every chunk in BootAction.
        /// </summary>
        private DateTime sTime;
        private DateTime eTime;
        private DateTime sLoadingAction;



        /// <summary>
        /// Any handler may be null; the object does nothing until ScanFile, Set_RbfName or
        /// StartBootAction is called.
        /// </summary>
        public BootFormat(ActionHandler ah, AbortHandler abh, InfoHandler ih)
        {
            this.ah = ah;
            this.abh = abh;
            this.ih = ih;
        }


        ~BootFormat()
        {
            if (fsRbf != null) fsRbf.Close();
        }


        public void Dispose()
        {
            Base.WriteLine("BootFormat.Close");
            if (fsRbf != null)
            {
                fsRbf.Close();
                fsRbf = null;
            }
        }


        /// <summary>
        /// Returns milliseconds since the last chunk was processed; a tick is 100 ns, so 10000
        /// ticks make 1 ms.
        /// </summary>
        public long CheckLoading()
        {
            // Before any upload sLoadingAction is the default DateTime, so the result is the full
            // time elapsed since year 1 in milliseconds.
            eTime = DateTime.Now;
            return ((eTime.Ticks - sLoadingAction.Ticks) / 10000);
        }



        public void Print_RBF()
        {
            // Reads the file at rbfd.RbfPath again, overwrites the fields of rbfd in place, and
            // prints one line per chunk through Base.InfoLine.
            Scan_RBF(true);
        }

        public static string GetControllerName(byte ContTyp, byte Controller)
        {
            // Family and controller are compared with the int constants above, e.g. family 20 with
            // controller 3 gives the RBF_MEGA_64 name; an unknown family falls through to
            // "??????/??????".
            switch (ContTyp)
            {
                case RBF_ATMEL_AVR:
                    switch (Controller)
                    {
                        case RBF_MEGA_8: return "ATMEL / MEGA8";
                        case RBF_MEGA_16: return "ATMEL / MEGA16";
                        case RBF_MEGA_32: return "ATMEL / MEGA32";
                        case RBF_MEGA_64: return "ATMEL / MEGA64";
                        case RBF_MEGA_128: return "ATMEL / MEGA128";
                        case RBF_MEGA_2560: return "ATMEL / MEGA2560";
                        case RBF_MEGA_644: return "ATMEL / MEGA644";
                        default: return "ATMEL / ??????";
                    }

                case RBF_MICROCHIP_dsPIC:
                    switch (Controller)
                    {
                        case RBF_30F3011: return "MC / dsPIC30F3011";
                        case RBF_30F4011: return "MC / dsPIC30F4011";
                        default: return "MC / ????????????";
                    }
            }

            return "??????/??????";
        }


        /// <summary>
        /// Flash page size in words; -1 means unknown or not used.
        /// </summary>
        public static int GetControllerPageSize(byte ContTyp, byte Controller)
        {
            // For RBF_MEGA_32 this returns 64, so in BuildRbfFile_From_ROM the addresses 0, 64 and
            // 128 open pages 0, 1 and 2.
            switch (ContTyp)
            {
                case RBF_ATMEL_AVR:
                    switch (Controller)
                    {
                        case RBF_MEGA_8: return 32;
                        case RBF_MEGA_16: return 64;
                        case RBF_MEGA_32: return 64;
                        case RBF_MEGA_64: return 128;
                        case RBF_MEGA_128: return 128;
                        case RBF_MEGA_644: return 128;
                        case RBF_MEGA_2560: return 128;
                        default: return -1;
                    }

                case RBF_MICROCHIP_dsPIC:
                    switch (Controller)
                    {
                        case RBF_30F3011: return -1;
                        case RBF_30F4011: return -1;
                        default: return -1;
                    }
            }

            return -1;
        }


        /// <summary>
        /// Chooses the parser by the last three characters of the name, so the extension must be
        /// lower-case "hex" or "rom"; other names leave rbfd empty.
        /// </summary>
        public void ScanFile(string Name)
        {
            // Substring throws ArgumentOutOfRangeException for names under three characters;
            // "app.HEX" matches neither parser.
            string ext = Name.Substring(Name.Length - 3, 3);
            rbfd.AppMagixNumber = 0xffff;

            ScanName = Name;
            // The new description is created before either parser runs, so values from an earlier
            // scan do not carry over into this one.
            rbfd = new RbfDescription(null);
            if (ext.Equals("hex")) ScanHexFile(Name);
            if (ext.Equals("rom")) ScanRomFile(Name);
        }



        /// <summary>
        /// Finds the application header in a ROM dump: BOOT_MAGIC_A followed directly by
        /// BOOT_MAGIC_B, then fixed offsets hold magic number, version, controller, 16-character
        /// name, two pre-versions and a 34-character creation info.
        /// </summary>
        public void ScanRomFile(string Name)
        {
            // mark is the 1-based number of the line holding MAGIC_A, or 0 while still searching;
            // cnt is the current line number.
            int addr, value, mark, cnt;
            StreamReader sr = new StreamReader(Name);
            string line = null;


            mark = 0;
            cnt = 0;
            s.Length = 0;
            while (!sr.EndOfStream)
            {
                cnt++;
                line = sr.ReadLine();
                // A line holds six hex digits of address, one separator character and four hex
                // digits of value: "001234 ABCD" gives addr 0x1234 and value 0xABCD. A shorter
                // line makes Substring throw.
                addr = Int32.Parse(line.Substring(0, 6), NumberStyles.HexNumber);
                value = Int32.Parse(line.Substring(7, 4), NumberStyles.HexNumber);
                Base.WriteLine(line.Substring(0, 11) + " --> " + string.Format("{0:X}", addr).PadLeft(6, '0') + " : " + string.Format("{0:X}", value).PadLeft(4, '0'));

                if (mark == 0)
                {
                    if (value == BOOT_MAGIC_A)
                    {
                        mark = cnt;
                        Base.WriteLine(string.Format("Boot_MAGIC_A --> FOUND {0}", cnt));
                    }
                }
                else
                {
                    // The distance from the MAGIC_A line picks the field: 1 MAGIC_B, 2 magic
                    // number, 3 version, 4 controller, 5 to 12 name, 13 and 14 pre-versions, 15 to
                    // 31 creation info. Distances above 31 match no case, so only the first
                    // complete header is read and later MAGIC_A values are ignored.
                    switch (cnt - mark)
                    {
                        case 1:
							if (value != BOOT_MAGIC_B) mark = 0;
							// A repeated MAGIC_A restarts the match from this line, so A A B is
							// still found.
							if (value == BOOT_MAGIC_A) mark = cnt;
                            break;
                        case 2:
                            rbfd.AppMagixNumber = (ushort)value;
                            Base.WriteLine("AppMagicNumber: " + string.Format("{0:X}", (ushort)value).PadLeft(4, '0'));
                            break;
                        case 3:
                            // Major is the high byte and minor the low byte of the word, so a
                            // value written "0203" gives version 2.3.
                            rbfd.AppMajorVersion = byte.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                            rbfd.AppMinorVersion = byte.Parse(line.Substring(9, 2), NumberStyles.HexNumber);
                            Base.WriteLine(string.Format("Version {0}.{1}", rbfd.AppMajorVersion, rbfd.AppMinorVersion));
                            break;
                        case 4:
                            // The full 16-bit word is kept here; BuildRbfFile_From_ROM later casts
                            // it to a byte, so only the low byte selects the page size.
                            rbfd.AppController = (uint)value;
                            Base.WriteLine("AppController: " + string.Format("{0:X}", (ushort)value).PadLeft(4, '0'));
                            break;
                        case 5:
                        case 6:
                        case 7:
                        case 8:
                        case 9:
                        case 10:
                        case 11:
                        case 12:
                            // Each word carries two characters, low byte first, so the name takes
                            // 8 words.
                            value = Int32.Parse(line.Substring(9, 2), NumberStyles.HexNumber);
                            // A word written "1234" appends character 0x34 first, then 0x12.
                            s.Append(Convert.ToChar(value));
                            value = Int32.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                            s.Append(Convert.ToChar(value));
                            if (cnt - mark == 12)
                            {
                                // NUL padding becomes spaces, so the 16-character name keeps its
                                // length when printed.
                                s.Replace("\0", " ");
                                rbfd.AppName = s.ToString();
                                Base.WriteLine(string.Format("AppName <{0}>", rbfd.AppName));
                                s.Length = 0;
                            }
                            break;
                        case 13:
                            // Offset 13 holds the U pre-version and offset 14 the D pre-version;
                            // Scan_RBF prints them as Upgrade and Downgrade.
                            rbfd.AppPreMajorVersU = byte.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                            rbfd.AppPreMinorVersU = byte.Parse(line.Substring(9, 2), NumberStyles.HexNumber);
                            Base.WriteLine(string.Format("PreVersionU {0}.{1}", rbfd.AppPreMajorVersU, rbfd.AppPreMinorVersU));
                            break;
                        case 14:
                            rbfd.AppPreMajorVersD = byte.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                            rbfd.AppPreMinorVersD = byte.Parse(line.Substring(9, 2), NumberStyles.HexNumber);
                            Base.WriteLine(string.Format("PreVersionD {0}.{1}", rbfd.AppPreMajorVersD, rbfd.AppPreMinorVersD));
                            break;
                        case 15:
                        case 16:
                        case 17:
                        case 18:
                        case 19:
                        case 20:
                        case 21:
                        case 22:
                        case 23:
                        case 24:
                        case 25:
                        case 26:
                        case 27:
                        case 28:
                        case 29:
                        case 30:
                        case 31:
                            // Same low-byte-first order as the name; 17 words give the 34
                            // characters that the builders later cut with Substring(0, 34).
                            value = Int32.Parse(line.Substring(9, 2), NumberStyles.HexNumber);
                            s.Append(Convert.ToChar(value));
                            value = Int32.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                            s.Append(Convert.ToChar(value));
                            if (cnt - mark == 31)
                            {
                                s.Replace("\0", " ");
                                rbfd.AppCreationInfo = s.ToString();
                                Base.WriteLine(string.Format("AppCreationInfo <{0}>", rbfd.AppCreationInfo));
                            }
                            break;
                    }
                }
            }
            sr.Close();
        }


        /// <summary>
        /// Maps HEX words into 512 program rows, 32 EEPROM rows and 1 configuration row; byte
        /// addresses are halved into word addresses, and record type 04 sets the upper 16 address
        /// bits.
        /// </summary>
        public void BuildMemRows(string Name)
        {
            int j, i, iext, v;
            bool dataflag, InsertFailed;
            StreamReader sr = new StreamReader(Name);
            string line = null;
            int UpperAddr = 0;


            dataflag = false;
            InsertFailed = false;
            MemRows = new ArrayList();

            // The rows are created with second arguments 0, 0x7F0000 and 0xF80000 and index j.
            // Each word is offered to the rows in this list order, and the first Insert that
            // returns true takes it.
            for (j = 0; j < RbfPicMemRow.PM_SIZE; j++) MemRows.Add(new RbfPicMemRow(RbfPicMemRow.TYP_PROGRAM, 0, (uint)j));
            for (j = 0; j < RbfPicMemRow.EE_SIZE; j++) MemRows.Add(new RbfPicMemRow(RbfPicMemRow.TYP_EEPROM, 0x7f0000, (uint)j));
            for (j = 0; j < RbfPicMemRow.CM_SIZE; j++) MemRows.Add(new RbfPicMemRow(RbfPicMemRow.TYP_CONFIG, 0xf80000, (uint)j));

            s.Length = 0;
            while (!sr.EndOfStream && !InsertFailed)
            {
                line = sr.ReadLine();

                // HEX record fields: characters 1-2 byte count, 3-6 address offset, 7-8 record
                // type, data from character 9. ":10010000..." gives v = 0x10, i = 0x0100, type 00.
                v = Int32.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                i = Int32.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
                switch (Int32.Parse(line.Substring(7, 2), NumberStyles.HexNumber))
                {
                    // INTERN
                    case 0x00:
                        // Byte address to word address: offset 0x0100 with no upper part gives
                        // word 0x80. The loop steps 4 hex characters over 2·v characters, so 16
                        // data bytes give 8 words at 0x80 to 0x87.
                        i = (i + UpperAddr) / 2;
                        for (iext = 0; iext < (v * 2); iext += 4)
                        {
                            dataflag = false;
                            // The four hex characters are read in file order as one word, so
                            // "3412" gives 0x3412 with no byte swap.
                            j = Int32.Parse(line.Substring(9 + iext, 4), NumberStyles.HexNumber);
                            // A linear search over every row for each word; the first row that
                            // accepts it ends the search.
                            foreach (RbfPicMemRow mr in MemRows)
                            {
                                dataflag = mr.Insert((uint)i, (uint)j);
                                if (dataflag) break;
                            }
                            // A word that fits no row stops reading the rest of the file.
                            if (!dataflag)
                            {
                                Base.WriteLine(string.Format(" INSERT FAILED {0:X}", i).PadLeft(8, '0'));
                                InsertFailed = true;
                            }

                            i++;
                        }
                        break;
                    // A type 04 record with data "0001" sets UpperAddr to 0x10000, so a later data
                    // offset 0x0000 becomes word address 0x8000. Other record types, such as the
                    // end record, match no case and are passed over.
                    case 0x04:
                        UpperAddr = Int32.Parse(line.Substring(9, 4), NumberStyles.HexNumber);
                        UpperAddr <<= 16;
                        break;
                }
            }
            sr.Close();

            // The .ees file, if present, marks the words to preserve using InsertS.
            string extFile = Name.Substring(0, Name.Length - 3) + "ees";

            FileInfo fi = new FileInfo(extFile);
            // The results of InsertS are not checked, so a word here that fits no row is ignored
            // and reading goes on.
            if (fi.Exists)
            {
                sr = new StreamReader(extFile);
                // Reset so upper-address records from the first file do not shift addresses in
                // this one.
                UpperAddr = 0;
                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();

                    v = Int32.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                    i = Int32.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
                    switch (Int32.Parse(line.Substring(7, 2), NumberStyles.HexNumber))
                    {
                        // INTERN
                        case 0x00:
                            i = (i + UpperAddr) / 2;
                            for (iext = 0; iext < (v * 2); iext += 4)
                            {
                                dataflag = false;
                                j = Int32.Parse(line.Substring(9 + iext, 4), NumberStyles.HexNumber);
                                foreach (RbfPicMemRow mr in MemRows)
                                {
                                    dataflag = mr.InsertS((uint)i, (uint)j);
                                    if (dataflag) break;
                                }
                                i++;
                            }
                            break;
                        case 0x04:
                            UpperAddr = Int32.Parse(line.Substring(9, 4), NumberStyles.HexNumber);
                            UpperAddr <<= 16;
                            break;
                    }
                }
                sr.Close();
            }
        }




        public void ScanHexFile(string Name)
        {
            int i;

            // MemRows is rebuilt on every scan, so BuildRbfFile_From_HEX sees the rows of the last
            // file scanned.
            BuildMemRows(Name);
            if (Base.DebugMode)
            { foreach (RbfPicMemRow mr in MemRows) mr.Print(); }

            foreach (RbfPicMemRow mr in MemRows)
            {
                // The header is only looked for in rows at these two addresses.
                if ((mr.m_Address == 0x3FC0) || (mr.m_Address == 0x7FC0))
                {
                    // Every row at one of the two addresses is printed, whether or not it holds a
                    // header.
                    mr.Print();
                    // The header fields sit at even getWord indices: magic words at 0 and 2, magic
                    // number 4, version 6, controller 8, name 10 to 24, pre-versions 26 and 28,
                    // creation info 30 to 62. If both rows match, the later one in MemRows
                    // overwrites rbfd.
                    if ((mr.getWord(0) == BOOT_MAGIC_A) && (mr.getWord(2) == BOOT_MAGIC_B))
                    {
                        rbfd.AppMagixNumber = mr.getWord(4);
                        Base.WriteLine(string.Format("AppMagicNumber: {0:X}", rbfd.AppMagixNumber).PadLeft(4, '0'));
                        // Low byte minor and high byte major, so 0x0203 gives version 2.3.
                        rbfd.AppMinorVersion = (byte)(mr.getWord(6) & 0xff);
                        rbfd.AppMajorVersion = (byte)((mr.getWord(6) >> 8) & 0xff);
                        Base.WriteLine(string.Format("Version       : {0}.{1}", rbfd.AppMajorVersion, rbfd.AppMinorVersion));
                        rbfd.AppController = mr.getWord(8);
                        Base.WriteLine("AppController : " + string.Format("{0:X}", rbfd.AppController).PadLeft(4, '0'));
                        s.Length = 0;
                        // Eight words, two characters each with the low byte first, give the 16
                        // name characters the APPL_INFO chunk expects.
                        for (i = 0; i < 8; i++)
                        {
                            s.Append(Convert.ToChar(mr.getWord(10 + i * 2) & 0xff));
                            s.Append(Convert.ToChar((mr.getWord(10 + i * 2) >> 8) & 0xff));
                        }
                        rbfd.AppName = s.ToString();
                        Base.WriteLine(string.Format("AppName       : <{0}>", rbfd.AppName));
                        rbfd.AppPreMinorVersU = (byte)(mr.getWord(26) & 0xff);
                        rbfd.AppPreMajorVersU = (byte)((mr.getWord(26) >> 8) & 0xff);
                        Base.WriteLine(string.Format("PreVersionU   : {0}.{1}", rbfd.AppPreMajorVersU, rbfd.AppPreMinorVersU));
                        rbfd.AppPreMinorVersD = (byte)(mr.getWord(28) & 0xff);
                        rbfd.AppPreMajorVersD = (byte)((mr.getWord(28) >> 8) & 0xff);
                        Base.WriteLine(string.Format("PreVersionD   : {0}.{1}", rbfd.AppPreMajorVersD, rbfd.AppPreMinorVersD));

                        s.Length = 0;
                        // Seventeen words give 34 characters, exactly RBF_APPL_CREAINFO_SIZE.
                        for (i = 0; i < 17; i++)
                        {
                            s.Append(Convert.ToChar(mr.getWord(30 + i * 2) & 0xff));
                            s.Append(Convert.ToChar((mr.getWord(30 + i * 2) >> 8) & 0xff));
                        }
                        s.Replace("\0", " ");
                        rbfd.AppCreationInfo = s.ToString();
                        Base.WriteLine(string.Format("AppCreaInfo   : <{0}>", rbfd.AppCreationInfo));
                    }
                }
            }
        }


        /// <summary>
        /// Replaces German umlauts and ß with numeric character references.
        /// </summary>
        private string XMLCheck(string input)
        {
            // Each replacement is the character's decimal code point as a numeric reference, and
            // each one lengthens the string by 5 characters.
            input = input.Replace("Ä", "&#196;");
            input = input.Replace("Ö", "&#214;");
            input = input.Replace("Ü", "&#220;");
            input = input.Replace("ä", "&#228;");
            input = input.Replace("ö", "&#246;");
            input = input.Replace("ü", "&#252;");
            input = input.Replace("ß", "&#223;");
            return input;
        }


        /// <summary>
        /// The change log is taken from the XML file named like the image, under the key
        /// "V_major.minor"; if it cannot be loaded no chunk is written.
        /// </summary>
        private void WriteChangeLog(string Name, uint Major, uint Minor, RbfWriter rbfw)
        {
            String log = null;
            try
            {
                // Drops the last four characters of the image name, so "app.hex" gives "app.xml".
                ChangeLogManager.Load(Name.Substring(0, Name.Length - 4) + ".xml");
                // The key is built from the numeric values, e.g. version 2.3 gives "V_2.3".
                log = ChangeLogManager.Text("V_" + Major + "." + Minor);
                Base.WriteLine(log);
                log = XMLCheck(log);
                // The length word is the character count after XMLCheck, and Scan_RBF passes it to
                // readString; one replaced umlaut therefore adds 5 to the count.
                rbfw.writeWord(BootFormat.RBF_CHANGE_LOG);
                rbfw.writeWord((ushort)log.Length);
                rbfw.writeString(log);
            }
            catch (Exception)
            {
                Base.WriteLine("Kein ChangeLog vorhanden");
            }
        }

        private string BuildCreationTime()
        {
            // Local time. "yyyy.MM.dd HH:mm" gives 4+1+2+1+2+1+2+1+2 = 16 characters, the size the
            // SERIALNR chunk declares.
            DateTime dt = DateTime.Now;
            // The field holds exactly 16 characters, so the pattern does not follow the culture.
            return (string.Format(CultureInfo.InvariantCulture, "{0:yyyy.MM.dd HH:mm}", dt));
        }

        public void BuildRbfFile(string Name, string RbfName, uint SerialNumber)
        {
            // Uses the same case-sensitive extension test as ScanFile; ScanFile must have run on
            // the same name so that rbfd, and MemRows for hex, describe this image.
            string ext = Name.Substring(Name.Length - 3, 3);
            if (ext.Equals("hex")) BuildRbfFile_From_HEX(Name, RbfName, SerialNumber);
            if (ext.Equals("rom")) BuildRbfFile_From_ROM(Name, RbfName, SerialNumber);
        }


        /// <summary>
        /// Writes a dsPIC boot file from the rows built by ScanHexFile, so BuildMemRows must have
        /// run first; the plain file is then encrypted to the same name plus "e".
        /// </summary>
        public void BuildRbfFile_From_HEX(string Name, string RbfName, uint SerialNumber)
        {
            int j, ContMarker;
            FileStream fs = null;
            RbfWriter rbfw = null;


            // The local hides the ContMarker field, so numbering starts at 0 on every build and
            // playback state is left alone.
            ContMarker = 0;
            try
            {
                // FileMode.Create truncates an existing file of the same name.
                fs = new FileStream(RbfName, FileMode.Create);
                rbfw = new RbfWriter(fs);

                // Every chunk is an id word, a length word giving the payload bytes, then the
                // payload; START carries the two format version words.
                rbfw.writeWord(RBF_START);
                rbfw.writeWord(0x0004);
                rbfw.writeWord(RBF_MAJOR);
                rbfw.writeWord(RBF_MINOR);


                rbfw.writeWord(RBF_APPL_INFO);
                // 28 covers three 4-byte longs and 16 name characters, so AppName must be 16
                // characters long for the declared length to match what is written.
                rbfw.writeWord(28);
                rbfw.writeLong(rbfd.AppMagixNumber);
                // Version 2.3 is packed as 2·0x100 + 3 = 0x0203; Scan_RBF splits it back with >> 8
                // and & 0xFF.
                rbfw.writeLong(rbfd.AppMajorVersion * 0x100u + rbfd.AppMinorVersion);
                rbfw.writeLong(rbfd.AppController);
                rbfw.writeString(rbfd.AppName);

                rbfw.writeWord(RBF_APPL_SERIALNR);
                // 24 covers the serial long, the upgrade-version long and the 16-character
                // creation time; Scan_RBF reads the two extra fields because this length is above
                // 4.
                rbfw.writeWord(24);
                rbfw.writeLong(SerialNumber);
                rbfw.writeLong(rbfd.AppPreMajorVersU * 0x100u + rbfd.AppPreMinorVersU);
                rbfw.writeString(BuildCreationTime());

                rbfw.writeWord(RBF_APPL_PREVERSION);
                rbfw.writeWord(8);
                rbfw.writeLong(rbfd.AppPreMajorVersU * 0x100u + rbfd.AppPreMinorVersU);
                rbfw.writeLong(rbfd.AppPreMajorVersD * 0x100u + rbfd.AppPreMinorVersD);

                rbfw.writeWord(RBF_APPL_CREAINFO);
                rbfw.writeWord(RBF_APPL_CREAINFO_SIZE);
                // A creation info shorter than 34 characters makes Substring throw, which goes to
                // the catch block and deletes the file.
                rbfw.writeString(rbfd.AppCreationInfo.Substring(0, RBF_APPL_CREAINFO_SIZE));


                WriteChangeLog(Name, rbfd.AppMajorVersion, rbfd.AppMinorVersion, rbfw);



                // Erase comes before the first continue marker, so a resumed upload passes over it
                // without sending it.
                rbfw.writeWord(BootFormat.RBF_PIC_ERASEAPPL);
                rbfw.writeWord(0);


                // Each non-empty row gets its own continue marker, numbered from 0, so an upload
                // can resume at row granularity.
                foreach (RbfPicMemRow mr in MemRows)
                {
                    // An empty row emits nothing, not even a marker, so marker numbers count only
                    // non-empty rows.
                    if (!mr.isEmpty())
                    {
                        rbfw.writeWord(BootFormat.RBF_CONTINUE_MARKER);
                        rbfw.writeWord(4);
                        rbfw.writeLong((uint)ContMarker++);


                        // For EEPROM rows with parameters to keep, the device copy is read first
                        // so DoPicFlashWrite can restore marked bytes.
                        if ((mr.m_Typ == RbfPicMemRow.TYP_EEPROM) && (mr.hasSaveData()))
                        {
                            rbfw.writeWord(BootFormat.RBF_PIC_FLASHREAD);
                            rbfw.writeWord(8);
                            rbfw.writeLong(mr.m_Address);
                            rbfw.writeLong((uint)mr.m_Typ);
                        }

                        // When the row has save data, its mask goes out first as FLASHSET,
                        // FLASHDATA and FLASHSAVE; during playback DoPicFlashMark copies that mask
                        // into EEP_Mark before the data row for the same address arrives.
                        if (!mr.s_Empty)
                        {
                            rbfw.writeWord(BootFormat.RBF_PIC_FLASHSET);
                            rbfw.writeWord(8);
                            rbfw.writeLong(mr.m_Address);
                            rbfw.writeLong((uint)mr.m_Typ);
                            // A row of RowSize words is written as 2·RowSize longs in groups of 16
                            // per FLASHDATA chunk (64 bytes); a 32-word row gives 4 chunks.
                            for (j = 0; j < (mr.m_RowSize * 2); j++)
                            {
                                if ((j % 16) == 0)
                                {
                                    rbfw.writeWord(BootFormat.RBF_PIC_FLASHDATA);
                                    rbfw.writeWord(64);
                                }
                                rbfw.writeLong(mr.m_Mask[j]);
                            }

                            rbfw.writeWord(BootFormat.RBF_PIC_FLASHSAVE);
                            rbfw.writeWord(8);
                            rbfw.writeLong(mr.m_Address);
                            rbfw.writeLong((uint)mr.m_Typ);
                        }

                        // The data row: during playback FLASHSET resets FlashLen, the FLASHDATA
                        // chunks refill FlashData, and FLASHWRITE sends it, with saved bytes put
                        // back if the preceding read covered this row.
                        rbfw.writeWord(BootFormat.RBF_PIC_FLASHSET);
                        rbfw.writeWord(8);
                        rbfw.writeLong(mr.m_Address);
                        rbfw.writeLong((uint)mr.m_Typ);
                        for (j = 0; j < (mr.m_RowSize * 2); j++)
                        {
                            if ((j % 16) == 0)
                            {
                                rbfw.writeWord(BootFormat.RBF_PIC_FLASHDATA);
                                rbfw.writeWord(64);
                            }
                            rbfw.writeLong(mr.m_Data[j]);
                        }
                        rbfw.writeWord(BootFormat.RBF_PIC_FLASHWRITE);
                        rbfw.writeWord(8);
                        rbfw.writeLong(mr.m_Address);
                        rbfw.writeLong((uint)mr.m_Typ);


                    }
                }

                // The closing marker is 0, which StopBootAction reports as a successful finish.
                rbfw.writeWord(RBF_CONTINUE_MARKER);
                rbfw.writeWord(4);
                rbfw.writeLong(0x0000);
                rbfw.writeWord(RBF_STOP);
                rbfw.writeWord(0);
                fs.Close();

                // The stream is closed first so Crypto.EncodeFile reads a complete file; the plain
                // file at RbfName stays next to the encoded copy.
                Crypto.EncodeFile(RbfName, RbfName + "e");
            }
            catch (Exception e)
            {
                // On any failure the partial plain file is closed and deleted, and the exception
                // is rethrown to the caller.
                if (fs != null) fs.Close();
                fs = null;
                File.Delete(RbfName);
                Base.WriteLine(e.ToString());
                throw;
            }
        }



        /// <summary>
        /// Logs one contiguous address range in hex, padded to at least four digits.
        /// </summary>
        private void PrintRomArea(int AreaAnf, int AreaEnd)
        {
            s.Length = 0;
            s.AppendFormat("ROM:  ");
            s.AppendFormat(string.Format("{0:X}", AreaAnf).PadLeft(4, '0'));
            s.AppendFormat(" ... ");
            s.AppendFormat(string.Format("{0:X}", AreaEnd).PadLeft(4, '0'));

            Base.WriteLine(s.ToString());

        }

        /// <summary>
        /// Builds an AVR boot file from a .rom dump, optional .ees user parameter marks and
        /// optional .eep EEPROM data, then encrypts it.
        /// </summary>
        public void BuildRbfFile_From_ROM(string Name, string RbfName, uint SerialNumber)
        {
            int i, cnt, addr, value, pagesize, lastaddr, areaanf;
            // Local counter, numbered from 0 on each build as in the HEX builder.
            int ContMarker = 0;
            StreamReader sr = null;
            string line = null;
            FileInfo fi = null;
            string extFile = null;

            FileStream fs = null;
            RbfWriter rbfw = null;


			try {
				fs = new FileStream(RbfName, FileMode.Create);
				rbfw = new RbfWriter(fs);

				rbfw.writeWord (BootFormat.RBF_START);
				rbfw.writeWord (0x0004);
				rbfw.writeWord (BootFormat.RBF_MAJOR);
				rbfw.writeWord (BootFormat.RBF_MINOR);


				rbfw.writeWord (RBF_APPL_INFO);
				rbfw.writeWord (28);
				rbfw.writeLong (rbfd.AppMagixNumber);
				rbfw.writeLong (rbfd.AppMajorVersion * 0x100u + rbfd.AppMinorVersion);
				rbfw.writeLong (rbfd.AppController);
				rbfw.writeString (rbfd.AppName);

				rbfw.writeWord (RBF_APPL_SERIALNR);
				rbfw.writeWord (24);
				rbfw.writeLong (SerialNumber);
				rbfw.writeLong (rbfd.AppPreMajorVersU * 0x100u + rbfd.AppPreMinorVersU);
				rbfw.writeString (BuildCreationTime ());

				rbfw.writeWord (RBF_APPL_PREVERSION);
				rbfw.writeWord (8);
				rbfw.writeLong (rbfd.AppPreMajorVersU * 0x100u + rbfd.AppPreMinorVersU);
				rbfw.writeLong (rbfd.AppPreMajorVersD * 0x100u + rbfd.AppPreMinorVersD);

				rbfw.writeWord (RBF_APPL_CREAINFO);
				rbfw.writeWord (RBF_APPL_CREAINFO_SIZE);
				rbfw.writeString (rbfd.AppCreationInfo.Substring (0, RBF_APPL_CREAINFO_SIZE));


				WriteChangeLog (Name, rbfd.AppMajorVersion, rbfd.AppMinorVersion, rbfw);


				// EEPROM address 1 is written 0 before the flash and 20 at the end.
				rbfw.writeWord (RBF_WRITE_EEP);
				rbfw.writeWord (12);
				rbfw.writeLong (0x0001);
				rbfw.writeLong (0x0001);
				rbfw.writeLong (0x0000);



				// An unknown controller gives page size -1, making every address start a new page.
				pagesize = GetControllerPageSize (RBF_ATMEL_AVR, (byte)rbfd.AppController);
				FileInfo romFile = new FileInfo (Name);
				if (romFile.Exists) {
					sr = new StreamReader (Name);
					cnt = 0;
					// areaanf and lastaddr only track contiguous ranges for the log; they do not
					// change what is written.
					areaanf = lastaddr = 0;
					while (!sr.EndOfStream) {
						line = sr.ReadLine ();
						addr = Int32.Parse (line.Substring (0, 6), NumberStyles.HexNumber);
						// With addresses 0x00 to 0x3F followed by 0x100, the gap logs "0000 ...
						// 003F" and starts a new range at 0x100. The first line never logs,
						// because lastaddr is still 0.
						if (addr != lastaddr + 1) {
							if (lastaddr > 0) {
								PrintRomArea (areaanf, lastaddr);
								areaanf = addr;
							}
						}
						lastaddr = addr;
						value = Int32.Parse (line.Substring (7, 4), NumberStyles.HexNumber);

						// A new page starts a new marker and a SETFLASHPAGE with the page number;
						// with page size 64, address 0x80 gives page 2. The previous 8-word block
						// is padded with 0xFFFFFFFF.
						if ((addr % pagesize) == 0) {
							// Padding trace: with cnt = 5, the loop writes three 0xFFFFFFFF values
							// and leaves cnt at 9, so the test below opens a fresh WRITEFLASH
							// chunk for the new page.
							if (cnt > 0) {
								while (cnt++ < 8) {
									rbfw.writeLong (0xffffffff);
								}
							}
							rbfw.writeWord (RBF_CONTINUE_MARKER);
							rbfw.writeWord (4);
							rbfw.writeLong ((uint)ContMarker++);
							rbfw.writeWord (BootFormat.RBF_SETFLASHPAGE);
							rbfw.writeWord (4);
							// Page number of the address, e.g. 0x80 / 64 = 2; DoSetFlashPage sends
							// only its low 16 bits.
							rbfw.writeLong ((uint)(addr / pagesize));
						}

						// Flash data goes out in WRITEFLASH chunks of exactly 8 words (32 bytes);
						// the player always reads 8.
						if ((cnt == 0) || (cnt >= 8)) {
							rbfw.writeWord (BootFormat.RBF_WRITEFLASH);
							rbfw.writeWord (32);
							cnt = 0;
						}

						// Each 16-bit value goes out as one long, and DoWriteFlash keeps the low
						// 16 bits of each.
						rbfw.writeLong ((uint)value);
						cnt++;
					}
					// The last chunk is padded to 8 values, then a single WRITEFLASHREADY follows
					// all pages.
					while (cnt++ < 8) {
						rbfw.writeLong (0xffffffff);
					}
					rbfw.writeWord (BootFormat.RBF_WRITEFLASHREADY);
					rbfw.writeWord (0);
					PrintRomArea (areaanf, lastaddr);
					sr.Close ();
				}


				// PrepEEData - User Parameters Marking
				// ------------------------------------------------------
				extFile = Name.Substring (0, Name.Length - 3) + "ees";
				fi = new FileInfo (extFile);
				if (fi.Exists) {
					// One marker covers all marks, so a resume can start at the marking stage but
					// not inside it.
					rbfw.writeWord (BootFormat.RBF_CONTINUE_MARKER);
					rbfw.writeWord (4);
					rbfw.writeLong ((uint)ContMarker++);

					sr = new StreamReader (extFile);
					while (!sr.EndOfStream) {
						line = sr.ReadLine ();
						// Lines use the HEX record layout; lines with count 0, such as the end
						// record, produce no chunk. The record type is not checked.
						cnt = Int32.Parse (line.Substring (1, 2), NumberStyles.HexNumber);
						lastaddr = Int32.Parse (line.Substring (3, 4), NumberStyles.HexNumber);
						if (cnt > 0) {
							rbfw.writeWord (BootFormat.RBF_MARK_EES);
							// Chunk length is 8 header bytes plus 4 per data byte, matching the
							// one long per byte written below.
							rbfw.writeWord ((ushort)(8 + (cnt * 4)));
							rbfw.writeLong ((uint)lastaddr);
							rbfw.writeLong ((uint)cnt);
							for (i = 1; i <= cnt; i++) {
								// i starts at 1, so the first byte is read at character 9.
								// ":02001000FF00..." marks address 0x10 with 0xFF (kept) and 0x11
								// with 0x00 (overwritten).
								value = Int32.Parse (line.Substring (7 + (i * 2), 2), NumberStyles.HexNumber);
								rbfw.writeLong ((uint)value);
							}
							// Every marked range is followed by a read of the same range, so the
							// device values are in EEP_Save before the .eep writes.
							rbfw.writeWord (BootFormat.RBF_READ_EEP);
							rbfw.writeWord (8);
							rbfw.writeLong ((uint)lastaddr);
							rbfw.writeLong ((uint)cnt);
						}
					}
					sr.Close ();
				}


				// PrepEEData - User Parameters Saving
				// -----------------------------------------------------
				extFile = Name.Substring (0, Name.Length - 3) + "eep";
				fi = new FileInfo (extFile);
				if (fi.Exists) {
					sr = new StreamReader (extFile);
					while (!sr.EndOfStream) {
						line = sr.ReadLine ();
						cnt = Int32.Parse (line.Substring (1, 2), NumberStyles.HexNumber);
						lastaddr = Int32.Parse (line.Substring (3, 4), NumberStyles.HexNumber);
						if (cnt > 0) {
							// One marker per EEPROM line, so a resume can start at any line of the
							// .eep data.
							rbfw.writeWord (BootFormat.RBF_CONTINUE_MARKER);
							rbfw.writeWord (4);
							rbfw.writeLong ((uint)ContMarker++);

							rbfw.writeWord (BootFormat.RBF_WRITE_EEP);
							// 8 bytes for address and count, plus one 4-byte long per data byte.
							rbfw.writeWord ((ushort)(8 + (cnt * 4)));
							rbfw.writeLong ((uint)lastaddr);
							rbfw.writeLong ((uint)cnt);
							for (i = 1; i <= cnt; i++) {
								value = Int32.Parse (line.Substring (7 + (i * 2), 2), NumberStyles.HexNumber);
								rbfw.writeLong ((uint)value);
							}
						}
					}
					sr.Close ();
				}

				// PrepEEData - USE Parameter Default Setup
				// --------------------------------------------------------
				rbfw.writeWord (BootFormat.RBF_WRITE_EEP);
				rbfw.writeWord (12);
				rbfw.writeLong (0x0001);
				rbfw.writeLong (0x0001);
				rbfw.writeLong (20);



				// Finish Writing
				// --------------
				rbfw.writeWord (RBF_CONTINUE_MARKER);
				// Final marker 0 and STOP, the same closing as the HEX builder.
				rbfw.writeWord (4);
				rbfw.writeLong (0x0000);
				rbfw.writeWord (RBF_STOP);
				rbfw.writeWord (0);
				fs.Close ();

				Crypto.EncodeFile (RbfName, RbfName + "e");
			}
			catch (Exception) {
				// Both readers are closed here, then the partial plain file is deleted and the
				// exception rethrown.
				if (sr != null) sr.Close ();
				if (fs != null) fs.Close ();
				fs = null;
				File.Delete (RbfName);
				throw;
			}
        }



        public void Set_RbfName(string name)
        {
            // The description is built from the given name, then the file is parsed without
            // printing; Flag shows whether that worked.
            rbfd = new RbfDescription(name);
            Scan_RBF(false);
        }



        /// <summary>
        /// Walks the whole file chunk by chunk to fill rbfd, optionally printing one line per
        /// chunk; parsing ends only at STOP.
        /// </summary>
        private void Scan_RBF(bool doPrint)
        {
            ushort chunk = 0;
            bool quit = false;
            ushort len, number;
            uint value, cnt, aaddr;
            bool encoded;


            try
            {
                // A missing or locked file throws here and is caught below, leaving Flag at
                // RBF_WRONG_PATH.
                fsRbf = new FileStream(rbfd.RbfPath, FileMode.Open);
                RbfBuf = new byte[fsRbf.Length];
                // A path not ending in ".rbf" is passed to Crypto.LoadEncodedFile, whose result
                // replaces the buffer allocated on the line before.
                encoded = !rbfd.RbfPath.EndsWith(".rbf");
                if (!encoded) fsRbf.Read(RbfBuf, 0, (int)fsRbf.Length);
                else RbfBuf = Crypto.LoadEncodedFile(fsRbf);

                rbfr = new RbfReader(this);
            }
            catch (Exception)
            {
                if (fsRbf != null) fsRbf.Close();
                fsRbf = null;
                Flag = RBF_WRONG_PATH;
                return;
            }

            // The chunk counter restarts at 0 for each scan.
            ChunkCount = 0;
            quit = false;
            while (!quit)
            {
                s.Length = 0;

                // Each case reads the length word and then its payload by a fixed layout; only
                // CHANGE_LOG and the default case use the length to decide how much to read.
                chunk = rbfr.readWord();
                ChunkCount++;

                s.AppendFormat("{0} : ", GetChunkName(chunk));

                switch (chunk)
                {
                    case RBF_START:
                        len = rbfr.readWord();
                        rbfd.RbfMajorVersion = (byte)rbfr.readWord();
                        rbfd.RbfMinorVersion = (byte)rbfr.readWord();
                        s.AppendFormat("Ralvorix Boot Format Version {0}.{1}", rbfd.RbfMajorVersion, rbfd.RbfMinorVersion);
                        break;
                    case RBF_STOP:
                        quit = true;
                        break;
                    case RBF_CONTINUE_MARKER:
                        len = rbfr.readWord();
                        number = (ushort)(rbfr.readLong() & 0xffff);
                        s.Append(string.Format("{0:X}", number).PadLeft(4, '0'));
                        s.Append(" --> " + number);
                        break;
                    case RBF_SETFLASHPAGE:
                        len = rbfr.readWord();
                        number = (ushort)(rbfr.readLong() & 0xffff);
                        s.Append(string.Format("{0:X}", number).PadLeft(4, '0'));
                        break;
                    case RBF_WRITEFLASH:
                        len = rbfr.readWord();
                        // WRITEFLASH payloads are read as exactly 8 longs, matching the 8 the ROM
                        // builder pads to.
                        for (cnt = 0; cnt < 8; cnt++)
                        {
                            value = rbfr.readLong();
                            s.Append(string.Format("{0:X}", value).PadLeft(4, '0'));
                            s.Append(" ");
                        }
                        break;
                    case RBF_WRITE_EEP:
                        len = rbfr.readWord();
                        aaddr = rbfr.readLong();
                        cnt = rbfr.readLong();
                        s.Append(string.Format("{0:X}", aaddr).PadLeft(4, '0'));
                        s.Append(" ");
                        s.Append(string.Format("{0:D}", cnt).PadLeft(2, '0'));
                        s.Append(" ");
                        for (value = 0; value < cnt; value++)
                        {
                            s.Append(string.Format("{0:X}", rbfr.readLong()).PadLeft(2, '0'));
                            s.Append(" ");
                        }
                        break;
                    case RBF_MARK_EES:
                        len = rbfr.readWord();
                        aaddr = rbfr.readLong();
                        cnt = rbfr.readLong();
                        s.Append(string.Format("{0:X}", aaddr).PadLeft(4, '0'));
                        s.Append(" ");
                        s.Append(string.Format("{0:D}", cnt).PadLeft(2, '0'));
                        s.Append(" ");
                        for (value = 0; value < cnt; value++)
                        {
                            s.Append(string.Format("{0:X}", rbfr.readLong()).PadLeft(2, '0'));
                            s.Append(" ");
                        }
                        break;
                    case RBF_READ_EEP:
                        len = rbfr.readWord();
                        aaddr = rbfr.readLong();
                        cnt = rbfr.readLong();
                        s.Append(string.Format("{0:X}", aaddr).PadLeft(4, '0'));
                        s.Append(" ");
                        s.Append(string.Format("{0:D}", cnt).PadLeft(2, '0'));
                        s.Append(" ");
                        break;
                    case RBF_APPL_INFO:
                        len = rbfr.readWord();
                        rbfd.AppMagixNumber = (ushort)(rbfr.readLong() & 0xffff);
                        value = rbfr.readLong();
                        rbfd.AppMajorVersion = (byte)((value >> 8) & 0xff);
                        rbfd.AppMinorVersion = (byte)(value & 0xff);
                        // Only the low 16 bits of the controller long are kept.
                        rbfd.AppController = rbfr.readLong() & 0xffff;
                        rbfd.AppName = rbfr.readString(16);
                        s.Append(string.Format("{0:X}", rbfd.AppMagixNumber).PadLeft(4, '0'));
                        s.Append(" ");
                        // With a string argument the D format has no effect, so the text "2." is
                        // appended as it is.
                        s.AppendFormat("{0:D}", rbfd.AppMajorVersion + ".");
                        s.AppendFormat("{0:D}", rbfd.AppMinorVersion + " ");
                        s.Append(string.Format("{0:X}", rbfd.AppController).PadLeft(4, '0'));
                        s.Append(" ");
                        s.Append("<");
                        s.Append(rbfd.AppName.Substring(0, 16));
                        s.Append("> ");
                        break;
                    case RBF_APPL_SERIALNR:
                        len = rbfr.readWord();
                        rbfd.AppSerialNumber = rbfr.readLong();
                        s.Append(string.Format("{0:D}", rbfd.AppSerialNumber).PadLeft(8, '0'));

                        // A length over 4 means the chunk also carries the upgrade version and
                        // creation time; short chunks hold only the serial number.
                        if (len > 4)
                        {
                            value = rbfr.readLong();
                            rbfd.AppPreMajorVersU = (byte)((value >> 8) & 0xff);
                            rbfd.AppPreMinorVersU = (byte)(value & 0xff);
                            rbfd.RbfCreationTime = rbfr.readString(16);
                            s.Append(" ");
                            s.AppendFormat("{0:D}", rbfd.AppPreMajorVersU + ".");
                            s.AppendFormat("{0:D}", rbfd.AppPreMinorVersU + " ");
                            s.Append("<");
                            s.Append(rbfd.RbfCreationTime.Substring(0, 16));
                            s.Append("> ");
                        }
                        break;
                    case RBF_APPL_PREVERSION:
                        len = rbfr.readWord();
                        value = rbfr.readLong();
                        rbfd.AppPreMajorVersU = (byte)((value >> 8) & 0xff);
                        rbfd.AppPreMinorVersU = (byte)(value & 0xff);
                        value = rbfr.readLong();
                        rbfd.AppPreMajorVersD = (byte)((value >> 8) & 0xff);
                        rbfd.AppPreMinorVersD = (byte)(value & 0xff);
                        s.Append("Upgrade ");
                        s.AppendFormat("{0:D}", rbfd.AppPreMajorVersU + ".");
                        s.AppendFormat("{0:D}", rbfd.AppPreMinorVersU + " ");
                        s.Append(" Downgrade ");
                        s.AppendFormat("{0:D}", rbfd.AppPreMajorVersD + ".");
                        s.AppendFormat("{0:D}", rbfd.AppPreMinorVersD + " ");
                        break;
                    case RBF_APPL_CREAINFO:
                        len = rbfr.readWord();
                        rbfd.AppCreationInfo = rbfr.readString(RBF_APPL_CREAINFO_SIZE);
                        s.Append("<");
                        s.Append(rbfd.AppCreationInfo.Substring(0, RBF_APPL_CREAINFO_SIZE));
                        s.Append("> ");
                        break;
                    case RBF_CHANGE_LOG:
                        len = rbfr.readWord();
                        // The length word is taken as the character count of the log, as
                        // WriteChangeLog writes it.
                        rbfd.AppChangeLog = rbfr.readString(len);
                        s.Append(rbfd.AppChangeLog);
                        break;
                    case RBF_PIC_FLASHSET:
                    case RBF_PIC_FLASHWRITE:
                    case RBF_PIC_FLASHREAD:
                    case RBF_PIC_FLASHSAVE:
                        len = rbfr.readWord();
                        aaddr = rbfr.readLong();
                        s.Append(string.Format("{0:X}", aaddr).PadLeft(8, '0'));
                        // The memory type is masked to 16 bits before it indexes PicFlashNames.
                        value = rbfr.readLong() & 0xffff;
                        s.AppendFormat("{0}", (value < PicFlashNames.Length) ? PicFlashNames[value] : string.Empty);
                        break;
                    case RBF_PIC_FLASHDATA:
                        len = rbfr.readWord();
                        // A FLASHDATA payload is read as 16 longs, each printed as at least four
                        // hex digits.
                        for (cnt = 0; cnt < 16; cnt++)
                        {
                            value = rbfr.readLong() & 0xffff;
                            s.Append(string.Format("{0:X}", value).PadLeft(4, '0'));
                            s.Append(" ");
                        }
                        break;
                    // Unknown chunks are skipped by length, so newer chunk types do not break
                    // reading.
                    default:
                        rbfr.readChunk();
                        break;
                }
                // When doPrint is false, the line is built but not output.
                if (doPrint) Base.InfoLine(s.ToString());
            }

            // The stream is closed but fsRbf is not set to null, so Dispose may close it again.
            fsRbf.Close();
            Flag = RBF_SUCCESS;
        }



        /// <summary>
        /// Chunk numbers 500 to 519 map onto ChunkNames by offset from RBF_START, e.g. 503 gives
        /// index 3, WRITEFLASH; other numbers print as padded digits.
        /// </summary>
        private static string GetChunkName(ushort chunk)
        {
            int ix = chunk - RBF_START;
            if (ix >= 0 && ix < ChunkNames.Length) return ChunkNames[ix];
            // An id outside 500-519, e.g. 600, prints as "600" padded right to 16 characters.
            return chunk.ToString().PadRight(16);
        }

        /// <summary>
        /// Bytes beyond the 96-byte row buffer are dropped silently rather than overflowing.
        /// </summary>
        private void AddFlashByte(byte b)
        {
            if (FlashLen < FlashData.Length) FlashData[FlashLen++] = b;
        }

        /// <summary>
        /// iContAt greater than 0 resumes at that continue marker; 0 runs the whole file. HeadLen
        /// is passed through to every order built.
        /// </summary>
        public void StartBootAction(Connection con, byte HeadLen, int iContAt)
        {
            bool encoded;

            // The connection and header length are held for every order built during this run.
            this.con = con;
            this.HeadLen = HeadLen;
            ManualAbort = false;

            // Starting at 0 means a run that never reads a marker above 0 is reported as
            // successful by StopBootAction.
            ContMarker = 0;
            ContinueAt = iContAt;

            // With an InfoHandler set, a resume is announced with its marker number and a full run
            // as started.
            if (ih != null) if (ContinueAt > 0) ih("BootLoading Continued at ContMarker " + ContinueAt); else ih("BootLoading Started");


            try
            {
                fsRbf = new FileStream(rbfd.RbfPath, FileMode.Open);
                // Files ending in ".rbf" are read raw into this buffer; other names are loaded
                // through Crypto.LoadEncodedFile.
                RbfBuf = new byte[fsRbf.Length];
                // Files ending in .rbf are read raw; any other name, such as the .rbfe written by
                // the builders, is decrypted first.
                encoded = !rbfd.RbfPath.EndsWith(".rbf");
                if (!encoded) fsRbf.Read(RbfBuf, 0, (int)fsRbf.Length);
                else RbfBuf = Crypto.LoadEncodedFile(fsRbf);

                rbfr = new RbfReader(this);
            }
            catch (Exception)
            {
                if (fsRbf != null) fsRbf.Close();
                fsRbf = null;
                Flag = RBF_WRONG_PATH;
                return;
            }

            // Cleared so the first BootAction pass reads chunks; it stays false until a Do method
            // transmits.
            WaitAck = false;

            sTime = DateTime.Now;
            ActionCnt = 0;
            sLoadingAction = DateTime.Now;
            // Returns once the first order has been sent; the rest of the file is driven by the
            // reply handlers.
            BootAction();
        }



        /// <summary>
        /// Also used for aborts; a non-zero ContMarker is reported as an abort, because a finished
        /// file ends with marker 0 right before STOP.
        /// </summary>
        public void StopBootAction()
        {
            // Setting WaitAck ends the BootAction loop that called this method, so no chunk after
            // STOP is read.
            WaitAck = true;

            eTime = DateTime.Now;
            // The connection is dropped here; a reply that arrives after stopping would re-enter
            // BootAction without one.
            con = null;
            if (ih != null) if (ContMarker > 0) ih("BootLoading Aborted at ContMarker " + ContMarker); else ih("BootLoading successful Finished");
            // The data is already in RbfBuf, so closing the stream does not affect the reader.
            fsRbf.Close();
            if (abh != null) abh(RBF_SUCCESS);
        }



        /// <summary>
        /// Records the section number reached so an interrupted upload can be resumed at this
        /// marker.
        /// </summary>
        private void DoSetContMarker()
        {
            ushort len;
            
            // The length word is read and discarded; the payload is the marker number as one long.
            len = rbfr.readWord();
            ContMarker = (int)rbfr.readLong();
        }

        private Order BuildSetFlashPage()
        {
			ushort len;
			uint value;

			// The page number is the low 16 bits of the single payload long, e.g. page 2 from a
			// SETFLASHPAGE written for address 0x80 with page size 64.
			len = rbfr.readWord();
				value = rbfr.readLong() & 0xffff;

            // The order carries one word, the page number.
            Order o = OrderPool.NewOrder(SETFLASHPAGE, HeadLen);
            o.AddWord(value);
            return o;
        }


        private void DoSetFlashPage()
        {
            Order o = BuildSetFlashPage();
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            // The order is returned to the pool right after transmitting; WaitAck then holds
            // BootAction until the acknowledgement arrives.
            WaitAck = true;

        }


        /// <summary>
        /// Only records which EEPROM addresses are user parameters; nothing is sent to the device,
        /// so no acknowledgement is awaited and the loop continues.
        /// </summary>
        private void DoMarkEES()
        {
			uint addr, cnt, i;
            ushort len;
            byte value;

            // Address and count are masked to 16 bits. Bytes past the 4096-entry array are read
            // and dropped, e.g. address 0x0FFE with count 4 marks only 0xFFE and 0xFFF.
            len = rbfr.readWord();
			addr = rbfr.readLong() & 0xffff;
			cnt = rbfr.readLong() & 0xffff;
				for (i = 0; i < cnt; i++) {
					value = (byte)(rbfr.readLong() & 0xff);
					if (addr + i < EEP_Mark.Length) EEP_Mark[addr + i] = value;
				}
        }

        private void DoReadEEP()
        {
			uint addr, cnt;
            ushort len;

            len = rbfr.readWord();
			addr = rbfr.readLong() & 0xffff;
			cnt = rbfr.readLong() & 0xffff;

			// The order carries address and count; the device reply goes to HandleEEP through
			// HandleBootAck.
			Order o = OrderPool.NewOrder(READ_EEP, HeadLen);
            o.AddWord(addr);
            o.AddWord(cnt);
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
        }

        /// <summary>
        /// Sends one EEPROM write; when SaveUserPara is set, each byte whose mark is 0xFF is
        /// replaced by the value previously read from the device, preserving user settings across
        /// the upload.
        /// </summary>
        private void DoWriteEEP()
        {
			uint addr, cnt, i;
            ushort len;
            byte value;

			// The order is allocated before the payload is read, so its words follow the file
			// values in order: address, count, then the bytes.
			Order o = OrderPool.NewOrder(WRITE_EEP, HeadLen);
            len = rbfr.readWord();
			addr = rbfr.readLong() & 0xffff;
			cnt = rbfr.readLong() & 0xffff;
			o.AddWord(addr);
			o.AddWord(cnt);
				for (i = 0; i < cnt; i++) {
					value = (byte)(rbfr.readLong() & 0xff);
					// Bytes beyond the mark array are always written as found in the file.
					if (SaveUserPara && (addr + i < EEP_Mark.Length) && (EEP_Mark[addr + i] == 0xff)) {
						// Example: with EEP_Mark[0x10] = 0xFF and EEP_Save[0x10] = 0x2A, a file
						// byte 0x00 at 0x10 is sent as 0x2A.
						value = EEP_Save[addr + i];
						if (LogSaveUserPara) {
							Base.WriteLine ("SAVED ");
						}
					}
					o.AddByte(value);
				}
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
        }

        private void DoWriteFlash()
        {
            ushort len, word;
			len = rbfr.readWord();


            Order o = OrderPool.NewOrder(WRITEFLASH, HeadLen);
            // Eight words per order, the low 16 bits of each payload long.
            for (int j = 0; j < 8; j++)
            {
                word = (ushort)(rbfr.readLong() & 0xffff);
                o.AddWord(word);
            }
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
        }

        private void DoWriteFlashReady()
        {
            ushort len;
            len = rbfr.readWord();

            // WRITEFLASHREADY has no payload; it follows the last WRITEFLASH of the image.
            Order o = OrderPool.NewOrder(WRITEFLASHREADY, HeadLen);
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;

        }

        private void DoPicEraseAppl()
        {
            ushort len;
            len = rbfr.readWord();

            // ERASE_AP carries no payload and, like other sends, waits for its acknowledgement.
            Order o = OrderPool.NewOrder(ERASE_AP, HeadLen);
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
        }

        /// <summary>
        /// Starts a new row; FlashLen restarts at 0 so following FLASHDATA chunks fill FlashData
        /// from the beginning.
        /// </summary>
        private void DoPicFlashSet()
        {
            ushort len;
            len = rbfr.readWord();
            // The type stored here decides how DoPicFlashData unpacks the following chunks.
            FlashAddr = rbfr.readLong();
            FlashTyp = (ushort)(rbfr.readLong() & 0xffff);
            FlashLen = 0;

        }

        /// <summary>
        /// Unpacks one 16-word data chunk into FlashData depending on the memory type: program rows
        /// keep 3 bytes per word pair, EEPROM rows 2 bytes, constant rows 2 bytes from each of 16
        /// words.
        /// </summary>
        private void DoPicFlashData()
        {
            ushort len, word;
            len = rbfr.readWord();

            switch (FlashTyp)
            {
                case RbfPicMemRow.TYP_PROGRAM:
                    // Program rows: each pair of longs gives three bytes (high and low of the
                    // first, high of the second), so one 16-long chunk adds 24 bytes and four
                    // chunks fill the 96-byte buffer.
                    for (int j = 0; j < 8; j++)
                    {
                        word = (ushort)(rbfr.readLong() & 0xffff);
                        AddFlashByte((byte)((word >> 8) & 0xff));
                        AddFlashByte((byte)(word & 0xff));
                        word = (ushort)(rbfr.readLong() & 0xffff);
                        AddFlashByte((byte)((word >> 8) & 0xff));
                    }
                    break;
                case RbfPicMemRow.TYP_EEPROM:
                    // EEPROM rows: only the first long of each pair is used, giving 16 bytes per
                    // chunk; the second long is read so the reader stays aligned.
                    for (int j = 0; j < 8; j++)
                    {
                        word = (ushort)(rbfr.readLong() & 0xffff);
                        AddFlashByte((byte)((word >> 8) & 0xff));
                        AddFlashByte((byte)(word & 0xff));
                        word = (ushort)(rbfr.readLong() & 0xffff);
                    }
                    break;
                case RbfPicMemRow.TYP_CONFIG:
                    // Configuration rows: every long gives two bytes, 32 bytes per chunk.
                    for (int j = 0; j < 16; j++)
                    {
                        word = (ushort)(rbfr.readLong() & 0xffff);
                        AddFlashByte((byte)((word >> 8) & 0xff));
                        AddFlashByte((byte)(word & 0xff));
                    }
                    break;
            }
        }


        /// <summary>
        /// Copies the row just collected by FLASHDATA into EEP_Mark, indexed from 0 within the row,
        /// so it must follow its own FLASHSET/FLASHDATA run and precede the data row with the same
        /// address.
        /// </summary>
        private void DoPicFlashMark()
        {
            ushort len;
            len = rbfr.readWord();
            // Address and type are replaced by the mask row's own values, which the HEX builder
            // writes equal to the data row's.
            FlashAddr = rbfr.readLong();
            FlashTyp = (ushort)(rbfr.readLong() & 0xffff);
            // Copies FlashLen bytes, so the mask covers as many bytes as its FLASHDATA chunks
            // produced.
            for (int j = 0; j < FlashLen; j++) EEP_Mark[j] = FlashData[j];
        }





        /// <summary>
        /// The order code is WRITE_PM plus the memory type (0 program, 1 EEPROM, 2 constant), e.g.
        /// type 1 gives 0x71, WRITE_EE.
        /// </summary>
        private void DoPicFlashWrite()
        {
            ushort len;
            len = rbfr.readWord();
            FlashAddr = rbfr.readLong();
            FlashTyp = (ushort)(rbfr.readLong() & 0xffff);



            Order o = OrderPool.NewOrder((byte)(WRITE_PM + FlashTyp), HeadLen);
            // Payload: the address long, the type word, the byte count word, then FlashLen bytes
            // of row data.
            o.AddLong(FlashAddr);
            o.AddWord(FlashTyp);
            o.AddWord(FlashLen);
            // Saved bytes are restored only if the preceding read covered this exact row; the
            // sentinel 0xFFFFFFFF means no row is saved.
            if ((FlashAddr == EEP_PIC_Save_Addr) && (FlashAddr != 0xffffffff))
            {
                s.Length = 0;
                // Only positions marked 0xFF are replaced, and each replacement is logged with its
                // offset, file value and saved value.
                for (int j = 0; j < FlashLen; j++) if (SaveUserPara && (EEP_Mark[j] == 0xff))
                    {
                        s.Length = 0;
                        s.Append(string.Format(" SAVE {0:X}: ", j).PadLeft(2, '0'));
                        s.Append(string.Format("{0:X} ", FlashData[j]).PadLeft(2, '0'));
                        s.Append(string.Format("{0:X} ", EEP_Save[j]).PadLeft(2, '0'));
                        Base.WriteLine(s.ToString());
                        FlashData[j] = EEP_Save[j];
                    }
            }
            // The row goes out with exactly the FlashLen bytes collected since the last FLASHSET.
            for (int j = 0; j < FlashLen; j++) o.AddByte(FlashData[j]);
            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
            // Reset after every write so the saved data cannot be reapplied to a later row.
            EEP_PIC_Save_Addr = 0xffffffff;
        }

        /// <summary>
        /// Requests the row back from the device; only EEPROM rows are read, so the request carries
        /// the size of an EEPROM row in bytes.
        /// </summary>
        private void DoPicFlashRead()
        {
            ushort len;
            len = rbfr.readWord();
            FlashAddr = rbfr.readLong();
            FlashTyp = (ushort)(rbfr.readLong() & 0xffff);

            // READ_PM plus the type gives the read code, e.g. type 1 gives READ_EE, whose reply
            // goes to Handle_PIC_EE.
            Order o = OrderPool.NewOrder((byte)(READ_PM + FlashTyp), HeadLen);
            o.AddLong(FlashAddr);
            o.AddWord(FlashTyp);
            o.AddWord(RbfPicMemRow.EE30F_ROW_SIZE * 2);

            con.Transmit(o);
            OrderPool.FreeOrder(o);
            WaitAck = true;
        }

        /// <summary>
        /// Stores the device's EEPROM bytes read back at the given address into EEP_Save, stopping
        /// at the buffer end, so DoWriteEEP can put marked user parameters back.
        /// </summary>
        public void HandleEEP(Order o)
        {
			uint addr, cnt, i;
            // The reply holds the address word at offset 3, the count word at offset 5, and the
            // data bytes from offset 7.
            addr = o.GetWord(3);	// Low Wort	WORD
		cnt = o.GetWord(5);	// Low Wort	WORD
		// The long cast keeps addr + i from wrapping in uint arithmetic before the bounds
		// comparison.
		for (i = 0; i < cnt && (long)addr + i < EEP_Save.Length; i++) {
			EEP_Save[addr + i] = o.GetByte(7 + (int)i);
			}
            // This handler gives the order back to the pool, so HandleBootAck returns without
            // freeing it again.
            OrderPool.FreeOrder(o);
            WaitAck = false;
            // Continues playback with the next chunk now that the saved bytes are stored.
            BootAction();
        }

        /// <summary>
        /// Keeps a dsPIC EEPROM row read back from the device; EEP_PIC_Save_Addr records which row,
        /// and only a following write to that same address restores saved bytes.
        /// </summary>
        public void Handle_PIC_EE(Order o)
        {
			uint addr, typ, len, i;
            // The reply mirrors the read request: address long at offset 4, type word at 8, byte
            // count at 10, and data from 12.
            addr = o.GetLong(4);
			typ = o.GetWord(8);
			len = o.GetWord(10);

			// Only the address is recorded as the key; the type read above is not part of the
			// match in DoPicFlashWrite.
			EEP_PIC_Save_Addr = addr;
			// Bytes are stored from index 0, the offset-within-row indexing that DoPicFlashWrite
			// uses when it restores them.
			for (i = 0; i < len && i < EEP_Save.Length; i++) EEP_Save[i] = o.GetByte(12 + (int)i);

            OrderPool.FreeOrder(o);
            WaitAck = false;
            BootAction();
        }

        /// <summary>
        /// The device echoes the order code with the top bit set, so subtracting 128 recovers it;
        /// an unknown code stops the upload.
        /// </summary>
        public void HandleBootAck(Order o)
        {
            byte chunk;
            // An acknowledgement byte of 0xE7 gives 0xE7 - 128 = 0x67, WRITEFLASH.
            chunk = (byte)(o.GetByte(2) - 128);

            WaitAck = false;
            switch (chunk)
            {
                case SETFLASHPAGE:
                case WRITEFLASH:
                case WRITEFLASHREADY:
                case WRITE_EEP:
                case WRITE_PM:
                case WRITE_EE:
                case WRITE_CM:
                case ERASE_AP:
                    // Write and erase acknowledgements carry nothing to store, so playback simply
                    // continues.
                    BootAction();
                    break;
                // Read replies are routed to handlers that store the returned bytes before
                // continuing, because later write chunks substitute those saved bytes.
                case READ_EEP:
                    HandleEEP(o);
                    return;
                case READ_PM:
                case READ_CM:
                    BootAction();
                    break;
                case READ_EE:
                    Handle_PIC_EE(o);
                    return;
                default:
                    Base.WriteLine("HandleBootAck DEFAULT !!!");
                    StopBootAction();
                    break;
            }

            // Read replies are given back to the pool by HandleEEP or Handle_PIC_EE, all others
            // here, each once.
            OrderPool.FreeOrder(o);
        }


        /// <summary>
        /// Drives the upload as a state machine: reads chunks until one sends an order and sets
        /// WaitAck, then returns; each acknowledgement handler clears WaitAck and calls back in, so
        /// the file is consumed one device round trip at a time.
        /// </summary>
        public void BootAction()
        {
            ushort chunk = 0;
            bool skip = false;

            // Each pass reads one chunk; passes that only record state (marker, marks, row set,
            // row data, mask) leave WaitAck false and go on at once.
            while (!WaitAck)
            {
                // ContinueAt Mode 
                // ---------------
                if (ContinueAt > 0)
                {
                    // Resume mode skips every chunk up to the continue marker whose number equals
                    // ContinueAt; chunks before it are consumed by length only and never sent, so
                    // EEPROM marks and saved reads from earlier sections are not replayed.
                    while (!skip)
                    {
                        // Every chunk other than a continue marker or STOP is consumed whole and
                        // never acted on.
                        chunk = rbfr.readWord();
                        ActionCnt++;
                        switch (chunk)
                        {
                            case RBF_CONTINUE_MARKER:
                                DoSetContMarker();
                                // Once the requested marker is reached, normal reading continues
                                // in this same pass with the chunk that follows it.
                                if (ContMarker == ContinueAt)
                                {
                                    ContinueAt = 0;
                                    skip = true;
                                }
                                break;
                            // Reaching STOP while skipping means the requested marker does not
                            // exist; ManualAbort routes this into the abort path below instead of
                            // running the file from the end.
                            case RBF_STOP:
                                if (ih != null) ih("WARNING! ContMarker " + ContinueAt + " was not found!");
                                ManualAbort = true;
                                skip = true;
                                break;
                            default:
                                // ignore, Skip
                                rbfr.readChunk();
                                break;
                        }

                    }
                }

                // Manual Abort
                // ------------
                if (ManualAbort)
                {
                    // Setting WaitAck first keeps this loop from reading further after
                    // StopBootAction returns.
                    WaitAck = true;
                    if (ih != null) ih("Loading was manual aborted at ContMarker " + ContMarker);
                    StopBootAction();
                    return;
                }

                // Normal Reading the CHUNKS
                // -------------------------
                chunk = rbfr.readWord();
                ActionCnt++;
                // The ActionHandler is called on every fifth chunk read, e.g. at counts 5, 10 and
                // 15; chunks passed over while resuming add to the count without a call.
                if ((ah != null) && (ActionCnt % 5 == 0)) ah(ActionCnt);
                // Refreshed on every chunk so CheckLoading reports the milliseconds since the last
                // activity, usable as a stall timeout.
                sLoadingAction = DateTime.Now;
                // Header and information chunks are consumed without action; chunks that transmit
                // set WaitAck and end the loop until the reply arrives.
                switch (chunk)
                {
                    case RBF_START:
                        rbfr.readChunk();
                        break;
                    case RBF_STOP:
                        // StopBootAction sets WaitAck, which ends this loop after STOP.
                        StopBootAction();
                        break;
                    case RBF_APPL_SERIALNR:
                        rbfr.readChunk();
                        break;
                    case RBF_APPL_PREVERSION:
                        rbfr.readChunk();
                        break;
                    case RBF_APPL_CREAINFO:
                        rbfr.readChunk();
                        break;
                    case RBF_CHANGE_LOG:
                        rbfr.readChunk();
                        break;
                    case RBF_CONTINUE_MARKER:
                        DoSetContMarker();
                        break;
                    case RBF_SETFLASHPAGE:
                        DoSetFlashPage();
                        break;
                    case RBF_WRITEFLASH:
                        DoWriteFlash();
                        break;
                    case RBF_WRITEFLASHREADY:
                        DoWriteFlashReady();
                        break;
                    case RBF_WRITE_EEP:
                        DoWriteEEP();
                        break;
                    case RBF_MARK_EES:
                        DoMarkEES();
                        break;
                    case RBF_READ_EEP:
                        DoReadEEP();
                        break;
                    case RBF_APPL_INFO:
                        rbfr.readChunk();
                        break;
                    case RBF_PIC_FLASHSET:
                        DoPicFlashSet();
                        break;
                    case RBF_PIC_FLASHDATA:
                        DoPicFlashData();
                        break;
                    case RBF_PIC_FLASHWRITE:
                        DoPicFlashWrite();
                        break;
                    case RBF_PIC_FLASHREAD:
                        DoPicFlashRead();
                        break;
                    case RBF_PIC_FLASHSAVE:
                        DoPicFlashMark();
                        break;
                    case RBF_PIC_ERASEAPPL:
                        DoPicEraseAppl();
                        break;
                    default:
                        // Unknown ids are consumed by readChunk so the reader stays in step with
                        // the file.
                        rbfr.readChunk();
                        break;
                }
            }
        }



    }
}
