using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sage.ApplicationServices.UI.Desktop;
using Sage.Configuration;
using Sage.UI.AppShell;
using Sage.UI.Desktop;
using Xunit;

namespace tsDesktopTasks.Tests
{
    public class ApplicationTaskTests : DesktopTest
    {
        /// <summary>
        /// Builds one TaskInfo element whose Type is the Types namespace plus the given type, with
        /// ShortName 'Task &lt;id&gt;', the shared test application and TimberlineTaskID
        /// 'T&lt;id&gt;'; more is pasted in as raw extra attributes. For example,
        /// Entry("SingleInstanceTask", "1") gives
        /// Type='Sage.ApplicationServices.UI.Desktop.SingleInstanceTask' ID='1' ShortName='Task 1'
        /// TimberlineTaskID='T1'.
        /// </summary>
        private static string Entry(string type, string id, string more = "")
        {
            return "<TaskInfo Type='" + Types + type + "' ID='" + id + "' ShortName='Task " + id + "' Application='" + App + "' TimberlineTaskID='T" + id + "' " + more + " />";
        }

        /// <summary>
        /// Closes the application by clicking its own Close button through X, as a user would, so
        /// the desktop must notice the end from the application side rather than from a call of its
        /// own.
        /// </summary>
        private void CloseApplication(DesktopWindow desktop, string id)
        {
            Click("Close", "Application - task " + id);
        }

        [Fact]
        public void AnApplicationTaskStartsTheApplicationAndClosingItCompletesTheTask()
        {
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "1"));
            Run(desktop, "1");

            Assert.True(Logged(desktop, "TaskStarted:1"));
            // Each Children line is "pid command line @working folder", so this checks both the
            // arguments passed and that the program runs in the data folder.
            Assert.Contains(Children(), c => c.Contains("accounting/App.exe DESKTOP DESKTOP 1 @" + HostSettings.DataFolder));
            ITaskInstance instance = Assert.Single(desktop.ActiveTaskRegistry.RunningTaskInstances("1"));
            // A started instance must already hold the handle of its application window.
            Assert.NotEqual(IntPtr.Zero, instance.WindowHandle);

