/*
 * Runs each upgrader job inside the real program through AppDriver. Each xUnit method writes
 * firmware files into a fresh temp folder and registers them with AppDriver.FirmwareFolder. It
 * then calls AppDriver.Run with the name of an InApp script, a device description string and,
 * where flash or EEPROM is checked, a dump folder. The InApp scripts drive the main form and its
 * dialogs while it runs. Afterwards the outer method reads the per-serial .mem dumps with Memory.
 * Device strings separate devices with ';' and fields with ','; the last field lists hex
 * address=value EEPROM bytes joined by '/', so 1=14 makes byte 0001 read 14.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ralvorix;
using Ralvorix.IO;
using Ralvorix.RBF;
using Xunit;

namespace Upgrader.Tests
{
    /// <summary>
    /// The jobs of shared/JOBS.md, each run in the program (AppDriver) against the device stand-ins.
    /// </summary>
    [Collection("App")]
    public class JobTests
    {
        const string Avr = "a002";

        /// <summary>
        /// Each call makes a new, uniquely named folder under the system temp path, so jobs never
        /// share firmware or dump files.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ralvorix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The stand-in's memory dump of one device: lines by their first letter.</summary>
        static Dictionary<string, string> Memory(string dump, uint serial, char kind)
        {
            // Keeps only lines whose first character is kind. The key is the second
            // space-separated token, and the value is everything after the space that ends it, so
            // "E 0010 21" gives key "0010" and value "21". A repeated address within one kind
            // makes ToDictionary throw.
            return File.ReadAllLines(Path.Combine(dump, serial + ".mem")).Where(l => l[0] == kind)
                       .ToDictionary(l => l.Split(' ')[1], l => l.Substring(l.IndexOf(' ', 2) + 1));
        }

        /// <summary>The device's flash holds every word of the .rom.</summary>
        static void AssertFlashHolds(string dump, uint serial, string rom)
        {
            Dictionary<string, string> flash = Memory(dump, serial, 'F');
            // Each .rom line holds a six-character address, a space and a four-character word. The
            // word must equal the 'F' dump entry at that address, and an address missing from the
            // dump throws KeyNotFoundException.
            foreach (string line in File.ReadAllLines(rom))
                Assert.Equal(line.Substring(7, 4), flash[line.Substring(0, 6)]);
        }

        /// <summary>An AVR firmware 1.1 with user bytes 0x10, 0x11 marked in the .ees.</summary>
        static string AvrFirmware(string dir)
        {
            string rom = FirmwareFiles.WriteRom(dir, "overloader", 0xa002, 1, 1, 0, 0, 1500);
            // The .eep gives bytes 0x10–0x12 the values 0x31–0x33. The .ees marks 0x10 and 0x11
            // with 0xFF and leaves 0x12 at 0x00, so only 0x10 and 0x11 may keep the device's own
            // value when user settings are saved.
            FirmwareFiles.WriteEep(rom, new Dictionary<int, byte> { { 0x10, 0x31 }, { 0x11, 0x32 }, { 0x12, 0x33 } });
            FirmwareFiles.WriteEes(rom, new Dictionary<int, byte> { { 0x10, 0xFF }, { 0x11, 0xFF }, { 0x12, 0x00 } });
            return rom;
        }

        [Fact]
        public void StartShowsGermanTextsScansFirmwareAndSearches()
        {
            // A firmware 1.1 for magic a002 against a device at 1.0; the Start script expects
            // exactly one scanned firmware and a green row.
            AppDriver.FirmwareFolder(FirmwareFiles.WriteRom(TempDir(), "overloader", 0xa002, 1, 1));
            AppDriver.Run(nameof(InApp.Start), "USB,1001,a002,20,a002,1.0,1=14");
        }

        [Fact]
        public void SearchListsComUsbAndHidDevices()
        {
            string dir = TempDir();
            // Firmware for magics a002, b001 and b011 only. The USB device with b002 has none,
            // which the Search script expects as a white row without an application name.
            AppDriver.FirmwareFolder(FirmwareFiles.WriteRom(dir, "overloader", 0xa002, 1, 1),
                                     FirmwareFiles.WriteRom(dir, "icube", 0xb001, 1, 1),
                                     FirmwareFiles.WriteHex(dir, "cube", 0xb011, 1, 1));
            // The rows come out as COM3, USB0, USB1, HID0, with the two USB devices numbered in
            // the order they are listed here.
            AppDriver.Run(nameof(InApp.Search), "COM3,1003,b001,20,b001,1.0,1=14;USB,1001,a002,20,a002,1.0,1=14;" +
                                                "USB,1004,b002,20,b002,1.0,1=14;HID,1002,b011,40,b011,1.0");
        }

        [Fact]
        public void VersionChoiceFollowsPrerequisiteAndSerialRules()
        {
            string dir = TempDir();
            string v11 = FirmwareFiles.WriteRom(dir, "v11", 0xa002, 1, 1);
            FirmwareFiles.WriteChangeLog(v11, 1, 1, "Neu in 1.1", "New in 1.1");
            // 1.2 carries pre-version 1.1, which makes it unselectable for this 1.0 device in
            // ChooseVersion. Only 1.1 gets a change log.
            string v12 = FirmwareFiles.WriteRom(dir, "v12", 0xa002, 1, 2, 1, 1);
            string v13 = FirmwareFiles.WriteRom(dir, "v13", 0xa002, 1, 3);
            string v09 = FirmwareFiles.WriteRom(dir, "v09", 0xa002, 0, 9);
            // Only 1.1 and 1.2 go through the firmware folder; 1.3 and 0.9 are copied in as built
            // .rbfe files.
            AppDriver.FirmwareFolder(v11, v12);
            // 1.3 is made for this device's serial, 0.9 for another one
            File.Copy(FirmwareFiles.Build(v13, 1001), Path.Combine(AppDriver.Rbfe, "v13.rbfe"));
            File.Copy(FirmwareFiles.Build(v09, 999), Path.Combine(AppDriver.Rbfe, "v09.rbfe"));
            AppDriver.Run(nameof(InApp.ChooseVersion), "USB,1001,a002,20,a002,1.0,1=14");
        }

        [Theory]
        [InlineData("USB", true)]
        [InlineData("COM3", false)]
        public void UpdateAvrFirmware(string link, bool keepUserSettings)
        {
            string dir = TempDir(), dump = TempDir();
            string rom = AvrFirmware(dir);
            AppDriver.FirmwareFolder(rom);
            // The device starts with byte 0001 at 14 and user bytes 0x10–0x12 at 21–23. The link
            // picks the port, and the flag picks the script with or without the SaveUserPara
            // checkbox.
            AppDriver.Run(keepUserSettings ? nameof(InApp.Update) : nameof(InApp.UpdateWithoutUserSettings),
                          link + ",1001,a002,20,a002,1.0,1=14/10=21/11=22/12=23", dump);

            AssertFlashHolds(dump, 1001, rom);
            // Byte 0001 is not in the .eep and keeps 14. The marked bytes 0x10 and 0x11 keep 21
            // and 22 only when user settings are saved; otherwise the file's 31 and 32 land. The
            // unmarked 0x12 always takes 33 from the file.
            Dictionary<string, string> eep = Memory(dump, 1001, 'E');
            Assert.Equal("14", eep["0001"]);
            Assert.Equal(keepUserSettings ? "21" : "31", eep["0010"]);
            Assert.Equal(keepUserSettings ? "22" : "32", eep["0011"]);
            Assert.Equal("33", eep["0012"]);
        }

        [Fact]
        public void SecondUpdateInOneRunOnAnotherLink()
        {
            string dir = TempDir(), dump = TempDir();
            string rom = AvrFirmware(dir);
            AppDriver.FirmwareFolder(rom);
            // The COM3 device 1003 is row 0 and the USB device 1001 is row 1. Both are updated in
            // one program run, and both flash dumps must then match the .rom.
            AppDriver.Run(nameof(InApp.UpdateTwoDevices), "COM3,1003,a002,20,a002,1.0,1=14;USB,1001,a002,20,a002,1.0,1=14", dump);

            AssertFlashHolds(dump, 1003, rom);
            AssertFlashHolds(dump, 1001, rom);
        }

        [Fact]
        public void UpdateDsPicFirmwareOverHid()
        {
            string dir = TempDir(), dump = TempDir();
            // The words 0x1111, 0x2222 and 0x3333 are given at indices 0–2. The .ees marks bytes 2
            // and 3, which cover word 1.
            string hex = FirmwareFiles.WriteHex(dir, "cube", 0xb011, 1, 1, 0, 0,
                                                new Dictionary<int, ushort> { { 0, 0x1111 }, { 1, 0x2222 }, { 2, 0x3333 } });
            FirmwareFiles.WriteEes(hex, new Dictionary<int, byte> { { 2, 0xFF }, { 3, 0xFF } });
            AppDriver.FirmwareFolder(hex);
            AppDriver.Run(nameof(InApp.Update), "HID,1002,b011,40,b011,1.0", dump);

            // The same .hex is parsed again with a bare BootFormat to get the program rows it
            // sends. Only rows with m_Typ 0 that are not empty are compared.
            BootFormat bf = new BootFormat(null, null, null);
            bf.ScanFile(hex);
            Dictionary<string, string> rows = Memory(dump, 1002, 'P');
            foreach (RbfPicMemRow row in bf.MemRows.Cast<RbfPicMemRow>().Where(r => r.m_Typ == 0 && !r.isEmpty()))
            {
                // The row's 64 entries are read as 32 pairs, and each pair gives three dump bytes:
                // the high and low byte of the first entry, then the high byte of the second. For
                // example, entries 0x1234 and 0x5600 give "12 34 56". The dump key is the row
                // address in six hex digits.
                string bytes = string.Join(" ", Enumerable.Range(0, 32).Select(k =>
                    string.Format("{0:X2} {1:X2} {2:X2}", row.m_Data[2 * k] >> 8, row.m_Data[2 * k] & 0xFF, row.m_Data[2 * k + 1] >> 8)));
                Assert.Equal(bytes, rows[row.m_Address.ToString("X6")]);
            }
            // 'D' lines hold the device's data EEPROM bytes, keyed by four hex digits.
            Dictionary<string, string> eep = Memory(dump, 1002, 'D');
            // word 0 from the file, word 1 marked: the device's erased bytes stay
            Assert.Equal(new[] { "11", "11", "FF", "FF", "33", "33" }, Enumerable.Range(0, 6).Select(i => eep[i.ToString("X4")]));
        }

        [Fact]
        public void InterruptedUpdateResumesAtContinueMarker()
        {
            string dir = TempDir(), dump = TempDir();
            string rom = AvrFirmware(dir);
            AppDriver.FirmwareFolder(rom);
            // write order 12 is the first WRITEFLASH of page 1, behind continue marker 1
            AppDriver.Run(nameof(InApp.UpdateResumed), "USB,1001,a002,20,a002,1.0,1=14", dump, "12");

            // After the resumed transfer, the whole .rom must be in flash, and byte 0001, absent
            // from the .eep, must still hold 14.
            AssertFlashHolds(dump, 1001, rom);
            Assert.Equal("14", Memory(dump, 1001, 'E')["0001"]);
        }

        [Fact]
        public void LapCounterWithoutApplicationCountsAsEmpty()
        {
            AppDriver.FirmwareFolder(FirmwareFiles.WriteRom(TempDir(), "lapcounter", 0xd014, 1, 1));
            // Device 1005 has byte 0001 at 14 and device 1006 has it at 0. The LapCounter script
            // expects 1006 to show no valid version, yet still be green.
            AppDriver.Run(nameof(InApp.LapCounter), "USB,1005,d014,20,d014,1.0,1=14;USB,1006,d014,20,d014,1.0,1=0");
        }

        [Fact]
        public void LanguageSwitchesBetweenEnglishAndGerman()
        {
            string dir = TempDir();
            string rom = FirmwareFiles.WriteRom(dir, "overloader", 0xa002, 1, 1);
            FirmwareFiles.WriteChangeLog(rom, 1, 1, "Neu in 1.1", "New in 1.1");
            AppDriver.FirmwareFolder(rom);
            AppDriver.Run(nameof(InApp.Language), "USB,1001,a002,20,a002,1.0,1=14");
        }

        [Fact]
        public void HiddenSpotShowsExpertParameters()
        {
            // No firmware is registered; the script only checks the form's layout.
            AppDriver.FirmwareFolder();
            AppDriver.Run(nameof(InApp.ExpertParameters), "USB,1001,a002,20,a002,1.0,1=14");
        }

        [Fact]
        public void DeviceChangeRescansOnceNoDialogIsOpen()
        {
            AppDriver.FirmwareFolder(FirmwareFiles.WriteRom(TempDir(), "overloader", 0xa002, 1, 1));
            // The DeviceChange script rewrites RALVORIX_DEVICES to add device 1007 before it sends
            // a device-change message.
            AppDriver.Run(nameof(InApp.DeviceChange), "USB,1001,a002,20,a002,1.0,1=14");
        }

        /// <summary>The job scripts, run inside the program by AppDriver.Main.</summary>
        public static class InApp
        {
            /// <summary>
            /// Checks the German default texts, the welcome text logged at load and exactly one
            /// scanned firmware. After the search, row 0 must be green and the log must end the
            /// search in German.
            /// </summary>
            public static void Start(AppDriver app)
            {
                Assert.Equal("Ralvorix Geräte automatisch suchen", app.Ui(() => app.Get<Button>("buttonSearch").Text));
                Assert.Equal("Anwendereinstellungen sichern", app.Ui(() => app.Get<CheckBox>("SaveUserPara").Text));
                Assert.Contains("Willkommen", AppDriver.InfoAtLoad);
                Assert.Single(RbfManager.RbfFiles);
                app.WaitForSearch();
                Assert.Equal(Color.LightGreen, app.RowColor(0));
                Assert.Contains("Suche beendet", app.Ui(() => app.Get<RichTextBox>("rtb").Text));
            }

            public static void Search(AppDriver app)
            {
                app.WaitForSearch();
                // Rows 0, 1 and 3 have a matching 1.1 firmware; row 2 has none.
                Assert.Equal(new[] { "COM3", "USB0", "USB1", "HID0" }, Enumerable.Range(0, app.Rows).Select(i => app.Row(i).PortName));
                foreach (int i in new[] { 0, 1, 3 })
                {
                    PortList pl = app.Row(i);
                    Assert.Equal(Color.LightGreen, app.RowColor(i));
                    // AppName must be the device list's name for the magic of the row's firmware.
                    Assert.Equal(RalvorixDeviceList.GetRalvorixDevice(pl.rbfDescription.AppMagixNumber).DevAppName, pl.AppName);
                    Assert.Equal("1.0", pl.Version);
                    Assert.Equal("1.1", pl.NewVersion);
                    Assert.NotNull(pl.PicPath);
                    Assert.NotNull(pl.ActionIcon);
                    Assert.Contains("von 1.0 auf 1.1", pl.Action);
                }
                Assert.Equal(Color.White, app.RowColor(2));
                Assert.Null(app.Row(2).AppName);
            }

            public static void ChooseVersion(AppDriver app)
            {
                app.WaitForSearch();
                // Before the dialog opens, the row already offers 1.3, the newest version it may
                // take, which was built for serial 1001.
                Assert.Equal("1.3", app.Row(0).NewVersion);
                // Column 4 opens the version dialog; column 6 starts the update, as in RunUpdate.
                app.ClickCell(0, 4);
                VersionSelectionBox vsb = app.Dialog<VersionSelectionBox>();
                BindingSource list = AppDriver.Control<BindingSource>(vsb, "bsRbfList");
                Button next = AppDriver.Control<Button>(vsb, "buttonContinue");
                DataGridView grid = AppDriver.Control<DataGridView>(vsb, "dgvRbfList");
                Func<int, Color> color = r => grid.Rows[r].Cells[0].Style.BackColor;
                // dgvRbfList_CellClick is private, so select calls it by reflection with a null
                // sender and row r, as a click in column 0 would.
                Action<int> select = r => typeof(VersionSelectionBox).GetMethod("dgvRbfList_CellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                                                                     .Invoke(vsb, new object[] { null, new DataGridViewCellEventArgs(0, r) });

                // newest first; 0.9 is made for another serial and is not offered
                Assert.Equal(new[] { "1.3", "1.2", "1.1" }, app.Ui(() => list.Cast<RbfDescription>().Select(d => d.strAppVersion).ToArray()));
                Assert.True(app.Ui(() => next.Enabled));
                // The preselected row 0 (1.3) is colored MediumVioletRed.
                Assert.Equal(Color.MediumVioletRed, app.Ui(() => color(0)));
                // a click on the header (row -1) keeps the choice
                Assert.True(app.Ui(() => { select(-1); return next.Enabled; }));
                // 1.2 needs 1.1 on the device
                Assert.False(app.Ui(() => { select(1); return next.Enabled; }));
                // LightSlateGray marks a row whose prerequisite the device lacks, and Continue
                // stays disabled.
                Assert.Equal(Color.LightSlateGray, app.Ui(() => color(1)));
                Assert.True(app.Ui(() => { select(2); return next.Enabled; }));
                Assert.Equal("Neu in 1.1", app.Ui(() => AppDriver.Control<RichTextBox>(vsb, "rtbChangeLog").Text));
                app.Ui(() => { next.PerformClick(); return 0; });
                // Continue closes the dialog, and the row then shows the chosen 1.1 instead of
                // 1.3.
                app.WaitFor(() => app.Row(0).NewVersion == "1.1", "the chosen version in the row");
            }

            /// <summary>
            /// Updates one row and waits for the update to finish. It wraps BootFormat's private
            /// ActionHandler field ah so that every loader report also records the highest progress
            /// bar value and whether the order pool held an order twice. It then clicks column 6,
            /// confirms the InfoBox and polls until State is 7, the row shows 1.1 and doStartDevice
            /// is false, with a limit of 120.
            /// </summary>
            static void RunUpdate(AppDriver app, bool resumed, int row = 0)
            {
                // The bar is read each time the loader reports progress: a short upload ends between two polls.
                // The order pool is looked at there too, on the loader's thread.
                int progress = 0;
                bool twice = false;
                BootFormat bf = app.Get<BootFormat>("bf");
                FieldInfo ah = typeof(BootFormat).GetField("ah", BindingFlags.NonPublic | BindingFlags.Instance);
                BootFormat.ActionHandler report = (BootFormat.ActionHandler)ah.GetValue(bf);
                ah.SetValue(bf, (BootFormat.ActionHandler)(act =>
                {
                    // The wrapper calls the original handler first, so the program still sees
                    // every report.
                    report(act);
                    progress = Math.Max(progress, app.Get<ProgressBar>("pbAction").Value);
                    twice |= AppDriver.PoolHoldsAnOrderTwice();
                }));
                app.ClickCell(row, 6);
                InfoBox box = app.Dialog<InfoBox>();
                // The InfoBox's action label must name the installed version 1.0.
                Assert.Contains("1.0", app.Ui(() => AppDriver.Control<Label>(box, "lbAction").Text));
                app.Ui(() => { AppDriver.Control<Button>(box, "buttonContinue").PerformClick(); return 0; });

                bool continued = false;
                app.WaitFor(() =>
                {
                    // State 9 must appear during a resumed update and never otherwise. continued
                    // latches it, because it may last only between two polls.
                    continued |= app.State == 9;
                    return app.State == 7 && app.Row(row).Version == "1.1" && !app.Get<bool>("doStartDevice");
                }, "the update to finish", 120);
                // Putting the original handler back matters for UpdateTwoDevices, which calls
                // RunUpdate again on the same BootFormat; otherwise the second call would wrap the
                // first wrapper.
                ah.SetValue(bf, report);
                Assert.True(progress > 0, "the progress bar never moved");
                Assert.Equal(resumed, continued);
                Assert.Equal(1, app.Row(row).UpdateMode);
                Assert.Contains("fertig", app.Ui(() => app.Get<RichTextBox>("rtb").Text));
                Assert.False(twice, "an answer went back to the order pool twice");
            }

            public static void Update(AppDriver app)
            {
                app.WaitForSearch();
                RunUpdate(app, false);
            }

            public static void UpdateWithoutUserSettings(AppDriver app)
            {
                // SaveUserPara is cleared before the search and update, so the marked user bytes
                // take the file's values.
                app.Ui(() => app.Get<CheckBox>("SaveUserPara").Checked = false);
                app.WaitForSearch();
                RunUpdate(app, false);
            }

            public static void UpdateResumed(AppDriver app)
            {
                app.WaitForSearch();
                // Runs like Update, except that RunUpdate must see State 9. The break itself comes
                // from the "12" that the outer method passed to AppDriver.Run.
                RunUpdate(app, true);
            }

            public static void UpdateTwoDevices(AppDriver app)
            {
                app.WaitForSearch();
                RunUpdate(app, false, 0);
                // a cancelled version dialog of the other row closes the link of the row updated first
                app.ClickCell(1, 4);
                VersionSelectionBox vsb = app.Dialog<VersionSelectionBox>();
                app.Ui(() => { AppDriver.Control<Button>(vsb, "buttonBreak").PerformClick(); return 0; });
                // LockDeviceChange is true while a dialog is open. Once it is false, the dialog's
                // ShowDialog has returned.
                app.WaitFor(() => !app.Get<bool>("LockDeviceChange"), "the dialog to close");
                Assert.Null(app.Row(0).con);
                RunUpdate(app, false, 1);
            }

            public static void LapCounter(AppDriver app)
            {
                app.WaitForSearch();
                Assert.Equal("1.0", app.Row(0).Version);
                // A device whose byte 0001 is 0 shows no valid version, but its row is still
                // green, like the device at 1.0.
                Assert.Equal("keine gültige Version", app.Row(1).Version);
                Assert.Equal(Color.LightGreen, app.RowColor(1));
            }

            public static void Language(AppDriver app)
            {
                app.WaitForSearch();
                // Click invokes the form's handler by its name, here the English language button.
                app.Click("buttonEN_Click");
                app.WaitFor(() => app.Get<Button>("buttonSearch").Text == "Search Ralvorix devices automatically", "English texts");
                Assert.Equal("Keep user settings", app.Ui(() => app.Get<CheckBox>("SaveUserPara").Text));
                Assert.Equal("Device", app.Ui(() => app.Get<DataGridViewTextBoxColumn>("AppName").HeaderText));
                Assert.Contains("Search finished", app.Ui(() => app.Get<RichTextBox>("rtb").Text));
                // The version dialog's change log follows the chosen language too.
                app.ClickCell(0, 4);
                VersionSelectionBox vsb = app.Dialog<VersionSelectionBox>();
                Assert.Equal("New in 1.1", app.Ui(() => AppDriver.Control<RichTextBox>(vsb, "rtbChangeLog").Text));
                app.Ui(() => { AppDriver.Control<Button>(vsb, "buttonBreak").PerformClick(); return 0; });
                // ShowDialog has returned: a close of the main form inside its loop would be lost
                app.WaitFor(() => !app.Get<bool>("LockDeviceChange"), "the dialog to close");
                app.Click("buttonDE_Click");
                app.WaitFor(() => app.Get<Button>("buttonSearch").Text == "Ralvorix Geräte automatisch suchen", "German texts");
                Assert.Equal("Gerät", app.Ui(() => app.Get<DataGridViewTextBoxColumn>("AppName").HeaderText));
                Assert.Contains("Suche beendet", app.Ui(() => app.Get<RichTextBox>("rtb").Text));
            }

            public static void ExpertParameters(AppDriver app)
            {
                Button search = app.Get<Button>("buttonSearch");
                GroupBox param = app.Get<GroupBox>("bpParam");
                // the tall search button covers the parameter box until the hidden spot is clicked
                // (the designer's 53 pixels, which the form's font scaling may have changed)
                Assert.True(app.Ui(() => search.Bottom > param.Top));
                // Clicking the hidden spot must shrink the search button to 53 and show the
                // parameter box with its three checkboxes.
                app.Click("SectrectKey1_Click");
                app.WaitFor(() => search.Height == 53, "the search button to shrink");
                Assert.True(app.Ui(() => param.Visible && new[] { "SaveUserPara", "AutoContinue", "AutoStart" }.All(c => app.Get<CheckBox>(c).Visible)));
            }

            public static void DeviceChange(AppDriver app)
            {
                app.WaitForSearch();
                // The next scan will find a second device, 1007, alongside 1001.
                Environment.SetEnvironmentVariable("RALVORIX_DEVICES", "USB,1001,a002,20,a002,1.0,1=14;USB,1007,a002,20,a002,1.0,1=14");
                app.ClickCell(0, 4);
                VersionSelectionBox vsb = app.Dialog<VersionSelectionBox>();
                MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // 0x0219 is the Win32 WM_DEVICECHANGE message. WndProc is protected, so it is
                // invoked by reflection on the UI thread while the version dialog is open.
                app.Ui(() => wndProc.Invoke(app.Form, new object[] { Message.Create(app.Form.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero) }));
                System.Threading.Thread.Sleep(2500);
                // After 2.5 seconds there must still be one row, because no rescan runs while the
                // dialog is open.
                Assert.Equal(1, app.Rows);
                // Cancelling the dialog lets the rescan run, and the rescan adds the second row.
                app.Ui(() => { AppDriver.Control<Button>(vsb, "buttonBreak").PerformClick(); return 0; });
                app.WaitFor(() => app.Rows == 2, "the rescan");
                app.WaitForSearch();
                Assert.Equal(Color.LightGreen, app.RowColor(1));
            }
        }
    }
}
