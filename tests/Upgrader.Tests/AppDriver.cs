using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ralvorix;
using Ralvorix.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Upgrader.Tests
{
    /// <summary>
    /// Runs the program's MainForm the way Program.Main does, in a child process started from this
    /// folder (so Application.StartupPath holds config.xml, rtf/ and rbfe/, and the device
    /// stand-ins get their own settings), and drives it as a user would: a job script runs beside
    /// the message loop and acts on the form through Invoke.
    /// </summary>
    public class AppDriver
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static readonly string Rbfe = Path.Combine(Bin, "rbfe");

        /// <summary>Empties rbfe/ and builds the given dumps into it.</summary>
        public static void FirmwareFolder(params string[] dumps)
        {
            if (Directory.Exists(Rbfe)) Directory.Delete(Rbfe, true);
            Directory.CreateDirectory(Rbfe);
            foreach (string dump in dumps)
            {
                string rbfe = FirmwareFiles.Build(dump);
                File.Copy(rbfe, Path.Combine(Rbfe, Path.GetFileName(rbfe)));
            }
        }

        /// <summary>Runs job script <paramref name="script"/> of JobTests.InApp in a child process.</summary>
        public static void Run(string script, string devices, string dump = "", string drop = "")
        {
            var psi = new ProcessStartInfo("mono", "Upgrader.Tests.exe " + script);
            psi.WorkingDirectory = Bin;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libSiUSBXp.so");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["RALVORIX_DEVICES"] = devices;
            psi.EnvironmentVariables["RALVORIX_DUMP"] = dump;
            psi.EnvironmentVariables["RALVORIX_DROP"] = drop;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                bool ended = p.WaitForExit(180000);
                if (!ended) p.Kill();
                Assert.True(ended && p.ExitCode == 0, script + (ended ? " failed:\n" : " did not end:\n") + output.Result + err.Result);
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            MethodInfo script = typeof(JobTests.InApp).GetMethod(args[0]);
            Exception failure = null;
            Application.EnableVisualStyles();
            MainForm form = new MainForm();
            // runs after MainForm_Load, which the designer code attached first
            form.Load += (s, e) => InfoAtLoad = ((RichTextBox)typeof(MainForm).GetField("rtb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
            form.Shown += (s, e) => new Thread(() =>
            {
                try { script.Invoke(null, new object[] { new AppDriver(form) }); }
                catch (TargetInvocationException ex) { failure = ex.InnerException; }
                catch (Exception ex) { failure = ex; }
                form.BeginInvoke((Action)form.Close);
            }).Start();
            Application.Run(form);
            Console.WriteLine(failure == null ? "PASSED" : "FAILED: " + failure);
            Environment.Exit(failure == null ? 0 : 1);
            return 0;
        }

        public readonly MainForm Form;

        /// <summary>The info text as MainForm_Load left it.</summary>
        public static string InfoAtLoad;

        AppDriver(MainForm form)
        {
            Form = form;
        }

        public T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        /// <summary>A private field of MainForm, read on the UI thread.</summary>
        public T Get<T>(string field)
        {
            FieldInfo fi = typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            return Ui(() => (T)fi.GetValue(Form));
        }

        /// <summary>Calls a private handler of MainForm on the UI thread without waiting (it may open a dialog).</summary>
        public void Post(string method, params object[] args)
        {
            MethodInfo mi = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            Form.BeginInvoke((Action)(() => mi.Invoke(Form, args)));
        }

        public void Click(string handler)
        {
            Post(handler, null, EventArgs.Empty);
        }

        public void ClickCell(int row, int column)
        {
            Post("dgDeviceList_CellClick", null, new DataGridViewCellEventArgs(column, row));
        }

        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Ui(condition))
            {
                if (DateTime.Now > end) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>The program state (PRGSTAT_...), e.g. 3 after a search, 7 after a finished update.</summary>
        public int State
        {
            get { return Get<int>("prgStat"); }
        }

        public void WaitForSearch()
        {
            WaitFor(() => Get<int>("prgStat") == 3 && !Get<bool>("ScanningActive"), "the search to finish");
        }

        public PortList Row(int i)
        {
            return Ui(() => (PortList)Get<BindingSource>("bsPortList")[i]);
        }

        public int Rows
        {
            get { return Ui(() => Get<BindingSource>("bsPortList").Count); }
        }

        public System.Drawing.Color RowColor(int i)
        {
            return Ui(() => Get<DataGridView>("dgv").Rows[i].Cells[0].Style.BackColor);
        }

        /// <summary>The free orders of OrderPool hold one order twice: two users would get it at once.</summary>
        public static bool PoolHoldsAnOrderTwice()
        {
            FieldInfo pool = typeof(OrderPool).GetField("op", BindingFlags.NonPublic | BindingFlags.Static);
            Order[] free = ((Queue<Order>)pool.GetValue(null)).ToArray();
            return free.Distinct().Count() != free.Length;
        }

        /// <summary>Waits for a dialog of type T that the program opened.</summary>
        public T Dialog<T>() where T : Form
        {
            T dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.OfType<T>().FirstOrDefault()) != null && dialog.Visible, typeof(T).Name);
            return dialog;
        }

        /// <summary>A control of a dialog, by its designer name.</summary>
        public static T Control<T>(Form dialog, string name) where T : class
        {
            return (T)dialog.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }
    }
}
