using System.Xml;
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
            return Ui(() => ((BaseTask)task).WriteDefinition(new XmlDocument()).OuterXml);
        }

        [Fact]
        public void WrittenDefinitionLoadsBackToTheSameTask()
        {
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='Entry' Application='" + App + "' TimberlineTaskID='JC_ENTRY' IsModal='true' TaskArguments='A=1' CacheProcess='true' />" +
                "<TaskInfo Type='" + Types + "MultiInstanceTask' ID='2' ShortName='Invoices' Application='" + App + "' TimberlineTaskID='AP_INV' InstanceLimit='2' HasHub='true' />");
            string single = Written(Task(desktop, "1"));
            string multi = Written(Task(desktop, "2"));

            DesktopWindow reloaded = Desktop(single + multi);
            SingleInstanceTask singleAgain = (SingleInstanceTask)Task(reloaded, "1");
            MultiInstanceTask multiAgain = (MultiInstanceTask)Task(reloaded, "2");

            Assert.Equal(single, Written(singleAgain));
            Assert.Equal(multi, Written(multiAgain));
            Assert.True(singleAgain.IsModal);
            Assert.Null(singleAgain.AppAbbreviation);
            Assert.Contains("CacheProcess=\"True\"", single);
            Assert.Equal("A=1", singleAgain.TaskArguments);
            Assert.Equal(2, multiAgain.InstanceLimit);
            Assert.True(multiAgain.HasHub);
        }

        [Fact]
        public void ClosingTheDesktopSavesDefinitionsThatLoadAsTheSameTasks()
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "a.mac"), "macro");
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "MultiInstanceTask' ID='5' ShortName='Invoices' Application='" + App + "' TimberlineTaskID='AP_INV' InstanceLimit='2' IsModal='true' />" +
                "<TaskFile Factory='" + Types + "tsObjectTaskFactory' Path='a.mac' />" +
                "<TaskFolder Type='" + Types + "HeaderSettingTaskFolder' ID='F1' ShortName='Headers'><TaskInfo File='jc.dat' /></TaskFolder>");
            string before = Written(Task(desktop, "5")) + Written(desktop.Tasks[1]);
            Ui(() => desktop.Close());

            DesktopWindow reloaded = OpenDesktop(DesktopWindow.SavedTasksFile);

            Assert.Equal(before, Written(Task(reloaded, "5")) + Written(reloaded.Tasks[1]));
            Assert.Equal(2, ((MultiInstanceTask)Task(reloaded, "5")).InstanceLimit);
            Assert.True(((MultiInstanceTask)Task(reloaded, "5")).IsModal);
            Assert.Equal("Headers", Ui(() => reloaded.Folders[0].Name));
        }

        [Fact]
        public void AnEntryThatFailsToLoadIsLoggedAndTheOthersLoad()
        {
            DesktopWindow desktop = Desktop(
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='No ID' Application='" + App + "' />" +
                "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='2' ShortName='Good' Application='" + App + "' TimberlineTaskID='JC' />");

            Assert.True(Logged(desktop, "Failed to load TaskInfo 1: No 'TimberlineTaskID' node found"));
            Assert.Equal("2", Assert.Single(Ui(() => desktop.Tasks)).ID);
        }
    }
}