            CloseApplication(desktop, "1");
            Assert.True(Logged(desktop, "TaskCompleted:1"));
            // Polled, because the instance can still be registered when the completion line is
            // logged.
            Assert.True(WaitFor(() => desktop.ActiveTaskRegistry.RunningTaskInstances("1").Length == 0));
        }

        [Fact]
        public void RunningAgainBringsTheWindowForwardAndStartsNothing()
        {
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "1"));
            Run(desktop, "1");
            Assert.True(Logged(desktop, "TaskStarted:1"));
            // The desktop takes focus first, so the focus check below shows that the second run
            // brought the application forward rather than finding it already focused.
            Ui(() => desktop.Activate());

            Run(desktop, "1");
            // Two "Run Task 1" lines show that the second run has been handled before anything is
            // checked.
            Assert.True(WaitFor(() => Count(desktop, "Run Task 1") == 2));

            Assert.True(WaitFor(() => XDoTool("getwindowfocus getwindowname") == "Application - task 1"));
            // One Task.Init and one child process mean the second run reused the first instance.
            Assert.Equal(1, Count(desktop, "Task.Init:1"));
            Assert.Single(Children());
        }

        [Fact]
        public void AModalTaskKeepsTheDesktopDisabledUntilItCloses()
        {
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "2", "IsModal='true'"));
            Run(desktop, "2");
            Assert.True(Logged(desktop, "TaskStarted:2"));
            // Read on the UI thread right after the start is logged: a modal task disables the
            // desktop while it runs.
            Assert.False(Ui(() => desktop.Enabled));

            CloseApplication(desktop, "2");
            Assert.True(WaitFor(() => desktop.Enabled));
        }

        [Fact]
        public void TheStartupWaitEndsWhenTheApplicationEndsEarly()
        {
            // /bin/true ends at once without opening a window, and IsModal makes the desktop
            // disable itself while it waits.
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='Task 1' Application='/bin/true' TimberlineTaskID='T1' IsModal='true' />");
            DateTime start = DateTime.Now;
            Run(desktop, "1");

            Assert.True(Logged(desktop, "TaskFailedToStart:1"));
            // The failure must be reported within 15 s of Run, so the wait for the window must
            // stop when the process exits.
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(15));
            // The failed modal start must still leave the desktop enabled again.
            Assert.True(WaitFor(() => desktop.Enabled));
        }

        [Fact]
        public void ASeatCountedTaskIsRefusedByTheSeatCounter()
        {
            // JC is registered by the harness as "Job Cost", and a counter with a key refuses
            // every seat. Task 4's empty abbreviation is refused as well, with a dialog whose
            // title is empty.
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "3", "AppAbbreviation='JC' CacheProcess='true'") + Entry("SingleInstanceTask", "4", "AppAbbreviation=''"));
            Run(desktop, "3");

            Answer("Job Cost", DialogResult.OK);
            Assert.True(Logged(desktop, "TaskFailedToStart:3"));
            Run(desktop, "4");
            Answer("", DialogResult.OK);
            Assert.True(Logged(desktop, "TaskFailedToStart:4"));
            // Neither refused task may have started a process.
            Assert.Empty(Children());
        }

        [Fact]
        public void AModelessWindowDisablesTheDesktopOnlyFromASingleInstanceTask()
        {
            DesktopWindow desktop = Desktop(Entry("ModelessSingleInstanceTask", "4") + Entry("SingleInstanceTask", "1") + Entry("SingleInstanceTask", "2", "IsModal='true'"));
            Run(desktop, "4");
            Assert.True(Logged(desktop, "TaskStarted:4"));
            Click("Open modeless window", "Application - task 4");
            Assert.True(Logged(desktop, "Task.ModelessWindow:4"));
            // A modeless window opened from a ModelessSingleInstanceTask leaves the desktop
            // usable.
            Assert.True(Ui(() => desktop.Enabled));

            Run(desktop, "2");
            Assert.True(Logged(desktop, "TaskStarted:2"));
            Assert.False(Ui(() => desktop.Enabled));
            CloseApplication(desktop, "2");
            Assert.True(WaitFor(() => desktop.Enabled));

            Run(desktop, "1");
            Assert.True(Logged(desktop, "TaskStarted:1"));
            Click("Open modeless window", "Application - task 1");
            Assert.True(Logged(desktop, "Task.ModelessWindow:1"));
            // The same action from a plain SingleInstanceTask disables the desktop.
            Assert.True(WaitFor(() => !desktop.Enabled));
        }

        /// <summary>
        /// Reads, on the UI thread, the row texts of the only ListView in the instance chooser.
        /// </summary>
        private static string[] Choices()
        {
            Form form = Dialog("Select Task Instance");
            return Ui(() => form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        [Fact]
        public void AMultiInstanceTaskOffersANewCopyUpToItsLimit()
        {
            DesktopWindow desktop = Desktop(Entry("MultiInstanceTask", "5", "InstanceLimit='2'"));
            Run(desktop, "5");
            Assert.True(Logged(desktop, "TaskStarted:5"));

            Run(desktop, "5");
            // With one of two allowed instances running, the list shows the running window plus a
            // row for a new copy, and Cancel starts nothing.
            Assert.Equal(new[] { "Application - task 5", "<Open New Instance>" }, Choices());
            Answer("Select Task Instance", DialogResult.Cancel);
            Assert.Single(Children());

            Run(desktop, "5");
            Assert.Equal(2, Choices().Length);
            // OK here leads to a second start, traced by a second TaskStarted line and a second
            // child.
            Answer("Select Task Instance", DialogResult.OK);
            Assert.True(WaitFor(() => Count(desktop, "TaskStarted:5") == 2));
            Assert.Equal(2, Children().Count);

            Run(desktop, "5");
            // At the limit of 2 the new-copy row is gone, and both rows are the running windows.
            Assert.Equal(new[] { "Application - task 5", "Application - task 5" }, Choices());
            Answer("Select Task Instance", DialogResult.Cancel);
        }

        [Fact]
        public void ANoChainTaskStartsTheApplicationWithOperatorAndArguments()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "NoChainTask' ID='8' ShortName='Aging' Application='" + App + "' Arguments='REPORT=AGING' />");
            Run(desktop, "8");

            // A NoChainTask gets the literal NOCHAIN, then the operator and password from
            // HostSettings, then its Arguments value.
            Assert.True(WaitFor(() => Children().Any(c => c.Contains("accounting/App.exe NOCHAIN OP PW REPORT=AGING @" + HostSettings.DataFolder))));
        }

        [Fact]
        public void MacroAndPrintFilesShowTheirIconsAndRunInTsObject()
        {
            File.WriteAllText(Path.Combine(Folder, "a.mac"), "macro");
            File.WriteAllText(Path.Combine(Folder, "b.prn"), "print");
            DesktopWindow desktop = Desktop(
                "<TaskFile Factory='" + Types + "tsObjectTaskFactory' Path='a.mac' />" +
                "<TaskFile Factory='" + Types + "tsObjectTaskFactory' Path='b.prn' />");
            // Tasks keep entry order, so Tasks[0] is a.mac and Tasks[1] is b.prn.
            BaseTask macro = (BaseTask)desktop.Tasks[0];

            Assert.Equal(desktop.ImageManager.IndexOfIcon("Macro"), macro.IconIndex);
            Assert.Equal(desktop.ImageManager.IndexOfIcon("PRNFile"), ((BaseTask)desktop.Tasks[1]).IconIndex);
            Post(() => desktop.Run(macro));
            // The relative Path resolves against the task file's folder, Folder, and tsObject.exe
            // receives that full path followed by the operator and password.
            Assert.True(WaitFor(() => Children().Any(c => c.Contains("accounting/tsObject.exe " + Path.Combine(Folder, "a.mac") + " OP PW @" + HostSettings.DataFolder))));
        }

        [Fact]
        public void CancelAtTheSetupWizardQuestionStartsNothingAndSuppressingSkipsItOnce()
        {
            // With the setup wizard marked as under way, running a task first raises a "Setup
            // Wizard" question.
            HostSettings.SetupWizardUnderWay = true;
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "1") + Entry("SingleInstanceTask", "7", "CallContext='SuppressSetupWarning'"));

            bool returned = false;
            ITask first = Task(desktop, "1");
            // returned shows that Run comes back after the question is cancelled instead of going
            // on to start the task.
            Post(() => { desktop.Run(first); returned = true; });
            Answer("Setup Wizard", DialogResult.Cancel);
            Assert.True(WaitFor(() => returned));
            Assert.Equal(0, Count(desktop, "Task.Init:1") + Count(desktop, "TaskStarted:1"));
            Assert.Empty(Children());

            // Task 7 starts without the question the first time, because its CallContext asks to
            // suppress the warning.
            Run(desktop, "7");
            Assert.True(Logged(desktop, "TaskStarted:7"));
            CloseApplication(desktop, "7");
            Assert.True(Logged(desktop, "TaskCompleted:7"));
            Run(desktop, "7");
            // On the second run the question is back; Answer asserts that the dialog appears,
            // which is the check here.
            Answer("Setup Wizard", DialogResult.Cancel);
        }

        [Fact]
        public void ACallContextReachesTheApplicationOnceInsteadOfTheTaskArguments()
        {
            DesktopWindow desktop = Desktop(Entry("SingleInstanceTask", "6", "TaskArguments='Mode=Setup' CallContext='Job=1001'"));
            // Builds the message type for Task.Init of task 6, as the started application would
            // send it.
            string init = new Sage.Messaging.MessageTypeDescriptor("Task.Init:6").Xml;

            // The first Init reply carries the CallContext, and a later one with another second
            // argument falls back to TaskArguments, so the context is handed out only once.
            Assert.Contains(">Job=1001<", Ui(() => desktop.LocalMessageBoard.SendMessage(init, 4242)));
            Assert.Contains(">Mode=Setup<", Ui(() => desktop.LocalMessageBoard.SendMessage(init, 4243)));
        }
    }
}
