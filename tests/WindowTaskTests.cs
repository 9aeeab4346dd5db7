/*
 * Tests the desktop's window-based tasks: a browser launch, the reports manager, a SQL report
 * prompt, modeless and SDI document windows, and header folders that reload on a broadcast. Each
 * test builds a desktop from TaskInfo or TaskFolder XML, runs a task or sends a message, finds the
 * resulting form by its title and reads its controls, the ActiveTaskRegistry or the log. Document
 * and Inside are shared by several tests to point tasks at a document form and to search nested
 * controls.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sage.Configuration;
using Sage.Messaging;
using Sage.Windows.Forms.CompositeControls;
using Sage.UI.Desktop;
using Xunit;

namespace tsDesktopTasks.Tests
{
    public class WindowTaskTests : DesktopTest
    {
        /// <summary>
        /// Attribute fragment spliced into TaskInfo tags so the window tasks load DocumentForm from
        /// the HostStandIn assembly.
        /// </summary>
        private const string Document = "FormAssembly='HostStandIn' FormType='Sage.UI.Desktop.DocumentForm'";

        /// <summary>
        /// Unlike the hand-built XML elsewhere, the message text comes from
        /// MessageTypeDescriptor.Xml; the argument defaults to null.
        /// </summary>
        private static string Send(Sage.Messaging.Shared.MessageBoard board, string messageId, object argument = null)
        {
            return Ui(() => board.SendMessage(new MessageTypeDescriptor(messageId).Xml, argument));
        }

        private static System.Collections.Generic.IEnumerable<T> Inside<T>(Control control)
        {
            // Yields matching direct children first, then recurses into every child, so a
            // ToolStrip nested inside a panel is still found.
            return control.Controls.OfType<T>().Concat(control.Controls.Cast<Control>().SelectMany(Inside<T>));
        }

        [Fact]
        public void TheWebTaskOpensTheBrowserWithTheEscapedRegistrationName()
        {
            string log = Path.Combine(HostSettings.ProgramRoot, "IExplore.log");
            // The log may hold lines from earlier runs, so only lines past this count are
            // compared, via Skip(before).
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "tsIdeaScopeTask' ID='9' ShortName='Ideas' Process='IExplore.Exe' URL='http://localhost/ideas' IconIndex='0' />");

            // The name should reach the URL escaped: space becomes %20 and the ampersand %26,
            // giving Smith%20%26%20Sons.
            HostSettings.RegistrationName = "Smith & Sons";
            Run(desktop, "9");
            // The log line is checked with WaitFor instead of right away, and the second run waits
            // for a second new line.
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == before + 1));
            // With no registration name the company parameter is expected to be empty.
            HostSettings.RegistrationName = null;
            Run(desktop, "9");
            Assert.True(WaitFor(() => File.ReadAllLines(log).Length == before + 2));

            Assert.Equal(new[] { "http://localhost/ideas?company=Smith%20%26%20Sons", "http://localhost/ideas?company=" }, File.ReadAllLines(log).Skip(before));
        }

        [Fact]
        public void TheReportManagerListsReportsAndEachRefreshIsBroadcast()
        {
            Directory.CreateDirectory(HostSettings.DataFolder);
            // The file name carries the task's Application value, AP, and is written before Run so
            // the list has one report to show.
            File.WriteAllText(Path.Combine(HostSettings.DataFolder, "Reports_AP.xml"), "<Reports><Report Name='Aging' /></Reports>");
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "ReportManagerTask' ID='10' ShortName='Reports' Application='AP' />");
            Run(desktop, "10");

            DataSetupForm form = (DataSetupForm)Dialog("Reports Manager");
            Assert.NotNull(form);
            ToolStrip tools = Ui(() => Inside<ToolStrip>(form).Single());
            // The toolbar must be the only ToolStrip in the form, with exactly these four items in
            // order.
            Assert.Equal(new[] { "Add", "Delete", "Move", "Print" }, Ui(() => tools.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
            TreeView list = Ui(() => Inside<TreeView>(form).Single());
            Assert.Equal(new[] { "Aging" }, Ui(() => list.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            Assert.Contains("Report Detail", Ui(() => Inside<Label>(form).Select(c => c.Text).ToArray()));

            // Item 0 is Add; clicking it appends "Report 2" to the tree and logs a
            // ReportMenuChange broadcast.
            Ui(() => tools.Items[0].PerformClick());
            Assert.True(Logged(desktop, "[BROADCAST] ReportMenuChange"));
            Assert.Equal(new[] { "Aging", "Report 2" }, Ui(() => list.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            Ui(() => form.Close());
        }

        [Fact]
        public void TheSqlReportTaskNeedsAllItsAttributes()
        {
            // Task 12 omits Activity, so it is expected to fail loading while task 11, with all
            // three attributes, loads.
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "SQLReportTask' ID='11' ShortName='SQL'><ExtendedTaskData ReportPath='a' GroupPath='b' Activity='c' /></TaskInfo>" +
                "<TaskInfo Type='" + Types + "SQLReportTask' ID='12' ShortName='SQL'><ExtendedTaskData ReportPath='a' GroupPath='b' /></TaskInfo>");

            Assert.True(Logged(desktop, "Failed to load TaskInfo 12"));
            Run(desktop, "11");
            // The message box draws its text itself; the text is read from its field.
            Form box = Dialog("");
            Assert.Equal("Open a SQL report on print hub", Ui(() => box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box)));
            // Dismisses the prompt so it does not stay open after the test.
            Answer("", DialogResult.OK);
        }

        [Fact]
        public void TheModelessWindowTaskOpensDocumentsAndClosingUnregistersIt()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "tsModelessWindowTask' ID='12' ShortName='Documents' " + Document + " />");
            Run(desktop, "12");
            // A run with no document shows "Document (new)" and registers exactly one running
            // instance.
            DocumentForm first = (DocumentForm)Dialog("Document (new)");
            Assert.Single(desktop.ActiveTaskRegistry.RunningTaskInstances("12"));

            // The position string "150, 120" is expected to become the window's DesktopLocation of
            // (150, 120), and the new window's last control names task 12.
            Ui(() => first.OpenDocument("7", "150, 120"));
            Form second = Dialog("Document 7");
            Assert.Equal(new Point(150, 120), Ui(() => second.DesktopLocation));
            Assert.Contains("Task: 12", Ui(() => second.Controls.Cast<Control>().Select(c => c.Text).ToArray()).Last());

            // Closing the first window unregisters the instance, so the next Run can register a
            // fresh one, awaited through WaitFor.
            Ui(() => first.Close());
            Assert.Empty(desktop.ActiveTaskRegistry.RunningTaskInstances("12"));
            Run(desktop, "12");
            Assert.True(WaitFor(() => desktop.ActiveTaskRegistry.RunningTaskInstances("12").Length == 1));
        }

        [Fact]
        public void OpenDocumentWithoutTaskIdOrPositionOpensAPlainDocument()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "tsModelessWindowTask' ID='12' ShortName='Documents' " + Document + " />");
            // The descriptor carries no TaskID or Position, so the window should fall back to (0,
            // 0) and "Task: (none)".
            Send(desktop.LocalMessageBoard, "ModelessWindow.OpenDocument:12", "<DocumentWindow DocumentID='9' />");

            Form form = Dialog("Document 9");
            Assert.Equal(new Point(0, 0), Ui(() => form.DesktopLocation));
            Assert.Contains("Task: (none)", Ui(() => form.Controls.Cast<Control>().Select(c => c.Text).ToArray()).Last());
        }

        [Fact]
        public void TheContentWindowClosesWithItsMessageAndASeatCountedOneIsRefused()
        {
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "tsSDIWindowTask' ID='13' ShortName='Content' " + Document + " />" +
                "<TaskInfo Type='" + Types + "tsSDIWindowTask' ID='14' ShortName='Counted' AppAbbreviation='JC' " + Document + " />");
            Run(desktop, "13");
            Form content = Dialog("Document (new)");
            Assert.Single(desktop.ActiveTaskRegistry.RunningTaskInstances("13"));

            // Closing the content window should log a ContentWindow.Close message for task 13 and
            // unregister it.
            Ui(() => content.Close());
            Assert.True(Logged(desktop, "ContentWindow.Close:13"));
            Assert.Empty(desktop.ActiveTaskRegistry.RunningTaskInstances("13"));

            // Task 14 differs from task 13 only by AppAbbreviation JC; it shows a "Counted" dialog
            // and never registers an instance.
            Run(desktop, "14");
            Answer("Counted", DialogResult.OK);
            Assert.Empty(desktop.ActiveTaskRegistry.RunningTaskInstances("14"));
        }

        [Fact]
        public void TheHeaderFolderRefreshesOnTheUpperCasedHeaderMessage()
        {
            // F2 has no TaskInfo child, which is the case the load failure below reports.
            DesktopWindow desktop = Desktop(
                "<TaskFolder Type='" + Types + "HeaderSettingTaskFolder' ID='F1' ShortName='Headers'><TaskInfo File='jcmaster.dat' /></TaskFolder>" +
                "<TaskFolder Type='" + Types + "HeaderSettingTaskFolder' ID='F2' ShortName='Empty' />");
            Assert.True(Logged(desktop, "Failed to load TaskFolder F2: Invalid Xml Task Definition"));

            // The lowercase file name does not trigger a reload, while the upper-cased one does.
            Send(desktop.BroadcastMessageBoard, "FileIO.WriteHeader.jcmaster.dat");
            Assert.Equal(0, Count(desktop, "Folder Headers reloaded"));
            Send(desktop.BroadcastMessageBoard, "FileIO.WriteHeader.JCMASTER.DAT");
            Assert.True(Logged(desktop, "Folder Headers reloaded"));
        }
    }
}
