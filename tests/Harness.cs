/*
 * Gives every desktop test one shared STA thread that runs a message loop, reached through Ui,
 * which waits, and Post, which does not. Each test instance gets fresh HostSettings and its own
 * temporary folder, and opens desktops on task files that it writes there. Tests observe the
 * desktop through its log lines, open forms, child processes read from /proc and X windows found
 * with xdotool. Dispose kills the children, closes every form and deletes the folder. The
 * collection runs without parallelism because the UI thread, the HostSettings statics and the X
 * display are shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Sage.Configuration;
using Sage.UI.AppShell;
using Sage.UI.Desktop;
using Xunit;

namespace tsDesktopTasks.Tests
{
    [CollectionDefinition("Desktop", DisableParallelization = true)]
    public class DesktopCollection
    {
    }

    /// <summary>
    /// Runs the desktop stand-in on one UI thread for all tests, with fresh settings and data
    /// folder for each test, and ends what a test started.
    /// </summary>
    [Collection("Desktop")]
    public abstract class DesktopTest : IDisposable
    {
        public const string Types = "Sage.ApplicationServices.UI.Desktop.";
        public const string App = "tspath://accounting/App.exe";
        /// <summary>
        /// A control whose handle was created on the UI thread, so Invoke and BeginInvoke on it run
        /// their delegates on that thread.
        /// </summary>
        private static Control _ui;
        private readonly List<DesktopWindow> _desktops = new List<DesktopWindow>();
        /// <summary>
        /// A GUID in the name gives each test instance a folder of its own.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));

        static DesktopTest()
        {
            // The UI thread must not touch this class's statics while this constructor waits.
            ManualResetEvent ready = new ManualResetEvent(false);
            Control ui = null;
            Thread thread = new Thread(() =>
            {
                ui = new Control();
                // Reading Handle creates the window handle on this thread before ready is set, so
                // that Invoke can reach this thread.
                IntPtr handle = ui.Handle;
                ready.Set();
                // A loop with no form runs until the process ends; IsBackground lets the process
                // exit while the loop is still running.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            // Assigned on the constructing thread only after the UI thread has signalled.
            _ui = ui;
        }

        protected DesktopTest()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "tsDesktopTasks.sln"))) root = Path.GetDirectoryName(root);
            // ProgramRoot is the build folder beside the solution, found by walking up from the
            // test binaries.
            HostSettings.ProgramRoot = Path.Combine(root, "build");
            HostSettings.DataFolder = Path.Combine(Folder, "data");
            HostSettings.OperatorId = "OP";
            HostSettings.OperatorPassword = "PW";
            HostSettings.RegistrationName = null;
            HostSettings.SetupWizardUnderWay = false;
            HostSettings.InstalledApps.Clear();
            // JC registered as "Job Cost" is what the seat-count tests see as an installed
            // application.
            HostSettings.InstalledApps.Add(new HostSettings.InstalledApp { Abbreviation = "JC", DisplayName = "Job Cost", Process = "tspath://accounting/JobCost.exe" });
            Directory.CreateDirectory(Folder);
            // Prepends the build folder to PATH so that programs started by bare name are found
            // there first; the StartsWith check keeps PATH from growing with each test.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(HostSettings.ProgramRoot))
            {
                Environment.SetEnvironmentVariable("PATH", HostSettings.ProgramRoot + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        public static T Ui<T>(Func<T> call)
        {
            // Blocks until the call has run on the UI thread; an exception thrown there is
            // rethrown here by Control.Invoke.
            return (T)_ui.Invoke(call);
        }

        public static void Ui(Action call)
        {
            _ui.Invoke(call);
        }

        /// <summary>Runs the call on the UI thread without waiting, for calls that show a dialog.</summary>
        public static void Post(Action call)
        {
            _ui.BeginInvoke(call);
        }

        /// <summary>
        /// Evaluates the condition on the UI thread every 100 ms and returns false, without
        /// throwing, once the deadline has passed; the default deadline is 20 s.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!Ui(condition))
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Opens the desktop on a task file holding these entries.</summary>
        protected DesktopWindow Desktop(string entries)
        {
            // Naming by _desktops.Count gives each desktop in a test its own file, such as
            // tasks0.xml and then tasks1.xml.
            string file = Path.Combine(Folder, "tasks" + _desktops.Count + ".xml");
            File.WriteAllText(file, "<Tasks>" + entries + "</Tasks>");
            return OpenDesktop(file);
        }

        protected DesktopWindow OpenDesktop(string file)
        {
            DesktopWindow desktop = Ui(() => { DesktopWindow d = new DesktopWindow(file); d.Show(); return d; });
            _desktops.Add(desktop);
            return desktop;
        }

        protected static ITask Task(DesktopWindow desktop, string id)
        {
            // Single throws when no task, or more than one, has this ID.
            return Ui(() => desktop.Tasks.Single(t => t.ID == id));
        }

        protected static void Run(DesktopWindow desktop, string id)
        {
            ITask task = Task(desktop, id);
            // Posted rather than invoked, because Run can show a modal dialog that would block
            // Invoke until it is answered.
            Post(() => desktop.Run(task));
        }

        protected static bool Logged(DesktopWindow desktop, string line)
        {
            // Matches by substring and waits up to 20 s.
            return WaitFor(() => desktop.LogLines.Any(l => l.Contains(line)));
        }

        protected static int Count(DesktopWindow desktop, string line)
        {
            // A snapshot count that does not wait.
            return Ui(() => desktop.LogLines.Count(l => l.Contains(line)));
        }

        /// <summary>The open form with this title, waiting for it to appear.</summary>
        protected static Form Dialog(string title)
        {
            Form form = null;
            // form is set inside the condition, so the match found is returned, or null after the
            // 20 s wait.
            WaitFor(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title)) != null);
            return form;
        }

        protected static void Answer(string title, DialogResult result)
        {
            Form form = Dialog(title);
            Assert.NotNull(form);
            // Setting DialogResult and closing on the UI thread ends the dialog with that result.
            Ui(() => { form.DialogResult = result; form.Close(); });
        }

        /// <summary>The command lines of the programs that this test host started and that still run.</summary>
        protected static List<string> Children()
        {
            string self = Process.GetCurrentProcess().Id.ToString();
            List<string> result = new List<string>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // The text after ") " begins with the state and then the parent pid, so index
                    // 1 is the parent. For example, "123 (App.exe) S 456" gives "456". Only direct
                    // children of this process count.
                    if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] != self) continue;
                    byte[] cwd = new byte[4096];
                    // readlink does not end the buffer with a NUL, so the returned length bounds
                    // the decode; a failure of -1 becomes an empty folder.
                    int length = readlink(Path.Combine(dir, "cwd"), cwd, cwd.Length);
                    // cmdline separates arguments with NUL, which is turned into spaces; each line
                    // reads "pid command line @working folder".
                    result.Add(Path.GetFileName(dir) + " " + File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Trim() + " @" + System.Text.Encoding.UTF8.GetString(cwd, 0, Math.Max(length, 0)));
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>Clicks the X window of that name, as a user would (xdotool).</summary>
        protected static void Click(string windowName, string topLevelName)
        {
            // ^ and $ make the name match exactly; this waits until the target window exists.
            Assert.True(WaitFor(() => XDoTool("search --name \"^" + windowName + "$\"") != "", 20000), windowName);
            string top = XDoTool("search --name \"^" + topLevelName + "$\"").Split('\n')[0];
            // The top-level window is raised first so that the click lands on it, at 5,5 inside
            // the first matching window.
            XDoTool("windowraise " + top);
            string id = XDoTool("search --name \"^" + windowName + "$\"").Split('\n')[0];
            XDoTool("mousemove --window " + id + " 5 5 click 1");
        }

        protected static string XDoTool(string arguments)
        {
            // Returns xdotool's trimmed output, which is empty when a search finds nothing.
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            foreach (string child in Children())
            {
                // The pid is the first field of each Children line; errors are ignored because the
                // process may already have exited.
                try { Process.GetProcessById(int.Parse(child.Split(' ')[0])).Kill(); } catch (Exception) { }
            }
            WaitFor(() => Children().Count == 0, 5000);
            Thread.Sleep(500);
            // The list is copied on the UI thread before closing, because closing a form changes
            // OpenForms.
            foreach (Form form in Ui(() => Application.OpenForms.Cast<Form>().ToList()))
            {
                Ui(() => form.Close());
            }
            Thread.Sleep(300);
            // Deletion errors are ignored.
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
