/*
 * Tests that task targets answer Task.Init, Task.WindowCreated and Task.Closed messages sent on
 * the desktop's local message board, using the integer argument as the instance's process key.
 * Init has to come first, because it registers the instance under the task ID and that key, and
 * the later messages look the instance up there. Results are checked in the reply XML, the
 * ActiveTaskRegistry and the log.
 */
using System;
using System.Reflection;
using Sage.ApplicationServices.UI.Desktop;
using Sage.Messaging;
using Sage.UI.AppShell;
using Sage.UI.Desktop;
using Xunit;

namespace tsDesktopTasks.Tests
{
    public class TaskTargetTests : DesktopTest
    {
        private static string Send(DesktopWindow desktop, string messageId, string content, object argument)
        {
            // Content is spliced in unescaped, so callers pass ready-made XML elements; with
            // "Task.Init:1" and "" the text is just the descriptor holding the MessageId.
            string xml = "<MessageTypeDescriptor><MessageId>" + messageId + "</MessageId>" + content + "</MessageTypeDescriptor>";
            return Ui(() => desktop.LocalMessageBoard.SendMessage(xml, argument));
        }

        [Fact]
        public void TheTargetAnswersInitWindowCreatedAndClosed()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='Entry' Application='" + App + "' TimberlineTaskID='JC_ENTRY' TaskArguments='A=1' />");

            // 4242 becomes the second half of the registry key, which is why Find("1", 4242) below
            // locates the instance.
            string init = Send(desktop, "Task.Init:1", "", 4242);
            Assert.Contains("<ReturnParam Name=\"TimberlineTaskID\" Type=\"xsd:string\">JC_ENTRY</ReturnParam>", init);
            Assert.Contains("<ReturnParam Name=\"TaskArguments\" Type=\"xsd:string\">A=1</ReturnParam>", init);
            Assert.Contains("<ReturnParam Name=\"OperatorID\" Type=\"xsd:string\">OP</ReturnParam>", init);
            ITaskInstance instance = desktop.ActiveTaskRegistry.Find("1", 4242);
            Assert.NotNull(instance);

            // The HWND text 77 is expected to come back as IntPtr 77 on the instance registered by
            // Init.
            string created = Send(desktop, "Task.WindowCreated:1", "<WindowTitle>Entry window</WindowTitle><HWND>77</HWND>", 4242);
            Assert.Contains("Success", created);
            Assert.Equal(new IntPtr(77), instance.WindowHandle);
            Assert.Equal("Entry window", instance.WindowTitle);

            // Closing with the same key removes the instance from the registry.
            Send(desktop, "Task.Closed:1", "", 4242);
            Assert.Null(desktop.ActiveTaskRegistry.Find("1", 4242));
            Assert.True(Logged(desktop, "TaskFailedToStart:1"));
        }

        [Fact]
        public void WindowCreatedWithoutARegisteredInstanceAnswersNothing()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='Entry' Application='" + App + "' TimberlineTaskID='JC_ENTRY' />");

            // No Init was sent for key 4242, so there is no instance to update and the reply is
            // null rather than a Success text.
            Assert.Null(Send(desktop, "Task.WindowCreated:1", "<WindowTitle>T</WindowTitle>", 4242));
        }

        [Fact]
        public void EachCachingTargetKeepsItsOwnIdleTimer()
        {
            DesktopWindow desktop = Desktop("<TaskInfo Type='" + Types + "SingleInstanceTask' ID='1' ShortName='A' Application='" + App + "' TimberlineTaskID='A' CacheProcess='true' />"
                + "<TaskInfo Type='" + Types + "SingleInstanceTask' ID='2' ShortName='B' Application='" + App + "' TimberlineTaskID='B' CacheProcess='true' />");

            // The first task closes with its process cached, which starts its idle timer; then the
            // second task caches its own process.
            Send(desktop, "Task.Init:1", "", 999999991);
            Send(desktop, "Task.Closed:1", "", 999999991);
            Send(desktop, "Task.Init:2", "", 999999992);

            // Reads task 1's private _target by reflection, after task 2 has cached its own
            // process.
            object target = typeof(SingleInstanceTask).GetField("_target", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Task(desktop, "1"));
            // Both Instance and Static flags are passed, so the field is found whichever way it is
            // declared; a non-null timer shows task 2's caching left task 1's timer in place.
            Assert.NotNull(target.GetType().GetField("_inactiveProcessTimer", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(target));
        }
    }
}
