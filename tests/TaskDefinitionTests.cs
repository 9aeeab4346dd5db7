/*
 * Checks that task definitions survive a save and reload, and that an entry that fails to load is
 * logged while the others still load. The round trip compares the XML that tasks write before and
 * after the desktop closes and reopens from its saved file. It then runs reloaded tasks to show
 * that they still behave.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Sage.Configuration;
using Sage.ApplicationServices.UI.Desktop;
using Sage.UI.AppShell;
using Sage.UI.Desktop;
using Xunit;

namespace tsDesktopTasks.Tests
{
    public class TaskDefinitionTests : DesktopTest
    {
        private static string Written(ITask task)
        {
            // Serializes the task on the UI thread into a fresh document, so comparing the strings
            // compares every written attribute.
            return Ui(() => ((BaseTask)task).WriteDefinition(new XmlDocument()).OuterXml);
        }

        [Fact]
        public void ClosingTheDesktopSavesDefinitionsThatLoadBackAsTheSameTasks()
        {
            File.WriteAllText(Path.Combine(Folder, "a.mac"), "macro");
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='Entry' Application='" + App + "' TimberlineTaskID='JC_ENTRY' TaskArguments='A=1' CacheProcess='true' />" +
                "<TaskInfo Type='" + Types + "MultiInstanceTask' ID='5' ShortName='Invoices' Application='" + App + "' TimberlineTaskID='AP_INV' InstanceLimit='2' IsModal='true' />" +
                "<TaskInfo Type='" + Types + "tsIdeaScopeTask' ID='9' ShortName='Ideas' Process='IExplore.Exe' URL='http://localhost/ideas' IconIndex='0' />" +
                "<TaskInfo Type='" + Types + "tsSDIWindowTask' ID='14' ShortName='Counted' AppAbbreviation='JC' FormAssembly='HostStandIn' FormType='Sage.UI.Desktop.DocumentForm' />" +
                "<TaskFile Factory='" + Types + "tsObjectTaskFactory' Path='a.mac' />" +
                "<TaskFolder Type='" + Types + "HeaderSettingTaskFolder' ID='F1' ShortName='Headers'><TaskInfo File='jc.dat' /></TaskFolder>");
            // Tasks keep entry order without the folder, so Tasks[4] is the a.mac file task.
            string before = Written(Task(desktop, "1")) + Written(Task(desktop, "5")) + Written(desktop.Tasks[4]);
            // Closing the desktop writes its definitions to SavedTasksFile, which is reopened
            // next.
            Ui(() => desktop.Close());

            DesktopWindow reloaded = OpenDesktop(DesktopWindow.SavedTasksFile);

            Assert.Equal(0, Count(reloaded, "Failed to load"));
            Assert.Equal(before, Written(Task(reloaded, "1")) + Written(Task(reloaded, "5")) + Written(reloaded.Tasks[4]));
            // The entry gave no AppAbbreviation, and none appears after the reload.
            Assert.Null(((SingleInstanceTask)Task(reloaded, "1")).AppAbbreviation);
            Assert.Equal(2, ((MultiInstanceTask)Task(reloaded, "5")).InstanceLimit);
            Assert.True(((MultiInstanceTask)Task(reloaded, "5")).IsModal);
            Assert.Equal("Headers", Ui(() => reloaded.Folders[0].Name));

            string log = Path.Combine(HostSettings.ProgramRoot, "IExplore.log");
            // Lines are counted first so that only the line added by this run is checked.
            int lines = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            Run(reloaded, "9");
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == lines + 1));
            // The idea-scope task passes its URL with a company parameter that is empty here.
            Assert.Equal("http://localhost/ideas?company=", File.ReadAllLines(log)[lines]);

            Run(reloaded, "14");
            Answer("Counted", DialogResult.OK);
            // The seat counter refuses task 14 (key JC) with a dialog titled by its ShortName, so
            // no instance is registered.
            Assert.Empty(reloaded.ActiveTaskRegistry.RunningTaskInstances("14"));
        }

        [Fact]
        public void AnEntryThatFailsToLoadIsLoggedAndTheOthersLoad()
        {
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='No ID' Application='" + App + "' />" +
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='2' ShortName='Good' Application='" + App + "' TimberlineTaskID='JC' />");

            // The log names the entry's type and ID and the missing node, and the next entry still
            // loads.
            Assert.True(Logged(desktop, "Failed to load TaskInfo 1: No 'TimberlineTaskID' node found"));
            Assert.Equal("2", Assert.Single(Ui(() => desktop.Tasks)).ID);
        }
    }
}
